/*
 * Creates and registers the survivor's buff definitions during startup, reading icons that
 * DALVEVIKAssets has already painted. The armor buff borrows the stock hidden-invincibility icon
 * and stays visible. The other five buffs are hidden right after creation.
 */
using ObbeZo.Survivors.DALVEVIK.Components;
using R2API;
using R2API.Utils;
using RoR2;
using UnityEngine;
using static RoR2.BuffDef;
using Color = UnityEngine.Color;

namespace ObbeZo.Survivors.DALVEVIK
{
    public static class DALVEVIKBuffs
    {
        public static BuffDef armorBuff;
        internal static BuffDef ignition, ignitionCharge, ignitionFlight, ignitionProgress, twinDragonCharge;

        /// <summary>
        /// Reads icons from DALVEVIKAssets, so DALVEVIKAssets.Init must run first or these buffs get null
        /// icons.
        /// </summary>
        public static void Init(AssetBundle assetBundle)
        {
            // The icon comes from the stock BuffDef loaded through legacy resources, not from
            // DALVEVIKAssets.
            armorBuff = Modules.Content.CreateAndAddBuff("DALVEVIKArmorBuff", LegacyResourcesAPI.Load<BuffDef>("BuffDefs/HiddenInvincibility").iconSprite, Color.white, false, false);

            ignition = Modules.Content.CreateAndAddBuff("DALVEVIKIgnition", DALVEVIKAssets.ignitionIcon, new Color(1f, 0.46f, 0.15f), true, false);
            // Hidden after creation, so the buff stays off the buff display while still counting
            // on the body.
            ignition.isHidden = true;

            ignitionCharge = Modules.Content.CreateAndAddBuff("DALVEVIKIgnitionCharge", DALVEVIKAssets.ignitionIcon, new Color(0.48f, 0.81f, 1f), true, false);
            ignitionCharge.isHidden = true;

            // Unlike its siblings, this buff is created with false as its first flag.
            ignitionFlight = Modules.Content.CreateAndAddBuff("DALVEVIKIgnitionFlight", DALVEVIKAssets.ignitionIcon, Color.white, false, false);
            ignitionFlight.isHidden = true;
            ignitionProgress = Modules.Content.CreateAndAddBuff("DALVEVIKIgnitionProgress", DALVEVIKAssets.ignitionIcon, Color.white, true, false);
            ignitionProgress.isHidden = true;
            // Uses blazeDragonIcon, the last icon created in DALVEVIKAssets.Init.
            twinDragonCharge = Modules.Content.CreateAndAddBuff("DALVEVIKTwinDragonCharge", DALVEVIKAssets.blazeDragonIcon, Color.white, true, false);
            twinDragonCharge.isHidden = true;
        }
    }
}
