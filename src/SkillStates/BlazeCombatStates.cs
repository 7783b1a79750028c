/*
 * Implements the survivor's combat skills as entity states. The shared base times each move from
 * fixedAge and drives an optional model-side motion component. It routes hits down a radiant,
 * lightning or ignite-blast path according to weapon checks made in Begin. The concrete states
 * cover a two-hand fireball, a hop-and-dive ground slam, a hide-and-blink dash, a summoned dragon
 * strike, a fire dome and an awakening scene that overrides the local camera. Each move compares
 * Phase against fixed thresholds and advances the strikes counter so that each stage runs once.
 * Server-side work is gated on NetworkServer.active, while movement and state changes are gated on
 * isAuthority.
 */
using ObbeZo.Survivors.DALVEVIK.Components;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace ObbeZo.Survivors.DALVEVIK.SkillStates
{
    /// <summary>
    /// Base for the timed Blaze moves. Subclasses call Begin in OnEnter before Phase or
    /// ReturnWhenDone is used, because duration stays zero until Begin sets it.
    /// </summary>
    public abstract class BlazeCombatState : BaseSkillState
    {
        /// <summary>
        /// May be null when the model has no DALVEVIKMotion, so every use is null-checked.
        /// </summary>
        protected DALVEVIKMotion motion;
        protected float duration;
        /// <summary>
        /// Stage counter that subclasses advance past each threshold so its action runs once.
        /// Strike also prints it in its debug log.
        /// </summary>
        protected int strikes;
        /// <summary>
        /// Set once in Begin from the longsword check. Strike tests Radiant first, so when both
        /// flags are true the radiant path wins.
        /// </summary>
        protected bool Lightning { get; private set; }
        protected bool Radiant { get; private set; }
        /// <summary>
        /// Normalized progress from 0 to 1. For example, with duration 0.64 s and fixedAge 0.32 s,
        /// Phase is 0.5.
        /// </summary>
        protected float Phase => Mathf.Clamp01(fixedAge / duration);
        /// <summary>
        /// Scaled moves shorten by the square root of attack speed, with a floor of 0.24 s. For
        /// example, 0.64 s at attack speed 4 gives 0.32 s, and at speed 16 gives 0.16 s, which the
        /// floor raises to 0.24 s. Aim mode is held 0.2 s past the move.
        /// </summary>
        protected void Begin(float animationDuration, bool scaleWithAttackSpeed = true)
        {
            var model = GetModelTransform();
            motion = model ? model.GetComponent<DALVEVIKMotion>() : null;
            Lightning = DALVEVIKWeaponComponent.UsesLongsword(characterBody);
            Radiant = DALVEVIKWeaponComponent.UsesLightHammer(characterBody);
            duration = scaleWithAttackSpeed
                ? Mathf.Max(0.24f, animationDuration / Mathf.Sqrt(attackSpeedStat))
                : animationDuration;
            StartAimMode(duration + 0.2f);
        }
        protected void ReturnWhenDone()
        {
            // Only the authority switches back to the main state. Subclasses call this at the end
            // of FixedUpdate.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
        /// <summary>
        /// Applies one hit through whichever path the weapon flags select. The radiant and
        /// lightning paths run only on the server and then return, while the fire path runs only
        /// where the body has authority.
        /// </summary>
        private protected void Strike(Vector3 point, float radius, float coefficient,
            DamageSource source, Vector3 force, DALVEVIKBlazeBurst.Kind effect, Vector3 direction)
        {
            // Below rank 1 no path fires: there is no damage and no effect.
            if (DALVEVIKTransformation.Rank(characterBody) < 1)
            {
                return;
            }
            if (Radiant)
            {
                if (NetworkServer.active)
                {
                    DALVEVIKRadiance.Spawn(DALVEVIKRadiance.Shape.Impact, point, direction, radius, 0.48f);
                    // Rolled once so that the radiance hit and the ground wave share the same crit
                    // result.
                    var crit = RollCrit();
                    var struck = DALVEVIKRadiance.Hit(
                        characterBody, point, radius, coefficient, crit, source, force.magnitude);
                    // Only Secondary hits, which the ground slam makes, add the travelling ground
                    // wave.
                    if (source == DamageSource.Secondary)
                    {
                        DALVEVIKLightGroundWave.Launch(
                            characterBody,
                            point,
                            DALVEVIKRadiance.Planar(direction, transform.forward),
                            8,
                            3.25f,
                            crit,
                            source,
                            2.65f);
                    }
                    Log.Info($"DALVEVIK radiant {GetType().Name} hit {struck} targets.");
                }
                return;
            }
            if (Lightning)
            {
                if (NetworkServer.active)
                {
                    // The visual impact is drawn at 80% of the damage radius.
                    DALVEVIKLightning.Impact(point, radius * 0.8f);
                    var struck = DALVEVIKLightningAttack.Hit(
                        characterBody,
                        point,
                        radius,
                        coefficient,
                        source,
                        RollCrit(),
                        shock: true,
                        force,
                        1,
                        360);
                    Log.Debug($"DALVEVIK lightning {GetType().Name} strike {strikes}: {struck} targets.");
                }
                return;
            }
            if (!isAuthority) return;
            // The burst visual is 70% of the blast radius.
            DALVEVIKBlazeBurst.Spawn(point, direction, radius * 0.7f, effect);
            // There is no falloff, so every target in the radius takes coefficient × damageStat.
            // For example, the slam's 10.8 at a damageStat of 12 deals 129.6 and ignites on hit.
            var result = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                baseDamage = coefficient * damageStat,
                baseForce = 400,
                bonusForce = force,
                position = point,
                radius = radius,
                falloffModel = BlastAttack.FalloffModel.None,
                crit = RollCrit(),
                procCoefficient = 1,
                damageType = new DamageTypeCombo
                {
                    damageType = DamageType.IgniteOnHit | DamageType.AOE,
                    damageSource = source
                }
            }.Fire();
            Log.Debug($"DALVEVIK Ignition {GetType().Name} strike {strikes}: {result.hitCount} targets.");
        }
        public override void OnExit()
        {
            // Hands this state back to the motion component so it can finish the move it was
            // sampling.
            if (motion)
            {
                motion.FinishBlazeMove(this);
            }
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Until 80% of Phase only Skill priority or higher can interrupt, and after that any
            // state can.
            return Phase < 0.8f ? InterruptPriority.Skill : InterruptPriority.Any;
        }
    }
    /// <summary>
    /// Alternates hands through SteppedSkillDef: step 0 throws from the right hand and every other
    /// step from the left. The server discharges lightning, while the authority launches the blue
    /// fireball projectile.
    /// </summary>
    public sealed class BlazeFireball : BlazeCombatState, SteppedSkillDef.IStepSetter
    {
        /// <summary>
        /// The release point as a fraction of Phase.
        /// </summary>
        internal const float Release = 0.48f;
        private int step;
        public override void OnEnter()
        {
            base.OnEnter();
            Begin(0.64f);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var rightHand = step == 0;
            if (motion)
            {
                motion.SampleBlazeMove(this, rightHand ? 0 : 1, Phase);
            }
            // The stage is consumed before the rank check, so a body below rank 1 passes the
            // release point and fires nothing.
            if (strikes == 0 && Phase >= Release)
            {
                strikes = 1;
                if (DALVEVIKTransformation.Rank(characterBody) > 0)
                {
                    // Lightning reuses the fireball's range, radius and damage for a bolt along
                    // the aim ray. Fire needs the projectile prefab to be loaded.
                    if (Lightning && NetworkServer.active)
                    {
                        var origin = motion ? motion.FireballOrigin(rightHand) : characterBody.corePosition;
                        DALVEVIKLightningAttack.Discharge(
                            characterBody,
                            origin,
                            GetAimRay(),
                            DALVEVIKBlueFireball.Range,
                            DALVEVIKBlueFireball.Radius,
                            DALVEVIKBlueFireball.Damage,
                            DamageSource.Primary,
                            RollCrit(),
                            1);
                        Log.Debug($"DALVEVIK Ignition lightning bolt: released from the {(rightHand ? "right" : "left")} hand.");
                    }
                    else if (!Lightning && isAuthority && DALVEVIKAssets.blueFireball)
                    {
                        Launch(rightHand);
                    }
                }
            }
            ReturnWhenDone();
        }
        /// <summary>
        /// Starts at the throwing hand and aims at the world point under the crosshair, or at the
        /// end of the range if nothing is hit.
        /// </summary>
        private void Launch(bool rightHand)
        {
            var ray = GetAimRay();
            var center = characterBody.corePosition;
            var origin = motion ? motion.FireballOrigin(rightHand) : center;
            // If a wall lies between the body core and the hand, the shot starts from the core so
            // it does not spawn past geometry.
            if (Physics.Linecast(center, origin, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                origin = center;
            }
            var target = ray.GetPoint(DALVEVIKBlueFireball.Range);
            if (Physics.Raycast(ray, out var hit, DALVEVIKBlueFireball.Range, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore))
            {
                target = hit.point;
            }
            var direction = target - origin;
            // The direction is not yet normalized, so the dot product is how far the target lies
            // ahead along the aim ray. A target less than 0.5 m ahead, or behind the hand, falls
            // back to the plain aim direction.
            if (Vector3.Dot(direction, ray.direction) < 0.5f)
            {
                direction = ray.direction;
            }
            var dir = direction.normalized;
            DALVEVIKBlazeBurst.Spawn(origin, dir, 1.35f, DALVEVIKBlazeBurst.Kind.BlueRelease);
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = DALVEVIKAssets.blueFireball,
                owner = gameObject,
                position = origin,
                rotation = Util.QuaternionSafeLookRotation(dir),
                damage = damageStat * DALVEVIKBlueFireball.Damage,
                damageTypeOverride = new DamageTypeCombo
                {
                    damageType = DamageType.IgniteOnHit | DamageType.AOE,
                    damageSource = DamageSource.Primary
                },
                damageColorIndex = DamageColorIndex.Default,
                crit = RollCrit(),
                force = 420
            });
            Log.Debug($"DALVEVIK blue fireball: released from the {(rightHand ? "right" : "left")} hand.");
        }
        /// <summary>
        /// Called by SteppedSkillDef to choose the hand for this activation.
        /// </summary>
        public void SetStep(int index) => step = index;
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Sent as a byte, so only step values 0 to 255 round-trip. The write order must mirror
            // OnDeserialize.
            writer.Write((byte)step);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            step = reader.ReadByte();
        }
    }
    /// <summary>
    /// The slam hops at Lift, steers downward from Dive, and strikes when it touches ground after
    /// 62% of Phase. It then plays the rest of the animation over a recovery time, and a 2.6 s cap
    /// ends it if it never lands.
    /// </summary>
    public sealed class BlazeGroundSlam : BlazeCombatState
    {
        internal const float Lift = 0.20f;
        internal const float Dive = 0.52f;
        internal const float Contact = 0.72f;
        /// <summary>
        /// The aim direction flattened at entry, used for the hop, the dive and the strike
        /// placement.
        /// </summary>
        private Vector3 forward;
        /// <summary>
        /// Negative until the impact tick records its fixedAge.
        /// </summary>
        private float impactedAt = -1;
        public override void OnEnter()
        {
            base.OnEnter();
            Begin(1.52f);
            forward = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up).normalized;
            // Looking straight up or down flattens the aim to almost nothing, so the body's facing
            // is used instead.
            if (forward.sqrMagnitude < 0.01f) forward = transform.forward;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var phase = Phase;
            // The hop applies only when grounded, but the stage is consumed either way, so an
            // airborne start goes straight to the dive.
            if (strikes == 0 && phase >= Lift)
            {
                strikes = 1;
                if (isAuthority && characterMotor && characterMotor.isGrounded)
                {
                    characterMotor.Motor.ForceUnground();
                    characterMotor.velocity = forward * 4.8f + Vector3.up * 9.8f;
                }
            }
            // This runs every tick until the impact sets strikes to 2.
            if (strikes == 1 && phase >= Dive)
            {
                DiveTowardSurface();
            }
            // Recovery is the last 28% of duration, with a minimum of 0.18 s. At attack speed 1
            // that is 1.52 × 0.28 = 0.4256 s.
            var recovery = Mathf.Max(0.18f, duration * (1 - Contact));
            // Before impact the pose is held at 0.665 or less while airborne. After impact it
            // blends from Contact to 1 over the recovery, so halfway through recovery it reads
            // 0.86.
            var playback = impactedAt >= 0
                ? Mathf.Lerp(Contact, 1, Mathf.Clamp01((fixedAge - impactedAt) / recovery))
                : Mathf.Min(phase, 0.665f);
            if (motion)
            {
                motion.SampleBlazeMove(this, 2, playback);
            }
            // Exits once recovery is done, or after 2.6 s if no ground contact ever came.
            if (isAuthority && ((impactedAt >= 0 && fixedAge >= impactedAt + recovery) || fixedAge >= 2.6f))
            {
                outer.SetNextStateToMain();
            }
        }
        private void DiveTowardSurface()
        {
            var bodyFootPosition = characterBody.footPosition;
            var grounded = characterMotor && characterMotor.isGrounded;
            // Velocity bends toward 9.5 forward and 31 down, at up to 225 units per second. With a
            // 0.02 s step that is 4.5 per tick.
            if (isAuthority && characterMotor && !grounded)
            {
                characterMotor.velocity = Vector3.MoveTowards(
                    characterMotor.velocity,
                    forward * 9.5f + Vector3.down * 31,
                    225 * Time.fixedDeltaTime);
            }
            // Impact needs both Phase of at least 0.62 and ground contact. Landing between Dive
            // and 0.62 waits for the phase.
            if (Phase < 0.62f || !grounded) return;
            strikes = 2;
            impactedAt = fixedAge;
            if (isAuthority && characterMotor)
            {
                // Vertical speed is dropped and horizontal speed is kept at 12%, so the body
                // barely slides after the hit.
                characterMotor.velocity = Vector3.ProjectOnPlane(
                    characterMotor.velocity, Vector3.up) * 0.12f;
            }
            var point = bodyFootPosition + forward * 1.35f;
            // Probes 1.35 m ahead of the feet from 0.8 m above, down to 0.68 m below foot level. A
            // hit snaps the strike to that surface, and a miss such as a ledge falls back to under
            // the feet. The 0.11 m lift keeps the point above the floor.
            if (Physics.Raycast(point + Vector3.up * 0.8f, Vector3.down, out var hit, 1.48f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                point = hit.point + Vector3.up * 0.11f;
            }
            else
            {
                point = bodyFootPosition + Vector3.up * 0.11f;
            }
            // Radius 9.2 with an upward force of 790. The Secondary source also makes the radiant
            // path launch its ground wave.
            Strike(
                point,
                9.2f,
                10.8f,
                DamageSource.Secondary,
                Vector3.up * 790,
                DALVEVIKBlazeBurst.Kind.GroundSlam,
                forward);
            if (isAuthority) Log.Debug("DALVEVIK Ignition Ground Slam: both fists hit at ground contact.");
        }
    }
    /// <summary>
    /// The dash hides the model at 28% of Phase, blinks at 53% and reveals at 66%. Its 0.41 s
    /// duration is not scaled, so these fall at roughly 0.115, 0.217 and 0.27 s.
    /// </summary>
    public sealed class BlazeDash : BlazeCombatState
    {
        private CharacterModel model;
        /// <summary>
        /// Records whether this state raised invisibilityCount, so the count is lowered exactly
        /// once.
        /// </summary>
        private bool hidden;
        public override void OnEnter()
        {
            base.OnEnter();
            Begin(0.41f, false);
            model = GetModelTransform() ?
                GetModelTransform().GetComponent<CharacterModel>() : null;
        }
        /// <summary>
        /// Hides the model and grants 0.21 s of HiddenInvincibility on the server, then plays the
        /// weapon's departure effect.
        /// </summary>
        private void Vanish()
        {
            if (model)
            {
                // Counted rather than toggled, so it must be paired with the decrement in Reveal.
                model.invisibilityCount++;
                hidden = true;
            }
            if (NetworkServer.active) characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.21f);
            if (Radiant && NetworkServer.active)
            {
                DALVEVIKRadiance.Spawn(
                    DALVEVIKRadiance.Shape.Pillar,
                    characterBody.footPosition,
                    Vector3.up,
                    4.2f,
                    0.34f);
            }
            else if (Lightning) DALVEVIKLightning.Impact(characterBody.corePosition, 2.4f);
            else if (!Radiant && isAuthority)
                DALVEVIKBlazeBurst.Spawn(
                    characterBody.corePosition, GetAimRay().direction, 3.1f,
                    DALVEVIKBlazeBurst.Kind.DashOut);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (motion)
            {
                motion.SampleBlazeMove(this, 4, Phase);
            }
            if (strikes == 0 && Phase >= 0.28f)
            {
                strikes = 1;
                Vanish();
            }
            if (strikes == 1 && Phase >= 0.53f)
            {
                strikes = 2;
                // The authority always blinks to move the body. With lightning or light the server
                // also runs Blink, because those Strike paths only hit on the server.
                if (isAuthority || ((Lightning || Radiant) && NetworkServer.active)) Blink();
            }
            // Safe to run on every tick after 66%, because the hidden flag makes only the first
            // call lower the count.
            if (Phase >= 0.66f) Reveal();
            ReturnWhenDone();
        }
        private void Blink()
        {
            // The aim direction is flattened while grounded so the blink stays level. A zero
            // result falls back to the body's facing.
            var direction = inputBank ? inputBank.aimDirection.normalized : transform.forward;
            if (characterMotor && characterMotor.isGrounded)
                direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            if (direction.sqrMagnitude < 0.01f) direction = transform.forward;
            // Sweeps a slightly thinner copy of the body capsule. For a capsule of radius 0.5 and
            // height 2, radius is 0.41 and half is max(0.41, 1 − 0.41 − 0.1) = 0.49.
            var radius = characterMotor ? characterMotor.capsuleRadius * 0.82f : 0.45f;
            var half = characterMotor
                ? Mathf.Max(radius, characterMotor.capsuleHeight * 0.5f - radius - 0.1f)
                : 0.55f;
            var capsuleCenter = transform.position + Vector3.up *
                (characterMotor ? characterMotor.capsuleYOffset : 0.9f);
            var distance = 8.5f;
            if (Physics.CapsuleCast(capsuleCenter + Vector3.up * half,
                    capsuleCenter - Vector3.up * half, radius, direction, out var wall,
                    distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // Stops 0.28 m short of the wall, and never travels a negative distance.
                distance = Mathf.Max(0, wall.distance - 0.28f);
            }
            var origin = characterBody.corePosition;
            // Trail effects are drawn only for blinks longer than 2.5 m.
            if (distance > 2.5f)
            {
                if (Radiant && NetworkServer.active)
                {
                    DALVEVIKRadiance.Spawn(
                        DALVEVIKRadiance.Shape.Wake,
                        origin,
                        direction,
                        distance,
                        0.46f);
                }
                else if (Lightning)
                {
                    DALVEVIKLightning.Bolt(origin, origin + direction * distance, 1.18f);
                }
                else if (!Radiant)
                {
                    DALVEVIKBlazeBurst.Spawn(
                        origin + direction * (distance * 0.48f), direction, 1.9f,
                        DALVEVIKBlazeBurst.Kind.DashWake);
                }
            }
            if (isAuthority)
            {
                // Moves from transform.position along the direction and leaves a small residual
                // speed of 4.
                TeleportHelper.TeleportBody(characterBody, transform.position + direction * distance);
                if (characterMotor) characterMotor.velocity = direction * 4;
                Log.Debug(
                    $"DALVEVIK Ignition {(Radiant ? "Light" : Lightning ? "Lightning" : "Fire")} Dash: blinked {distance:F1}m.");
            }
            // Lightning and light hits land at the computed destination, since on the server the
            // body may not have moved yet. Fire hits read corePosition after the authority
            // teleport.
            Strike(
                Lightning || Radiant ? origin + direction * distance : characterBody.corePosition,
                4.4f,
                4.25f,
                DamageSource.Utility,
                direction * 450,
                DALVEVIKBlazeBurst.Kind.DashIn,
                direction);
        }
        private void Reveal()
        {
            if (hidden && model) model.invisibilityCount--;
            hidden = false;
        }
        public override void OnExit()
        {
            // Reveals on exit so an interrupted dash cannot leave the model hidden.
            Reveal();
            base.OnExit();
        }
    }
    /// <summary>
    /// At 59% of an unscaled 1.27 s, about 0.75 s, the server picks a ground target and summons the
    /// dragon impact.
    /// </summary>
    public sealed class HeavenlyDragon : BlazeCombatState
    {
        internal const float Release = 0.59f;
        public override void OnEnter()
        {
            base.OnEnter();
            Begin(1.27f, false);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (motion)
            {
                motion.SampleBlazeMove(this, 3, Phase);
            }
            if (strikes == 0 && Phase >= Release)
            {
                // Consumed before the rank and server checks, so the summon is attempted only
                // once.
                strikes = 1;
                var rank = DALVEVIKTransformation.Rank(characterBody);
                if (NetworkServer.active && rank > 0)
                {
                    var ray = GetAimRay();
                    var forward =
                        Vector3.ProjectOnPlane(ray.direction, Vector3.up).normalized;
                    if (forward.sqrMagnitude < 0.01f) forward = transform.forward;
                    // The default target is 24 m ahead of the feet. An aim-ray hit on world
                    // geometry within 120 m replaces it.
                    var target = characterBody.footPosition + forward * 24;
                    if (Physics.Raycast(ray, out var sight, 120, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        target = sight.point;
                    // Drops the target to the ground by casting from 28 m above it down 110 m. If
                    // nothing is hit the point stays where it was.
                    if (Physics.Raycast(
                            target + Vector3.up * 28,
                            Vector3.down,
                            out var ground,
                            110,
                            LayerIndex.world.mask,
                            QueryTriggerInteraction.Ignore))
                        target = ground.point;
                    var crit = RollCrit();
                    // Ranks with dragon power summon the converging variant. Other ranks summon a
                    // single impact that carries the weapon flags.
                    if (DALVEVIKTransformation.HasDragonPower(rank))
                    {
                        BlazeDragonImpact.SummonConvergence(
                            characterBody, target, forward, rank, crit);
                    }
                    else
                    {
                        BlazeDragonImpact.Summon(
                            characterBody,
                            target,
                            forward,
                            rank,
                            crit,
                            Lightning,
                            Radiant,
                            0);
                    }
                }
            }
            ReturnWhenDone();
        }
    }
    /// <summary>
    /// A standalone skill state that does not derive from the Blaze base. At 61% of its scaled
    /// duration the server places a fire dome field on the floor under the caster.
    /// </summary>
    public sealed class FireDome : BaseSkillState
    {
        internal const float Release = 0.61f;
        private DALVEVIKMotion motion;
        private float duration;
        private bool erupted;
        public override void OnEnter()
        {
            base.OnEnter();
            // For example, at attack speed 4 this gives 1.05 / 2 = 0.525 s. At speed 9 it would be
            // 0.35 s, so the 0.48 s floor applies.
            duration = Mathf.Max(0.48f, 1.05f / Mathf.Sqrt(attackSpeedStat));
            StartAimMode(0.6f);
            var model = GetModelTransform();
            motion = model ? model.GetComponent<DALVEVIKMotion>() : null;
            // Without a DALVEVIKMotion the stock throw gesture plays instead.
            if (!motion) PlayCrossfade("Gesture, Override", "ThrowBomb", "ThrowBomb.playbackRate", duration, 0.06f);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var t = Mathf.Clamp01(fixedAge / duration);
            if (motion)
            {
                motion.SampleDome(t);
            }
            if (!erupted && t >= Release)
            {
                erupted = true;
                if (NetworkServer.active)
                {
                    var center = characterBody.footPosition;
                    // Casts from 1 m above the feet down 9 m, so a caster up to about 8 m above
                    // the floor still centers the dome on it.
                    if (Physics.Raycast(center + Vector3.up, Vector3.down, out var floor, 9f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        center = floor.point;
                    }
                    FireDomeField.Create(
                        characterBody,
                        center,
                        DALVEVIKWeaponComponent.UsesLongsword(characterBody),
                        DALVEVIKWeaponComponent.UsesLightHammer(characterBody));
                }
            }
            if (isAuthority && t >= 1) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            // Samples the final pose so an interrupted cast does not leave the dome pose half
            // played.
            if (motion)
            {
                motion.SampleDome(1f);
            }
            base.OnExit();
        }
        /// <summary>
        /// Only Skill priority or higher can interrupt at any point in the cast.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }
    /// <summary>
    /// A 2.82 s scene that pins the body facing forward, walks it 1.78 m between StepStart and
    /// StepDone, and shows a light column. For a local player it also starts the ignition music and
    /// hands the camera to the column. The camera then eases back to where it began.
    /// </summary>
    public sealed class IgnitionAwakening : BaseState
    {
        internal const float SceneDuration = 2.82f;
        internal const float StepStart = 1.29f;
        internal const float StepDone = 2.53f;
        private CameraRigController cameraRig;
        private DALVEVIKAwakeningLight column;
        private Vector3 facing;
        private Vector3 origin;
        private Vector3 right;
        private CameraState entryCamera;
        private float distanceWalked;
        private float cameraSide;
        private bool started;
        /// <summary>
        /// Takes whichever clock is further along, so Update and the camera callback stay in step
        /// with the physics timer.
        /// </summary>
        internal float SceneAge => Mathf.Max(age, fixedAge);
        internal float SecondsRemaining => Mathf.Max(0, SceneDuration - SceneAge);
        public override void OnEnter()
        {
            base.OnEnter();
            origin = characterBody.footPosition;
            facing = characterDirection ? characterDirection.forward : transform.forward;
            facing = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
            if (facing.sqrMagnitude < 0.1f) facing = Vector3.forward;
            // The horizontal right vector relative to the pinned facing, used to place the camera
            // to one side.
            right = Vector3.Cross(Vector3.up, facing);
            column = DALVEVIKAwakeningLight.Create(
                origin,
                facing,
                this,
                DALVEVIKWeaponComponent.UsesLongsword(characterBody),
                DALVEVIKWeaponComponent.UsesLightHammer(characterBody));
            if (isAuthority && characterBody.isPlayerControlled &&
                characterBody.TryGetComponent<DALVEVIKIgnitionMusic>(out var music))
            {
                music.Play();
            }
            if (isAuthority && characterBody.isPlayerControlled)
            {
                // Only the local user whose body is this one has its camera taken over. The entry
                // camera state is saved so the shot can blend back to it.
                foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                {
                    if (user.cachedBody != characterBody || !user.cameraRigController) continue;
                    cameraRig = user.cameraRigController;
                    entryCamera = cameraRig.currentCameraState;
                    // Keeps the orbit on the side the camera was already on: -1 if it sat to the
                    // character's left, otherwise 1.
                    cameraSide = Vector3.Dot(cameraRig.transform.position - origin, right) < 0
                        ? -1 : 1;
                    cameraRig.SetOverrideCam(column, 0.22f);
                    break;
                }
            }
            started = true;
            Log.Debug($"DALVEVIK awakening scene opened. Local camera: {cameraRig != null}.");
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Movement is scripted only on the authority. Other peers just tick the base state.
            if (!isAuthority) return;
            if (characterDirection) characterDirection.forward = facing;
            if (characterMotor)
            {
                var velocity = characterMotor.velocity;
                // Horizontal velocity is zeroed and vertical velocity is clamped to the range -1.8
                // to 0, so the body can settle but never rise.
                characterMotor.velocity = new Vector3(
                    0, Mathf.Clamp(velocity.y, -1.8f, 0), 0);
                // The walk is eased. At fixedAge 1.91, the midpoint of the step window, the target
                // is 0.5 × 1.78 = 0.89 m.
                var targetDistance = Smooth(StepStart, StepDone, fixedAge) * 1.78f;
                if (characterMotor.isGrounded)
                {
                    characterMotor.rootMotion += facing * (targetDistance - distanceWalked);
                }
                // Updated even when airborne, so distance missed in the air is skipped rather than
                // made up later.
                distanceWalked = targetDistance;
            }
            if (fixedAge >= SceneDuration)
            {
                outer.SetNextStateToMain();
            }
        }
        public override void Update()
        {
            base.Update();
            if (column)
            {
                // The column follows the feet until the walk begins, then stays where the step
                // started.
                if (SceneAge < StepStart)
                {
                    column.transform.position = characterBody.footPosition;
                }
                column.Sample(SceneAge);
            }
        }
        public override void OnExit()
        {
            // Releases the camera only if the column is still the override, so another override
            // that took its place is left alone.
            if (cameraRig && column && cameraRig.IsOverrideCam(column))
            {
                cameraRig.SetOverrideCam(null, 0.32f);
            }
            if (column) Destroy(column.gameObject);
            if (started) Log.Debug("DALVEVIK awakening scene closed and returned control.");
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // SpawnStop priority keeps ordinary skills from cutting the scene short.
            return InterruptPriority.SpawnStop;
        }
        /// <summary>
        /// Builds the override camera shot. It orbits in front of and beside the character,
        /// tightening as blend rises, and from 2.40 s eases toward the saved entry camera.
        /// </summary>
        internal void GetCameraState(ref CameraState state)
        {
            var blend = Smooth(0.35f, 2.45f, SceneAge);
            var focus = characterBody.footPosition;
            focus += Vector3.up * Mathf.Lerp(1.18f, 1.44f, blend);
            var orbit =
                facing * Mathf.Lerp(4.9f, 4.35f, blend) +
                right * (Mathf.Lerp(2.45f, 1.7f, blend) * cameraSide) +
                Vector3.up * Mathf.Lerp(0.53f, 0.15f, blend);
            var push = Smooth(2.40f, SceneDuration - 0.035f, SceneAge);
            var offset = focus + Vector3.Slerp(
                orbit, entryCamera.position - origin - (focus - characterBody.footPosition), push);
            var radial = offset - focus;
            if (Physics.SphereCast(
                    focus,
                    0.19f,
                    radial.normalized,
                    out var hit,
                    radial.magnitude,
                    LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
            {
                // If world geometry lies between the focus and the camera, the camera is pulled in
                // to 0.12 m short of it, and no closer than 0.32 m to the focus.
                offset = focus + radial.normalized * Mathf.Max(0.32f, hit.distance - 0.12f);
            }
            state = new CameraState
            {
                position = offset,
                rotation = Quaternion.Slerp(
                    Util.QuaternionSafeLookRotation(focus - offset),
                    entryCamera.rotation,
                    push),
                fov = Mathf.Lerp(Mathf.Lerp(54, 49, blend), entryCamera.fov, push)
            };
        }
        /// <summary>
        /// InverseLerp clamps the value to 0–1 and SmoothStep eases it. For example, Smooth(1.29,
        /// 2.53, 1.91) is 0.5.
        /// </summary>
        internal static float Smooth(float start, float end, float value)
        {
            return Mathf.SmoothStep(0, 1, Mathf.InverseLerp(start, end, value));
        }
    }
}
