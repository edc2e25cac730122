/*
 * Loading cartridges (plain, SMD, protected package), the header rules behind it, and reading
 * memory through getByteAt / getValueAt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Phoenix.Machine.Utils;
using Xunit;

namespace Phoenix.Tests
{
    /// <summary>Image building and reference sums for the cartridge and state tests.</summary>
    static class Img
    {
        /// <summary>
        /// Returns a copy, so several variants can come from one cartridge without changing it.
        /// Each char is written as one byte (its low 8 bits), starting at index at, which lets
        /// "\xNN" escapes put raw byte values into the image.
        /// </summary>
        public static byte[] Patch(byte[] image, int at, string text)
        {
            var copy = (byte[])image.Clone();
            for (int i = 0; i < text.Length; i++) copy[at + i] = (byte)text[i];
            return copy;
        }

        // Sum of the big-endian words from 0x200, as the header's checksum is defined.
        public static int Checksum(byte[] d)
        {
            int sum = 0;
            // Even offsets are the high byte of a word and odd offsets the low byte, so bytes
            // 0x12, 0x34 add 0x1234. Int wrap-around on a large image would not change the result,
            // because only the low 16 bits are kept.
            for (int i = 512; i < d.Length; i++) sum += (i & 1) == 0 ? d[i] << 8 : d[i];
            return sum & 0xFFFF;
        }

        /// <summary>
        /// A bitwise CRC-32 written apart from Phoenix.Machine.Utils.Crc32, so ROMCrc32 is checked
        /// against a second computation. 0u - (c &amp; 1) is all ones when the low bit is set and
        /// zero otherwise, so the polynomial is XORed in only then. The tests pass from = 512, so
        /// the bytes before 0x200 are left out.
        /// </summary>
        public static int Crc32(byte[] d, int from)
        {
            uint c = 0xFFFFFFFF;
            for (int i = from; i < d.Length; i++)
            {
                c ^= d[i];
                for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320 & (0u - (c & 1)));
            }
            return (int)~c;
        }

        /// <summary>
        /// DecodeRom has to be set before loadGame reads the image. The assertion's message is the
        /// logger output, so a failed load shows why it failed.
        /// </summary>
        public static Machine Run(byte[] image, bool decodeRom = false)
        {
            var m = new Machine();
            m.Genesis.DecodeRom = decodeRom;
            Assert.True(m.Genesis.loadGame(image), string.Join("\n", m.Logger.Lines));
            return m;
        }

        /// <summary>
        /// Casts to RomManager to reach members such as rom_end_address, correctChecksum and the
        /// bram fields that the tests below assert on.
        /// </summary>
        public static RomManager Rom(this Machine m) { return (RomManager)m.Genesis._rom; }
    }

    public class CartridgeTests
    {
        [Fact]
        public void CartridgeLoadsWithHeaderFixedChecksumAndCrcAndRunsFromResetVector()
        {
            byte[] bin = Machine.Cart("counter");
            var m = Img.Run(bin);
            var rom = m.Rom();
            Assert.Equal("SEGA MEGA DRIVE", rom.ROM_MACHINE);
            Assert.Equal("(C)TEST 2026.DEC", rom.ROM_COPYRIGHT);
            Assert.Equal("TEST CARTRIDGE", m.Genesis._rom.GameName);
            // rom_end_address is the index of the last byte, not the length.
            Assert.Equal(bin.Length - 1, rom.rom_end_address);
            Assert.False(m.Genesis._rom.SaveRam);
            Assert.True(m.Genesis.ntsc_mode);
            // The header says 0: the computed sum replaces it, also in the 68000's view of the ROM.
            int sum = Img.Checksum(bin);
            // Guards the test itself: a sum of 0 would match the header's 0 and prove nothing.
            Assert.NotEqual(0, sum);
            Assert.False(rom.correctChecksum);
            Assert.Equal(sum, rom.rom_checksum);
            Assert.Equal(sum, m.Genesis.getValueAt(0x18E));
            Assert.Equal(Img.Crc32(bin, 512), m.Genesis._rom.ROMCrc32);
            m.Frames(5);
            // The range leaves one frame of slack for when the cartridge's counting starts.
            Assert.InRange(m.Long(0xFF0000), 4, 5);
            Assert.True(m.Long(0xFF0004) > 100);
        }

        [Fact]
        public void RightChecksumIsKeptAndSaveRamDeclarationIsRead()
        {
            byte[] bin = Machine.Cart("counter");
            int sum = Img.Checksum(bin);
            // Writes the real sum big-endian into the header field, so correctChecksum comes out
            // true and the value is kept.
            bin[0x18E] = (byte)(sum >> 8);
            bin[0x18F] = (byte)sum;
            // SRAM on odd bytes 0x200001..0x20FFFF: the start is taken down to an even address.
            bin = Img.Patch(bin, 0x1B0, "RA\xF8\x20\0\x20\0\x01\0\x20\xFF\xFF");
            var rom = Img.Run(bin).Rom();
            Assert.True(rom.correctChecksum);
            Assert.Equal(sum, rom.rom_checksum);
            Assert.True(rom.SaveRam);
            Assert.Equal(0x200000, rom.bram_start);
            Assert.Equal(0x20FFFF, rom.bram_end);
            Assert.Equal(0x10000, rom.bram_size);
        }

        [Theory]
        [InlineData("U  ", "DOMESTIC NAME", true, 0xA1, "TEST CARTRIDGE")]
        [InlineData("J  ", "DOMESTIC NAME", true, 0x21, "DOMESTIC NAME")]
        [InlineData("E  ", "DOMESTIC NAME", false, 0xE1, "TEST CARTRIDGE")]
        [InlineData("JUE", "DOMESTIC NAME", true, 0xA1, "TEST CARTRIDGE")]
        // A domestic name in Shift-JIS is not shown; the overseas one is.
        [InlineData("J  ", "\x82\xA0\x82\xA2\x82\xA4", true, 0x21, "TEST CARTRIDGE")]
        public void RegionSetsModeVersionRegisterAndShownName(string region, string domestic, bool ntsc, int version, string name)
        {
            // The region code takes the first three bytes at 0x1F0. The domestic name at 0x120 is
            // padded to its 48-byte field, so no trace of the cartridge's own name is left.
            byte[] bin = Img.Patch(Machine.Cart("counter"), 0x1F0, region);
            bin = Img.Patch(bin, 0x120, domestic.PadRight(48));
            var m = Img.Run(bin);
            Assert.Equal(ntsc, m.Genesis.ntsc_mode);
            // The cases show what the version byte holds: bit 7 is clear only for "J  " (0x21),
            // and bit 6 is set only for "E  " (0xE1), the one case without NTSC. "JUE" gives the
            // same 0xA1 as "U  ".
            Assert.Equal(version, m.Genesis.getByteAt(0xA10001));
            Assert.Equal(name, m.Genesis._rom.GameName);
        }

        [Fact]
        public void FilesThatAreNotCartridgesAreRefusedAndLogged()
        {
            byte[] bin = Machine.Cart("counter");
            // One image keeps only its first 512 bytes. The other has the 'S' that the memory test
            // expects at 0x100 changed to 'X'.
            byte[][] bad = { bin.Take(512).ToArray(), Img.Patch(bin, 0x100, "XEGA") };
            foreach (var data in bad)
            {
                var m = new Machine();
                Assert.False(m.Genesis.loadGame(data));
                Assert.False(m.Genesis._rom.ROMLoaded);
                Assert.Contains(m.Logger.Lines, l => l.StartsWith("ERROR") && l.Contains("not a valid"));
            }
        }

        [Fact]
        public void SmdImageIsDeinterleavedAndRuns()
        {
            // Two 16 KB blocks; the padding carries a pattern so both blocks' order is checked.
            byte[] bin = Machine.Cart("counter");
            byte[] padded = new byte[32768];
            // Each padding byte is (i * 31 + 7) cut to 8 bits, so the blocks differ and a swapped
            // order would show.
            for (int i = 0; i < padded.Length; i++) padded[i] = i < bin.Length ? bin[i] : (byte)(i * 31 + 7);
            byte[] smd = new byte[512 + padded.Length];
            smd[0] = 2; smd[1] = 3; smd[8] = 0xAA; smd[9] = 0xBB;
            for (int b = 0; b < padded.Length; b += 16384)
                for (int j = 0; j < 8192; j++)
                {
                    // Within each 16 KB block the first 8 KB holds the odd bytes and the second 8
                    // KB the even bytes. For example, padded[b + 1] goes to smd[512 + b] and
                    // padded[b] goes to smd[512 + b + 8192].
                    smd[512 + b + j] = padded[b + 2 * j + 1];
                    smd[512 + b + 8192 + j] = padded[b + 2 * j];
                }
            var m = Img.Run(smd);
            Assert.True(m.Rom().isSMD);
            Assert.Equal("TEST CARTRIDGE", m.Genesis._rom.GameName);
            Assert.Equal(Img.Crc32(padded, 512), m.Genesis._rom.ROMCrc32);
            // The last word of the second block has to be back at 0x7FFE in its original order.
            Assert.Equal(padded[0x7FFE] << 8 | padded[0x7FFF], m.Genesis.getValueAt(0x7FFE));
            m.Frames(5);
            Assert.InRange(m.Long(0xFF0000), 4, 5);
        }

        // The package layout decryptROM reads: a 96-byte header (magic, decoded size, data size, key
        // seed, image size 0, ...), then the byte-swapped image as LZSS data (literals only here)
        // XORed with the key stream of the code's own scramble.
        static byte[] Package(byte[] image, uint seed, int declaredSizeDelta = 0)
        {
            var lz = new List<byte>();
            for (int i = 0; i < image.Length; i++)
            {
                // A 0xFF flag byte comes before every eight data bytes, marking all eight as
                // literals.
                if (i % 8 == 0) lz.Add(0xFF);
                // i ^ 1 swaps each byte pair: image[1], image[0], image[3], image[2] and so on.
                lz.Add(image[i ^ 1]);
            }
            byte[] data = lz.ToArray();
            var rm = new RomManager(new TestLogger(), null);
            var flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            typeof(RomManager).GetMethod("resetEncoder", flags).Invoke(rm, new object[] { seed });
            // resetEncoder and scramble are private, so they are reached by reflection. scramble's
            // result is not used and data is appended to the header afterwards, so this relies on
            // scramble changing data in place.
            typeof(RomManager).GetMethod("scramble", flags).Invoke(rm, new object[] { data, 0, data.Length });
            byte[] header = new byte[96];
            ((byte[])typeof(RomManager).GetField("CLOADER_MAGIC", flags).GetValue(null)).CopyTo(header, 0);
            // BitConverter writes these fields in the machine's byte order. declaredSizeDelta
            // makes the stated decoded size disagree with the real image, which the refusal test
            // uses.
            BitConverter.GetBytes(image.Length + declaredSizeDelta).CopyTo(header, 8);
            BitConverter.GetBytes(data.Length).CopyTo(header, 12);
            BitConverter.GetBytes(seed).CopyTo(header, 16);
            return header.Concat(data).ToArray();
        }

        [Fact]
        public void ProtectedPackageLoadsWithDecodeRomOn()
        {
            byte[] bin = Machine.Cart("counter");
            var m = Img.Run(Package(bin, 0x5A17C3E9), decodeRom: true);
            Assert.Equal("TEST CARTRIDGE", m.Genesis._rom.GameName);
            Assert.Equal(Img.Crc32(bin, 512), m.Genesis._rom.ROMCrc32);
            m.Frames(5);
            Assert.InRange(m.Long(0xFF0000), 4, 5);
        }

        [Fact]
        public void PackageIsRefusedWithWrongSizeOrDecodeRomOff()
        {
            byte[] bin = Machine.Cart("counter");
            // The first case states a size two bytes too large with decoding on. The second is a
            // correct package with DecodeRom off. Both loads have to fail and log an ERROR line.
            foreach (var (data, decode) in new[] { (Package(bin, 7, 2), true), (Package(bin, 7), false) })
            {
                var m = new Machine();
                m.Genesis.DecodeRom = decode;
                Assert.False(m.Genesis.loadGame(data));
                Assert.Contains(m.Logger.Lines, l => l.StartsWith("ERROR"));
            }
        }

        [Fact]
        public void MemoryReadsAreBigEndianAndCanReadHexDigitsAsDecimal()
        {
            var m = Machine.Load("counter");
            m.Frames(18);
            var g = m.Genesis;
            Assert.Equal('S', g.getByteAt(0x100));
            // With only an address, getValueAt reads one big-endian 16-bit word: 'S' is 0x53 and
            // the next byte 0x45 gives 0x5345. A false second argument reads 32 bits.
            Assert.Equal(0x5345, g.getValueAt(0x100));
            Assert.Equal(0x53454741, g.getValueAt(0x100, false));
            int count = g.getValueAt(0xFF0000, false);
            Assert.InRange(count, 17, 18);
            // The counter stays below 0x100, so the low word and the low byte both equal the full
            // long, and the high word is 0.
            Assert.Equal(count, g.getValueAt(0xFF0002));
            Assert.Equal(count, g.getByteAt(0xFF0003));
            Assert.Equal(0, g.getValueAt(0xFF0000));
            // 0x00000202 (the reset vector) and 0x0011 or 0x0012 read as 202 and 11 or 12.
            Assert.Equal(202, g.getValueAt(4, false, false));
            // With count 18 (0x12) the formula gives 1 * 10 + 2 = 12. It holds only while both hex
            // digits are at most 9, which is true for 17 (0x11) and 18.
            Assert.Equal(count / 16 * 10 + count % 16, g.getValueAt(0xFF0002, true, false));
        }
    }
}
