/*
 * Emulates one controller port: the CPU writes a control byte and a data byte, and ReadData builds
 * the byte it reads back. Output bits come from the last data write and input bits from the held
 * buttons. Button state is kept active-low and refreshed by UpdateGamePad. In six-button mode
 * WriteData also counts falling edges of bit 6 (TH), resetting the count once enough CPU ticks
 * pass between writes, and that count selects which extra buttons ReadData exposes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Phoenix.Machine.Utils;

namespace Phoenix.Machine.CPU.Bus
{
    public class IODevice
    {
        public enum BUTTON : byte
        {
            BTN_A,
            BTN_B,
            BTN_C,
            BTN_X,
            BTN_Y,
            BTN_Z,
            BTN_START,
            BTN_MODE,
            BTN_UP,
            BTN_DOWN,
            BTN_LEFT,
            BTN_RIGHT
        }

        public const byte NUM_KEYS = 12;

        /// <summary>
        /// Tick gap after which the six-button edge counter starts over.
        /// </summary>
        public const int REFRESH_CYCLES = 8192;
        public const byte PAD_CUSTOM = 1;
        public const byte PAD_1 = 2;
        public const byte PAD_2 = 3;

        /// <summary>
        /// 127 leaves bit 6 set, so TH starts high.
        /// </summary>
        private int Data = 127;
        private int Ctrl;
        private int TH;
        private int TH_B;

        /// <summary>
        /// One entry per BUTTON value, 1 for released and 0 for pressed.
        /// </summary>
        private byte[] gamePadBtn = new byte[NUM_KEYS];

        private long refreshCycles;
        private long currentCycles;
        private long lastUpdate;

        /// <summary>
        /// Number of TH high-to-low transitions within the current refresh window.
        /// </summary>
        private int  switchCnt;
        public bool SixButtonMode { get; set;}

        private Phoenix.Machine.Genesis.Genesis genesis;
        private Dictionary<int, IODevice.BUTTON> keyMapper;


        public IODevice(Phoenix.Machine.Genesis.Genesis _genesis, int[] buttons, bool sixButtons)
        {
            SixButtonMode = sixButtons;
            genesis = _genesis;
            Reset();
            initSetup(buttons);
        }

        public void Reset()
        {
            refreshCycles = lastUpdate = 0L;
            switchCnt = 0;
            Data = 127;
            Ctrl = 0;
            TH = TH_B = 1;
            ReleaseAll();
        }


        /// <summary>
        /// Needs at least 12 key codes in BUTTON order, and a repeated code makes Dictionary.Add
        /// throw.
        /// </summary>
        private void initSetup(int[] buttons)
        {
            this.keyMapper = new Dictionary<int, IODevice.BUTTON>();
            this.keyMapper.Add(buttons[0], BUTTON.BTN_A);
            this.keyMapper.Add(buttons[1], BUTTON.BTN_B);
            this.keyMapper.Add(buttons[2], BUTTON.BTN_C);
            this.keyMapper.Add(buttons[3], BUTTON.BTN_X);
            this.keyMapper.Add(buttons[4], BUTTON.BTN_Y);
            this.keyMapper.Add(buttons[5], BUTTON.BTN_Z);
            this.keyMapper.Add(buttons[6], BUTTON.BTN_START);
            this.keyMapper.Add(buttons[7], BUTTON.BTN_MODE);
            this.keyMapper.Add(buttons[8], BUTTON.BTN_UP);
            this.keyMapper.Add(buttons[9], BUTTON.BTN_DOWN);
            this.keyMapper.Add(buttons[10], BUTTON.BTN_LEFT);
            this.keyMapper.Add(buttons[11], BUTTON.BTN_RIGHT);
        }

        public void WriteData(int value)
        {
            // The previous TH is saved first so the edge test below can see a change from 1 to 0.
            this.TH_B = this.TH;
            this.Data = value;
            this.TH = ((this.Data & 0x40) == 0 ? 0 : 1);
            if (SixButtonMode)
            {
                this.currentCycles = this.genesis._68k.getCPUTicks();
                this.refreshCycles = this.currentCycles - this.lastUpdate;
                // The window check runs before counting, so an edge in a write arriving 8192 or
                // more ticks after the window start begins a new count at 1.
                if (this.refreshCycles >= REFRESH_CYCLES)
                {
                    this.lastUpdate = this.currentCycles;
                    this.switchCnt = 0;
                }
                if ((this.TH_B == 1) && (this.TH == 0))
                {
                    this.switchCnt += 1;
                }
            }
        }


        public void WriteCtrl(int value)
        {
            // Ctrl bits set to 1 take that bit from Data on read, and bits at 0 take it from the
            // pad.
            this.Ctrl = (value & 0xFF);
        }


        public int ReadData()
        {
            int value = 0;
            if (this.TH == 0)
            {
                if (!SixButtonMode)
                {
                    // With TH low in three-button mode, bit 5 is Start, bit 4 A, bit 1 Down and
                    // bit 0 Up; bits 2 and 3 read 0 unless Ctrl marks them as output.
                    value = (this.Data & this.Ctrl | (this.gamePadBtn[6] << 5 | this.gamePadBtn[0] << 4 | this.gamePadBtn[9] << 1 | this.gamePadBtn[8]) & (this.Ctrl ^ 0xFF)) & 0xFF;
                    return value;
                }

                // After the third falling edge the low nibble reads 0, and after the fourth it
                // reads all 1s; e.g. with Start and A released, Ctrl 0x40 and Data 0, this gives
                // 0x30 and then 0x3F.
                if (this.switchCnt == 3)
                {
                    value = (this.Data & this.Ctrl | (this.gamePadBtn[6] << 5 | this.gamePadBtn[0] << 4) & (this.Ctrl ^ 0xFF)) & 0xF0;

                }
                else if (this.switchCnt == 4)
                {
                    value = (this.Data & this.Ctrl | (this.gamePadBtn[6] << 5 | this.gamePadBtn[0] << 4) & (this.Ctrl ^ 0xFF)) & 0xF0;
                    value |= 15;
                }
                else
                {
                    value = (this.Data & this.Ctrl | (this.gamePadBtn[6] << 5 | this.gamePadBtn[0] << 4 | this.gamePadBtn[9] << 1 | this.gamePadBtn[8]) & (this.Ctrl ^ 0xFF)) & 0xFF;
                }
            }
            else
            {
                if (!SixButtonMode)
                {
                    // With TH high, bit 5 is C, bit 4 B, bit 3 Right, bit 2 Left, bit 1 Down and
                    // bit 0 Up.
                    value = this.Data & this.Ctrl | (this.gamePadBtn[2] << 5 | this.gamePadBtn[1] << 4 | this.gamePadBtn[11] << 3 | this.gamePadBtn[10] << 2 | this.gamePadBtn[9] << 1 | this.gamePadBtn[8]) & (this.Ctrl ^ 0xFF);
                    return value;
                }

                if (this.switchCnt == 3)
                {
                    // With a count of 3, the low four bits carry Mode, X, Y and Z in place of the
                    // directions.
                    value = this.Data & this.Ctrl | (this.gamePadBtn[2] << 5 | this.gamePadBtn[1] << 4 | this.gamePadBtn[7] << 3 | this.gamePadBtn[3] << 2 | this.gamePadBtn[4] << 1 | this.gamePadBtn[5]) & (this.Ctrl ^ 0xFF);
                }
                else
                {
                    value = this.Data & this.Ctrl | (this.gamePadBtn[2] << 5 | this.gamePadBtn[1] << 4 | this.gamePadBtn[11] << 3 | this.gamePadBtn[10] << 2 | this.gamePadBtn[9] << 1 | this.gamePadBtn[8]) & (this.Ctrl ^ 0xFF);
                }
            }
            return value;
        }

        public int ReadCtrl()
        {
            return this.Ctrl & 0xFF;
        }

        public void ReleaseAll()
        {
            for (int i = 0; i < gamePadBtn.Length; i++)
            {
                gamePadBtn[i] = 1;
            }
        }

        public void UpdateGamePad(byte[] gamePadState)
        {


            // A shorter array leaves the remaining buttons as they were, and extra entries are
            // ignored.
            int limit = Math.Min(gamePadState.Length, gamePadBtn.Length);

            for (int i = 0; i < limit; i++)
            {
                // Inverts to active-low, so an input of 1 (held) is stored as 0.
                gamePadBtn[i] = (byte)(1 - gamePadState[i]);
            }

        }
        
    }
}
