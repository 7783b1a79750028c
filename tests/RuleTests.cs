/*
 * Exercises the game rules the survivor's skills depend on, mostly after starting a run in the
 * shared host. The spear test presses the primary once per swing and steps time tick by tick to
 * catch the exact moment damage lands. The other tests check token names, catalog registration,
 * two geometry helpers in DALVEVIKRadiance, and the pose driver that makes the model's rig follow
 * the template transforms beside it. The tests that advance time end by asserting the engine
 * recorded no exceptions.
 */
using System.Linq;
using System.Text.RegularExpressions;
using DALVEVIK.Host;
using ObbeZo.Modules;
using ObbeZo.Survivors.DALVEVIK;
using ObbeZo.Survivors.DALVEVIK.Achievements;
using ObbeZo.Survivors.DALVEVIK.Components;
using ObbeZo.Survivors.DALVEVIK.SkillStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;
using static DALVEVIK.Tests.Play;

namespace DALVEVIK.Tests
{
    /// <summary>The rules the jobs rest on: melee windows and steps, tokens, content, light helpers, the pose driver.</summary>
    public class RuleTests
    {
        private readonly GameHost host = GameHost.Shared;

        [Fact]
        public void SpearStepsReachTheSwingIndexAndNothingIsHitBeforeTheWindowOpens()
        {
            // With crit off from Start, the health check after each swing can be exact to one
            // decimal place.
            Start();
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(host.Body.gameObject, "Weapon");
            HealthComponent near = host.Targets[0].healthComponent;
            // (coefficient, base duration × attackStartPercentTime) of cut, cut, slam, from SpearCombo.
            var swings = new[] { (2.8f, 0.64f * 0.28f), (2.8f, 0.67f * 0.28f), (5.6f, 1.04f * 0.60f) };
            // Each pass holds the primary for a single tick and releases it. The new state's
            // swingIndex must then equal the press count: 0, 1, 2.
            for (int press = 0; press < swings.Length; press++)
            {
                float before = near.health;
                host.Body.inputBank.skill1.down = true;
                host.Step(GameHost.Tick);
                host.Body.inputBank.skill1.down = false;
                var swing = Assert.IsType<SpearCombo>(weapon.state);
                Assert.Equal(press, swing.swingIndex);
                // The hit window opens at a base time scaled down by attack speed. At speed 1 the
                // first cut opens at 0.64 × 0.28 = 0.1792 s and the slam at 1.04 × 0.60 = 0.624 s.
                float windowOpens = swings[press].Item2 / host.Body.attackSpeed;
                while (swing.fixedAge < windowOpens - GameHost.Tick) host.Step(GameHost.Tick);
                Assert.Equal(before, near.health);
                host.Step(1.2f);
                Assert.IsNotType<SpearCombo>(weapon.state);
                // For example, the slam must take 5.6 × damage.
                Assert.Equal(before - swings[press].Item1 * host.Body.damage, near.health, 1);
            }
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void AchievementTokensAreTheOnesTheTokensFileGaveText()
        {
            string name = Tokens.GetAchievementNameToken(DALVEVIKMasteryAchievement.identifier);
            string description = Tokens.GetAchievementDescriptionToken(DALVEVIKMasteryAchievement.identifier);
            // The game derives ACHIEVEMENT_<IDENTIFIER>_NAME/_DESCRIPTION from the registered identifier.
            Assert.Equal("ACHIEVEMENT_ZENMEVIK_DALVEVIK_MASTERYACHIEVEMENT_NAME", name);
            Assert.Equal("ACHIEVEMENT_ZENMEVIK_DALVEVIK_MASTERYACHIEVEMENT_DESCRIPTION", description);
            // These lookups show that the tokens file defines text for exactly these derived keys.
            Assert.Equal("DALVEVIK: Mastery", RoR2.Language.GetString(name));
            Assert.Equal("As DALVEVIK, beat the game or obliterate on Monsoon.", RoR2.Language.GetString(description));
            Assert.Equal(name, UnlockableCatalog.GetUnlockableDef(DALVEVIKMasteryAchievement.unlockableIdentifier).nameToken);
        }

        [Fact]
        public void RegisteredContentReachesTheGameCatalogs()
        {
            BodyIndex index = BodyCatalog.FindBodyIndex("DALVEVIKBody");
            Assert.NotEqual(BodyIndex.None, index);
            GameObject prefab = BodyCatalog.GetBodyPrefab(index);
            // A survivor counts only if it points at this same body prefab and has a display
            // prefab, tested through Unity's object-to-bool check.
            Assert.Contains(SurvivorCatalog.allSurvivorDefs, survivor => survivor.bodyPrefab == prefab && survivor.displayPrefab);
            foreach (BuffDef buff in new[] { DALVEVIKBuffs.armorBuff, DALVEVIKBuffs.ignition, DALVEVIKBuffs.ignitionCharge,
                DALVEVIKBuffs.ignitionFlight, DALVEVIKBuffs.ignitionProgress, DALVEVIKBuffs.twinDragonCharge })
                Assert.Same(buff, BuffCatalog.GetBuffDef(buff.buffIndex));
            // Every state a DALVEVIK skill activates must be a registered entity state.
            var skills = SkillCatalog.allSkillDefs.Where(skill => skill.skillName.StartsWith("ZENMEVIK_DALVEVIK_")).ToList();
            // The primary must be a three-step SteppedSkillDef activating SpearCombo, matching the
            // three swings tested above.
            Assert.Contains(skills, skill => skill is SteppedSkillDef stepped && stepped.activationState.stateType == typeof(SpearCombo) && stepped.stepCount == 3);
            Assert.All(skills, skill => Assert.Contains(skill.activationState.stateType, EntityStateCatalog.stateTypes));
        }

        [Theory]
        [InlineData(3f, 5f, 4f, 0f, 0f, 1f, 0.6f, 0.8f)]   // a slope: height dropped, then normalised
        [InlineData(0f, 1f, 0f, -2f, 7f, 0f, -1f, 0f)]    // straight up: the flattened fallback
        [InlineData(0f, -1f, 0f, 0f, 3f, 0f, 0f, 1f)]     // both vertical: world forward
        public void PlanarIsAHorizontalUnitDirectionAndNeverZero(float dx, float dy, float dz, float fx, float fy, float fz, float x, float z)
        {
            // Worked cases: (3,5,4) loses its height and becomes (0.6,0,0.8). Straight up falls
            // back on the flattened (-2,7,0), giving (-1,0,0). When both vectors are vertical, the
            // result is (0,0,1).
            Vector3 planar = DALVEVIKRadiance.Planar(new Vector3(dx, dy, dz), new Vector3(fx, fy, fz));
            Assert.Equal(x, planar.x, 4);
            Assert.Equal(0f, planar.y);
            Assert.Equal(z, planar.z, 4);
        }

        [Theory]
        [InlineData(0f, -0.6f, true, 0f)]   // just under the floor's top: the cast starts 1 m above
        [InlineData(0f, 12f, false, 12f)]   // floor beyond maxDistance
        public void TryGroundFindsTheFloorBelowOrKeepsThePoint(float x, float y, bool found, float groundY)
        {
            host.StartRun();
            // With maxDistance 8, a point 0.6 below the floor's top still finds it at height 0. A
            // point at 12 is out of reach, so the call returns false and the point comes back
            // unchanged.
            Assert.Equal(found, DALVEVIKRadiance.TryGround(new Vector3(x, y, 5f), out Vector3 ground, 8f));
            Assert.Equal(groundY, ground.y, 4);
            Assert.Equal(new Vector2(x, 5f), new Vector2(ground.x, ground.z));
        }

        [Fact]
        public void PoseDriverPairsTheRigWithTheTemplateAndUndoesEditsEachFrame()
        {
            host.StartRun();
            Transform model = host.Body.modelLocator.modelTransform;
            Assert.NotNull(model.GetComponent<DALVEVIKMotion>());
            Transform rig = model.Find("DALVEVIK model");
            Transform[] rigBones = rig.GetComponentsInChildren<Transform>(true);
            // The template is every transform under the model except the model itself and the rig
            // subtree.
            Transform[] template = model.GetComponentsInChildren<Transform>(true).Where(t => t != model && !t.IsChildOf(rig)).ToArray();
            // Pairs are counted by the distinct template names that some rig bone shares, and this
            // count must equal the joint count the driver logs.
            int paired = template.Select(t => t.name).Distinct().Count(name => rigBones.Any(bone => bone.name == name));
            // The last matching line is used because earlier runs in the shared host logged the
            // same message.
            Match logged = host.Log.Select(line => Regex.Match(line, @"model applied to mdlCommandoDualies: (\d+) pose joints")).Last(m => m.Success);
            Assert.Equal(paired.ToString(), logged.Groups[1].Value);

            // A driven bone takes its template bone's turn.
            Transform spine = rigBones.First(t => t.name == "Spine"), templateSpine = template.First(t => t.name == "Spine");
            // Turning the template spine 30° about world right must turn the rig spine by the same
            // world rotation within one tick.
            Quaternion rest = spine.rotation, turn = Quaternion.AngleAxis(30f, Vector3.right);
            templateSpine.rotation = turn * templateSpine.rotation;
            host.Step(GameHost.Tick);
            Assert.True(Quaternion.Angle(turn * rest, spine.rotation) < 0.5f);

            // Edits of the last frame are undone rather than piled up.
            Transform thigh = rigBones.First(t => t.name == "LeftUpLeg");
            Vector3 position = thigh.localPosition;
            Quaternion rotation = thigh.localRotation;
            // Moving the thigh a metre up and turning it 90° must both be undone after one tick,
            // within 0.01 and 1°.
            thigh.localPosition += Vector3.up;
            thigh.localRotation *= Quaternion.Euler(90f, 0f, 0f);
            host.Step(GameHost.Tick);
            Assert.True(Vector3.Distance(position, thigh.localPosition) < 0.01f);
            Assert.True(Quaternion.Angle(rotation, thigh.localRotation) < 1f);
            Assert.Empty(Engine.exceptions);
        }
    }
}
