/*
 * Runs a command-line session of the plug-in: it prints the character select lines, starts a run
 * with the default spear loadout and prints its status, then plays each argument in order through
 * the shared host and prints the status after it. Each input is split at ':' into a command and a
 * value, and any command not matched below is held as a button for the value in seconds.
 */
using System;
using System.Globalization;
using DifficultyIndex = RoR2.DifficultyIndex;
using UnityEngine;

namespace DALVEVIK.Host
{
    /// <summary>
    /// dotnet run --project examples/Host -- [inputs]. Inputs, played in order, each followed by a status line:
    /// loadout:spear|longsword|hammer, skin:name, primary|secondary|utility|special[:seconds held], jump, key:V or key:LeftShift+B,
    /// wait:seconds, win:Easy|Normal|Hard, obliterate:Easy|Normal|Hard.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            GameHost host = GameHost.Shared;
            foreach (string line in host.CharacterSelect()) Console.WriteLine(line);
            host.StartRun();
            Console.WriteLine(host.Status());
            foreach (string input in args)
            {
                string[] parts = input.Split(':');
                string value = parts.Length > 1 ? parts[1] : null;
                // A missing or unparsable value gives 0 seconds, which a held button raises to one
                // tick; "primary:0.5" holds half a second.
                float seconds = value != null && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float s) ? s : 0f;
                switch (parts[0])
                {
                    case "loadout": host.Choose(value); host.Step(GameHost.Tick); break;
                    case "skin": Console.WriteLine(host.ChooseSkin(value)); host.Step(GameHost.Tick); break;
                    case "wait": host.Step(seconds); break;
                    // "key:LeftShift+B" becomes two key codes, matched ignoring case and pressed
                    // in the same tick.
                    case "key": host.PressKey(Array.ConvertAll(value.Split('+'), name => (KeyCode)Enum.Parse(typeof(KeyCode), name.Trim(), true))); break;
                    case "win":
                    case "obliterate":
                        // With no value given, the difficulty is Normal.
                        host.EndRun(parts[0] == "obliterate", (DifficultyIndex)Enum.Parse(typeof(DifficultyIndex), value ?? "Normal", true));
                        Console.WriteLine($"mastery skin unlocked: {host.User.userProfile.HasUnlockable(ObbeZo.Survivors.DALVEVIK.DALVEVIKUnlockables.masterySkinUnlockableDef)}");
                        break;
                    default: host.Hold(parts[0], seconds); break;
                }
                Console.WriteLine($"> {input}: {host.Status()}");
            }
            return 0;
        }
    }
}
