/*
 * Runs the Example front end as a separate `dotnet` process on cartridges and checks what it
 * leaves on disk: the PPM picture, the wave file that OpenAL Soft writes, the exit code and
 * stderr, and the battery RAM files. Each test works in its own temporary directory, and every run
 * in that directory rewrites the same alsoft.conf and out.wav.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Phoenix.Tests
{
    public class ExampleTests
    {
        private static (int exit, string err) Run(string dir, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            foreach (string a in args)
                start.ArgumentList.Add(a);
            // The wave driver turns the sound output into out.wav in the test's directory, so the
            // audio can be checked without a sound device.
            File.WriteAllText(Path.Combine(dir, "alsoft.conf"), "[general]\ndrivers = wave\n[wave]\nfile = " + Path.Combine(dir, "out.wav") + "\n");
            start.Environment["ALSOFT_CONF"] = Path.Combine(dir, "alsoft.conf");
            using (var p = Process.Start(start))
            {
                // Stdout is drained in the background, without being awaited, so a full stdout
                // pipe cannot stall the child while stderr is read to its end.
                p.StandardOutput.ReadToEndAsync();
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, err);
            }
        }

        /// <summary>
        /// The PPM header length is not parsed. The 320x240 RGB raster is taken as the last bytes
        /// of the file, so (8, 16) is at d.Length - 224 * 960 + 24.
        /// </summary>
        private static byte[] Pixel(string ppm, int x, int y)
        {
            byte[] d = File.ReadAllBytes(ppm);
            int i = d.Length - (240 - y) * 320 * 3 + x * 3;
            return new[] { d[i], d[i + 1], d[i + 2] };
        }

        [Fact]
        public void ExampleRunsACartridgeAndWritesItsPictureAndSound()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string rom = Path.Combine(AppContext.BaseDirectory, "carts", "show.bin");
            string plain = Path.Combine(dir, "plain.ppm"), held = Path.Combine(dir, "held.ppm");

            Assert.Equal(0, Run(dir, rom, "20", plain).exit);
            Assert.Equal(new byte[] { 224, 224, 224 }, Pixel(plain, 8, 16));
            Assert.Equal(new byte[] { 0, 0, 224 }, Pixel(plain, 100, 100));
            // (length / 4) - 17 floats means every 4-byte value after the first 68 bytes; the
            // values are read below as 32-bit floats, and one above 0.05 shows the sound was not
            // silent.
            float[] wav = Array.ConvertAll(new int[(int)new FileInfo(Path.Combine(dir, "out.wav")).Length / 4 - 17], i => 0f);
            Buffer.BlockCopy(File.ReadAllBytes(Path.Combine(dir, "out.wav")), 68, wav, 0, wav.Length * 4);
            Assert.Contains(wav, v => Math.Abs(v) > 0.05f);

            // Holding B turns the pixel at (100, 100) from blue to red, which shows the button
            // argument reaches the cartridge.
            Assert.Equal(0, Run(dir, rom, "20", held, "BTN_B").exit);
            Assert.Equal(new byte[] { 224, 0, 0 }, Pixel(held, 100, 100));

            // A file that is not a cartridge must give a nonzero exit and this message on stderr.
            var bad = Run(dir, Path.Combine(AppContext.BaseDirectory, "Phoenix.dll"), "5", plain);
            Assert.NotEqual(0, bad.exit);
            Assert.Contains("not a valid Genesis/MegaDrive Rom", bad.err);
        }

        [Fact]
        public void ExampleStoresBatteryRamOnPowerOffInAFolderForEachCartridge()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            foreach (string cart in new[] { "sram", "eeprom" })
            {
                string rom = Path.Combine(dir, cart + ".bin");
                File.Copy(Path.Combine(AppContext.BaseDirectory, "carts", cart + ".bin"), rom);
                Assert.Equal(0, Run(dir, rom, "10", Path.Combine(dir, cart + ".ppm")).exit);
            }
            // The two copied cartridges must leave exactly two .brm files anywhere under the
            // directory.
            Assert.Equal(2, Directory.GetFiles(dir, "*.brm", SearchOption.AllDirectories).Length);
        }
    }
}
