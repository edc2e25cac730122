/*
 * Drives both sound chips once per video frame and turns their output into interleaved 16-bit
 * stereo PCM bytes. setup sizes the byte and mix buffers from the sample and frame rates, builds a
 * per-scanline sample table, and initialises both chips. update then renders whatever is left of
 * the frame, adds DAC output, packs clipped bytes and clears the mix buffers for the next frame.
 * While a tick timer is active, writeToPSG and writeToFM first render audio up to the sample
 * matching the current CPU tick, so register changes take effect mid-frame. Enabling,
 * initialisation and playback go through the output handler.
 */
using Phoenix.Machine.CPU;
using Phoenix.Machine.Sound.Interface;
using System;
using Unity.IL2CPP.CompilerServices;

namespace Phoenix.Machine.Sound
{
    [Il2CppSetOption(Option.NullChecks, false)]
    [Il2CppSetOption(Option.ArrayBoundsChecks, false)]
    public class SoundSystem : ISoundSystem
    {
        public enum ENDIAN : byte{LITTLE, BIG};
        public enum SAMPLE : byte{AUTO, ONE_WORD, TWO_BYTE};

        public const int DEFAULT_RATE = 48000;
        public const int FM_CLK = 7670453;
        public const double FRAME_TIME_PAL = 20.0;
        public const double FRAME_TIME_NTSC = 16.666666;
        /// <summary>
        /// 16-bit clamp bounds used when packing the mixed samples.
        /// </summary>
        private const short MAXOUT = 32767;
        private const short MINOUT = -32768;

        /// <summary>
        /// Shift pairs per byte order: index 0 puts the low byte first and index 1 the high byte
        /// first.
        /// </summary>
        private readonly int[] MSB_SHIFT = { 00, 8 };
        private readonly int[] LSB_SHIFT = { 8, 00 };

        private readonly int msb_shift;
        private readonly int lsb_shift;

        private int overdrive_shift;
        private int scanlines;
        private double tDiff;

        public static readonly int[] SAMPLE_RATE = new int[]{ 11025, 22050, 44100, 48000 };

        private int sample_rate;
        /// <summary>
        /// Whole samples per frame, truncated, e.g. 48000 / 60 = 800 or 44100 / 50 = 882.
        /// </summary>
        protected int samples_per_frame;
        protected double d_samples_per_frame;
        public int BufferSize { get; private set; }

        private int psg_clock;
        private int fm_clock;

        /// <summary>
        /// Packed output, four bytes per sample: left then right, 16 bits each.
        /// </summary>
        protected byte[] sound_buffer;
        /// <summary>
        /// 32-bit accumulators, so summing channels cannot overflow before clamping; FM and PSG
        /// render into separate pairs that createByteBuffer adds together.
        /// </summary>
        private int[] mixbuf_L;
        private int[] mixbuf_R;
        private int[] mixbuf_L_PSG;
        private int[] mixbuf_R_PSG;

        private bool _isEmptyBuffer;
        private long samples_played;

        private StoreMode storeMode;
        private readonly SAMPLE sample_size;
        private readonly ENDIAN endian;

        public SN76489 _psg;
        public OPN2 _fm;

        public bool Enabled { set { setEnabled(value); } }
        public SN76489 PSG { get { return _psg; } }
        public OPN2 FM { get { return _fm; } }

        #region "hi-speed mode" specific variables
        private ITickTimeProvider Timer;

        /// <summary>
        /// Timer mode renders mid-frame as CPU ticks pass; each chip's last-update field records
        /// how many samples of the current frame it has rendered.
        /// </summary>
        private bool ST_active;
        private int ST_clksPerFrame;
        private long ST_lastTickFrame;
        private int ST_lastUpdateSamplePSG, ST_lastUpdateSampleFM;

        private bool ET_active;
        private int ET_lastUpdateSamplePSG, ET_lastUpdateSampleFM;
        #endregion

        /// <summary>
        /// One entry per scanline (312 at most): [0] is the number of samples in that line and [1]
        /// the byte offset where its samples begin.
        /// </summary>
        protected int[][] TimingTable = new int[312][];

        private int playbackRate;

