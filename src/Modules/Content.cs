/*
 * Collects the mod's game definitions in static lists and passes them to the game's content
 * system. Setup code calls the Add methods, or the CreateAndAdd methods, which also build the
 * definition and return it. ContentPacks.Register hooks the provider into ContentManager. At load,
 * LoadStaticContentAsync copies array snapshots of all ten lists into one ContentPack, and
 * GenerateContentPackAsync copies that pack into the game's output. Every addition must therefore
 * happen before loading starts.
 */
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ObbeZo.Modules
{
    /// <summary>
    /// Creates the mod's definitions and keeps them in lists; ContentPacks hands the lists to the
    /// game, so anything not added here does not exist for it.
    /// </summary>
    internal static class Content
    {
        /// <summary>
        /// Readonly fixes only the list references; the contents grow with each Add call. Apart
        /// from entityStates, no list checks for duplicates, so adding one prefab twice lists it
        /// twice.
        /// </summary>
        internal static readonly List<GameObject> bodyPrefabs = new(), projectilePrefabs = new();
        internal static readonly List<SurvivorDef> survivorDefs = new();
        internal static readonly List<UnlockableDef> unlockableDefs = new();
        internal static readonly List<SkillDef> skillDefs = new();
        internal static readonly List<SkillFamily> skillFamilies = new();
        internal static readonly List<Type> entityStates = new();
        internal static readonly List<BuffDef> buffDefs = new();
        internal static readonly List<EffectDef> effectDefs = new();
        internal static readonly List<NetworkSoundEventDef> networkSoundEventDefs = new();

        internal static void AddCharacterBodyPrefab(GameObject prefab) => bodyPrefabs.Add(prefab);
        internal static void AddSurvivorDef(SurvivorDef survivor) => survivorDefs.Add(survivor);
        internal static void AddSkillDef(SkillDef skill) => skillDefs.Add(skill);
        internal static void AddSkillFamily(SkillFamily family) => skillFamilies.Add(family);
        internal static void AddProjectilePrefab(GameObject prefab) => projectilePrefabs.Add(prefab);

        /// <summary>States are instantiated by type from the catalog, so each one is listed once.</summary>
        internal static void AddEntityState(Type state)
        {
            // A second call with the same type, such as typeof(X) twice, leaves one entry. Each
            // skill can therefore add the states it uses without tracking what another skill
            // already added.
            if (!entityStates.Contains(state)) entityStates.Add(state);
        }

        /// <summary>
        /// Returns the same BuffDef it registered, so the caller keeps the very instance the game
        /// will catalog.
        /// </summary>
        internal static BuffDef CreateAndAddBuff(string name, Sprite icon, Color color, bool canStack, bool isDebuff)
        {
            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.iconSprite = icon;
            buff.buffColor = color;
            buff.canStack = canStack;
            buff.isDebuff = isDebuff;
            buffDefs.Add(buff);
            return buff;
        }

        internal static NetworkSoundEventDef CreateAndAddNetworkSoundEventDef(string eventName)
        {
            NetworkSoundEventDef sound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            sound.eventName = eventName;
            networkSoundEventDefs.Add(sound);
            return sound;
        }

        internal static EffectDef CreateAndAddEffectDef(GameObject effectPrefab)
        {
            EffectDef effect = new EffectDef(effectPrefab);
            effectDefs.Add(effect);
            return effect;
        }

        internal static UnlockableDef CreateAndAddUnlockbleDef(string identifier, string nameToken, Sprite achievementIcon)
        {
            UnlockableDef unlockable = ScriptableObject.CreateInstance<UnlockableDef>();
            unlockable.cachedName = identifier;
            unlockable.nameToken = nameToken;
            unlockable.achievementIcon = achievementIcon;
            unlockableDefs.Add(unlockable);
            return unlockable;
        }
    }

    /// <summary>The mod's content-pack provider: the game collects it and copies the lists into its catalogs.</summary>
    internal sealed class ContentPacks : IContentPackProvider
    {
        /// <summary>
        /// There is one pack per provider. It is filled in LoadStaticContentAsync and read in
        /// GenerateContentPackAsync, so Generate relies on Load having run first, as the game's
        /// loading order does.
        /// </summary>
        private readonly ContentPack contentPack = new ContentPack();

        public string identifier => DALVEVIKPlugin.MODUID;

        /// <summary>
        /// Each time the game collects providers it calls the subscribed lambda, which passes this
        /// instance to add. Until Register is called, the game never sees the mod's content.
        /// </summary>
        internal void Register() => ContentManager.collectContentPackProviders += add => add(this);

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // ToArray takes a snapshot, so a definition added to Content after this point is not
            // in the pack.
            contentPack.bodyPrefabs.Add(Content.bodyPrefabs.ToArray());
            contentPack.projectilePrefabs.Add(Content.projectilePrefabs.ToArray());
            contentPack.survivorDefs.Add(Content.survivorDefs.ToArray());
            contentPack.unlockableDefs.Add(Content.unlockableDefs.ToArray());
            contentPack.skillDefs.Add(Content.skillDefs.ToArray());
            contentPack.skillFamilies.Add(Content.skillFamilies.ToArray());
            contentPack.entityStateTypes.Add(Content.entityStates.ToArray());
            contentPack.buffDefs.Add(Content.buffDefs.ToArray());
            contentPack.effectDefs.Add(Content.effectDefs.ToArray());
            contentPack.networkSoundEventDefs.Add(Content.networkSoundEventDefs.ToArray());
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // Copies the filled pack into the game's output pack rather than handing over this
            // instance.
            ContentPack.Copy(contentPack, args.output);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            yield break;
        }
    }
}
