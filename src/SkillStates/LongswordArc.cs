/*
 * Charge phase of the longsword's ranged attack. Charge rises from 0 when the windup ends to 1 at
 * two seconds. The authority records the first tick the secondary button is up, then, once the
 * windup is over, moves to LongswordArcRelease with the charge at release packed into a byte.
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
    public sealed class LongswordArc : LongswordAttack
    {
        internal const float FullChargeTime = 2f, FullChargeDamage = 19.5f,
            FullChargeRadius = 8.5f;
        float windup;
        float releasedAt = -1f;

        public override void OnEnter()
        {
            base.OnEnter();
            windup = ScaledDuration(0.2f, 0.12f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // InverseLerp clamps, so charge stays 0 during the windup and stays 1 after two
            // seconds.
            float charge = Mathf.InverseLerp(windup, FullChargeTime, fixedAge);
            Pose(Mathf.Lerp(0f, 0.33f, Mathf.Clamp01(fixedAge / windup)), true, charge);
            StartAimMode(0.25f, false);
            if (!isAuthority) return;
            // The release time is recorded once; a missing input bank counts as released, and a
            // release during the windup still waits for the windup to finish.
            if (releasedAt < 0f) { if (inputBank == null || !inputBank.skill2.down) releasedAt = fixedAge; }
            if (releasedAt >= 0f && fixedAge >= windup)
            {
                // With a 0.2 windup, a release at 1.1 seconds gives 0.9 / 1.8 = 0.5, which is
                // stored as 128.
                float amount = Mathf.InverseLerp(windup, FullChargeTime, releasedAt);
                outer.SetNextState(new LongswordArcRelease { Charge = (byte)Mathf.RoundToInt(amount * 255f) });
            }
        }
    }
}
