/*
 * Emulates a sound generator with three square-wave tone channels and one noise channel, adding
 * signed samples into caller-supplied left and right int buffers. Init derives a fixed-point
 * per-sample step from the clock and sample rate and resets the registers. Write decodes latch and
 * data bytes into the eight-entry register file and refreshes the cached volumes or noise state.
 * Update then advances every counter per sample and mixes the four channels. All three methods
 * share one private PSG state object, so Init must run before Update, and the save-state methods
 * pack that state into eight big-endian ints.
 */
using Phoenix.Machine.Utils;
using Unity.IL2CPP.CompilerServices;

namespace Phoenix.Machine.Sound
{
    [Il2CppSetOption(Option.ArrayBoundsChecks, false)]
    [Il2CppSetOption(Option.NullChecks, false)]
    public class SN76489 : IGenesisSaveStateRetriever
    {
        /// <summary>
        /// Holds all chip state; it is created only in the constructor, so Init resets its values
        /// in place.
        /// </summary>
        private PSG psg;
        /// <summary>
        /// Scratch value reused by each tone channel in Update to count how many whole periods a
        /// counter overshot; it carries no meaning between samples.
        /// </summary>
        private int deltaStep;

        public SN76489()
        {
            psg = new PSG();
            Enabled = true;
        }

        /// <summary>
        /// Fixed-point one (4096, with 12 fractional bits), used both as a channel's full-scale
        /// output and as the scale of CounterPos and SampleStep.
        /// </summary>
        private static readonly int FIXED_STEP = (1 << 12);
        /// <summary>
        /// Noise shift register seed with only bit 15 set; it is loaded by Init and on every write
        /// to the noise register.
        /// </summary>
        private static readonly int LFSR_DEFAULT = (1 << 15);
        /// <summary>
        /// Clamp bound for the mixed sample (24575); Update clips to plus or minus this before
        /// dividing by four.
        /// </summary>
        private static readonly int MAX_OUTPUT = (3 << 13) - 1;

        /// <summary>
        /// Indexed by the low four bits of a volume register: index 0 is loudest and index 15 gives
        /// silence.
        /// </summary>
        private static readonly int[] VolumeTable = { 10922, 8675, 6891, 5473, 4348, 3453, 2743,
            2179, 1731, 1374, 1092, 867, 689, 547, 434, 0 };

        /// <summary>
        /// Register holds tone periods at 0, 2 and 4, volumes at the odd indices and noise control
        /// at 6; Volume, Counter and Output have one entry per channel, with channel 3 being noise.
        /// </summary>
        private class PSG
        {
            /// <summary>
            /// Fractional chip ticks carried from one sample to the next, always kept below
            /// FIXED_STEP.
            /// </summary>
            internal int CounterPos;
            internal int SampleStep;
            internal int LatchedRegister;
            internal int LFSR;

            internal int clock;
            internal int sample_rate;
            /// <summary>
            /// Flips on every noise trigger, so the shift register steps only on every second
            /// trigger.
            /// </summary>
            internal bool NoiseUpdate;
            internal bool UpdatePending;
            internal int[] Register = new int[8];
            internal int[] Volume = new int[4];
            internal int[] Counter = new int[4];
            internal int[] Output = new int[4];
        }

        public bool Enabled { get; set; }

        public void Init(int clock, int sample_rate)
        {
            // Chip ticks per output sample (clock / 16) in 12-bit fixed point; the long product
            // avoids int overflow of clock * 4096. Example: 3579545 at 48000 Hz gives 916363520 /
            // 48000 = 19090, about 4.66 ticks per sample.
            psg.SampleStep = ((int)((long)clock * FIXED_STEP / (16)) / sample_rate);
            psg.CounterPos = 0;

            psg.LatchedRegister = 0;
            psg.clock = clock;
            psg.sample_rate = sample_rate;

            for (int i = 0; i < 4; i++)
            {
                // Tone periods start at 1 and volume registers at 15, the silent entry; Volume
                // stays 0 until a volume write arrives.
                psg.Register[i * 2] = 1;
                psg.Register[i * 2 + 1] = 15;
                psg.Volume[i] = 0;
                // Each channel starts at the positive full-scale level.
                psg.Output[i] = FIXED_STEP;
                psg.Counter[i] = 0;
            }

            psg.LFSR = LFSR_DEFAULT;
            psg.NoiseUpdate = true;
        }