        private bool logvgm;
        private bool stoplog;
        private int logframe;

        private ISoundOutputHandler handler;
        private int[] buf = null;

        public SoundSystem(SAMPLE SampleSize, ENDIAN endian, ISoundOutputHandler handler)
        {
            for (int i = 0; i < 312; i++)
            {
                TimingTable[i] = new int[2];
            }

            sample_rate = DEFAULT_RATE;
            this.handler = handler;

            // AUTO, or any other value, falls back to TWO_BYTE.
            if (SampleSize == SAMPLE.ONE_WORD || SampleSize == SAMPLE.TWO_BYTE)
                sample_size = SampleSize;
            else
                sample_size = SoundSystem.SAMPLE.TWO_BYTE;

            this.endian = endian;
            _psg = new SN76489();
            _fm = new OPN2();

            if (endian == ENDIAN.LITTLE)
            {
                msb_shift = MSB_SHIFT[0];
                lsb_shift = LSB_SHIFT[0];
            }
            else
            {
                msb_shift = MSB_SHIFT[1];
                lsb_shift = LSB_SHIFT[1];
            }
        }

        public void setup(int SampleRate, int numScanlines, bool ntsc_timing)
        {
            sample_rate = SampleRate;
            scanlines = numScanlines;
            psg_clock = ntsc_timing ? 3579545 : 3546894;
            fm_clock = ntsc_timing ? FM_CLK : 7600489;

            samples_per_frame = sample_rate / (ntsc_timing ? 60 : 50);
            d_samples_per_frame = ((double)sample_rate / (ntsc_timing ? 60 : 50));

            // createByteBuffer writes four bytes per sample whatever the sample size, so 800 samples
            // give 3200 bytes.
            BufferSize = samples_per_frame << 2;

            // Arrays are reallocated only when their size changes and are zeroed otherwise, so
            // repeated setup at the same rate keeps the same arrays.
            if (sound_buffer == null || sound_buffer.Length != BufferSize)
            {
                sound_buffer = new byte[BufferSize];
            }
            else
            {
                clearBuffer();
            }

            if (mixbuf_L == null || mixbuf_L.Length != samples_per_frame)
            {
                mixbuf_L = new int[samples_per_frame];
                mixbuf_R = new int[samples_per_frame];
                mixbuf_L_PSG = new int[samples_per_frame];
                mixbuf_R_PSG = new int[samples_per_frame];
            }
            else
            {
                clearMixBuffer();
            }

            playbackRate = (ntsc_timing ? 60 : 50);
            // Must come after the scanlines assignment, because makeTimingTable loops over that
            // field rather than its numLines argument.
            makeTimingTable(sample_rate / (ntsc_timing ? 60 : 50), scanlines);

            _psg.Init(psg_clock, sample_rate);
            _fm.init(fm_clock, sample_rate);
            samples_played = 0;

            // Any earlier timer mode is switched off, so activateSpecialTimer must be called again
            // after setup.
            disableTimers();
        }

        public void init(int SampleRate, int numScanlines, bool ntsc_timing)
        {
            handler.Init(this, SampleRate, numScanlines, ntsc_timing);
        }

        public void setEnabled(bool state)
        {
            handler.Enabled = state;
        }

        public void stopSound()
        {
            clearBuffer();
            clearMixBuffer();
            setEnabled(false);
        }

        public int getBufferSize()
        {
            return BufferSize;
        }

        public bool isEmptyBuffer()
        {
            return _isEmptyBuffer;
        }

        public int getIntSamplesPerFrame()
        {
            return samples_per_frame;
        }

        public void makeTimingTable(int numFrameSamples, int numLines)
        {
            double tmp_perLine = 0.0;
            double tmp_sum = 0.0;
            double tmp_ceil = 0.0;
            int tmp_offset = 0;

            tmp_perLine = (double)numFrameSamples / numLines;
            tmp_ceil = Math.Ceiling(tmp_perLine);
            int tmp_extra = numFrameSamples - ((int)(tmp_perLine) * numLines);

            for (int i = 0; i < scanlines; i++)
            {
                tmp_sum += tmp_perLine;
                TimingTable[i][1] = tmp_offset;
                if (tmp_sum > tmp_ceil && tmp_extra > 0)
                {
                    TimingTable[i][0] = (int)tmp_ceil;
                    tmp_offset += (int)tmp_ceil << 2;
                    tmp_sum -= tmp_ceil;
                    tmp_extra--;
                }
                else
                {
                    TimingTable[i][0] = (int)tmp_perLine;
                    tmp_offset += (int)tmp_perLine << 2;
                }
            }
        }

