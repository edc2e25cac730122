/*
 * The front end's part for the tests: a logger that records, a video handler that keeps the frame
 * GenesisScreen links to it, and a Genesis built and loaded the way a front end does it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Phoenix.Machine;
using Phoenix.Machine.Genesis;
using Phoenix.Machine.Sound;
using Phoenix.Machine.Video;
using Phoenix.Output;

namespace Phoenix.Tests
{
    /// <summary>
    /// Keeps every log call as a line, the level or EXCEPTION first, so tests can inspect them.
    /// </summary>
    public class TestLogger : IMachineLogger
    {
        public readonly List<string> Lines = new List<string>();
        public void Log(LOG_LEVEL level, string msg) { Lines.Add(level + ": " + msg); }
        public void Log(Exception e) { Lines.Add("EXCEPTION: " + e.Message); }
    }

    /// <summary>
    /// DATA is whichever buffer was linked or set last; WIDTH and HEIGHT change only through Link.
    /// </summary>
    public class TestVideo : IVideoOutputHandler
    {
        public int WIDTH { get; private set; }
        public int HEIGHT { get; private set; }
        public int[] DATA { get; private set; }
        public void Reset() { }
        public void Resize(int width, int height) { }
        public void SetBuffer(int[] ibuffer, bool filtered) { DATA = ibuffer; }
        public void Link(int[] buffer, int width, int height) { DATA = buffer; WIDTH = width; HEIGHT = height; }
    }

    public class Machine
    {
        public readonly TestLogger Logger = new TestLogger();
        public readonly TestVideo Video = new TestVideo();
        public readonly Configurator Conf = new Configurator();
        public readonly Genesis Genesis;
        public readonly string WorkDir;

        /// <summary>
        /// With no workDir, each machine gets a new unique temporary folder. Passing an earlier
        /// machine's WorkDir lets a new boot find the files, such as battery RAM and save states,
        /// that the earlier one wrote there.
        /// </summary>
        public Machine(string workDir = null)
        {
            WorkDir = workDir ?? Path.Combine(Path.GetTempPath(), "phoenix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(WorkDir);
            // Gives each of the two players twelve distinct key codes, one for each button.
            Conf.SetPlayerKeys(new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, new[] { 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32 });
            Genesis = new Genesis(Conf, Logger, new OpenALSoundOutputHandler(), Video);
            Genesis.setWorkingDir(WorkDir);
        }

        public static byte[] Cart(string name)
        {
            return File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "carts", name + ".bin"));
        }

        public static Machine Load(string name, string workDir = null)
        {
            var m = new Machine(workDir);
            if (!m.Genesis.loadGame(Cart(name)))
                throw new InvalidOperationException("cartridge " + name + " did not load");
            return m;
        }

        public void Frames(int count)
        {
            // Both flags stay false here. Tests pass the first flag as true to skip rendering and
            // the second as true for a frame that plays no sound.
            for (int i = 0; i < count; i++)
                Genesis.update(false, false);
        }

        public int Long(int address)
        {
            // The false form reads the 32-bit value that the tests compare as a long, where the
            // one-argument call reads a word.
            return Genesis.getValueAt(address, false);
        }
    }
}
