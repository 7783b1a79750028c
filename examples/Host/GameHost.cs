using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using ObbeZo;
using UnityEngine;

namespace DALVEVIK.Host
{
    /// <summary>The mod loader's and the game's part: starts the plug-in and records what it logs.</summary>
    public sealed class GameHost
    {
        public readonly List<string> Log = new List<string>();
        public DALVEVIKPlugin Plugin { get; private set; }

        /// <summary>Creates the plug-in on a manager object the way the mod loader does, so its Awake runs.</summary>
        public void StartPlugin()
        {
            BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "DALVEVIK.Host", "config");
            ManualLogSource.LogEvent += (level, source, text) => Log.Add($"{level}: {text}");
            Plugin = new GameObject("BepInEx_Manager").AddComponent<DALVEVIKPlugin>();
        }
    }
}