        public void writeToPSG(int data)
        {
            // Before the write, renders PSG samples from the last rendered position up to the
            // sample for the current tick, so earlier samples still use the old register values.
            if (ST_active)
            {
                long tmp_currentTickDelta = Timer.getTickCount() - ST_lastTickFrame;
                int tmp_samples = ST_sampleTime(tmp_currentTickDelta);

                if (tmp_samples > ST_lastUpdateSamplePSG)
                {
                    int tmp_numSamples = tmp_samples - ST_lastUpdateSamplePSG;

                    _psg.Update(mixbuf_L_PSG, mixbuf_R_PSG,
                                ST_lastUpdateSamplePSG, tmp_numSamples, false);
                    ST_lastUpdateSamplePSG = tmp_samples;
                }
            }
            _psg.Write(data);
        }

        public void writeToFM(int address, int data)
        {
            // Same catch-up as writeToPSG, using the FM chip's own rendered position.
            if (ST_active)
            {
                long tmp_currentTickDelta = Timer.getTickCount() - ST_lastTickFrame;
                int tmp_samples = ST_sampleTime(tmp_currentTickDelta);

                if (tmp_samples > ST_lastUpdateSampleFM)
                {
                    int tmp_numSamples = tmp_samples - ST_lastUpdateSampleFM;

                    _fm.update(mixbuf_L, mixbuf_R, ST_lastUpdateSampleFM, tmp_numSamples);
                    ST_lastUpdateSampleFM = tmp_samples;
                }
            }
            _fm.write(address, data);
        }

        public int readFM(int address)
        {
            return _fm.read();
        }

        public void resetFM()
        {
            _fm.reset();
        }

        public void resetPSG()
        {
            // Uses the clock and sample rate from the last setup.
            _psg.Init(psg_clock, sample_rate);
        }

        public void synchronizeTimer(int line)
        {
            // Advances the FM timers by the sample count of the given scanline; line must be below
            // 312.
            _fm.advance_Timers(TimingTable[line][0]);
        }

        public void clearBuffer()
        {
            Array.Clear(sound_buffer, 0, sound_buffer.Length);
        }

        public void clearMixBuffer()
        {
            Array.Clear(mixbuf_L, 0, samples_per_frame);
            Array.Clear(mixbuf_R, 0, samples_per_frame);
            Array.Clear(mixbuf_L_PSG, 0, samples_per_frame);
            Array.Clear(mixbuf_R_PSG, 0, samples_per_frame);
        }

        public byte[] getBuffer()
        {
            return sound_buffer;
        }

        /// <summary>
        /// Sums the FM and PSG mixes per sample, clamps to 16 bits and writes four bytes per sample
        /// using the byte-order shifts; _isEmptyBuffer stays true only if every byte written is
        /// zero, as in a silent frame.
        /// </summary>
        public void createByteBuffer(int samples)
        {
            int position;
            int ll, lr;

            _isEmptyBuffer = true;

            for (int s = 0; s < samples; s++)
            {
                position = s << 2;
                ll = mixbuf_L[s] + mixbuf_L_PSG[s];
                lr = mixbuf_R[s] + mixbuf_R_PSG[s];

                if (ll > MAXOUT)
                    ll = MAXOUT;
                else if (ll < MINOUT)
                    ll = MINOUT;

                if (lr > MAXOUT)
                    lr = MAXOUT;
                else if (lr < MINOUT)
                    lr = MINOUT;

                // The shift is applied after clamping, so it can only lower the level.
                ll >>= this.overdrive_shift;
                lr >>= this.overdrive_shift;

                sound_buffer[position] = (byte)((ll >> msb_shift) & 0xFF);
                sound_buffer[position + 1] = (byte)((ll >> lsb_shift) & 0xFF);

                sound_buffer[position + 2] = (byte)((lr >> msb_shift) & 0xFF);
                sound_buffer[position + 3] = (byte)((lr >> lsb_shift) & 0xFF);

                if (_isEmptyBuffer)
                {
                    if (sound_buffer[position] != 0 || sound_buffer[position + 1] != 0 ||
                        sound_buffer[position + 2] != 0 || sound_buffer[position + 3] != 0)
                    {
                        _isEmptyBuffer = false;
                    }
                }
            }
        }

