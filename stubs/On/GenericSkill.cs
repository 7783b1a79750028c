// Stand-in for MMHOOK's On.RoR2 hooks (On.RoR2.GenericSkill): not the real MonoMod hook library.
using System.Collections.Generic;

namespace On.RoR2
{
    public static partial class GenericSkill
    {
        public delegate bool orig_ExecuteIfReady(global::RoR2.GenericSkill self);
        public delegate bool hook_ExecuteIfReady(orig_ExecuteIfReady orig, global::RoR2.GenericSkill self);

        private static readonly List<hook_ExecuteIfReady> hooks = new List<hook_ExecuteIfReady>();

        public static event hook_ExecuteIfReady ExecuteIfReady
        {
            add => hooks.Add(value);
            remove => hooks.Remove(value);
        }

        /// Calls the hooks around the game's method; the hook added last is the outermost.
        internal static bool Invoke(global::RoR2.GenericSkill self)
        {
            orig_ExecuteIfReady call = skill => skill.ExecuteIfReadyOriginal();
            foreach (var hook in hooks.ToArray())
            {
                var inner = call;
                call = skill => hook(inner, skill);
            }
            return call(self);
        }
    }
}
