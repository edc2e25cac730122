/*
 * Holds fixed emulator settings as constants, plus a sound switch and the two players' key-code
 * arrays, which are set at runtime.
 */
using Phoenix.Machine.Genesis;

namespace Phoenix.Machine
{
	public class Configurator
	{

		public const bool DEBUG_VERSION = false;
		public const int  FULLSCREEN_HRES = 320;
		public const int  FULLSCREEN_VRES = 240;
		public const byte FULLSCREEN_BDEPTH = 32;
		public const byte FULLSCREEN_HZ = 60;
		public const bool FULLSCREEN_Filter = false;
		public const byte frameskip_mode = 0xFF;
		public  const Genesis.Genesis.MODE  country_mode = Genesis.Genesis.MODE.MODE_AUTO;
		public const byte priority  = 1;
		public const bool vsync  = true;
		public const bool pal60  = true;
		public const bool checksum_autofix  = true;
		public const bool warning  = true;
		public const bool genpal  = true;
		public const byte sound_rate  = 1;
		public const bool high_precission_timer  = true;
		public const bool overdrive  = true;
		public const bool autoscan  = true;

		public const byte  InputModeA = 0;
		public const byte InputModeB = 0;
		public const bool PovEnabledA = true;
		public const bool PovEnabledB = true;

		private int[] player1Keys,player2Keys;

		public bool sound = true;


		public Configurator ()
		{
		}

		public void SetPlayerKeys (int[] player1, int[] player2)
		{
			// Stores the array references, not copies, so later changes to the caller's arrays
			// show through the getters.
			player1Keys = player1;
			player2Keys = player2;
		}

		/// <summary>
		/// Returns null until SetPlayerKeys has been called, and the same holds for the player 2
		/// getter.
		/// </summary>
		public int[] GetPlayer1Keys ()
		{
			return player1Keys;
		}
		public int[] GetPlayer2Keys ()
		{
			return player2Keys;
		}
		 
    }
}
