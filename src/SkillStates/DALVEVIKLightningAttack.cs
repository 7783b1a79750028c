/*
 * Sends a lightning bolt along an aim ray and deals area damage where it lands. Discharge moves
 * the launch point back to the body's core when it is more than 4 units away or a wall lies
 * between them. It then takes the nearest valid hit along the ray as the endpoint, cuts the bolt
 * short at any wall between the launch point and that endpoint, draws the bolt, and calls Hit
 * there. Hit builds one blast attack on the caster's team and returns its hit count.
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
    internal static class DALVEVIKLightningAttack
    {
        internal static void Discharge(CharacterBody caster, Vector3 origin, Ray aim, float range,
            float radius, float coefficient, DamageSource source, bool crit, float width = 1f)
        {
            Vector3 chest = caster.corePosition;
            // A squared distance above 16 means the launch point is more than 4 units from the
            // core.
            if ((origin - chest).sqrMagnitude > 16f
                || Physics.Linecast(chest, origin, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                origin = chest;   // never launch a bolt through a nearby wall
            Vector3 end = aim.GetPoint(range);
            int mask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
            float previous = range;
            bool entityTarget = false;
            // RaycastAll gives no ordering, so previous holds the closest accepted distance and
            // only a nearer hit replaces it; hits at 30 then 12 end at 12, and 12 then 30 also end
            // at 12.
            foreach (RaycastHit impact in Physics.RaycastAll(aim, range, mask, QueryTriggerInteraction.Collide))
            {
                // Colliders parented under the caster are ignored, and so are hits no nearer than
                // the current best.
                if (impact.distance >= previous || impact.collider.transform.IsChildOf(caster.transform)) continue;
                HurtBox box = impact.collider.GetComponent<HurtBox>();
                if (box && box.healthComponent == caster.healthComponent) continue;
                // Because triggers are included, a collider without a hurt box counts only when it
                // is on the world layer.
                if (!box && impact.collider.gameObject.layer != LayerIndex.world.intVal) continue;
                end = impact.point;
                previous = impact.distance;
                entityTarget = true;
            }
            // This check runs from origin rather than from the ray start, because origin may be
            // the sword tip or the core.
            if (Physics.Linecast(origin, end, out RaycastHit wall, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore)) { end = wall.point; entityTarget = true; }
            DALVEVIKLightning.Discharge(origin, end, width);
            if (entityTarget) DALVEVIKLightning.Impact(end, radius * .82f);
            // The blast center sits 0.1 units back along the aim so it lands in front of a struck
            // surface instead of inside it; targets are shocked and pushed along the aim with a
            // bonus force of 300.
            int hit = Hit(caster, end - aim.direction * .1f, radius, coefficient, source, crit,
                true, aim.direction * 300f, .85f, 360f);
            Log.Debug($"DALVEVIK lightning: {source} hit {hit} targets.");
        }

        /// <summary>
        /// Damage is the coefficient times the caster's damage stat, with no falloff, so every
        /// target inside the radius takes the full amount; shock adds Shock5s to the AOE flag, and
        /// otherwise Generic is used.
        /// </summary>
        internal static int Hit(CharacterBody caster, Vector3 position, float radius,
            float coefficient, DamageSource source, bool crit, bool shock, Vector3 force,
            float procCoefficient, float impactForce = 360f)
        {
            BlastAttack attack = new BlastAttack {
                attacker = caster.gameObject, inflictor = caster.gameObject,
                teamIndex = caster.teamComponent.teamIndex,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                baseDamage = coefficient * caster.damage, baseForce = impactForce,
                bonusForce = force, position = position, radius = radius,
                falloffModel = BlastAttack.FalloffModel.None, losType = BlastAttack.LoSType.NearestHit,
                crit = crit, procCoefficient = procCoefficient,
                damageType = new DamageTypeCombo { damageType = DamageType.AOE | (shock
                    ? DamageType.Shock5s : DamageType.Generic), damageSource = source } };
            return attack.Fire().hitCount;
        }
    }
}
