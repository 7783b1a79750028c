// Stand-in for RoR2's character body, health and team (stats, buffs, damage): not the real RoR2.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using R2API;
using UnityEngine;

namespace RoR2
{
    public partial class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();

        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public BodyIndex bodyIndex = BodyIndex.None;
        public float baseMaxHealth = 100f, levelMaxHealth, baseRegen, levelRegen, baseMaxShield, levelMaxShield;
        public float baseMoveSpeed = 7f, levelMoveSpeed, baseAcceleration = 80f, baseJumpPower = 15f, levelJumpPower;
        public float baseDamage = 12f, levelDamage, baseAttackSpeed = 1f, levelAttackSpeed, baseCrit = 1f, levelCrit;
        public float baseArmor, levelArmor, sprintingSpeedMultiplier = 1.45f;
        public int baseJumpCount = 1;
        public float level = 1f;
        public Transform aimOriginTransform;

        public float maxHealth { get; private set; }
        public float maxShield { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }

        public CharacterMaster master { get; set; }
        /// Set by the host for the body a player drives (the game derives it from the master's player controller).
        public bool isPlayerControlled { get; set; }
        /// <summary>
        /// Always true in this stub; in RoR2 this depends on whether this machine has network
        /// authority over the body.
        /// </summary>
        public bool hasEffectiveAuthority => true;

        private TeamComponent team; private HealthComponent health; private SkillLocator skills; private InputBankTest input;
        private CharacterMotor motor; private ModelLocator models;
        public TeamComponent teamComponent => team ? team : team = GetComponent<TeamComponent>();
        public HealthComponent healthComponent => health ? health : health = GetComponent<HealthComponent>();
        public SkillLocator skillLocator => skills ? skills : skills = GetComponent<SkillLocator>();
        public InputBankTest inputBank => input ? input : input = GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => motor ? motor : motor = GetComponent<CharacterMotor>();
        public ModelLocator modelLocator => models ? models : models = GetComponent<ModelLocator>();

        /// The body's origin is the centre of its capsule, as in the game.
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => transform.position + Vector3.down * (characterMotor
            ? characterMotor.capsuleHeight * 0.5f - characterMotor.capsuleYOffset : 1f);
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        public string GetDisplayName() => Language.GetString(baseNameToken);

        private Dictionary<BuffIndex, int> buffCounts;
        private List<(BuffIndex index, float timer)> timedBuffs;
        private Dictionary<BuffIndex, int> Buffs => buffCounts ??= new Dictionary<BuffIndex, int>();
        private List<(BuffIndex index, float timer)> Timed => timedBuffs ??= new List<(BuffIndex, float)>();
        private bool statsDirty;

        public int GetBuffCount(BuffIndex index) => Buffs.TryGetValue(index, out int n) ? n : 0;
        public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;

        public void SetBuffCount(BuffIndex index, int count)
        {
            if (index == BuffIndex.None) return;
            count = Mathf.Max(0, count);
            if (GetBuffCount(index) == count) return;
            Buffs[index] = count;
            statsDirty = true;
        }
        public void AddBuff(BuffIndex index) => SetBuffCount(index, GetBuffCount(index) + 1);
        public void RemoveBuff(BuffIndex index) => SetBuffCount(index, GetBuffCount(index) - 1);
        /// Not in the game (it has AddTimedBuffAuthority); here the authority is this machine.
        public void AddBuffAuthority(BuffIndex index) => AddBuff(index);
        public void RemoveBuffAuthority(BuffIndex index) => RemoveBuff(index);

