// Stand-in for RoR2.Projectile (firing, flight, impacts, explosions): not the real RoR2.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2.Projectile
{
    public partial struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo? damageTypeOverride;
    }

    public partial struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact, estimatedImpactNormal;
    }

    public interface IProjectileImpactBehavior { void OnProjectileImpact(ProjectileImpactInfo impactInfo); }

    public partial class ProjectileManager : MonoBehaviour
    {
        private static ProjectileManager current;
        public static ProjectileManager instance => current ? current : current = new GameObject("ProjectileManager").AddComponent<ProjectileManager>();

        /// Instantiates the projectile and gives it its owner, damage and the owner's team.
        public void FireProjectile(FireProjectileInfo info)
        {
            // Spawns the projectile locally in every case. RoR2 spawns it on the server over the
            // network, and clients ask the server to fire.
            if (!info.projectilePrefab) return;
            var go = Object.Instantiate(info.projectilePrefab, info.position, info.rotation);
            var controller = go.GetComponent<ProjectileController>();
            if (controller) controller.owner = info.owner;
            var damage = go.GetComponent<ProjectileDamage>() ?? go.AddComponent<ProjectileDamage>();
            damage.damage = info.damage; damage.crit = info.crit; damage.force = info.force;
            damage.damageColorIndex = info.damageColorIndex;
            if (info.damageTypeOverride.HasValue) damage.damageType = info.damageTypeOverride.Value;
            var team = info.owner ? info.owner.GetComponent<TeamComponent>() : null;
            (go.GetComponent<TeamFilter>() ?? go.AddComponent<TeamFilter>()).teamIndex = team ? team.teamIndex : TeamIndex.None;
        }
    }

    public partial class TeamFilter : MonoBehaviour
    {
        [SerializeField] private TeamIndex _teamIndex = TeamIndex.None;
        public TeamIndex teamIndex { get => _teamIndex; set => _teamIndex = value; }
    }

    public partial class ProjectileDamage : MonoBehaviour
    {
        public float damage, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    /// Spawns the ghost (the visual) on Start, keeps it on the projectile and removes it with the projectile.
    public partial class ProjectileController : MonoBehaviour
    {
        public GameObject owner, ghostPrefab;
        public AssetReferenceT<GameObject> ghostPrefabAddress;
        public float procCoefficient = 1f;
        public string startSound;
        private GameObject ghost;

        /// <summary>
        /// startSound is not played and ghostPrefabAddress is not loaded in this stub, unlike RoR2.
        /// </summary>
        private void Start() { if (ghostPrefab) ghost = Object.Instantiate(ghostPrefab, transform.position, transform.rotation); }
        private void LateUpdate() { if (ghost) ghost.transform.SetPositionAndRotation(transform.position, transform.rotation); }
        private void OnDestroy() { if (ghost) Destroy(ghost); }

        /// Calls every IProjectileImpactBehavior on this projectile.
        internal void Impact(Collider collider, Vector3 point, Vector3 normal)
        {
            var info = new ProjectileImpactInfo { collider = collider, estimatedPointOfImpact = point, estimatedImpactNormal = normal };
            foreach (var behaviour in GetComponents<MonoBehaviour>())
                if (behaviour is IProjectileImpactBehavior impact) impact.OnProjectileImpact(info);
        }
    }

    public partial class ProjectileGhostController : MonoBehaviour { }

    /// Flies along its forward axis; touching an enemy's hurt box (each body once) or a world
    /// collider (then it stops) raises the impact behaviours; removed after lifetime.
    public partial class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed, lifetime = 5f;
        public bool enableVelocityOverLifetime, oscillate;
        private float age;
        private bool stuck;
        private HashSet<HealthComponent> struck;

        /// <summary>
        /// Moves the projectile by sphere casts and hurt-box distance checks, where RoR2 uses
        /// rigidbody velocity and physics collisions. enableVelocityOverLifetime and oscillate have
        /// no effect here.
        /// </summary>
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            age += dt;
            if (!stuck && desiredForwardSpeed > 0f) Fly(transform.forward, desiredForwardSpeed * dt);
            if (age >= lifetime) Destroy(gameObject);
        }

        private void Fly(Vector3 direction, float length)
        {
            var controller = GetComponent<ProjectileController>();
            var sphere = GetComponent<SphereCollider>();
            float radius = sphere ? sphere.radius * Mathf.Abs(transform.lossyScale.x) : 0.1f;
            var owner = controller ? controller.owner : null;
            var filter = GetComponent<TeamFilter>();
            var team = filter ? filter.teamIndex : TeamIndex.None;
            Vector3 from = transform.position;
            bool wall = Physics.SphereCast(from, radius, direction, out RaycastHit hit, length, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            float reach = wall ? hit.distance : length;
            int steps = Mathf.Max(1, Mathf.CeilToInt(reach / Mathf.Max(0.05f, radius)));
            struck ??= new HashSet<HealthComponent>();
            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = from + direction * (reach * i / steps);
                foreach (var box in HurtBox.All)
                {
                    var hc = box.healthComponent;
                    if (!hc.alive || struck.Contains(hc) || !HurtBox.CanHit(owner, team, AttackerFiltering.Default, hc) || box.DistanceTo(p) > radius) continue;
                    struck.Add(hc);
                    transform.position = p;
                    if (controller) controller.Impact(box.collider, p, -direction);
                    return;
                }
            }
            transform.position = from + direction * reach;
            if (!wall) return;
            stuck = true;
            if (controller) controller.Impact(hit.collider, hit.point, hit.normal);
        }
    }

    /// Blasts (blastRadius, damage × blastDamageCoefficient) on impact per the destroy flags, or when
    /// its lifetime runs out, spawns impactEffect and removes the projectile.
    public partial class ProjectileImpactExplosion : MonoBehaviour, IProjectileImpactBehavior
    {
        public bool destroyOnEnemy = true, destroyOnWorld;
        public float lifetime, blastRadius, blastDamageCoefficient = 1f, blastProcCoefficient = 1f;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public GameObject impactEffect;
        private float age;
        private bool detonated;

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            bool enemy = impactInfo.collider && impactInfo.collider.GetComponent<HurtBox>();
            if (enemy ? destroyOnEnemy : destroyOnWorld) Detonate();
        }

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (lifetime > 0f && age >= lifetime) Detonate();
        }

        private void Detonate()
        {
            if (detonated) return;
            detonated = true;
            var controller = GetComponent<ProjectileController>();
            var damage = GetComponent<ProjectileDamage>();
            var filter = GetComponent<TeamFilter>();
            new BlastAttack
            {
                attacker = controller ? controller.owner : null, inflictor = gameObject, teamIndex = filter ? filter.teamIndex : TeamIndex.None,
                position = transform.position, radius = blastRadius, falloffModel = falloffModel,
                baseDamage = (damage ? damage.damage : 0f) * blastDamageCoefficient, baseForce = damage ? damage.force : 0f,
                crit = damage && damage.crit, damageType = damage ? damage.damageType : default,
                damageColorIndex = damage ? damage.damageColorIndex : DamageColorIndex.Default,
                procCoefficient = (controller ? controller.procCoefficient : 1f) * blastProcCoefficient
            }.Fire();
            if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = transform.position, scale = blastRadius }, true);
            Destroy(gameObject);
        }
    }

    /// Damages the first body it strikes once, spawns impactEffect and removes the projectile.
    public partial class ProjectileSingleTargetImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public GameObject impactEffect;
        public NetworkSoundEventDef enemyHitSound;
        public string enemyHitSoundString;
        public bool destroyOnWorld;
        private bool done;

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            // enemyHitSound and enemyHitSoundString are never played in this stub. RoR2 plays them
            // when an enemy is hit.
            if (done) return;
            var box = impactInfo.collider ? impactInfo.collider.GetComponent<HurtBox>() : null;
            if (box && box.healthComponent)
            {
                var controller = GetComponent<ProjectileController>();
                var damage = GetComponent<ProjectileDamage>();
                var info = new DamageInfo
                {
                    attacker = controller ? controller.owner : null, inflictor = gameObject, position = impactInfo.estimatedPointOfImpact,
                    damage = damage ? damage.damage : 0f, crit = damage && damage.crit, force = transform.forward * (damage ? damage.force : 0f),
                    procCoefficient = controller ? controller.procCoefficient : 1f, damageType = damage ? damage.damageType : default,
                    damageColorIndex = damage ? damage.damageColorIndex : DamageColorIndex.Default
                };
                box.healthComponent.TakeDamage(info);
                if (!info.rejected) GlobalEventManager.instance.OnHitEnemy(info, box.healthComponent.gameObject);
                GlobalEventManager.instance.OnHitAll(info, box.healthComponent.gameObject);
            }
            else if (!destroyOnWorld) return;
            done = true;
            if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = impactInfo.estimatedPointOfImpact,
                rotation = Util.QuaternionSafeLookRotation(impactInfo.estimatedImpactNormal) }, true);
            Destroy(gameObject);
        }
    }
}
