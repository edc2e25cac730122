/*
 * Emulates the FM sound chip: six channels of four operators each, wired by one of eight
 * algorithms, with operator 1 feedback, an LFO for amplitude and pitch modulation, two timers, the
 * channel 3 special and CSM modes, and the 8-bit DAC that replaces channel 6. The chip is run at its
 * own sample rate (clock / 144) and linearly resampled to the output rate, so pitch, envelope and
 * LFO timing follow the chip clock. Operators work in the log domain: a log-sine table gives the
 * attenuation of the phase, the envelope and total level are added to it, and an exponent table
 * turns the sum back into a linear 14-bit value. Init derives the fixed-point rate ratio, Write
 * decodes the register ports, advance_Timers runs the timers per scanline, update adds the FM mix
 * and updateDAC adds the DAC samples. All state lives in one private object, so the save-state
 * methods pack its registers and running counters into big-endian ints.
 */
using System;
using Phoenix.Machine.Utils;
using Unity.IL2CPP.CompilerServices;

namespace Phoenix.Machine.Sound
{
    [Il2CppSetOption(Option.ArrayBoundsChecks, false)]
    [Il2CppSetOption(Option.NullChecks, false)]
    public class OPN2 : IGenesisSaveStateRetriever
    {
        /// <summary>
        /// Holds all chip state; created only in the constructor, so init and reset clear it in
        /// place.
        /// </summary>
        private FM fm;
        /// <summary>
        /// Chip samples per output sample in 16.16 fixed point, e.g. 7670453 / 144 / 48000 = 1.1097,
        /// stored as 72727. Set by init and not part of the save state.
        /// </summary>
        private int step;
        /// <summary>
        /// DAC level for each output sample of the current frame, filled as 0x2A writes arrive at
        /// the scanline position counted by advance_Timers; emptied by updateDAC.
        /// </summary>
        private int[] dacBuf = new int[0];

        /// <summary>
        /// Fixed-point one of the resampler and timer accumulators (16 fractional bits).
        /// </summary>
        private static readonly int FIXED_ONE = (1 << 16);
        /// <summary>
        /// Largest envelope attenuation (10 bits, 0.09375 dB a unit): the operator is silent.
        /// </summary>
        private static readonly int ENV_MAX = 0x3FF;
        /// <summary>
        /// Clamp bound of a channel's summed operator output, the chip's 14-bit accumulator.
        /// </summary>
        private static readonly int CH_MAX = 8191;

        private const int ATTACK = 0, DECAY = 1, SUSTAIN = 2, RELEASE = 3;

        /// <summary>
        /// Quarter sine wave as attenuation: -log2(sin) in 1/256 octave units, 256 entries.
        /// </summary>
        private static readonly int[] LogSin = new int[256];
        /// <summary>
        /// 2^(-i/256) scaled to the 13-bit operator magnitude; the integer part of an attenuation
        /// becomes a right shift.
        /// </summary>
        private static readonly int[] Exp = new int[256];
        /// <summary>
        /// Envelope increments, 8 per rate (64 rates), indexed by three bits of the global counter.
        /// </summary>
        private static readonly int[] EgInc = new int[64 * 8];
        /// <summary>
        /// Detune offsets in phase-increment units for DT 1 to 3 (32 key codes each); DT bit 2
        /// negates them, DT 0 adds nothing.
        /// </summary>
        private static readonly byte[] Detune = {
            0, 0, 0, 0, 1, 1, 1, 1, 1, 1, 1, 1, 2, 2, 2, 2, 2, 3, 3, 3, 4, 4, 4, 5, 5, 6, 6, 7, 8, 8, 8, 8,
            1, 1, 1, 1, 2, 2, 2, 2, 2, 3, 3, 3, 4, 4, 4, 5, 5, 6, 6, 7, 8, 8, 9, 10, 11, 12, 13, 14, 16, 16, 16, 16,
            2, 2, 2, 2, 2, 3, 3, 3, 4, 4, 4, 5, 5, 6, 6, 7, 8, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 20, 22, 22, 22, 22 };
        /// <summary>
        /// Chip samples per LFO step (128 steps a cycle) for the eight 0x22 rates, about 3.98 to
        /// 72.2 Hz.
        /// </summary>
        private static readonly int[] LfoPeriod = { 108, 77, 71, 67, 62, 44, 8, 5 };
        /// <summary>
        /// Right shift of the LFO amplitude (0..126 envelope units) for AMS 0 to 3: none, 1.4, 5.9
        /// and 11.8 dB.
        /// </summary>
        private static readonly int[] AmShift = { 8, 3, 1, 0 };
        /// <summary>
        /// Peak pitch deviation for PMS 0 to 7 (0 to 80 cents) as a 16-bit fraction of the frequency
        /// number per step of the 7-step LFO triangle.
        /// </summary>
        private static readonly int[] PmDepth = new int[8];
        /// <summary>
        /// Register offsets of operators 1 to 4: +0, +8, +4 and +C.
        /// </summary>
        private static readonly int[] SlotOffset = { 0, 8, 4, 12 };

