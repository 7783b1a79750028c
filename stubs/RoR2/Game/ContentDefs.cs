// Stand-in for the game's content definitions (buffs, sounds, unlockables, effects, survivors, skins): not the real RoR2.
using System;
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
    }
}
