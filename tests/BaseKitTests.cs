/*
 * Plays the spear kit and the longsword and hammer loadouts through the shared GameHost. Each test
 * calls Play's Start with a loadout, presses a skill slot with Hold for one tick or longer, and
 * steps simulated time. It then compares what each target has lost with multiples of the body's
 * damage stat. The tests rely on the targets' fixed layout: target 0 stands close, and the others
 * are checked against each skill's reach. Most tests also check the expected log lines and end by
 * asserting that Engine recorded no exceptions.
 */
using System.Linq;
using DALVEVIK.Host;
using ObbeZo.Survivors.DALVEVIK;
using ObbeZo.Survivors.DALVEVIK.Components;
using RoR2;
using UnityEngine;
using Xunit;
using static DALVEVIK.Tests.Play;

namespace DALVEVIK.Tests
{
    /// <summary>The spear kit (combo, throw, roll, fire dome) and the longsword and hammer loadouts, played from the input bank.</summary>
    public class BaseKitTests
    {
        /// <summary>
        /// One host for the whole process; the tests reuse it and begin each run with Start instead
        /// of building their own.
        /// </summary>
        private readonly GameHost host = GameHost.Shared;
        /// <summary>
        /// Read on each use, so an expected damage follows the body's damage when the assertion
        /// runs, not when the test class was built.
        /// </summary>
        private float D => host.Body.damage;

        /// <summary>Steps until the target is first hurt (at most the given time) and returns that hit.</summary>
        private float FirstHit(int target, float seconds = 2f)
        {
            float before = Lost(target);
            // Ends on the first tick where the target's loss changes, or once the time budget runs
            // out; any change counts, because the check is exact equality.
            for (float t = 0f; t < seconds && Lost(target) == before; t += GameHost.Tick) host.Step(GameHost.Tick);
            // Gives zero when no hit lands within the budget.
            return Lost(target) - before;
        }

