/*
 * Drives the FM part of SoundSystem only through its register ports, renders whole frames into its
 * interleaved 16-bit stereo buffer, and measures the samples. The tests cover pitch, release,
 * panning, timer A, the DAC and save/restore of the FM state. Each call to Frame renders new
 * frames, so every read looks at fresh output.
 */
using System;
using Phoenix.Machine.Sound;
using Xunit;

public class OPN2Tests
{
    static SoundSystem NewSound()
    {
        var s = new SoundSystem(SoundSystem.SAMPLE.TWO_BYTE, SoundSystem.ENDIAN.LITTLE, null);
        s.setup(48000, 262, true);
        return s;
    }

    static void W(SoundSystem s, int reg, int data, int part = 0)
    {
        // The address goes to the even port and the data to the odd one; part 1 uses ports 2 and
        // 3.
        s.writeToFM(part * 2, reg);
        s.writeToFM(part * 2 + 1, data);
    }

    // Channel 1, algorithm 7, every operator at full level and attack but only operator 1 keyed:
    // a pure sine. rr is the release rate.
    static void SinePatch(SoundSystem s, int block, int fnum, int pan = 0xC0, int rr = 15)
    {
        W(s, 0xB0, 0x07);
        W(s, 0xB4, pan);
        for (int op = 0; op < 16; op += 4)
        {
            W(s, 0x30 + op, 0x01);
            W(s, 0x50 + op, 0x1F);
            W(s, 0x80 + op, rr);
        }
        // The block/fnum high byte at 0xA4 is written before 0xA0, the order the chip expects.
        W(s, 0xA4, (block << 3) | (fnum >> 8));
        W(s, 0xA0, fnum & 0xFF);
        W(s, 0x28, 0x10);
    }

    // Renders frames and returns the left (ch 0) or right (ch 1) samples of the last.
    static short[] Frame(SoundSystem s, int ch = 0, int frames = 1)
    {
        for (int f = 0; f < frames; f++)
            s.update(s.getIntSamplesPerFrame(), false);
        byte[] b = s.getBuffer();
        var r = new short[s.getIntSamplesPerFrame()];
        for (int i = 0; i < r.Length; i++)
            r[i] = (short)(b[i * 4 + ch * 2] | (b[i * 4 + ch * 2 + 1] << 8));
        return r;
    }

    static int Peak(short[] x)
    {
        int m = 0;
        // The cast to int comes before Math.Abs, because Math.Abs on short.MinValue throws.
        foreach (short v in x) m = Math.Max(m, Math.Abs((int)v));
        return m;
    }

    [Theory]
    [InlineData(4, 1082)]
    [InlineData(5, 1082)]
    [InlineData(3, 700)]
    public void SinePitchFollowsFnumAndBlock(int block, int fnum)
    {
        var s = NewSound();
        SinePatch(s, block, fnum);
        // The first frame is discarded so that the attack has finished before measuring.
        Frame(s);
        short[] x = Frame(s);
        int first = -1, last = -1, n = 0;
        for (int i = 1; i < x.Length; i++)
            if (x[i - 1] < 0 && x[i] >= 0) { if (first < 0) first = i; else n++; last = i; }
        // For block 4 and fnum 1082: 1082 * 8 * 53267.0 / 1048576 is about 439.7 Hz, and block 5
        // doubles it.
        double expected = fnum * Math.Pow(2, block - 1) * (7670453 / 144.0) / (1 << 20);
        double measured = 48000.0 * n / (last - first);
        Assert.InRange(measured, expected * 0.99, expected * 1.01);
        Assert.InRange(Peak(x), 3000, 8191);
    }

    [Fact]
    public void FastReleaseSilencesSlowReleaseDoesNot()
    {
        var fast = NewSound();
        var slow = NewSound();
        SinePatch(fast, 4, 1082, 0xC0, 0x0F);
        SinePatch(slow, 4, 1082, 0xC0, 0x01);
        Frame(fast); Frame(slow);
        // Key-off writes channel 0 with all operator bits clear; rr 15 reaches silence within two
        // frames, rr 1 does not.
        W(fast, 0x28, 0x00);
        W(slow, 0x28, 0x00);
        Assert.Equal(0, Peak(Frame(fast, 0, 2)));
        Assert.True(Peak(Frame(slow, 0, 2)) > 2000);
    }

    [Fact]
    public void PanLeftLeavesRightSilent()
    {
        var s = NewSound();
        SinePatch(s, 4, 1082, 0x80);
        Assert.True(Peak(Frame(s, 0)) > 3000);
        // 0xB4 = 0x80 sets only the left bit, so a later frame on the right must be all zero.
        Assert.Equal(0, Peak(Frame(s, 1)));
    }

    [Fact]
    public void TimerAFlagsAfterProgrammedTimeAndResets()
    {
        var s = NewSound();
        int ta = 1024 - 266; // 266 FM samples: 266 * 144 / 7670453 s
        // ta = 758 is split into its top 8 bits at 0x24 and its low 2 bits at 0x25. 0x27 = 0x05
        // loads and enables timer A.
        W(s, 0x24, ta >> 2);
        W(s, 0x25, ta & 3);
        W(s, 0x27, 0x05);
        int lines = 0;
        while ((s.readFM(0) & 1) == 0 && lines < 1000)
            s.synchronizeTimer(lines++ % 262);
        // SoundSystem's line table front-loads the frame's 4-sample lines, so early lines run
        // up to 14 samples (about 5 lines) ahead of an even split.
        double expected = 266 * 144.0 / 7670453 * 60 * 262;
        Assert.InRange(lines, expected - 6, expected + 2);
        Assert.Equal(0, s.readFM(0) & 2);
        // Bit 4 resets the A flag while keeping the load and enable bits.
        W(s, 0x27, 0x15);
        Assert.Equal(0, s.readFM(0) & 1);
    }

    [Fact]
    public void DacWritesComeOutAsSamples()
    {
        var s = NewSound();
        // 0x2B bit 7 routes the DAC into channel 6, whose pan is set in part 1 at 0xB6.
        W(s, 0x2B, 0x80);
        W(s, 0xB6, 0xC0, 1);
        W(s, 0x2A, 0xFF);
        short[] hi = Frame(s);
        W(s, 0x2A, 0x00);
        short[] lo = Frame(s);
        Assert.All(hi, v => Assert.InRange(v, 3000, 8191));
        Assert.All(lo, v => Assert.InRange(v, -8192, -3000));
        W(s, 0x2B, 0x00);
        Assert.Equal(0, Peak(Frame(s)));
    }

    [Fact]
    public void SavedStateRestoresSameOutput()
    {
        var a = NewSound();
        SinePatch(a, 4, 1082);
        W(a, 0xB0, 0x3C); // feedback 7, algorithm 4
        W(a, 0xB4, 0xF7); // AMS 3, PMS 7
        W(a, 0x22, 0x0F); // LFO on
        W(a, 0x68, 0x85); // operator 2: AM, decaying
        W(a, 0x28, 0xF0);
        Frame(a);
        // Only the FM state is copied into a fresh SoundSystem. The last check makes sure the
        // equal frames are not both silent.
        var state = new sbyte[a.FM.StateSize];
        a.FM.RetrieveState(state, 0, state.Length);
        var b = NewSound();
        b.FM.RestoreState(state, 0);
        Assert.Equal(Frame(a), Frame(b));
        Assert.True(Peak(Frame(a)) > 0);
    }
}
