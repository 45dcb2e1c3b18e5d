using Xunit;

namespace econnect.sync.tests
{
    public class SmokeTests
    {
        [Fact]
        public void Builds()
        {
            Assert.NotNull(typeof(SyncManager));
        }
    }
}
