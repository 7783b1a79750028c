/*
 * Checks that plug-in start-up logs its loading line through the plug-in logger, ending with the
 * folder that holds the plug-in assembly.
 */
using DALVEVIK.Host;
using Xunit;

namespace DALVEVIK.Tests
{
    public class StartTests
    {
        [Fact]
        public void AwakeLogsThroughThePluginLoggerFromItsFolder()
        {
            Assert.Contains(GameHost.Shared.Log, line => line.StartsWith("Info: DALVEVIK 1.0.0 loading from")
                && line.EndsWith(System.IO.Path.GetDirectoryName(typeof(ObbeZo.DALVEVIKPlugin).Assembly.Location)));
        }
    }
}