        public void Write(int val)
        {
            int reg = 0;

            val &= 0xFF;

            // Bit 7 set marks a latch byte: bits 4 to 6 select the register, and the low nibble
            // replaces its low four bits while the upper six are kept.
            if ((val & 0x80) != 0)
            {
                psg.LatchedRegister = reg = (val >> 4) & 0x07;
                psg.Register[reg] &= 0x3F0;
                psg.Register[reg] |= (val & 0x0F) << 0;
            }
            else
            {
                // A data byte goes to the last latched register: tone registers take six bits as
                // their upper part, forming a 10-bit period, while volume and noise registers take
                // the low nibble whole.
                reg = psg.LatchedRegister;
                switch (reg)
                {
                    /* Tone */
                    case 0:
                    case 2:
                    case 4:
                        psg.Register[reg] &= 0x00F;
                        psg.Register[reg] |= (val & 0x3F) << 4;
                        break;

                    /* Volume/ Noise */
                    default:
                        psg.Register[reg] = val & 0x00F;
                        break;
                }
            }

            /* Process command */
            if (reg == 6)
            {
                // Any noise register write reseeds the shift register and reloads the noise
                // counter from the two rate bits: 0x10 shifted by 0 to 3 gives 16, 32, 64 or 128.
                psg.LFSR = LFSR_DEFAULT;
                psg.Counter[3] = 0x10 << (psg.Register[6] & 3);
            }
            else if ((reg & 1) != 0)
            {
                // Odd registers are volumes; reg >> 1 maps 1, 3, 5 and 7 to channels 0 to 3.
                psg.Volume[reg >> 1] = VolumeTable[psg.Register[reg] & 0x0F];
            }
        }

