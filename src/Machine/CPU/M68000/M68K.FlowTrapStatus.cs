/*
 * Implements the processor's flow-control, trap and status-register instructions as static
 * handlers that take the CPU and act on its state. Each handler decodes fields of the opcode in
 * OC, moves PC past any extension words, updates registers, flags or the stack through the CPU's
 * memory functions, and adds a cycle count to clock_cycles. Handlers that write the whole status
 * register raise exception 8 when fSS is zero. After such writes, they swap A7 with SSP when fSS
 * ends up zero, so SSP always holds the stack pointer that is not in A7.
 */
using System;
using Phoenix.Machine.CPU;
using Phoenix.Machine.CPU.Bus;
using Phoenix.Output;

namespace Phoenix.Machine.CPU.M68000
{
	public sealed partial class M68K : IGenesisSaveStateRetriever, ITickTimeProvider
	{
		/// <summary>
		/// Decrements the low word of the data register chosen by the opcode's low three bits. For
		/// example, a low word of 0x0003 becomes 0x0002 and the branch is taken, while 0x0000 wraps
		/// to 0xFFFF and execution falls through, with PC stepping over the displacement word.
		/// </summary>
		private static void DBF(M68K cpu)
		{
			cpu.lPC = cpu.PC;
			int reg = cpu.OC & 7;
			int word = cpu.D[reg] & 0xFFFF;
			cpu.D[reg] = (int)(cpu.D[reg] & 0xFFFF0000) | ((word - 1) & 0xFFFF);

			if (word == 0)
			{
				cpu.PC += 2;
				cpu.clock_cycles += 14;
				return;
			}

			int offset;

			tmpPC = cpu.PC & 0xFFFFFF;
			// Displacement words below 0x400000 (bits 22 and 23 clear) of a ROM that is not paged
			// are read straight from the ROM array; others go through the read table indexed by the
			// address's top byte.
			if ((tmpPC & 0xC00000) == 0 && !cpu.memory.pagingEnabled)
			{
				offset = (short)(((cpu.memory.rom[tmpPC] & 0xFF) << 8) | (cpu.memory.rom[tmpPC + 1] & 0xFF));
			}
			else
			{
				offset = (short)cpu.memory.READ_MAP_WORD[(tmpPC >> 16) & 0xFF](tmpPC);
			}

			// The displacement is sign-extended from 16 bits, so 0xFFFC moves PC back by 4.
			cpu.PC += offset;
			cpu.clock_cycles += 10;
		}

		private static void DBCC(M68K cpu)
		{
			cpu.lPC = cpu.PC;
			// When the condition in opcode bits 8 to 11 holds, the loop ends without touching the
			// counter.
			if (cpu.check_condition((cpu.OC >> 8) & 0xF))
			{
				cpu.PC += 2;
				cpu.clock_cycles += 12;
				return;
			}

			int reg = cpu.OC & 7;
			int word = cpu.D[reg] & 0xFFFF;
			cpu.D[reg] = (int)(cpu.D[reg] & 0xFFFF0000) | ((word - 1) & 0xFFFF);

			if (word == 0)
			{
				cpu.PC += 2;
				cpu.clock_cycles += 14;
				return;
			}

			int offset = (short)cpu.FetchOpWordFunc(cpu.PC);
			cpu.PC += offset;
			cpu.clock_cycles += 10;
		}

		private static void JSR(M68K cpu)
		{
			cpu.lPC = cpu.PC;
			// The target address is resolved before the push, and PC then holds the return address
			// that RTS later pops.
			int ea = cpu.getEA((cpu.OC >> 3) & 7, cpu.OC & 7);

			cpu.A[7] -= 4;
			cpu.WriteLongFunc(cpu.A[7], cpu.PC);

			cpu.PC = ea;
			cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
		}

		private static void RTR(M68K cpu)
		{
			cpu.lPC = cpu.PC;
			int sr = cpu.ReadWordFunc(cpu.A[7]);
			cpu.A[7] += 2;
			
			// Only the low byte of the popped word is used; the upper byte of the current status
			// register is kept.
			cpu.setStatusReg(((cpu.buildSR() & 0xFF00) | (sr & 0xFF)));
			
			cpu.PC = cpu.ReadLongFunc(cpu.A[7]);
			cpu.A[7] += 4;

			cpu.clock_cycles += 20;
		}

		private static void RTS(M68K cpu)
		{
			cpu.lPC = cpu.PC;
			cpu.PC = cpu.ReadLongFunc(cpu.A[7]);
			cpu.A[7] += 4;
			cpu.clock_cycles += 16;
		}

		private static void ANDISR(M68K cpu)
		{
			if (cpu.fSS == 0)
			{
				cpu.generateException(V_PRIVILEGE_VIOLATION);
				return;
			}

			int val = cpu.FetchOpWordFunc(cpu.PC);
			cpu.PC += 2;

			// When fSS has just become zero, the XOR swap exchanges A7 and SSP without needing a
			// temporary variable.
			cpu.setStatusReg(cpu.buildSR() & val);
			if (cpu.fSS == 0)
			{
                cpu.A[7] ^= cpu.SSP;
                cpu.SSP ^= cpu.A[7];
                cpu.A[7] ^= cpu.SSP;
			}

			cpu.clock_cycles += 20;
		}

