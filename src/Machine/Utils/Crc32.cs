/*
 * Standard CRC-32 (reflected, polynomial 0xEDB88320, initial and final XOR 0xFFFFFFFF) over count
 * bytes from offset; RomManager compares it with known cartridge CRCs.
 */
namespace Phoenix.Machine.Utils
{
    public static class Crc32
    {
        private static readonly uint[] table = new uint[256];

        static Crc32()
        {
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = ((c & 1) != 0) ? (0xEDB88320 ^ (c >> 1)) : (c >> 1);
                table[n] = c;
            }
        }

        public static uint Compute(byte[] data, int offset, int count)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = offset; i < offset + count; i++)
                crc = table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }
    }
}
