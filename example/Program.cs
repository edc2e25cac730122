/*
 * The front end's part, and no more: builds a Genesis with pad key codes, a logger that prints,
 * OpenAL sound and a video handler that keeps the frame, loads a cartridge, runs the frames asked
 * at 60 a second with the named buttons held on pad 1, powers off (storing battery RAM in the
 * folder named after the ROM, beside it) and writes the last frame as a PPM image.
 * Usage: Example ROM FRAMES OUT.ppm [BUTTON,...]   (button names as in IODevice.BUTTON)
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Phoenix.Machine;
using Phoenix.Machine.CPU.Bus;
using Phoenix.Machine.Genesis;
using Phoenix.Machine.Sound;
using Phoenix.Machine.Video;
using Phoenix.Output;

class ConsoleLogger : IMachineLogger
{
    public void Log(LOG_LEVEL level, string msg) { Console.Error.WriteLine(level + ": " + msg); }
    public void Log(Exception e) { Console.Error.WriteLine("EXCEPTION: " + e); }
}

class FrameHandler : IVideoOutputHandler
{
    public int WIDTH { get; private set; }
    public int HEIGHT { get; private set; }
    public int[] DATA { get; private set; }
    public void Reset() { }
    public void Resize(int width, int height) { WIDTH = width; HEIGHT = height; }
    public void SetBuffer(int[] ibuffer, bool filtered) { DATA = ibuffer; }
    public void Link(int[] buffer, int width, int height) { DATA = buffer; WIDTH = width; HEIGHT = height; }
}

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: Example ROM FRAMES OUT.ppm [BUTTON,...]");
            return 2;
        }
        var pad1 = new byte[IODevice.NUM_KEYS];
        if (args.Length > 3)
            foreach (string name in args[3].Split(','))
                pad1[(int)Enum.Parse<IODevice.BUTTON>(name, true)] = 1;

        var conf = new Configurator();
        conf.SetPlayerKeys(new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, new[] { 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32 });
        var video = new FrameHandler();
        var genesis = new Genesis(conf, new ConsoleLogger(), new OpenALSoundOutputHandler(), video);
        // the core names every cartridge's files alike, so each gets a folder of its own beside it
        genesis.setWorkingDir(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), Path.GetFileNameWithoutExtension(args[0])));
        if (!genesis.loadGame(File.ReadAllBytes(args[0])))
            return 1;

        // The frame loop runs on its own thread, as in a front end, so that powerOff (which waits
        // for it to stop the machine, then stores battery RAM) can be called from this one.
        int frames = int.Parse(args[1]), done = 0;
        bool running = true;
        var loop = new Thread(() =>
        {
            var clock = Stopwatch.StartNew();
            while (Volatile.Read(ref running))
            {
                genesis._input.UpdateGamePads(pad1, new byte[IODevice.NUM_KEYS]);
                bool extra = done >= frames;   // past the frames asked: the picture and sound stay
                genesis.update(extra, extra);
                int ahead = Interlocked.Increment(ref done) * 1000 / 60 - (int)clock.ElapsedMilliseconds;
                if (ahead > 0)
                    Thread.Sleep(ahead);
            }
        });
        loop.Start();
        while (Volatile.Read(ref done) < frames)
            Thread.Sleep(10);
        genesis.powerOff();
        Volatile.Write(ref running, false);
        loop.Join();

        using (var file = new BinaryWriter(File.Create(args[2])))
        {
            file.Write(System.Text.Encoding.ASCII.GetBytes("P6\n" + video.WIDTH + " " + video.HEIGHT + "\n255\n"));
            foreach (int pixel in video.DATA)
            {
                file.Write((byte)pixel);
                file.Write((byte)(pixel >> 8));
                file.Write((byte)(pixel >> 16));
            }
        }
        return 0;
    }
}
