using EntityStates;
using ObbeZo.Modules;
using ObbeZo.Modules.Characters;
using ObbeZo.Survivors.DALVEVIK.Components;
using ObbeZo.Survivors.DALVEVIK.SkillStates;
using R2API;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK
{
    /// <summary>
    /// DALVEVIK: the stock template body with his own stats, state machines, components, model,
    /// skills and skins, registered as a survivor.
    /// </summary>
    public class DALVEVIKSurvivor : CharacterBase<DALVEVIKSurvivor>
    {
        private const string Prefix = "ZENMEVIK_DALVEVIK_";
        private const string TemplateBody = "RoR2/Base/Commando/CommandoBody.prefab";
        private static readonly Color BodyColor = new Color(1f, 0.46f, 0.15f);

        public override string bodyName => "DALVEVIKBody";
        public override string assetBundleName => "dalvevikbundle";

        /// <summary>The body is always built on the stock template, whose rig and sounds Roll then uses.</summary>
        internal static bool UsesStockRig => instance != null && instance.bodyPrefab;

        // Typed SkillDef even where the def is stepped: DALVEVIKTransformation stores them in a SkillDef[].
        public static SkillDef longswordPrimary, hammerPrimary;
        public static SkillDef longswordSecondary, hammerSecondary, longswordSpecial, hammerSpecial;
        public static SkillDef blazePrimary, blazeSecondary, blazeUtility, blazeSpecial;
        public static SkillDef stormPrimary, stormSecondary, stormUtility, stormSpecial;
        public static SkillDef lightPrimary, lightSecondary, lightUtility, lightSpecial;
        public static SkillDef dragonSpecial;

        private CharacterModel model;

        /// <summary>The order follows the comments in each part: assets before buffs, art before skins.</summary>
        protected override void InitializeCharacter()
        {
            DALVEVIKUnlockables.Init();
            DALVEVIKTokens.Init();
            DALVEVIKAssets.Init(assetBundle);
            DALVEVIKBuffs.Init(assetBundle);
            DALVEVIKStates.Init();
            if (!CreateBody()) return;
            CreateSkills();
            CreateSkins();
            CreateSurvivor();
        }

        private bool CreateBody()
        {
            bodyPrefab = CloneBody(TemplateBody, bodyName);
            if (!bodyPrefab)
            {
                Log.Error("DALVEVIK's template body could not load, so the survivor is not added.");
                return false;
            }
            CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = Prefix + "NAME";
            body.subtitleNameToken = Prefix + "SUBTITLE";
            body.portraitIcon = DALVEVIKVisualAssets.CharacterPortrait;
            body.bodyColor = BodyColor;
            body.baseMaxHealth = 110f;
            body.levelMaxHealth = 33f;
            body.baseRegen = 1.5f;
            body.baseArmor = 20f;
            body.baseDamage = 12f;
            body.levelDamage = 2.4f;
            body.baseAttackSpeed = 1f;
            body.baseCrit = 1f;
            // Roll's speeds are written for move speed 7.
            body.baseMoveSpeed = 7f;
            body.baseAcceleration = 80f;
            body.sprintingSpeedMultiplier = 1.45f;
            body.baseJumpPower = 15f;
            body.baseJumpCount = 1;

            SetStateMachine(bodyPrefab, "Body", typeof(GenericCharacterMain), typeof(GenericCharacterMain));
            SetStateMachine(bodyPrefab, "Weapon", typeof(Idle), typeof(Idle));
            // The off hand: Fire Dome runs here while the weapon hand keeps its own state.
            SetStateMachine(bodyPrefab, "Weapon2", typeof(Idle), typeof(Idle));

            bodyPrefab.AddComponent<DALVEVIKTransformation>();
            bodyPrefab.AddComponent<DALVEVIKTwinDragonCharge>();
            bodyPrefab.AddComponent<DALVEVIKWeaponComponent>();
            bodyPrefab.AddComponent<DALVEVIKIgnitionMusic>();
            bodyPrefab.AddComponent<DALVEVIKVoice>();

            model = bodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>();
            // The display is copied before the body model is processed, since each model may be
            // processed only once; it stands alone in character select, without a body.
            displayPrefab = PrefabAPI.InstantiateClone(model.gameObject, "DALVEVIKDisplay", false);
            CharacterModel displayModel = displayPrefab.GetComponent<CharacterModel>();
            displayModel.body = null;
            DALVEVIKVisualAssets.Apply(model);
            DALVEVIKVisualAssets.Apply(displayModel, true);
            Content.AddCharacterBodyPrefab(bodyPrefab);
            return true;
        }

        private void CreateSkills()
        {
            SkillDef spearPrimary = Skill("PRIMARY_SLASH", typeof(SpearCombo), "Weapon", DALVEVIKAssets.spearComboIcon, 0f, InterruptPriority.Any, agile: true, steps: 3);
            longswordPrimary = Skill("LONGSWORD", typeof(LongswordCombo), "Weapon", DALVEVIKAssets.longswordIcon, 0f, InterruptPriority.Any);
            hammerPrimary = Skill("HAMMER", typeof(LightHammerCombo), "Weapon", DALVEVIKAssets.lightIcon, 0f, InterruptPriority.Any, steps: 3);
            SkillDef spearThrow = Skill("SECONDARY_SPEAR", typeof(ThrowSpear), "Weapon", DALVEVIKAssets.thrownSpearIcon, 4f, InterruptPriority.Skill, agile: true);
            // No roll icon is drawn; the armour buff it grants lends its icon.
            SkillDef roll = Skill("UTILITY_ROLL", typeof(Roll), "Body", DALVEVIKBuffs.armorBuff.iconSprite, 4f, InterruptPriority.PrioritySkill);
            roll.isCombatSkill = false;
            roll.cancelSprintingOnActivation = false;
            roll.forceSprintDuringState = true;
            SkillDef fireDome = Skill("SPECIAL_FIREDOME", typeof(FireDome), "Weapon2", DALVEVIKAssets.fireDomeIcon, 12f, InterruptPriority.Skill, keyPress: true);

            // Set over secondary and special by DALVEVIKWeaponComponent for the matching primary.
            // The arc charges while secondary is held, so it must stay in that slot.
            longswordSecondary = Skill("LONGSWORD_ARC", typeof(LongswordArc), "Weapon", DALVEVIKAssets.lightningIcon, 5f, InterruptPriority.Skill, keyPress: true);
            longswordSpecial = Skill("LONGSWORD_DOME", typeof(FireDome), "Weapon2", DALVEVIKAssets.lightningIcon, 12f, InterruptPriority.Skill, keyPress: true);
            hammerSecondary = Skill("HAMMER_ARC", typeof(HammerLightArc), "Weapon", DALVEVIKAssets.lightIcon, 4f, InterruptPriority.Skill);
            hammerSpecial = Skill("LIGHT_DOME", typeof(FireDome), "Weapon2", DALVEVIKAssets.lightIcon, 12f, InterruptPriority.Skill, keyPress: true);

            // Ignition's sets. Slam and dash run on "Body", which DALVEVIKMotion watches for them.
            blazePrimary = Skill("BLAZE_FIREBALL", typeof(BlazeFireball), "Weapon", DALVEVIKAssets.blueFireballIcon, 0f, InterruptPriority.Any, steps: 2);
            blazeSecondary = Skill("BLAZE_SLAM", typeof(BlazeGroundSlam), "Body", DALVEVIKAssets.blazeKickIcon, 4f, InterruptPriority.Skill);
            blazeUtility = Skill("BLAZE_DASH", typeof(BlazeDash), "Body", DALVEVIKAssets.blazeDashIcon, 3f, InterruptPriority.PrioritySkill);
            blazeSpecial = Skill("BLAZE_DRAGON", typeof(HeavenlyDragon), "Weapon", DALVEVIKAssets.blazeDragonIcon, 8f, InterruptPriority.PrioritySkill, keyPress: true);
            stormPrimary = Skill("STORM_BOLT", typeof(BlazeFireball), "Weapon", DALVEVIKAssets.lightningIcon, 0f, InterruptPriority.Any, steps: 2);
            stormSecondary = Skill("STORM_SLAM", typeof(BlazeGroundSlam), "Body", DALVEVIKAssets.blazeKickIcon, 4f, InterruptPriority.Skill);
            stormUtility = Skill("STORM_DASH", typeof(BlazeDash), "Body", DALVEVIKAssets.blazeDashIcon, 3f, InterruptPriority.PrioritySkill);
            stormSpecial = Skill("STORM_DRAGON", typeof(HeavenlyDragon), "Weapon", DALVEVIKAssets.blazeDragonIcon, 8f, InterruptPriority.PrioritySkill, keyPress: true);
            lightPrimary = Skill("LIGHT_BEAM", typeof(RadiantBeam), "Weapon", DALVEVIKAssets.lightIcon, 0f, InterruptPriority.Any);
            lightSecondary = Skill("LIGHT_SLAM", typeof(BlazeGroundSlam), "Body", DALVEVIKAssets.blazeKickIcon, 4f, InterruptPriority.Skill);
            lightUtility = Skill("LIGHT_DASH", typeof(BlazeDash), "Body", DALVEVIKAssets.blazeDashIcon, 3f, InterruptPriority.PrioritySkill);
            lightSpecial = Skill("LIGHT_DRAGON", typeof(HeavenlyDragon), "Weapon", DALVEVIKAssets.blazeDragonIcon, 8f, InterruptPriority.PrioritySkill, keyPress: true);
            // Replaces the special from rank 10; HeavenlyDragon then summons the convergence.
            dragonSpecial = Skill("DRAGON_POWER", typeof(HeavenlyDragon), "Weapon", DALVEVIKAssets.blazeDragonIcon, 8f, InterruptPriority.PrioritySkill, keyPress: true);

            SkillLocator skills = bodyPrefab.GetComponent<SkillLocator>();
            skills.passiveSkill.enabled = true;
            skills.passiveSkill.skillNameToken = Prefix + "PASSIVE_NAME";
            skills.passiveSkill.skillDescriptionToken = Prefix + "PASSIVE_DESCRIPTION";
            skills.passiveSkill.icon = DALVEVIKAssets.ignitionIcon;
            // The primary's variant is the loadout's weapon; DALVEVIKWeaponComponent reads it back.
            skills.primary = SetSkillFamily(skills.primary, "Primary", spearPrimary, longswordPrimary, hammerPrimary);
            skills.secondary = SetSkillFamily(skills.secondary, "Secondary", spearThrow);
            skills.utility = SetSkillFamily(skills.utility, "Utility", roll);
            skills.special = SetSkillFamily(skills.special, "Special", fireDome);
        }

        /// <summary>A registered skill with tokens Prefix + key + _NAME/_DESCRIPTION; steps above 0 make it stepped.</summary>
        private static SkillDef Skill(string key, Type state, string machine, Sprite icon, float cooldown, InterruptPriority priority,
            bool agile = false, bool keyPress = false, int steps = 0)
        {
            SkillDef skill;
            if (steps > 0)
            {
                SteppedSkillDef stepped = ScriptableObject.CreateInstance<SteppedSkillDef>();
                stepped.stepCount = steps;
                skill = stepped;
            }
            else skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.name = Prefix + key;
            skill.skillName = Prefix + key;
            skill.skillNameToken = Prefix + key + "_NAME";
            skill.skillDescriptionToken = Prefix + key + "_DESCRIPTION";
            skill.icon = icon;
            skill.activationState = new SerializableEntityStateType(state);
            skill.activationStateMachineName = machine;
            skill.interruptPriority = priority;
            skill.baseRechargeInterval = cooldown;
            skill.baseMaxStock = 1;
            skill.rechargeStock = 1;
            skill.requiredStock = 1;
            skill.stockToConsume = 1;
            skill.isCombatSkill = true;
            skill.mustKeyPress = keyPress;
            // Agile skills leave sprinting alone.
            skill.cancelSprintingOnActivation = !agile;
            skill.canceledFromSprinting = false;
            skill.keywordTokens = agile ? new[] { "KEYWORD_AGILE" } : Array.Empty<string>();
            Content.AddSkillDef(skill);
            return skill;
        }

        /// <summary>Default, then the suit (which also configures the default), then mastery.</summary>
        private void CreateSkins()
        {
            SkinDef defaultSkin = Modules.Skins.CreateSkinDef("DALVEVIKDefault", Prefix + "DEFAULT_SKIN_NAME", DALVEVIKVisualAssets.PortraitIcon, model);
            List<SkinDef> skins = new List<SkinDef> { defaultSkin };
            SkinDef suit = DALVEVIKVisualAssets.CreateSuitSkin(model, "DALVEVIKSuit", Prefix + "SUIT_SKIN_NAME", defaultSkin);
            if (suit) skins.Add(suit);
            UnlockableDef masteryUnlock = DALVEVIKUnlockables.masterySkinUnlockableDef;
            SkinDef mastery = Modules.Skins.CreateSkinDef("DALVEVIKMastery", Prefix + "MASTERY_SKIN_NAME", masteryUnlock ? masteryUnlock.achievementIcon : null, model, masteryUnlock);
            // Without art of its own, mastery wears the default look, so it also takes the suit off.
            mastery.skinDefParams.meshReplacements = defaultSkin.skinDefParams.meshReplacements;
            mastery.skinDefParams.gameObjectActivations = defaultSkin.skinDefParams.gameObjectActivations;
            skins.Add(mastery);
            ModelSkinController controller = model.GetComponent<ModelSkinController>();
            if (!controller) controller = model.gameObject.AddComponent<ModelSkinController>();
            controller.skins = skins.ToArray();
        }

        /// <summary>The lore entry is found from the body's name token (..._NAME to ..._LORE).</summary>
        private void CreateSurvivor()
        {
            SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = "DALVEVIK";
            survivor.cachedName = "DALVEVIK";
            survivor.bodyPrefab = bodyPrefab;
            survivor.displayPrefab = displayPrefab;
            survivor.displayNameToken = Prefix + "NAME";
            survivor.descriptionToken = Prefix + "DESCRIPTION";
            survivor.outroFlavorToken = Prefix + "OUTRO_FLAVOR";
            survivor.mainEndingEscapeFailureFlavorToken = Prefix + "OUTRO_FAILURE";
            survivor.primaryColor = BodyColor;
            survivor.desiredSortPosition = 100f;
            // Null: DALVEVIK is unlocked from the start.
            survivor.unlockableDef = DALVEVIKUnlockables.characterUnlockableDef;
            Content.AddSurvivorDef(survivor);
        }
    }
}