        [Fact]
        public void SpearComboCutsTheNearTargetTwiceThenSlamsWithinTenMetres()
        {
            Start();
            // One tick of input starts the first cut, and the step gives it time to land before
            // the next press.
            host.Hold("primary", GameHost.Tick);
            host.Step(0.8f);
            Near(2.8f * D, Lost(0));
            // Target 1 stands outside the cuts' reach, so only the slam can touch it.
            Assert.Equal(0f, Lost(1));
            host.Hold("primary", GameHost.Tick);
            host.Step(0.8f);
            Near(2 * 2.8f * D, Lost(0));
            host.Hold("primary", GameHost.Tick);
            host.Step(1.2f);
            // Target 0 has taken both cuts and the slam: 2 × 2.8 + 5.6 = 11.2 × damage.
            Near(2 * 2.8f * D + 5.6f * D, Lost(0));
            Near(5.6f * D, Lost(1));
            // Target 2 lies beyond the slam's ten metres.
            Assert.Equal(0f, Lost(2));
            Assert.Contains("Debug: DALVEVIK spear: slam hit 2 targets.", host.Log);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void SpearThrowFliesIntoTheAimedTargetForSixPointFiveTimesDamage()
        {
            Start();
            // Aims from the aim origin straight at target 0's hurt box, so the thrown spear's path
            // crosses it.
            host.Body.inputBank.aimDirection = host.Targets[0].GetComponentInChildren<HurtBox>().transform.position - host.Body.inputBank.aimOrigin;
            host.Hold("secondary", GameHost.Tick);
            // Nothing is lost on the press tick itself; the spear still has to fly.
            Assert.Equal(0f, Lost(0));
            Near(6.5f * D, FirstHit(0));
            host.Step(2f);
            // Two more seconds add nothing, so the spear hits only once.
            Near(6.5f * D, Lost(0));
            Assert.Equal(0f, Lost(1));
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void RollMovesForwardWithThreeHundredArmourForOnePointFiveSeconds()
        {
            Start();
            float armor = host.Body.armor;
            host.Hold("utility", GameHost.Tick);
            // The armour bonus is already in place on the press tick.
            Assert.Equal(armor + 300f, host.Body.armor);
            host.Step(0.5f);
            Vector3 moved = host.Body.transform.position;
            // 5 → 2.5 × move speed over 0.5 s is about 13 m.
            Assert.InRange(moved.z, 10f, 14f);
            // The roll runs along +Z with no sideways drift.
            Assert.InRange(Mathf.Abs(moved.x), 0f, 0.01f);
            Assert.Equal(armor + 300f, host.Body.armor);
            host.Step(1f);
            // After 1.5 s in all, the bonus is gone and armour is back to its value before the
            // roll.
            Assert.Equal(armor, host.Body.armor);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void FireDomeEruptsOnTargetsWithinTwentyMetresThenBurnsUntilItEndsAtSevenSeconds()
        {
            Start();
            host.Hold("special", GameHost.Tick);
            Near(4.5f * D, FirstHit(0));
            // Target 1 is hurt within half a second of target 0, by the same eruption amount.
            Near(4.5f * D, FirstHit(1, 0.5f));
            host.Step(5f);
            // A loss above the eruption alone means the field kept burning both targets; Status()
            // is printed if this fails.
            Assert.True(Lost(0) > 4.5f * D && Lost(1) > 4.5f * D, host.Status());
            // During the burn exactly one field exists; three seconds later it has ended.
            Assert.Single(Object.FindObjectsOfType<FireDomeField>());
            host.Step(3f);
            Assert.Empty(Object.FindObjectsOfType<FireDomeField>());
            float burnt = Lost(0);
            host.Step(1f);
            // With the field gone, a further second adds no burn damage.
            Assert.Equal(burnt, Lost(0));
            // Target 3 stands beyond the eruption's twenty metres.
            Assert.Equal(0f, Lost(3));
            Assert.Empty(Engine.exceptions);
        }

        [Theory]
        [InlineData("longsword")]
        [InlineData("hammer")]
        public void WeaponLoadoutOverridesSecondaryAndSpecialUntilTheSpearReturns(string weapon)
        {
            Start(weapon);
            SkillLocator skills = host.Body.skillLocator;
            bool sword = weapon == "longsword";
            Assert.Same(sword ? DALVEVIKSurvivor.longswordSecondary : DALVEVIKSurvivor.hammerSecondary, skills.secondary.skillDef);
            Assert.Same(sword ? DALVEVIKSurvivor.longswordSpecial : DALVEVIKSurvivor.hammerSpecial, skills.special.skillDef);
            // Under either loadout the utility slot keeps its base skill.
            Assert.Same(skills.utility.baseSkill, skills.utility.skillDef);
            // Switching back to the spear takes one tick before the slots show the spear's throw
            // and fire dome.
            host.Choose("spear");
            host.Step(GameHost.Tick);
            Assert.Equal("ZENMEVIK_DALVEVIK_SECONDARY_SPEAR", skills.secondary.skillDef.skillName);
            Assert.Equal("ZENMEVIK_DALVEVIK_SPECIAL_FIREDOME", skills.special.skillDef.skillName);
        }

        [Fact]
        public void LongswordComboCutsTheNearTargetThenDischarges()
        {
            Start("longsword");
            host.Hold("primary", GameHost.Tick);
            // The first longsword cut lands at 2.25 × damage.
            Near(2.25f * D, FirstHit(0));
            host.Step(1.2f);
            // Two cuts of 2.25 and the 4.2 discharge that strikes the first body along the aim.
            Near((2.25f * 2 + 4.2f) * D, Lost(0));
            Assert.Equal(0f, Lost(2));
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void LongswordArcDealsMoreAndWiderTheLongerItIsHeld()
        {
            Start("longsword");
            host.Hold("secondary", GameHost.Tick);
            host.Step(1f);
            // A tap: 6.5 × damage in 2.7 m, which stops short of the 8 m target.
            Near(6.5f * D, Lost(0));
            Assert.Equal(0f, Lost(1));
            // Restarts the run so that the charged arc is measured on its own.
            Start("longsword");
            // Holding for 2.2 s reaches full charge, and 19.5 is three times the tap's 6.5.
            host.Hold("secondary", 2.2f);
            host.Step(1f);
            // Full charge: 19.5 × damage in 8.5 m.
            Near(19.5f * D, Lost(0));
            Near(19.5f * D, Lost(1));
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void HammerFirstSlamHitsInsideItsFourteenMetresAndNotBeyond()
        {
            Start("hammer");
            host.Hold("primary", GameHost.Tick);
            host.Step(0.7f);
            // Target 1 stands inside the fourteen metres and takes the first slam's 3.65 × damage;
            // target 2 lies beyond.
            Near(3.65f * D, Lost(1));
            Assert.Equal(0f, Lost(2));
            Assert.Contains("Info: DALVEVIK light hammer slam 1 hit 2 targets; traveling ground light: False.", host.Log);
            Assert.Empty(Engine.exceptions);
        }

        /// <summary>The hammer mount in the model's frame once the arc's aim has crossed from left of the facing to right of it.</summary>
        private Vector3 HammerArcMount(float facing)
        {
            Start("hammer");
            Quaternion turn = Quaternion.Euler(0f, facing, 0f);
            // The facing turns both aims, each about 3 degrees off ahead (0.05 against 1): left
            // before the press and right after it, so the arc's aim crosses the facing.
            host.Body.inputBank.aimDirection = turn * new Vector3(-0.05f, 0f, 1f);
            host.Hold("secondary", GameHost.Tick);
            host.Body.inputBank.aimDirection = turn * new Vector3(0.05f, 0f, 1f);
            host.Step(0.2f);
            Transform model = host.Body.modelLocator.modelTransform;
            // Measured in the model's frame, so results taken at different facings compare
            // directly.
            return model.InverseTransformPoint(model.GetComponentsInChildren<Transform>(true).First(t => t.name == "DALVEVIK light hammer mount").position);
        }

        [Fact]
        public void HammerArcTurnsWithTheAimFacingBackAsItDoesFacingAhead()
        {
            // Facing world -Z the two aims straddle the ±180 degree heading seam.
            Assert.InRange(Vector3.Distance(HammerArcMount(0f), HammerArcMount(180f)), 0f, 0.01f);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void CharacterSelectShowsDefaultSuitAndALockedMasterySkinAndTheSuitSwapsTheBody()
        {
            // Read before Start: the select screen lists the skins, with the mastery skin shown as
            // locked.
            Assert.Contains("  skins: Default | Suit and Tie | Alternate (locked)", host.CharacterSelect());
            var skins = host.Survivor.bodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins;
            Assert.NotNull(DALVEVIKUnlockables.masterySkinUnlockableDef);
            // The last skin is the mastery skin, gated by the plug-in's unlockable def.
            Assert.Same(DALVEVIKUnlockables.masterySkinUnlockableDef, skins.Last().unlockableDef);

            Start();
            // Choosing a skin reports the body mesh and whether the fitted suit is shown, and the
            // locked skin is refused with a message.
            Assert.Equal("skin Suit and Tie: body mesh 'DALVEVIK formal skin and face', fitted suit shown", host.ChooseSkin("suit"));
            Assert.Equal("skin Default: body mesh 'DALVEVIK body', fitted suit hidden", host.ChooseSkin("default"));
            Assert.Equal("Alternate is locked", host.ChooseSkin("alternate"));
        }
    }
}
