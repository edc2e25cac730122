/*
 * Packs and unpacks ints, 16-bit values and bools in signed byte arrays, most significant byte
 * first, for save states. Writers do nothing and readers return 0 or false when the value would
 * not fit at offset.
 */
namespace Phoenix.Machine.Utils
{
    public class EmulatorUtils
    {
        public static void IntToByteArray(sbyte[] buffer, int i, int offset)
        {
            if (offset < 0 || buffer == null || ((offset + 3) >= buffer.Length))
            {
                return;
            }
            // Most significant byte first; casting the masked value to sbyte wraps 128..255 to
            // negative values.
            buffer[offset] = (sbyte)(((i >> 24) & 0xFF));
            buffer[1 + offset] = (sbyte)(((i >> 16) & 0xFF));
            buffer[2 + offset] = (sbyte)(((i >> 8) & 0xFF));
            buffer[3 + offset] = (sbyte)(((i >> 0) & 0xFF));
        }

        public static void ShortToByteArray(sbyte[] buffer, int i, int offset)
        {
            if (offset < 0 || buffer == null || ((offset + 1) >= buffer.Length))
            {
                return;
            }
            buffer[offset] = (sbyte)(((i >> 8) & 0xFF));
            buffer[1 + offset] = (sbyte)(((i >> 0) & 0xFF));
        }

        public static void BoolToByteArray(sbyte[] buffer, bool b, int offset)
        {
            if (offset < 0 || buffer == null || offset >= buffer.Length)
            {
                return;
            }
            buffer[offset] = (b) ? (sbyte)1 : (sbyte)0;
        }

        public static int IntFromByteArray(sbyte[] buffer, int offset)
        {
            if (buffer == null || (offset + 3) >= buffer.Length)
            {
                return 0;
            }
            // Masking each byte with 0xFF undoes sign extension before the shift, so a stored -1
            // reads back as 255.
            return (((buffer[offset] & 0xFF) << 24) |
                ((buffer[offset + 1] & 0xFF) << 16) |
                ((buffer[offset + 2] & 0xFF) << 8) |
                (buffer[offset + 3] & 0xFF));
        }

        public static int ShortFromByteArray(sbyte[] buffer, int offset)
        {
            if (buffer == null || (offset + 1) >= buffer.Length)
            {
                return 0;
            }
            return (((buffer[offset] & 0xFF) << 8) | (buffer[offset + 1] & 0xFF));
        }

        public static bool BoolFromByteArray(sbyte[] buffer, int offset)
        {
            if (buffer == null || offset >= buffer.Length)
            {
                return false;
            }
            return ((buffer[offset] & 0xFF) != 0) ? true : false;
        }

    }
}