        public void Update(int[] bufL, int[] bufR, int offset, int length, bool writeOver)
        {
            int data;
            bool nUpdate;

            if (!Enabled || bufL == null || bufR == null || bufL.Length < offset + length)
            {
                return;
            }

            for (int i = offset; i < offset + length; i++)
            {
                data = 0;
                nUpdate = false;

                // The integer part becomes freq, the chip ticks elapsed during this sample, and
                // the fraction carries over. Example: SampleStep 19090 from CounterPos 0 gives
                // freq 4 with 2706 left over.
                psg.CounterPos += psg.SampleStep;
                int freq = psg.CounterPos >> 12;
                psg.CounterPos &= FIXED_STEP - 1;

                psg.Counter[0] -= freq;
                // A zero period holds the channel at positive full scale with its counter at 0, so
                // it contributes a constant level.
                if (psg.Register[0] == 0)
                {
                    psg.Output[0] = FIXED_STEP;
                    psg.Counter[0] = 0;
                }
                else if (psg.Counter[0] <= 0)
                {
                    // The counter reached zero, so the square wave flips and whole periods are
                    // added back until the counter lies in 1..period. Example: period 3 and
                    // counter -7 give deltaStep 2, counter -1, then 2.
                    psg.Output[0] *= -1;
                    deltaStep = -psg.Counter[0] / psg.Register[0];
                    psg.Counter[0] += deltaStep * psg.Register[0];
                    if (psg.Counter[0] <= 0)
                        psg.Counter[0] += psg.Register[0];
                }

                psg.Counter[1] -= freq;
                if (psg.Register[2] == 0)
                {
                    psg.Output[1] = FIXED_STEP;
                    psg.Counter[1] = 0;
                }
                else if (psg.Counter[1] <= 0)
                {
                    psg.Output[1] *= -1;
                    deltaStep = -psg.Counter[1] / psg.Register[2];
                    psg.Counter[1] += deltaStep * psg.Register[2];
                    if (psg.Counter[1] <= 0)
                        psg.Counter[1] += psg.Register[2];
                }

                psg.Counter[2] -= freq;
                if (psg.Register[4] == 0)
                {
                    psg.Output[2] = FIXED_STEP;
                    psg.Counter[2] = 0;
                    // When both noise rate bits are set, channel 2's transitions clock the noise
                    // instead of its own counter.
                    if ((psg.Register[6] & 3) == 0x03)
                        nUpdate = true;
                }
                else if (psg.Counter[2] <= 0)
                {
                    psg.Output[2] *= -1;
                    if ((psg.Register[6] & 3) == 0x03)
                    {
                        nUpdate = psg.NoiseUpdate;
                        psg.NoiseUpdate = !psg.NoiseUpdate;
                    }
                    deltaStep = -psg.Counter[2] / psg.Register[4];
                    psg.Counter[2] += deltaStep * psg.Register[4];
                    if (psg.Counter[2] <= 0)
                        psg.Counter[2] += psg.Register[4];
                }

                // Otherwise the noise channel counts down on its own and adds its period (16, 32
                // or 64 from the rate bits) back each time it triggers.
                if ((psg.Register[6] & 3) != 0x03)
                {
                    psg.Counter[3] -= freq;
                    if (psg.Counter[3] <= 0)
                    {
                        nUpdate = psg.NoiseUpdate;
                        psg.NoiseUpdate = !psg.NoiseUpdate;
                        psg.Counter[3] += 0x10 << (psg.Register[6] & 3);
                    }
                }
                if (nUpdate)
                {
                    // Bit 2 of the noise register selects feedback from bit 0 XOR bit 3 rather
                    // than bit 0 alone; the feedback enters at bit 15, and the new bit 0 sets the
                    // noise output to full scale or zero.
                    if ((psg.Register[6] & 4) != 0)
                        data = ((psg.LFSR ^ (psg.LFSR >> 3)) & 1);
                    else
                        data = psg.LFSR & 1;
                    psg.LFSR >>= 1;
                    psg.LFSR |= data << 15;
                    if ((psg.LFSR & 1) != 0)
                        psg.Output[3] = FIXED_STEP;
                    else
                        psg.Output[3] = 0;
                }

                // Tone outputs swing between plus and minus FIXED_STEP while noise is 0 or
                // positive; dividing by FIXED_STEP removes the fixed-point scale.
                data = (((psg.Output[0] * psg.Volume[0]) + (psg.Output[1] * psg.Volume[1]) +
                         (psg.Output[2] * psg.Volume[2]) + (psg.Output[3] * psg.Volume[3])) / FIXED_STEP);

                if (data > MAX_OUTPUT)
                    data = MAX_OUTPUT;
                else if (data < -MAX_OUTPUT)
                    data = -MAX_OUTPUT;

                // With writeOver the slot is cleared first; otherwise a quarter of the sample is
                // added onto what the buffers already hold.
                if (writeOver)
                {
                    bufL[i] = bufR[i] = 0;
                }
                bufL[i] += data >> 2;
                bufR[i] += data >> 2;
            }
        }
	/// <summary>
	/// Six register ints, one int packing the noise register with the LFSR, and one packing
	/// register 7 with the latch: 32 bytes.
	/// </summary>
	public int StateSize{ 
	get{
		return 4*6+4+4;
}}
	public void RestoreState(sbyte[] buffer, int offset)
	{
		// Reads follow the order RetrieveState writes; IntFromByteArray returns 0 for any int that
		// would run past the buffer end.
		if(buffer == null || offset < 0 || buffer.Length < offset)
		{
			return;
		}
		int k;
		/* Register contents */
		for(k=0; k<6; k++)
		{
			psg.Register[k] = EmulatorUtils.IntFromByteArray(buffer, offset);
			offset += 4;
		}

		/* Noise LFSR */
		k = EmulatorUtils.IntFromByteArray(buffer, offset);
		offset += 4;
		// Low 16 bits hold the noise register and high 16 bits the LFSR.
		psg.Register[6] = k & 0xffff;
		psg.LFSR = (k >> 16) & 0xffff;

		/* Latched register */
		k = EmulatorUtils.IntFromByteArray(buffer, offset);
		psg.Register[7] = k & 0xffff;
		psg.LatchedRegister = (k >> 16) & 7;

		// Derived state is rebuilt rather than stored: the noise counter from the rate bits and
		// all four volumes from the restored registers, while the tone counters and outputs keep
		// their current values.
		psg.Counter[3] = 0x10 << (psg.Register[6] & 3);

		/* Volumes */
		psg.Volume[0] = VolumeTable[psg.Register[1] & 0x0f];
		psg.Volume[1] = VolumeTable[psg.Register[3] & 0x0f];
		psg.Volume[2] = VolumeTable[psg.Register[5] & 0x0f];
		psg.Volume[3] = VolumeTable[psg.Register[7] & 0x0f];
	}
	public void RetrieveState(sbyte[] buffer, int offset, int length)
	{
		if(buffer == null || offset < 0 || length < 0 || buffer.Length < (offset+length))
		{
			return;
		}
		int k;
		/* Register contents */
		for(k=0; k<6; k++)
		{
			// Written big-endian; IntToByteArray skips an int that would not fit, without
			// reporting it.
			EmulatorUtils.IntToByteArray(buffer, psg.Register[k], offset);
			offset += 4;
		}

		/* Noise LFSR */
		k = (psg.Register[6] & 0xffff) | (psg.LFSR << 16);
		EmulatorUtils.IntToByteArray(buffer, k, offset);
		offset += 4;

		/* Latched register */
		k = (psg.Register[7] & 0xffff) | (psg.LatchedRegister << 16);
		EmulatorUtils.IntToByteArray(buffer, k, offset);
	}

    }
}
