using System;
using Unity.IL2CPP.CompilerServices;
using Phoenix.Machine.Genesis;
using Phoenix.Machine.Utils;
namespace Phoenix.Machine.Video
{
	using IntAckListener = Phoenix.Machine.CPU.IIntAckListener;

	[Il2CppSetOption(Option.NullChecks, false)]
	[Il2CppSetOption(Option.ArrayBoundsChecks, false)]
	public class VDP : IGenesisSaveStateRetriever, IntAckListener
	{
		private const int VIDEO_RAM_SIZE = 0x10000;
		private const int CRAM_SIZE = 0x80;
		private const int VSRAM_SIZE = 0x50;
		private const int IDX_NONE = -1;
		private const int VECTOR_SPRITE_INDEX = 0xff;

		public const sbyte V_SCR_FULL = 0;
		public const sbyte V_SCR_EA2 = 1;
		public const sbyte H_SCR_FULL = 0;
		public const sbyte H_SCR_INVALID = 1;
		public const sbyte H_SCR_EA = 2;
		public const sbyte H_SCR_LINE = 3;
		private const sbyte ILCE_2 = 3;
		private const sbyte SCR_SIZE_INVALID = 2;

		private const sbyte DMA_MODE_MEM_VRAM = 0;
		private const sbyte DMA_MODE_MEM_VRAM2 = 1;
		private const sbyte DMA_MODE_FILL = 2;
		private const sbyte DMA_MODE_COPY = 3;

		private long dma_NextFinishCycle;
		private int dma_limit;

		private const sbyte RAM_VRAM_WRITE = 1;
		private const sbyte RAM_CRAM_WRITE = 3;
		private const sbyte RAM_VSRAM_WRITE = 5;
		//Write Masks
		private const sbyte RAM_VRAM_READ = 0;
		private const sbyte RAM_CRAM_READ = 8;
		private const sbyte RAM_VSRAM_READ = 4;
		//Read Masks

		private readonly int[] DMA_TIMING_H40_BLANK = { 205, 205, 204, 102 };
		private readonly int[] DMA_TIMING_H40_ACTIVE = { 18, 18, 17, 9 };
		private readonly int[] DMA_TIMING_H32_BLANK = { 167, 167, 166, 83 };
		private readonly int[] DMA_TIMING_H32_ACTIVE = { 16, 16, 15, 8 };
		private readonly double[] DMA_CYCLES_H40_BLANK = { 2.3804878048780487, 2.3804878048780487, 2.392156862745098, 4.784313725490196 };
		private readonly double[] DMA_CYCLES_H40_ACTIVE = { 27.11111111111111, 27.11111111111111, 28.705882352941178, 54.22222222222222};
		private readonly double[] DMA_CYCLES_H32_BLANK = { 2.9221556886227544, 2.9221556886227544, 2.9397590361445785, 5.879518072289157 };
		private readonly double[] DMA_CYCLES_H32_ACTIVE = { 30.5, 30.5, 32.53333333333333, 61 };

		private const int SAT_LENGTH_40 = 0x280;
		private const int SAT_LENGTH_32 = 0x200;
		private const sbyte SCROLL_A = 0;
		private const sbyte SCROLL_B = 1;
		private const sbyte WIN = 2;
		private const sbyte SPRITES = 3;
		private readonly int[] LAYER_CELL_DIM = { 32, 64, 64, 128 };
		private readonly int[] LAYER_H_SHIFT = { 5, 6, 6, 7 };

		public readonly int[] baseAddress = new int[4];

		private const int SIZE_OF_INT = 4;
		// colors
		private int H_INTENSITY_BG_MASK = 0x1000000;
		private int N_INTENSITY_BG_MASK = 0x2000000;
		private int SPRITE_PIXEL_MASK = 0x4000000;
		private int CHANGED_BY_OPERATOR = 0x8000000;
		private int CHANGED_BY_SOPERATOR = 0x10000000;
		private int ALPHA_OUT_MASK = 0xffffff;
		private int HIGHLIGHT_MASK = 0x808080;
		private int SHADOW_MASK = 0x7f7f7f;
		private const int H_INTENSITY_BG_MASK_RGB = 0x1000000;
		private const int N_INTENSITY_BG_MASK_RGB = 0x2000000;
		private const int SPRITE_PIXEL_MASK_RGB = 0x4000000;
		private const int CHANGED_BY_OPERATOR_RGB = 0x8000000;
		private const int CHANGED_BY_SOPERATOR_RGB = 0x10000000;
		private const int ALPHA_OUT_MASK_RGB = 0xffffff;
		private const int HIGHLIGHT_MASK_RGB = 0x808080;
		private const int SHADOW_MASK_RGB = 0x7f7f7f;
		public uint MARK_FOR_32X_VDP = 0xaa000000;
		private const uint MARK_FOR_32X_VDP_RGB = 0xaa000000;
		private const int H_INTENSITY_BG_MASK_RGBA = 0xf8080;
		private const int N_INTENSITY_BG_MASK_RGBA = 0x0;
		private const int SPRITE_PIXEL_MASK_RGBA = 0x0;
		private const int CHANGED_BY_OPERATOR_RGBA = 0x808080;
		private const int CHANGED_BY_SOPERATOR_RGBA = 0x0;
		private const uint ALPHA_OUT_MASK_RGBA = 0xffffffff;
		private const uint HIGHLIGHT_MASK_RGBA = 0xffffffff;
		private const int SHADOW_MASK_RGBA = 0x7f7f7f7f;
		private const int MARK_FOR_32X_VDP_RGBA = 0x0;

		// Declare the 64kb of VDP video Memory
		private readonly byte[] vram = new byte[VIDEO_RAM_SIZE];

		// Declare vdp Tile Colors ram
		private readonly int[] cram = new int[CRAM_SIZE];

		// Declare vdp vscroll ram (Vertical Scroll)
		private readonly int[] vsram = new int[VSRAM_SIZE];

		// Declare vdp Register Status
		public readonly StatusReg reg_status = new StatusReg();

		// vdp registers array
		public readonly sbyte[] dreg = new sbyte[32];

		private const int REG_STATUS_DEFAULT = 0x200;

		// vdp rgb colors table
		private readonly int[] cram_rgb = new int[64];
		// current hint count
		private int hintCnt = 0;
		// clocks already emulated for the current scanline
		private int clksDone;

		// the current scanline
		public int scanline;

		// background color strip
		private readonly int[] bgcLine = new int[320];

		// internal line for priority and order of drawing layers (A, B, Window, Sprites)
		private readonly int[] rgbLineData = new int[320 + 16];

		// enough for a scanline
		private readonly int[] rgbLineDataIL2 = new int[320 + 16];

		private readonly int[] rgbRestore = new int[8];
		private int rgbRestoreLength;
		private int[] spriteRestore = new int[320];

		private readonly Sprite[] spritebuf = new Sprite[80];
		private readonly int[] spriteLineIds = new int[20];

		private readonly int[] lineMasked = new int[480];
		private readonly int[] defaultLineMasked = new int[480];
		private readonly bool[] lineSpecialMask = new bool[480];
		private readonly bool[] defaultLineSpecialMask = new bool[480];
		
		private readonly int[] spritePixelMask = new int[320+16];
		private readonly int[] defaultSpritePixelMask = new int[320+16];

		// line spacing
		public int hint_timer = 0;

		// horizontal scroll table base address
		private int hscr_dt_ba = 0;

		// Auto increment
		private int auto_inc = 0;

		// vertical scroll mode
		private sbyte vscr_mode;

		// horizontal scroll mode
		private sbyte hscr_mode;

		private int vscr_size = 0;
		private int hscr_size = 0;

		private int win_v_bp = 0;
		private int win_h_bp = 0;

		private sbyte dma_mode = 0;   // tells which kind of dma shall be tranfered

		// DMA length of execution
		private int dma_l_cnt = 0;

		// dma source address
		private int dma_src_address = 0;

		private sbyte ilce_mode = 0;   // tells which interlaced mode is set

		private int dma_length = 0;// The length of the DMA being executed

		private int ram_dst_address = 0;
		private int hv_cnt = 0;
		private int tmp_data = 0;// Temporary data location for data i/o lac
		private int tmp_address = 0;// Temporary address utilized to convert vram addresses.

		private int ram_access_mode = 0x0;

		private bool hint_enabled = false;// Horizontal interupt enabled bit
		private bool vint_enabled = false; // Vertical interupt enabled bit
		private bool xint_enabled = false; // External interupt enabled bit
		private bool hint_pending = false;
		private bool vint_pending = false;

		private bool hv_cnt_enabled = false; // Horizontal/Vertical counter enabled bit

		private int ilce_shift = 0; // Interlace ON mode shift pointer

		private bool disp_enabled = false;// Display enabled bit
		private bool dma_enabled = false;// DMA Enabled bit
		private bool dma_fill_request = false;// Special DMA Fill request bit

		public bool v30_enabled = false;// V30 mode enabled?
		public bool h40_enabled = false;// H40 mode enabled or H32

		private bool sh_enabled = false;// Shadow/Highlight mode enabled?

		private bool win_r_align = false;
		private bool win_b_align = false;

		private bool address_set_pending = false;// Pending address bit

		// current bg color code to remove 0 alpha artifact
		private int bg_col_pt = 0;
		private int bg_col_code = 0;
		private int bgcIdx = (0 << 4) + 0;

		// vdp actual rgb colors table
		private int bg_col;

		private int bufferVOffset = 0;
		private int bufferVOffset_tmp = 0;
		private int bufferStartPointer;
		private int bufferStartPointer_tmp;
		private int layerHCells = 0;
		private int layerHCells_tmp = 0;
		private int layerVCells = 0;
		private int layerVCells_tmp = 0;
		private int windowHCells = 0;
		private int windowHCells_tmp = 0;
		private int screenHCells = 0;
		private int screenHCells_tmp = 0;
		private int screenHDots;
		private int screenHDots_tmp;
		private int screenVDots;
		private int screenVDots_tmp;
		private int layerHShift = 0;
		private int layerHShift_tmp = 0;
		private int rgbLineDest = 0;
		private int spriteLimit;
		private int spriteLimitLine;

		// Horizontal visible cells
		public int h_visible = 0;
		// Vertical visible Cells
		public int w_visible = 0;
		private int lastLineRendered;

		// sprite items
		private int lowestPrioritySpriteIdx = 0;
		private int lowestPrioritySpriteLineIdx = 0;
		private int spriteRestoreX = 0;
		private int spriteRestoreLength = 0;
		private int spriteOverflowIdx = 0;

		// line offset for 240 visible lines mode(30)
		private int lineVOffset = 0;

		private int spriteDrawnLine = 0;
		private int spriteDrawnPixels = 0;

		// frame number:
		public long currentFrame = 0;

		private bool HVCounterPolled = false;

		// window vertical trigger
		private int windowBAmask;
		private int windowVedge;
		private bool wrongPriority = false;
		private bool h32switch;
		public bool useGenesisColors = false;
		private RandomSystem randomSystem;
		private bool RGBA_mode;
		private bool spriteTableDirty;
		private bool spriteMaskMode = false;
		private bool spriteSpecialMaskMode = false;
		private bool lineReallyMasked = false;

		private int count = 0;
		private int currentSHIndex = 0;
		private int deltaStep = 0;
		private int tmpIdx;

		private int hintStart = 0;
		private bool dmaFreezeActiveScan = false;

		private readonly Genesis.Genesis console;

		private bool copy_mode_line;

		// VDP FIFO
		private readonly VRAMFifo vramfifo;

		private bool dma_synch = false;


		// Constructor:
		public VDP(Genesis.Genesis console, RandomSystem random)
		{
			// Assign a pointer of Memory to for VDP Ram (VDP is the MAster of its Ram!)
			this.console = console;
			this.randomSystem = random;

			vramfifo = new VRAMFifo(this);

			set_RGBA_Mode(true);

			reset();
			
		}

