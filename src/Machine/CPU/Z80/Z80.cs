using Phoenix.Machine.Utils;

namespace Phoenix.Machine.CPU.Z80
{
	// SKELETON: filled in by the Z80 issue.
	public class Z80 : IGenesisSaveStateRetriever
	{
		public Z80(MemoryZ80 memory, RandomSystem random) { }
		public bool InterruptLine { get; set; }
		public void reset() { }
		public void run(int cycles, int unused) { }
		public int StateSize { get { return 0; } }
		public void RetrieveState(sbyte[] buffer, int offset, int length) { }
		public void RestoreState(sbyte[] buffer, int offset) { }
	}
}
