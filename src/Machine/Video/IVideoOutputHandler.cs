/*
 * Contract for the output frame buffer: size, int pixel data, resizing, swapping in a buffer, or
 * linking an outside one.
 */
namespace Phoenix.Machine.Video
{
    public interface IVideoOutputHandler
    {
        int WIDTH { get; }
        int HEIGHT { get; }
        int[] DATA { get; }
        void Reset();
        void Resize(int width, int height);
        void SetBuffer(int[] ibuffer, bool filtered);
        void Link(int[] buffer, int width, int height);
    }
}