        static OPN2()
        {
            for (int i = 0; i < 256; i++)
            {
                LogSin[i] = (int)Math.Round(-Math.Log(Math.Sin((i + 0.5) * Math.PI / 512.0), 2.0) * 256.0);
                Exp[i] = (int)Math.Round(Math.Pow(2.0, -i / 256.0) * 8191.0);
            }
            // Rates below 48 step by 0 or 1 with the pattern picked by the rate's low two bits; from
            // 48 up every step adds 1, 2, 4 or 8, doubled where the high mask has a bit; 60 and up
            // add 8 always. Rates 0 and 1 never move.
            int[] lowMask = { 0xAA, 0xBA, 0xEE, 0xFE };
            int[] highMask = { 0x00, 0x88, 0xAA, 0xEE };
            for (int r = 2; r < 64; r++)
            {
                for (int i = 0; i < 8; i++)
                {
                    if (r < 48)
                        EgInc[r * 8 + i] = (lowMask[r & 3] >> i) & 1;
                    else if (r < 60)
                        EgInc[r * 8 + i] = (1 << ((r >> 2) - 12)) << ((highMask[r & 3] >> i) & 1);
                    else
                        EgInc[r * 8 + i] = 8;
                }
            }
            double[] cents = { 0, 3.4, 6.7, 10, 14, 20, 40, 80 };
            for (int i = 0; i < 8; i++)
                PmDepth[i] = (int)Math.Round((Math.Pow(2.0, cents[i] / 1200.0) - 1.0) * 65536.0 / 7.0);
        }

        /// <summary>
        /// Registers are kept as two parts of 256 bytes; per-operator arrays use index channel * 4 +
        /// operator (operators 1 to 4), per-channel arrays channel 0 to 5.
        /// </summary>
        private class FM
        {
            internal int[] Regs = new int[512];
            /// <summary>
            /// Last address port write: register number, and 0 or 256 for part I or II.
            /// </summary>
            internal int Address;
            internal int Part;
            /// <summary>
            /// High frequency bytes written to 0xA4-0xA6 and 0xAC-0xAE, waiting for the low byte.
            /// </summary>
            internal int FreqLatch;
            internal int Freq3Latch;

            /// <summary>
            /// 20-bit phase counters; the top 10 bits index the sine.
            /// </summary>
            internal int[] Phase = new int[24];
            /// <summary>
            /// Phase increment without pitch modulation, and the key code (block and top frequency
            /// bits) used by detune and key scaling; both rebuilt from the registers.
            /// </summary>
            internal int[] Inc = new int[24];
            internal int[] KeyCode = new int[24];
            /// <summary>
            /// 11-bit frequency number and block of each operator, needed again when the LFO bends
            /// the pitch.
            /// </summary>
            internal int[] Fnum = new int[24];
            internal int[] Block = new int[24];
            /// <summary>
            /// Envelope attenuation, its phase (ATTACK..RELEASE) and the key state from 0x28.
            /// </summary>
            internal int[] Level = new int[24];
            internal int[] EgState = new int[24];
            internal int[] Key = new int[24];
            /// <summary>
            /// Operator 1's two latest outputs, averaged for its feedback.
            /// </summary>
            internal int[] Fb1 = new int[6];
            internal int[] Fb2 = new int[6];

