/*
 * Counter tables read by VDP.read_hv_cnt. hCounter40 and hCounter32 are indexed by the 68000 cycles
 * since the line began (one line is 488 cycles; the last entry serves beyond) and give the 8-bit H
 * counter at that point: H40 counts 0x00-0xB6 then 0xE4-0xFF over the line's 420 pixel clocks,
 * H32 0x00-0x93 then 0xE9-0xFF over 342, one step every two pixel clocks. vCounter gives the 8-bit V
 * counter of each scanline: 0x00-0xEA, then 0xE5-0xFF for the rest of a 262-line frame, and past
 * line 262 the PAL sequence (0x00-0xFF, 0x00-0x02, then 0xCA-0xFF).
 */
namespace Phoenix.Machine.Genesis
{
    public static class Constants
    {
        private const int LINE_CYCLES = 488;

        public static readonly int[] hCounter40 = makeHCounter(0xB6, 0xE4);
        public static readonly int[] hCounter32 = makeHCounter(0x93, 0xE9);
        public static readonly int[] vCounter = new int[313];

        static Constants()
        {
            for (int line = 0; line < vCounter.Length; line++)
            {
                if (line <= 0xEA)
                    vCounter[line] = line;
                else if (line < 262)
                    vCounter[line] = 0xE5 + (line - 0xEB);
                else
                    vCounter[line] = 0xCA + (line - 259);
            }
        }

        private static int[] makeHCounter(int lastBeforeJump, int firstAfterJump)
        {
            int steps = lastBeforeJump + 1 + 0x100 - firstAfterJump;
            int[] table = new int[LINE_CYCLES + 1];
            for (int cycles = 0; cycles < table.Length; cycles++)
            {
                int step = cycles * steps / LINE_CYCLES;
                if (step >= steps)
                    step = steps - 1;
                table[cycles] = (step <= lastBeforeJump) ? step : firstAfterJump + step - lastBeforeJump - 1;
            }
            return table;
        }
    }
}
