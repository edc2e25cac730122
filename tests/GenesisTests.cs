using Xunit;

namespace Phoenix.Tests
{
    public class GenesisTests
    {
        [Fact]
        public void CartridgeRunsAndTakesVBlankEachFrame()
        {
            var m = Machine.Load("counter");
            m.Frames(10);
            Assert.InRange(m.Long(0xFF0000), 9, 10);
            Assert.True(m.Long(0xFF0004) > 1000);
        }
    }
}