            /// <summary>
            /// Global envelope counter, advanced every third chip sample by EgDiv.
            /// </summary>
            internal int EgCounter;
            internal int EgDiv;
            internal int LfoStep;
            internal int LfoCount;

            /// <summary>
            /// Chip samples left until each timer overflows, and the fraction of a chip sample
            /// carried between advance_Timers calls.
            /// </summary>
            internal int TimerA;
            internal int TimerB;
            internal int TimerFrac;
            internal int Status;
            /// <summary>
            /// Set when a CSM overflow keyed channel 3 on; the next chip sample keys off again the
            /// operators that 0x28 does not hold on.
            /// </summary>
            internal int CsmPending;

            /// <summary>
            /// Resampler position past the newest chip sample, and the two newest chip samples.
            /// </summary>
            internal int Frac;
            internal int PrevL, PrevR, OutL, OutR;

            internal int DacValue;
            /// <summary>
            /// Output samples of the frame counted by advance_Timers, and how far dacBuf is filled.
            /// </summary>
            internal int DacPos;
            internal int DacFill;
        }

        public OPN2()
        {
            fm = new FM();
        }

        public void init(int clock, int sampleRate)
        {
            step = (int)(((long)clock << 16) / (144L * sampleRate));
            // A PAL frame (rate / 50) is the longest; the margin covers uneven line splits.
            dacBuf = new int[sampleRate / 50 + 64];
            reset();
        }

        public void reset()
        {
            Array.Clear(fm.Regs, 0, 512);
            Array.Clear(fm.Phase, 0, 24);
            Array.Clear(fm.Key, 0, 24);
            Array.Clear(fm.Fb1, 0, 6);
            Array.Clear(fm.Fb2, 0, 6);
            for (int o = 0; o < 24; o++)
            {
                fm.Level[o] = ENV_MAX;
                fm.EgState[o] = RELEASE;
            }
            // Both outputs on for every channel.
            for (int c = 0; c < 3; c++)
            {
                fm.Regs[0xB4 + c] = 0xC0;
                fm.Regs[0x1B4 + c] = 0xC0;
            }
            fm.Address = fm.Part = fm.FreqLatch = fm.Freq3Latch = 0;
            fm.EgCounter = fm.EgDiv = fm.LfoStep = fm.LfoCount = 0;
            fm.TimerA = fm.TimerB = fm.TimerFrac = fm.Status = fm.CsmPending = 0;
            fm.Frac = fm.PrevL = fm.PrevR = fm.OutL = fm.OutR = 0;
            fm.DacValue = 0x80;
            fm.DacPos = fm.DacFill = 0;
            for (int ch = 0; ch < 6; ch++)
                refreshChannel(ch);
        }

        public void write(int address, int data)
        {
            data &= 0xFF;
            switch (address & 3)
            {
                case 0:
                case 2:
                    // Address ports: 0 selects part I, 2 part II.
                    fm.Address = data;
                    fm.Part = (address & 2) << 7;
                    return;
            }
            int reg = fm.Address;
            if (reg < 0x30)
            {
                // The mode registers exist in part I only.
                if (fm.Part == 0)
                    writeMode(reg, data);
                return;
            }
            int idx = fm.Part + reg;
            int c = reg & 3;
            // Slot 3 of each block of four is unused (0xA8-0xAA and 0xAC-0xAE are slots 0-2 too).
            if (c == 3)
                return;
            int ch = c + (fm.Part == 0 ? 0 : 3);
            if (reg >= 0xA0 && reg < 0xB0)
            {
                switch (reg & 0xFC)
                {
                    case 0xA4:
                        fm.FreqLatch = data;
                        return;
                    case 0xAC:
                        if (fm.Part == 0)
                            fm.Freq3Latch = data;
                        return;
                    case 0xA0:
                        fm.Regs[idx] = data;
                        fm.Regs[idx + 4] = fm.FreqLatch;
                        refreshChannel(ch);
                        return;
                    default:
                        // 0xA8-0xAA: channel 3 operator frequencies, part I only.
                        if (fm.Part != 0)
                            return;
                        fm.Regs[idx] = data;
                        fm.Regs[idx + 4] = fm.Freq3Latch;
                        refreshChannel(2);
                        return;
                }
            }
            fm.Regs[idx] = data;
            if (reg < 0x40)
                refreshChannel(ch);
        }

