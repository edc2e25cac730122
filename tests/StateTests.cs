/*
 * Reset (issue 7) and save states with their info line (issue 6).
 */
using System;
using Xunit;

namespace Phoenix.Tests
{
    public class StateTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ResetStartsTheLoadedGameAgain(bool hard)
        {
            var m = Machine.Load("counter");
            m.Frames(30);
            Assert.InRange(m.Long(0xFF0000), 29, 30);
            if (hard) m.Genesis.doHardReset(); else m.Genesis.doSoftReset();
            m.Frames(5);
            Assert.InRange(m.Long(0xFF0000), 4, 5);
            Assert.True(m.Long(0xFF0004) > 100);
        }

        // The count lives in D7 and is copied to 0xFF0000 each VBlank, so it comes back only with the
        // CPU; 0xFF0004 shows RAM coming back. Time played is frames / 60 (NTSC) or / 50 (PAL).
        [Theory]
        [InlineData("U", "00:00:02")]
        [InlineData("E", "00:00:03")]
        public void StateSavedInSlotShowsItsInfoAndLoadsBack(string region, string played)
        {
            var m = Img.Run(Img.Patch(Machine.Cart("counter"), 0x1F0, region));
            var g = m.Genesis;
            m.Frames(150);
            string path = g._rom.getSaveStatePath(3);
            Assert.True(g.saveState(path));
            int count = m.Long(0xFF0000), loops = m.Long(0xFF0004);

            string info = g._rom.loadStateInfo(path);
            Assert.Matches("^Created: " + DateTime.Now.ToString("yyyy\\.MM\\.dd") +
                @"  \d\d:\d\d:\d\d  \|  Total time played: " + played + "$", info);
            g._rom.checkState();
            Assert.True(m.Rom().hasSaveState[3]);
            Assert.Equal(info, m.Rom().SaveStateInfo[3]);

            m.Frames(60);
            int loopsLater = m.Long(0xFF0004);
            g.requestStateLoad(path);
            Assert.Equal(count + 60, m.Long(0xFF0000));
            m.Frames(1);
            Assert.Equal(count + 1, m.Long(0xFF0000));
            Assert.InRange(m.Long(0xFF0004), loops + 1, loopsLater - 1);
            m.Frames(5);
            Assert.Equal(count + 6, m.Long(0xFF0000));
            // The time played goes on from the loaded state's, not from the frames run before.
            Assert.True(g.saveState(path));
            Assert.EndsWith(played, g._rom.loadStateInfo(path));
        }
    }
}
