using System.IO;
using System.Runtime.CompilerServices;
using DALVEVIK.Host;
using Xunit;

namespace DALVEVIK.Tests
{
    internal static class Play
    {
        /// <summary>The tests' own config folder, where the user has rebound Triune Dragonfall to B before the plug-in starts.</summary>
        [ModuleInitializer]
        internal static void RebindDragonfall()
        {
            GameHost.ConfigFolder = Path.Combine(Path.GetTempPath(), "DALVEVIK.Tests", "config");
            Directory.CreateDirectory(GameHost.ConfigFolder);
            File.WriteAllText(Path.Combine(GameHost.ConfigFolder, ObbeZo.DALVEVIKPlugin.MODUID + ".cfg"), "[Ultimate]\nTwin Dragonfall = B\n");
        }

        /// <summary>A run with crit off, so every hit deals exactly coefficient × damage.</summary>
        internal static void Start(string loadout = "spear")
        {
            GameHost host = GameHost.Shared;
            host.StartRun(loadout);
            host.Body.baseCrit = 0f;
            host.Body.RecalculateStats();
        }

        internal static float Lost(int target) => GameHost.TargetHealth - GameHost.Shared.Targets[target].healthComponent.health;
        internal static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.1f, expected + 0.1f);
    }
}