		private static void EORISR(M68K cpu)
		{
			if (cpu.fSS == 0)
			{
				cpu.generateException(V_PRIVILEGE_VIOLATION);
				return;
			}

			int val = cpu.FetchOpWordFunc(cpu.PC);
			cpu.PC += 2;

			cpu.setStatusReg(cpu.buildSR() ^ val);
			if (cpu.fSS == 0)
			{
                cpu.A[7] ^= cpu.SSP;
                cpu.SSP ^= cpu.A[7];
                cpu.A[7] ^= cpu.SSP;
			}

			cpu.clock_cycles += 20;
		}

		private static void ORISR(M68K cpu)
		{
			if (cpu.fSS == 0)
			{
				cpu.generateException(V_PRIVILEGE_VIOLATION);
				return;
			}

			int val = cpu.FetchOpWordFunc(cpu.PC);
			cpu.PC += 2;

			cpu.setStatusReg(cpu.buildSR() | val);
			if (cpu.fSS == 0)
			{
                cpu.A[7] ^= cpu.SSP;
                cpu.SSP ^= cpu.A[7];
                cpu.A[7] ^= cpu.SSP;
			}

			cpu.clock_cycles += 20;
		}

		private static void MOVETSR(M68K cpu)
		{
			int opcode = cpu.OC;

			if (cpu.fSS == 0)
			{
				cpu.generateException(V_PRIVILEGE_VIOLATION);
				return;
			}

			cpu.setStatusReg(cpu.readEA_16() & 0xFFFF);
			if (cpu.fSS == 0)
			{
                cpu.A[7] ^= cpu.SSP;
                cpu.SSP ^= cpu.A[7];
                cpu.A[7] ^= cpu.SSP;
			}

			cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
		}

		private static void MOVEFSR(M68K cpu)
		{
			int dstMode = (cpu.OC >> 3) & 7;
			cpu.writeEA_16(dstMode, cpu.OC & 7, cpu.buildSR());
			cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
		}

		private static void MOVEUSP(M68K cpu)
		{
			if (cpu.fSS == 0)
			{
				cpu.generateException(V_PRIVILEGE_VIOLATION);
				return;
			}

			// Opcode bit 3 selects the direction: when it is clear, the address register is copied
			// into SSP; when it is set, SSP is copied into the address register.
			switch ((cpu.OC & 8))
			{
				case 0:
					cpu.SSP = cpu.A[cpu.OC & 7];
					break;
				case 8:
					cpu.A[cpu.OC & 7] = cpu.SSP;
					break;
			}

			cpu.clock_cycles += 4;
		}

		private static void RESET(M68K cpu)
		{
			cpu.logger.Log(LOG_LEVEL.EXCEPTION, "*M68000 ::: RESET external devices");
			cpu.clock_cycles += 4;
		}

		private static void RTE(M68K cpu)
		{
			if (cpu.fSS == 0)
			{
				cpu.generateException(V_PRIVILEGE_VIOLATION);
				return;
			}

			// Pops the status word and then the return long. Starting with A7 at 0x1000, SR comes
			// from 0x1000, PC from 0x1002, and addr ends at 0x1006.
			int addr = cpu.A[7];
			int sr = cpu.ReadWordFunc(addr) &0xFFFF;
			addr += 2;
			cpu.setStatusReg(sr);
			cpu.PC = cpu.ReadLongFunc(addr);
			addr += 4;

			// If the restored status has fSS zero, addr is swapped with SSP, so SSP keeps the
			// popped stack and A7 receives the other one.
			if (cpu.fSS == 0)
			{
                addr ^= cpu.SSP;
                cpu.SSP ^= addr;
                addr ^= cpu.SSP;;
			}

			cpu.A[7] = addr;	// go back to USP
			
			cpu.clock_cycles += 20;
		}

		private static void STOP(M68K cpu)
		{
			bool wasUserMode = cpu.fSS == 0;

			// That's the specified behavior for freescale M68000
			if (wasUserMode)
			{
				cpu.generateException(V_PRIVILEGE_VIOLATION); // PRIVILEGE VIOLATION
				return;
			}

			// The new status word is loaded before the trace check, so a trace trap raised here
			// sees the new SR.
			cpu.setStatusReg(cpu.FetchOpWordFunc(cpu.PC));
			cpu.PC += 2;
			if (cpu.fSS == 0)
			{
                cpu.A[7] ^= cpu.SSP;
                cpu.SSP ^= cpu.A[7];
                cpu.A[7] ^= cpu.SSP;
			}

			if (cpu.fTM != 0)
			{
				cpu.generateException(V_TRACE_EXCEPTION); // TRACE VIOLATION
				return;
			}

			// do stop here..
			cpu.haltCPU();
			cpu.clock_cycles += 4;
		}

		private static void BKPT(M68K cpu)
		{
			cpu.logger.Log(LOG_LEVEL.EXCEPTION, "bkpt");
			ILLEGAL(cpu);
		}

