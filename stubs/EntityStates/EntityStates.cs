// Stand-in for the game's entity states (EntityStates): not the real RoR2.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    /// SpawnStop is not in the game's enum; the project needs it above PrioritySkill.
    public enum InterruptPriority { Any, Skill, PrioritySkill, SpawnStop = 4, Death = 7 }

    [Serializable]
    public partial struct SerializableEntityStateType
    {
        public Type stateType;
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    }

    public partial class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge, age;

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public bool isAuthority => !characterBody || characterBody.hasEffectiveAuthority;
        public CharacterBody characterBody => Get<CharacterBody>();
        public CharacterMotor characterMotor => Get<CharacterMotor>();
        public CharacterDirection characterDirection => Get<CharacterDirection>();
        public InputBankTest inputBank => Get<InputBankTest>();
        public CameraTargetParams cameraTargetParams => Get<CameraTargetParams>();
        public SkillLocator skillLocator => Get<SkillLocator>();
        public ModelLocator modelLocator => Get<ModelLocator>();
        private T Get<T>() where T : Component => outer ? outer.GetComponent<T>() : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        protected Animator GetModelAnimator() { var model = GetModelTransform(); return model ? model.GetComponent<Animator>() : null; }
        /// <summary>
        /// This and PlayCrossfade have empty bodies in this stub, so no animator state plays. In
        /// the game they play the named state on the model's Animator layer.
        /// </summary>
        protected void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float transition = 0f) { }
        protected void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration) { }
        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
    }

    public partial class BaseState : EntityState
    {
        public float attackSpeedStat = 1f, damageStat, critStat, moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (!body) return;
            attackSpeedStat = body.attackSpeed;
            damageStat = body.damage;
            critStat = body.crit;
            moveSpeedStat = body.moveSpeed;
        }

        public Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
        protected bool RollCrit() => UnityEngine.Random.value * 100f < critStat;
        public TeamIndex GetTeam() => characterBody && characterBody.teamComponent ? characterBody.teamComponent.teamIndex : TeamIndex.None;
        /// <summary>
        /// Empty in this stub, so no camera kick happens. In the game, recoil is passed to the
        /// camera.
        /// </summary>
        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }

        /// Faces the aim direction: the body turns to where it shoots.
        protected void StartAimMode(float duration = 2f, bool snap = false)
        {
            // duration and snap are ignored here: the body turns once, at this call. The game
            // keeps the body facing the aim for duration seconds through an aim timer on the body.
            var direction = characterDirection;
            if (!direction) return;
            Vector3 aim = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up);
            if (aim.sqrMagnitude < 1e-6f) return;
            direction.forward = aim;
            direction.moveVector = aim;
        }

        protected static void SmallHop(CharacterMotor motor, float velocity)
        {
            if (!motor) return;
            motor.Motor.ForceUnground();
            motor.velocity.y = velocity;
        }
    }

    public partial class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    /// The body's main state; stands in for the player controller too: walks (the motor accelerates toward
    /// moveDirection), turns, jumps and presses the skills from InputBankTest.
    public partial class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var input = inputBank;
            if (!isAuthority || !input) return;
            var body = characterBody;
            var motor = characterMotor;
            Vector3 move = input.moveVector;
            if (motor)
            {
                motor.moveDirection = move;
                // This stub allows only a single grounded jump at jumpPower. The game also allows
                // air jumps up to the body's jump count and plays jump effects.
                if (body && input.jump.justPressed && motor.isGrounded)
                {
                    motor.Motor.ForceUnground();
                    motor.velocity.y = body.jumpPower;
                }
            }
            var direction = characterDirection;
            if (direction) direction.moveVector = move;
            var skills = skillLocator;
            if (!skills) return;
            Press(skills.primary, input.skill1);
            Press(skills.secondary, input.skill2);
            Press(skills.utility, input.skill3);
            Press(skills.special, input.skill4);
        }

        private static void Press(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (!skill || !skill.skillDef) return;
            if (skill.skillDef.mustKeyPress ? button.justPressed : button.down) skill.ExecuteIfReady();
        }
    }

    public partial class Idle : EntityState { }

    /// Initial body state on arrival: lasts duration seconds, then hands over to the main state.
    public partial class SpawnTeleporterState : BaseState
    {
        public static float duration = 2f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

namespace EntityStates.Commando
{
    public partial class DodgeState : BaseState
    {
        public static float dodgeFOV = 90f;
    }
}
