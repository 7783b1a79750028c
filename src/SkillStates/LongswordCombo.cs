/*
 * Longsword melee combo over one duration scaled by attack speed. Two slashes land at 22 and 45
 * percent, and the server releases a lightning discharge at 73 percent. beat records the last beat
 * fired, so each beat happens once even when a single tick passes several thresholds.
 */
using ObbeZo;
using ObbeZo.Survivors.DALVEVIK.Components;
using ObbeZo.Survivors.DALVEVIK;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ObbeZo.Survivors.DALVEVIK.SkillStates
{
    public sealed class LongswordCombo : LongswordAttack
    {
        internal const float SlashDamage = 2.25f, DischargeDamage = 4.2f,
            DischargeRange = 38f;
        const float ComboDuration = 1f;
        int beat;
        float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // One second scaled by attack speed, with a floor of 0.45 seconds.
            duration = ScaledDuration(ComboDuration, 0.45f);
            StartAimMode(duration + 0.12f, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float t = Mathf.Clamp01(fixedAge / duration);
            Pose(t, false);
            // The checks run in order, so a tick that passes both 0.22 and 0.45 fires both cuts in
            // sequence.
            if (beat < 1 && t >= 0.22f) Cut(1);
            if (beat < 2 && t >= 0.45f) Cut(2);
            if (beat < 3 && t >= 0.73f)
            {
                beat = 3;
                if (NetworkServer.active)
                {
                    DALVEVIKLightningAttack.Discharge(characterBody, Origin, GetAimRay(),
                        DischargeRange, 6f, DischargeDamage, DamageSource.Primary,
                        RollCrit(), 1.12f);
                    Log.Debug("DALVEVIK longsword: lightning finisher released.");
                }
            }
            if (isAuthority && t >= 1f) outer.SetNextStateToMain();
        }

        /// <summary>
        /// The swing sound plays on every copy; damage is dealt only on the server.
        /// </summary>
        void Cut(int index)
        {
            beat = index;
            Util.PlayAttackSpeedSound(DALVEVIKAssets.SpearSwingSound, gameObject,
                attackSpeedStat * 1.22f);
            if (!NetworkServer.active) return;
            Vector3 direction = GetAimRay().direction;
            // The blast sits 3.55 units ahead of the core and is pulled to 0.12 in front of any
            // wall in between, so it never sits inside geometry.
            Vector3 origin = characterBody.corePosition, point = origin + direction * 3.55f;
            if (Physics.Linecast(origin, point, out RaycastHit wall, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore)) point = wall.point - direction * 0.12f;
            // Cut 1 uses radius 4.3 and the second cut 4.65; there is no shock and no force, and
            // the proc coefficient is 0.65.
            int hit = DALVEVIKLightningAttack.Hit(characterBody, point, index == 1 ? 4.3f : 4.65f,
                SlashDamage, DamageSource.Primary, RollCrit(), false, Vector3.zero, 0.65f, 0f);
            // The side direction flips between cuts, so the bolt runs from 2.5 to one side and
            // 0.42 up, to 2.35 to the other side and 0.28 down, mirrored for the second cut.
            Vector3 side = Vector3.Cross(Vector3.up, direction).normalized
                * (index == 1 ? 1f : -1f);
            DALVEVIKLightning.Bolt(point + side * 2.5f + Vector3.up * 0.42f,
                point - side * 2.35f - Vector3.up * 0.28f, 0.59f);
            Log.Debug($"DALVEVIK longsword: slash {index} hit {hit} targets.");
        }
    }
}
