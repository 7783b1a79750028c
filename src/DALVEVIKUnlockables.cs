/*
 * Creates the mastery skin's unlockable through Content.CreateAndAddUnlockbleDef and keeps it in a
 * static field. characterUnlockableDef is left null by this code.
 */
using UnityEngine;
using RoR2;
using ObbeZo.Modules;
using ObbeZo.Survivors.DALVEVIK.Components;

namespace ObbeZo.Survivors.DALVEVIK
{
    public static class DALVEVIKUnlockables
    {
        public static UnlockableDef characterUnlockableDef = null;
        public static UnlockableDef masterySkinUnlockableDef = null;

        public static void Init()
        {
            // The icon is loaded from the survivor's asset bundle when the bundle exists, and
            // DALVEVIKVisualAssets.PortraitIcon is used otherwise.
            masterySkinUnlockableDef = Content.CreateAndAddUnlockbleDef(
                "ZENMEVIK_DALVEVIK_masteryUnlockable",
                Modules.Tokens.GetAchievementNameToken("ZENMEVIK_DALVEVIK_masteryAchievement"),
                Modules.Characters.CharacterBase<DALVEVIKSurvivor>.instance.assetBundle ? Modules.Characters.CharacterBase<DALVEVIKSurvivor>.instance.assetBundle.LoadAsset<Sprite>("texMasteryAchievement") : DALVEVIKVisualAssets.PortraitIcon);
        }
    }
}
