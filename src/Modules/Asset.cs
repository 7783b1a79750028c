/*
 * Turns a prefab from a loaded asset bundle into a spawnable effect: it loads the prefab, adds VFX
 * attributes when none exist, sets up its EffectComponent to sit at or follow the referenced
 * transform, then registers it through Content. The shorter overload forwards an empty sound name.
 * A missing prefab is logged and returns null, so callers must check the result.
 */
using RoR2;
using UnityEngine;

namespace ObbeZo.Modules
{
    /// <summary>Effect prefabs from the optional asset bundle; only called when the bundle loaded.</summary>
    internal static class Asset
    {
        internal static GameObject LoadEffect(AssetBundle bundle, string resourceName, bool parentToTransform)
            => LoadEffect(bundle, resourceName, string.Empty, parentToTransform);

        /// <summary>Makes the bundle prefab a spawnable effect and registers it; an empty soundName plays nothing.</summary>
        internal static GameObject LoadEffect(AssetBundle bundle, string resourceName, string soundName, bool parentToTransform)
        {
            GameObject effect = bundle.LoadAsset<GameObject>(resourceName);
            if (!effect)
            {
                Log.Error($"DALVEVIK effect {resourceName} is missing from the asset bundle.");
                return null;
            }
            // Attributes authored in the bundle are kept as they are; only a prefab without them
            // gets Always priority and High intensity.
            if (!effect.GetComponent<VFXAttributes>())
            {
                VFXAttributes vfx = effect.AddComponent<VFXAttributes>();
                vfx.vfxPriority = VFXAttributes.VFXPriority.Always;
                vfx.vfxIntensity = VFXAttributes.VFXIntensity.High;
            }
            // An existing component is reused, but the settings below always overwrite its values.
            EffectComponent component = effect.GetComponent<EffectComponent>();
            if (!component) component = effect.AddComponent<EffectComponent>();
            component.applyScale = false;
            component.parentToReferencedTransform = parentToTransform;
            component.positionAtReferencedTransform = true;
            component.soundName = soundName;
            Content.CreateAndAddEffectDef(effect);
            return effect;
        }
    }
}