        /// A stacking buff gets a new stack with its own timer; a non-stacking one is refreshed to the longer time.
        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (!def || def.buffIndex == BuffIndex.None) return;
            int i = Timed.FindIndex(t => t.index == def.buffIndex);
            if (!def.canStack && i >= 0) { Timed[i] = (def.buffIndex, Mathf.Max(Timed[i].timer, duration)); return; }
            if (!def.canStack && HasBuff(def)) return;
            AddBuff(def.buffIndex);
            Timed.Add((def.buffIndex, duration));
        }

        public void RecalculateStats()
        {
            statsDirty = false;
            var a = RecalculateStatsAPI.Collect(this);
            float lv = level - 1f, oldMax = maxHealth;
            maxHealth = (baseMaxHealth + levelMaxHealth * lv + a.baseHealthAdd) * (1f + a.healthMultAdd) * a.healthTotalMult;
            // Shield is computed here but never absorbs damage in this stub's TakeDamage, unlike
            // RoR2, where shield is spent before health.
            maxShield = (baseMaxShield + levelMaxShield * lv + a.baseShieldAdd) * (1f + a.shieldMultAdd) * a.shieldTotalMult;
            regen = (baseRegen + levelRegen * lv + a.baseRegenAdd) * (1f + a.regenMultAdd) * a.regenTotalMult;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * lv + a.baseMoveSpeedAdd) * (1f + a.moveSpeedMultAdd) * a.moveSpeedTotalMult;
            // Fixed to the base value in this stub; RoR2 scales acceleration by the body's move
            // speed relative to its base move speed, so speed bonuses also raise acceleration.
            acceleration = baseAcceleration;
            jumpPower = (baseJumpPower + levelJumpPower * lv + a.baseJumpPowerAdd) * (1f + a.jumpPowerMultAdd) * a.jumpPowerTotalMult;
            // Nothing adds jumps in this stub; in RoR2 items that grant extra jumps add to the
            // base count here.
            maxJumpCount = baseJumpCount;
            damage = (baseDamage + levelDamage * lv + a.baseDamageAdd) * (1f + a.damageMultAdd) * a.damageTotalMult;
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * lv + a.baseAttackSpeedAdd) * (1f + a.attackSpeedMultAdd) * a.attackSpeedTotalMult;
            crit = (baseCrit + levelCrit * lv + a.critAdd) * a.critTotalMult;
            armor = (baseArmor + levelArmor * lv + a.armorAdd) * a.armorTotalMult;
            // As in the game, a higher maximum raises current health by the difference.
            var hc = healthComponent;
            if (hc && hc.alive) hc.health = Mathf.Min(hc.health + Mathf.Max(0f, maxHealth - oldMax), maxHealth);
        }

        /// As in the game, stats are first computed in Start, after every component's Awake, and the body
        /// starts at full health.
        private void Start()
        {
            RecalculateStats();
            if (healthComponent) healthComponent.health = maxHealth;
        }
        private void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        private void OnDisable() => instancesList.Remove(this);

        private void FixedUpdate()
        {
            var timed = Timed;
            for (int i = timed.Count - 1; i >= 0; i--)
            {
                var t = (timed[i].index, timer: timed[i].timer - Time.fixedDeltaTime);
                if (t.timer > 0f) { timed[i] = t; continue; }
                timed.RemoveAt(i);
                RemoveBuff(t.index);
            }
            if (statsDirty) RecalculateStats();
        }
    }

    public partial class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;
        public float health;

        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        /// <summary>
        /// Health alone over maximum health in this stub; RoR2's combined fraction also counts
        /// shield in both the current and the full amount.
        /// </summary>
        public float combinedHealthFraction => fullHealth > 0f ? health / fullHealth : 0f;
        public float Networkhealth { get => health; set => health = value; }

        private void Awake()
        {
            if (!body) body = GetComponent<CharacterBody>();
            if (body && health <= 0f) health = body.maxHealth;
        }

        private void FixedUpdate()
        {
            if (alive && body && body.regen > 0f) health = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
        }

        /// Armor reduces damage by 100/(100+armor) (negative armor increases it), crits double it;
        /// raises onServerDamageDealt and, on a kill, onDeathProcServer.
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null) return;
            damageInfo.rejected = !alive || (body && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            if (damageInfo.rejected) return;
            float amount = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            float armor = body ? body.armor : 0f;
            if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
                amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            float before = health;
            // Damage comes straight off health in this stub; RoR2 takes it from barrier and shield
            // first.
            health = Mathf.Max(0f, health - amount);
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0) health = Mathf.Max(health, Mathf.Min(1f, before));
            var report = new DamageReport(damageInfo, this, before - health, before);
            GlobalEventManager.RaiseDamageDealt(report);
            if (before > 0f && !alive) GlobalEventManager.RaiseDeath(report);
        }
    }

    /// <summary>
    /// Only three named teams in this stub; RoR2 also names Lunar and Void teams below Count.
    /// </summary>
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Count = 5 }

    public partial class TeamComponent : MonoBehaviour
    {
        [SerializeField] private TeamIndex _teamIndex = TeamIndex.None;
        public TeamIndex teamIndex { get => _teamIndex; set => _teamIndex = value; }
    }

    public partial struct TeamMask
    {
        public byte a;
        public static TeamMask all => new TeamMask { a = (1 << (int)TeamIndex.Count) - 1 };
        public static TeamMask allButNeutral { get { var m = all; m.RemoveTeam(TeamIndex.Neutral); return m; } }

        public bool HasTeam(TeamIndex team) => team >= 0 && team < TeamIndex.Count && (a & (1 << (int)team)) != 0;
        public void RemoveTeam(TeamIndex team) { if (team >= 0 && team < TeamIndex.Count) a &= (byte)~(1 << (int)team); }
        /// Every team except neutral and the given one.
        public static TeamMask GetEnemyTeams(TeamIndex team) { var m = allButNeutral; m.RemoveTeam(team); return m; }
    }

    public partial class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Player;
        private CharacterBody body;

        public GameObject GetBodyObject() => body ? body.gameObject : null;

        /// Instantiates bodyPrefab, links the body to this master and puts it on the master's team.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            body = Object.Instantiate(bodyPrefab, position, rotation).GetComponent<CharacterBody>();
            if (!body) return null;
            body.master = this;
            if (body.teamComponent) body.teamComponent.teamIndex = teamIndex;
            return body;
        }
    }
}
