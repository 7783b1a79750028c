/*
 * Turns damage dealt by the survivor into a timed Ignition form and a separately charged Twin
 * Dragonfall ultimate, and darkens the sky while that ultimate plays. RecordDamage fills a 0–99
 * charge buff toward the threshold. When it fills, Ignite advances a rank kept on the master and
 * sets the ignition buff on the server. Every peer's FixedUpdate then sees the buff cross zero and
 * swaps in the transformed skills and the awakening state. Rank and stored ultimate damage live on
 * DALVEVIKIgnitionProgress on the master, so a new body restores them once on the server. While
 * transformed, the authoritative peer toggles flight by double-tapping jump, and ApplyStats scales
 * stats by the active or completed rank.
 */
using ObbeZo.Survivors.DALVEVIK.SkillStates;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace ObbeZo.Survivors.DALVEVIK.Components
{
    /// <summary>
    /// Sits on the survivor's body object and, in Awake, takes its CharacterBody, SkillLocator and
    /// the state machines named "Body" and "Weapon" from that same object.
    /// </summary>
    internal sealed class DALVEVIKTransformation : MonoBehaviour
    {
        /// <summary>
        /// Damage that fills the Ignition charge. RecordDamage caps the running total at this
        /// value, so overflow from one large hit is dropped rather than carried into the next
        /// charge.
        /// </summary>
        internal const float DamageThreshold = 1000f;
        /// <summary>
        /// From this rank on, the special is replaced by the dragon special, and ApplyStats adds
        /// the 1.5x damage factor on top of Power.
        /// </summary>
        internal const int DragonPowerRank = 10;
        internal const float DragonDamageMultiplier = 1.5f;
        /// <summary>
        /// Bonus per completed rank while not transformed: rank 3 gives +60% damage and health and
        /// +30% attack and movement speed.
        /// </summary>
        private const float BasePowerPerRank = 0.2f;
        private const float BaseSpeedPerRank = 0.1f;
        /// <summary>
        /// Longest gap, in seconds of fixed time, between two jump presses for ReadJump to treat
        /// them as a double tap.
        /// </summary>
        private const float DoubleTapWindow = 0.32f;
        private const GenericSkill.SkillOverridePriority Priority =
            GenericSkill.SkillOverridePriority.Replacement;

        private CharacterBody body;
        private DALVEVIKTwinDragonCharge ultimate;
        private SkillLocator skills;
        private EntityStateMachine movement;
        private EntityStateMachine weapon;
        private int activeRank;
        private int localUnlockRank;
        /// <summary>
        /// Server-side expiry time; only Ignite sets it, so clients never compare against it.
        /// </summary>
        private float endsAt;
        /// <summary>
        /// Each peer's own end-time estimate, set when that peer first sees the rank change; used
        /// only for SecondsRemaining.
        /// </summary>
        private float localEndsAt;
        private float damageCharge;
        /// <summary>
        /// Jump state from the previous fixed step, kept so ReadJump reacts only to the press edge.
        /// </summary>
        private bool jumpWasDown;
        private bool flying;
        /// <summary>
        /// False until Fly has applied its first upward push after flight is turned on; SetFlying
        /// clears it on every toggle.
        /// </summary>
        private bool lifted;
        private bool restoredProgress;
        private float lastJumpTap = float.NegativeInfinity;
        /// <summary>
        /// The motor whose gravity counter was raised, so that turning flight off lowers the
        /// counter on that same motor.
        /// </summary>
        private CharacterMotor flightMotor;
        /// <summary>
        /// The exact skill defs passed to SetSkillOverride, in primary, secondary, utility, special
        /// order, so the same ones can be unset later.
        /// </summary>
        private SkillDef[] transformedSkills;

        /// <summary>
        /// The active Ignition rank is the stack count of the ignition buff. A missing body or an
        /// unregistered buff gives 0, and callers treat 0 as untransformed.
        /// </summary>
        internal static int Rank(CharacterBody body)
        {
            if (!body || !DALVEVIKBuffs.ignition || DALVEVIKBuffs.ignition.buffIndex == BuffIndex.None)
            {
                return 0;
            }

            return body.GetBuffCount(DALVEVIKBuffs.ignition);
        }

        /// <summary>
        /// Stat multiplier while transformed: rank 1 gives 3x and rank 10 gives 7.5x.
        /// </summary>
        internal static float Power(int rank)
        {
            return 3f + 0.5f * (rank - 1);
        }

        /// <summary>
        /// Active seconds after the awakening scene: rank 1 lasts 12 s and rank 5 lasts 28 s.
        /// </summary>
        internal static float Duration(int rank)
        {
            return 12f + 4f * (rank - 1);
        }

        internal static bool HasDragonPower(int rank)
        {
            return rank >= DragonPowerRank;
        }

        internal static float BasePowerBonus(int rank)
        {
            return BasePowerPerRank * rank;
        }

        internal static float BaseSpeedBonus(int rank)
        {
            return BaseSpeedPerRank * rank;
        }

        internal static int NextRank(int rank)
        {
            return rank < int.MaxValue ? rank + 1 : rank;
        }

        /// <summary>
        /// Counts down from the local estimate rather than endsAt, which clients never set, and
        /// stops at 0 instead of going negative.
        /// </summary>
        internal float SecondsRemaining => Mathf.Max(0f, localEndsAt - Time.fixedTime);
        internal int ChargePercent => body.GetBuffCount(DALVEVIKBuffs.ignitionCharge);

        /// <summary>
        /// Number of Ignitions reached so far, mirrored into the progress buff so clients can read
        /// it; 0 if that buff is unregistered.
        /// </summary>
        internal int CompletedRank =>
            DALVEVIKBuffs.ignitionProgress && DALVEVIKBuffs.ignitionProgress.buffIndex != BuffIndex.None
                ? body.GetBuffCount(DALVEVIKBuffs.ignitionProgress)
                : 0;

        internal float AwakeningSeconds =>
            movement && movement.state is IgnitionAwakening awakening
                ? awakening.SecondsRemaining
                : 0f;

        internal int CurrentRank => Rank(body);
        internal bool Lightning => DALVEVIKWeaponComponent.UsesLongsword(body);
        internal int UltimatePercent => ultimate ? ultimate.Percent : 0;

        internal static bool IsAwakening(CharacterBody body)
        {
            return body && body.TryGetComponent(out DALVEVIKTransformation form) &&
                form.movement && form.movement.state is IgnitionAwakening;
        }

        /// <summary>
        /// Hook on GenericSkill.ExecuteIfReady. Bodies without this component or without a "Body"
        /// machine run skills normally. Otherwise it returns false without calling the original
        /// while that machine is in IgnitionAwakening or TwinDragonfall.
        /// </summary>
        internal static bool BlockSkillsDuringAwakening(
            On.RoR2.GenericSkill.orig_ExecuteIfReady original,
            GenericSkill skill)
        {
            return !skill.TryGetComponent(out DALVEVIKTransformation form) ||
                !form.movement ||
                form.movement.state is not IgnitionAwakening &&
                form.movement.state is not TwinDragonfall
                ? original(skill)
                : false;
        }

        /// <summary>
        /// The authoritative peer reads its own flag, which changes at once. Other peers read the
        /// replicated flight buff instead.
        /// </summary>
        internal static bool IsFlying(CharacterBody body)
        {
            return body && body.TryGetComponent(out DALVEVIKTransformation form) &&
                (body.hasEffectiveAuthority ? form.flying : body.HasBuff(DALVEVIKBuffs.ignitionFlight));
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            skills = GetComponent<SkillLocator>();
            movement = EntityStateMachine.FindByCustomName(gameObject, "Body");
            weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
        }

        /// <summary>
        /// Looked up in Start, after every component's Awake has run, so the ultimate is found
        /// whichever order the two components have on the object.
        /// </summary>
        private void Start()
        {
            ultimate = GetComponent<DALVEVIKTwinDragonCharge>();
        }

        /// <summary>
        /// Counts only positive damage from a living attacker that has this component against a
        /// victim on an enemy team. All counted damage feeds the ultimate, but it fills the
        /// Ignition charge only while no Ignition is active.
        /// </summary>
        internal static void RecordDamage(DamageReport report)
        {
            CharacterBody attacker = report.attackerBody;
            if (!attacker || !report.victimBody || report.damageDealt <= 0f ||
                !TeamMask.GetEnemyTeams(report.attackerTeamIndex).HasTeam(
                    report.victimTeamIndex) ||
                !attacker.TryGetComponent(out DALVEVIKTransformation form) ||
                !attacker.healthComponent || !attacker.healthComponent.alive)
            {
                return;
            }

            GameObject inflictor = report.damageInfo.inflictor;
            // Hits whose inflictor carries DALVEVIKTwinDragonStrike are ignored entirely, so the
            // ultimate's own strikes charge neither meter.
            if (inflictor && inflictor.TryGetComponent<DALVEVIKTwinDragonStrike>(out _))
            {
                return;
            }

            if (form.ultimate)
            {
                form.ultimate.AddDamage(report.damageDealt);
            }
            if (Rank(attacker) != 0)
            {
                return;
            }

            // Example: a charge of 900 plus a 250 hit gives min(1000, 1150) = 1000, which ignites
            // and resets the charge to 0; the extra 150 is lost.
            form.damageCharge = Mathf.Min(
                DamageThreshold,
                form.damageCharge + report.damageDealt);
            if (form.damageCharge >= DamageThreshold)
            {
                form.damageCharge = 0f;
                attacker.SetBuffCount(DALVEVIKBuffs.ignitionCharge.buffIndex, 0);
                form.Ignite();
                return;
            }

            // The ceiling makes any damage show at least 1%, and the cap keeps 100 from showing
            // before the reset. For example, 995 damage gives ceil(99.5) = 100, which is then
            // capped to 99.
            int percent = Mathf.Min(
                99,
                Mathf.CeilToInt(100f * form.damageCharge / DamageThreshold));
            if (attacker.GetBuffCount(DALVEVIKBuffs.ignitionCharge) != percent)
            {
                attacker.SetBuffCount(DALVEVIKBuffs.ignitionCharge.buffIndex, percent);
            }
        }

        private void Ignite()
        {
            // Runs only on the server, only while untransformed and only for a living body, so
            // repeated triggers in one step cannot stack ranks.
            if (!NetworkServer.active || Rank(body) > 0 ||
                !body.healthComponent || !body.healthComponent.alive)
            {
                return;
            }

            // The rank lives on the master's DALVEVIKIgnitionProgress, so it keeps growing across
            // bodies. A body without a master counts on its own field. NextRank stops at
            // int.MaxValue instead of wrapping to a negative rank.
            int rank = body.master
                ? (body.master.GetComponent<DALVEVIKIgnitionProgress>() ??
                    body.master.gameObject.AddComponent<DALVEVIKIgnitionProgress>()).Advance()
                : localUnlockRank = NextRank(localUnlockRank);
            // The awakening scene time is added so the full Duration(rank) remains after the
            // cutscene ends.
            endsAt = Time.fixedTime + Duration(rank) + IgnitionAwakening.SceneDuration;
            // Stores the new total in the progress buff so CompletedRank and the base bonuses
            // follow it once the form ends.
            body.SetBuffCount(DALVEVIKBuffs.ignitionProgress.buffIndex, rank);
            SetActiveRank(rank);
            // Keeps the body invincible for exactly the awakening scene.
            body.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, IgnitionAwakening.SceneDuration);
            Log.Info(
                $"DALVEVIK damage-triggered Ignition rank {rank} at {DamageThreshold:g} damage: {Power(rank):g}x stats for {Duration(rank):g} seconds.");
        }

        /// <summary>
        /// Saves the health fraction before changing the buff, because RecalculateStats in
        /// RefreshHealth changes max health. Dropping to rank 0 also removes the flight buff.
        /// </summary>
        private void SetActiveRank(int rank)
        {
            float healthFraction = HealthFraction();
            body.SetBuffCount(DALVEVIKBuffs.ignition.buffIndex, rank);
            if (rank == 0 && body.HasBuff(DALVEVIKBuffs.ignitionFlight))
            {
                body.SetBuffCount(DALVEVIKBuffs.ignitionFlight.buffIndex, 0);
            }

            RefreshHealth(healthFraction);
        }

        private float HealthFraction()
        {
            HealthComponent health = body.healthComponent;
            // Dividing by at least 1 avoids a zero divisor; a missing health component gives 0.
            return health ? health.health / Mathf.Max(health.fullHealth, 1f) : 0f;
        }

        private void RefreshHealth(float healthFraction)
        {
            body.RecalculateStats();
            HealthComponent health = body.healthComponent;
            if (health && health.alive)
            {
                // The result is clamped to at least 1, so a stat change never kills. For example,
                // a 0.001 fraction of 500 max health gives 0.5, which is raised to 1.
                health.Networkhealth =
                    Mathf.Clamp(health.fullHealth * healthFraction, 1f, health.fullHealth);
            }
        }

        /// <summary>
        /// Runs on every peer. The server first restores the master's completed rank onto a new
        /// body once, then ends an expired Ignition. Every peer then reacts to changes in the
        /// replicated rank, and only the authoritative peer reads flight input.
        /// </summary>
        private void FixedUpdate()
        {
            if (!restoredProgress && NetworkServer.active && body.master &&
                DALVEVIKBuffs.ignitionProgress.buffIndex != BuffIndex.None)
            {
                restoredProgress = true;
                var progress = body.master.GetComponent<DALVEVIKIgnitionProgress>();
                // Only rewrites the progress buff when it differs, and keeps the health fraction
                // because the base bonuses change max health.
                if (progress && CompletedRank != progress.Rank)
                {
                    float healthFraction = HealthFraction();
                    body.SetBuffCount(DALVEVIKBuffs.ignitionProgress.buffIndex, progress.Rank);
                    RefreshHealth(healthFraction);
                }
            }
            int rank = Rank(body);
            // Expiry is decided only on the server. Clients see the ignition buff drop to 0 and
            // follow through the rank comparison below.
            if (rank > 0 && NetworkServer.active && Time.fixedTime >= endsAt)
            {
                SetActiveRank(0);
                rank = 0;
                Log.Debug(
                    $"DALVEVIK Ignition expired. Base rank {CompletedRank}: +{BasePowerBonus(CompletedRank):P0} damage and health, +{BaseSpeedBonus(CompletedRank):P0} attack and movement speed.");
            }
            if (rank != activeRank)
            {
                // Only a crossing between zero and nonzero changes the form. For example, 0→2
                // switches it on, while 2→3 only refreshes the local timer.
                if ((rank > 0) != (activeRank > 0))
                {
                    SwitchForm(rank > 0, true);
                }
                activeRank = rank;
                localEndsAt = rank > 0 ? Time.fixedTime + Duration(rank) + IgnitionAwakening.SceneDuration : 0f;
            }

            // No flight input is taken while the awakening scene plays.
            if (rank > 0 && body.hasEffectiveAuthority && !IsAwakening(body))
            {
                ReadJump();
                if (flying)
                {
                    Fly(rank);
                }
            }
        }

        /// <summary>
        /// Applies or removes the transformed kit. The parameter named recharge only decides
        /// whether leaving the form interrupts the Weapon machine; OnDisable passes false to skip
        /// that.
        /// </summary>
        private void SwitchForm(bool active, bool recharge)
        {
            if (active)
            {
                // Interrupts any weapon skill in progress so it does not carry on into the new
                // kit.
                if (body.hasEffectiveAuthority && weapon)
                {
                    weapon.SetInterruptState(new EntityStates.Idle(),
                        InterruptPriority.PrioritySkill);
                }
                // Light hammer is checked first, so it takes precedence over the longsword check
                // behind Lightning; anything else gets the blaze kit.
                transformedSkills = DALVEVIKWeaponComponent.UsesLightHammer(body)
                    ? new[] { DALVEVIKSurvivor.lightPrimary, DALVEVIKSurvivor.lightSecondary,
                        DALVEVIKSurvivor.lightUtility, DALVEVIKSurvivor.lightSpecial }
                    : Lightning
                        ? new[] { DALVEVIKSurvivor.stormPrimary, DALVEVIKSurvivor.stormSecondary,
                            DALVEVIKSurvivor.stormUtility, DALVEVIKSurvivor.stormSpecial }
                    : new[] { DALVEVIKSurvivor.blazePrimary, DALVEVIKSurvivor.blazeSecondary,
                        DALVEVIKSurvivor.blazeUtility, DALVEVIKSurvivor.blazeSpecial };
                // The rank is read only when the form switches on, so a change in rank while
                // transformed does not swap the special.
                if (HasDragonPower(Rank(body)))
                {
                    transformedSkills[3] = DALVEVIKSurvivor.dragonSpecial;
                }

                skills.primary.SetSkillOverride(
                    this, transformedSkills[0],
                    Priority);
                skills.secondary.SetSkillOverride(
                    this, transformedSkills[1],
                    Priority);
                skills.utility.SetSkillOverride(
                    this, transformedSkills[2],
                    Priority);
                skills.special.SetSkillOverride(
                    this, transformedSkills[3], Priority);
                if (body.hasEffectiveAuthority && movement)
                {
                    // Death priority lets the awakening state interrupt whatever the "Body"
                    // machine is doing.
                    movement.SetInterruptState(
                        new IgnitionAwakening(),
                        InterruptPriority.Death);
                }
            }
            else
            {
                if (recharge && body.hasEffectiveAuthority && weapon)
                {
                    weapon.SetInterruptState(new EntityStates.Idle(),
                        InterruptPriority.PrioritySkill);
                }
                // Null when no transformed kit is applied, so the overrides are not unset twice.
                if (transformedSkills != null)
                {
                    skills.primary.UnsetSkillOverride(
                        this, transformedSkills[0],
                        Priority);
                    skills.secondary.UnsetSkillOverride(
                        this, transformedSkills[1],
                        Priority);
                    skills.utility.UnsetSkillOverride(
                        this, transformedSkills[2],
                        Priority);
                    skills.special.UnsetSkillOverride(
                        this, transformedSkills[3], Priority);
                    transformedSkills = null;
                }
                SetFlying(false);
            }

            // Taking the current jump state here means a jump held through the switch is not seen
            // as a fresh press.
            jumpWasDown = body.inputBank && body.inputBank.jump.down;
            lastJumpTap = float.NegativeInfinity;
        }

        /// <summary>
        /// Acts on rising edges only. Two presses within DoubleTapWindow toggle flight. Example:
        /// presses at 10.00 and 10.25 toggle it, and the tap time resets, so a press at 10.40
        /// starts a new pair instead of toggling again.
        /// </summary>
        private void ReadJump()
        {
            if (!body.inputBank)
            {
                return;
            }

            bool down = body.inputBank.jump.down;
            if (down && !jumpWasDown)
            {
                if (Time.fixedTime - lastJumpTap <= DoubleTapWindow)
                {
                    SetFlying(!flying);
                    lastJumpTap = float.NegativeInfinity;
                }
                else
                {
                    lastJumpTap = Time.fixedTime;
                }
            }

            jumpWasDown = down;
        }

        /// <summary>
        /// Does nothing if the state is unchanged, and does not enable flight without a motor. The
        /// anti-gravity counter is raised on enable and lowered on the stored flightMotor on
        /// disable, so each raise is matched once.
        /// </summary>
        private void SetFlying(bool enabled)
        {
            if (flying == enabled)
            {
                return;
            }

            CharacterMotor motor = enabled ? body.characterMotor : flightMotor;
            if (enabled && !motor)
            {
                return;
            }
            if (motor)
            {
                var gravity = motor.gravityParameters;
                gravity.environmentalAntiGravityGranterCount += enabled ? 1 : -1;
                motor.gravityParameters = gravity;
            }

            flightMotor = enabled ? motor : null;
            flying = enabled;
            lifted = false;
            // The server sets the flight buff directly. A client with authority requests it
            // instead, and only while transformed.
            if (NetworkServer.active)
            {
                body.SetBuffCount(DALVEVIKBuffs.ignitionFlight.buffIndex, enabled ? 1 : 0);
            }
            else if (body.hasEffectiveAuthority && Rank(body) > 0)
            {
                if (enabled)
                {
                    body.AddBuffAuthority(DALVEVIKBuffs.ignitionFlight.buffIndex);
                }
                else
                {
                    body.RemoveBuffAuthority(DALVEVIKBuffs.ignitionFlight.buffIndex);
                }
            }
            Log.Debug($"DALVEVIK Ignition flight {(enabled ? "enabled" : "disabled")}.");
        }

        /// <summary>
        /// Steers only vertical velocity. It does nothing for a dead body, without input or a
        /// motor, or while the "Body" machine is out of GenericCharacterMain; horizontal motion is
        /// left to the normal movement code.
        /// </summary>
        private void Fly(int rank)
        {
            CharacterMotor motor = body.characterMotor;
            if (!motor || !body.healthComponent || !body.healthComponent.alive ||
                !body.inputBank || movement && movement.state is not GenericCharacterMain)
            {
                return;
            }

            const float GroundedTransitionSeconds = 0.12f;
            const float Acceleration = 21f;
            const float PitchDeadZone = 0.23f;
            const float PitchFullControl = 0.85f;
            // This value is used as the vertical speed cap: rank 1 gives 9.7 and rank 10 gives
            // 20.5.
            float forwardSpeed = 8.5f + 1.2f * rank;
            Vector3 velocity = motor.velocity;
            // The first step after enabling ungrounds the motor and guarantees at least 5.5 upward
            // speed, so flight starts with a lift.
            if (!lifted)
            {
                motor.Motor.ForceUnground(GroundedTransitionSeconds);
                velocity.y = Mathf.Max(5.5f, velocity.y);
                lifted = true;
                Log.Debug("DALVEVIK Ignition flight: vertical thrust engaged.");
            }

            float pitch = body.inputBank.aimDirection.y;
            // Holding jump climbs at full speed. Moving follows the aim pitch: a pitch of 0.54
            // gives InverseLerp(0.23, 0.85, 0.54) = 0.5, so the target is half the cap. With no
            // input the target is 0, which hovers.
            float target = body.inputBank.jump.down ? 1f
                : body.inputBank.moveVector.sqrMagnitude > 0.05f
                    ? Mathf.Sign(pitch) *
                        Mathf.InverseLerp(PitchDeadZone, PitchFullControl, Mathf.Abs(pitch))
                    : 0f;
            // Without ungrounding, a grounded motor would keep the body on the floor despite the
            // upward target.
            if (target > 0.01f && motor.isGrounded)
            {
                const float GroundedBlendSeconds = 0.08f;
                motor.Motor.ForceUnground(GroundedBlendSeconds);
            }
            // Velocity changes by at most 21 per second, for example 0.42 in a 0.02 s step.
            velocity.y = Mathf.MoveTowards(velocity.y, target * forwardSpeed,
                Acceleration * Time.fixedDeltaTime);
            motor.velocity = velocity;
        }

        /// <summary>
        /// Removes the transformed kit without interrupting the Weapon machine. activeRank is reset
        /// so that re-enabling with a nonzero rank switches the form on again.
        /// </summary>
        private void OnDisable()
        {
            if (activeRank > 0 && body && skills)
            {
                SwitchForm(false, false);
            }
            activeRank = 0;
        }

        /// <summary>
        /// While untransformed, it applies the completed-rank bonuses. While transformed, it
        /// replaces them with Power(rank) on every listed stat. Example: rank 10 gives 7.5x on
        /// those stats and 7.5 × 1.5 = 11.25x damage.
        /// </summary>
        internal static void ApplyStats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!body || !body.TryGetComponent(out DALVEVIKTransformation form))
            {
                return;
            }

            int rank = Rank(body);
            if (rank == 0)
            {
                int completedRank = form.CompletedRank;
                args.damageTotalMult *= 1f + BasePowerBonus(completedRank);
                args.healthTotalMult *= 1f + BasePowerBonus(completedRank);
                args.attackSpeedTotalMult *= 1f + BaseSpeedBonus(completedRank);
                args.moveSpeedTotalMult *= 1f + BaseSpeedBonus(completedRank);
                return;
            }
            float multiplier = Power(rank);
            args.healthTotalMult *= multiplier;
            args.shieldTotalMult *= multiplier;
            args.regenTotalMult *= multiplier;
            args.damageTotalMult *= multiplier *
                (HasDragonPower(rank) ? DragonDamageMultiplier : 1f);
            args.attackSpeedTotalMult *= multiplier;
            args.moveSpeedTotalMult *= multiplier;
            args.jumpPowerTotalMult *= multiplier;
            args.armorTotalMult *= multiplier;
            args.critTotalMult *= multiplier;
        }
    }

    /// <summary>
    /// Lives on the master so it outlasts each body; it holds the count of Ignitions reached and
    /// the stored ultimate damage.
    /// </summary>
    internal sealed class DALVEVIKIgnitionProgress : MonoBehaviour
    {
        private int rank;

        internal int Rank => rank;
        internal float TwinDragonDamage { get; set; }

        /// <summary>
        /// Increments the count and returns the new value, which Ignite uses as the active rank.
        /// </summary>
        internal int Advance()
        {
            return rank = DALVEVIKTransformation.NextRank(rank);
        }
    }

    /// <summary>
    /// Meter that fills over 2500 damage for the Twin Dragonfall ultimate. It is kept on the master
    /// through TwinDragonDamage and shown as the twinDragonCharge buff, counting 0 to 100.
    /// </summary>
    internal sealed class DALVEVIKTwinDragonCharge : MonoBehaviour
    {
        internal const float RequiredDamage = 2500f;
        /// <summary>
        /// Set by Configure. If it is never set, Update ignores input and KeyLabel shows "V".
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> activateKey;

        private CharacterBody body;
        private EntityStateMachine movement;
        private float damage;
        private bool restored;

        internal static string KeyLabel => activateKey != null
            ? activateKey.Value.ToString()
            : "V";

        internal int Percent =>
            DALVEVIKBuffs.twinDragonCharge && DALVEVIKBuffs.twinDragonCharge.buffIndex != BuffIndex.None
                ? body.GetBuffCount(DALVEVIKBuffs.twinDragonCharge)
                : 0;

        internal static void Configure(ConfigFile config)
        {
            activateKey = config.Bind(
                "Ultimate",
                "Twin Dragonfall",
                new KeyboardShortcut(KeyCode.V),
                "Activate the charged ultimate during Ignition.");
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            movement = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        private void FixedUpdate()
        {
            if (!restored && NetworkServer.active)
            {
                Restore();
            }
        }

        /// <summary>
        /// Reads the key only for a player-controlled body with authority, only while the game is
        /// not paused, and only for the local user whose cached body this is and whose UI is not
        /// focused.
        /// </summary>
        private void Update()
        {
            if (activateKey == null || !body.hasEffectiveAuthority ||
                !body.isPlayerControlled || Time.timeScale <= 0f ||
                !activateKey.Value.IsDown())
            {
                return;
            }

            foreach (RoR2.LocalUser user in RoR2.LocalUserManager.readOnlyLocalUsersList)
            {
                if (user.cachedBody == body && !user.isUIFocused)
                {
                    TryActivate();
                    return;
                }
            }
        }

        /// <summary>
        /// Needs a full meter, an active Ignition, a living body and no Twin Dragonfall or
        /// awakening in progress. SetInterruptState is called last, so it runs only after every
        /// other check passes, and its result is returned.
        /// </summary>
        internal bool TryActivate()
        {
            return body.hasEffectiveAuthority && Percent == 100 &&
                DALVEVIKTransformation.Rank(body) > 0 && body.healthComponent &&
                body.healthComponent.alive && movement &&
                movement.state is not TwinDragonfall &&
                !DALVEVIKTransformation.IsAwakening(body) &&
                movement.SetInterruptState(
                    new TwinDragonfall(), InterruptPriority.PrioritySkill);
        }

        /// <summary>
        /// Restores first, so a charge kept on the master is not replaced by a fresh count. Damage
        /// stops adding once the meter reaches RequiredDamage.
        /// </summary>
        internal void AddDamage(float dealt)
        {
            if (!NetworkServer.active || dealt <= 0f)
            {
                return;
            }

            Restore();
            if (damage < RequiredDamage)
            {
                SetDamage(Mathf.Min(RequiredDamage, damage + dealt));
            }
        }

        /// <summary>
        /// On the server, during an active Ignition, a full meter is emptied and true is returned.
        /// Otherwise the charge is kept and false is returned.
        /// </summary>
        internal bool Spend()
        {
            if (!NetworkServer.active || DALVEVIKTransformation.Rank(body) <= 0 ||
                !body.healthComponent || !body.healthComponent.alive)
            {
                return false;
            }

            Restore();
            if (damage < RequiredDamage)
            {
                return false;
            }
            SetDamage(0f);
            return true;
        }

        /// <summary>
        /// Runs once per body. If there is no master or the buff is unregistered, restored stays
        /// false and a later call tries again. Taking the larger value keeps damage gained before
        /// the restore.
        /// </summary>
        private void Restore()
        {
            if (restored || !body.master ||
                !DALVEVIKBuffs.twinDragonCharge || DALVEVIKBuffs.twinDragonCharge.buffIndex == BuffIndex.None)
            {
                return;
            }

            restored = true;
            if (body.master.TryGetComponent<DALVEVIKIgnitionProgress>(out var progress))
            {
                SetDamage(Mathf.Max(damage, progress.TwinDragonDamage));
            }
        }

        /// <summary>
        /// Writes the amount through to the master, creating the progress component if needed.
        /// Flooring keeps 100 for a full meter only: 2499 damage gives 99.
        /// </summary>
        private void SetDamage(float amount)
        {
            damage = amount;
            if (body.master)
            {
                (body.master.GetComponent<DALVEVIKIgnitionProgress>() ??
                    body.master.gameObject.AddComponent<DALVEVIKIgnitionProgress>())
                    .TwinDragonDamage = damage;
            }
            int percent = damage >= RequiredDamage
                ? 100
                : Mathf.FloorToInt(damage * 100f / RequiredDamage);
            if (DALVEVIKBuffs.twinDragonCharge && DALVEVIKBuffs.twinDragonCharge.buffIndex != BuffIndex.None &&
                percent != Percent)
            {
                body.SetBuffCount(DALVEVIKBuffs.twinDragonCharge.buffIndex, percent);
            }
        }
    }

    /// <summary>
    /// Darkens the sky with a cloud dome drawn around each game camera while any instance is
    /// enabled. Each instance's Strength comes from Sample(age).
    /// </summary>
    internal sealed class DALVEVIKTwinDragonSky : MonoBehaviour
    {
        private static readonly int Tint = Shader.PropertyToID("_Color");
        private const float FadeOutStart = 3.7f;
        private const float FadeOutEnd = 4.97f;
        private static readonly List<DALVEVIKTwinDragonSky> storms = new List<DALVEVIKTwinDragonSky>();
        private static readonly Dictionary<Material, Material> foreground =
            new Dictionary<Material, Material>();
        private static Mesh dome;
        private static Material material;
        private static MaterialPropertyBlock properties;

        internal float Strength { get; private set; }

        /// <summary>
        /// Fades in over 0.48 s, stays full until 3.7 s and is gone by 4.97 s. For example, an age
        /// of 0.24 gives SmoothStep of 0.5, which is 0.5.
        /// </summary>
        internal static float SkyAt(float age)
        {
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.48f, age)) *
                (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(FadeOutStart, FadeOutEnd, age)));
        }

        internal void Sample(float age)
        {
            Strength = SkyAt(age);
        }

        /// <summary>
        /// Materials queued at 2984 or later get a cached copy at 3083, so they draw after the dome
        /// at 3055. Earlier materials are returned unchanged. The cache is keyed by source and is
        /// never cleared.
        /// </summary>
        internal static Material AboveStorm(Material source)
        {
            if (!source || source.renderQueue < 2984)
            {
                return source;
            }
            if (!foreground.TryGetValue(source, out Material overlay))
            {
                overlay = new Material(source)
                {
                    name = source.name + " in Twin Dragonfall",
                    renderQueue = 3083
                };
                foreground.Add(source, overlay);
            }
            return overlay;
        }

        /// <summary>
        /// Subscribes to Camera.onPreCull only for the first instance and unsubscribes when the
        /// last one is removed, so Draw is registered once at most.
        /// </summary>
        private void OnEnable()
        {
            if (storms.Count == 0)
            {
                Camera.onPreCull += Draw;
            }
            storms.Add(this);
        }

        private void OnDisable()
        {
            storms.Remove(this);
            if (storms.Count == 0)
            {
                Camera.onPreCull -= Draw;
            }
        }

        /// <summary>
        /// Uses the strongest contribution of strength times locality. Locality is full within 600
        /// units and 0 beyond 1100; at 850 it is SmoothStep(0.5) = 0.5.
        /// </summary>
        private static void Draw(Camera camera)
        {
            if (camera.cameraType != CameraType.Game)
            {
                return;
            }
            float alpha = 0f;
            foreach (DALVEVIKTwinDragonSky source in storms)
            {
                float distance = Vector3.Distance(
                    camera.transform.position, source.transform.position);
                float locality = 1f - Mathf.SmoothStep(
                    0f, 1f, Mathf.InverseLerp(600f, 1100f, distance));
                alpha = Mathf.Max(alpha, locality * source.Strength);
            }
            // Nothing is drawn, and the mesh and texture are not built, until some alpha is
            // visible.
            if (alpha <= 0.001f)
            {
                return;
            }
            if (!material)
            {
                Prepare();
            }

            // Caps the radius at 338, or less when the far clip is short: a far plane of 400 gives
            // 288, so the dome stays inside it.
            float radius = Mathf.Min(338f, camera.farClipPlane * 0.72f);
            var matrix = Matrix4x4.TRS(camera.transform.position,
                Quaternion.identity, Vector3.one * radius);
            properties.SetColor(Tint, new Color(1f, 1f, 1f, alpha));
            Graphics.DrawMesh(dome, matrix, material, 0, camera, 0, properties,
                ShadowCastingMode.Off, false);
        }

        /// <summary>
        /// Builds the shared dome and cloud material once. The dome is a 48×24 grid on the unit
        /// sphere with 49×25 vertices, where u wraps around and v runs pole to pole. The cloud
        /// texture blends three Perlin layers sampled along the sphere direction of each texel.
        /// </summary>
        private static void Prepare()
        {
            const int columns = 48;
            const int rows = 24;
            const int width = 384;
            const int height = 192;
            var vertices = new Vector3[(columns + 1) * (rows + 1)];
            var uvs = new Vector2[vertices.Length];
            var triangles = new int[columns * rows * 6];
            for (int y = 0; y <= rows; y++)
            {
                for (int x = 0; x <= columns; x++)
                {
                    int index = y * (columns + 1) + x;
                    float u = x / (float)columns;
                    float v = y / (float)rows;
                    vertices[index] = Direction(u, v);
                    uvs[index] = new Vector2(u, v);
                    if (y < rows && x < columns)
                    {
                        // Each quad takes six indices: two triangles over the grid's corners, with
                        // the next row offset by columns + 1.
                        int quad = (y * columns + x) * 6;
                        triangles[quad] = index;
                        triangles[quad + 1] = index + 1;
                        triangles[quad + 2] = index + columns + 1;
                        triangles[quad + 3] = index + 1;
                        triangles[quad + 4] = index + columns + 2;
                        triangles[quad + 5] = index + columns + 1;
                    }
                }
            }
            dome = new Mesh { name = "DALVEVIK full storm sky", vertices = vertices, uv = uvs,
                triangles = triangles };
            // Passing true frees the CPU copy, so the mesh cannot be read or edited afterwards.
            dome.UploadMeshData(true);

            var clouds = new Texture2D(width, height, TextureFormat.RGBA32, true)
            {
                name = "DALVEVIK layered storm clouds",
                wrapModeU = TextureWrapMode.Repeat,
                wrapModeV = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear
            };
            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Vector3 dir = Direction((x + 0.5f) / width, (y + 0.5f) / height);
                    float largeDrift = Mathf.PerlinNoise(
                        dir.x * 2.8f + dir.z * 2.4f + 17f,
                        dir.y * 4.6f + dir.z * 3.7f + 31f);
                    float bank = Mathf.PerlinNoise(
                        dir.x * 8.6f - dir.z * 5.0f + 43f,
                        dir.y * 19f + dir.z * 7f + largeDrift * 3.2f);
                    float detail = Mathf.PerlinNoise(
                        dir.x * 26f + dir.z * 19f + 65f,
                        dir.y * 28f + dir.z * 21f + 39f);
                    // Mostly large drift with bank and fine detail on top. The offset and gain
                    // push thin areas to 0 and thick areas to 1.
                    float density = Mathf.Clamp01(
                        (largeDrift * 0.62f + bank * 0.29f + detail * 0.09f - 0.23f) * 1.9f);
                    Color color = Color.Lerp(
                        new Color(0.012f, 0.016f, 0.029f),
                        new Color(0.102f, 0.117f, 0.162f),
                        density * density);
                    // Texels stay almost opaque, so the visible strength comes from the alpha set
                    // per draw in Draw.
                    color.a = Mathf.Lerp(0.91f, 0.98f, density);
                    pixels[y * width + x] = color;
                }
            }
            clouds.SetPixels32(pixels);
            clouds.Apply(true, true);

            material = new Material(Shader.Find("Sprites/Default"))
            {
                name = "DALVEVIK temporary sky darkening",
                mainTexture = clouds,
                renderQueue = 3055
            };
            properties = new MaterialPropertyBlock();
        }

        /// <summary>
        /// Maps u to a full turn of azimuth and v to a polar angle from 0 to π. v = 0 gives (0, -1,
        /// 0) at the bottom and v = 1 gives the top; the result is a unit vector.
        /// </summary>
        private static Vector3 Direction(float u, float v)
        {
            float azimuth = u * 2f * Mathf.PI;
            float polar = v * Mathf.PI;
            return new Vector3(
                Mathf.Cos(azimuth) * Mathf.Sin(polar),
                -Mathf.Cos(polar),
                Mathf.Sin(azimuth) * Mathf.Sin(polar));
        }
    }
}
