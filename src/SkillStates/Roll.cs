/*
 * Dodge roll lasting duration seconds. The authority picks a direction from movement input or
 * current facing. Speed eases from 5 to 2.5 times move speed, and each tick velocity is reset
 * along that direction, based on how far the body actually moved. Camera FOV eases back to 60. On
 * entry the server grants armor and brief invincibility, plus a small bolt when a longsword is
 * equipped. The direction is serialized so every copy rolls the same way.
 */
using ObbeZo.Modules.BaseStates;
using ObbeZo.Survivors.DALVEVIK.Components;
using ObbeZo.Survivors.DALVEVIK;
using RoR2;
using RoR2.Projectile;
using UnityEngine.Networking;
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK.SkillStates
{
    public class Roll : EntityStates.BaseSkillState
    {
        public static float duration = 0.5f;
        public static float initialSpeedCoefficient = 5f;
        public static float finalSpeedCoefficient = 2.5f;

        public static string dodgeSoundString = "HenryRoll";
        public static float dodgeFOV = EntityStates.Commando.DodgeState.dodgeFOV;

        private float rollSpeed;
        private Vector3 forwardDirection;
        private Animator animator;
        private Vector3 previousPosition;

        public override void OnEnter()
        {
            base.OnEnter();
            animator = GetModelAnimator();

            // Only the authority reads input; other copies get the direction from OnDeserialize.
            // With no movement input, the current facing is used.
            if (isAuthority && inputBank && characterDirection) forwardDirection = (inputBank.moveVector == Vector3.zero ? characterDirection.forward : inputBank.moveVector).normalized;

            RecalculateRollSpeed();

            if (characterMotor && characterDirection)
            {
                characterMotor.velocity.y = 0f;
                // Assigning the whole vector leaves vertical speed at zero, so the roll starts
                // flat.
                characterMotor.velocity = forwardDirection * rollSpeed;
            }

            Vector3 worldDirection = characterMotor ? characterMotor.velocity : Vector3.zero;
            // Setting previousPosition one velocity-length behind means the first FixedUpdate
            // measures a movement direction along the launch velocity instead of zero.
            previousPosition = transform.position - worldDirection;

            PlayAnimation("FullBody, Override", "Roll", "Roll.playbackRate", duration, 0f);
            Util.PlaySound(DALVEVIKSurvivor.UsesStockRig ? "Play_commando_shift" : dodgeSoundString, gameObject);

            if (NetworkServer.active)
            {
                // With the default 0.5 duration, armor lasts 1.5 seconds and invincibility 0.25
                // seconds.
                characterBody.AddTimedBuff(DALVEVIKBuffs.armorBuff, 3f * duration);
                characterBody.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, 0.5f * duration);
                if (DALVEVIKWeaponComponent.UsesLongsword(characterBody))
                {
                    Vector3 start = characterBody.footPosition
                        + Vector3.up * 0.21f;
                    // The bolt starts 0.21 units above the feet and runs 2.5 units along the roll
                    // direction.
                    DALVEVIKLightning.Bolt(start, start + forwardDirection * 2.5f, 0.44f);
                }
            }
        }

        private void RecalculateRollSpeed()
        {
            // At 0.25 seconds the multiplier is Lerp(5, 2.5, 0.5) = 3.75; Lerp clamps, so after
            // the duration it stays at 2.5.
            rollSpeed = moveSpeedStat * Mathf.Lerp(initialSpeedCoefficient, finalSpeedCoefficient, fixedAge / duration);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            RecalculateRollSpeed();

            if (characterDirection)
            {
                characterDirection.forward = forwardDirection;
            }

            if (cameraTargetParams) cameraTargetParams.fovOverride = Mathf.Lerp(dodgeFOV, 60f, fixedAge / duration);

            // This is the direction the body actually moved since the last tick; a body that did
            // not move leaves velocity unchanged this tick.
            Vector3 horizontalMovement = (transform.position - previousPosition).normalized;

            if (characterMotor && characterDirection && horizontalMovement != Vector3.zero)
            {
                Vector3 newVelocity = horizontalMovement * rollSpeed;
                // Velocity is always along forwardDirection, scaled by how much of the actual
                // movement points forward: movement deflected 60 degrees gives half speed, and
                // backward movement gives zero instead of reversing.
                float boost = Mathf.Max(Vector3.Dot(newVelocity, forwardDirection), 0f);
                newVelocity = forwardDirection * boost;
                newVelocity.y = 0f;

                characterMotor.velocity = newVelocity;
            }

            // Updated every tick so the next tick measures only one tick's movement.
            previousPosition = transform.position;

            if (isAuthority && fixedAge >= duration)
            {
                outer.SetNextStateToMain();
                return;
            }
        }

        public override void OnExit()
        {
            // Clears the FOV override that FixedUpdate sets each tick.
            if (cameraTargetParams) cameraTargetParams.fovOverride = -1f;
            base.OnExit();
            characterMotor.disableAirControlUntilCollision = false;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(forwardDirection);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            forwardDirection = reader.ReadVector3();
        }
    }
}