        /// <summary>
        /// Registers 0x20-0x2F: LFO, timers, key on/off and the DAC.
        /// </summary>
        private void writeMode(int reg, int data)
        {
            int old = fm.Regs[reg];
            if (reg == 0x28)
            {
                int ch = data & 3;
                if (ch == 3)
                    return;
                if ((data & 4) != 0)
                    ch += 3;
                for (int s = 0; s < 4; s++)
                {
                    int o = ch * 4 + s;
                    int on = (data >> (4 + s)) & 1;
                    if (on != 0 && fm.Key[o] == 0)
                        keyOn(o);
                    else if (on == 0 && fm.Key[o] != 0)
                        fm.EgState[o] = RELEASE;
                    fm.Key[o] = on;
                }
                return;
            }
            if (reg == 0x2A)
            {
                // Hold the old level up to this scanline's position in the frame.
                int end = Math.Min(fm.DacPos, dacBuf.Length);
                for (; fm.DacFill < end; fm.DacFill++)
                    dacBuf[fm.DacFill] = fm.DacValue;
                fm.DacValue = data;
            }
            fm.Regs[reg] = data;
            if (reg == 0x27)
            {
                // A load bit going from 0 to 1 starts its timer from the programmed value; bits 4
                // and 5 clear the overflow flags.
                if ((data & 1) != 0 && (old & 1) == 0)
                    fm.TimerA = timerAPeriod();
                if ((data & 2) != 0 && (old & 2) == 0)
                    fm.TimerB = timerBPeriod();
                if ((data & 0x10) != 0)
                    fm.Status &= ~1;
                if ((data & 0x20) != 0)
                    fm.Status &= ~2;
                if (((data ^ old) & 0xC0) != 0)
                    refreshChannel(2);
            }
        }

        private int timerAPeriod()
        {
            return 1024 - ((fm.Regs[0x24] << 2) | (fm.Regs[0x25] & 3));
        }

        private int timerBPeriod()
        {
            return (256 - fm.Regs[0x26]) << 4;
        }

        /// <summary>
        /// A key-on restarts an operator only from release: the phase returns to 0 and the attack
        /// begins, finished at once for attack rates of 62 and above.
        /// </summary>
        private void keyOn(int o)
        {
            if (fm.EgState[o] != RELEASE)
                return;
            fm.Phase[o] = 0;
            fm.EgState[o] = ATTACK;
            if (egRate(o, fm.Regs[opReg(o, 0x50)] & 0x1F) >= 62)
                fm.Level[o] = 0;
            if (fm.Level[o] == 0)
                fm.EgState[o] = DECAY;
        }

        public int read()
        {
            // The busy flag (bit 7) is never set: writes take effect at once.
            return fm.Status;
        }

        public void advance_Timers(int samples)
        {
            fm.DacPos += samples;
            fm.TimerFrac += samples * step;
            int ticks = fm.TimerFrac >> 16;
            fm.TimerFrac &= FIXED_ONE - 1;
            int mode = fm.Regs[0x27];
            if ((mode & 1) != 0)
            {
                fm.TimerA -= ticks;
                while (fm.TimerA <= 0)
                {
                    fm.TimerA += timerAPeriod();
                    if ((mode & 4) != 0)
                        fm.Status |= 1;
                    // CSM: each overflow keys all of channel 3's operators on.
                    if ((mode & 0xC0) == 0x80)
                    {
                        for (int o = 8; o < 12; o++)
                            keyOn(o);
                        fm.CsmPending = 1;
                    }
                }
            }
            if ((mode & 2) != 0)
            {
                fm.TimerB -= ticks;
                while (fm.TimerB <= 0)
                {
                    fm.TimerB += timerBPeriod();
                    if ((mode & 8) != 0)
                        fm.Status |= 2;
                }
            }
        }

        public void update(int[] left, int[] right, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                fm.Frac += step;
                while (fm.Frac >= FIXED_ONE)
                {
                    fm.Frac -= FIXED_ONE;
                    fm.PrevL = fm.OutL;
                    fm.PrevR = fm.OutR;
                    clock();
                }
                // Interpolate between the two newest chip samples, with 8 bits of the fraction so
                // the product stays inside an int.
                int f = fm.Frac >> 8;
                left[i] += fm.PrevL + (((fm.OutL - fm.PrevL) * f) >> 8);
                right[i] += fm.PrevR + (((fm.OutR - fm.PrevR) * f) >> 8);
            }
        }