		/// <summary>
		/// Reset the VDP
		/// </summary>
		public void reset()
		{
			// Clear 64kb of Video ram
			Array.Clear(vram, 0, vram.Length);

			// Clear the Tiles ram
			Array.Clear(cram, 0, cram.Length);

			// Clear the VSRAM (Vertical scroll)
			Array.Clear(vsram, 0, vsram.Length);

			// Clear the RGB Tile colors ram
			Array.Clear(cram_rgb, 0, cram_rgb.Length);

			// Clear the Addresses
			Array.Clear(baseAddress, 0, baseAddress.Length);

			// fill sprite buffer with empty sprites
			for (int k = 0; k < spritebuf.Length; k++)
			{
				spritebuf[k] = new Sprite(this);
			}

			// black out parsed line sprites
			System.Array.Clear(spriteLineIds, 0, spriteLineIds.Length);

			for (int i = 0; i < lineMasked.Length; i++)
			{
				lineMasked[i] = VECTOR_SPRITE_INDEX;
				defaultLineMasked[i] = VECTOR_SPRITE_INDEX;
				defaultLineSpecialMask[i] = false;
			}

			// blank composition line
			Array.Clear(rgbLineData, 0, rgbLineData.Length);

			// clear for interlace mode 2
			Array.Clear(rgbLineDataIL2, 0, rgbLineDataIL2.Length);

			// blank bg color strip table
			Array.Clear(bgcLine, 0, bgcLine.Length);


			for (int i = 0; i < defaultSpritePixelMask.Length; i++)
			{
				defaultSpritePixelMask[i] = VECTOR_SPRITE_INDEX;
			}

			//Initialize some varibles to 0
			address_set_pending = sh_enabled = h32switch = false;
			hint_enabled = vint_enabled = xint_enabled = hv_cnt_enabled = false;
			disp_enabled = dma_enabled = v30_enabled = h40_enabled = win_r_align = win_b_align = false;
			tmp_address = tmp_data = hv_cnt = 0;
			// set the default status for genesis, not mark 3 (0x200)
			hv_cnt = 0;
			reg_status.set(REG_STATUS_DEFAULT);

			vscr_mode = hscr_mode = ilce_mode = dma_mode = 0;
			dma_src_address = ram_dst_address = dma_l_cnt = win_h_bp = win_v_bp = 0;
			bg_col_pt = bg_col_code = hint_timer = hscr_dt_ba = vscr_size = hscr_size = 0;
			auto_inc = 0x0002;
			ram_access_mode = 0;
			h_visible = w_visible = 0;

			spriteLimit = 0;

			bufferStartPointer = bufferStartPointer_tmp = 8;
			screenHDots = screenHDots_tmp = 320;
			screenVDots = screenVDots_tmp = 240;
			screenHCells = 0;
			layerVCells = 0;
			layerHCells = 0;
			layerHShift_tmp = layerHShift = 0;
			bufferVOffset = bufferVOffset_tmp = 0;

			spriteDrawnPixels = 0;

			ilce_shift = 0;
			dma_length = 0;

			lineVOffset = 0;

			dma_NextFinishCycle = 0;

			HVCounterPolled = false;
			currentFrame = 0;

			hintStart = 0;
		}

		/// <summary>
		/// select between RGB888/RGBA8888 mode for color-conversion
		/// </summary>
		public void set_RGBA_Mode(bool on)
		{
			RGBA_mode = on;
			if (RGBA_mode)
			{
				uint alphaOutMask = ALPHA_OUT_MASK_RGBA;
				uint highlightMask = HIGHLIGHT_MASK_RGBA;
				H_INTENSITY_BG_MASK = H_INTENSITY_BG_MASK_RGBA;
				N_INTENSITY_BG_MASK = N_INTENSITY_BG_MASK_RGBA;//must be 0
				SPRITE_PIXEL_MASK = SPRITE_PIXEL_MASK_RGBA; //must be 0
				ALPHA_OUT_MASK = (int)alphaOutMask;
				HIGHLIGHT_MASK = (int)highlightMask;
				SHADOW_MASK = SHADOW_MASK_RGBA;
				CHANGED_BY_OPERATOR = CHANGED_BY_OPERATOR_RGBA;
				CHANGED_BY_SOPERATOR = CHANGED_BY_SOPERATOR_RGBA;//must be 0
				MARK_FOR_32X_VDP = 0x0;
			}
			else
			{
				H_INTENSITY_BG_MASK = H_INTENSITY_BG_MASK_RGB;
				N_INTENSITY_BG_MASK = N_INTENSITY_BG_MASK_RGB;
				SPRITE_PIXEL_MASK = SPRITE_PIXEL_MASK_RGB;
				ALPHA_OUT_MASK = ALPHA_OUT_MASK_RGB;
				HIGHLIGHT_MASK = HIGHLIGHT_MASK_RGB;
				SHADOW_MASK = SHADOW_MASK_RGB;
				CHANGED_BY_OPERATOR = CHANGED_BY_OPERATOR_RGB;
				CHANGED_BY_SOPERATOR = CHANGED_BY_SOPERATOR_RGB;
				MARK_FOR_32X_VDP = MARK_FOR_32X_VDP_RGB;
			}
		}

		/// <summary>
		/// Read a byte from the VDP
		/// </summary>
		public int read_8(int address)
		{
			switch (address)
			{
				case 0x00:
				case 0x02:
					return (read_data() >> 8) & 0xff;
				case 0x01:
				case 0x03:
					return read_data() & 0xff;
				case 0x04:
				case 0x06:
					return (read_ctrl() >> 8) & 0xff;
				case 0x05:
				case 0x07:
					return read_ctrl() & 0xff;
				case 0x08:
				case 0x0a:
				case 0x0c:
				case 0x0e:
					return (read_hv_cnt() >> 8) & 0xff;
				case 0x09:
				case 0x0b:
				case 0x0d:
				case 0x0f:
					return read_hv_cnt() & 0xff;
				default:
					return ((address & 1) == 0) ? 0x4e : 0x71;
			}
		}

		/// <summary>
		/// Read a word from the VDP
		/// </summary>
		public int read_16(int address)
		{
			switch (address & 0x1e)
			{
				case 0x00:
				case 0x02:
					return read_data();
				case 0x04:
				case 0x06:
					return read_ctrl();
				case 0x08:
				case 0x0a:
				case 0x0c:
				case 0x0e:
					return read_hv_cnt();
				default:
					return 0x4e71;
			}
		}

