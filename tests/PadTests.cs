using Xunit;

namespace Phoenix.Tests
{
    public class PadTests
    {
        // IODevice.BUTTON order: A, B, C, X, Y, Z, START, MODE, UP, DOWN, LEFT, RIGHT; 1 = pressed.
        static byte[] Pad(string pressed)
        {
            var names = new[] { "A", "B", "C", "X", "Y", "Z", "START", "MODE", "UP", "DOWN", "LEFT", "RIGHT" };
            var pad = new byte[12];
            foreach (var b in pressed.Split(' '))
                pad[System.Array.IndexOf(names, b)] = 1;
            return pad;
        }

        // pad.s stores, per pad, the button bits (low six) read with TH high, TH low, TH low after
        // two more TH pulses, and TH high after them: the last two read as the first two only
        // while 6-button mode is off.
        static int[] Reads(Machine m)
        {
            var r = new int[8];
            for (int i = 0; i < 8; i++)
                r[i] = m.Genesis.getByteAt(0xFF0010 + i) & 0x3F;
            return r;
        }

        [Fact]
        public void BothPadsReadThroughTheDataPortsWithThHighAndLow()
        {
            var m = Machine.Load("pad");
            m.Frames(1);
            // Nothing pressed: TH high 1CBRLDU all set, TH low 0SA00DU.
            Assert.Equal(new[] { 0x3F, 0x33, 0x33, 0x3F, 0x3F, 0x33, 0x33, 0x3F }, Reads(m));

            // X, Y, Z and MODE are read only by a 6-button pad, which powerOn leaves off.
            m.Genesis._input.UpdateGamePads(Pad("A C UP RIGHT X Y Z MODE"), Pad("B START DOWN LEFT"));
            m.Frames(1);
            // Pad 1: TH high loses C (bit 5), RIGHT (3), UP (0); TH low loses A (4), UP (0).
            // Pad 2: TH high loses B (4), LEFT (2), DOWN (1); TH low loses START (5), DOWN (1).
            Assert.Equal(new[] { 0x16, 0x22, 0x22, 0x16, 0x29, 0x11, 0x11, 0x29 }, Reads(m));
        }
    }
}
