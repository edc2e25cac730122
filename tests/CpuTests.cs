/*
 * 68000 instruction cases (issue 18), run by the cpu cartridge: case n keeps its result long at
 * 0xFF0000 + 8n and the SR word after it at +4. The expected values follow the 68000 rules.
 */
using Xunit;

namespace Phoenix.Tests
{
    public class CpuTests
    {
        private static Machine Run()
        {
            var m = Machine.Load("cpu");
            m.Frames(3);
            return m;
        }

        private static void Case(Machine m, int n, uint result, int sr)
        {
            Assert.Equal(result.ToString("X8"), ((uint)m.Long(0xFF0000 + 8 * n)).ToString("X8"));
            Assert.Equal(sr.ToString("X4"), m.Genesis.getValueAt(0xFF0004 + 8 * n).ToString("X4"));
        }

        // ADDX.L 0x0000FFFF + 0xFFFF0000 + X wraps to 0: X and C set, Z kept. SUBX.L and NEGX.L of
        // zeros with X set borrow: 0xFFFFFFFF, X, N and C set, Z cleared.
        [Fact]
        public void ExtendedLongArithmeticTakesTheExtendBitIntoCarry()
        {
            var m = Run();
            Case(m, 0, 0, 0x2715);
            Case(m, 1, 0, 0x2715);
            Case(m, 2, 0xFFFFFFFF, 0x2719);
            Case(m, 3, 0xFFFFFFFF, 0x2719);
            Case(m, 4, 0xFFFFFFFF, 0x2719);
        }

        // ASL by 1 that moves a 1 into the sign bit sets V (and N) for each size.
        [Fact]
        public void ArithmeticShiftLeftSetsOverflowWhenTheSignBitChanges()
        {
            var m = Run();
            Case(m, 5, 0x12345680, 0x270A);
            Case(m, 6, 0x12348000, 0x270A);
            Case(m, 7, 0x80000000, 0x270A);
        }

        // In the 33-bit ring of X and the long, a rotate by 32 is one step the other way.
        [Fact]
        public void LongRotateThroughExtendByThirtyTwo()
        {
            var m = Run();
            Case(m, 8, 0x40000000, 0x2711);
            Case(m, 9, 0x00000002, 0x2711);
        }

        // CHK of word -1 against 10 traps with N set, 5 against -1 traps with N clear, 5 against
        // 10 does not trap; the handler logs each stacked SR.
        [Fact]
        public void ChkComparesSignedWords()
        {
            var m = Run();
            Assert.Equal(0x2708, m.Genesis.getValueAt(0xFF0060));
            Assert.Equal(0x2700, m.Genesis.getValueAt(0xFF0062));
            Assert.Equal(0xFF0064, m.Long(0xFF0058));
        }

        // STOP #0x0004 from supervisor mode waits in user mode, on the user stack, until the VBlank;
        // STOP in user mode, with C set, traps as a privilege violation and leaves SR as it was.
        [Fact]
        public void StopIsPrivilegedAndMayEnterUserMode()
        {
            var m = Run();
            Assert.Equal(0x0004, m.Genesis.getValueAt(0xFF0070));
            Assert.Equal(0xFFFD00, m.Long(0xFF0074));
            Assert.Equal(0x0001, m.Genesis.getValueAt(0xFF0072));
        }
    }
}