        public void updateDAC(int[] left, int[] right, int samples)
        {
            int end = Math.Min(samples, dacBuf.Length);
            for (; fm.DacFill < end; fm.DacFill++)
                dacBuf[fm.DacFill] = fm.DacValue;
            if ((fm.Regs[0x2B] & 0x80) != 0)
            {
                int pan = fm.Regs[0x1B6];
                for (int i = 0; i < end; i++)
                {
                    // Unsigned 8-bit centred at 0x80, scaled like an FM channel (14 bits, halved).
                    int v = (dacBuf[i] - 0x80) << 5;
                    if ((pan & 0x80) != 0)
                        left[i] += v;
                    if ((pan & 0x40) != 0)
                        right[i] += v;
                }
            }
            fm.DacPos = fm.DacFill = 0;
        }

        /// <summary>
        /// Register index of one of operator o's registers: the base (0x30..0x90) plus the part,
        /// channel and slot offsets.
        /// </summary>
        private static int opReg(int o, int baseReg)
        {
            int ch = o >> 2;
            return (ch < 3 ? 0 : 256) + baseReg + SlotOffset[o & 3] + (ch % 3);
        }

        private static int chReg(int ch, int baseReg)
        {
            return (ch < 3 ? 0 : 256) + baseReg + (ch % 3);
        }

        /// <summary>
        /// Rebuilds frequency number, block, key code and phase increment of a channel's four
        /// operators; in channel 3's special mode operators 1, 2 and 3 take 0xA9, 0xAA and 0xA8.
        /// </summary>
        private void refreshChannel(int ch)
        {
            bool special = ch == 2 && (fm.Regs[0x27] & 0xC0) != 0;
            for (int s = 0; s < 4; s++)
            {
                int o = ch * 4 + s;
                int lo = chReg(ch, 0xA0);
                if (special && s < 3)
                    lo = s == 0 ? 0xA9 : (s == 1 ? 0xAA : 0xA8);
                int hi = fm.Regs[lo + 4];
                fm.Fnum[o] = ((hi & 7) << 8) | fm.Regs[lo];
                fm.Block[o] = (hi >> 3) & 7;
                int fn = fm.Fnum[o];
                // Key code: block, then bit 10 of the number and a bit telling whether it lies in
                // the upper part of its half.
                int n3 = (fn & 0x400) != 0 ? ((fn & 0x380) != 0 ? 1 : 0) : ((fn & 0x380) == 0x380 ? 1 : 0);
                fm.KeyCode[o] = (fm.Block[o] << 2) | ((fn >> 10) << 1) | n3;
                fm.Inc[o] = phaseInc(o, fn);
            }
        }

        /// <summary>
        /// Phase step for one chip sample: the number shifted by the block, plus or minus detune,
        /// times the multiple (a multiple of 0 halves).
        /// </summary>
        private int phaseInc(int o, int fnum)
        {
            int r = fm.Regs[opReg(o, 0x30)];
            int inc = (fnum << fm.Block[o]) >> 1;
            int dt = (r >> 4) & 7;
            if ((dt & 3) != 0)
            {
                int d = Detune[((dt & 3) - 1) * 32 + fm.KeyCode[o]];
                inc += (dt & 4) != 0 ? -d : d;
            }
            inc &= 0x1FFFF;
            int mul = r & 15;
            return (mul == 0 ? inc >> 1 : inc * mul) & 0xFFFFF;
        }

        /// <summary>
        /// Effective envelope rate 0..63 from a 5-bit rate and the key scaling (0x50 bits 6-7); a
        /// zero rate stays zero.
        /// </summary>
        private int egRate(int o, int rate)
        {
            if (rate == 0)
                return 0;
            int ks = fm.KeyCode[o] >> (3 - (fm.Regs[opReg(o, 0x50)] >> 6));
            return Math.Min(63, rate * 2 + ks);
        }

