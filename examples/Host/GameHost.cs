using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using ObbeZo;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;

namespace DALVEVIK.Host
{
    /// <summary>The mod loader's and the game's part: starts the plug-in, loads its content and plays a scene.</summary>
    public sealed class GameHost
    {
        public const float Tick = 1f / 60f;
        /// <summary>How far in front of DALVEVIK each target stands, in metres.</summary>
        public static readonly float[] TargetDistances = { 3f, 8f, 20f, 45f };
        public const float TargetHealth = 1000000f;
        /// <summary>Golem-sized: DALVEVIK's model is scaled to 146 %, and the spear cuts pass above a man-sized target.</summary>
        public const float TargetHeight = 3.6f;

        /// <summary>Where the mod loader keeps plug-in config files; set it before Shared is first read.</summary>
        public static string ConfigFolder = Path.Combine(Path.GetTempPath(), "DALVEVIK.Host", "config");

        private static GameHost shared;
        public readonly List<string> Log = new List<string>();
        public DALVEVIKPlugin Plugin { get; private set; }
        public SurvivorDef Survivor { get; private set; }
        public LocalUser User { get; private set; }
        public CharacterMaster Master { get; private set; }
        public CharacterBody Body { get; private set; }
        public HUD Hud { get; private set; }
        public readonly List<CharacterBody> Targets = new List<CharacterBody>();

        /// <summary>The mod loader starts a plug-in once per process, so every caller shares one started host.</summary>
        public static GameHost Shared => shared ??= Started();

        private static GameHost Started()
        {
            var host = new GameHost();
            host.StartPlugin();
            host.LoadContent();
            return host;
        }

        /// <summary>Creates the plug-in on a manager object the way the mod loader does, so its Awake runs.</summary>
        public void StartPlugin()
        {
            BepInEx.Paths.ConfigPath = ConfigFolder;
            ManualLogSource.LogEvent += (level, source, text) => Log.Add($"{level}: {text}");
            Plugin = new GameObject("BepInEx_Manager").AddComponent<DALVEVIKPlugin>();
        }

        /// <summary>The game collects the registered content packs and fills its catalogs.</summary>
        public void LoadContent()
        {
            ContentManager.LoadContentPacks();
            Survivor = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(def => def.bodyPrefab && def.bodyPrefab.name.Contains("DALVEVIK"));
        }

        /// <summary>The survivor, its skills, skins and tokens as character select shows them.</summary>
        public IEnumerable<string> CharacterSelect()
        {
            if (!Survivor) { yield return "No DALVEVIK survivor was registered."; yield break; }
            yield return $"{Language.GetString(Survivor.displayNameToken)}: {Language.GetString(Survivor.descriptionToken).Split('\n', '<')[0]}";
            GameObject prefab = Survivor.bodyPrefab;
            var body = prefab.GetComponent<CharacterBody>();
            yield return $"  subtitle: {Language.GetString(body.subtitleNameToken)}";
            var skills = prefab.GetComponent<SkillLocator>();
            yield return $"  passive: {Language.GetString(skills.passiveSkill.skillNameToken)}";
            foreach (var (slot, skill) in new[] { ("primary", skills.primary), ("secondary", skills.secondary), ("utility", skills.utility), ("special", skills.special) })
                yield return $"  {slot}: " + string.Join(" | ", skill.skillFamily.variants.Select(v => Language.GetString(v.skillDef.skillNameToken)));
            var skins = prefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();
            yield return "  skins: " + string.Join(" | ", skins.skins.Select(s => Language.GetString(s.nameToken) + (s.unlockableDef ? " (locked)" : "")));
        }

        /// <summary>Starts a run: a floor, a player with a HUD, DALVEVIK with the chosen primary, and targets ahead.</summary>
        public void StartRun(string loadout = "spear", DifficultyIndex difficulty = DifficultyIndex.Normal)
        {
            Engine.Reset();
            Targets.Clear();
            new GameObject("Run").AddComponent<Run>().selectedDifficulty = difficulty;
            var floor = new GameObject("Floor") { layer = LayerIndex.world.intVal };
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
            if (User != null) { AchievementManager.Uninstall(User); User.cachedBody = null; }
            User = LocalUserManager.AddUser();
            AchievementManager.Install(User);
            Master = new GameObject("DALVEVIKMaster").AddComponent<CharacterMaster>();
            Master.bodyPrefab = Survivor.bodyPrefab;
            Body = Master.SpawnBody(Vector3.zero, Quaternion.identity);
            Body.isPlayerControlled = true;
            // The loadout's skin goes on at spawn: the first, until a skin input picks another.
            Body.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(0);
            User.cachedBody = Body;
            // The local player's camera rig, 6 m behind and 2.5 m above the body, looking at it.
            User.cameraRigController = new GameObject("CameraRig").AddComponent<CameraRigController>();
            Vector3 view = Body.transform.forward * 6f - Vector3.up * 2.5f;
            User.cameraRigController.transform.SetPositionAndRotation(Body.transform.position - view, Quaternion.LookRotation(view));
            Hud = new GameObject("HUD").AddComponent<HUD>();
            Hud.targetMaster = Master;
            foreach (float distance in TargetDistances) Targets.Add(SpawnTarget(new Vector3(0f, 0f, distance)));
            Choose(loadout);
            Step(Tick);
        }

