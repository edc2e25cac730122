using System;
using Xunit;

namespace Phoenix.Tests
{
    public class SoundTests
    {
        [Fact]
        public void PsgToneWrittenByTheCartridgeComesOutAsASquareWaveOfItsPeriod()
        {
            var m = Machine.Load("psg");   // channel 0, period N = 64, volume 0
            m.Frames(2);
            var sound = m.Genesis._sound;
            int n = sound.getIntSamplesPerFrame();
            byte[] buf = sound.getBuffer();
            int rate = n * 60;   // NTSC cartridge

            int first = -1, last = -1, flips = 0;
            for (int i = 0; i < n; i++)
            {
                short l = (short)(buf[4 * i] | buf[4 * i + 1] << 8), r = (short)(buf[4 * i + 2] | buf[4 * i + 3] << 8);
                Assert.Equal(l, r);
                Assert.True(Math.Abs((int)l) > 2000, "sample " + i + " = " + l);
                if (i > 0 && (l < 0) != ((short)(buf[4 * i - 4] | buf[4 * i - 3] << 8) < 0))
                {
                    flips++;
                    if (first < 0) first = i;
                    last = i;
                }
            }
            // The level flips each half period: 16 * N ticks of the 3579545 Hz clock.
            double half = rate * 16.0 * 64 / 3579545;
            Assert.InRange((last - first) / (double)(flips - 1), half - 0.1, half + 0.1);

            // A muted frame plays nothing, so the buffer keeps the last frame; a played one changes it.
            var before = (byte[])buf.Clone();
            m.Genesis.update(false, true);
            Assert.Equal(before, sound.getBuffer());
            m.Frames(1);
            Assert.NotEqual(before, sound.getBuffer());
        }

        [Fact]
        public void PsgPeriodicNoisePulsesEverySixteenShiftsOfItsRate()
        {
            var m = Machine.Load("psg");   // B held: periodic noise at rate 0, channel 0 silent
            m.Frames(1);
            var pad = new byte[12];
            pad[1] = 1;
            m.Genesis._input.UpdateGamePads(pad, new byte[12]);
            m.Frames(3);
            var sound = m.Genesis._sound;
            int n = sound.getIntSamplesPerFrame();
            byte[] buf = sound.getBuffer();
            int first = -1, last = -1, pulses = 0;
            for (int i = 1; i < n; i++)
                if ((short)(buf[4 * i] | buf[4 * i + 1] << 8) > 0 && (short)(buf[4 * i - 4] | buf[4 * i - 3] << 8) == 0)
                {
                    pulses++;
                    if (first < 0) first = i;
                    last = i;
                }
            // The register shifts every 2 * 16 * 16 clocks and its one set bit comes round every 16 shifts.
            double period = n * 60 * 8192.0 / 3579545;
            Assert.InRange((last - first) / (double)(pulses - 1), period - 1, period + 1);
        }

        [Fact]
        public void ConfiguratorSoundOffGivesTheHandlerNoSamples()
        {
            var m = new Machine();
            m.Conf.sound = false;
            Assert.True(m.Genesis.loadGame(Machine.Cart("psg")));
            m.Frames(2);
            Assert.DoesNotContain(m.Genesis._sound.getBuffer(), b => b != 0);
        }
    }
}