        /// <summary>
        /// One envelope step of operator o on the global counter: attack falls exponentially to 0,
        /// decay rises to the sustain level, sustain and release rise to the maximum.
        /// </summary>
        private void envelope(int o)
        {
            int state = fm.EgState[o];
            int r;
            switch (state)
            {
                case ATTACK: r = fm.Regs[opReg(o, 0x50)] & 0x1F; break;
                case DECAY: r = fm.Regs[opReg(o, 0x60)] & 0x1F; break;
                case SUSTAIN: r = fm.Regs[opReg(o, 0x70)] & 0x1F; break;
                default: r = ((fm.Regs[opReg(o, 0x80)] & 15) << 1) | 1; break;
            }
            int rate = egRate(o, r);
            int shift = Math.Max(0, 11 - (rate >> 2));
            if ((fm.EgCounter & ((1 << shift) - 1)) != 0)
                return;
            int inc = EgInc[rate * 8 + ((fm.EgCounter >> shift) & 7)];
            int level = fm.Level[o];
            if (state == ATTACK)
            {
                if (rate >= 62)
                    level = 0;
                else if (inc != 0)
                    level += (~level * inc) >> 4;
                if (level <= 0)
                {
                    level = 0;
                    fm.EgState[o] = DECAY;
                }
            }
            else
            {
                level += inc;
                if (level > ENV_MAX)
                    level = ENV_MAX;
                if (state == DECAY)
                {
                    int sl = fm.Regs[opReg(o, 0x80)] >> 4;
                    // Sustain level in 3 dB steps; 15 means 93 dB.
                    sl = sl == 15 ? 0x3E0 : sl << 5;
                    if (level >= sl)
                        fm.EgState[o] = SUSTAIN;
                }
            }
            fm.Level[o] = level;
        }

        /// <summary>
        /// One operator output (signed, 14 bits) for phase modulation mod in sine-table units, then
        /// the phase moves on by inc.
        /// </summary>
        private int op(int o, int mod, int am, int inc)
        {
            int env = fm.Level[o] + ((fm.Regs[opReg(o, 0x40)] & 0x7F) << 3);
            if ((fm.Regs[opReg(o, 0x60)] & 0x80) != 0)
                env += am;
            int phase = fm.Phase[o];
            fm.Phase[o] = (phase + inc) & 0xFFFFF;
            if (env >= ENV_MAX)
                return 0;
            int idx = ((phase >> 10) + mod) & 1023;
            int att = LogSin[(idx & 256) != 0 ? 255 - (idx & 255) : idx & 255] + (env << 2);
            int shift = att >> 8;
            if (shift > 13)
                return 0;
            int v = Exp[att & 255] >> shift;
            return (idx & 512) != 0 ? -v : v;
        }

