using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ObbeZo.Modules.Characters
{
    /// <summary>
    /// One playable character. Initialize makes the single instance, loads the optional asset
    /// bundle and lets the subclass build its body, skills, skins and survivor.
    /// </summary>
    public abstract class CharacterBase<T> where T : CharacterBase<T>, new()
    {
        public static T instance { get; private set; }

        /// <summary>The body prefab's name, the one BodyCatalog knows.</summary>
        public abstract string bodyName { get; }
        /// <summary>File name of the optional bundle in the plug-in folder.</summary>
        public abstract string assetBundleName { get; }
        /// <summary>Null when the bundle file is absent; every consumer falls back to stock assets.</summary>
        public AssetBundle assetBundle { get; private set; }
        public GameObject bodyPrefab { get; protected set; }
        public GameObject displayPrefab { get; protected set; }

        internal static void Initialize(string pluginDirectory)
        {
            instance = new T();
            string path = Path.Combine(pluginDirectory, instance.assetBundleName);
            if (File.Exists(path)) instance.assetBundle = AssetBundle.LoadFromFile(path);
            instance.InitializeCharacter();
        }

        protected abstract void InitializeCharacter();

        /// <summary>Copies a stock body, with its motor, hurt boxes, model and rig, as this character's prefab.</summary>
        protected static GameObject CloneBody(string templateAddress, string name)
        {
            GameObject template = Addressables.LoadAssetAsync<GameObject>(templateAddress).WaitForCompletion();
            return template ? PrefabAPI.InstantiateClone(template, name, true) : null;
        }

        protected static void SetStateMachine(GameObject body, string customName, Type initialState, Type mainState)
        {
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(body, customName);
            if (!machine) machine = body.AddComponent<EntityStateMachine>();
            machine.customName = customName;
            machine.initialStateType = new SerializableEntityStateType(initialState);
            machine.mainStateType = new SerializableEntityStateType(mainState);
        }

        /// <summary>Gives the slot (added if missing) a new family of these variants; the first is the default.</summary>
        protected GenericSkill SetSkillFamily(GenericSkill slot, string slotName, params SkillDef[] variants)
        {
            if (!slot) slot = bodyPrefab.AddComponent<GenericSkill>();
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = bodyName + slotName + "Family";
            family.variants = Array.ConvertAll(variants, skill => new SkillFamily.Variant { skillDef = skill });
            slot._skillFamily = family;
            slot.skillName = bodyName + slotName;
            Content.AddSkillFamily(family);
            return slot;
        }
    }
}
