using DALVEVIK.Host;
using Xunit;

namespace DALVEVIK.Tests
{
    public class StartTests
    {
        [Fact]
        public void AwakeLogsThroughThePluginLoggerFromItsFolder()
        {
            GameHost host = GameHost.Shared;
            Assert.NotNull(host.Plugin);
            Assert.Contains(host.Log, line => line.StartsWith("Info: DALVEVIK 1.0.0 loading from")
                && line.EndsWith(System.IO.Path.GetDirectoryName(typeof(ObbeZo.DALVEVIKPlugin).Assembly.Location)));
        }
    }
}
