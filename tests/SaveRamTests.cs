using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Phoenix.Tests
{
    public class SaveRamTests
    {
        // Lets update run in a loop on another thread, as a front end does, while powerOff is
        // called from this one, once the cartridge has run its first frame.
        static void PowerOffWhileRunning(Machine m)
        {
            int frames = 0;
            bool stop = false;
            var loop = new Thread(() => { while (!Volatile.Read(ref stop)) { m.Genesis.update(false, true); Interlocked.Increment(ref frames); } });
            loop.Start();
            while (Volatile.Read(ref frames) < 2) Thread.Sleep(1);
            Assert.True(System.Threading.Tasks.Task.Run(m.Genesis.powerOff).Wait(10000), "powerOff did not return");
            Volatile.Write(ref stop, true);
            loop.Join();
        }

        [Fact]
        public void BatteryRamIsKeptAfterItsDelayOnSavingAStateAndOnPowerOff()
        {
            string dir = Path.Combine(Path.GetTempPath(), "phoenix-" + Guid.NewGuid().ToString("N"));
            // Each boot of sram.s adds one to the byte at 0x200001 and writes (offset >> 3) & 0xFF
            // at offsets 2 to 0x7FF: every byte value in each of the 8 positions of the file's
            // scrambling, so all of it comes back only if no byte value ends the load.
            var m = Machine.Load("sram", dir);
            m.Frames(70);   // the file is written SRAM_SAVE_DELAY frames after the game writes it
            m = Machine.Load("sram", dir);
            for (int i = 2; i < 0x800; i++)
                Assert.True(((i >> 3) & 0xFF) == m.Genesis.getByteAt(0x200000 + i), "battery RAM offset " + i);
            m.Frames(1);
            Assert.Equal(2, m.Genesis.getByteAt(0x200001));
            Assert.True(m.Genesis.saveState(Path.Combine(dir, "state.jst")));
            m = Machine.Load("sram", dir);
            m.Frames(1);
            Assert.Equal(3, m.Genesis.getByteAt(0x200001));
            PowerOffWhileRunning(m);
            m = Machine.Load("sram", dir);
            m.Frames(1);
            Assert.Equal(4, m.Genesis.getByteAt(0x200001));
            Assert.Single(Directory.GetFiles(dir, "*.brm", SearchOption.AllDirectories));
        }

        [Fact]
        public void EepromAnswersAndKeepsTheByteTheCartridgeWrote()
        {
            // eeprom.s reads word address 0 into 0xFF0000, writes it back plus one, and leaves the
            // OR of the acknowledge levels at 0xFF0001 and 1 at 0xFF0002 when done.
            var m = Machine.Load("eeprom");
            m.Frames(70);
            Assert.Equal(1, m.Genesis.getByteAt(0xFF0002));
            Assert.Equal(0, m.Genesis.getByteAt(0xFF0001));
            m = Machine.Load("eeprom", m.WorkDir);
            m.Frames(1);
            Assert.Equal(1, m.Genesis.getByteAt(0xFF0000));
        }

        [Fact]
        public void SramSwitchAtA130F1MapsBatteryRamOverTheRom()
        {
            // bank.s padded to 4 MB with 0x99, its header given battery RAM at 0x200001-0x203FFF
            byte[] rom = new byte[0x400000];
            Array.Fill(rom, (byte)0x99);
            Machine.Cart("bank").CopyTo(rom, 0);
            new byte[] { (byte)'R', (byte)'A', 0xF8, 0x20, 0, 0x20, 0, 0x01, 0, 0x20, 0x3F, 0xFF }.CopyTo(rom, 0x1B0);
            var m = new Machine();
            Assert.True(m.Genesis.loadGame(rom));
            m.Frames(1);
            Assert.Equal(1, m.Genesis.getByteAt(0xFF0006));   // the switch reads back
            Assert.Equal(1, m.Genesis.getByteAt(0xFF0004));   // battery RAM, not the ROM's 0x99
        }

        [Fact]
        public void BatteryRamSwitchedInWithoutAHeaderIsKeptAcrossBoots()
        {
            var m = Machine.Load("bank");
            m.Frames(70);
            m = Machine.Load("bank", m.WorkDir);
            m.Frames(1);
            Assert.Equal(2, m.Genesis.getByteAt(0xFF0004));
        }

        [Fact]
        public void BatteryRamFirstWrittenWithoutAHeaderGrowsForLaterWritesPastItsEnd()
        {
            var m = Machine.Load("grow");
            m.Frames(1);
            Assert.Equal(0x11, m.Genesis.getByteAt(0x200001));
            Assert.Equal(0x2233, m.Genesis.getValueAt(0x200040));
            Assert.Equal(0x44, m.Genesis.getByteAt(0x200081));
        }

        [Fact]
        public void X24C02ShiftsOutTheFirstByteReadMostSignificantBitFirst()
        {
            var chip = new Phoenix.Machine.Utils.X24C0x(Phoenix.Machine.Utils.X24C0x.TYPE.TYPE_X24C02);
            chip.Ram = new sbyte[] { unchecked((sbyte)0xA5) };
            chip.write(2, 1);
            chip.write(2, 0);                       // START: SDA falls while SCL is high
            int read = 0;
            for (int bit = 0; bit < 17; bit++)      // device address 0xA1 (read), its acknowledge, 8 data bits
            {
                int sda = bit < 8 ? (0xA1 >> (7 - bit)) & 1 : 1;
                chip.write(0, sda);
                chip.write(2, sda);                 // the master reads while SCL is high
                if (bit > 8)
                    read = (read << 1) | chip.read();
            }
            Assert.Equal(0xA5, read);
        }
    }
}
