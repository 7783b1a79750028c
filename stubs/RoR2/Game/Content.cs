// Stand-in for the game's content loading and catalogs (RoR2.ContentManagement, BodyCatalog, BuffCatalog, ...): not the real RoR2.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public partial class LoadStaticContentAsyncArgs { }
    public partial class GetContentPackAsyncArgs { public ContentPack output; }
    public partial class FinalizeAsyncArgs { }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public partial class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> assets = new List<T>();
        public void Add(T[] newAssets) => assets.AddRange(newAssets);
        public void CopyFrom(NamedAssetCollection<T> other) { assets.Clear(); assets.AddRange(other.assets); }
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ContentPack
    {
        public string identifier { get; set; }
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new(), masterPrefabs = new(), projectilePrefabs = new();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new();
        public readonly NamedAssetCollection<Type> entityStateTypes = new();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new();
        public readonly NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new();
        public readonly NamedAssetCollection<UnlockableDef> unlockableDefs = new();

        public static void Copy(ContentPack from, ContentPack to)
        {
            to.bodyPrefabs.CopyFrom(from.bodyPrefabs);
            to.masterPrefabs.CopyFrom(from.masterPrefabs);
            to.projectilePrefabs.CopyFrom(from.projectilePrefabs);
            to.effectDefs.CopyFrom(from.effectDefs);
            to.survivorDefs.CopyFrom(from.survivorDefs);
            to.skillDefs.CopyFrom(from.skillDefs);
            to.skillFamilies.CopyFrom(from.skillFamilies);
            to.entityStateTypes.CopyFrom(from.entityStateTypes);
            to.buffDefs.CopyFrom(from.buffDefs);
            to.networkSoundEventDefs.CopyFrom(from.networkSoundEventDefs);
            to.unlockableDefs.CopyFrom(from.unlockableDefs);
        }
    }

    public static partial class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        private static readonly List<ContentPack> packs = new List<ContentPack>();

        /// Host side: asks for providers, runs their three phases to the end and fills the catalogs from the game's own pack plus theirs.
        public static void LoadContentPacks()
        {
            // Runs the providers' three phases to the end within this one call, where RoR2 steps
            // them across frames.
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            packs.Clear();
            // The game's own pack holds only the hidden-invincibility buff and at most the one
            // sword impact sound here, not the full base content RoR2 loads.
            var game = new ContentPack { identifier = "RoR2" };
            game.buffDefs.Add(new[] { RoR2Content.Buffs.HiddenInvincibility });
            var swordImpact = StockAssets.Load<NetworkSoundEventDef>("RoR2/Base/Merc/nseMercSwordImpact.asset");
            if (swordImpact) game.networkSoundEventDefs.Add(new[] { swordImpact });
            packs.Add(game);
            foreach (var provider in providers) Drain(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (var provider in providers)
            {
                var args = new GetContentPackAsyncArgs { output = new ContentPack { identifier = provider.identifier } };
                Drain(provider.GenerateContentPackAsync(args));
                packs.Add(args.output);
            }
            foreach (var provider in providers) Drain(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            BodyCatalog.Set(packs.SelectMany(p => p.bodyPrefabs));
            SurvivorCatalog.Set(packs.SelectMany(p => p.survivorDefs));
            BuffCatalog.Set(packs.SelectMany(p => p.buffDefs));
            NetworkSoundEventCatalog.Set(packs.SelectMany(p => p.networkSoundEventDefs));
            EffectCatalog.Set(packs.SelectMany(p => p.effectDefs));
            SkillCatalog.Set(packs.SelectMany(p => p.skillDefs), packs.SelectMany(p => p.skillFamilies));
            UnlockableCatalog.Set(packs.SelectMany(p => p.unlockableDefs));
            EntityStateCatalog.Set(packs.SelectMany(p => p.entityStateTypes));
        }

        /// Runs a coroutine-style enumerator to the end, entering nested enumerators it yields.
        private static void Drain(IEnumerator routine)
        {
            if (routine == null) return;
            while (routine.MoveNext())
                if (routine.Current is IEnumerator inner) Drain(inner);
        }
    }
}

namespace RoR2
{
    public static partial class BodyCatalog
    {
        private static GameObject[] prefabs = Array.Empty<GameObject>();

        internal static void Set(IEnumerable<GameObject> bodies)
        {
            prefabs = bodies.Where(b => b).ToArray();
            for (int i = 0; i < prefabs.Length; i++)
            {
                var body = prefabs[i].GetComponent<CharacterBody>();
                if (body) body.bodyIndex = (BodyIndex)i;
            }
        }

        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)Array.FindIndex(prefabs, p => p.name == bodyName);
        public static GameObject GetBodyPrefab(BodyIndex index) => (int)index >= 0 && (int)index < prefabs.Length ? prefabs[(int)index] : null;
    }

    public static partial class SurvivorCatalog
    {
        private static SurvivorDef[] defs = Array.Empty<SurvivorDef>();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => defs;
        internal static void Set(IEnumerable<SurvivorDef> survivors) => defs = survivors.Where(s => s).ToArray();
    }

    public static partial class BuffCatalog
    {
        private static BuffDef[] defs = Array.Empty<BuffDef>();
        public static int buffCount => defs.Length;

        internal static void Set(IEnumerable<BuffDef> buffs)
        {
            defs = buffs.Where(b => b).Distinct().ToArray();
            for (int i = 0; i < defs.Length; i++) defs[i].buffIndex = (BuffIndex)i;
        }

        public static BuffDef GetBuffDef(BuffIndex index) => (int)index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
    }

    public static partial class NetworkSoundEventCatalog
    {
        internal static void Set(IEnumerable<NetworkSoundEventDef> events)
        {
            var defs = events.Where(e => e).Distinct().ToArray();
            for (int i = 0; i < defs.Length; i++) defs[i].index = (NetworkSoundEventIndex)i;
        }
    }

    public static partial class EffectCatalog
    {
        internal static void Set(IEnumerable<EffectDef> effects)
        {
            var defs = effects.Where(e => e != null && e.prefab).ToArray();
            for (int i = 0; i < defs.Length; i++) defs[i].index = (EffectIndex)i;
        }
    }

    public static partial class SkillCatalog
    {
        private static SkillDef[] skills = Array.Empty<SkillDef>();
        private static SkillFamily[] families = Array.Empty<SkillFamily>();
        public static IEnumerable<SkillDef> allSkillDefs => skills;

        /// <summary>
        /// Keeps the skills and families but gives them no catalog indices, unlike RoR2.
        /// </summary>
        internal static void Set(IEnumerable<SkillDef> skillDefs, IEnumerable<SkillFamily> skillFamilies)
        {
            skills = skillDefs.Where(s => s).Distinct().ToArray();
            families = skillFamilies.Where(f => f).Distinct().ToArray();
        }
    }

    public static partial class UnlockableCatalog
    {
        private static UnlockableDef[] defs = Array.Empty<UnlockableDef>();
        internal static void Set(IEnumerable<UnlockableDef> unlockables) => defs = unlockables.Where(u => u).Distinct().ToArray();

        public static UnlockableDef GetUnlockableDef(string name) => defs.FirstOrDefault(u => u.cachedName == name);
    }

    public static partial class EntityStateCatalog
    {
        private static Type[] types = Array.Empty<Type>();
        public static IReadOnlyList<Type> stateTypes => types;
        internal static void Set(IEnumerable<Type> stateTypes) => types = stateTypes.Where(t => t != null).Distinct().ToArray();
    }
}