        /// <summary>
        /// In timer mode only the part of the frame after the last mid-frame write is rendered
        /// here; positions then return to 0 for the next frame.
        /// </summary>
        public void update(int samples, bool correction)
        {
            samples_played += samples;
            // render partial audio for "high-speed timer" and "extended 3-ch mode"
            if (ST_active)
            {
                if (ST_lastUpdateSamplePSG < samples)
                    _psg.Update(mixbuf_L_PSG, mixbuf_R_PSG,
                               ST_lastUpdateSamplePSG, samples - ST_lastUpdateSamplePSG, false);

                if (ST_lastUpdateSampleFM < samples)
                {
                    _fm.update(mixbuf_L, mixbuf_R, ST_lastUpdateSampleFM,
                        samples - ST_lastUpdateSampleFM);
                }

                // The tick base restarts here, so ST_sampleTime measures ticks from this frame's
                // start.
                ST_lastTickFrame = Timer.getTickCount();
                ST_lastUpdateSamplePSG = ST_lastUpdateSampleFM = 0;
            }
            else if (ET_active)
            {
                if (ET_lastUpdateSamplePSG < samples)
                    _psg.Update(mixbuf_L_PSG, mixbuf_R_PSG,
                               ET_lastUpdateSamplePSG, samples - ET_lastUpdateSamplePSG, false);
                if (ET_lastUpdateSampleFM < samples)
                {
                    _fm.update(mixbuf_L, mixbuf_R, ET_lastUpdateSampleFM,
                        samples - ET_lastUpdateSampleFM);
                }

                ET_lastUpdateSamplePSG = ET_lastUpdateSampleFM = 0;
            }
            else
            {
                // With no timer, each chip renders the whole frame from offset 0 in one pass.
                _psg.Update(mixbuf_L_PSG, mixbuf_R_PSG, 0, samples, false);
                _fm.update(mixbuf_L, mixbuf_R, 0, samples);
            }

            // DAC output is added for the whole frame after both chips and before packing.
            _fm.updateDAC(mixbuf_L, mixbuf_R, samples);

            // re-sample buffer
            createByteBuffer(samples);

            // Needed because PSG and FM add into the mix buffers rather than overwrite them.
            clearMixBuffer();
        }

        public void playSoundFrame(bool correction)
        {
            handler.PlaySoundFrame(correction);
        }

        /// <summary>
        /// A null timer only clears ST_active; otherwise the other mode is turned off and the tick
        /// count reset. ST_clksPerFrame is CPU clocks per frame, e.g. 7670453 / 60 = 127840.
        /// </summary>
        public void activateSpecialTimer(ITickTimeProvider timer, long cpu_baseclock, int frames_per_second)
        {
            if (timer == null)
            {
                ST_active = false;
                return;
            }

            ST_active = true;
            this.ET_active = false;

            ST_clksPerFrame = (int)(cpu_baseclock / frames_per_second);

            this.Timer = timer;
            this.Timer.resetTickCount();
        }

        /// <summary>
        /// Maps ticks since the frame start to a sample index in proportion, capped at
        /// samples_per_frame. Example: 63920 of 127840 ticks at 800 samples gives 400.
        /// </summary>
        public int ST_sampleTime(long currentTickDelta)
        {
            double tmp = 0.0;

            tmp = ((double)currentTickDelta / ST_clksPerFrame) * this.samples_per_frame;
            if (tmp > this.samples_per_frame)
                tmp = this.samples_per_frame;

            return (int)tmp;
        }

        public void disableTimers()
        {
            this.ET_active = this.ST_active = false;
        }
    }
}
