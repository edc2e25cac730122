/*
 * Contract for the display: power, clearing, refresh, pushing one scanline of pixels by line, x
 * position, offset and length, TV mode, and timed on-screen messages.
 */
namespace Phoenix.Machine.Video.Interface
{
    public interface IScreen
    {
        void switchON();
        void switchOFF();
        bool renderingFailed();
        void clearScreen();
        void refresh();
        void updateScanline(int[] linepixels, int line, int xpos, int offset, int length);
        void set_60Hz_Mode(bool NTSC_MODE);
        void set_TV_Norm(bool ntsc);
        void drawOSDMessage(string message, int timer);
    }
}