        /// <summary>The loadout's primary: the family's variant whose skill name contains the weapon's name, spear by default.</summary>
        public void Choose(string weapon)
        {
            GenericSkill primary = Body.skillLocator.primary;
            SkillFamily.Variant[] variants = primary.skillFamily.variants;
            SkillDef choice = weapon == "spear" ? variants[primary.skillFamily.defaultVariantIndex].skillDef
                : variants.Select(v => v.skillDef).FirstOrDefault(s => s.skillName.IndexOf(weapon, StringComparison.OrdinalIgnoreCase) >= 0);
            if (!choice) throw new ArgumentException($"no {weapon} primary");
            primary.SetBaseSkill(choice);
        }

        /// <summary>The loadout's skin, matched by display name, put onto the body's model; a locked skin is refused.</summary>
        public string ChooseSkin(string name)
        {
            var skins = Body.modelLocator.modelTransform.GetComponent<ModelSkinController>();
            int index = Array.FindIndex(skins.skins, s => Language.GetString(s.nameToken).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            if (index < 0) throw new ArgumentException($"no {name} skin");
            SkinDef skin = skins.skins[index];
            if (skin.unlockableDef && !User.userProfile.HasUnlockable(skin.unlockableDef)) return $"{Language.GetString(skin.nameToken)} is locked";
            skins.ApplySkin(index);
            return SkinWorn();
        }

        /// <summary>The skin worn, the body's mesh and whether the fitted suit (renderer slot 2) is shown.</summary>
        public string SkinWorn()
        {
            Transform model = Body.modelLocator.modelTransform;
            var skins = model.GetComponent<ModelSkinController>();
            CharacterModel.RendererInfo[] renderers = model.GetComponent<CharacterModel>().baseRendererInfos;
            return $"skin {Language.GetString(skins.skins[skins.currentSkinIndex].nameToken)}: body mesh '{((SkinnedMeshRenderer)renderers[0].renderer).sharedMesh.name}', " +
                $"fitted suit {(renderers[2].renderer.gameObject.activeSelf ? "shown" : "hidden")}";
        }

        private static CharacterBody SpawnTarget(Vector3 position)
        {
            var target = new GameObject($"Target {position.z:0}m");
            target.transform.position = position;
            var body = target.AddComponent<CharacterBody>();
            body.baseMaxHealth = TargetHealth;
            body.baseNameToken = $"Target {position.z:0}m";
            target.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            var health = target.AddComponent<HealthComponent>();
            var hurtBox = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
            hurtBox.transform.SetParent(target.transform, false);
            hurtBox.transform.localPosition = Vector3.up * TargetHeight / 2f;
            var collider = hurtBox.AddComponent<CapsuleCollider>();
            collider.radius = 0.8f;
            collider.height = TargetHeight;
            hurtBox.AddComponent<HurtBox>().healthComponent = health;
            body.RecalculateStats();
            health.health = body.maxHealth;
            return body;
        }

        public void Step(float seconds)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += Tick) Engine.Step(Tick);
        }

        /// <summary>Holds a skill button for the given time (at least one step), then lets go.</summary>
        public void Hold(string slot, float seconds)
        {
            InputBankTest input = Body.inputBank;
            SetButton(input, slot, true);
            Step(Math.Max(Tick, seconds));
            SetButton(input, slot, false);
            Step(Tick);
        }

        private static void SetButton(InputBankTest input, string slot, bool down)
        {
            switch (slot)
            {
                case "primary": input.skill1.down = down; break;
                case "secondary": input.skill2.down = down; break;
                case "utility": input.skill3.down = down; break;
                case "special": input.skill4.down = down; break;
                case "jump": input.jump.down = down; break;
                default: throw new ArgumentException($"unknown button {slot}");
            }
        }

        /// <summary>A key, or a chord: all go down in the same tick, so the last sees the ones before it held.</summary>
        public void PressKey(params KeyCode[] keys)
        {
            foreach (KeyCode key in keys) Input.Press(key);
            Step(Tick);
            foreach (KeyCode key in keys) Input.Release(key);
        }

        /// <summary>The run ends: a win, or obliteration, on the given difficulty.</summary>
        public void EndRun(bool obliterated, DifficultyIndex difficulty)
        {
            Run.instance.selectedDifficulty = difficulty;
            Run.instance.BeginGameOver(obliterated ? RoR2Content.GameEndings.ObliterationEnding : RoR2Content.GameEndings.MainEnding);
            Step(Tick);
        }

        public string Status()
        {
            string State(string machine) => EntityStateMachine.FindByCustomName(Body.gameObject, machine)?.state?.GetType().Name ?? "-";
            var buffs = Enumerable.Range(0, BuffCatalog.buffCount).Select(i => BuffCatalog.GetBuffDef((BuffIndex)i)).Where(b => Body.GetBuffCount(b) > 0).Select(b => $"{b.name}={Body.GetBuffCount(b)}");
            var targets = Targets.Select(t => $"{t.name}: {t.healthComponent.health:0}");
            return $"t={Time.time:0.00}s Body={State("Body")} Weapon={State("Weapon")} Weapon2={State("Weapon2")} " +
                $"buffs[{string.Join(" ", buffs)}] targets[{string.Join(", ", targets)}]";
        }
    }
}
