/*
 * Drives Ignition through the shared host. Damage is dealt with DALVEVIK's body as attacker
 * straight into a target's health component, then the host steps a tick so the charge, ignition
 * and progress buffs reflect it. Crossing DamageThreshold grants the ignition buff, puts the Body
 * state machine into IgnitionAwakening and swaps the four skills for the loadout's set. Tests wait
 * Duration(rank) plus the awakening seconds for the regular skills to return. Ignite can pre-earn
 * ranks on the master's progress component, and the Triune Dragonfall meter and the HUD panel are
 * read from the same dealt damage.
 */
using System.Linq;
using DALVEVIK.Host;
using ObbeZo.Survivors.DALVEVIK;
using ObbeZo.Survivors.DALVEVIK.Components;
using ObbeZo.Survivors.DALVEVIK.SkillStates;
using RoR2;
using RoR2.Skills;
using TMPro;
using UnityEngine;
using Xunit;
using static DALVEVIK.Tests.Play;

namespace DALVEVIK.Tests
{
    /// <summary>Ignition (the damage-charged transformation) and what rests on it, driven through the host.</summary>
    public class IgnitionTests
    {
        /// <summary>
        /// Seconds of the awakening scene, which tests step past before pressing skills or checking
        /// that Ignition has ended.
        /// </summary>
        private const float Awakening = 2.82f;
        private readonly GameHost host = GameHost.Shared;
        /// <summary>
        /// Index into the host's log where this test's lines begin.
        /// </summary>
        private int logFrom;

        /// <summary>Lines logged since this test's run started (the host's log spans the process).</summary>
        private string[] Logged => host.Log.Skip(logFrom).ToArray();
        /// <summary>
        /// Marks the log before Start, so lines logged while starting count as this test's.
        /// </summary>
        private void Begin(string loadout = "spear") { logFrom = host.Log.Count; Start(loadout); }

        /// <summary>Damage DALVEVIK deals to a target, as the game's attacks deal it (targets have no armour).</summary>
        private void Deal(float amount, int target = 0) => host.Targets[target].healthComponent.TakeDamage(
            new DamageInfo { attacker = host.Body.gameObject, inflictor = host.Body.gameObject, damage = amount });

        private int Buff(BuffDef buff) => host.Body.GetBuffCount(buff);
        /// <summary>
        /// Class name of the Body machine's current state, compared with nameof of the expected
        /// state.
        /// </summary>
        private string BodyState => EntityStateMachine.FindByCustomName(host.Body.gameObject, "Body").state.GetType().Name;
        /// <summary>
        /// Slot order is primary, secondary, utility, special, matching the expected arrays.
        /// </summary>
        private SkillDef[] Skills() { var s = host.Body.skillLocator; return new[] { s.primary.skillDef, s.secondary.skillDef, s.utility.skillDef, s.special.skillDef }; }

        /// <summary>Starts a run without crits, optionally with ranks already earned this run, and ignites.</summary>
        private void Ignite(string loadout, int earned = 0)
        {
            Begin(loadout);
            // Reuses the master's progress component when there is one; each Advance pre-earns one
            // rank, so earned 9 makes this ignition rank 10.
            var progress = host.Master.GetComponent<DALVEVIKIgnitionProgress>() ?? host.Master.gameObject.AddComponent<DALVEVIKIgnitionProgress>();
            for (int i = 0; i < earned; i++) progress.Advance();
            // Deals exactly the threshold, and to target 0, so that target's loss already holds
            // DamageThreshold in later checks.
            Deal(DALVEVIKTransformation.DamageThreshold);
            host.Step(GameHost.Tick);
        }

