/*
 * Runs a test program for 30 frames, then checks bytes it left in memory and counts sign changes
 * in one frame of sound. It then checks that loading a saved state rolls the value at 0xFF0012
 * back.
 */
using System;
using System.IO;
using Xunit;

namespace Phoenix.Tests
{
    public class Z80Tests
    {
        /// <summary>
        /// Counts sign changes between the 16-bit values at the start of each 4-byte sample, where
        /// zero counts as not positive.
        /// </summary>
        private static int Transitions(byte[] buffer, int samples)
        {
            int count = 0;
            for (int s = 1; s < samples; s++)
                if ((BitConverter.ToInt16(buffer, s * 4) > 0) != (BitConverter.ToInt16(buffer, s * 4 - 4) > 0))
                    count++;
            return count;
        }

        [Fact]
        public void Z80ProgramLoadedBy68000RunsReadsBankWritesPsgAndTakesVBlank()
        {
            var m = Machine.Load("z80");
            m.Frames(30);
            Assert.Equal(0x5A, m.Genesis.getByteAt(0xFF0010));
            Assert.Equal((int)'S', m.Genesis.getByteAt(0xFF0011));
            Assert.InRange(m.Genesis.getByteAt(0xFF0012), 27, 30);
            // 440 Hz at 48000 samples a second: about 14.7 half periods in a 800-sample frame
            Assert.InRange(Transitions(m.Genesis._sound.getBuffer(), m.Genesis._sound.getIntSamplesPerFrame()), 13, 16);

            string path = Path.Combine(m.WorkDir, "z80.jst");
            Assert.True(m.Genesis.saveState(path));
            int saved = m.Genesis.getByteAt(0xFF0012);
            m.Frames(20);
            m.Genesis.requestStateLoad(path);
            m.Frames(11);
            // Without the rewind the value would be near saved + 31, since 31 frames ran after
            // saving.
            Assert.InRange(m.Genesis.getByteAt(0xFF0012), saved + 8, saved + 11);
        }
    }
}
