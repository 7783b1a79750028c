// Stand-in for R2API's RecalculateStatsAPI (stat hooks run by CharacterBody.RecalculateStats): not the real R2API.
using RoR2;

namespace R2API
{
    public static partial class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        public partial class StatHookEventArgs
        {
            public float baseHealthAdd, healthMultAdd, healthTotalMult = 1f;
            public float baseShieldAdd, shieldMultAdd, shieldTotalMult = 1f;
            public float baseRegenAdd, regenMultAdd, regenTotalMult = 1f;
            public float baseMoveSpeedAdd, moveSpeedMultAdd, moveSpeedTotalMult = 1f;
            public float baseDamageAdd, damageMultAdd, damageTotalMult = 1f;
            public float baseAttackSpeedAdd, attackSpeedMultAdd, attackSpeedTotalMult = 1f;
            public float critAdd, critTotalMult = 1f;
            public float armorAdd, armorTotalMult = 1f;
            public float baseJumpPowerAdd, jumpPowerMultAdd, jumpPowerTotalMult = 1f;
        }

        /// Called by CharacterBody.RecalculateStats: every handler adds to one fresh set of arguments.
        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }
}

namespace R2API.Utils
{
    /// Present so that `using R2API.Utils;` in src resolves; nothing in it is used.
    public enum CompatibilityLevel { }
}