        [Theory]
        [InlineData("spear")]
        [InlineData("longsword")]
        [InlineData("hammer")]
        public void ThousandDamageDealtIgnitesAndSwapsInTheWeaponsSkillSetUntilItEnds(string loadout)
        {
            SkillDef[] expected = loadout == "spear" ? new[] { DALVEVIKSurvivor.blazePrimary, DALVEVIKSurvivor.blazeSecondary, DALVEVIKSurvivor.blazeUtility, DALVEVIKSurvivor.blazeSpecial }
                : loadout == "longsword" ? new[] { DALVEVIKSurvivor.stormPrimary, DALVEVIKSurvivor.stormSecondary, DALVEVIKSurvivor.stormUtility, DALVEVIKSurvivor.stormSpecial }
                : new[] { DALVEVIKSurvivor.lightPrimary, DALVEVIKSurvivor.lightSecondary, DALVEVIKSurvivor.lightUtility, DALVEVIKSurvivor.lightSpecial };
            Begin(loadout);
            SkillDef[] regular = Skills();
            Deal(999f);
            host.Step(GameHost.Tick);
            // 999 of the 1000 needed shows as 99 charge stacks, a percentage rounded down.
            Assert.Equal(99, Buff(DALVEVIKBuffs.ignitionCharge));
            Assert.Equal(0, Buff(DALVEVIKBuffs.ignition));
            Assert.Equal(regular, Skills());

            // The last point reaches the threshold.
            Deal(1f);
            host.Step(GameHost.Tick);
            Assert.Equal(1, Buff(DALVEVIKBuffs.ignition));
            Assert.Equal(1, Buff(DALVEVIKBuffs.ignitionProgress));
            // The charge restarts at zero once it is spent.
            Assert.Equal(0, Buff(DALVEVIKBuffs.ignitionCharge));
            // The body is invincible while the awakening scene plays.
            Assert.True(host.Body.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.Equal(nameof(IgnitionAwakening), BodyState);
            Assert.Equal(expected, Skills());

            // Rank 1 lasts Duration(1), 12 s by the log checked below, counted after the
            // awakening.
            host.Step(DALVEVIKTransformation.Duration(1) + Awakening);
            Assert.Equal(0, Buff(DALVEVIKBuffs.ignition));
            Assert.Equal(regular, Skills());
            Assert.Contains("Info: DALVEVIK damage-triggered Ignition rank 1 at 1000 damage: 3x stats for 12 seconds.", Logged);
            Assert.Contains("Debug: DALVEVIK awakening scene opened. Local camera: True.", Logged);
            Assert.Empty(Engine.exceptions);
        }

        /// <summary>DALVEVIK's base stats: 12 damage, 110 health, attack speed 1, move speed 7, armour 20.</summary>
        [Theory]
        [InlineData(0, 3f, 3f, 1.2f, 1.1f)]      // rank 1: 3x; afterwards +20 % damage/health, +10 % speeds
        [InlineData(9, 11.25f, 7.5f, 3f, 2f)]    // rank 10: 7.5x and dragon damage 1.5x; afterwards +200 % / +100 %
        public void IgnitionMultipliesStatsAndEachEarnedRankRaisesThemAfterwards(int earned, float damage, float power, float baseDamage, float baseSpeed)
        {
            Ignite("spear", earned);
            CharacterBody body = host.Body;
            Assert.Equal(earned + 1, Buff(DALVEVIKBuffs.ignition));
            // At rank 10 damage also takes the dragon factor: 7.5 × 1.5 = 11.25, so 12 × 11.25 =
            // 135.
            Assert.Equal(12f * damage, body.damage, 3);
            Assert.Equal(110f * power, body.maxHealth, 3);
            // Health is filled to the new maximum, which is 110 × 3 = 330 at rank 1.
            Assert.Equal(110f * power, body.healthComponent.health, 3);
            Assert.Equal(power, body.attackSpeed, 3);
            Assert.Equal(7f * power, body.moveSpeed, 3);
            Assert.Equal(20f * power, body.armor, 3);

            // Once Ignition ends, the earned rank leaves a lasting raise: at rank 1 damage is 12 ×
            // 1.2 = 14.4 and health 132, while armour returns to 20.
            host.Step(DALVEVIKTransformation.Duration(earned + 1) + Awakening);
            Assert.Equal(0, Buff(DALVEVIKBuffs.ignition));
            Assert.Equal(12f * baseDamage, body.damage, 3);
            Assert.Equal(110f * baseDamage, body.maxHealth, 3);
            Assert.Equal(baseSpeed, body.attackSpeed, 3);
            Assert.Equal(7f * baseSpeed, body.moveSpeed, 3);
            Assert.Equal(20f, body.armor, 3);
        }

        /// <summary>Players' inputs pass through GenericCharacterMain, which the scene replaces; the hook refuses every other caller (AI, other mods).</summary>
        [Fact]
        public void ExecuteIfReadyIsRefusedDuringTheAwakeningScene()
        {
            Ignite("spear");
            Assert.False(host.Body.skillLocator.primary.ExecuteIfReady());
            host.Step(GameHost.Tick);
            // A tick later the Weapon machine is still Idle, so the refused call started no skill
            // state.
            Assert.IsType<EntityStates.Idle>(EntityStateMachine.FindByCustomName(host.Body.gameObject, "Weapon").state);
        }

        [Fact]
        public void BlueFireballHitsTheTargetAheadFor410Percent()
        {
            Ignite("spear");
            // Waits out the scene before pressing, since skills are refused during it.
            host.Step(Awakening);
            host.Hold("primary", GameHost.Tick);
            host.Step(1f);
            // Target 0 already holds the threshold from Ignite, and the fireball adds 4.1 × the
            // ignited body's damage.
            Near(DALVEVIKTransformation.DamageThreshold + 4.1f * host.Body.damage, Lost(0));
            Assert.Contains("Debug: DALVEVIK blue fireball: released from the right hand.", Logged);
            Assert.Empty(Engine.exceptions);
        }

        /// <summary>The radiant slam strikes 9.2 m around a point 1.35 m ahead; its wave runs 24 m on and hits each body once.</summary>
        [Fact]
        public void RadiantSlamAndItsGroundWaveHitTheTargetsAheadOnce()
        {
            Ignite("hammer");
            host.Step(Awakening);
            host.Hold("secondary", GameHost.Tick);
            host.Step(3f);
            // Read while still ignited; this is the damage the slam and the wave scale with.
            float d = host.Body.damage;
            // Targets 0 and 1 take the slam and the wave, target 2 only the wave, and target 3
            // neither.
            Near(DALVEVIKTransformation.DamageThreshold + (10.8f + 3.25f) * d, Lost(0));
            Near((10.8f + 3.25f) * d, Lost(1));
            Near(3.25f * d, Lost(2));
            Assert.Equal(0f, Lost(3));
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void AtRankTenTheSpecialIsDragonConvergenceWithThreeBlasts()
        {
            // Nine pre-earned ranks make this rank 10, where the special becomes the dragon.
            Ignite("spear", earned: 9);
            Assert.Equal(DALVEVIKSurvivor.dragonSpecial, host.Body.skillLocator.special.skillDef);
            host.Step(Awakening);
            host.Hold("special", GameHost.Tick);
            host.Step(4f);
            // Every target lies inside the 70 m radius (34 + 4 x 9) of all three dragons, 22 x damage each.
            Assert.All(Enumerable.Range(1, 3), i => Near(3 * 22f * host.Body.damage, Lost(i)));
            // The blast log lines in the order the dragons strike, each counting four targets.
            var blasts = Logged.Where(l => l.Contains("Dragon hit")).ToList();
            Assert.Equal(new[] { "Info: DALVEVIK Heavenly Dragon hit 4 targets.", "Info: DALVEVIK Storm Dragon hit 4 targets.",
                "Info: DALVEVIK Radiant Dragon hit 4 targets." }, blasts);
            Assert.Empty(Engine.exceptions);
        }

        /// <summary>The meter fills from 2500 damage dealt; the key (B in the tests' config file) during Ignition calls the moon and three dragons (24 + 30 + 30 + 34 x damage).</summary>
        [Fact]
        public void TriuneDragonfallOnTheConfiguredKeySpendsTheFullMeterOnFourBlasts()
        {
            Ignite("spear");
            // Deals the rest of the meter's requirement to target 3, so the run's total reaches
            // RequiredDamage (1000 + 1500 = 2500) and the meter shows 100.
            Deal(DALVEVIKTwinDragonCharge.RequiredDamage - DALVEVIKTransformation.DamageThreshold, 3);
            host.Step(Awakening);
            Assert.Equal(100, Buff(DALVEVIKBuffs.twinDragonCharge));
            // Baseline for target 2, taken before the dragonfall.
            float before = Lost(2);

            // V is not the configured key, so the Body machine stays out of TwinDragonfall.
            host.PressKey(KeyCode.V);
            host.Step(GameHost.Tick);
            Assert.NotEqual(nameof(TwinDragonfall), BodyState);
            host.PressKey(KeyCode.B);
            host.Step(GameHost.Tick); // the key is read in Update; the Body machine takes the state on its next tick
            Assert.Equal(nameof(TwinDragonfall), BodyState);
            // Skills are refused while the dragonfall plays.
            Assert.False(host.Body.skillLocator.primary.ExecuteIfReady());
            host.Step(5f);
            // Four blasts on target 2: 24 + 30 + 30 + 34 = 118 × damage.
            Near(before + 118f * host.Body.damage, Lost(2));
            // The meter is spent in full.
            Assert.Equal(0, Buff(DALVEVIKBuffs.twinDragonCharge));
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void IgnitionPanelJoinsTheHudOfDALVEVIKAndShowsTheCharge()
        {
            Begin();
            // 999 damage is 99 % of the 1000 for rank 1 and 39 % of the 2500 meter (39.96, rounded
            // down).
            Deal(999f);
            host.Step(GameHost.Tick);
            string[] texts = host.Hud.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();
            Assert.Contains("IGNITION", texts);
            Assert.Contains("99% charged  ·  Next rank 1", texts);
            Assert.Contains("Triune Dragonfall  ·  39%", texts);

            // Once the HUD has no target master, the panel is removed after a tick.
            host.Hud.targetMaster = null;
            host.Step(GameHost.Tick);
            Assert.Empty(host.Hud.GetComponentsInChildren<TextMeshProUGUI>());
        }
    }
}
