/*
 * Counts video memory access slots per scanline and stalls the main processor once a line uses up
 * its budget. setMode sets the slot limit and stall length, and put is called per access with the
 * current line; nothing counts while the display is off or past the visible lines.
 */
using System;

namespace Phoenix.Machine.Video
{
    using Unity.IL2CPP.CompilerServices;

    [Il2CppSetOption(Option.ArrayBoundsChecks, false), Il2CppSetOption(Option.NullChecks, false)]
    public class VRAMFifo
    {
        //limit of slots available per line
        private int maxAccessActiveScan;
        //Counter of slots used during current line
        private int nAccessCurrentLine;
        private int lastLineWritten;
        private int waitStateCycles;
        private VDP vdp;

        public VRAMFifo(VDP _vdp)
        {
            vdp = _vdp;
            maxAccessActiveScan = 18; //fifo slots available in H40 (CRAM/VSRAM slots count double)
            nAccessCurrentLine = 0;
            lastLineWritten = 0;
            waitStateCycles = 64;
        }

        public void setMode(bool isH40CellMode, bool isNTSC)
        {
            if (isH40CellMode)
            {
                maxAccessActiveScan = 18;
                waitStateCycles = isNTSC ? 52 : 52;
            }
            else
            {
                maxAccessActiveScan = 16;
                waitStateCycles = isNTSC ? 37 : 36;
            }
        }

        /// <param name="nAccesses">number of slots used, wr/rd VRAM (1), wr/rd VSRAM,CRAM(2) </param>
        public void put(int nAccesses, int line)
        {
            if (vdp.is_display_enabled() && vdp.Scanline <= vdp.Console.num_visible_scanlines)
            {
                // A new line restarts the count with this call's slots, so in H40 with one-slot
                // accesses the 18th call on a line is the first to stall.
                if (line != this.lastLineWritten)
                {
                    this.nAccessCurrentLine = nAccesses;
                }
                else
                {
                    this.nAccessCurrentLine += nAccesses;
                    // The count is not cleared after a stall, so each later access on that line
                    // stalls again.
                    if (this.nAccessCurrentLine >= this.maxAccessActiveScan)
                    {
                        vdp.Console._68k.freeze(this.waitStateCycles);
                    }
                }
                lastLineWritten = line;
            }
        }


    }
}
