// Stand-in for the game's content definitions (buffs, sounds, unlockables, effects, survivors, skins): not the real RoR2.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum EffectIndex { Invalid = -1 }

    public partial class BuffDef : ScriptableObject
    {
        public Sprite iconSprite;
        public Color buffColor = Color.white;
        public bool canStack, isDebuff, isHidden;
        public BuffIndex buffIndex { get; set; } = BuffIndex.None;
    }

    public partial class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName;
        public NetworkSoundEventIndex index { get; set; } = NetworkSoundEventIndex.Invalid;
    }

    public partial class UnlockableDef : ScriptableObject
    {
        public string cachedName, nameToken;
        public Sprite achievementIcon;
    }

    public partial class EffectDef
    {
        private GameObject _prefab;
        public string prefabName;
        public EffectComponent prefabEffectComponent;
        public EffectIndex index { get; set; } = EffectIndex.Invalid;

        public EffectDef(GameObject prefab) { this.prefab = prefab; }

        public GameObject prefab
        {
            get => _prefab;
            set
            {
                _prefab = value;
                prefabName = value ? value.name : null;
                prefabEffectComponent = value ? value.GetComponent<EffectComponent>() : null;
            }
        }
    }

    public partial class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken, cachedName;
        public Color primaryColor;
        public float desiredSortPosition;
        public UnlockableDef unlockableDef;
    }

    public partial class GameEndingDef : ScriptableObject
    {
        public bool isWin;
        public string cachedName;
    }

    public partial class SkinDefParams : ScriptableObject
    {
        [Serializable]
        public partial struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        [Serializable]
        public partial struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
    }

    public partial class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public UnlockableDef unlockableDef;
        public SkinDefParams skinDefParams;

        /// Puts the base skins, then this one, onto a copy of rootObject: each part the skin names under
        /// rootObject is found at the same place under modelObject.
        public void Apply(GameObject modelObject)
        {
            foreach (SkinDef baseSkin in baseSkins) if (baseSkin) baseSkin.Apply(modelObject);
            if (!skinDefParams || !rootObject) return;
            T Match<T>(T part) where T : Component
            {
                var path = new Stack<int>();
                Transform t = part ? part.transform : null;
                for (; t is not null && !ReferenceEquals(t, rootObject.transform); t = t.parentTransform) path.Push(t.parentTransform?.children.IndexOf(t) ?? 0);
                if (t is null) return null;
                Transform match = modelObject.transform;
                foreach (int index in path) match = match && index < match.children.Count ? match.children[index] : null;
                return match ? match.GetComponent<T>() : null;
            }
            var model = modelObject.GetComponent<CharacterModel>();
            if (model && skinDefParams.rendererInfos.Length > 0)
                model.baseRendererInfos = Array.ConvertAll(skinDefParams.rendererInfos, info => { info.renderer = Match(info.renderer); return info; });
            foreach (var activation in skinDefParams.gameObjectActivations)
            {
                Transform target = Match(activation.gameObject ? activation.gameObject.transform : null);
                if (target) target.gameObject.SetActive(activation.shouldActivate);
            }
            foreach (var replacement in skinDefParams.meshReplacements)
            {
                Renderer renderer = Match(replacement.renderer);
                if (renderer is SkinnedMeshRenderer skinned) skinned.sharedMesh = replacement.mesh;
                else if (renderer && renderer.TryGetComponent(out MeshFilter filter)) filter.sharedMesh = replacement.mesh;
            }
        }
    }
}
