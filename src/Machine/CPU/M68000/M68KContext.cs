/*
 * Holds the processor values kept in a saved state: the opcode, PC, SSP, SR, eight data and eight
 * address registers, and a logger.
 */
namespace Phoenix.Machine.CPU.M68000
{
	/// <summary>
	/// IL2CPP null and array-bounds checks are turned off for this class.
	/// </summary>
	[Unity.IL2CPP.CompilerServices.Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.NullChecks, false)]
	[Unity.IL2CPP.CompilerServices.Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.ArrayBoundsChecks, false)]
	public class M68KContext
	{
		public const int CONTEXT_BYTE_LENGTH = 78;

		protected int _OC;
		protected int _PC;
		protected int _SSP;
		protected int _SR;

		protected Phoenix.Output.IMachineLogger _logger;

		protected int[] _D = new int[8];
		protected int[] _A = new int[8];
	}
}
