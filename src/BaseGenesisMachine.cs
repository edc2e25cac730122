/*
 * Abstract holder for a machine's timing figures and screen size, readable anywhere but set only
 * from within the assembly.
 */
namespace Phoenix
{
	public abstract class BaseGenesisMachine
	{
		public double CLOCK { get;  internal set; }
		public int CLOCK_PER_LINE {get;  internal set;}
		public int CLOCK_PER_LINE_Z80 {get;  internal set;}
		public int SCANLINES {get;  internal set;}
		public int DISPLAY_LINES {get;  internal set;}
		public int HZ {get;  internal set;}
		public ScreenSize SIZE {get;  internal set;}

		public class ScreenSize
		{
			/// <summary>
			/// Stays 0 until assigned, while width starts at 320.
			/// </summary>
			public int height;
			public int width=320;
		}
	}
}
