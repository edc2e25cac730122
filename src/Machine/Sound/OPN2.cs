namespace Phoenix.Machine.Sound
{
    // SKELETON: filled in by the OPN2 issue.
    public class OPN2 : IGenesisSaveStateRetriever
    {
        public void init(int clock, int sampleRate) { }
        public void reset() { }
        public void write(int address, int data) { }
        public int read() { return 0; }
        public void advance_Timers(int samples) { }
        public void update(int[] left, int[] right, int offset, int count) { }
        public void updateDAC(int[] left, int[] right, int samples) { }
        public int StateSize { get { return 0; } }
        public void RetrieveState(sbyte[] buffer, int offset, int length) { }
        public void RestoreState(sbyte[] buffer, int offset) { }
    }
}
