/*
 * Sets up NTSC timing: a 53693175 master clock at 60 Hz, 262 lines, 224 shown.
 */
namespace Phoenix
{
    public class NTSC : BaseGenesisMachine
    {
        public NTSC()
            : base()
        {
            CLOCK = 53693175;
            HZ = 60;
            SCANLINES = 262;
            DISPLAY_LINES = 224;
            // 53693175/7/60/262 is about 487.9, truncated to 487; dividing by 15 instead gives
            // 227.
            CLOCK_PER_LINE = (int)(CLOCK / 7.0 / HZ / SCANLINES);
            CLOCK_PER_LINE_Z80 = (int)(CLOCK / 15.0 / HZ / SCANLINES); 
            SIZE = new ScreenSize();
            SIZE.height = DISPLAY_LINES;
        }
    }
}
