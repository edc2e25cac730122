/*
 * Holds the video chip's status word as ten one-bit fields, from bit 9 FIFOEmpty down to bit 0
 * PalMode; set unpacks a word and read packs it back.
 */
namespace Phoenix.Machine.Video
{
	[Unity.IL2CPP.CompilerServices.Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.NullChecks, false), Unity.IL2CPP.CompilerServices.Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.ArrayBoundsChecks, false)]
	public class StatusReg
	{

		public int FIFOEmpty = 1;
		public int FIFOFull; 		//bit 8 
		public int VINTpending; 	//bit 7
		public int SpriteOverflow;
		public int SpriteCollision;
		public int OddFrame;
		public int VBlank;
		public int HBlank;
		public int DMAbusy;
		public int PalMode;

		/// <summary>
		/// Bits above 9 are dropped: set(0x288) sets FIFOEmpty, VINTpending and VBlank, and read
		/// then returns 0x288.
		/// </summary>
		public void set(int val)
		{
			FIFOEmpty = (val >> 9) & 1;
			FIFOFull = (val >> 8) & 1;
			VINTpending = (val >> 7) & 1;
			SpriteOverflow = (val >> 6) & 1;
			SpriteCollision = (val >> 5) & 1;
			OddFrame = (val >> 4) & 1;
			VBlank = (val >> 3) & 1;
			HBlank = (val >> 2) & 1;
			DMAbusy = (val >> 1) & 1;
			PalMode = val & 1;
		}

		/// <summary>
		/// Fields are not masked here, so each must hold 0 or 1; with only FIFOEmpty starting at 1,
		/// a fresh register reads 0x200.
		/// </summary>
		public int read()
		{
			return (FIFOEmpty << 9) | (FIFOFull << 8) | (VINTpending << 7) | (SpriteOverflow << 6) | (SpriteCollision << 5) | (OddFrame << 4) | (VBlank << 3) | (HBlank << 2) | (DMAbusy << 1) | PalMode;
		}
	}
}
