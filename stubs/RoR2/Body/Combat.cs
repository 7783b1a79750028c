// Stand-in for RoR2's damage and attacks (DamageInfo, hurt/hit boxes, blasts, overlaps, searches, burns): not the real RoR2.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1, BypassArmor = 2, Stun1s = 32, IgniteOnHit = 128, Silent = 2048,
        AOE = 131072, Shock5s = 16777216, DoT = 1u << 30
    }

    [Flags]
    public enum DamageSource : byte { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8 }

    public enum DamageColorIndex : byte { Default, Item = 3 }

    [Serializable]
    public partial struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType type, DamageSource source) { damageType = type; damageSource = source; }
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageSource.Primary);
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo(DamageType.Generic, DamageSource.Secondary);
        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo(type, DamageSource.NoneSpecified);
    }

    public partial class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
    }

    public partial class DamageReport
    {
        public DamageInfo damageInfo;
        public GameObject attacker;
        public CharacterBody attackerBody, victimBody;
        public CharacterMaster attackerMaster, victimMaster;
        public HealthComponent victim;
        public TeamIndex attackerTeamIndex = TeamIndex.None, victimTeamIndex = TeamIndex.None;
        public float damageDealt, combinedHealthBeforeDamage;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo; this.victim = victim;
            this.damageDealt = damageDealt; this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            victimBody = victim ? victim.body : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            victimMaster = victimBody ? victimBody.master : null;
            if (attackerBody && attackerBody.teamComponent) attackerTeamIndex = attackerBody.teamComponent.teamIndex;
            if (victimBody && victimBody.teamComponent) victimTeamIndex = victimBody.teamComponent.teamIndex;
        }
    }

    public partial class GlobalEventManager : MonoBehaviour
    {
        private static GlobalEventManager current;
        /// Created on first use (and again after the scene is cleared).
        public static GlobalEventManager instance => current ? current : current = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
        public static event Action<DamageReport> onServerDamageDealt, onDeathProcServer;
        internal static void RaiseDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void RaiseDeath(DamageReport report) => onDeathProcServer?.Invoke(report);
        /// <summary>
        /// Empty in this stub, so no on-hit item effects ever trigger; in RoR2 this applies the
        /// attacker's on-hit item procs to the victim.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        /// <summary>
        /// Empty in this stub; in RoR2 this applies the item effects that trigger on any hit.
        /// </summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    public partial struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 }, projectile = new LayerIndex { intVal = 14 },
            entityPrecise = new LayerIndex { intVal = 22 };
        public static partial class CommonMasks { public static readonly LayerMask bullet = world.mask | entityPrecise.mask; }
    }

    /// A damageable collider (the collider on the same object) of a body. Attacks here find their
    /// targets among the enabled hurt boxes.
    public partial class HurtBox : MonoBehaviour
    {
        private static readonly List<HurtBox> enabledList = new List<HurtBox>();
        public HealthComponent healthComponent;
        public bool isBullseye = true;
        public Collider collider => GetComponent<Collider>();
        internal static HurtBox[] All => enabledList.Where(h => h && h.healthComponent).ToArray();

        private void Awake() { if (!healthComponent) healthComponent = GetComponentInParent<HealthComponent>(); }
        private void OnEnable() { if (!enabledList.Contains(this)) enabledList.Add(this); }
        private void OnDisable() => enabledList.Remove(this);

        internal TeamIndex Team => healthComponent.body && healthComponent.body.teamComponent ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;

        /// Distance from a point to the collider (0 inside); a 0.5 m sphere when there is no collider.
        internal float DistanceTo(Vector3 point)
        {
            var c = collider;
            return c ? (point - c.ClosestPoint(point)).magnitude : Mathf.Max(0f, (point - transform.position).magnitude - 0.5f);
        }

        /// The attacker's team may hit teams other than its own (any team when it has none);
        /// hitting itself depends on the filtering.
        internal static bool CanHit(GameObject attacker, TeamIndex attackerTeam, AttackerFiltering filtering, HealthComponent victim)
        {
            if (attacker && victim.gameObject == attacker)
                return filtering == AttackerFiltering.AlwaysHit || filtering == AttackerFiltering.AlwaysHitSelf;
            var team = victim.body && victim.body.teamComponent ? victim.body.teamComponent.teamIndex : TeamIndex.None;
            return attackerTeam == TeamIndex.None || team != attackerTeam;
        }
    }

    public partial class HitBox : MonoBehaviour
    {
        /// The box is a unit cube in this transform's space, so its world size is the world scale. It
        /// touches the hurt box when alternating closest points of the two shapes meet.
        internal bool Touches(HurtBox hurtBox)
        {
            Vector3 p = transform.position;
            for (int i = 0; i < 6; i++)
            {
                Vector3 local = transform.InverseTransformPoint(hurtBox.collider ? hurtBox.collider.ClosestPoint(p) : hurtBox.transform.position);
                p = transform.TransformPoint(new Vector3(Mathf.Clamp(local.x, -0.5f, 0.5f), Mathf.Clamp(local.y, -0.5f, 0.5f), Mathf.Clamp(local.z, -0.5f, 0.5f)));
                if (hurtBox.DistanceTo(p) <= 1e-3f) return true;
            }
            return false;
        }
    }

    public partial class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = Array.Empty<HitBox>();
    }

    public partial class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public enum LoSType { NearestHit = 1 }
        public partial struct Result { public int hitCount; }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public AttackerFiltering attackerFiltering;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public LoSType losType;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;

        /// Damages each body once, through its hurt box nearest to position within radius.
        public Result Fire()
        {
            var nearest = new Dictionary<HealthComponent, (HurtBox box, float distance)>();
            foreach (var box in HurtBox.All)
            {
                float d = box.DistanceTo(position);
                var hc = box.healthComponent;
                if (d > radius || !hc.alive || !HurtBox.CanHit(attacker, teamIndex, attackerFiltering, hc)) continue;
                if (!nearest.TryGetValue(hc, out var best) || d < best.distance) nearest[hc] = (box, d);
            }
            foreach (var pair in nearest)
            {
                float d = pair.Value.distance, scale = falloffModel == FalloffModel.Linear ? Mathf.Clamp01(1f - d / Mathf.Max(radius, 1e-4f))
                    : falloffModel == FalloffModel.SweetSpot ? (d <= radius * 0.5f ? 1f : 0.25f) : 1f;
                Vector3 at = pair.Value.box.transform.position;
                pair.Key.TakeDamage(new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * scale, crit = crit, procCoefficient = procCoefficient,
                    position = at, force = (at - position).normalized * (baseForce * scale) + bonusForce,
                    damageType = damageType, damageColorIndex = damageColorIndex
                });
            }
            return new Result { hitCount = nearest.Count };
        }
    }

    public partial class OverlapAttack
    {
        public GameObject attacker, inflictor, hitEffectPrefab;
        public TeamIndex teamIndex = TeamIndex.None;
        public AttackerFiltering attackerFiltering;
        public float damage, procCoefficient = 1f, pushAwayForce;
        public Vector3 forceVector;
        public HitBoxGroup hitBoxGroup;
        public bool isCrit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        /// <summary>
        /// Never played in this stub's Fire; RoR2's overlap attack plays this sound where it hits.
        /// </summary>
        public NetworkSoundEventIndex impactSound = NetworkSoundEventIndex.Invalid;
        private readonly HashSet<HealthComponent> ignored = new HashSet<HealthComponent>();

        /// Hits each body touching a hit box of the group, once for the life of this attack; true when
        /// something was hit by this call.
        public bool Fire(List<HurtBox> hitResults = null)
        {
            if (!hitBoxGroup || hitBoxGroup.hitBoxes == null) return false;
            bool any = false;
            foreach (var box in HurtBox.All)
            {
                var hc = box.healthComponent;
                if (!hc.alive || ignored.Contains(hc) || !HurtBox.CanHit(attacker, teamIndex, attackerFiltering, hc)
                    || !hitBoxGroup.hitBoxes.Any(h => h && h.Touches(box))) continue;
                ignored.Add(hc);
                Vector3 at = box.transform.position, away = attacker ? (at - attacker.transform.position).normalized : Vector3.zero;
                var info = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = damage, crit = isCrit, procCoefficient = procCoefficient,
                    position = at, force = forceVector + away * pushAwayForce, damageType = damageType, damageColorIndex = damageColorIndex
                };
                hc.TakeDamage(info);
                if (hitEffectPrefab) EffectManager.SpawnEffect(hitEffectPrefab, new EffectData { origin = at }, true);
                hitResults?.Add(box);
                any = true;
            }
            return any;
        }
    }

    public partial class BullseyeSearch
    {
        public enum SortMode { Distance = 1, Angle, DistanceAndAngle }

        public TeamMask teamMaskFilter = TeamMask.all;
        public Vector3 searchOrigin, searchDirection;
        public float maxDistanceFilter = float.MaxValue, maxAngleFilter = 180f;
        public bool filterByLoS = true;
        public SortMode sortMode = SortMode.Distance;
        private HurtBox[] candidates = Array.Empty<HurtBox>();
        /// Enemy hurt boxes (by team mask) of living bodies within the distance and angle limits,
        /// optionally with a clear line through world colliders, sorted by the sort mode.
        public void RefreshCandidates()
        {
            var found = new List<(HurtBox box, float distance, float angle)>();
            foreach (var box in HurtBox.All)
            {
                var hc = box.healthComponent;
                if (!box.isBullseye || !hc.alive || !teamMaskFilter.HasTeam(box.Team)) continue;
                Vector3 to = box.transform.position - searchOrigin;
                float distance = to.magnitude, angle = searchDirection.sqrMagnitude > 0f ? Vector3.Angle(searchDirection, to) : 0f;
                if (distance > maxDistanceFilter || angle > maxAngleFilter) continue;
                if (filterByLoS && Physics.Linecast(searchOrigin, box.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                found.Add((box, distance, angle));
            }
            IEnumerable<(HurtBox box, float distance, float angle)> sorted = sortMode switch
            {
                SortMode.Distance => found.OrderBy(f => f.distance),
                SortMode.Angle => found.OrderBy(f => f.angle),
                SortMode.DistanceAndAngle => found.OrderBy(f => f.distance * f.angle),
                _ => found
            };
            candidates = sorted.Select(f => f.box).ToArray();
        }

        public IEnumerable<HurtBox> GetResults() => candidates.Where(h => h);
    }

    public partial struct InflictDotInfo
    {
        public GameObject attackerObject, victimObject;
        public DotController.DotIndex dotIndex;
        public float duration, damageMultiplier;
        public uint? maxStacksFromAttacker;
    }

    /// Damage over time, a component added to the victim: each stack deals attacker damage ×
    /// damageCoefficient × damageMultiplier every interval until its duration runs out.
    public partial class DotController : MonoBehaviour
    {
        /// <summary>
        /// Only burn exists in this stub, at index 0; RoR2 defines many more damage-over-time
        /// kinds, so these index values do not match the game's.
        /// </summary>
        public enum DotIndex { Burn }
        public partial class DotDef { public float interval, damageCoefficient; public DamageColorIndex damageColorIndex; }

        private static readonly DotDef[] defs =
        {
            new DotDef { interval = 0.2f, damageCoefficient = 0.2f, damageColorIndex = DamageColorIndex.Item },
        };
        public static DotDef GetDotDef(DotIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;

        private class Stack { public GameObject attacker; public DotIndex index; public float damage, remaining, timer; }
        private List<Stack> stacks;
        private List<Stack> Stacks => stacks ??= new List<Stack>();

        public static void InflictDot(ref InflictDotInfo info)
        {
            var def = GetDotDef(info.dotIndex);
            var hc = info.victimObject ? info.victimObject.GetComponent<HealthComponent>() : null;
            if (def == null || !hc || !hc.alive) return;
            var controller = info.victimObject.GetComponent<DotController>() ?? info.victimObject.AddComponent<DotController>();
            var attackerBody = info.attackerObject ? info.attackerObject.GetComponent<CharacterBody>() : null;
            float damage = (attackerBody ? attackerBody.damage : 0f) * def.damageCoefficient * info.damageMultiplier;
            GameObject attacker = info.attackerObject;
            DotIndex index = info.dotIndex;
            var own = controller.Stacks.Where(s => s.attacker == attacker && s.index == index).ToList();
            if (info.maxStacksFromAttacker is uint max && own.Count >= max && own.Count > 0)
            {
                var oldest = own.OrderBy(s => s.remaining).First();
                oldest.remaining = Mathf.Max(oldest.remaining, info.duration);
                oldest.damage = damage;
                return;
            }
            controller.Stacks.Add(new Stack { attacker = attacker, index = index, damage = damage, remaining = info.duration });
        }

        private void FixedUpdate()
        {
            var hc = GetComponent<HealthComponent>();
            float dt = Time.fixedDeltaTime;
            foreach (var s in Stacks.ToArray())
            {
                var def = GetDotDef(s.index);
                float live = Mathf.Min(dt, s.remaining);
                s.remaining -= dt;
                for (s.timer += live; s.timer >= def.interval && hc && hc.alive; s.timer -= def.interval)
                    hc.TakeDamage(new DamageInfo { attacker = s.attacker, inflictor = s.attacker, damage = s.damage, procCoefficient = 0f,
                        position = transform.position, damageType = DamageType.DoT, damageColorIndex = def.damageColorIndex });
                if (s.remaining <= 0f) Stacks.Remove(s);
            }
            if (Stacks.Count == 0 || !hc || !hc.alive) { Stacks.Clear(); Destroy(this); }
        }
    }
}
