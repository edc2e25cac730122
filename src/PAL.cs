/*
 * Sets up PAL timing: a 53203424 master clock at 50 Hz, 312 lines, 240 shown.
 */
namespace Phoenix
{
    public class PAL : BaseGenesisMachine
    {
        public PAL()
            : base()
        {
            CLOCK = 53203424;
            HZ = 50;
            SCANLINES = 312;
            DISPLAY_LINES = 240;
            // 53203424/7/50/312 is about 487.2, truncated to 487; dividing by 15 instead gives
            // 227.
            CLOCK_PER_LINE = (int)(CLOCK / 7.0 / HZ / SCANLINES);
            CLOCK_PER_LINE_Z80 = (int)(CLOCK / 15.0 / HZ / SCANLINES);            
            SIZE = new ScreenSize();
            SIZE.height = DISPLAY_LINES;
        }
    }
}
