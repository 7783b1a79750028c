/*
 * Shared tuning constants for the DALVEVIK survivor's spear, slam, throw and fire dome abilities,
 * kept in one place so the skills read matching numbers.
 */
namespace ObbeZo.Survivors.DALVEVIK
{
    public static class DALVEVIKStaticValues
    {
        public const float spearDamageCoefficient = 2.8f;
        /// <summary>
        /// Twice the basic spear coefficient of 2.8.
        /// </summary>
        public const float spearSlamDamageCoefficient = 5.6f;
        public const float spearSlamRadius = 10f;
        public const float spearThrowDamage = 6.5f;
        public const float spearThrowSpeed = 62f;
        public const float spearThrowRange = 100f;
        public const float fireDomeRadius = 20f;
        /// <summary>
        /// Three times the 20-unit fireDomeRadius.
        /// </summary>
        public const float radiantDomeRadius = 60f;
        public const float fireDomeDuration = 7f;
        public const float fireDomeExpansionTime = 0.65f;
        public const float fireDomeEruptionDamage = 4.5f;
        public const float fireDomeBurnPerSecond = 1.8f;
    }
}
