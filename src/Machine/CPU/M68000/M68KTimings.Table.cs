/*
 * Fills M68KTimings.timings, the MC68000 cycle count of every one of the 65536 opcode words, from
 * the timing tables of the MC68000 user's manual. Each word is decoded into its instruction, size
 * and effective-address mode and register, in the same order as M68K.decodeOpcode, and the entry
 * is the instruction's execution time including its effective-address calculation time. MOVEM
 * holds only its base time, because its handler adds 4 or 8 per register moved, and CHK holds its
 * no-trap time. Forms whose handlers time themselves from run-time data (branches, DBcc, Scc Dn,
 * register shifts by Dn, MUL, DIV) hold the taken, true or longest manual time. Encodings the
 * MC68000 does not define get the illegal-instruction exception time, 34.
 */
namespace Phoenix.Machine.CPU.M68000
{
	public partial class M68KTimings
	{
		private const int ILL = 34;

		// Effective-address calculation times for byte/word and for long operands, indexed by the
		// mode index that eaIndex returns: Dn, An, (An), (An)+, -(An), d16(An), d8(An,Xn), abs.W,
		// abs.L, d16(PC), d8(PC,Xn), #imm.
		private static readonly int[] eaWord = { 0, 0, 4, 4, 6, 8, 10, 8, 12, 8, 10, 4 };
		private static readonly int[] eaLong = { 0, 0, 8, 8, 10, 12, 14, 12, 16, 12, 14, 8 };

		// JMP and LEA times by mode index for the control modes; JSR is JMP + 8 and PEA is LEA + 8.
		private static readonly int[] jmpTimes = { 0, 0, 8, 0, 0, 10, 14, 10, 12, 10, 14, 0 };
		private static readonly int[] leaTimes = { 0, 0, 4, 0, 0, 8, 12, 8, 12, 8, 12, 0 };

		// Sets of legal mode indexes, one bit per index.
		private const int ALL = 0xFFF;			// every mode
		private const int DATA = 0xFFD;			// all but An
		private const int DATA_ALT = 0x1FD;		// Dn and the memory modes that can be written
		private const int MEM_ALT = 0x1FC;		// memory modes that can be written
		private const int CONTROL = 0x7E4;		// (An), d16(An), d8(An,Xn), abs.W, abs.L, PC-relative
		private const int BTST_IMM = 0x7FD;		// data modes but #imm, for BTST #n,<ea>
		private const int MOVEM_TO_MEM = 0x1F4;	// (An), -(An), d16(An), d8(An,Xn), abs.W, abs.L
		private const int MOVEM_TO_REG = 0x7EC;	// control modes and (An)+

		static M68KTimings()
		{
			timings = new byte[65536];
			for (int op = 0; op < 65536; op++)
			{
				timings[op] = (byte)opcodeTime(op);
			}
		}

		// Mode index 0-11 for a mode and register field, or -1 for mode 7 with register 5-7.
		private static int eaIndex(int mode, int reg)
		{
			return mode < 7 ? mode : (reg < 5 ? 7 + reg : -1);
		}

		private static bool legal(int e, int modes)
		{
			return e >= 0 && ((modes >> e) & 1) != 0;
		}

		// Time of an operation on one operand, a data register or memory (CLR, NOT, TST, Scc,
		// ADDI ...): regTime for Dn, memTime plus the calculation time for memory.
		private static int operand(int e, int modes, bool isLong, int regTime, int memTime)
		{
			if (!legal(e, modes))
			{
				return ILL;
			}
			return e == 0 ? regTime : memTime + (isLong ? eaLong[e] : eaWord[e]);
		}

		// <ea>,Dn and <ea>,An forms: base plus the calculation time. Long ADD, SUB, AND, OR and
		// ADDA/SUBA have a base of 8 rather than 6 when the source is a register or an immediate.
		private static int source(int e, int modes, bool isLong, int baseTime, bool eightIfDirect)
		{
			if (!legal(e, modes))
			{
				return ILL;
			}
			if (isLong && eightIfDirect && (e < 2 || e == 11))
			{
				baseTime = 8;
			}
			return baseTime + (isLong ? eaLong[e] : eaWord[e]);
		}

