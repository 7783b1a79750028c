/*
 * Spear throw lasting 0.78 seconds divided by attack speed. At 39 percent the swing sound plays on
 * every copy. On the authority, if a thrown-spear prefab is loaded, the projectile fires. Its
 * target point is, in order of preference, the enemy nearest the crosshair within 8 degrees, the
 * first surface along the aim, or the point at full range.
 */
using ObbeZo.Survivors.DALVEVIK.Components;
using ObbeZo.Survivors.DALVEVIK;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using System.Linq;
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK.SkillStates
{
    public sealed class ThrowSpear : BaseSkillState
    {
        internal const float ReleasePhase = 0.39f;
        DALVEVIKMotion motion;
        float duration;
        bool released;

        public override void OnEnter()
        {
            base.OnEnter();
            // This has no floor: attack speed 2 gives 0.39 seconds, with release at about 0.15
            // seconds.
            duration = 0.78f / attackSpeedStat;
            StartAimMode(duration + .3f, false);
            Transform model = GetModelTransform();
            motion = model ? model.GetComponent<DALVEVIKMotion>() : null;
            if (motion) motion.SampleThrow(0f);
            else PlayCrossfade("Gesture, Override", "ThrowBomb",
                "ThrowBomb.playbackRate", duration, .05f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float t = Mathf.Clamp01(fixedAge / duration);
            if (motion) motion.SampleThrow(t);
            // The released flag keeps this to one throw per state.
            if (!released && t >= ReleasePhase)
            {
                released = true;
                Util.PlayAttackSpeedSound(DALVEVIKAssets.SpearSwingSound, gameObject, attackSpeedStat);
                if (isAuthority && DALVEVIKAssets.thrownSpear) Launch();
            }
            if (isAuthority && t >= 1f) outer.SetNextStateToMain();
        }

        void Launch()
        {
            Ray aim = GetAimRay();
            Vector3 origin = motion ? motion.ThrowOrigin : characterBody.corePosition;
            Vector3 point = aim.GetPoint(DALVEVIKStaticValues.spearThrowRange);
            // The aim-ray hit overrides the full-range point; a target found below overrides both.
            if (Physics.Raycast(aim, out RaycastHit wall, DALVEVIKStaticValues.spearThrowRange, LayerIndex.CommonMasks.bullet,
                QueryTriggerInteraction.Ignore)) point = wall.point;
            // Sorting by angle makes the first result the enemy closest to the crosshair that is
            // within 8 degrees, within range, and in line of sight.
            BullseyeSearch bullseye = new BullseyeSearch {
                teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()),
                searchOrigin = aim.origin, searchDirection = aim.direction,
                maxDistanceFilter = DALVEVIKStaticValues.spearThrowRange, maxAngleFilter = 8f, filterByLoS = true,
                sortMode = BullseyeSearch.SortMode.Angle };
            bullseye.RefreshCandidates();
            HurtBox target = bullseye.GetResults().FirstOrDefault();
            if (target) point = target.transform.position;
            // Aiming from the throw origin instead of the camera ray lets the spear converge on
            // the chosen point.
            Vector3 direction = point - origin;
            // The direction is not normalized, so this dot product is how far the point lies ahead
            // of the origin along the aim; a point under 0.35 units ahead, or behind, falls back
            // to the plain aim direction.
            if (Vector3.Dot(direction, aim.direction) < .35f) direction = aim.direction;
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
                projectilePrefab = DALVEVIKAssets.thrownSpear, owner = gameObject,
                position = origin, rotation = Util.QuaternionSafeLookRotation(direction.normalized),
                damage = damageStat * DALVEVIKStaticValues.spearThrowDamage, damageTypeOverride = DamageTypeCombo.GenericSecondary,
                damageColorIndex = DamageColorIndex.Default, crit = RollCrit(), force = 700f });
            Log.Debug("DALVEVIK spear throw: released from the right hand.");
        }

        public override void OnExit()
        {
            if (motion) motion.FinishThrow(); base.OnExit();
        }
        /// <summary>
        /// Only PrioritySkill or higher can interrupt the throw.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