		/// <summary>
		/// Write a byte to the VDP
		/// </summary>
		public void write_8(int address, int value)
		{
			switch (address)
			{
				// Redundant for 2 lower bits in cyclone for movep.w instruction.
				case 0x00:
				case 0x01:
				case 0x02:
				case 0x03:
					write_data(((((value & 0xff) << 8) | (value & 0xff))) & 0xffff, false);
					break;
				case 0x04:
				case 0x05:
				case 0x06:
				case 0x07:
					write_ctrl(((((value & 0xff) << 8) | (value & 0xff))) & 0xffff);
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Write a word to the VDP
		/// </summary>
		public void write_16(int address, int value)
		{
			switch (address & 0x1c)
			{
				case 0x00:
					write_data(value & 0xffff, false);
					break;
				case 0x04:
					write_ctrl(value & 0xffff);
					break;
				default:
					break;
			}
		}


		/// <summary>
		/// Start of a new frame: resets the per-frame status and latches the display settings.
		/// </summary>
		public void newFrameEvent()
		{
			// VERTICAL BLANKING PERIOD CLEARING
			reg_status.VINTpending = 0;
			reg_status.VBlank = 0;
			reg_status.OddFrame ^= 1;
			reg_status.SpriteCollision = 0;
			reg_status.SpriteOverflow = 0;

			hintCnt = hint_timer;
			clksDone = 0;

			getDisplayType();
			spriteTableDirty = true;
			
			currentFrame++;

			hintStart = ((h40_enabled) ? ((console.ntsc_mode) ? 0 : 35) : 35);

		}

		/// <summary>
		/// Get the vertical scanline / line count
		/// </summary>
		public void updateVCounter()
		{
			if (scanline <= console.num_visible_scanlines)
			{
				hint_happened = false;
				if (--hintCnt < 0)
				{
					hintCnt = hint_timer;
					hint_pending = true;
				}
				if (scanline == console.num_visible_scanlines)
				{
					reg_status.VINTpending = 1;
					vint_pending = true;
				}
			}
			else
			{
				hintCnt = hint_timer;
			}
		}

		bool hint_happened = false;

		/// <summary>
		/// Update the Horizontal counter for Interrupts
		/// </summary>
		public void updateHCounter(int clocks_done)
		{
			clksDone = clocks_done;

			if (hint_enabled && hint_pending && !hint_happened && clksDone >= hintStart)
			{
				console._68k.requestInterrupt(4);
				hint_happened = true;
			}
			if (vint_enabled && vint_pending && (clksDone > 142 || (!hint_pending && (clksDone > 12))))
			{
				console._68k.requestInterrupt(6);
			}
		}

		/// <summary>
		/// Read the position from the H/V counter
		/// </summary>
		public int read_hv_cnt()
		{

			if (!HVCounterPolled)
			{
				HVCounterPolled = true;
				return (int)((randomSystem.NextDouble() * 65535)) & 0xffff;
			}

			int msb;
			int lsb;
			int iLinecycles = (int)console._68k.pollTimer();

			if (iLinecycles >= Genesis.Constants.hCounter40.Length)
				iLinecycles = Genesis.Constants.hCounter40.Length - 1;

			//Generate VCounter value
			msb = Genesis.Constants.vCounter[scanline] & 0xff;

			//Generate HCounter Value
			if (h40_enabled)
				lsb = Genesis.Constants.hCounter40[iLinecycles] & 0xff;
			else
				lsb = Genesis.Constants.hCounter32[iLinecycles] & 0xff;

			if (ilce_mode == ILCE_2)
				msb = ((msb << 1) | (msb >> 7)) & 0xff;

			hv_cnt = (msb << 8) | lsb;
			return hv_cnt;
		}

		/// <summary>
		/// Read the status register
		/// </summary>
		public int read_ctrl()
		{
			int status;

			address_set_pending = false;
			// >> Mask:
			// PAL FIFO HBlank VBlank DMA_busy COLLISION SPROVR ODD EMPTY FULL VIntpending
			// 1   2    4      8      10        20        40     80  100   200  400
			// Mask 3f (00111111)
			// video mode 1=pal, 0=ntsc| FIFO empty: 1=FIFO empty 0=FIFO not empty
			reg_status.PalMode = ((console.ntsc_mode) ? 0 : 1);

			// so far... we don't set hblank & we don't emulate FIFO filling
			// there should be 16 external pixel clocks before active scan starts
			// in H40, this is 15.2 microseconds... e.g. 78 68k clocks
			// We assume that if the status register is read near HSYNC that we
			// are in vblank or approaching, otherwise hblank done in hack.
			long pollTicks = console._68k.pollTimer();
			if (pollTicks <= 15 || pollTicks >= 463)
			{
				reg_status.HBlank = 1;
			}
			else
			{
				reg_status.HBlank = 0;
			}

			if ((scanline > console.num_visible_scanlines) ||
				((scanline == console.num_visible_scanlines) && (pollTicks >= 50)))
			{
				reg_status.VBlank = 1;
			}
			else
			{
				reg_status.VBlank = 0;
			}

			if (console._68k.getCPUTicks() < dma_NextFinishCycle)
				reg_status.DMAbusy = 1;
			else
				reg_status.DMAbusy = 0;


			status = reg_status.read();

			// bad temp fix from Gens rerecording
			// Disables display register status
			if (!disp_enabled)
			{
				status |= 0x0008;
			}

			// clear VINT, sprite collision, sprite overflow
			reg_status.VINTpending = 0;
			reg_status.SpriteCollision = 0;
			reg_status.SpriteOverflow = 0;
			return status;
		}

		/// <summary>
		/// Write to the control port of the VDP
		/// </summary>
		public void write_ctrl(int data)
		{

			// VDP registers are set in here:

			if (address_set_pending)
			{
				write_ctrl_2nd(data);
				return;
			}
			// Set VDP Registers:
			int reg;

			if ((data & 0xc000) == 0x8000)
			{
				tmp_data = data & 0xff;
				ram_access_mode = 0;
				dreg[(reg = (data >> 8) & 0x1f)] = (sbyte)tmp_data;
				switch (reg)
				{
					case 0x00:
						hint_enabled = ((tmp_data & 0x10) != 0);
						hv_cnt_enabled = ((tmp_data & 0x02) == 0);
						break;

					case 0x01: // Set register 1: Control Register #2:
						disp_enabled = ((tmp_data & 0x40) != 0);
						//we need to force line redraw if display get disabled
						if (!disp_enabled)
							if (lastLineRendered == scanline)
								if (clksDone != 24 || hint_enabled)
									redrawBGLine(scanline);
						vint_enabled = ((tmp_data & 0x20) != 0);
						dma_enabled = ((tmp_data & 0x10) != 0);
						v30_enabled = ((tmp_data & 0x08) != 0);
						if (v30_enabled)
						{
							console.num_visible_scanlines = 240;
							screenVDots_tmp = 240;
							bufferVOffset_tmp = 0;
						}
						else
						{
							screenVDots_tmp = 224;
							bufferVOffset_tmp = 8 * 320;
						}
						break;
					case 0x02: // Set register 2: Pattern name base A
						baseAddress[SCROLL_A] = ((tmp_data & 0x38) << 10) & 0xffff;
						break;
					case 0x03: // Set register 3: Pattern name base W
						baseAddress[WIN] = ((tmp_data & 0x3e) << 10) & 0xffff;
						break;
					case 0x04: // Set register 4: Pattern name base B
						baseAddress[SCROLL_B] = ((tmp_data & 0x7) << 13) & 0xffff;
						break;
					case 0x05: // Set register 5: Sprite attribute table
						int oldSpriteAddress = baseAddress[SPRITES];
						baseAddress[SPRITES] = ((tmp_data & 0x7f) << 9) & 0xffff;
						if (oldSpriteAddress != baseAddress[SPRITES])
						{
							parseSprites(true);
						}
						break;
					case 0x06: // Set register 6: nothing
						break;
					case 0x07: // Set register 7: Background color
						bg_col_pt = ((tmp_data & 0x30) >>> 4) & 3;
						bg_col_code = tmp_data & 0xf;
						int newBGCIdx = (bg_col_pt << 4) + bg_col_code;
						if (newBGCIdx != bgcIdx)
						{
							bgcIdx = newBGCIdx;
							//did bgc change?
							createBGStripTable();
						}
						break;
					case 0x08: // Set register 8: nothing
						break;
					case 0x09: // Set register 9: nothing
						break;
					case 0x0a: // Set register 10: HInt counter
						hint_timer = tmp_data & 0xff;
						break;
					case 0x0b: // Set register 11: external int, scroll
						xint_enabled = ((tmp_data & 0x08) != 0);
						vscr_mode = (sbyte)((tmp_data >>> 2) & 0x0001);
						hscr_mode = (sbyte)(tmp_data & 0x0003);
						break;
					case 0x0c: // Set register 12: h40 mode? sh bit
						h40_enabled = (((tmp_data & 0x81) != 0) ? true : false);
						if (sh_enabled != ((tmp_data & 0x08) != 0))
						{
							sh_enabled = !sh_enabled;
							createBGStripTable();
						}

						ilce_mode = (sbyte)((tmp_data >>> 1) & 0x0003);
						ilce_shift = ilce_mode == ILCE_2 ? 1 : 0;
						// sets for h32 or h40 multiplex
						if (h40_enabled)
						{
							vramfifo.setMode(true, console.ntsc_mode);
							bufferStartPointer_tmp = 8;
							spriteLimit = 80;
							screenHCells_tmp = 40;
							screenHDots_tmp = 320;
							windowBAmask = 0xF000;
							windowHCells_tmp = 64;
							spriteLimitLine = 20;
						}
						else
						{
							vramfifo.setMode(false, console.ntsc_mode);
							bufferStartPointer_tmp = 40;
							spriteLimit = 64;
							screenHCells_tmp = 32;
							screenHDots_tmp = 256;
							windowBAmask = 0xF800;
							windowHCells_tmp = 32;
							spriteLimitLine = 16;
							h32switch = true;
						}
						break;

					case 0x0d:	// Set register 13: Hsrcol base address
						hscr_dt_ba = ((tmp_data & 0x3f) << 10) & 0xffff;
						break;
					case 0x0e: // Set register 14: nothing
						break;
					case 0x0f: // Set register 15: Auto increment
						auto_inc = tmp_data & 0xff;
						break;
					case 0x10: // Set register 16: Scroll size
						vscr_size = (sbyte)((tmp_data >> 4) & 3);
						hscr_size = (sbyte)(tmp_data & 3);
						layerHCells = LAYER_CELL_DIM[hscr_size];
						layerHShift = LAYER_H_SHIFT[hscr_size];
						layerVCells = LAYER_CELL_DIM[vscr_size];
						break;

					case 0x11: // Set register 17: Windiow H position
						win_r_align = ((tmp_data & 0x80) != 0);
						win_h_bp = (tmp_data << 1) & 0x3f;
						break;
					case 0x12: // Set register 18: Window V position
						win_b_align = ((tmp_data & 0x80) != 0);
						win_v_bp = tmp_data & 0x1f;
						windowVedge = win_v_bp << 3;
						break;

					//Auto DMA increment
					case 0x13: // Set register 19: DMA length (low)
						dma_l_cnt = ((dma_l_cnt & 0xFF00) | (tmp_data & 0xff)) & 0xffff;
						break;
					case 0x14: // Set register 20: DMA Length (high)
						dma_l_cnt = ((tmp_data & 0xff) << 8) | (dma_l_cnt & 0xff);
						break;
					case 0x15: // Set register 21: DMA src address (low)
						dma_src_address = (dma_src_address & 0xfffe00) | ((tmp_data & 0xff) << 1);
						break;
					case 0x16: // Set register 22: DMA src address (medium)
						dma_src_address = (dma_src_address & 0xfe01ff) | ((tmp_data & 0xff) << 9);
						break;
					case 0x17: // Set register 23: DMA src address (high), dma_mode
						dma_src_address = ((dma_src_address & 0x1ffff) | ((tmp_data & 0x7f) << 17)) & 0xffffff;
						dma_mode = (sbyte)((tmp_data >>> 6) & 0x03);
						break;
				}
			}
			else
			{
				address_set_pending = true;
				ram_access_mode = (ram_access_mode & 0x3c) | ((data >>> 14) & 0x0003);
				ram_dst_address = ((ram_dst_address & 0xc000) | (data & 0x3fff)) & 0xffff;
			}
		}

		/// <summary>
		/// Write to the control port of the VDP (the second word)
		/// </summary>
		public void write_ctrl_2nd(int data)
		{
			/* Second word of both long and word writes arrives here: */
			address_set_pending = false;
			ram_access_mode = (ram_access_mode & 0x03 | ((data >>> 2) & 0x3c)) & 0x3f;
			ram_dst_address = ((ram_dst_address & 0x3fff | ((data << 14) & 0xc000))) & 0xffff;
			// Check for dma execution:
			check_dma();
		}

		/// <summary>
		/// Check to see if we should do the DMA transfer
		/// </summary>
		public void check_dma()
		{
			if (dma_enabled && ((ram_access_mode & 0x20) != 0))
			{
				dma_length = dma_l_cnt & 0xffff;
				if (dma_length == 0) dma_length = 0x10000;
				switch (dma_mode & 0x0f)
				{
					case DMA_MODE_MEM_VRAM:
					case DMA_MODE_MEM_VRAM2:
						dma_mem_vram();
						break;
					case DMA_MODE_FILL:
						// The next data write will trigger the DMA_FILL...
						dma_fill_request = true;
						break;
					case DMA_MODE_COPY:
						dma_copy();
						break;
				}
			}
		}

		/// <summary>
		/// Read a word from VDP Data
		/// </summary>
		public int read_data()
		{
			address_set_pending = false;
			switch (ram_access_mode & 0x0f)
			{
				case RAM_VRAM_READ: // VRAM read
					tmp_address = ram_dst_address & 0xfffe;
					tmp_data = (vram[tmp_address] << 8) |
						(vram[tmp_address + 1]);
					break;

				case RAM_CRAM_READ: // CRAM read
					tmp_data = cram[(ram_dst_address & 0x7e)];
					break;

				case RAM_VSRAM_READ: // SRAM read
					tmp_data = vsram[(ram_dst_address & 0x7e) >> 1];
					break;
			}
			ram_dst_address = ram_dst_address + auto_inc;
			return tmp_data & 0xffff;
		}

		/// <summary>
		/// Write to the data port of the VDP
		/// </summary>
		public void write_data(int data, bool direct)
		{
			if (address_set_pending)
			{
				address_set_pending = false;
				// The lack absence causes glitches with dangerous golf.
				// and lion king's
				check_dma();
			}

			// Just do the DMA fill & Write the data...
			if (dma_fill_request)
			{
				dma_fill(data);
				return;
			}

			switch (ram_access_mode & 0x0f)
			{
				// video ram
				case RAM_VRAM_WRITE:
					vramfifo.put(2, scanline);

					tmp_address = ram_dst_address & 0xfffe;

					// Byteswap if A0 is set
					if ((ram_dst_address & 0x0001) != 0)
						data = ((data & 0xff) << 8) | ((data >>> 8) & 0xff);

					vram[tmp_address] = (byte)((data >>> 8) & 0xff);
					vram[tmp_address + 1] = (byte)(data & 0xff);

					// if the write hits the sprite attribute table, the sprites must be parsed again
					if (tmp_address >= baseAddress[SPRITES])
					{
						if (tmp_address < (baseAddress[SPRITES] + (h40_enabled ? SAT_LENGTH_40 : SAT_LENGTH_32)))
						{
							spriteTableDirty = true;
						}
					}
					break;

				// cram
				case RAM_CRAM_WRITE:
					vramfifo.put(1, scanline);

					// sanitize masked CRAM here
					tmp_address = ram_dst_address & 0x7e;
					int icram = tmp_address >>> 1;
					tmp_data = (data & 0xEEE);
					cram[tmp_address] = tmp_data;
					int newBGC = useGenesisColors ? convertToRGB(tmp_data) : convertToMonitorRGB(tmp_data);
					cram_rgb[icram] = newBGC;
					if (icram == bgcIdx)
					{
						if (newBGC != bg_col)
						{
							bg_col = newBGC;
							createBGStripTable();
						}
					}
					break;

				// vsram
				case RAM_VSRAM_WRITE:
					vramfifo.put(1, scanline);
					ram_dst_address &= 0x7f;
					if (ram_dst_address < 0x50)
					{
						vsram[ram_dst_address >> 1] = data & 0xffff;
					}
					break;
			}
			ram_dst_address = ram_dst_address + auto_inc;
		}


		/// <summary>
		/// Retrieve a word from VRAM
		/// </summary>
		/// <param name="address">the address</param>
		public int vram_w(int address)
		{
			address &= 0xfffe;
			return ((vram[address] & 0xff) << 8 | vram[address + 1] & 0xff) & 0xffff;
		}

		/// <summary>
		/// Retrieve a longword from VRAM
		/// </summary>
		/// <param name="address">the address </param>
		public int vram_l(int address)
		{
			address &= 0xfffc;
			return ((vram[address] & 0xff) << 24 | (vram[address + 1] & 0xff) << 16 | (vram[address + 2] & 0xff) << 8 | vram[address + 3] & 0xff);
		}


		public long getDMACycles(int dmaType, int length)
		{
			int iLine = scanline;
			double iCycle = 0;
			double iRowTmp = 0;
			double scanlineCycles = 488;

			if (length == 0 || dmaType > 3)
				return (int)iCycle;

			double dcyctab, do_cyctab;
			if (h40_enabled)
			{
				dcyctab = DMA_CYCLES_H40_ACTIVE[dmaType];
				do_cyctab = DMA_CYCLES_H40_BLANK[dmaType];
			}
			else
			{
				dcyctab = DMA_CYCLES_H32_ACTIVE[dmaType];
				do_cyctab = DMA_CYCLES_H32_BLANK[dmaType];
			}
			if (!dma_synch)
			{
				return (int)dcyctab;
			}
			do
			{
				if (iLine < console.num_visible_scanlines && disp_enabled)
				{
					iRowTmp += dcyctab;
				}
				else
				{
					iRowTmp += do_cyctab;
				}
				if (iRowTmp >= scanlineCycles)
				{
					iCycle += iRowTmp;
					iRowTmp = 0;
					iLine++;
					if (iLine > console.num_scanlines)
					{
						iLine = 0;
					}
				}
			} while ((length -= 1) > 0);
			if (iRowTmp > 0)
			{
				iCycle += iRowTmp;
			}
			return (int)iCycle;

		}

		/// <summary>
		/// Do a DMA transfer if requested
		/// </summary>
		public void dma_mem_vram()
		{
			int temp_length, data;
			temp_length = dma_length;
			if ((ram_access_mode & 0x0f) == RAM_VRAM_WRITE)
				temp_length = temp_length << 1;

			long tc = getDMACycles(DMA_MODE_MEM_VRAM, temp_length);

			if (!disp_enabled && scanline <= console.num_visible_scanlines)
				console._68k.freeze(tc);
			else if (dmaFreezeActiveScan)
				console._68k.freeze(tc);


			int tmp_ds = dma_src_address & 0xfffffe;
			int src_start = tmp_ds;

			do
			{
				var funct = console.Mem68K.READ_MAP_WORD[(tmp_ds & 0xffffff) >> 16];
				data = funct(tmp_ds & 0xffffff) & 0xffff;

				// the source wraps inside a 128kb block
				tmp_ds += 2;
				tmp_ds = (src_start & 0xfe0000) | (tmp_ds & 0x01ffff);

				// Write the data:
				write_data(data, true);

				// Stop when no more data remains...
			} while (--dma_length > 0);


			// Save the location where the DMA ended up at.
			dma_l_cnt = dma_length;
			dma_src_address = tmp_ds;
		}

		/// <summary>
		/// Do a DMA copy if requested
		/// </summary>
		public void dma_copy()
		{
			dma_NextFinishCycle = console._68k.getCPUTicks() + getDMACycles(DMA_MODE_COPY, dma_length << 1);

			int src_add = (dma_src_address >> 1) & 0xffff;

			if (auto_inc == 1 && src_add + dma_length <= vram.Length && ram_dst_address + dma_length <= vram.Length)
			{
				System.Buffer.BlockCopy(vram, src_add, vram, ram_dst_address, dma_length);
				src_add = (src_add + dma_length) & 0xffff;
				ram_dst_address = (ram_dst_address + dma_length) & 0xffff;
				dma_length = 0;
			}
			else
			{
				do
				{
					vram[ram_dst_address] = vram[src_add & 0xffff];
					src_add = (src_add + 1) & 0xffff;
					ram_dst_address = (ram_dst_address + auto_inc) & 0xffff;
				}
				while ((--dma_length) != 0);
			}

			// Save the location where the DMA ended up at.
			dma_l_cnt = dma_length;
		}

		/// <summary>
		/// Handle a DMA Fill
		/// </summary>
		public void dma_fill(int data)
		{
			dma_NextFinishCycle = console._68k.getCPUTicks() + getDMACycles(DMA_MODE_FILL, dma_length << 1);

			// do a DMA fill
			byte msb = (byte)((data >> 8) & 0xff);
			byte lsb = (byte)(data & 0xff);

			ram_dst_address &= 0xffff;

			// there's some +1 weirdness in here -- probably errors emulating the
			// FIFO writes interleaved with fill -- see Striker (?) and a few other Gens bugs
			if ((ram_dst_address & 1) == 0)
			{
				vram[ram_dst_address] = lsb;
				vram[ram_dst_address + 1] = msb;
			}
			else
			{
				vram[ram_dst_address & 0xfffe] = msb;
				vram[ram_dst_address & 0xffff] = lsb;
			}

			ram_dst_address = (ram_dst_address + auto_inc) & 0xffff;

			for (int i = 0; i < dma_length; i++)
			{
				vram[ram_dst_address ^ 1] = msb;
				ram_dst_address = (ram_dst_address + auto_inc) & 0xffff;
			}

			// Save the location where the DMA ended up at.
			dma_l_cnt = dma_length = 0;
			dma_fill_request = false;
		}

		/// <summary>
		/// This gets called twice per frame to keep it fresh
		/// </summary>
		public void getDisplayType()
		{
			screenHCells = screenHCells_tmp;
			bufferStartPointer = bufferStartPointer_tmp;
			bufferVOffset = bufferVOffset_tmp;
			screenHDots = screenHDots_tmp;
			screenVDots = screenVDots_tmp;
			windowHCells = windowHCells_tmp;

			// that magic hack trick to solve screen cropping
			if (h32switch)
			{
				System.Array.Clear(rgbLineData, 0, rgbLineData.Length);//clearScreen() checks this
				console._scr.clearScreen();
				h32switch = false;
			}

			lineVOffset = v30_enabled ? 0 : 8;
		}

		/// <summary>
		/// Refresh the Background colors
		/// </summary>
		public void createBGStripTable()
		{
			int ibg;

			if (sh_enabled)
			{
				ibg = (cram_rgb[bgcIdx] >>> 1) & ALPHA_OUT_MASK | H_INTENSITY_BG_MASK;
			}
			else
			{
				ibg = cram_rgb[bgcIdx];
			}

			for (int l = 0; l < bgcLine.Length; l++)
				bgcLine[l] = ibg;

			if (!disp_enabled)
				if (lastLineRendered == scanline)
					// can turn off at the start of active scan
					redrawBGLine(scanline);
		}

		/// <summary>
		/// color conversion for internal RGB buffer
		/// </summary>
		public int convertToRGB(int cramval)
		{
			if (RGBA_mode)
				return unchecked((int)(((cramval & 0xE) << 4) | ((cramval & 0xE0) << 8) | ((cramval & 0xE00) << 12) | 0xff000000L));
			else
				return ((cramval & 0xE) << 20) | ((cramval & 0xE0) << 8) | ((cramval & 0xE00) >> 4);
		}

		/// <summary>
		/// color conversion for internal RGB buffer with a simple monitor simulation
		/// </summary>
		public int convertToMonitorRGB(int cramval)
		{
			// the "& 0xfe" prevents an artifact bug for shadow/highlight mode:
			int R = ((int)(((cramval & 0xE) << 4) * 1.13839)) & 0xfe;
			int G = ((int)((cramval & 0xE0) * 1.13839)) & 0xfe;
			int B = ((int)(((cramval & 0xE00) >> 4) * 1.13839)) & 0xfe;

			if (RGBA_mode)
			{
				return (R << 24) | (G << 16) | (B << 8);
			}
			else
			{
				return (R << 16) | (G << 8) | B;
			}
		}

		/// <summary>
		/// get the highlighted version of a color
		/// </summary>
		public int getHighliteColor(int rgbval)
		{
			return ((rgbval >>> 1) | HIGHLIGHT_MASK) & ALPHA_OUT_MASK;
		}

		/// <summary>
		/// get horizontal scroll value (including gens hscrol bugfix)
		/// </summary>
		public int getHScroll(int line, int Layer)
		{
			//HScroll for the line
			int hscrollAddress = hscr_dt_ba + (Layer << 1);
			switch (hscr_mode)
			{
				case H_SCR_FULL: // mode issues fixed thanks to gendev source analysis
					break;
				case H_SCR_INVALID:
					hscrollAddress += (line & 7) << 2;
					break;
				case H_SCR_EA:
					hscrollAddress += (line & ~7) << 2;
					break;
				case H_SCR_LINE:
					hscrollAddress += line << 2;
					break;
			}
			return ~(vram_w(hscrollAddress) & 0x3FFF) + 1;
		}

		/// <summary>
		/// Draw a line's background into the RGB array
		/// </summary>
		public void drawBGLine(int line)
		{
			System.Buffer.BlockCopy(bgcLine, 0, rgbLineData, 8 * SIZE_OF_INT, 320 * SIZE_OF_INT);
		}

		/// <summary>
		/// Redraw the background, and display it on the screen unless we have been
		/// deferring it.
		/// </summary>
		public void redrawBGLine(int line)
		{
			drawBGLine(line);
			int fullIndex = (v30_enabled) ? line : line + 8;
			if (copy_mode_line)
				console._scr.updateScanline(rgbLineData, fullIndex, bufferStartPointer - 8, bufferStartPointer, screenHDots);
			else
				console._scr.updateScanline(rgbLineData, fullIndex, bufferStartPointer, 320 * fullIndex + bufferStartPointer - 8, screenHDots);
		}



		/// <summary>
		/// Draw a scroll layer's line (this is slow, since the hscroll must
		/// be calculated per-line)
		/// </summary>
		public void renderScrollLayer(int line, int Layer, bool priority)
		{
			int charData;
			int x, y;
			bool vflip;
			bool mirror;
			int temp;
			int paletteIdx;
			int hscrollTile;
			int hscrollFine;
			int hcellToDraw;
			int chlnAdd;
			int vline;	// verious lines
			int line_base;
			int vcellToDraw;

			int wtd = 0;
			int winOverlapCells = 0; // cells hidden by the window edge that fetch the next name entries
			bool isWin = false;
			int wstart = 0; //first cell drawn by the window
			int wend = 0;	//last cell drawn by the window
			int hscroll;

			int currentChar;

			int vertCellClipping;


			hscroll = getHScroll(line, Layer);
			hscrollTile = ((hscroll >> 3) & (layerHCells - 1));
			rgbLineDest = bufferStartPointer - (hscroll & 7);
			hcellToDraw = screenHDots;


			vline = ((vsram[Layer] & 0x3ff) >> ilce_shift) + line; //how many lines to add (clip in vert scroll)	

			vertCellClipping = (vline >> 3) & (layerVCells - 1);
			if (hscr_size == SCR_SIZE_INVALID)
				vertCellClipping = 0;

			// line needed for hscroll after vscroll:
			line_base = (baseAddress[Layer] & 0xffff) + ((vertCellClipping << layerHShift) << 1);
			chlnAdd = vline & 7; //generally char line is current position for drawing vscroll per line

			x = hscrollTile;
			y = hscrollTile + screenHCells;

			if (vscr_mode == V_SCR_EA2)
			{
				if ((hscroll & 0xf) == 0)
					wtd = 0;
				else
				{
					wtd = ((hscroll & 0xf) < 8) ? (-2) : (-1);
				}
			}



			if (Layer == SCROLL_A && win_h_bp != 0 && win_h_bp < screenHCells)
			{
				// There we go, the EA bug
				isWin = true; // use an extended algorithm to solve the overlapping window-layer bugs
				if (win_r_align)
				{
					wstart = win_h_bp;

					wend = screenHCells;

					y = hscrollTile + win_h_bp;
					hcellToDraw = bufferStartPointer + (win_h_bp << 3);

					rgbRestoreLength = 8 - (hscroll & 7);
					System.Buffer.BlockCopy(rgbLineData, hcellToDraw * SIZE_OF_INT, rgbRestore, 0, rgbRestoreLength * SIZE_OF_INT);

				}
				else
				{
					wstart = 0;
					wend = win_h_bp - 1;
					x = hscrollTile + win_h_bp;
					hscrollFine = (hscroll & 15);
					rgbLineDest = bufferStartPointer - (hscroll & 7) + (win_h_bp << 3);
					rgbRestoreLength = 0;

					if (hscrollFine == 0)
						winOverlapCells = 0;
					else
					{
						winOverlapCells = (hscrollFine >= 8) ? (1) : (2);
					}
				}

			}

			// DRAW LOOP FOR 40 CELLS START HERE

			if (sh_enabled)
			{
				for (int htl = x; htl <= y; htl++)
				{
					if (vscr_mode == V_SCR_EA2)
					{
						// change base address after 2 cells (since they share a vscroll address)
						temp = htl + wtd;
						vcellToDraw = ((temp < y) ? (((temp - x) >>> 1) << 1) : (((temp - 1 - x) >>> 1) << 1));
						if (vcellToDraw >= 0 && vcellToDraw < 80)
						{
							vertCellClipping = ((vsram[Layer + vcellToDraw] & 0x3ff) >> ilce_shift) + line;
							vline = (vertCellClipping >>> 3) & (layerVCells - 1);
							chlnAdd = vertCellClipping & 7;
							line_base = (baseAddress[Layer] & 0xffff) + ((vline << layerHShift) << 1);
						}
					}
					// cell number
					charData = (line_base + ((htl & (layerHCells - 1)) << 1));
					if (charData - baseAddress[Layer] > 0x2000)
						charData -= 0x2000;	// for 128 column planes

					if ((winOverlapCells = winOverlapCells - 1) >= 0)
						charData += 4;

					// read name from name table
					currentChar = (vram[charData & 0xfffe] << 8) | (vram[(charData & 0xfffe) + 1]);

					//flip-x/y?
					vflip = ((currentChar & 0x1000) != 0);
					mirror = ((currentChar & 0x0800) != 0);
					charData = ((currentChar & 0x7ff) << (5 + ilce_shift)) + (vflip ? ((8 << ilce_shift) - 1 - chlnAdd - (ilce_shift << 3)) << 2 + ilce_shift : (chlnAdd << 2 + ilce_shift));
					paletteIdx = (currentChar >> 13) & 3;
					paletteIdx <<= 4;//0-24, palette * 16

					if (((currentChar & 0x8000) == 0) == priority)
					{
						wrongPriority = true;
						rgbLineDest += 8;
					}
					else
					{
						tmpIdx = charData & 0xfffc;
						currentChar = (vram[tmpIdx] << 24) | (vram[tmpIdx + 1] << 16) | (vram[tmpIdx + 2] << 8) | vram[tmpIdx + 3];
						if (currentChar == 0 && !priority)
						{
							rgbLineDest += 8;
						}
						else
						{
							if (mirror)
							{
								currentSHIndex = 0;
								deltaStep = 1;
							}
							else
							{
								currentSHIndex = 7;
								deltaStep = -1;
							}
							int actualShIndex = rgbLineDest + currentSHIndex;
							int newData;

							temp = currentChar & 0xf;
							currentChar >>>= 4;
							if (temp != 0)
							{
								newData = priority ? cram_rgb[paletteIdx + temp] | N_INTENSITY_BG_MASK : (cram_rgb[paletteIdx + temp] >>> 1) & ALPHA_OUT_MASK | H_INTENSITY_BG_MASK;
								rgbLineData[actualShIndex] = newData;
							}
							else if (priority)
							{
								// if there's some prio sprite painted, it gets normal color
								if ((rgbLineData[actualShIndex] & H_INTENSITY_BG_MASK) != 0 && ((rgbLineData[actualShIndex] & CHANGED_BY_SOPERATOR) == 0))
								{
									newData = ((rgbLineData[actualShIndex] & ALPHA_OUT_MASK) << 1) | (rgbLineData[actualShIndex] & SPRITE_PIXEL_MASK) | N_INTENSITY_BG_MASK;
									rgbLineData[actualShIndex] = newData;
								}
							}
							currentSHIndex += deltaStep;
							actualShIndex = rgbLineDest + currentSHIndex;

							temp = currentChar & 0xf;
							currentChar >>>= 4;
							if (temp != 0)
							{
								newData = priority ? cram_rgb[paletteIdx + temp] | N_INTENSITY_BG_MASK : (cram_rgb[paletteIdx + temp] >>> 1) & ALPHA_OUT_MASK | H_INTENSITY_BG_MASK;
								rgbLineData[actualShIndex] = newData;
							}
							else if (priority)
							{
								// if there's some prio sprite painted, it gets normal color
								if ((rgbLineData[actualShIndex] & H_INTENSITY_BG_MASK) != 0 && ((rgbLineData[actualShIndex] & CHANGED_BY_SOPERATOR) == 0))
								{
									newData = ((rgbLineData[actualShIndex] & ALPHA_OUT_MASK) << 1) | (rgbLineData[actualShIndex] & SPRITE_PIXEL_MASK) | N_INTENSITY_BG_MASK;
									rgbLineData[actualShIndex] = newData;
								}
							}
							currentSHIndex += deltaStep;
							actualShIndex = rgbLineDest + currentSHIndex;

							temp = currentChar & 0xf;
							currentChar >>>= 4;
							if (temp != 0)
							{
								newData = priority ? cram_rgb[paletteIdx + temp] | N_INTENSITY_BG_MASK : (cram_rgb[paletteIdx + temp] >>> 1) & ALPHA_OUT_MASK | H_INTENSITY_BG_MASK;
								rgbLineData[actualShIndex] = newData;
							}
							else if (priority)
							{
								// if there's some prio sprite painted, it gets normal color
								if ((rgbLineData[actualShIndex] & H_INTENSITY_BG_MASK) != 0 && ((rgbLineData[actualShIndex] & CHANGED_BY_SOPERATOR) == 0))
								{
									newData = ((rgbLineData[actualShIndex] & ALPHA_OUT_MASK) << 1) | (rgbLineData[actualShIndex] & SPRITE_PIXEL_MASK) | N_INTENSITY_BG_MASK;
									rgbLineData[actualShIndex] = newData;
								}
							}
							currentSHIndex += deltaStep;
							actualShIndex = rgbLineDest + currentSHIndex;

							temp = currentChar & 0xf;
							currentChar >>>= 4;
							if (temp != 0)
							{
								newData = priority ? cram_rgb[paletteIdx + temp] | N_INTENSITY_BG_MASK : (cram_rgb[paletteIdx + temp] >>> 1) & ALPHA_OUT_MASK | H_INTENSITY_BG_MASK;
								rgbLineData[actualShIndex] = newData;
							}
							else if (priority)
							{
								// if there's some prio sprite painted, it gets normal color
								if ((rgbLineData[actualShIndex] & H_INTENSITY_BG_MASK) != 0 && ((rgbLineData[actualShIndex] & CHANGED_BY_SOPERATOR) == 0))
								{
									newData = ((rgbLineData[actualShIndex] & ALPHA_OUT_MASK) << 1) | (rgbLineData[actualShIndex] & SPRITE_PIXEL_MASK) | N_INTENSITY_BG_MASK;
									rgbLineData[actualShIndex] = newData;
								}
							}
							currentSHIndex += deltaStep;
							actualShIndex = rgbLineDest + currentSHIndex;

							temp = currentChar & 0xf;
							currentChar >>>= 4;
							if (temp != 0)
							{
								newData = priority ? cram_rgb[paletteIdx + temp] | N_INTENSITY_BG_MASK : (cram_rgb[paletteIdx + temp] >>> 1) & ALPHA_OUT_MASK | H_INTENSITY_BG_MASK;
								rgbLineData[actualShIndex] = newData;
							}
							else if (priority)
							{
								// if there's some prio sprite painted, it gets normal color
								if ((rgbLineData[actualShIndex] & H_INTENSITY_BG_MASK) != 0 && ((rgbLineData[actualShIndex] & CHANGED_BY_SOPERATOR) == 0))
								{
									newData = ((rgbLineData[actualShIndex] & ALPHA_OUT_MASK) << 1) | (rgbLineData[actualShIndex] & SPRITE_PIXEL_MASK) | N_INTENSITY_BG_MASK;
									rgbLineData[actualShIndex] = newData;
								}
							}
							currentSHIndex += deltaStep;
							actualShIndex = rgbLineDest + currentSHIndex;

							temp = currentChar & 0xf;
							currentChar >>>= 4;
							if (temp != 0)
							{
								newData = priority ? cram_rgb[paletteIdx + temp] | N_INTENSITY_BG_MASK : (cram_rgb[paletteIdx + temp] >>> 1) & ALPHA_OUT_MASK | H_INTENSITY_BG_MASK;
								rgbLineData[actualShIndex] = newData;
							}
							else if (priority)
							{
								// if there's some prio sprite painted, it gets normal color
								if ((rgbLineData[actualShIndex] & H_INTENSITY_BG_MASK) != 0 && ((rgbLineData[actualShIndex] & CHANGED_BY_SOPERATOR) == 0))
								{
									newData = ((rgbLineData[actualShIndex] & ALPHA_OUT_MASK) << 1) | (rgbLineData[actualShIndex] & SPRITE_PIXEL_MASK) | N_INTENSITY_BG_MASK;
									rgbLineData[actualShIndex] = newData;
								}
							}
							currentSHIndex += deltaStep;
							actualShIndex = rgbLineDest + currentSHIndex;

							temp = currentChar & 0xf;
							currentChar >>>= 4;
							if (temp != 0)
							{
								newData = priority ? cram_rgb[paletteIdx + temp] | N_INTENSITY_BG_MASK : (cram_rgb[paletteIdx + temp] >>> 1) & ALPHA_OUT_MASK | H_INTENSITY_BG_MASK;
								rgbLineData[actualShIndex] = newData;
							}
							else if (priority)
							{
								// if there's some prio sprite painted, it gets normal color
								if ((rgbLineData[actualShIndex] & H_INTENSITY_BG_MASK) != 0 && ((rgbLineData[actualShIndex] & CHANGED_BY_SOPERATOR) == 0))
								{
									newData = ((rgbLineData[actualShIndex] & ALPHA_OUT_MASK) << 1) | (rgbLineData[actualShIndex] & SPRITE_PIXEL_MASK) | N_INTENSITY_BG_MASK;
									rgbLineData[actualShIndex] = newData;
								}
							}
							currentSHIndex += deltaStep;
							actualShIndex = rgbLineDest + currentSHIndex;

							temp = currentChar & 0xf;
							if (temp != 0)
							{
								newData = priority ? cram_rgb[paletteIdx + temp] | N_INTENSITY_BG_MASK : (cram_rgb[paletteIdx + temp] >>> 1) & ALPHA_OUT_MASK | H_INTENSITY_BG_MASK;
								rgbLineData[actualShIndex] = newData;
							}
							else if (priority)
							{
								// if there's some prio sprite painted, it gets normal color
								if ((rgbLineData[actualShIndex] & H_INTENSITY_BG_MASK) != 0 && ((rgbLineData[actualShIndex] & CHANGED_BY_SOPERATOR) == 0))
								{
									newData = ((rgbLineData[actualShIndex] & ALPHA_OUT_MASK) << 1) | (rgbLineData[actualShIndex] & SPRITE_PIXEL_MASK) | N_INTENSITY_BG_MASK;
									rgbLineData[actualShIndex] = newData;
								}
							}
							rgbLineDest += 8;
						}
					}
				}
			}
			else
			{
				for (int hh = x; hh <= y; hh++)
				{
					if (vscr_mode == V_SCR_EA2)
					{
						// change base address after 2 cells (since they share a vscroll address)
						temp = hh + wtd;
						vcellToDraw = ((temp < y) ? (((temp - x) >>> 1) << 1) : (((temp - 1 - x) >>> 1) << 1));
						if (vcellToDraw >= 0 && vcellToDraw < 80)
						{
							vertCellClipping = ((vsram[Layer + vcellToDraw] & 0x3ff) >> ilce_shift) + line;
							vline = (vertCellClipping >>> 3) & (layerVCells - 1);
							chlnAdd = vertCellClipping & 7;
							line_base = (baseAddress[Layer] & 0xffff) + ((vline << layerHShift) << 1);
						}
					}
					// cell number
					charData = (line_base + ((hh & (layerHCells - 1)) << 1));
					if (charData - baseAddress[Layer] > 0x2000)
						charData -= 0x2000;	// for 128 column planes

					if ((winOverlapCells = winOverlapCells - 1) >= 0)
						charData += 4;

					// read name from name table
					tmpIdx = charData & 0xfffe;
					currentChar = ((vram[tmpIdx] << 8) | (vram[tmpIdx + 1])) & 0xffff;


					if (((currentChar & 0x8000) == 0) == priority)
					{
						wrongPriority = true;
						rgbLineDest += 8;
					}
					else
					{
						//flip-x/y?
						vflip = ((currentChar & 0x1000) != 0);
						mirror = ((currentChar & 0x0800) != 0);
						charData = ((currentChar & 0x7ff) << (5 + ilce_shift)) + (vflip ? ((8 << ilce_shift) - 1 - chlnAdd - (ilce_shift << 3)) << 2 + ilce_shift : (chlnAdd << 2 + ilce_shift));

						paletteIdx = (currentChar >> 13) & 3;
						paletteIdx <<= 4;//0-24, palette * 16

						tmpIdx = charData & 0xfffc;
						currentChar = (vram[tmpIdx] << 24) | (vram[tmpIdx + 1] << 16) | (vram[tmpIdx + 2] << 8) | vram[tmpIdx + 3];

						if (currentChar != 0)
						{
							if (mirror)
							{
								temp = (currentChar >> 28) & 0xf;
								if (temp != 0)
								{
									rgbLineData[rgbLineDest + 7] = cram_rgb[paletteIdx + temp];
								}
								temp = (currentChar >> 24) & 0xf;
								if (temp != 0)
								{
									rgbLineData[rgbLineDest + 6] = cram_rgb[paletteIdx + temp];
								}
								temp = (currentChar >> 20) & 0xf;
								if (temp != 0)
								{
									rgbLineData[rgbLineDest + 5] = cram_rgb[paletteIdx + temp];
								}
								temp = (currentChar >> 16) & 0xf;
								if (temp != 0)
								{
									rgbLineData[rgbLineDest + 4] = cram_rgb[paletteIdx + temp];
								}
								temp = (currentChar >> 12) & 0xf;
								if (temp != 0)
								{
									rgbLineData[rgbLineDest + 3] = cram_rgb[paletteIdx + temp];
								}
								temp = (currentChar >> 8) & 0xf;
								if (temp != 0)
								{
									rgbLineData[rgbLineDest + 2] = cram_rgb[paletteIdx + temp];
								}
								temp = (currentChar >> 4) & 0xf;
								if (temp != 0)
								{
									rgbLineData[rgbLineDest + 1] = cram_rgb[paletteIdx + temp];
								}
								temp = (currentChar & 0xf);
								if (temp != 0)
								{
									rgbLineData[rgbLineDest] = cram_rgb[paletteIdx + temp];
								}
							}
							else
							{
								temp = (currentChar >> 28) & 0xf;
								if (temp != 0)
								{
									rgbLineData[rgbLineDest] = cram_rgb[paletteIdx + temp];
								}
								temp = (currentChar >> 24) & 0xf;
								if (temp != 0)
								{
									rgbLineData[rgbLineDest + 1] = cram_rgb[paletteIdx + temp];
								}
								temp = (currentChar >> 20) & 0xf;
								if (temp != 0)
								{
									rgbLineData[rgbLineDest + 2] = cram_rgb[paletteIdx + temp];
								}
								temp = (currentChar >> 16) & 0xf;
								if (temp != 0)
								{
									rgbLineData[rgbLineDest + 3] = cram_rgb[paletteIdx + temp];
								}
								temp = (currentChar >> 12) & 0xf;
								if (temp != 0)
								{
									rgbLineData[rgbLineDest + 4] = cram_rgb[paletteIdx + temp];
								}
								temp = (currentChar >> 8) & 0xf;
								if (temp != 0)
								{
									rgbLineData[rgbLineDest + 5] = cram_rgb[paletteIdx + temp];
								}
								temp = (currentChar >> 4) & 0xf;
								if (temp != 0)
								{
									rgbLineData[rgbLineDest + 6] = cram_rgb[paletteIdx + temp];
								}
								temp = (currentChar & 0xf);
								if (temp != 0)
								{
									rgbLineData[rgbLineDest + 7] = cram_rgb[paletteIdx + temp];
								}
							}
						}
						rgbLineDest += 8;
					}
				}
			}

			if (isWin && (console.render_win))
			{
				// there's overlapping cell(s)
				if (rgbRestoreLength > 0)
				{
					System.Buffer.BlockCopy(rgbRestore, 0, rgbLineData, hcellToDraw * SIZE_OF_INT, rgbRestoreLength * SIZE_OF_INT);
				}
				renderWindow(line, wstart, wend, priority);
			}
		}

		/// <summary>
		/// Draw a window layer's line
		/// </summary>
		public void renderWindow(int line, int startCell, int endCell, bool priority)
		{
			int winAddressData = (baseAddress[WIN] & windowBAmask);


			int hcell, palette;
			int charData, temp;
			int line_base;
			int leftColPitch;
			int tileLine;
			bool mirror, vflip;

			int tchar;

			// rows * 2 bytes
			leftColPitch = ((h40_enabled) ? 6 : 5);
			line_base = winAddressData + ((line >> 3) << leftColPitch << 1);
			tileLine = line & 7;

			rgbLineDest = bufferStartPointer + (startCell << 3);

			if (sh_enabled)
			{
				for (hcell = startCell; hcell <= endCell; hcell++)
				{
					// name table data location
					tmpIdx = (line_base + (hcell << 1)) & 0xfffe;
					tchar = ((vram[tmpIdx] << 8) | (vram[tmpIdx + 1])) & 0xffff;

					vflip = ((tchar & 0x1000) != 0);
					mirror = ((tchar & 0x0800) != 0);

					charData = ((tchar & 0x7ff) << (5 + ilce_shift)) + (vflip ? (((8 << ilce_shift) - 1 - tileLine - (ilce_shift << 3)) << 2 + ilce_shift) : (tileLine << 2 + ilce_shift));

					palette = ((tchar >> 13) & 3) << 4;

					if (((tchar & 0x8000) == 0) == priority)
					{
						wrongPriority = true;
						rgbLineDest += 8;
					}
					else
					{
						tmpIdx = charData & 0xfffc;
						tchar = vram[tmpIdx] << 24 | vram[tmpIdx + 1] << 16 | vram[tmpIdx + 2] << 8 | vram[tmpIdx + 3];
						if (tchar == 0 && !priority)
						{//transparent
							rgbLineDest += 8;
						}
						else
						{
							// drawing happens here (since window overlapping may cross vdp composite line)
							if (mirror)
							{
								currentSHIndex = 0;
								deltaStep = 1;
							}
							else
							{
								currentSHIndex = 7;
								deltaStep = -1;
							}
							int actualShIndex = rgbLineDest + currentSHIndex;
							int newData;


							// pixel 1 of 8 pixels
							temp = tchar & 0xf;
							if (temp != 0)
							{
								//normal color or highlight, depending of priority bit
								//priority=1 -> normal color on every non-transparent tile (sprite included)
								newData = priority ? cram_rgb[palette + temp] | N_INTENSITY_BG_MASK : (cram_rgb[palette + temp] >>> 1) & ALPHA_OUT_MASK | H_INTENSITY_BG_MASK;
								rgbLineData[actualShIndex] = newData;
							}
							else if (priority)
							{
								// if there's some prio sprite painted, it gets normal color
								if ((rgbLineData[actualShIndex] & H_INTENSITY_BG_MASK) != 0)
								{
									newData = ((rgbLineData[actualShIndex] & ALPHA_OUT_MASK) << 1) | (rgbLineData[actualShIndex] & SPRITE_PIXEL_MASK) | N_INTENSITY_BG_MASK;
									rgbLineData[actualShIndex] = newData;
								}
							}
							currentSHIndex += deltaStep;
							actualShIndex = rgbLineDest + currentSHIndex;

							// pixel 2 of 8 pixels
							temp = (tchar & 0xf0) >> 4;
							if (temp != 0)
							{
								//normal color or highlight, depending of priority bit
								//priority=1 -> normal color on every non-transparent tile (sprite included)
								newData = priority ? cram_rgb[palette + temp] | N_INTENSITY_BG_MASK : (cram_rgb[palette + temp] >>> 1) & ALPHA_OUT_MASK | H_INTENSITY_BG_MASK;
								rgbLineData[actualShIndex] = newData;
							}
							else if (priority)
							{
								// if there's some prio sprite painted, it gets normal color
								if ((rgbLineData[actualShIndex] & H_INTENSITY_BG_MASK) != 0)
								{
									newData = ((rgbLineData[actualShIndex] & ALPHA_OUT_MASK) << 1) | (rgbLineData[actualShIndex] & SPRITE_PIXEL_MASK) | N_INTENSITY_BG_MASK;
									rgbLineData[actualShIndex] = newData;
								}
							}
							currentSHIndex += deltaStep;
							actualShIndex = rgbLineDest + currentSHIndex;


							// pixel 3 of 8 pixels
							temp = (tchar & 0xf00) >> 8;
							if (temp != 0)
							{
								//normal color or highlight, depending of priority bit
								//priority=1 -> normal color on every non-transparent tile (sprite included)
								newData = priority ? cram_rgb[palette + temp] | N_INTENSITY_BG_MASK : (cram_rgb[palette + temp] >>> 1) & ALPHA_OUT_MASK | H_INTENSITY_BG_MASK;
								rgbLineData[actualShIndex] = newData;
							}
							else if (priority)
							{
								// if there's some prio sprite painted, it gets normal color
								if ((rgbLineData[actualShIndex] & H_INTENSITY_BG_MASK) != 0)
								{
									newData = ((rgbLineData[actualShIndex] & ALPHA_OUT_MASK) << 1) | (rgbLineData[actualShIndex] & SPRITE_PIXEL_MASK) | N_INTENSITY_BG_MASK;
									rgbLineData[actualShIndex] = newData;
								}
							}
							currentSHIndex += deltaStep;
							actualShIndex = rgbLineDest + currentSHIndex;

							// pixel 4 of 8 pixels
							temp = (tchar & 0xf000) >> 12;
							if (temp != 0)
							{
								//normal color or highlight, depending of priority bit
								//priority=1 -> normal color on every non-transparent tile (sprite included)
								newData = priority ? cram_rgb[palette + temp] | N_INTENSITY_BG_MASK : (cram_rgb[palette + temp] >>> 1) & ALPHA_OUT_MASK | H_INTENSITY_BG_MASK;
								rgbLineData[actualShIndex] = newData;
							}
							else if (priority)
							{
								// if there's some prio sprite painted, it gets normal color
								if ((rgbLineData[actualShIndex] & H_INTENSITY_BG_MASK) != 0)
								{
									newData = ((rgbLineData[actualShIndex] & ALPHA_OUT_MASK) << 1) | (rgbLineData[actualShIndex] & SPRITE_PIXEL_MASK) | N_INTENSITY_BG_MASK;
									rgbLineData[actualShIndex] = newData;
								}
							}
							currentSHIndex += deltaStep;
							actualShIndex = rgbLineDest + currentSHIndex;


							// pixel 5 of 8 pixels
							temp = (tchar & 0xf0000) >> 16;
							if (temp != 0)
							{
								//normal color or highlight, depending of priority bit
								//priority=1 -> normal color on every non-transparent tile (sprite included)
								newData = priority ? cram_rgb[palette + temp] | N_INTENSITY_BG_MASK : (cram_rgb[palette + temp] >>> 1) & ALPHA_OUT_MASK | H_INTENSITY_BG_MASK;
								rgbLineData[actualShIndex] = newData;
							}
							else if (priority)
							{
								// if there's some prio sprite painted, it gets normal color
								if ((rgbLineData[actualShIndex] & H_INTENSITY_BG_MASK) != 0)
								{
									newData = ((rgbLineData[actualShIndex] & ALPHA_OUT_MASK) << 1) | (rgbLineData[actualShIndex] & SPRITE_PIXEL_MASK) | N_INTENSITY_BG_MASK;
									rgbLineData[actualShIndex] = newData;
								}
							}
							currentSHIndex += deltaStep;
							actualShIndex = rgbLineDest + currentSHIndex;

							// pixel 6 of 8 pixels
							temp = (tchar & 0xf00000) >> 20;
							if (temp != 0)
							{
								//normal color or highlight, depending of priority bit
								//priority=1 -> normal color on every non-transparent tile (sprite included)
								newData = priority ? cram_rgb[palette + temp] | N_INTENSITY_BG_MASK : (cram_rgb[palette + temp] >>> 1) & ALPHA_OUT_MASK | H_INTENSITY_BG_MASK;
								rgbLineData[actualShIndex] = newData;
							}
							else if (priority)
							{
								// if there's some prio sprite painted, it gets normal color
								if ((rgbLineData[actualShIndex] & H_INTENSITY_BG_MASK) != 0)
								{
									newData = ((rgbLineData[actualShIndex] & ALPHA_OUT_MASK) << 1) | (rgbLineData[actualShIndex] & SPRITE_PIXEL_MASK) | N_INTENSITY_BG_MASK;
									rgbLineData[actualShIndex] = newData;
								}
							}
							currentSHIndex += deltaStep;
							actualShIndex = rgbLineDest + currentSHIndex;

							// pixel 7 of 8 pixels
							temp = (tchar & 0xf000000) >> 24;
							if (temp != 0)
							{
								//normal color or highlight, depending of priority bit
								//priority=1 -> normal color on every non-transparent tile (sprite included)
								newData = priority ? cram_rgb[palette + temp] | N_INTENSITY_BG_MASK : (cram_rgb[palette + temp] >>> 1) & ALPHA_OUT_MASK | H_INTENSITY_BG_MASK;
								rgbLineData[actualShIndex] = newData;
							}
							else if (priority)
							{
								// if there's some prio sprite painted, it gets normal color
								if ((rgbLineData[actualShIndex] & H_INTENSITY_BG_MASK) != 0)
								{
									newData = ((rgbLineData[actualShIndex] & ALPHA_OUT_MASK) << 1) | (rgbLineData[actualShIndex] & SPRITE_PIXEL_MASK) | N_INTENSITY_BG_MASK;
									rgbLineData[actualShIndex] = newData;
								}
							}
							currentSHIndex += deltaStep;
							actualShIndex = rgbLineDest + currentSHIndex;

							// pixel 8 of 8 pixels
							temp = ((tchar >>> 28) & 0xf);
							if (temp != 0)
							{
								//normal color or highlight, depending of priority bit
								//priority=1 -> normal color on every non-transparent tile (sprite included)
								newData = priority ? cram_rgb[palette + temp] | N_INTENSITY_BG_MASK : (cram_rgb[palette + temp] >>> 1) & ALPHA_OUT_MASK | H_INTENSITY_BG_MASK;
								rgbLineData[actualShIndex] = newData;
							}
							else if (priority)
							{
								// if there's some prio sprite painted, it gets normal color
								if ((rgbLineData[actualShIndex] & H_INTENSITY_BG_MASK) != 0)
								{
									newData = ((rgbLineData[actualShIndex] & ALPHA_OUT_MASK) << 1) | (rgbLineData[actualShIndex] & SPRITE_PIXEL_MASK) | N_INTENSITY_BG_MASK;
									rgbLineData[actualShIndex] = newData;
								}
							}
							rgbLineDest += 8;
						}
					}
				}


				return;
			}
			for (hcell = startCell; hcell <= endCell; hcell++)
			{
				// name table data location
				tmpIdx = (line_base + (hcell << 1)) & 0xfffe;
				tchar = ((vram[tmpIdx] << 8) | (vram[tmpIdx + 1])) & 0xffff;
				vflip = ((tchar & 0x1000) != 0);
				mirror = ((tchar & 0x0800) != 0);

				charData = ((tchar & 0x7ff) << (5 + ilce_shift)) + (vflip ? (((8 << ilce_shift) - 1 - tileLine - (ilce_shift << 3)) << 2 + ilce_shift) : (tileLine << 2 + ilce_shift));

				palette = ((tchar >> 13) & 3) << 4;

				if (((tchar & 0x8000) == 0) == priority)
				{
					wrongPriority = true;
					rgbLineDest += 8;
				}
				else
				{
					tmpIdx = charData & 0xfffc;
					tchar = vram[tmpIdx] << 24 | vram[tmpIdx + 1] << 16 | vram[tmpIdx + 2] << 8 | vram[tmpIdx + 3];
					if (tchar == 0)
					{//transparent
						rgbLineDest += 8;
					}
					else
					{
						if (mirror)
						{
							//mirrored
							temp = (tchar >> 28) & 0xf;
							if (temp != 0)
							{
								rgbLineData[rgbLineDest + 7] = cram_rgb[palette + temp];
							}
							temp = (tchar >> 24) & 0xf;
							if (temp != 0)
							{
								rgbLineData[rgbLineDest + 6] = cram_rgb[palette + temp];
							}
							temp = (tchar >> 20) & 0xf;
							if (temp != 0)
							{
								rgbLineData[rgbLineDest + 5] = cram_rgb[palette + temp];
							}
							temp = (tchar >> 16) & 0xf;
							if (temp != 0)
							{
								rgbLineData[rgbLineDest + 4] = cram_rgb[palette + temp];
							}
							temp = (tchar >> 12) & 0xf;
							if (temp != 0)
							{
								rgbLineData[rgbLineDest + 3] = cram_rgb[palette + temp];
							}
							temp = (tchar >> 8) & 0xf;
							if (temp != 0)
							{
								rgbLineData[rgbLineDest + 2] = cram_rgb[palette + temp];
							}
							temp = (tchar >> 4) & 0xf;
							if (temp != 0)
							{
								rgbLineData[rgbLineDest + 1] = cram_rgb[palette + temp];
							}
							temp = tchar & 0xf;
							if (temp != 0)
							{
								rgbLineData[rgbLineDest] = cram_rgb[palette + temp];
							}
						}
						else
						{ //normal
							temp = (tchar >> 28) & 0xf;
							if (temp != 0)
							{
								rgbLineData[rgbLineDest] = cram_rgb[palette + temp];
							}
							temp = (tchar >> 24) & 0xf;
							if (temp != 0)
							{
								rgbLineData[rgbLineDest + 1] = cram_rgb[palette + temp];
							}
							temp = (tchar >> 20) & 0xf;
							if (temp != 0)
							{
								rgbLineData[rgbLineDest + 2] = cram_rgb[palette + temp];
							}
							temp = (tchar >> 16) & 0xf;
							if (temp != 0)
							{
								rgbLineData[rgbLineDest + 3] = cram_rgb[palette + temp];
							}
							temp = (tchar >> 12) & 0xf;
							if (temp != 0)
							{
								rgbLineData[rgbLineDest + 4] = cram_rgb[palette + temp];
							}
							temp = (tchar >> 8) & 0xf;
							if (temp != 0)
							{
								rgbLineData[rgbLineDest + 5] = cram_rgb[palette + temp];
							}
							temp = (tchar >> 4) & 0xf;
							if (temp != 0)
							{
								rgbLineData[rgbLineDest + 6] = cram_rgb[palette + temp];
							}
							temp = tchar & 0xf;
							if (temp != 0)
							{
								rgbLineData[rgbLineDest + 7] = cram_rgb[palette + temp];
							}
						}
						rgbLineDest += 8;
					}
				}
			}
		}


		/// <summary>
		/// process a scanline
		/// </summary>
		public void processScanline(int line, bool drawBG)
		{
			lastLineRendered = line;
			if (spriteTableDirty)
			{
				// reparse sprites on required cases
				parseSprites(false);
				spriteTableDirty = false;
			}
			if (drawBG)
				drawBGLine(line);

			if (disp_enabled)
			{
				bool winLineDrawn = false;//this means window just doesnt drawn, it doesn't mean display is off
				if (win_b_align)
				{//if win_b_align then y-start in lines: bottom
					if (line >= windowVedge) winLineDrawn = true;
				}
				else if (line < windowVedge)
				{
					winLineDrawn = true;
				}

				if (!winLineDrawn)
				{
					if (win_r_align && win_h_bp == 0)
					{
						winLineDrawn = true;
					}
					else if (!win_r_align && win_h_bp >= screenHCells)
					{
						winLineDrawn = true;
					}
				}
				// there are 2 segments on each step that is drawn (priority = 1 and 0)
				bool cprio1 = false;

				// Draw scrolling plane B
				if (console.render_scrollb) renderScrollLayer(line, SCROLL_B, false);
				bool cprio0 = wrongPriority;
				wrongPriority = false;
				if (winLineDrawn)
				{
					// Draw window plane
					if (console.render_win) renderWindow(line, 0, screenHCells, false);
				}
				else
				{
					// Draw scrolling plane A
					if (console.render_scrolla) renderScrollLayer(line, SCROLL_A, false);
				}
				cprio1 = wrongPriority;
				wrongPriority = false;
				bool cprio2 = (evalSpriteLine(line) != 0);

				if (cprio2)
				{
					// Draw sprites
					if (console.render_sprites) renderSprites(line, false);
					cprio2 = wrongPriority;
					wrongPriority = false;
				}
				if (cprio0)
				{
					// Draw scrolling plane B
					if (console.render_scrollb) renderScrollLayer(line, SCROLL_B, true);
				}

				if (winLineDrawn)
				{
					if (cprio1)
					{
						// Draw window plane
						if (console.render_win) renderWindow(line, 0, screenHCells, true);
					}
				}
				else
				{
					if (cprio1)
					{
						// Draw scrolling plane A
						if (console.render_scrolla) renderScrollLayer(line, SCROLL_A, true);
					}
				}

				if (cprio2)
				{
					// Draw sprites
					if (console.render_sprites) renderSprites(line, true);
				}
			}
		}

		/// <summary>
		/// Render the composition line to screen
		/// </summary>
		public void renderScanline(int line)
		{
			// The current line we are rendering, scanline contains the real scanline position,
			// fullIndex will be moved to V30 offset

			int fullIndex = line + lineVOffset;

			if (fullIndex >= 240) return;

			if (copy_mode_line)
				console._scr.updateScanline(rgbLineData, fullIndex, bufferStartPointer - 8, bufferStartPointer, screenHDots);
			else
				console._scr.updateScanline(rgbLineData, fullIndex, bufferStartPointer, 320 * fullIndex + bufferStartPointer - 8, screenHDots);
		}

		/// <summary>
		/// parse sprite attributes
		/// </summary>
		public void parseSprites(bool midframe)
		{
			int nspr = 0;
			int si = 0;
			lowestPrioritySpriteIdx = 0;


			if (spriteMaskMode && !midframe)
			{
				spriteMaskMode = false;
				spriteSpecialMaskMode = false;
				lineReallyMasked = false;
				System.Buffer.BlockCopy(defaultLineMasked, 0, lineMasked, 0, lineMasked.Length * SIZE_OF_INT);
				System.Buffer.BlockCopy(defaultLineSpecialMask, 0, lineSpecialMask, 0, lineSpecialMask.Length);
			}

			do
			{
				nspr = spritebuf[si].parse(nspr, si, midframe);
				lowestPrioritySpriteIdx = si;
			}
			while (++si < spriteLimit && nspr != 0);
			if (spriteSpecialMaskMode)
			{
				// current and new sprite masking effects are too crude (cmp. to Gens) to predict, so let's make a scan for now
				for (int t = 0; t < lineMasked.Length; t++)
				{
					if (lineMasked[t] != VECTOR_SPRITE_INDEX)
						if (!lineSpecialMask[t])
							lineMasked[t] = VECTOR_SPRITE_INDEX;
				}
			}
		}

		/// <summary>
		/// find sprites that are on a given line
		/// </summary>
		public int evalSpriteLine(int line)
		{
			// evaluate how many sprites are on line, and if masking will take place on the line:
			int spriteCount = 0;
			lineReallyMasked = false;
			spriteDrawnLine = 0;
			spriteDrawnPixels = 0;
			lowestPrioritySpriteLineIdx = 0;
			line <<= ilce_shift;
			for (int b = 0; b <= lowestPrioritySpriteIdx; b++)
			{
				if (spritebuf[b].online(line))
				{
					if (spriteMaskMode)
						if (lineMasked[line] != VECTOR_SPRITE_INDEX && b < lineMasked[line])
							lineReallyMasked = true;
					if (!spritebuf[b].onScreen)
					{
						spriteDrawnLine++;
						spriteDrawnPixels += spritebuf[b].hDots;
					}
					else
					{
						spriteDrawnLine++;
						spriteDrawnPixels += spritebuf[b].hDots;
						if (spriteDrawnLine > spriteLimitLine)
						{
							reg_status.SpriteOverflow = 1;
							spriteOverflowIdx = IDX_NONE;
							return spriteCount;
						}
						if (spriteDrawnPixels > screenHDots)
						{
							reg_status.SpriteOverflow = 1;
							lowestPrioritySpriteLineIdx = spriteCount;
							spriteOverflowIdx = b;
							spriteRestoreLength = (spriteDrawnPixels - screenHDots) % screenHDots;
							spriteRestoreX = spritebuf[b].x + spritebuf[b].hDots - spriteRestoreLength;
							if (spriteRestoreX >= screenHDots)
							{
								spriteRestoreLength = 0;
								spriteOverflowIdx = IDX_NONE; // key for line restore not needed
							}
							else if (spriteRestoreX + spriteRestoreLength >= screenHDots)
							{
								spriteRestoreLength = screenHDots - spriteRestoreX;
							}
							if (spriteRestoreX < 0)
							{
								if (spriteRestoreX + spriteRestoreLength <= 0)
								{
									spriteRestoreLength = 0;
									spriteOverflowIdx = IDX_NONE; // key for line restore not needed
								}
								else
								{
									spriteRestoreLength += spriteRestoreX;
									spriteRestoreX = 0;
								}
							}
							spriteLineIds[spriteCount++] = b;
							// the next sprite remains
							return spriteCount;
						}
						else
						{
							lowestPrioritySpriteLineIdx = spriteCount;
							spriteLineIds[spriteCount++] = b;
						}
					}
				}
			}
			// no overflow
			spriteOverflowIdx = IDX_NONE;
			return spriteCount;
		}

		/// <summary>
		/// draw selected sprites on line
		/// </summary>
		public void renderSprites(int line, bool priority)
		{
			if (!priority)
				System.Buffer.BlockCopy(defaultSpritePixelMask, 0, spritePixelMask, 0, spritePixelMask.Length * SIZE_OF_INT);
			line <<= ilce_shift;
			for (int s = lowestPrioritySpriteLineIdx; s >= 0; s--)
			{
				// lowest priority sprites are drawn first, so higher priority sprites end up on top
				spritebuf[spriteLineIds[s]].drawLine(line, priority);
			}

		}

		/// <summary>
		/// Return the state of display_enable
		/// </summary>
		public bool is_display_enabled()
		{
			return disp_enabled;
		}



		public int StateSize
		{
			get
			{
				return VIDEO_RAM_SIZE + (CRAM_SIZE + VSRAM_SIZE + 64) * SIZE_OF_INT + 24;
			}

		}

		/// <summary>
		/// Status of videoprocessor
		/// </summary>
		public StatusReg RegStatus
		{
			get
			{
				return reg_status;
			}
		}

		public bool DmaFreezeActiveScan
		{
			set
			{
				dmaFreezeActiveScan = value;
			}
		}

		/// <summary>
		/// is Video processor in V30 Mode?
		/// Vertical cells 28 or 30
		/// </summary>
		public bool V30Enabled
		{
			get
			{
				return v30_enabled;
			}
		}

		/// <summary>
		/// The current scanline
		/// </summary>
		public int Scanline
		{
			get
			{
				return scanline;
			}
			set
			{
				scanline = value;
			}
		}

		/// <summary>
		/// Retrieves the whole console where VDP emulator is located
		/// </summary>
		public Genesis.Genesis Console
		{
			get
			{
				return console;
			}
		}


		/// <summary>
		/// Called when the CPU acknowledges an interrupt
		/// </summary>
		public void interruptAcknowledged(int IRQ_Level)
		{
			if (IRQ_Level == 4)
			{
				hint_pending = false;
			}
			else
			{
				vint_pending = false;
				reg_status.VINTpending = 0;
			}
		}

		/// <summary>
		/// Restore the state of the VDP
		/// </summary>
		public void RestoreState(sbyte[] buffer, int offset)
		{
			if (buffer == null || offset < 0 || (buffer.Length) < (offset))
				return;
			int ptr = offset;
			reset();
			System.Buffer.BlockCopy(buffer, ptr, vram, 0, VIDEO_RAM_SIZE);
			ptr += VIDEO_RAM_SIZE;
			for (int i = 0; i < CRAM_SIZE; i++)
			{

				cram[i] = EmulatorUtils.IntFromByteArray(buffer, ptr);
				ptr += SIZE_OF_INT;

			}
			for (int i = 0; i < VSRAM_SIZE; i++)
			{

				vsram[i] = EmulatorUtils.IntFromByteArray(buffer, ptr);
				ptr += SIZE_OF_INT;

			}
			if (RGBA_mode)
			{
				for (int i = 0; i < 64; i++)
				{
					cram_rgb[i] = EmulatorUtils.IntFromByteArray(buffer, ptr);
					ptr += SIZE_OF_INT;
				}
			}
			else
			{

				uint swap;
				for (int i = 0; i < 64; i++)
				{
					swap = (uint)EmulatorUtils.IntFromByteArray(buffer, ptr);
					cram_rgb[i] = (int)(((swap) >> 8) | ((swap) << 24));
					ptr += SIZE_OF_INT;
				}
			}
			System.Buffer.BlockCopy(buffer, ptr, dreg, 0, 24);
			address_set_pending = false;
			for (int i = 0; i < 24; i++)
			{
				int data = 0x8000 | ((i & 0xff) << 8) | (dreg[i] & 0xff);
				write_ctrl(data);
			}

			if (vsram[75] == unchecked((int)0xbabeaffe))
			{
				// These fix for old saves made before this version,
				// I was too lazy to increse the version number,
				// an easy hack like this is useful sometimes.

				ram_access_mode = vsram[77];
				ram_dst_address = vsram[78];
				dma_src_address = vsram[79];
				vsram[75] = 0;
				vsram[77] = 0;
				vsram[78] = 0;
				vsram[79] = 0;
			}

			createBGStripTable();
		}

		/// <summary>
		/// Retrieve the state of the VDP
		/// </summary>
		public void RetrieveState(sbyte[] buffer, int offset, int length)
		{
			if (buffer == null || offset < 0 || (length) < 0 || (buffer.Length) < (offset + length))
				return;
			int ptr = offset;
			System.Buffer.BlockCopy(vram, 0, buffer, offset, VIDEO_RAM_SIZE);
			ptr += VIDEO_RAM_SIZE;
			for (int i = 0; i < CRAM_SIZE; i++)
			{
				EmulatorUtils.IntToByteArray(buffer, cram[i], ptr);
				ptr += SIZE_OF_INT;
			}
			uint isEmulatorData = 0xbabeaffe;
			vsram[75] = (int)isEmulatorData;
			vsram[77] = ram_access_mode;
			vsram[78] = ram_dst_address;
			vsram[79] = dma_src_address;
			for (int i = 0; i < VSRAM_SIZE; i++)
			{
				EmulatorUtils.IntToByteArray(buffer, vsram[i], ptr);
				ptr += SIZE_OF_INT;
			}
			if (RGBA_mode)
				for (int i = 0; i < 64; i++)
				{
					EmulatorUtils.IntToByteArray(buffer, cram_rgb[i], ptr);
					ptr += SIZE_OF_INT;
				}
			else
			{
				uint swap;
				for (int i = 0; i < 64; i++)
				{
					swap = (uint)cram_rgb[i];
					swap = (swap) >> 24 | (swap) << 8;
					EmulatorUtils.IntToByteArray(buffer, (int)swap, ptr);
					ptr += SIZE_OF_INT;
				}
			}
			System.Buffer.BlockCopy(dreg, 0, buffer, ptr, 24);
		}


		/// <summary>
		/// One entry of the sprite attribute table
		/// </summary>
		[Il2CppSetOption(Option.NullChecks, false)]
		[Il2CppSetOption(Option.ArrayBoundsChecks, false)]
		private class Sprite
		{
			internal int hpos;
			internal int vpos;
			internal int x;
			internal int y;
			internal int hCells;
			internal int vCells;
			internal int hDots;
			internal int vDots;
			internal int linkdata;
			internal int num;
			internal bool priority;
			internal bool onScreen;
			internal bool inbound;
			internal bool vf;
			internal bool hf;
			internal bool isMaskSprite;
			internal int pal;
			internal int p_idx;
			internal int index;
			private VDP vdp;

			public Sprite(VDP vdp)
			{
				this.vdp = vdp;
			}

			/// <summary>
			/// read the attributes of a sprite; returns the link to the next sprite
			/// </summary>
			public int parse(int num, int index, bool midframe)
			{
				this.num = num;
				this.index = index;
				int attrAddress = vdp.baseAddress[SPRITES] + (num << 3);
				int data;

				// a mid-frame change only updates pattern, flags and horizontal position
				if (!midframe)
				{
					data = vdp.vram_w(attrAddress);
					vpos = (vdp.ilce_mode == ILCE_2) ? (data & 0x3ff) : (data & 0x1ff);

					data = vdp.vram_w(attrAddress + 2);
					hCells = ((data >> 10) & 3) + 1;
					vCells = ((data >> 8) & 3) + 1;
					linkdata = data & 0x7f;
				}

				data = vdp.vram_w(attrAddress + 4);
				priority = (data & 0x8000) != 0;
				vf = (data & 0x1000) != 0;
				hf = (data & 0x0800) != 0;
				pal = ((data >> 13) & 3) << 4;
				p_idx = (data & 0x7ff) << (5 + vdp.ilce_shift);

				data = vdp.vram_w(attrAddress + 6);
				hpos = data & 0x1ff;
				x = hpos - 128;

				if (!midframe)
				{
					y = (vdp.ilce_mode == ILCE_2) ? vpos - 256 : vpos - 128;
					hDots = hCells << 3;
					vDots = vCells << (3 + vdp.ilce_shift);
				}

				int visibleLines = vdp.screenVDots << vdp.ilce_shift;
				inbound = (y + vDots >= 0) && (y < visibleLines);
				onScreen = (x < vdp.screenHDots) && (x + hDots >= 0) && inbound;

				// sprites at x = 0 mask the lower priority sprites of their lines
				if (!midframe && inbound)
				{
					if (hpos == 0)
					{
						if (linkdata != 0 && index != 0)
						{
							vdp.spriteMaskMode = true;
							for (int l = y; l < y + vDots; l++)
							{
								if (l >= 0 && l < visibleLines && vdp.lineMasked[l] == VECTOR_SPRITE_INDEX)
									vdp.lineMasked[l] = index;
							}
						}
					}
					else if (hpos == 1)
					{
						vdp.spriteSpecialMaskMode = true;
						for (int l = y; l < y + vDots; l++)
						{
							if (l >= 0 && l < visibleLines)
								vdp.lineSpecialMask[l] = true;
						}
					}
				}
				return linkdata;
			}

			/// <summary>
			/// is the sprite on the given line?
			/// </summary>
			public bool online(int line)
			{
				return line >= y && line < y + vDots;
			}

			/// <summary>
			/// draw the sprite's part of a line into the composition line
			/// </summary>
			public void drawLine(int line, bool prior)
			{
				if (vdp.ilce_mode == ILCE_2)
				{
					drawLineIL2(line, prior);
					return;
				}
				if (prior != priority)
				{
					vdp.wrongPriority = true;
					return;
				}
				if (vdp.spriteMaskMode && vdp.lineReallyMasked && vdp.lineMasked[line] < index)
					return;

				int restoreDest = 0;
				bool restoreNeeded = false;
				if (index == vdp.spriteOverflowIdx)
				{
					// save the pixels that the overflowing sprite must not cover
					restoreDest = vdp.bufferStartPointer + vdp.spriteRestoreX;
					System.Buffer.BlockCopy(vdp.rgbLineData, restoreDest * SIZE_OF_INT, vdp.spriteRestore, 0, vdp.spriteRestoreLength * SIZE_OF_INT);
					restoreNeeded = true;
				}

				int spriteLine = vf ? vDots - 1 - (line - y) : line - y;
				int cellLine = spriteLine & ((8 << vdp.ilce_shift) - 1);
				spriteLine >>= 3 + vdp.ilce_shift;
				int patternAddress = p_idx + (spriteLine << (5 + vdp.ilce_shift));
				int cellStride = vCells << (5 + vdp.ilce_shift);
				int step = hf ? -8 : 8;

				vdp.rgbLineDest = vdp.bufferStartPointer + x;
				if (hf)
					vdp.rgbLineDest += hDots - 8;

				for (int cell = 0; cell < hCells; cell++)
				{
					int pattern = vdp.vram_l(patternAddress + (cellLine << 2));
					if (pattern != 0 && vdp.rgbLineDest >= vdp.bufferStartPointer - 8 && vdp.rgbLineDest <= vdp.bufferStartPointer + vdp.screenHDots)
					{
						for (int px = 0; px < 8; px++)
						{
							int dest = vdp.rgbLineDest + (hf ? px : 7 - px);
							int color = pattern & 0xf;
							pattern >>>= 4;
							if (color == 0)
								continue;

							if (vdp.sh_enabled)
							{
								int colorIdx = pal + color;
								if (colorIdx == 62)
								{
									// highlight operator
									int current = vdp.rgbLineData[dest];
									if ((current & vdp.SPRITE_PIXEL_MASK) == 0)
									{
										if ((current & vdp.H_INTENSITY_BG_MASK) != 0)
										{
											if ((current & vdp.CHANGED_BY_OPERATOR) == 0)
											{
												vdp.rgbLineData[dest] = ((current & vdp.ALPHA_OUT_MASK) << 1) | vdp.N_INTENSITY_BG_MASK | vdp.CHANGED_BY_OPERATOR;
											}
											else
											{
												int normal = (current & vdp.ALPHA_OUT_MASK) << 1;
												vdp.rgbLineData[dest] = vdp.getHighliteColor(normal & vdp.ALPHA_OUT_MASK) | vdp.CHANGED_BY_OPERATOR;
											}
										}
										else if ((current & vdp.N_INTENSITY_BG_MASK) != 0 && (current & vdp.CHANGED_BY_OPERATOR) == 0)
										{
											vdp.rgbLineData[dest] = vdp.getHighliteColor(current & vdp.ALPHA_OUT_MASK) | vdp.CHANGED_BY_OPERATOR;
										}
									}
								}
								else if (colorIdx == 63)
								{
									// shadow operator
									vdp.rgbLineData[dest] = (vdp.rgbLineData[dest] >>> 1) & vdp.SHADOW_MASK;
								}
								else
								{
									int newData;
									if (!priority)
									{
										if (vdp.spritePixelMask[dest] != VECTOR_SPRITE_INDEX)
											vdp.reg_status.SpriteCollision = 1;
										vdp.spritePixelMask[dest] = index;
										if (color != 14)
											newData = ((vdp.cram_rgb[colorIdx] >>> 1) & vdp.ALPHA_OUT_MASK) | vdp.SPRITE_PIXEL_MASK | vdp.H_INTENSITY_BG_MASK;
										else
											newData = vdp.cram_rgb[colorIdx] | vdp.SPRITE_PIXEL_MASK | vdp.N_INTENSITY_BG_MASK;
									}
									else
									{
										if (vdp.spritePixelMask[dest] < index)
										{
											vdp.reg_status.SpriteCollision = 1;
											continue;
										}
										newData = vdp.cram_rgb[colorIdx] | vdp.SPRITE_PIXEL_MASK | vdp.N_INTENSITY_BG_MASK;
									}
									vdp.rgbLineData[dest] = newData;
								}
							}
							else
							{
								if (!priority)
								{
									if (vdp.spritePixelMask[dest] != VECTOR_SPRITE_INDEX)
										vdp.reg_status.SpriteCollision = 1;
									vdp.spritePixelMask[dest] = index;
								}
								else if (vdp.spritePixelMask[dest] < index)
								{
									vdp.reg_status.SpriteCollision = 1;
									continue;
								}
								vdp.rgbLineData[dest] = vdp.cram_rgb[pal + color];
							}
						}
					}
					vdp.rgbLineDest += step;
					patternAddress += cellStride;
				}

				if (restoreNeeded)
				{
					System.Buffer.BlockCopy(vdp.spriteRestore, 0, vdp.rgbLineData, restoreDest * SIZE_OF_INT, vdp.spriteRestoreLength * SIZE_OF_INT);
				}
			}

			/// <summary>
			/// average of two colors (per channel)
			/// </summary>
			private int getRGBaverage(int col_a, int col_b)
			{
				return (int)(((uint)(col_a ^ col_b) & 0xfefefefe) >> 1) + (col_a & col_b);
			}

			/// <summary>
			/// draw the sprite's part of a line in interlace mode 2 (two tile lines blended)
			/// </summary>
			private void drawLineIL2(int line, bool prior)
			{
				if (prior != priority)
				{
					vdp.wrongPriority = true;
					return;
				}
				if (vdp.spriteMaskMode && vdp.lineReallyMasked && vdp.lineMasked[line] < index)
					return;

				int restoreDest = 0;
				bool restoreNeeded = false;
				if (index == vdp.spriteOverflowIdx)
				{
					restoreDest = vdp.bufferStartPointer + vdp.spriteRestoreX;
					System.Buffer.BlockCopy(vdp.rgbLineData, restoreDest * SIZE_OF_INT, vdp.spriteRestore, 0, vdp.spriteRestoreLength * SIZE_OF_INT);
					restoreNeeded = true;
				}

				int spriteLine = vf ? vDots - 1 - (line - y) : line - y;
				int nextLineOffset = vf ? -4 : 4;
				int cellLine = spriteLine & 14;
				if (cellLine == 0 && vf)
					nextLineOffset = 0;
				spriteLine >>= 4;
				int patternAddress = p_idx + (spriteLine << 6);
				int cellStride = vCells << 6;
				int step = hf ? -8 : 8;

				vdp.rgbLineDest = vdp.bufferStartPointer + x;
				if (hf)
					vdp.rgbLineDest += hDots - 8;

				for (int cell = 0; cell < hCells; cell++)
				{
					int address = patternAddress + (cellLine << 2);
					int pattern = vdp.vram_l(address);
					int nextPattern = vdp.vram_l(address + nextLineOffset);
					if ((pattern | nextPattern) != 0 && vdp.rgbLineDest >= vdp.bufferStartPointer - 8 && vdp.rgbLineDest <= vdp.bufferStartPointer + vdp.screenHDots)
					{
						for (int px = 0; px < 8; px++)
						{
							int dest = vdp.rgbLineDest + (hf ? px : 7 - px);
							int color = pattern & 0xf;
							int nextColor = nextPattern & 0xf;
							pattern >>>= 4;
							nextPattern >>>= 4;
							if ((color | nextColor) == 0)
								continue;

							if (!priority)
							{
								if (vdp.spritePixelMask[dest] == VECTOR_SPRITE_INDEX)
									vdp.spritePixelMask[dest] = index;
								else
									vdp.reg_status.SpriteCollision = 1;
							}
							else if (vdp.spritePixelMask[dest] < index)
							{
								vdp.reg_status.SpriteCollision = 1;
								continue;
							}
							vdp.rgbLineData[dest] = getRGBaverage(vdp.cram_rgb[pal + color], vdp.cram_rgb[pal + nextColor]);
						}
					}
					vdp.rgbLineDest += step;
					patternAddress += cellStride;
				}

				if (restoreNeeded)
				{
					System.Buffer.BlockCopy(vdp.spriteRestore, 0, vdp.rgbLineData, restoreDest * SIZE_OF_INT, vdp.spriteRestoreLength * SIZE_OF_INT);
				}
			}
		}

	}
}
