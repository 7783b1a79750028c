using DALVEVIK.Host;
using ObbeZo.Survivors.DALVEVIK;
using RoR2;
using Xunit;

namespace DALVEVIK.Tests
{
    /// <summary>The mastery skin: a run as DALVEVIK ending in a win or obliteration on Hard (Monsoon, coefficient 3).</summary>
    public class MasteryTests
    {
        [Theory]
        [InlineData(false, DifficultyIndex.Hard, true)]    // a win
        [InlineData(true, DifficultyIndex.Hard, true)]     // obliteration
        [InlineData(false, DifficultyIndex.Normal, false)] // coefficient 2 is too easy
        public void RunEndUnlocksTheMasterySkinOnlyOnHard(bool obliterated, DifficultyIndex difficulty, bool unlocked)
        {
            GameHost host = GameHost.Shared;
            host.StartRun("spear", difficulty);
            Assert.False(host.User.userProfile.HasUnlockable(DALVEVIKUnlockables.masterySkinUnlockableDef));
            host.EndRun(obliterated, difficulty);
            Assert.Equal(unlocked, host.User.userProfile.HasUnlockable(DALVEVIKUnlockables.masterySkinUnlockableDef));
        }
    }
}