        /// <summary>
        /// One chip sample of channel ch: operator 1 with feedback, then the algorithm's wiring;
        /// a modulator's output is halved on its way into the next phase.
        /// </summary>
        private int channel(int ch, int lfoAm, int pmTri)
        {
            int b = ch * 4;
            int ctl = fm.Regs[chReg(ch, 0xB0)];
            int sens = fm.Regs[chReg(ch, 0xB4)];
            int am = lfoAm >> AmShift[(sens >> 4) & 3];
            int pms = sens & 7;
            int i0 = fm.Inc[b], i1 = fm.Inc[b + 1], i2 = fm.Inc[b + 2], i3 = fm.Inc[b + 3];
            if (pms != 0 && pmTri != 0)
            {
                // The LFO bends each operator's frequency number before block, detune and multiple.
                i0 = phaseInc(b, fm.Fnum[b] + ((fm.Fnum[b] * PmDepth[pms] * pmTri) >> 16));
                i1 = phaseInc(b + 1, fm.Fnum[b + 1] + ((fm.Fnum[b + 1] * PmDepth[pms] * pmTri) >> 16));
                i2 = phaseInc(b + 2, fm.Fnum[b + 2] + ((fm.Fnum[b + 2] * PmDepth[pms] * pmTri) >> 16));
                i3 = phaseInc(b + 3, fm.Fnum[b + 3] + ((fm.Fnum[b + 3] * PmDepth[pms] * pmTri) >> 16));
            }
            int fb = (ctl >> 3) & 7;
            int o1 = op(b, fb != 0 ? (fm.Fb1[ch] + fm.Fb2[ch]) >> (10 - fb) : 0, am, i0);
            fm.Fb2[ch] = fm.Fb1[ch];
            fm.Fb1[ch] = o1;
            int o2, o3, o4;
            switch (ctl & 7)
            {
                case 0:
                    o2 = op(b + 1, o1 >> 1, am, i1);
                    o3 = op(b + 2, o2 >> 1, am, i2);
                    o4 = op(b + 3, o3 >> 1, am, i3);
                    break;
                case 1:
                    o2 = op(b + 1, 0, am, i1);
                    o3 = op(b + 2, (o1 + o2) >> 1, am, i2);
                    o4 = op(b + 3, o3 >> 1, am, i3);
                    break;
                case 2:
                    o2 = op(b + 1, 0, am, i1);
                    o3 = op(b + 2, o2 >> 1, am, i2);
                    o4 = op(b + 3, (o1 + o3) >> 1, am, i3);
                    break;
                case 3:
                    o2 = op(b + 1, o1 >> 1, am, i1);
                    o3 = op(b + 2, 0, am, i2);
                    o4 = op(b + 3, (o2 + o3) >> 1, am, i3);
                    break;
                case 4:
                    o2 = op(b + 1, o1 >> 1, am, i1);
                    o3 = op(b + 2, 0, am, i2);
                    o4 = o2 + op(b + 3, o3 >> 1, am, i3);
                    break;
                case 5:
                    o4 = op(b + 1, o1 >> 1, am, i1) + op(b + 2, o1 >> 1, am, i2) + op(b + 3, o1 >> 1, am, i3);
                    break;
                case 6:
                    o4 = op(b + 1, o1 >> 1, am, i1) + op(b + 2, 0, am, i2) + op(b + 3, 0, am, i3);
                    break;
                default:
                    o4 = o1 + op(b + 1, 0, am, i1) + op(b + 2, 0, am, i2) + op(b + 3, 0, am, i3);
                    break;
            }
            return Math.Max(-CH_MAX, Math.Min(CH_MAX, o4));
        }

        /// <summary>
        /// Produces one chip sample into OutL/OutR: LFO, envelopes every third sample, then the
        /// six channels mixed by their panning (channel 6 muted while the DAC is on).
        /// </summary>
        private void clock()
        {
            int lfo = fm.Regs[0x22];
            if ((lfo & 8) != 0)
            {
                if (++fm.LfoCount >= LfoPeriod[lfo & 7])
                {
                    fm.LfoCount = 0;
                    fm.LfoStep = (fm.LfoStep + 1) & 127;
                }
            }
            else
            {
                fm.LfoCount = fm.LfoStep = 0;
            }
            // Amplitude: triangle 0..126; pitch: triangle -7..7 over the 32 upper positions.
            int s = fm.LfoStep;
            int lfoAm = ((s & 64) != 0 ? 63 - (s & 63) : s & 63) << 1;
            int q = (s >> 2) & 15;
            int pmTri = q < 8 ? q : 15 - q;
            if ((s & 64) != 0)
                pmTri = -pmTri;

            if (fm.CsmPending != 0)
            {
                fm.CsmPending = 0;
                for (int o = 8; o < 12; o++)
                    if (fm.Key[o] == 0)
                        fm.EgState[o] = RELEASE;
            }
            if (++fm.EgDiv >= 3)
            {
                fm.EgDiv = 0;
                fm.EgCounter = (fm.EgCounter + 1) & 0xFFFFF;
                for (int o = 0; o < 24; o++)
                    envelope(o);
            }

            bool dac = (fm.Regs[0x2B] & 0x80) != 0;
            int l = 0, r = 0;
            for (int ch = 0; ch < 6; ch++)
            {
                int v = channel(ch, lfoAm, pmTri);
                if (ch == 5 && dac)
                    continue;
                int pan = fm.Regs[chReg(ch, 0xB4)];
                if ((pan & 0x80) != 0)
                    l += v;
                if ((pan & 0x40) != 0)
                    r += v;
            }
            fm.OutL = l >> 1;
            fm.OutR = r >> 1;
        }

