/*
 * Registers the mastery achievement for the DALVEVIK survivor, tying it to that survivor's body
 * name and a difficulty coefficient that the shared mastery base class checks.
 */
using RoR2;
using ObbeZo.Modules.Achievements;
using ObbeZo.Modules.Characters;

namespace ObbeZo.Survivors.DALVEVIK.Achievements
{
    [RegisterAchievement("ZENMEVIK_DALVEVIK_masteryAchievement", "ZENMEVIK_DALVEVIK_masteryUnlockable", null, 10, null)]
    public class DALVEVIKMasteryAchievement : BaseMasteryAchievement
    {
        public const string identifier = "ZENMEVIK_DALVEVIK_masteryAchievement";
        public const string unlockableIdentifier = "ZENMEVIK_DALVEVIK_masteryUnlockable";
        public override string RequiredCharacterBody => CharacterBase<DALVEVIKSurvivor>.instance.bodyName;
        /// <summary>
        /// A coefficient of 3 matches the game's highest standard difficulty scaling.
        /// </summary>
        public override float RequiredDifficultyCoefficient => 3;
    }
}
