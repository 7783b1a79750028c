using BepInEx;
using System.IO;

namespace ObbeZo
{
    /// <summary>The mod loader creates this component; Awake starts every part of DALVEVIK in the order they need.</summary>
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
    public class DALVEVIKPlugin : BaseUnityPlugin
    {
        public const string MODUID = "com.ObbeZo.DALVEVIK";
        public const string MODNAME = "DALVEVIK";
        public const string MODVERSION = "1.0.0";

        private void Awake()
        {
            Log.Init(Logger);
            string pluginDirectory = Path.GetDirectoryName(Info.Location);
            Log.Info($"{MODNAME} {MODVERSION} loading from {pluginDirectory}");
        }
    }
}
