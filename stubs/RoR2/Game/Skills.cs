// Stand-in for the game's skills (RoR2.Skills, GenericSkill, SkillLocator): not the real RoR2.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public string[] keywordTokens;
        public Sprite icon;
        public string activationStateMachineName;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd, canceledFromSprinting, cancelSprintingOnActivation = true,
            fullRestockOnAssign = true, isCombatSkill = true, mustKeyPress, resetCooldownTimerOnUse, forceSprintDuringState;

        public virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = (EntityState)Activator.CreateInstance(activationState.stateType);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        public virtual void OnExecute(GenericSkill skillSlot) { }
        public virtual void OnFixedUpdate(GenericSkill skillSlot) { }
    }

    /// Hands its step to the state (before OnEnter) and advances it on each use.
    public partial class SteppedSkillDef : SkillDef
    {
        public interface IStepSetter { void SetStep(int i); }

        public int stepCount = 2;
        public bool resetStepsOnIdle;
        public float stepGraceDuration = 0.1f;

        public override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = base.InstantiateNextState(skillSlot);
            if (state is IStepSetter setter) setter.SetStep(skillSlot.step);
            return state;
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.step = (skillSlot.step + 1) % Math.Max(1, stepCount);
            skillSlot.idleTime = 0f;
        }

        public override void OnFixedUpdate(GenericSkill skillSlot)
        {
            var machine = skillSlot.stateMachine;
            if (!resetStepsOnIdle || !machine || machine.HasPendingState() || !machine.CanInterruptState(InterruptPriority.Any))
            {
                skillSlot.idleTime = 0f;
                return;
            }
            skillSlot.idleTime += Time.fixedDeltaTime;
            if (skillSlot.idleTime > stepGraceDuration) skillSlot.step = 0;
        }
    }

    public partial class SkillFamily : ScriptableObject
    {
        [Serializable]
        public partial struct Variant
        {
            public SkillDef skillDef;
        }

        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public partial class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public partial struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }

    /// One skill slot: the base skill from the family (or loadout), overrides on top, stock and cooldown.
    public partial class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Replacement = 4 }

        private struct Override
        {
            public object source;
            public SkillDef skillDef;
            public SkillOverridePriority priority;
        }

        public SkillFamily _skillFamily;
        public string skillName;
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef { get; private set; }
        public int stock { get; set; }
        public int maxStock { get; private set; }
        public float rechargeStopwatch { get; private set; }
        /// <summary>
        /// This is just the skill's base interval, kept from going below zero. The game's slot also
        /// multiplies it by the slot's cooldown scale and subtracts flat reduction, and it keeps
        /// the result from dropping below half a second unless the base interval is already
        /// shorter.
        /// </summary>
        public float finalRechargeInterval => skillDef ? Mathf.Max(0f, skillDef.baseRechargeInterval) : 0f;
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;
        internal int step;
        internal float idleTime;
        private List<Override> overrides;
        private EntityState lastState;

        private void Awake()
        {
            if (!baseSkill && skillFamily) SetBaseSkill(skillFamily.defaultSkillDef);
        }

        public void SetBaseSkill(SkillDef newBaseSkill)
        {
            baseSkill = newBaseSkill;
            Refresh();
        }

        public void SetSkillOverride(object source, SkillDef skill, SkillOverridePriority priority)
        {
            overrides ??= new List<Override>();
            if (Find(source, skill, priority) >= 0) return;
            overrides.Add(new Override { source = source, skillDef = skill, priority = priority });
            Refresh();
        }

        public void UnsetSkillOverride(object source, SkillDef skill, SkillOverridePriority priority)
        {
            int index = Find(source, skill, priority);
            if (index < 0) return;
            overrides.RemoveAt(index);
            Refresh();
        }

        private int Find(object source, SkillDef skill, SkillOverridePriority priority)
            => overrides == null ? -1 : overrides.FindIndex(o => o.source == source && o.skillDef == skill && o.priority == priority);

        /// The highest priority override wins; among equals the last one added.
        private void Refresh()
        {
            SkillDef chosen = baseSkill;
            int best = -1;
            if (overrides != null)
                foreach (var o in overrides)
                    if ((int)o.priority >= best) { best = (int)o.priority; chosen = o.skillDef; }
            if (chosen == skillDef) return;
            skillDef = chosen;
            step = 0;
            idleTime = 0f;
            rechargeStopwatch = 0f;
            lastState = null;
            // The stock cap here is the skill's base stock alone. In the game the body's bonus
            // stock is added to it.
            maxStock = skillDef ? skillDef.baseMaxStock : 0;
            if (!skillDef || skillDef.fullRestockOnAssign || stock > maxStock) stock = maxStock;
        }

        public bool ExecuteIfReady() => On.RoR2.GenericSkill.Invoke(this);

        public bool IsReady()
        {
            if (!skillDef || stock < skillDef.requiredStock) return false;
            var machine = stateMachine;
            return machine && !machine.HasPendingState() && machine.CanInterruptState(skillDef.interruptPriority);
        }

        /// The game's own ExecuteIfReady, below any hooks.
        internal bool ExecuteIfReadyOriginal()
        {
            if (!IsReady()) return false;
            var state = skillDef.InstantiateNextState(this);
            stateMachine.SetInterruptState(state, skillDef.interruptPriority);
            lastState = state;
            stock -= skillDef.stockToConsume;
            if (skillDef.resetCooldownTimerOnUse) rechargeStopwatch = 0f;
            skillDef.OnExecute(this);
            return true;
        }

        private void FixedUpdate()
        {
            if (!skillDef) return;
            skillDef.OnFixedUpdate(this);
            if (stock >= maxStock) { rechargeStopwatch = 0f; return; }
            var machine = stateMachine;
            if (skillDef.beginSkillCooldownOnSkillEnd && lastState != null && machine && machine.state == lastState) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch < finalRechargeInterval) return;
            rechargeStopwatch -= finalRechargeInterval;
            stock = Math.Min(maxStock, stock + skillDef.rechargeStock);
        }
    }
}