		private static int opcodeTime(int op)
		{
			int mode = (op >> 3) & 7, reg = op & 7, size = (op >> 6) & 3, opmode = (op >> 6) & 7;
			int e = eaIndex(mode, reg);
			bool isLong = size == 2;
			switch (op >> 12)
			{
				case 0x0:
					if (mode == 1) // MOVEP
					{
						return (op & 0x100) == 0 ? ILL : ((op & 0x40) == 0 ? 16 : 24);
					}
					int imm = (op >> 8) & 0xF;
					if ((op & 0xFFBF) == 0x003C || (op & 0xFFBF) == 0x023C || (op & 0xFFBF) == 0x0A3C)
					{
						return 20; // ORI, ANDI, EORI to CCR and SR
					}
					if (imm == 0x0 || imm == 0x2 || imm == 0x4 || imm == 0x6 || imm == 0xA)
					{
						// ORI, ANDI, SUBI, ADDI, EORI; ANDI.L #,Dn is 14 where the others take 16
						int longReg = imm == 0x2 ? 14 : 16;
						return size == 3 ? ILL : operand(e, DATA_ALT, isLong, isLong ? longReg : 8, isLong ? 20 : 12);
					}
					if (imm == 0xC) // CMPI
					{
						return size == 3 ? ILL : operand(e, DATA_ALT, isLong, isLong ? 14 : 8, isLong ? 12 : 8);
					}
					// BTST, BCHG, BCLR, BSET by size field: bit 8 set takes the bit number from
					// Dn, 1000 in bits 11-8 takes it from an immediate word, costing 4 more.
					bool immBit = (op & 0x100) == 0;
					if (immBit && imm != 0x8)
					{
						return ILL;
					}
					int extra = immBit ? 4 : 0;
					if (size == 0)
					{
						return operand(e, immBit ? BTST_IMM : DATA, false, 6 + extra, 4 + extra);
					}
					return operand(e, DATA_ALT, false, (size == 2 ? 10 : 8) + extra, 8 + extra);

				case 0x1: // MOVE.B
				case 0x2: // MOVE.L, MOVEA.L
				case 0x3: // MOVE.W, MOVEA.W
					{
						bool isByte = op >> 12 == 1;
						bool moveLong = op >> 12 == 2;
						int d = eaIndex(opmode, (op >> 9) & 7);
						if (!legal(e, isByte ? DATA : ALL) || (d == 1 && isByte) || (d != 1 && !legal(d, DATA_ALT)))
						{
							return ILL;
						}
						// -(An) as a destination costs the same as (An).
						int[] ea = moveLong ? eaLong : eaWord;
						return 4 + ea[e] + ea[d == 4 ? 2 : d];
					}

				case 0x4:
					switch (op)
					{
						case 0x4E70: return 132;	// RESET
						case 0x4E71: return 4;		// NOP
						case 0x4E72: return 4;		// STOP
						case 0x4E73: return 20;		// RTE
						case 0x4E75: return 16;		// RTS
						case 0x4E76: return 4;		// TRAPV
						case 0x4E77: return 20;		// RTR
					}
					switch (op & 0xFFF8)
					{
						case 0x4840: return 4;		// SWAP
						case 0x4E50: return 16;		// LINK
						case 0x4E58: return 12;		// UNLK
					}
					switch (op & 0xFFC0)
					{
						case 0x4800: return operand(e, DATA_ALT, false, 6, 8);			// NBCD
						case 0x4840: return legal(e, CONTROL) ? leaTimes[e] + 8 : ILL;	// PEA
						case 0x4E80: return legal(e, CONTROL) ? jmpTimes[e] + 8 : ILL;	// JSR
						case 0x4EC0: return legal(e, CONTROL) ? jmpTimes[e] : ILL;		// JMP
						case 0x40C0: return operand(e, DATA_ALT, false, 6, 8);			// MOVE from SR
						case 0x44C0:														// MOVE to CCR
						case 0x46C0: return legal(e, DATA) ? 12 + eaWord[e] : ILL;		// MOVE to SR
						case 0x4AC0: return operand(e, DATA_ALT, false, 4, 14);			// TAS
						case 0x4E40: // TRAP, MOVE USP
							return (op & 0x30) == 0 ? 34 : ((op & 0x30) == 0x20 ? 4 : ILL);
					}
					switch (op & 0xFF00)
					{
						case 0x4000: // NEGX
						case 0x4200: // CLR (0x42C0, MOVE from CCR, is not an MC68000 instruction)
						case 0x4400: // NEG
						case 0x4600: // NOT
							return size == 3 ? ILL : operand(e, DATA_ALT, isLong, isLong ? 6 : 4, isLong ? 12 : 8);
						case 0x4A00: // TST
							return size == 3 ? ILL : operand(e, DATA_ALT, isLong, 4, 4);
					}
					if ((op & 0x1C0) == 0x1C0 && mode != 0) // LEA
					{
						return legal(e, CONTROL) ? leaTimes[e] : ILL;
					}
					if ((op & 0x380) == 0x080 && mode != 0) // MOVEM, base time only
					{
						if ((op & 0x400) != 0)
						{
							return legal(e, MOVEM_TO_REG) ? 8 + eaWord[e] : ILL;
						}
						return legal(e, MOVEM_TO_MEM) ? (e == 4 ? 8 : 4 + eaWord[e]) : ILL;
					}
					if ((op & 0x1C0) == 0x180) // CHK, no trap
					{
						return legal(e, DATA) ? 10 + eaWord[e] : ILL;
					}
					if ((op & 0xE38) == 0x800 && (opmode == 2 || opmode == 3)) // EXT
					{
						return 4;
					}
					return ILL;

				case 0x5:
					if (size != 3) // ADDQ, SUBQ
					{
						if (e == 1)
						{
							return size == 0 ? ILL : 8;
						}
						return operand(e, DATA_ALT, isLong, isLong ? 8 : 4, isLong ? 12 : 8);
					}
					if (mode == 1)
					{
						return 10; // DBcc, loop taken
					}
					return operand(e, DATA_ALT, false, 6, 8); // Scc, Dn when true

				case 0x6:
					return ((op >> 8) & 0xF) == 1 ? 18 : 10; // BSR, else BRA and Bcc taken

				case 0x7:
					return (op & 0x100) == 0 ? 4 : ILL; // MOVEQ

				case 0x8:
				case 0xC:
					if (opmode == 3 || opmode == 7) // DIVU, DIVS, MULU, MULS (longest times)
					{
						int t = op >> 12 == 0xC ? 70 : (opmode == 3 ? 140 : 158);
						return legal(e, DATA) ? t + eaWord[e] : ILL;
					}
					if ((op & 0x100) != 0 && mode < 2) // SBCD, ABCD, EXG
					{
						if ((op & 0x1F0) == 0x100)
						{
							return mode == 0 ? 6 : 18;
						}
						int exg = op & 0x1F8;
						return op >> 12 == 0xC && (exg == 0x140 || exg == 0x148 || exg == 0x188) ? 6 : ILL;
					}
					// OR, AND
					if ((op & 0x100) == 0)
					{
						return source(e, DATA, isLong, isLong ? 6 : 4, true);
					}
					return operand(e, MEM_ALT, isLong, 0, isLong ? 12 : 8);

				case 0x9:
				case 0xD:
					if ((op & 0x100) != 0 && size != 3 && mode < 2) // SUBX, ADDX
					{
						return mode == 0 ? (isLong ? 8 : 4) : (isLong ? 30 : 18);
					}
					if (opmode == 3 || opmode == 7) // SUBA, ADDA
					{
						return source(e, ALL, opmode == 7, opmode == 7 ? 6 : 8, true);
					}
					if ((op & 0x100) == 0) // SUB, ADD <ea>,Dn
					{
						return source(e, size == 0 ? DATA : ALL, isLong, isLong ? 6 : 4, true);
					}
					return operand(e, MEM_ALT, isLong, 0, isLong ? 12 : 8);

				case 0xB:
					if (opmode < 3) // CMP
					{
						return source(e, size == 0 ? DATA : ALL, isLong, isLong ? 6 : 4, false);
					}
					if (opmode == 3 || opmode == 7) // CMPA
					{
						return source(e, ALL, opmode == 7, 6, false);
					}
					if (mode == 1) // CMPM
					{
						return isLong ? 20 : 12;
					}
					return operand(e, DATA_ALT, isLong, isLong ? 8 : 4, isLong ? 12 : 8); // EOR

				case 0xE:
					if (size == 3) // memory shifts and rotates, one bit of a word
					{
						return (op & 0x800) != 0 ? ILL : operand(e, MEM_ALT, false, 0, 8);
					}
					// Register shifts: 6 (byte, word) or 8 (long) plus 2 per bit; a count held in
					// Dn is only known at run time, so those entries hold the base time.
					int count = (op & 0x20) != 0 ? 0 : ((((op >> 9) - 1) & 7) + 1);
					return (isLong ? 8 : 6) + 2 * count;
			}
			return ILL; // line A and line F
		}
	}
}
