/*
 * Emulates an MC68000 core. The constructor binds memory-access delegates to a Memory68K, builds a
 * 65536-entry table that maps every opcode word to a handler delegate, and loads the reset stack
 * pointer and PC from the vector table. Each execNextInstruction call first services a pending
 * interrupt whose level beats the mask, then fetches the opcode word at PC, advances PC and
 * dispatches through the table, adding the handler's cycles to the tick and timer counters.
 * Exceptions and autovectored interrupts share one path: make the supervisor stack active, push PC
 * then SR, and load PC from the vector table. Freeze counters let a scheduler skip cycles, and
 * RetrieveState/RestoreState store registers, SR and interrupt flags in a fixed 84-byte layout.
 */
#region + Using Directives

using System;
using System.Collections.Generic;
using Phoenix.Machine.CPU.Bus;
using Phoenix.Output;

#endregion


namespace Phoenix.Machine.CPU.M68000
{
	/// <summary>
	/// This class implements an MC68000 emulator.
	///
	/// Memory Shift/Rotate Instructions
	///
	///	Syntax: ASL  <ea>    Arithmetic Shift Left
	///          ASR  <ea>    Arithmetic Shift Right
	///          LSL  <ea>    Logical Shift Left
	///          LSR  <ea>    Logical Shift Right
	///          ROL  <ea>    Rotate Left without Extend
	///          ROR  <ea>    Rotate Right without Extend
	///          ROXL <ea>    Rotate Left with Extend
	///          ROXR <ea>    Rotate Right with Extend
	///
	///	Register Shift/Rotate Instructions:
	///
	///	Syntax:
	///		ASL   Dx,Dy    ASL   #<data>,Dy
	///		ASR   Dx,Dy    ASR   #<data>,Dy
	///		LSL   Dx,Dy    LSL   #<data>,Dy
	///		LSR   Dx,Dy    LSR   #<data>,Dy
	///		ROL   Dx,Dy    ROL   #<data>,Dy
	///		ROR   Dx,Dy    ROR   #<data>,Dy
	///		ROXL  Dx,Dy    ROXL  #<data>,Dy
	///		ROXR  Dx,Dy    ROXR  #<data>,Dy
	/// 
	/// Opcode specific:
	/// * ANDI/ORI/EORI to CCR/SR: uses ANDICCR/ORICCR/EORICCR, and ANDISR/ORISR/EORISR respectively
	/// </summary>
	[Unity.IL2CPP.CompilerServices.Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.ArrayBoundsChecks, false)]
	[Unity.IL2CPP.CompilerServices.Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.NullChecks, false)]
	public sealed partial class M68K : IGenesisSaveStateRetriever, ITickTimeProvider
	{
		// Register fields
		protected readonly int[] D = new int[8]; // data registers
		/// <summary>
		/// D holds the eight data registers and A the eight address registers. A[7] is the active
		/// stack pointer: while fSS is 0 it is the user stack and SSP holds the supervisor stack,
		/// and the exception paths swap the two on entry.
		/// </summary>
		protected readonly int[] A = new int[8]; // address registers
		/// <summary>
		/// OC is the opcode word being executed, and PC points past it once it has been fetched.
		/// lPC receives the PC in force just before an exception or interrupt jumps to its vector.
		/// </summary>
		protected int OC, PC, lPC, SSP;
		private int lPC_;

		// Flag fields, each as one int for faster manipulation at runtime
		protected int fC, fV, fnZ, fN;
		/// <summary>
		/// Each flag lives in its own int as 0 or 1, except fnZ, which is nonzero when the Z flag
		/// is clear; buildSR packs them all into the 16-bit SR word.
		/// </summary>
		protected int fX, fSS, fTM;
		/// <summary>
		/// processInterrupts compares the pending level with intMask, and autovector sets intMask
		/// to the accepted level, so requests at that level or lower wait.
		/// </summary>
		protected int intMask; // 3bit, mask for auto-vector interrupt processing

		// Operand addressing mode values
		protected const int EA_DN = 0;
		/// <summary>
		/// Addressing-mode codes 0 to 11, one per effective-address form, from data register direct
		/// up to immediate.
		/// </summary>
		protected const int EA_AN = 1;
		protected const int EA_AN_IND = 2;
		protected const int EA_AN_PI = 3;
		protected const int EA_AN_PD = 4;
		protected const int EA_AN_INDD = 5;
		protected const int EA_AN_INDI = 6;
		protected const int EA_ABS_W = 7;
		protected const int EA_ABS_L = 8;
		protected const int EA_PCD = 9;
		protected const int EA_PCI = 10;
		protected const int EA_IMM = 11;

		// Predefined interrupt/exception vector offset values
		protected const int V_SYSTEM_SSP = 0;
		/// <summary>
		/// Vector numbers. A vector's address in memory is its number times 4, so V_SYSTEM_PC is
		/// read from address 4 and V_TRAP_00_EXCEPTION from address 128 (0x80).
		/// </summary>
		protected const int V_SYSTEM_PC = 1;
		protected const int V_BUS_ERROR = 2;
		protected const int V_ADDRESS_ERROR = 3;
		protected const int V_ILLEGAL_INSTRUCTION = 4;
		protected const int V_DIVISION_BY_ZERO = 5;
		protected const int V_CHK_EXCEPTION = 6;
		protected const int V_TRAPV_EXCEPTION = 7;
		protected const int V_PRIVILEGE_VIOLATION = 8;
		protected const int V_TRACE_EXCEPTION = 9;
		protected const int V_LINE_A_EMULATOR = 10;
		protected const int V_LINE_F_EMULATOR = 11;
		protected const int V_RESERVED_00 = 12;
		protected const int V_RESERVED_01 = 13;
		protected const int V_RESERVED_02 = 14;
		protected const int V_RESERVED_03 = 15;
		protected const int V_RESERVED_04 = 16;
		protected const int V_RESERVED_05 = 17;
		protected const int V_RESERVED_06 = 18;
		protected const int V_RESERVED_07 = 19;
		protected const int V_RESERVED_08 = 20;
		protected const int V_RESERVED_09 = 21;
		protected const int V_RESERVED_10 = 22;
		protected const int V_RESERVED_11 = 23;
		protected const int V_SPURIOUS_EXCEPTION = 24;
		protected const int V_INT_REQUEST_LEVEL_1 = 25;
		protected const int V_INT_REQUEST_LEVEL_2 = 26;
		protected const int V_INT_REQUEST_LEVEL_3 = 27;
		protected const int V_INT_REQUEST_LEVEL_4 = 28;
		protected const int V_INT_REQUEST_LEVEL_5 = 29;
		protected const int V_INT_REQUEST_LEVEL_6 = 30;
		protected const int V_INT_REQUEST_LEVEL_7 = 31;
		protected const int V_TRAP_00_EXCEPTION = 32;
		protected const int V_TRAP_01_EXCEPTION = 33;
		protected const int V_TRAP_02_EXCEPTION = 34;
		protected const int V_TRAP_03_EXCEPTION = 35;
		protected const int V_TRAP_04_EXCEPTION = 36;
		protected const int V_TRAP_05_EXCEPTION = 37;
		protected const int V_TRAP_06_EXCEPTION = 38;
		protected const int V_TRAP_07_EXCEPTION = 39;
		protected const int V_TRAP_08_EXCEPTION = 40;
		protected const int V_TRAP_09_EXCEPTION = 41;
		protected const int V_TRAP_10_EXCEPTION = 42;
		protected const int V_TRAP_11_EXCEPTION = 43;
		protected const int V_TRAP_12_EXCEPTION = 44;
		protected const int V_TRAP_13_EXCEPTION = 45;
		protected const int V_TRAP_14_EXCEPTION = 46;
		protected const int V_TRAP_15_EXCEPTION = 47;
		protected const int V_RESERVED_12 = 48;
		protected const int V_RESERVED_13 = 49;
		protected const int V_RESERVED_14 = 50;
		protected const int V_RESERVED_15 = 51;
		protected const int V_RESERVED_16 = 52;
		protected const int V_RESERVED_17 = 53;
		protected const int V_RESERVED_18 = 54;
		protected const int V_RESERVED_19 = 55;
		protected const int V_RESERVED_20 = 56;
		protected const int V_RESERVED_21 = 57;
		protected const int V_RESERVED_22 = 58;
		protected const int V_RESERVED_23 = 59;
		protected const int V_RESERVED_24 = 60;
		protected const int V_RESERVED_25 = 61;
		protected const int V_RESERVED_26 = 62;
		protected const int V_RESERVED_27 = 63;

		// Interrupts
		private bool interruptPending;
		/// <summary>
		/// interruptPending is true while a nonzero level is requested. pendingInterrupt holds that
		/// level and is not cleared when the interrupt is taken, so fire_IntAck can pass it to
		/// listeners.
		/// </summary>
		private int pendingInterrupt;			// Current interrupt level (0 - 7)
		private bool interruptAcknowledged;

		// CPU state and clock timings
		private bool exceptionState;			// External handling required
		private bool suspendedState;			// External handling required
		private int tmpSR;										// Saved SR during exception processing
		/// <summary>
		/// frozen_cycles counts down the cycles still to be skipped; freeze sets it and unfreeze
		/// subtracts from it.
		/// </summary>
		private long frozen_cycles;				// 'Freeze' cycles
		/// <summary>
		/// clock_cycles is the cost of the instruction in progress: execNextInstruction zeroes it
		/// before dispatch, and handlers and the exception paths add to it.
		/// </summary>
		protected long clock_cycles;
		private long p_clock_cycles;
		private int extend_cycles;
		private long cc_timeslice;
		private long clockfreq;
		/// <summary>
		/// cycles is the running total read by getCPUTicks and getTickCount; it grows by each
		/// instruction's clock_cycles and by time passed to unfreeze.
		/// </summary>
		protected long cycles;
		/// <summary>
		/// timer_cycles grows only from executed instructions, never from unfreeze, and is read and
		/// cleared through pollTimer and resetTimer.
		/// </summary>
		private long timer_cycles;
		private bool externalResetRequest;

		// CPU mode toggles for the debugger - if no debugger is connected, these are left alone
		private bool debugMode;
		private bool logMode;
		private bool stepMode;
		private bool pcMode;
		private bool bkpMode;
		private bool watchMode;
    private bool nextStep;
		private bool error;
		/// <summary>
		/// Notified in registration order each time processInterrupts accepts an interrupt.
		/// </summary>
		private List<IIntAckListener> intAckListeners = new List<IIntAckListener>(); 
		protected bool ignore_TAS_WriteBack;
		private int haltPC;

		// Components that are available on every machine that contains an MC68K
		protected Memory68K memory;
		protected IMachineLogger logger;

		// Table with Opcode objects
		private static readonly Opcode[] OPTABLE = new Opcode[65536];
		/// <summary>
		/// OPTABLE maps each 16-bit opcode word to its handler, and OPCODE_CYCLES holds per-opcode
		/// timings filled by M68KTimings.fillTimingTable. Both are static and are refilled every
		/// time an M68K is constructed.
		/// </summary>
		private static readonly int[] OPCODE_CYCLES = new int[65536];

		// MC68K specific exception times
		protected static readonly int[] ex_times = { 4, 4, 50, 50, 34, 38, 40, 34, 34, 34, 4, 4, 4, 4, 4, 44,
                                                4, 4, 4, 4, 4, 4, 4, 4, 44, 44, 44, 44, 44, 44, 44, 44,
                                                34, 34, 34, 34, 34, 34, 34, 34, 34, 34, 34, 34, 34, 34, 34, 34,
                                                4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4,
                                                4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4,
                                                4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4,
                                                4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4,
                                                4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4,
                                                4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4,
                                                4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4,
                                                4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4,
                                                4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4,
                                                4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4,
                                                4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4,
                                                4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4,
                                                4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4 };
		/// <summary>
		/// ex_times above gives the cycle cost of each exception by vector number; it has 256
		/// entries, so generateException can index it with vector &amp; 0xFF. IRQ_LEVEL maps levels
		/// 0 to 7 to vector numbers 24 to 31, the same value autovector computes as level +
		/// V_SPURIOUS_EXCEPTION.
		/// </summary>
		private static readonly int[] IRQ_LEVEL = { V_SPURIOUS_EXCEPTION, V_INT_REQUEST_LEVEL_1, V_INT_REQUEST_LEVEL_2, V_INT_REQUEST_LEVEL_3,
                                             V_INT_REQUEST_LEVEL_4, V_INT_REQUEST_LEVEL_5, V_INT_REQUEST_LEVEL_6, V_INT_REQUEST_LEVEL_7 };
		/// <summary>
		/// These masks are indexed by operand width in bytes. SMASK[1], [2] and [4] keep the low 8,
		/// 16 or 32 bits, and _SMASK at the same index keeps the bits above them. Indexes 0 and 3
		/// hold 0.
		/// </summary>
		private static readonly uint[] SMASK = { 0x0, 0xFF, 0xFFFF, 0x0, 0xFFFFFFFF };
		private static readonly uint[] _SMASK = { 0x0, 0xFFFFFF00, 0xFFFF0000, 0x0, 0};
		private List<object> vBreakpoints = new List<object>();
		private List<object> vWatches = new List<object>();

		/// <summary>
		/// Scratch for the 24-bit fetch address in execNextInstruction; because it is static, every
		/// instance shares it.
		/// </summary>
		private static int tmpPC = 0;

		// Memory access delegates
		private Func<int, int> FetchOpByteFunc;
		/// <summary>
		/// Bound once in the constructor to the matching Memory68K methods; the reset vector reads
		/// and exception stack pushes in this class all go through them.
		/// </summary>
		private Func<int, int> FetchOpWordFunc;
		private Func<int, int> FetchOpLongFunc;
		private Func<int, byte> ReadByteFunc;
		private Func<int, ushort> ReadWordFunc;
		private Func<int, int> ReadLongFunc;
		private Action<int, int> WriteByteFunc;
		private Action<int, int> WriteWordFunc;
		private Action<int, int> WriteLongFunc;
		private M68KContext context = new M68KContext();
		private List<object> debugListeners = new List<object>();
		private long tickStart;
		private int A1;
		private int count;
		public long cnt;

		// MC68K CPU constructor
		public M68K(IMachineLogger logger, Memory68K memory)
		{
			// Order matters here. The delegates must be bound before initCPU, which reads the
			// reset SSP and PC through ReadLongFunc, and the opcode table is built before any
			// instruction can run.
			this.logger = logger;
			this.memory = memory;

			// Memory access functions
			this.FetchOpByteFunc = memory.fetchOpByte;
			this.FetchOpWordFunc = memory.fetchOpWord;
			this.FetchOpLongFunc = memory.fetchOpLong;
			this.ReadByteFunc = memory.readByte;
			this.ReadWordFunc = memory.readWord;
			this.ReadLongFunc = memory.readLong;
			this.WriteByteFunc = memory.writeByte;
			this.WriteWordFunc = memory.writeWord;
			this.WriteLongFunc = memory.writeLong;

			// Create MC68K opcode table
			createOpTable();

			// Reset MC68K state
			initCPU(0);
			ignore_TAS_WriteBack = false;
		}

		public int getSR()
		{
			// buildSR also normalizes fnZ to 0 or 1 as a side effect.
			return buildSR();
		}

		private void createOpTable()
		{
			// Fills the timing table, then decodes every value from 0 to 65535 once, so no
			// decoding happens while instructions run; each entry is a new delegate made from this
			// instance's methods.
			int index = 0;
			M68KTimings.fillTimingTable(OPCODE_CYCLES);
			for (index = 0; index < 65536; index++)
			{
				OPTABLE[index] = decodeOpcode(index);
			}
		}

		public void setIgnoreTASWriteBackCycle(bool ignore)
		{
			ignore_TAS_WriteBack = ignore;
		}

		public void resetCPU(int ProgramCounter, int StackPointer)
		{
			// haltCPU sets suspendedState, but initCPU clears it again. The net effect is a full
			// reload of the registers from the vector table, using the frequency already stored in
			// clockfreq, followed by clearing the external reset request.
			haltCPU();
			initCPU(clockfreq);
			externalResetRequest = false;
		}

		public void haltCPU()
		{
			// While suspendedState is set, execNextInstruction reports 120 cycles without
			// fetching. An accepted interrupt, a trace exception or a CPU reset clears it.
			suspendedState = true;
		}


		// CPU Reset State
		public void initCPU(long freq)
		{
			if (memory == null)
			{
				logger.Log(LOG_LEVEL.EXCEPTION, "M68000 Init Exception. No Memory available to CPU.");
			}

			// The constructor passes 0 here; resetCPU passes back the value already stored.
			clockfreq = freq; 
			for (int i = 0; i < 8; i++)
			{
				D[i] = 0;
				A[i] = 0;
			}
			// The supervisor stack pointer comes from the long at address 0 and the first PC from
			// the long at address 4 (vector number shifted left by 2). A[7] starts equal to SSP.
			SSP = ReadLongFunc.Invoke(V_SYSTEM_SSP << 2); // read stack pointer from Memory 
			A[7] = SSP;
			PC = ReadLongFunc.Invoke(V_SYSTEM_PC << 2); // read PC from Memory
			// OC and tmpSR are cleared, then SR is set to 0x2700. In the layout buildSR produces,
			// bit 13 is fSS and bits 8 to 10 are intMask, so this gives supervisor mode with mask
			// 7.
			OC = 0;
			tmpSR = 0;

			// MC68K registers are in the supervisor state
			setStatusReg(0x2700);
			// All interrupt, exception and suspension state is dropped and every cycle counter
			// restarts at zero. tickStart is left alone, so getTickCount clamps to 0 until cycles
			// passes it again.
			pendingInterrupt = 0;
			interruptPending = false;
			exceptionState = false;
			interruptAcknowledged = false;
			error = false;
			suspendedState = false;
			clock_cycles = p_clock_cycles = frozen_cycles = 0L;
			cycles = 0L;
			cc_timeslice = 0L;
			timer_cycles = 0L;
		}

		public int StateSize
		{
			// The sum is 84 bytes: 32 for D, 32 for A, 4 each for PC, SSP and pendingInterrupt, 2
			// each for OC and SR, and one byte for each of the four booleans. It must match the
			// offsets that RetrieveState and RestoreState walk.
			get
			{
				// D, A, PC, SSP
				int size = 8 * 4 + 8 * 4 + 4 + 4;
				// pendingInterrupt
				size += 4;
				// OC, SR
				size += 2 + 2;
				// Booleans
				size += 4;
				return size;
			}
		}

		public void RetrieveState(sbyte[] buffer, int offset, int length)
		{
			// Returns without writing anything when the buffer is null, offset or length is
			// negative, or offset + length runs past the end of the buffer.
			if (buffer == null || offset < 0 || length < 0 || buffer.Length < offset + length)
			{
				return;
			}

			// Layout from offset: D0-D7 at +0, A0-A7 at +32, PC at +64, SSP at +68,
			// pendingInterrupt at +72, OC at +76 and SR at +78. Then interruptPending,
			// exceptionState, interruptAcknowledged and suspendedState take one byte each at +80
			// to +83.
			int offs = offset;
			for(int i = 0; i < 8; i++)
			{
				Phoenix.Machine.Utils.EmulatorUtils.IntToByteArray(buffer, D[i], offs);
				offs += 4;
			}
			for(int i = 0; i < 8; i++)
			{
				Phoenix.Machine.Utils.EmulatorUtils.IntToByteArray(buffer, A[i], offs);
				offs += 4;
			}
			Phoenix.Machine.Utils.EmulatorUtils.IntToByteArray(buffer, PC, offs);
			offs += 4;
			Phoenix.Machine.Utils.EmulatorUtils.IntToByteArray(buffer, SSP, offs);
			offs += 4;
			Phoenix.Machine.Utils.EmulatorUtils.IntToByteArray(buffer, pendingInterrupt, offs);
			offs += 4;
			Phoenix.Machine.Utils.EmulatorUtils.ShortToByteArray(buffer, OC, offs);
			offs += 2;
			// SR is rebuilt from the separate flag fields, so one word captures fTM, fSS, intMask
			// and the condition codes.
			int sr = getSR();
			Phoenix.Machine.Utils.EmulatorUtils.ShortToByteArray(buffer, sr, offs);
			offs += 2;
			Phoenix.Machine.Utils.EmulatorUtils.BoolToByteArray(buffer, interruptPending, offs);
			offs++;
			Phoenix.Machine.Utils.EmulatorUtils.BoolToByteArray(buffer, exceptionState, offs);
			offs++;
			Phoenix.Machine.Utils.EmulatorUtils.BoolToByteArray(buffer, interruptAcknowledged, offs);
			offs++;
			Phoenix.Machine.Utils.EmulatorUtils.BoolToByteArray(buffer, suspendedState, offs);
			offs++;
		}

		public void RestoreState(sbyte[] buffer, int offset)
		{
			// Reads follow the exact field order and widths that RetrieveState writes, so the two
			// methods must be changed together.
			if (buffer == null || offset < 0 || buffer.Length < offset + StateSize)
			{
				return;
			}

			int offs = offset;
			for(int i = 0; i < 8; i++)
			{
				D[i] = Phoenix.Machine.Utils.EmulatorUtils.IntFromByteArray(buffer, offs);
				offs += 4;
			}
			for(int i = 0; i < 8; i++)
			{
				A[i] = Phoenix.Machine.Utils.EmulatorUtils.IntFromByteArray(buffer, offs);
				offs += 4;
			}
			PC = Phoenix.Machine.Utils.EmulatorUtils.IntFromByteArray(buffer, offs);
			offs += 4;
			SSP = Phoenix.Machine.Utils.EmulatorUtils.IntFromByteArray(buffer, offs);
			offs += 4;
			pendingInterrupt = Phoenix.Machine.Utils.EmulatorUtils.IntFromByteArray(buffer, offs);
			offs += 4;
			OC = Phoenix.Machine.Utils.EmulatorUtils.ShortFromByteArray(buffer, offs);
			offs += 2;
			int sr = Phoenix.Machine.Utils.EmulatorUtils.ShortFromByteArray(buffer, offs);
			offs += 2;
			// The saved SR word goes through setStatusReg, the same call initCPU uses to install
			// the reset SR.
			setStatusReg(sr);
			interruptPending = Phoenix.Machine.Utils.EmulatorUtils.BoolFromByteArray(buffer, offs);
			offs++;
			exceptionState = Phoenix.Machine.Utils.EmulatorUtils.BoolFromByteArray(buffer, offs);
			offs++;
			interruptAcknowledged = Phoenix.Machine.Utils.EmulatorUtils.BoolFromByteArray(buffer, offs);
			offs++;
			suspendedState = Phoenix.Machine.Utils.EmulatorUtils.BoolFromByteArray(buffer, offs);
			offs++;

			// State that is not in the snapshot is reset: tmpSR, error and all cycle counters
			// restart at zero, so cycle totals after a load count from the restore point.
			tmpSR = 0;
			error = false;
			clock_cycles = p_clock_cycles = frozen_cycles = 0L;
			cycles = 0L;
			cc_timeslice = 0L;
			timer_cycles = 0L;
		}

		// ================================
		// Interrupt management methods
		// ================================
		public void addIntAckListener(IIntAckListener l)
		{
			// Duplicates are not filtered, so a listener added twice is notified twice.
			intAckListeners.Add(l);
		}
		private void fire_IntAck()
		{
			// Each listener receives pendingInterrupt, the level just accepted, because
			// processInterrupts calls this after autovector without clearing the level.
			foreach (IIntAckListener l in intAckListeners)
			{
				l.interruptAcknowledged(pendingInterrupt);
			}
		}

		// ==========================================
		// Bus Communication - signaling of interrupt
		// ==========================================
		public void requestInterrupt(int InterruptRequestLevel)
		{
			// Level 0 withdraws any pending request. Any other value replaces the previous pending
			// level, so a later request overrides an earlier one even if it is lower. Every call
			// also adds 4 to clock_cycles.
			if (InterruptRequestLevel == 0)
			{
				interruptPending = false;
				pendingInterrupt = 0;
			}
			else
			{
				interruptPending = true;
				pendingInterrupt = InterruptRequestLevel;
			}
			clock_cycles += 0x04;
		}


		// ===================================
		// Interrupt and Exception Processing
		// 1. Interrupt - external priority based system generated by peripherals (through bus) to synchronize its intent on the m68k's attention (I/O peripherals), it could be autovector interrupt too
		// 2. Trap - opcode generated software interrupt
		// 3. Exception - System generated software interrupt, caused by illegal conditions 
		// ===================================
		private void processInterrupts()
		{
			// A request is taken when its level is above intMask, or when it is 7, which is
			// accepted whatever the mask. Example: with intMask 3, level 4 is taken at once, while
			// level 2 stays pending and is tested again before each later instruction. Taking a
			// request raises intMask to its level in autovector.
			if (pendingInterrupt > intMask || pendingInterrupt == 7)
			{
				autovector(pendingInterrupt); // Autovector Interrupt
				interruptPending = false;
				// Clearing suspendedState lets an accepted interrupt resume a halted CPU in the
				// same call.
				suspendedState = false;
				fire_IntAck();
			}
		}
		/// <summary>
		/// Shared entry for exceptions and traps. It saves SR, makes the supervisor stack active,
		/// pushes a 6-byte frame and loads PC from the long at exceptionVector * 4. Example:
		/// V_DIVISION_BY_ZERO (5) reads the new PC from address 20 and adds ex_times[5], which is
		/// 38 cycles.
		/// </summary>
		protected void generateException(int exceptionVector)
		{
			// Some pseudo 'return to normal processing'
			if (exceptionVector == V_TRACE_EXCEPTION && suspendedState)
			{
			  suspendedState = false;
			}

			// Save SR
			tmpSR = buildSR();

			// Save Stack Pointer (SSP, user stack)
			if (fSS == 0)
			{
				// XOR swap of A[7] and SSP without a temporary: A[7] becomes the supervisor stack
				// and SSP keeps the user stack pointer. The swap happens only when fSS is 0, so a
				// nested exception stays on the supervisor stack. SR was captured before fSS is
				// set, so the stacked SR still shows the mode being left.
				A[7] ^= SSP;
				SSP ^= A[7];
				A[7] ^= SSP;
			} 

			// Set supervisory mode
			fSS = 1;

			// Store PC into externam RAM (system) stack
			A[7] -= 4;
			// The long PC is pushed first, so after the SR push the SR word sits at the lowest
			// address of the frame and PC 2 bytes above it.
			WriteLongFunc.Invoke(A[7], PC);

			// Store SR into externam RAM (system) stack
			A[7] -= 2;
			WriteWordFunc.Invoke(A[7], tmpSR & 0xFFFF);
			
			// Read programm counter vector from externam RAM vector table and fetch OPCODE from it
			lPC = PC;
			// PC is replaced by the handler address from the vector table, while lPC keeps the
			// interrupted PC.
			PC = ReadLongFunc.Invoke(exceptionVector << 2);

			// Count cycles for all processor movements cycle	
			clock_cycles += ex_times[exceptionVector & 0xFF];
		}
		/// <summary>
		/// Entry for an accepted interrupt of level 1 to 7. It uses the same stack switch and
		/// 6-byte frame as generateException, but also clears fTM, sets intMask to the level and
		/// reads the handler from vector level + 24. Example: level 6 uses vector 30, read from
		/// address 120, for a fixed 44 cycles. SR is captured before the mask changes, so the
		/// stacked SR holds the earlier mask.
		/// </summary>
		private void autovector(int autoVector)
		{
			// Save SR
			tmpSR = buildSR();

			// Save Stack Pointer (SSP, user stack)
			if (fSS == 0)
			{
				A[7] ^= SSP;
				SSP ^= A[7];
				A[7] ^= SSP;
			} 

			// Set supervisory mode
			fSS = 1;

			// Reset TM (trace) mode
			fTM = 0;

			// Save and Reset interrupt mask
			intMask = autoVector & 0x7;

			// Store PC into externam RAM (system) stack
			A[7] -= 4;
			WriteLongFunc.Invoke(A[7], PC);

			// Store SR into externam RAM (system) stack
			A[7] -= 2;
			WriteWordFunc.Invoke(A[7], tmpSR & 0xFFFF);
			
			// Read programm counter vector from externam RAM vector table and fetch OPCODE from it
			lPC = PC;
			PC = ReadLongFunc.Invoke((autoVector + V_SPURIOUS_EXCEPTION) << 2);

			// a special case of generateException		
			clock_cycles += 44;
		}


		// ==================
		// MC68K Tick Handling
		// ==================
		public long getTickCount()
		{
			// Counts cycles since the last resetTickCount. The result is clamped at 0 because
			// cycles can drop below tickStart when resetCPUTicks, initCPU or RestoreState zero it.
			long tick = cycles - tickStart;
			if (tick < 0)
			{
				tick = 0;
			}
			return tick;
		}

		public void resetTickCount()
		{
			tickStart = cycles;
		}

		public long getCPUTicks()
		{
			// A negative total is written back as 0 before it is returned.
			if (cycles < 0)
			{
				cycles = 0;
			}
			return cycles;
		}

		public void resetCPUTicks()
		{
			// tickStart does not move, so getTickCount reads 0 until cycles climbs past it again.
			cycles = 0;
		}


		// =====================
		// MC68K Scheduler Timer
		// =====================
		public long pollTimer()
		{
			// Returns cycles executed since the last resetTimer; frozen time added by unfreeze is
			// not included.
			return timer_cycles;
		}

		public void resetTimer()
		{
			timer_cycles = 0;
		}

		// =================
		// Main m68k CPU 'clock'
		// =================
		public int execNextInstruction()
		{
			// Runs one instruction and returns its cycle cost. Interrupts are checked first, so an
			// accepted one redirects PC to its handler, and the handler's first instruction is
			// fetched in this same call; the interrupt's cycles count with that instruction's.
			clock_cycles = 0;
			if (interruptPending)
			{
				processInterrupts();
			}

			// While suspended, nothing is fetched and 120 cycles are reported without being added
			// to cycles or timer_cycles.
			if (suspendedState)
			{
				if (externalResetRequest)
				{
					resetCPU(FetchOpWordFunc.Invoke(V_SYSTEM_PC << 2), FetchOpWordFunc.Invoke(V_SYSTEM_SSP << 2));
				}
				return 120;
			}

			// From entry in the emulated Main68K memory get the OPCODE (optimized)
			tmpPC = PC & 0x00FFFFFF;
			// Addresses are cut to 24 bits. When bits 22 and 23 are both 0 (addresses below
			// 0x400000) and the ROM is not paged, the word is read straight from memory.rom, high
			// byte first: the bytes 0x4E, 0x71 give OC = 0x4E71.
			if ((tmpPC & 0xC00000) == 0 && !memory.pagingEnabled) // check if ROM area for code execution
			{
				OC = (memory.rom[tmpPC] & 0xFF) << 8 | (memory.rom[tmpPC + 1] & 0xFF);
			}
			else
			{
				// Other addresses are read through READ_MAP_WORD, indexed by tmpPC shifted right
				// by 16 and masked to 8 bits, which is the top byte of the 24-bit
				// address: 0xFF0100 uses entry 0xFF.
				OC = memory.READ_MAP_WORD[tmpPC >> 16 & 0xFF](tmpPC);
			}
			// PC is advanced before dispatch, so handlers see PC at the first word after the
			// opcode.
			PC += 2; // 2 bytes of program code

			// Do opcode operation and process cycles spent on this
			// The handler adds its cost to clock_cycles, which was zeroed at the start; that cost
			// then feeds both cycles and timer_cycles.
			OPTABLE[OC](this);
			cycles += clock_cycles;
			timer_cycles += clock_cycles;
			return (int)clock_cycles;
		}

		/// <summary>
		/// Set timer to freeze the CPU operation - 'sleep mode'
		/// </summary>
		/// <param name="fcycles">Time to freeze</param>
		public void freeze(long fcycles)
		{
			// Replaces any freeze still running rather than adding to it; isFrozen is true while
			// the count is above 0.
			frozen_cycles = fcycles;
		}

		public bool isFrozen()
		{
			return (frozen_cycles > 0L);
		}

		public long getFreeze()
		{
			return frozen_cycles;
		}

		/// <summary>
		/// 'Awakes' the CPU from the sleep mode when its schedulle has elapsed
		/// </summary>
		/// <param name="fcycles">Time to unfreeze</param>
		/// <returns>Time remaining until end of 'sleeping' run cycle</returns>
		public long unfreeze(long fcycles)
		{
			// cycles always advances by the full fcycles, even when that is more than was left.
			// Example: with 100 frozen, unfreeze(30) returns 70 and adds 30; a later unfreeze(100)
			// returns 0 and adds 100.
			frozen_cycles -= fcycles;
			if (frozen_cycles < 0L)
			{
				frozen_cycles = 0L;
			}

			cycles += fcycles;
			return frozen_cycles;
		}

		//============================================================================
		// function: decodeOpcode
		//
		// description:
		// Returns the delegate to the instruction handler for the opcode OPC
		//
		// parameters:
		// OPC: value in the range 0-FFFF
		//
		// return:
		// Opcode: delegate to the instruction handler
		//============================================================================
		private Opcode decodeOpcode(int OPC)
		{
			// Opcodes are grouped by their top four bits (ecode). Within a group the checks run
			// from most to least specific, so overlapping bit patterns are resolved by their
			// order. Every fall-through returns ILLEGAL, so no table entry is null.
			int reg0, reg2, sz;
			uint ecode = (uint)(OPC >> 0xC);
			switch (ecode)
			{
				// Mode bits 5-3 equal to 001 go to MOVEP before anything else, then the six exact
				// CCR/SR immediate opcodes are matched; only after that do bits 11-8 pick the
				// immediate operation.
				case 0x0:
					// 0000 XXXX XX00 1XXX
					if ((OPC & 0x38) == 0x0008) // movep.l (Dx,An) Dy & movep.w (Dx,An) Dy
					{
						return new Opcode(MOVEP);
					}
					// ori/andi/eori to ccr/sr instructions
					switch (OPC) // ori/andi/eori to ccr&sr
					{
						case 0x023C:
							return new Opcode(ANDICCR);
						case 0x0A3C:
							return new Opcode(EORICCR);
						case 0x003C:
							return new Opcode(ORICCR);
						case 0x027C:
							return new Opcode(ANDISR);
						case 0x0A7C:
							return new Opcode(EORISR);
						case 0x007C:
							return new Opcode(ORISR);

							// others
						default:
							// Bits 11-8 equal to 0, 2, 4, 6 and A pick ORI, ANDI, SUBI, ADDI and
							// EORI. C picks CMPI by size bits 7-6, with size 3 illegal. Every
							// other value is a bit operation chosen by bits 7-6; for example
							// 0x0800 gives 8 here, then BTST.
							sz = OPC >> 0x8 & 0xF;
							switch (sz)
							{
								case 0x0:
									return new Opcode(ORI);
								case 0x2:
									return new Opcode(ANDI);
								case 0x4:
									return new Opcode(SUBI);
								case 0x6:
									return new Opcode(ADDI);
								case 0xA:
									return new Opcode(EORI);
								case 0xC:
									sz = (OPC >> 0x6) & 0x3;
									switch (sz)
									{
										case 0x0:
											return new Opcode(CMPI_B);
										case 0x1:
											return new Opcode(CMPI_W);
										case 0x2:
											return new Opcode(CMPI_L);
										default:
											return new Opcode(ILLEGAL);
									}

								default:
									sz = OPC >> 0x6 & 0x3;
									switch (sz)
									{
										case 0x0:
											return new Opcode(BTST);
										case 0x1:
											return new Opcode(BCHG);
										case 0x2:
											return new Opcode(BCLR);
										case 0x3:
											return new Opcode(BSET);
									}
									break;
							}
							break;
					}
					break;
				case 0x1:
					// Movebyte
					return new Opcode(MOVE_B);
				// Bits 8-6 are the destination mode, and 001 means an address register, which goes
				// to MOVEA. Example: 0x2040 gives (0x2040 >> 6) & 7 = 1, so MOVEA_L.
				case 0x2:
					// Movelong
					if (((OPC >> 0x6) & 0x7) != 0x1) // movea.l (shared opcode block)
					{
						return new Opcode(MOVE_L);
					}
					else
					{
						return new Opcode(MOVEA_L);
					}
				case 0x3:
					// Moveword - 
					if (((OPC >> 0x6) & 0x7) != 0x1) // movea.w (shared opcode block)
					{
						return new Opcode(MOVE_W);
					}
					else
					{
						return new Opcode(MOVEA_W);
					}
				// Checks run in this order: exact opcodes, then the opcode with bits 2-0 cleared,
				// then with bits 5-0 cleared, then with the low byte cleared. The order resolves
				// overlaps: 0x4841 masks to 0x4840 at the second step and is SWAP, while 0x4850
				// misses there and masks to 0x4840 at the third step, giving PEA.
				case 0x4:
					// 0100 XXXX XXXX XXXX
					switch (OPC)
					{
						// NOP
						case 0x4E71:
							return new Opcode(NOP);
						case 0x4E77: // RTR
							return new Opcode(RTR);
						case 0x4E75: // RTS
							return new Opcode(RTS);
						case 0x4E70: // RESET
							return new Opcode(RESET);
						case 0x4AFC: // ILLEGAL
							return new Opcode(ILLEGAL);
						case 0x4E76: // TRAPV
							return new Opcode(TRAPV);
						case 0x4E72: // STOP
							return new Opcode(STOP);
						case 0x4E73: // RTE
							return new Opcode(RTE);
						default:
							// Rest of 0100 block
							sz = OPC & 0xFFF8;
							switch (sz)
							{
								// 0100 1000 0100 0XXX	SWAPreg
								case 0x4840: // swap.l
									return new Opcode(SWAP);
								case 0x4E50: // link
									return new Opcode(LINK);
								case 0x4E58: // unlk
									return new Opcode(UNLK);
								case 0x4848: // bkpt
									return new Opcode(BKPT);
								default:
									sz = OPC & 0xFFC0;
									switch (sz)
									{
										// 0100 100X XX00 0XXX	NBCDreg
										case 0x4800: // nbcd
											return new Opcode(NBCD); // only NBCD Dn
										// 0100 100X XX00 1XXX	PEA
										case 0x4840: // pea.w or pea.l
											return new Opcode(PEA);
										// 0100 1110 11XX XXXX	JMP
										case 0x4EC0: // jmp
											return new Opcode(JMP);
										// 0100 1110 10XX XXXX	JSR
										case 0x4E80: // jsr
											return new Opcode(JSR);
										// 0100 0010 11XX XXXX	MOVEFCCR
										case 0x42C0: // move from ccr
											return new Opcode(MOVEFCCR);
										// 0100 0100 11XX XXXX	MOVETCCR
										case 0x44C0: // move to ccr
											return new Opcode(MOVETCCR);
										// 0100 1010 11XX XXXX	TAS
										case 0x4AC0: // tas
											return new Opcode(TAS);
										// 0100 0000 11XX XXXX	MOVEFSR
										case 0x40C0: // move from sr
											return new Opcode(MOVEFSR);
										// 0100 0110 11XX XXXX	MOVETSR
										case 0x46C0: // move to sr
											return new Opcode(MOVETSR);
										// 0100 1110 0100 XXXX	TRAP
										// 0100 1110 0110 XXXX	MOVEUSP
										case 0x4E40: // trap or moveusp
											// handling of trap/moveusp mangled in one opcode
											if ((OPC & 0x0030) == 0x0000)
											{
												// Bits 5-4 being zero means 0x4E40 to 0x4E4F, the
												// TRAP range. LINK, UNLK and 0x4E70-0x4E77 were
												// matched earlier, so every other opcode masking to
												// 0x4E40 reaches MOVEUSP.
												return new Opcode(TRAP);
											}
											else
											{
												return new Opcode(MOVEUSP);
											}
										default:
											// 0100 0000 XXXX XXXX	NEGXbyte
											// 0100 0010 XXXX XXXX	CLRbyte
											// 0100 0100 XXXX XXXX	NEGbyte
											// 0100 0110 XXXX XXXX	NOTbyte
											// 0100 1010 XXXX XXXX	TSTbyte
											sz = OPC & 0xFF00;
											switch (sz)
											{
												case 0x4200: // clr
													return new Opcode(CLR);
												case 0x4400: // neg.b
													return new Opcode(NEG);
												case 0x4000: // negx.b
													return new Opcode(NEGX);
												case 0x4600: // not.b
													return new Opcode(NOT);
												case 0x4A00: // tst
													sz = (OPC >> 0x6) & 0x3;
													switch (sz)
													{
														case 0x0:
															return new Opcode(TST_B);
														case 0x1:
															return new Opcode(TST_W);
														case 0x2:
															return new Opcode(TST_L);
														default:
															return new Opcode(ILLEGAL);
													}
												// The remaining 0100 encodings are tested by field.
												// LEA needs bits 8-6 = 111 and a nonzero mode, and
												// MOVEM needs bits 9-7 = 001 and a nonzero mode. CHK
												// takes bits 8-6 = 100 or 110, and EXT needs bits
												// 11-9 = 100 with mode 0. Anything left is ILLEGAL.
												default:
													// 0100 AAA1 11XX XXXX	LEA
													if ((OPC & 0x1C0) == 0x1C0 && (OPC & 0x38) != 0)
													{
														return new Opcode(LEA);
													}
													// 0100 1XXX X001 XXXX	MOVEMorm
													else if ((OPC & 0x380) == 0x080 && (OPC & 0x38) != 0)
													{
														return new Opcode(MOVEM);
													}
													// 0100 YYYX XX00 XXXX	CHK
													else if (((OPC & 0x1C0) == 0x100) || ((OPC & 0x1C0) == 0x180))
													{
														return new Opcode(CHK);
													}
													// 0100 100X X000 0XXX	EXT
													else if ((OPC & 0xE00) == 0x800 && (OPC & 0x38) == 0)
													{
														return new Opcode(EXT);
													}
													else
													{
														return new Opcode(ILLEGAL);
													}
											}
									}
									break;
							}
							break;
					}
					break;
				// 0101 XXXX XXXX XXXX
				case 0x5:
					// Size bits 7-6 equal to 11 mark the Scc/DBcc block; otherwise bit 8 chooses
					// ADDQ (0) or SUBQ (1).
					if (((OPC & 0xC0) != 0xC0)) // DBCC -> 0101 CCCC 11 X XXX	(c)
					{
						if ((OPC & 0x0100) == 0x0) //
						{
							// ADDQ handlers are split by destination mode: mode 0 and the memory
							// modes each have one handler per size, and mode 1 has a single
							// handler.
							sz = OPC >> 0x3 & 0x7;
							switch (sz)
							{
								case 0x0: // addqb/w/l Dn ea								
									sz = OPC >> 0x6 & 0x3;
									switch (sz)
									{
										case 0x0:
											return new Opcode(ADDQ_D_B);
										case 0x1:
											return new Opcode(ADDQ_D_W);
										case 0x2:
											return new Opcode(ADDQ_D_L);
										default:
											return new Opcode(ILLEGAL);
									}
								case 0x1: // addqb/w/l An ea
									return new Opcode(ADDQ_A);
								default:
									sz = OPC >> 0x6 & 0x3;
									switch (sz)
									{
										case 0x0: // addqb/w/l ea Dn								
											return new Opcode(ADDQ_M_B);
										case 0x1:
											return new Opcode(ADDQ_M_W);
										case 0x2:
											return new Opcode(ADDQ_M_L);
										default:
											return new Opcode(ILLEGAL);
									}
							}
						}
						else // subqb/w/l Dn ea								
						{
							return new Opcode(SUBQ);
						}
					}
					else
					{
						// Mode 001 within the Scc/DBcc block is DBcc. Conditions 0 and 1 get their
						// own handlers, and all other conditions share DBCC.
						if ((OPC & 0x38) != 0x8)
						{
							return new Opcode(SCC);
						}
						else
						{
							sz = OPC >> 0x8 & 0xF;
							switch (sz)
							{
								case 0x0:
									return new Opcode(DBT);
								case 0x1:
									return new Opcode(DBF);
								default:
									return new Opcode(DBCC);
							}
						}			
					}
				case 0x6:
					// Bits 11-8 pick BRA (0), BSR (1) or a conditional branch 2 to F. A zero 8-bit
					// displacement selects the _I handler for the word form. Example: 0x6700 gives
					// BEQ_I and 0x6704 gives BEQ.
					sz = (OPC & 0xF00);
					switch (sz)
					{
						case 0x0:
							if ((OPC & 0xFF) == 0x0) // bra.w
								return new Opcode(BRA_I);
							else
								return new Opcode(BRA); // bra.b
						case 0x100:
							if ((OPC & 0xFF) == 0x0) // bsr.w
								return new Opcode(BSR_I);
							else
								return new Opcode(BSR); // bsr.b
						default:
							if ((OPC & 0xFF) == 0x0) // Bcc.w
							{
								ecode = (uint)(OPC >> 0x8 & 0xF);
								switch (ecode)
								{
									case 0x2:
										return new Opcode(BHI_I);
									case 0x3:
										return new Opcode(BLS_I);
									case 0x4:
										return new Opcode(BCC_I);
									case 0x5:
										return new Opcode(BCS_I);
									case 0x6:
										return new Opcode(BNE_I);
									case 0x7:
										return new Opcode(BEQ_I);
									case 0x8:
										return new Opcode(BVC_I);
									case 0x9:
										return new Opcode(BVS_I);
									case 0xA:
										return new Opcode(BPL_I);
									case 0xB:
										return new Opcode(BMI_I);
									case 0xC:
										return new Opcode(BGE_I);
									case 0xD:
										return new Opcode(BLT_I);
									case 0xE:
										return new Opcode(BGT_I);
									case 0xF:
										return new Opcode(BLE_I);
								}
							} else // Bcc.b
							{
								ecode = (uint)(OPC >> 0x8 & 0xF);
								switch (ecode)
								{
									case 0x2:
										return new Opcode(BHI);
									case 0x3:
										return new Opcode(BLS);
									case 0x4:
										return new Opcode(BCC);
									case 0x5:
										return new Opcode(BCS);
									case 0x6:
										return new Opcode(BNE);
									case 0x7:
										return new Opcode(BEQ);
									case 0x8:
										return new Opcode(BVC);
									case 0x9:
										return new Opcode(BVS);
									case 0xA:
										return new Opcode(BPL);
									case 0xB:
										return new Opcode(BMI);
									case 0xC:
										return new Opcode(BGE);
									case 0xD:
										return new Opcode(BLT);
									case 0xE:
										return new Opcode(BGT);
									case 0xF:
										return new Opcode(BLE);
								}
							}
							logger.Log(LOG_LEVEL.EXCEPTION, "Error building opcode table");
							return new Opcode(ILLEGAL);
					}
				//0111
				case 0x7:
					return new Opcode(MOVEQ);
				// 1000
				case 0x8:
					// 1000 DDD0 11XX XXXX : DIVU, 1000 DDD1 11XX XXXX : DIVS
					reg0 = (OPC >> 0x3) & 0x7;
					// Bits 8-6 equal to 011 and 111 are DIVU and DIVS. SBCD is chosen when the
					// mode field (bits 5-3) is 001, or 000 with bit 8 set. Every other encoding is
					// OR.
					sz = OPC & 0x1C0;
					if (sz == 0x0C0)
					{
						return new Opcode(DIVU);
					}
					else if (sz == 0x1C0)
					{
						return new Opcode(DIVS);
					}
					// 1000 CCC1 0000 0XXX to 1000 CCC1 0000 1XXX : SBCD
					if (reg0 == 0x1 || (reg0 == 0x0 && (OPC & 0x100) == 0x100))
					{
						return new Opcode(SBCD); // sbcd.b
					}
					// default
					return new Opcode(OR);
	
				// 1001 USSX XXXX XXXX
				case 0x9:
					//subx
					if ((OPC & 0x100) == 0x100 && (OPC & 0xC0) != 0xC0 && (OPC & 0x30) == 0x0)
					{
						// SUBX needs bit 8 set, a size other than 11 and bits 5-4 clear. Bits 8-6
						// equal to 011 or 111 are SUBA, and the rest is SUB.
						return new Opcode(SUBX);
					}
					else if ((OPC & 0x1C0) == 0xC0 || (OPC & 0x1C0) == 0x1C0) // suba
					{
						return new Opcode(SUBA);
					}
					else
					{
						return new Opcode(SUB);
					}
				case 0xA: // unused!
					return new Opcode(ILLEGAL);

				// 1011 XXXX XXXX XXXX
				case 0xB:
					// Bits 8-6 equal to 0-2 are CMP by size, and 3 or 7 are CMPA. For the
					// remaining values 4-6, mode 001 is CMPM and anything else is EOR.
					reg0 = (OPC >> 0x6) & 0x7;
					reg2 = (OPC >> 0x3) & 0x7;
					if (reg0 == 0x0 || reg0 == 0x1 || reg0 == 0x2)
					{
						if (reg0 == 0x0) // cmp.b
						{
							return new Opcode(CMP_B);
						}
						else if (reg0 == 0x1) // cmp.w
						{
							return new Opcode(CMP_W);
						}
						else if (reg0 == 0x2) // cmp.l
						{
							return new Opcode(CMP_L);
						}
						return new Opcode(ILLEGAL);
					}
					else if (reg0 == 0x3 || reg0 == 0x7) // cmpa
					{
						return new Opcode(CMPA);
					}
					else if (reg2 == 0x1) // cmpm
					{
						return new Opcode(CMPM);
					}
					else
					{
						return new Opcode(EOR);
					}
				// Checks run in this order: ABCD when bits 8-4 are 10000, MULS for bits 8-6 = 111,
				// MULU for 011, EXG when bit 8 is set and the mode is 000 or 001, and otherwise
				// AND. Example: 0xC141 fails the first three tests, has bit 8 set and mode 000, so
				// it is EXG.
				case 0xC:
					// 1100 CCC1 0000 XXXX
					if ((OPC & 0x1F0) == 0x100)
					{
						return new Opcode(ABCD); //abcd.b
					}
					// 1100 DDDS SXXX XXXX
					else if ((OPC & 0x1C0) == 0x1C0) // muls
					{
						return new Opcode(MULS);
					}
					else if ((OPC & 0x1C0) == 0x0C0) // mulu
					{
						return new Opcode(MULU);
					}
					// 1100 DDD1 XX00 0XXX 
					// 1100 DDD1 XX00 1XXX 
					else if ((OPC & 0x100) == 0x100) // 
					{
						if ((OPC & 0x38) == 0x00 || (OPC & 0x38) == 0x08)
						{
							return new Opcode(EXG);
						}
					}
					// Default
					return new Opcode(AND);
				//1101
				case 0xD:
					// 1101 XXXS SSXX XXXX 
					if ((OPC & 0x100) == 0x100 && (OPC & 0xC0) != 0xC0 && (OPC & 0x30) == 0x0)  //addx
					{
						// The field tests match the 1001 block: ADDX first, then ADDA split by
						// bits 8-6 (011 word, 111 long). The remaining values 0-2 and 4-6 of bits
						// 8-6 pick ADD_MR_* and ADD_RM_* by size.
						return new Opcode(ADDX);
					}
					else if ((OPC & 0x1C0) == 0xC0 || (OPC & 0x1C0) == 0x1C0) // adda
					{
						if ((OPC & 0x1C0) == 0xC0)
						{
							return new Opcode(ADDA_W);
						}
						else
						{
							return new Opcode(ADDA_L);
						}
					}
					else
					{
						sz = OPC & 0x1C0;
						switch(sz)
						{
							case 0x0:
								return new Opcode(ADD_MR_B);
							case 0x40:
								return new Opcode(ADD_MR_W);
							case 0x80:
								return new Opcode(ADD_MR_L);
							case 0x100:
								return new Opcode(ADD_RM_B);
							case 0x140:
								return new Opcode(ADD_RM_W); 
							case 0x180:
								return new Opcode(ADD_RM_L); 
							default:
								return new Opcode(ILLEGAL);
						}
					}
	
				//1110
				case 0xE:
					// Bits 7-6 equal to 11 mean a memory shift or rotate. Its type is in bits 10-9
					// (00 AS, 01 LS, 10 ROX, 11 RO), and bit 8 gives the direction, 0 right and 1
					// left.
					reg0 = OPC >> 0x6 & 0x3;
					reg2 = OPC >> 0x8 & 0x1;
					if (reg0 == 0b11) // memory shift/rotate
					{
						sz = (OPC >> 0x9) &  0x3;
						switch (sz)
						{ 
							case 0b00: // 16bit ASR/ASL
								if (reg2 == 0x0) // ASR <ea>
								{
									return new Opcode(ASRM);
								}
								else // ASL <ea>
								{
									return new Opcode(ASLM);
								}
							case 0b01: // 16bit LSR/LSL
								if (reg2 == 0x0) // LSR <ea>
								{
									return new Opcode(LSRM);
								}
								else // LSL <ea>
								{
									return new Opcode(LSLM);
								}
							case 0b11: // ROR/ROL
								if (reg2 == 0b0) // ROR <ea>
								{
									return new Opcode(RORM);
								}
								else // ROL <ea>
								{
									return new Opcode(ROLM);
								}
							case 0b10: // ROXR/ROXL
								if (reg2 == 0b0) // ROXR <ea>
								{
									return new Opcode(ROXRM);
								}
								else // ROXL <ea>
								{
									return new Opcode(ROXLM);
								}
							default:
								return new Opcode(ILLEGAL);
						}
					}
					// register shift/rotate
					reg0 = OPC >> 0x3 & 0x3;
					// Register forms use the same direction bit but take the type from bits 4-3,
					// with the same 00/01/10/11 mapping.
					switch (reg0) 
					{
						case 0b00:
							if (reg2 == 0x0) // ASR x,Dn	 ASR #d,Dn 
							{
								return new Opcode(ASR);
							}
							else // ASL Dx,Dy	 ASL #d,Dy
							{
								return new Opcode(ASL);
							}
						case 0b01:
							if (reg2 == 0b0) // LSR Dx,Dy	 LSR #d,Dy
							{
								return new Opcode(LSR);
							}
							else // LSL Dx,Dy	 LSL #d,Dy
							{
								return new Opcode(LSL);
							}
						case 0b11:
							if (reg2 == 0b0) // ROR Dx,Dy	 ROR #d,Dy
							{
								return new Opcode(ROR);
							}
							else // ROL Dx,Dy	 ROL #d,Dy
							{
								return new Opcode(ROL);
							}
						case 0b10:
							if (reg2 == 0b0) // ROXR Dx,Dy	 ROXR #d,Dy
							{
								return new Opcode(ROXR);
							}
							else // ROXL Dx,Dy	 ROXL #d,Dy
							{
								return new Opcode(ROXL);
							}
					}
					break; 
				case 0xF:
					// Illegal / not implemented
					return new Opcode(ILLEGAL);
			}
			// Every path that breaks out of the switch ends here as ILLEGAL.
			return new Opcode(ILLEGAL);
		}
		// SR and flags
		protected int buildSR()
		{
		  // fnZ is normalized in place to 0 or 1 so it can be inverted into Z with ^ 1. Bit
		  // layout: fTM at 15, fSS at 13, intMask at 8-10, then X
		  // at 4, N at 3, Z at 2, V at 1 and C at 0. Example: supervisor mode, mask 7, zero result
		  // and other flags clear gives 0x2000 | 0x700 | 0x4 = 0x2704.
		  fnZ = ((fnZ == 0) ? 0 : 1); // normalize the flag
          return (fTM << 15 | fSS << 13 | intMask << 8 | fX << 4 | fN << 3 | (fnZ ^ 1) << 2 | fV << 1 | fC) & 0xFFFF;
		}
	}
}
