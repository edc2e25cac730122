/*
 * Contract for the sound chips and their mixing: it exposes the PSG and FM chips, passes writes to
 * them and reads from FM, and fills a byte buffer of samples for each frame. setup and init take
 * sample rate, scanline count and TV timing; update and playSoundFrame advance output with
 * optional correction, while synchronizeTimer and ST_sampleTime relate chip timing to scanlines
 * and tick deltas, and activateSpecialTimer takes a tick source with a CPU base clock and frame
 * rate.
 */
namespace Phoenix.Machine.Sound.Interface
{
    using Phoenix.Machine.CPU;

    public interface ISoundSystem
    {
        SN76489 PSG { get; }
        OPN2 FM { get; }
        bool Enabled { set; }

        void setup(int SampleRate, int numScanlines, bool ntsc_timing);
        void init(int SampleRate, int numScanlines, bool ntsc_timing);
        void update(int samples, bool correction);
        byte[] getBuffer();
        int getBufferSize();
        int getIntSamplesPerFrame();
        void clearBuffer();
        void clearMixBuffer();
        bool isEmptyBuffer();
        void createByteBuffer(int samples);
        void writeToPSG(int data);
        int ST_sampleTime(long currentTickDelta);
        void writeToFM(int address, int data);
        int readFM(int address);
        void synchronizeTimer(int line);
        void playSoundFrame(bool correction);
        void makeTimingTable(int numFrameSamples, int numLines);
        void activateSpecialTimer(ITickTimeProvider timer, long cpu_baseclock, int frames_per_second);
        void disableTimers();
        void stopSound();
        void resetPSG();
        void resetFM();
        void setEnabled(bool state);
    }
}