		private static void CHK(M68K cpu)
		{
			int ea = (short)cpu.readEA_16();
			int val = (short)cpu.D[((cpu.OC >> 9) & 7)];
			bool shouldTrap;

			// The low word of Dn and the 16-bit bound compare as signed values. N records which
			// side failed, and exception 6 is raised. The Z flag follows the tested value, and V
			// and C are cleared in every case.
			if (val < 0)
			{
				cpu.fN = 1;
				shouldTrap = true;
			}
			else if (val > ea)
			{
				cpu.fN = 0;
				shouldTrap = true;
			}
			else
			{
				shouldTrap = false;
				cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
			}

			cpu.fnZ = val;
			cpu.fV = cpu.fC = 0;

			if (shouldTrap)
			{
				cpu.generateException(V_CHK_EXCEPTION);
				cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
			}
		}

		private static void TRAP(M68K cpu)
		{
			// The vector is V_TRAP_00_EXCEPTION offset by the low opcode bits masked with
			// 15.
			cpu.generateException(V_TRAP_00_EXCEPTION + (cpu.OC & 15));
		}

		private static void TRAPV(M68K cpu)
		{
			if (cpu.fV != 0)
				cpu.generateException(V_TRAPV_EXCEPTION);
			else
				cpu.clock_cycles+=4;
		}

		private static void ILLEGAL(M68K cpu)
		{
			// The word 0x4AFC uses vector 4, opcodes starting 0xF use vector 11, and opcodes
			// starting 0xA use vector 10. In each case PC is stepped back one word before the
			// exception is raised.
			if (cpu.OC == 0x4AFC)
			{
				cpu.PC -= 2;
				cpu.generateException(V_ILLEGAL_INSTRUCTION);
			}
			else if ((cpu.OC & 0xF000) == 0xF000)
			{
				cpu.PC -= 2;
				cpu.generateException(V_LINE_F_EMULATOR);
			}
			else if ((cpu.OC & 0xF000) == 0xA000)
			{
				cpu.PC -= 2;
				cpu.generateException(V_LINE_A_EMULATOR);
			}
			else
			{
				cpu.clock_cycles+=4;
			}
		}

		private static void ANDICCR(M68K cpu)
		{
			int val = cpu.FetchOpByteFunc(cpu.PC + 1); // PC + 1 = 16-bit value, MSB is ignored.
			cpu.PC += 2;

			int sr = cpu.buildSR();
			// The upper status byte is always preserved, so these condition-code forms can never
			// change the supervisor or trace bits.
			cpu.setStatusReg((sr & 0xFF00) | (val & (sr & 0xFF)));
			cpu.clock_cycles += 20;
		}

		private static void EORICCR(M68K cpu)
		{
			int val = cpu.FetchOpByteFunc(cpu.PC + 1);
			cpu.PC += 2;

			int sr = cpu.buildSR();
			cpu.setStatusReg(((sr & 0xFF00) | (val ^ (sr & 0xFF))));
			cpu.clock_cycles += 20;
		}

		private static void ORICCR(M68K cpu)
		{
			int val = cpu.FetchOpByteFunc(cpu.PC + 1);
			cpu.PC += 2;

			int sr = cpu.buildSR();
			cpu.setStatusReg((sr & 0xFF00) | (val | (sr & 0xFF)));
			cpu.clock_cycles += 20;
		}

		private static void MOVEFCCR(M68K cpu)
		{
			int dstMode = (cpu.OC >> 3) & 7;
			cpu.writeEA_16(dstMode, cpu.OC & 7, cpu.buildSR() & 0xFF);

			cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
		}

		private static void MOVETCCR(M68K cpu)
		{
			int opcode = cpu.OC;
			int val = cpu.readEA_16();

			int sr = cpu.buildSR();
			cpu.setStatusReg((sr & 0xFF00) | (val & 0xFF));

			cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
		}

		private static void TAS(M68K cpu)
		{
			int val, mode = (cpu.OC >> 3) & 7;
			bool shouldSkipWriteBack = (mode == 0 || mode == 1);

			// PC is saved so the write-back can decode the effective address again. The flags are
			// taken from the byte before bit 7 is set.
			int tmp = cpu.PC;
			cpu.fnZ = val = cpu.readEA_8();
			cpu.fN = (val >> 7) & 1;
			cpu.fC = cpu.fV = 0;

			// Register-direct modes (0 and 1) always write back. Memory operands skip the write
			// when ignore_TAS_WriteBack is set.
			if (!cpu.ignore_TAS_WriteBack || shouldSkipWriteBack)
			{
				cpu.PC = tmp; // writeback log..
				val |= 0x80;
				cpu.writeEA_8(mode, cpu.OC & 7, val);
			}

			cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
		}

		// Memory Read Channels
		public int readByteAt(int address)
		{
			return ReadByteFunc(address);
		}

		public int readWordAt(int address)
		{
			return ReadWordFunc(address);
		}

		public int readLongAt(int address)
		{
			return ReadLongFunc(address);
		}
	}
}
