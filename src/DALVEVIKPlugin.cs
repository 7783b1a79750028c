using BepInEx;
using ObbeZo.Modules;
using ObbeZo.Survivors.DALVEVIK;
using ObbeZo.Survivors.DALVEVIK.Components;
using R2API;
using RoR2;
using RoR2.UI;
using System.IO;

namespace ObbeZo
{
    /// <summary>The mod loader creates this component; Awake starts every part of DALVEVIK in the order they need.</summary>
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.recalculatestats")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
    public class DALVEVIKPlugin : BaseUnityPlugin
    {
        public const string MODUID = "com.ObbeZo.DALVEVIK";
        public const string MODNAME = "DALVEVIK";
        public const string MODVERSION = "1.0.0";

        /// <summary>Roll's description promises this much armour while its buff lasts.</summary>
        private const float RollArmor = 300f;

        private void Awake()
        {
            Log.Init(Logger);
            string pluginDirectory = Path.GetDirectoryName(Info.Location);
            Log.Info($"{MODNAME} {MODVERSION} loading from {pluginDirectory}");
            DALVEVIKTwinDragonCharge.Configure(Config);
            // The art must be on hand before the survivor's assets, icons and model use it.
            DALVEVIKFireArt.Load(pluginDirectory);
            DALVEVIKVisualAssets.Load(pluginDirectory);
            DALVEVIKVoice.Load(pluginDirectory);
            DALVEVIKIgnitionMusic.Load(pluginDirectory);
            DALVEVIKSurvivor.Initialize(pluginDirectory);

            GlobalEventManager.onServerDamageDealt += DALVEVIKTransformation.RecordDamage;
            RecalculateStatsAPI.GetStatCoefficients += DALVEVIKTransformation.ApplyStats;
            RecalculateStatsAPI.GetStatCoefficients += ApplyRollArmor;
            On.RoR2.GenericSkill.ExecuteIfReady += DALVEVIKTransformation.BlockSkillsDuringAwakening;
            HUD.onHudTargetChangedGlobal += DALVEVIKIgnitionHud.Attach;
            new ContentPacks().Register();
        }

        private static void ApplyRollArmor(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (body && DALVEVIKBuffs.armorBuff && body.HasBuff(DALVEVIKBuffs.armorBuff)) args.armorAdd += RollArmor;
        }
    }
}
