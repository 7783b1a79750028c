using DALVEVIK.Host;
using ObbeZo.Survivors.DALVEVIK;
using RoR2;
using Xunit;

namespace DALVEVIK.Tests
{
    /// <summary>The mastery skin: a run as DALVEVIK ending in a win or obliteration on Hard (Monsoon, coefficient 3), and not as another body.</summary>
    public class MasteryTests
    {
        [Theory]
        [InlineData(false, DifficultyIndex.Hard, false, true)]    // a win
        [InlineData(true, DifficultyIndex.Hard, false, true)]     // obliteration
        [InlineData(false, DifficultyIndex.Normal, false, false)] // coefficient 2 is too easy
        [InlineData(false, DifficultyIndex.Hard, true, false)]    // the player is another body
        public void RunEndUnlocksTheMasterySkinOnlyOnHard(bool obliterated, DifficultyIndex difficulty, bool otherBody, bool unlocked)
        {
            GameHost host = GameHost.Shared;
            host.StartRun("spear", difficulty);
            if (otherBody) host.User.cachedBody = host.Targets[0];
            Assert.False(host.User.userProfile.HasUnlockable(DALVEVIKUnlockables.masterySkinUnlockableDef));
            host.EndRun(obliterated, difficulty);
            Assert.Equal(unlocked, host.User.userProfile.HasUnlockable(DALVEVIKUnlockables.masterySkinUnlockableDef));
        }
    }
}
