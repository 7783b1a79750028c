using RoR2;
using System;
using UnityEngine;

namespace ObbeZo.Modules
{
    internal static class Skins
    {
        /// <summary>
        /// A skin of the model as it is now. skinDefParams is always made, because skins are
        /// configured by writing its mesh replacements and object activations.
        /// </summary>
        internal static SkinDef CreateSkinDef(string skinName, string nameToken, Sprite icon, CharacterModel model, UnlockableDef unlockableDef = null)
        {
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = skinName;
            skin.nameToken = nameToken;
            skin.icon = icon;
            skin.unlockableDef = unlockableDef;
            skin.rootObject = model.gameObject;
            skin.baseSkins = Array.Empty<SkinDef>();
            skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.skinDefParams.rendererInfos = (CharacterModel.RendererInfo[])model.baseRendererInfos.Clone();
            skin.skinDefParams.meshReplacements = Array.Empty<SkinDefParams.MeshReplacement>();
            skin.skinDefParams.gameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>();
            return skin;
        }
    }
}
