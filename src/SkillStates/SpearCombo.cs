/*
 * Spear melee combo on BaseMeleeAttack. Each swing index sets its damage, timing, recoil, hit stop
 * and sounds, and slam swings swap the hitbox attack for one blast. For a slam, PlaySwingEffect
 * finds the impact point and TryFireAttack fires the blast there. A motion component drives the
 * pose when present; without one, the combo falls back to animator crossfades. swingAim is fixed
 * on entry and serialized so every copy poses along the same aim.
 */
using EntityStates;
using ObbeZo.Modules.BaseStates;
using ObbeZo.Survivors.DALVEVIK.Components;
using ObbeZo.Survivors.DALVEVIK;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ObbeZo.Survivors.DALVEVIK.SkillStates
{
    /// <summary>
    /// Spear combo. DALVEVIKSpearRig.IsSlam marks swing indices that become an overhead slam, which
    /// is a single radius-10 blast instead of a hitbox swing.
    /// </summary>
    public class SpearCombo : BaseMeleeAttack
    {
        private DALVEVIKMotion motion;
        private Vector3 swingAim;
        private bool slam;
        private bool slamFired;
        private Vector3 impactPoint;

        public override void OnEnter()
        {
            Transform model = GetModelTransform();
            motion = model ? model.GetComponent<DALVEVIKMotion>() : null;
            // An aim that is already set is kept; only a near-zero one is taken from the current
            // aim ray.
            if (swingAim.sqrMagnitude < .001f) swingAim = GetAimRay().direction;
            slam = DALVEVIKSpearRig.IsSlam(swingIndex);

            hitboxGroupName = DALVEVIKMotion.HitBoxGroup;
            damageType = DamageTypeCombo.GenericPrimary;
            damageCoefficient = slam ? DALVEVIKStaticValues.spearSlamDamageCoefficient : DALVEVIKStaticValues.spearDamageCoefficient;
            // Slams last 1.04, the first cut 0.64, and any other cut 0.67 base seconds.
            baseDuration = slam ? 1.04f : swingIndex == 0 ? .64f : .67f;
            attackStartPercentTime = slam ? DALVEVIKSpearRig.SlamContact : DALVEVIKSpearRig.HitStart;
            attackEndPercentTime = slam ? .67f : DALVEVIKSpearRig.HitEnd;
            earlyExitPercentTime = slam ? .90f : .79f;
            attackRecoil = slam ? .85f : .35f;
            hitStopDuration = slam ? .065f : .022f;
            // Slams cancel the hit hop; other swings keep the inherited value.
            hitHopVelocity = slam ? 0f : hitHopVelocity;
            // When a dedicated slam effect exists, a slam plays no swing sound.
            swingSoundString = slam && DALVEVIKAssets.spearSlamEffect ? string.Empty : DALVEVIKAssets.SpearSwingSound;
            hitEffectPrefab = DALVEVIKAssets.swordHitImpactEffect;
            impactSound = DALVEVIKAssets.swordHitSoundEvent.index;
            base.OnEnter();
            UpdateAttackPose(0f);
        }

        protected override void PlayAttackAnimation()
        {
            // The animator is used only when there is no motion component to pose the model.
            if (!motion) PlayCrossfade("Gesture, Override", swingIndex == 1 ? "Slash2" : "Slash1", playbackRateParam, duration, .05f);
        }

        protected override void PlaySwingEffect()
        {
            if (!slam)
            {
                Log.Debug(swingIndex == 0 ? "DALVEVIK spear: right-to-left cut." : "DALVEVIK spear: left-to-right cut.");
                return;
            }
            Vector3 normal = Vector3.up;
            // The default impact is 2.4 units ahead of the feet along the flattened aim with an
            // upward normal; a motion component replaces both point and normal.
            impactPoint = characterBody.footPosition + Vector3.ProjectOnPlane(swingAim, normal).normalized * 2.4f;
            if (motion) motion.GetSlamImpact(out impactPoint, out normal);
            if (isAuthority)
            {
                GameObject slamEffect = DALVEVIKAssets.spearSlamEffect ? DALVEVIKAssets.spearSlamEffect
                    : hitEffectPrefab;
                // The effect turns the up axis to the surface normal and is scaled by the slam
                // radius; the plain hit effect is used when no slam effect is loaded.
                if (slamEffect) EffectManager.SpawnEffect(slamEffect, new EffectData {
                    origin = impactPoint, rotation = Quaternion.FromToRotation(Vector3.up, normal), scale = DALVEVIKStaticValues.spearSlamRadius }, true);
                Log.Debug("DALVEVIK spear: overhead slam impact.");
            }
        }

        protected override bool TryFireAttack()
        {
            if (!slam) return base.TryFireAttack();
            // slamFired limits the blast to one per state, however often TryFireAttack is called.
            if (slamFired) return false;
            slamFired = true;
            // The blast is centered on impactPoint, which is assigned only in PlaySwingEffect; it
            // takes its crit from the base state's attack and applies no falloff, with force 950.
            BlastAttack.Result result = new BlastAttack {
                attacker = gameObject, inflictor = gameObject, teamIndex = GetTeam(),
                attackerFiltering = AttackerFiltering.NeverHitSelf, baseDamage = damageCoefficient * damageStat,
                baseForce = 950f, position = impactPoint, radius = DALVEVIKStaticValues.spearSlamRadius,
                falloffModel = BlastAttack.FalloffModel.None, crit = attack.isCrit,
                procCoefficient = procCoefficient, damageType = damageType }.Fire();
            Log.Debug($"DALVEVIK spear: slam hit {result.hitCount} targets.");
            // Reports a hit only when at least one target was struck.
            return result.hitCount > 0;
        }

        protected override void UpdateAttackPose(float progress)
        {
            // The pose is driven by progress, swing index and the aim fixed on entry.
            if (motion) motion.Sample(progress, swingIndex, swingAim);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer); writer.Write(swingAim);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader); swingAim = reader.ReadVector3();
        }

        public override void OnExit()
        {
            if (motion) motion.FinishSpear(); base.OnExit();
        }
    }
}