        /// <summary>
        /// The 512 register bytes four to an int (128 ints), four ints per operator (phase, level,
        /// envelope phase, key), two feedback ints per channel and 20 chip-wide ints.
        /// </summary>
        public int StateSize
        {
            get
            {
                return 4 * (128 + 24 * 4 + 6 * 2 + 20);
            }
        }

        public void RetrieveState(sbyte[] buffer, int offset, int length)
        {
            if (buffer == null || offset < 0 || length < StateSize || buffer.Length < (offset + length))
            {
                return;
            }
            int[] v = stateInts();
            for (int k = 0; k < v.Length; k++)
            {
                EmulatorUtils.IntToByteArray(buffer, v[k], offset);
                offset += 4;
            }
        }

        public void RestoreState(sbyte[] buffer, int offset)
        {
            if (buffer == null || offset < 0 || buffer.Length < offset + StateSize)
            {
                return;
            }
            int[] v = new int[StateSize / 4];
            for (int k = 0; k < v.Length; k++)
            {
                v[k] = EmulatorUtils.IntFromByteArray(buffer, offset);
                offset += 4;
            }
            int n = 0;
            for (int k = 0; k < 128; k++, n++)
            {
                for (int j = 0; j < 4; j++)
                    fm.Regs[k * 4 + j] = (v[n] >> (24 - 8 * j)) & 0xFF;
            }
            for (int o = 0; o < 24; o++)
            {
                fm.Phase[o] = v[n++];
                fm.Level[o] = v[n++];
                fm.EgState[o] = v[n++];
                fm.Key[o] = v[n++];
            }
            for (int ch = 0; ch < 6; ch++)
            {
                fm.Fb1[ch] = v[n++];
                fm.Fb2[ch] = v[n++];
            }
            fm.Address = v[n++]; fm.Part = v[n++]; fm.FreqLatch = v[n++]; fm.Freq3Latch = v[n++];
            fm.EgCounter = v[n++]; fm.EgDiv = v[n++]; fm.LfoStep = v[n++]; fm.LfoCount = v[n++];
            fm.TimerA = v[n++]; fm.TimerB = v[n++]; fm.TimerFrac = v[n++]; fm.Status = v[n++];
            fm.CsmPending = v[n++]; fm.Frac = v[n++];
            fm.PrevL = v[n++]; fm.PrevR = v[n++]; fm.OutL = v[n++]; fm.OutR = v[n++];
            fm.DacValue = v[n++];
            fm.DacPos = fm.DacFill = 0;
            // Frequencies, key codes and increments are derived, so they are rebuilt.
            for (int ch = 0; ch < 6; ch++)
                refreshChannel(ch);
        }

        /// <summary>
        /// The save state as ints, in the order RestoreState reads them; the last int is spare.
        /// </summary>
        private int[] stateInts()
        {
            int[] v = new int[StateSize / 4];
            int n = 0;
            for (int k = 0; k < 128; k++, n++)
            {
                for (int j = 0; j < 4; j++)
                    v[n] |= (fm.Regs[k * 4 + j] & 0xFF) << (24 - 8 * j);
            }
            for (int o = 0; o < 24; o++)
            {
                v[n++] = fm.Phase[o];
                v[n++] = fm.Level[o];
                v[n++] = fm.EgState[o];
                v[n++] = fm.Key[o];
            }
            for (int ch = 0; ch < 6; ch++)
            {
                v[n++] = fm.Fb1[ch];
                v[n++] = fm.Fb2[ch];
            }
            v[n++] = fm.Address; v[n++] = fm.Part; v[n++] = fm.FreqLatch; v[n++] = fm.Freq3Latch;
            v[n++] = fm.EgCounter; v[n++] = fm.EgDiv; v[n++] = fm.LfoStep; v[n++] = fm.LfoCount;
            v[n++] = fm.TimerA; v[n++] = fm.TimerB; v[n++] = fm.TimerFrac; v[n++] = fm.Status;
            v[n++] = fm.CsmPending; v[n++] = fm.Frac;
            v[n++] = fm.PrevL; v[n++] = fm.PrevR; v[n++] = fm.OutL; v[n++] = fm.OutR;
            v[n++] = fm.DacValue;
            return v;
        }
    }
}
