using RoR2;

namespace ObbeZo.Modules.Achievements
{
    /// <summary>
    /// Granted when a run played as RequiredCharacterBody ends in a win or in obliteration on a
    /// difficulty whose scaling value is at least RequiredDifficultyCoefficient.
    /// </summary>
    public abstract class BaseMasteryAchievement : RoR2.Achievements.BaseAchievement
    {
        public abstract string RequiredCharacterBody { get; }
        public abstract float RequiredDifficultyCoefficient { get; }

        public override BodyIndex LookUpRequiredBodyIndex() => BodyCatalog.FindBodyIndex(RequiredCharacterBody);

        public override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            Run.onClientGameOverGlobal += OnClientGameOver;
        }

        public override void OnBodyRequirementBroken()
        {
            Run.onClientGameOverGlobal -= OnClientGameOver;
            base.OnBodyRequirementBroken();
        }

        private void OnClientGameOver(Run run, RunReport report)
        {
            GameEndingDef ending = report.gameEnding;
            if (!ending || !ending.isWin && ending != RoR2Content.GameEndings.ObliterationEnding) return;
            DifficultyDef difficulty = DifficultyCatalog.GetDifficultyDef(run.selectedDifficulty);
            if (difficulty != null && difficulty.scalingValue >= RequiredDifficultyCoefficient) Grant();
        }
    }
}
