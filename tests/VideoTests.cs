/*
 * Job 4, run frames and show the picture, on carts/video.s (its header lists what it draws where)
 * and carts/shadow.s (shadow/highlight mode).
 * The frame is 320x240; in 224-line mode display line y is frame row y + 8.
 */
using Xunit;

namespace Phoenix.Tests
{
    public class VideoTests
    {
        // CRAM words as the cart writes them: palette 0 colours 1-7, palette 1 colour 1.
        const int Red = 0x00E, Green = 0x0E0, Blue = 0xE00, Yellow = 0x0EE, Grey = 0x222, Magenta = 0xE0E,
            Seventh = 0x468, Pal1Col1 = 0x8A4;

        // VDP.convertToRGB in RGBA mode: the three 3-bit components sit in the top bits of R (low
        // byte), G and B, alpha 0xFF. 0x8A4 gives R 0x80, G 0xA0, B 0x40.
        static int Rgba(int cram) =>
            unchecked((int)0xFF000000) | (cram & 0xE) << 4 | (cram & 0xE0) << 8 | (cram & 0xE00) << 12;

        static int Pixel(Machine m, int x, int y) => m.Video.DATA[(y + 8) * 320 + x];

        [Fact]
        public void FrameShowsBackgroundPlanesWindowSpriteAndDmaContent()
        {
            var m = Machine.Load("video");
            m.Frames(5);
            Assert.Equal(Rgba(Grey), Pixel(m, 116, 20));      // background colour, nothing drawn
            Assert.Equal(Rgba(Red), Pixel(m, 52, 20));        // plane A tile (DMA-loaded) over plane B
            Assert.Equal(Rgba(Green), Pixel(m, 68, 20));      // plane B tile (DMA-loaded), A transparent
            Assert.Equal(Rgba(Blue), Pixel(m, 84, 20));       // tile made by DMA fill
            Assert.Equal(Rgba(Pal1Col1), Pixel(m, 100, 20));  // tile made by DMA copy, palette 1
            Assert.Equal(Rgba(Yellow), Pixel(m, 28, 4));      // window, top band
            Assert.Equal(Rgba(Grey), Pixel(m, 84, 4));        // plane A is not drawn in the window band
            Assert.Equal(Rgba(Red), Pixel(m, 36, 36));        // plane A starts right of the window column
            Assert.Equal(Rgba(Magenta), Pixel(m, 100, 68));   // sprite over plane A
            // reg 0x11 = 2: the window covers cells 0-3 of the other lines; the last of them too
            Assert.Equal(Rgba(Yellow), Pixel(m, 28, 36));
        }

        [Fact]
        public void DmaFillNearTheTopOfVramWrapsToItsStart()
        {
            var m = Machine.Load("video");
            m.Frames(1);
            // one fill byte at 0xFFFE + 0xF2 lands at 0x00F1; the cart read the word at 0x00F0 back
            Assert.Equal(0x00, m.Genesis.getByteAt(0xFF0030));
            Assert.Equal(0x5A, m.Genesis.getByteAt(0xFF0031));
        }

        [Fact]
        public void ShadowOperatorSpriteDarkensThePixelUnderIt()
        {
            var m = Machine.Load("shadow");
            m.Frames(2);
            Assert.Equal(Rgba(Red), Pixel(m, 68, 20));   // plane A with priority: full colour
            // under the shadow operator: each byte halved
            Assert.Equal((int)((uint)Rgba(Red) >> 1) & 0x7F7F7F7F, Pixel(m, 52, 20));
        }

        [Fact]
        public void InterruptsArriveOncePerFrameAndEveryHintCounterLines()
        {
            var m = Machine.Load("video");
            m.Frames(3);
            int v = m.Long(0xFF0000), h = m.Long(0xFF0004);
            m.Frames(10);
            Assert.Equal(10, m.Long(0xFF0000) - v);
            // reg 0x8A = 15: one HBlank every 16 lines of 224
            Assert.Equal(140, m.Long(0xFF0004) - h);
        }

        [Fact]
        public void HVCounterMovesWithinAndAcrossLines()
        {
            var m = Machine.Load("video");
            m.Frames(3);
            // two reads in a row that the cart kept because their V bytes match
            int pair = m.Long(0xFF0010);
            Assert.NotEqual((pair >> 16) & 0xFF, pair & 0xFF);
            // the reads in the first 8 HBlank handlers of the last frame, 16 lines apart
            int last = -1;
            for (int i = 0; i < 8; i++)
            {
                int v = (m.Long(0xFF0020 + 2 * i) >> 24) & 0xFF;
                if (last >= 0)
                    Assert.InRange(v - last, 15, 17);
                last = v;
            }
        }

        [Fact]
        public void SkipRenderKeepsTheFrame()
        {
            var m = Machine.Load("video");
            m.Frames(5);
            // the cart sets the background to colour 7 at its 30th VBlank, during the skipped frames
            int[] before = (int[])m.Video.DATA.Clone();
            for (int i = 0; i < 30; i++)
                m.Genesis.update(true, false);
            Assert.True(m.Long(0xFF0000) >= 30);
            Assert.Equal(before, m.Video.DATA);
            m.Frames(1);
            Assert.Equal(Rgba(Seventh), Pixel(m, 116, 20));
        }

        [Fact]
        public void LayerSwitchesHideOnlyTheirLayer()
        {
            var m = Machine.Load("video");
            m.Frames(5);
            int[] all = (int[])m.Video.DATA.Clone();
            var g = m.Genesis;
            void Check(System.Action<bool> flip, int x, int y, int hidden, int x2, int y2)
            {
                flip(false);
                m.Frames(2);
                Assert.Equal(Rgba(hidden), Pixel(m, x, y));
                Assert.Equal(all[(y2 + 8) * 320 + x2], Pixel(m, x2, y2));
                flip(true);
            }
            Check(on => g.render_scrollb = on, 68, 20, Grey, 52, 20);     // plane B gone, plane A stays
            Check(on => g.render_scrolla = on, 52, 20, Green, 28, 4);     // plane B shows through, window stays
            Check(on => g.render_sprites = on, 100, 68, Red, 68, 20);     // plane A under the sprite, plane B stays
            Check(on => g.render_win = on, 28, 4, Grey, 100, 68);         // window band empty, sprite stays
            Check(on => g.render_win = on, 28, 36, Grey, 36, 36);         // window column too, plane A beside it stays
            m.Frames(2);
            Assert.Equal(all, m.Video.DATA);
        }
    }
}
