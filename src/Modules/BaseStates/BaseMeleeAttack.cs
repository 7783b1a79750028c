using EntityStates;
using RoR2;
using RoR2.Skills;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace ObbeZo.Modules.BaseStates
{
    /// <summary>
    /// One melee swing of a stepped combo. Subclasses set the tuning fields before base.OnEnter;
    /// the hit window runs from attackStartPercentTime to attackEndPercentTime of duration, and a
    /// hit pauses the swing for hitStopDuration.
    /// </summary>
    public class BaseMeleeAttack : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        public int swingIndex;

        protected string hitboxGroupName, swingSoundString;
        protected DamageTypeCombo damageType;
        protected float damageCoefficient, baseDuration, attackStartPercentTime, attackEndPercentTime, earlyExitPercentTime,
            hitStopDuration, attackRecoil;
        // Subclasses read these without always setting them, so they keep defaults.
        protected float procCoefficient = 1f, hitHopVelocity = 4f;
        protected string playbackRateParam = "Slash.playbackRate";
        protected GameObject hitEffectPrefab;
        protected NetworkSoundEventIndex impactSound;

        protected OverlapAttack attack;
        protected float duration;
        /// <summary>Swing time; it stands still during hit stop, so the window and the exit wait too.</summary>
        private float stopwatch;

        private bool swung, hopped, inHitPause;
        private float hitPauseTimer;
        private Vector3 storedVelocity;

        public void SetStep(int i) => swingIndex = i;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            StartAimMode(0.5f + duration, false);
            PlayAttackAnimation();
            Transform model = GetModelTransform();
            attack = new OverlapAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                damage = damageCoefficient * damageStat,
                procCoefficient = procCoefficient,
                hitEffectPrefab = hitEffectPrefab,
                pushAwayForce = 300f,
                // Null when the model has no such group; TryFireAttack then hits nothing.
                hitBoxGroup = model ? Array.Find(model.GetComponents<HitBoxGroup>(), group => group.groupName == hitboxGroupName) : null,
                isCrit = RollCrit(),
                damageType = damageType,
                impactSound = impactSound,
            };
        }

        protected virtual void PlayAttackAnimation() { }
        protected virtual void PlaySwingEffect() { }

        /// <summary>True when something was hit this tick.</summary>
        protected virtual bool TryFireAttack() => attack.hitBoxGroup && attack.Fire();

        protected virtual void UpdateAttackPose(float progress) { }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (inHitPause)
            {
                hitPauseTimer -= Time.fixedDeltaTime;
                if (characterMotor) characterMotor.velocity = Vector3.zero;
                if (hitPauseTimer > 0f) return;
                inHitPause = false;
                if (characterMotor) characterMotor.velocity = storedVelocity;
            }
            stopwatch += Time.fixedDeltaTime;
            UpdateAttackPose(Mathf.Clamp01(stopwatch / duration));

            // A window shorter than a tick still opens once.
            if (stopwatch >= duration * attackStartPercentTime && (!swung || stopwatch <= duration * attackEndPercentTime))
            {
                if (!swung)
                {
                    swung = true;
                    if (!string.IsNullOrEmpty(swingSoundString)) Util.PlayAttackSpeedSound(swingSoundString, gameObject, attackSpeedStat);
                    PlaySwingEffect();
                    if (isAuthority) AddRecoil(-attackRecoil, -2f * attackRecoil, -0.5f * attackRecoil, 0.5f * attackRecoil);
                }
                if (isAuthority && TryFireAttack()) OnHitEnemyAuthority();
            }

            if (isAuthority && stopwatch >= duration) outer.SetNextStateToMain();
        }

        /// <summary>The first hit hops an airborne attacker once; every hit outside a pause starts hit stop.</summary>
        private void OnHitEnemyAuthority()
        {
            if (!hopped)
            {
                hopped = true;
                if (characterMotor && !characterMotor.isGrounded && hitHopVelocity > 0f) SmallHop(characterMotor, hitHopVelocity);
            }
            if (inHitPause || hitStopDuration <= 0f) return;
            storedVelocity = characterMotor ? characterMotor.velocity : Vector3.zero;
            hitPauseTimer = hitStopDuration / attackSpeedStat;
            inHitPause = true;
        }

        /// <summary>After earlyExitPercentTime any skill, such as the next step, may cut in.</summary>
        public override InterruptPriority GetMinimumInterruptPriority()
            => stopwatch >= duration * earlyExitPercentTime ? InterruptPriority.Any : InterruptPriority.Skill;

        public override void OnExit()
        {
            if (inHitPause && characterMotor) characterMotor.velocity = storedVelocity;
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(swingIndex);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            swingIndex = reader.ReadInt32();
        }
    }
}
