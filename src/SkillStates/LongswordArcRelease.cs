/*
 * Release phase of the longsword's ranged attack. Charge from 0 to 255 scales range from 100 to
 * 140, radius from 2.7 to the full-charge radius, damage coefficient from 6.5 to the full-charge
 * damage, and bolt width from 1 to 2.55. The server discharges once at 34 percent progress. Charge
 * is serialized so every copy poses and scales the same.
 */
using ObbeZo;
using ObbeZo.Survivors.DALVEVIK.Components;
using ObbeZo.Survivors.DALVEVIK;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ObbeZo.Survivors.DALVEVIK.SkillStates
{
    public sealed class LongswordArcRelease : LongswordAttack
    {
        float duration;
        bool discharged;
        internal byte Charge { get; set; }

        public override void OnEnter() { base.OnEnter(); duration = ScaledDuration(0.34f, 0.25f); StartAimMode(duration + 0.12f, false); }
        public override void FixedUpdate()
        {
            base.FixedUpdate(); float progress = Mathf.Clamp01(fixedAge / duration), fraction = Charge / 255f;
            // The pose phase picks up at 0.33, where the charge state's windup pose ended, and the
            // charge shown on the pose fades to zero as progress reaches 1.
            Pose(Mathf.Lerp(0.33f, 1f, progress), true, fraction * (1f - progress));
            // The discharged flag keeps this to one bolt per release.
            if (!discharged && progress >= 0.34f)
            {
                discharged = true;
                if (NetworkServer.active)
                {
                    // Charge 128 gives a fraction of about 0.502: range about 120, radius about
                    // 5.6, damage coefficient about 13.0.
                    float range = Mathf.Lerp(100f, 140f, fraction), radius = Mathf.Lerp(2.7f, LongswordArc.FullChargeRadius, fraction), damage = Mathf.Lerp(6.5f, LongswordArc.FullChargeDamage, fraction);
                    DALVEVIKLightningAttack.Discharge(characterBody, Origin, GetAimRay(), range, radius, damage, DamageSource.Secondary, RollCrit(), Mathf.Lerp(1f, 2.55f, fraction));
                    Log.Debug($"DALVEVIK longsword: Lightning Arc released at {fraction:P0}, radius {radius:F1}m, range {range:F0}m.");
                }
            }
            if (isAuthority && progress >= 1f) outer.SetNextStateToMain();
        }
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Charge); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Charge = reader.ReadByte(); }
    }
}
