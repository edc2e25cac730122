/*
 * Adapts the Z80dotNet processor as the sound CPU. Memory and I/O go through MemoryZ80, the
 * clock synchroniser and auto-stops are off, and run executes single instructions until the
 * given T-states are spent, carrying the overshoot into the next call. A rise of InterruptLine
 * raises one maskable interrupt request that acceptance consumes and a drop of the line cancels.
 * The save state holds the registers, IFF1/IFF2, interrupt mode, halt state, line and cycle debt.
 */
using System;
using Konamiman.Z80dotNet;
using Phoenix.Machine.Utils;
using Unity.IL2CPP.CompilerServices;

namespace Phoenix.Machine.CPU.Z80
{
	[Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.ArrayBoundsChecks, false)]
	[Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.NullChecks, false)]
	public class Z80 : IGenesisSaveStateRetriever
	{
		private Z80Processor cpu = new Z80Processor();
		private IntSource irq = new IntSource();
		private int cycles;
		public Z80(MemoryZ80 memory, RandomSystem random)
		{
			this.cpu.ClockSynchronizer = null;
			this.cpu.AutoStopOnDiPlusHalt = false;
			this.cpu.AutoStopOnRetWithStackEmpty = false;
			this.cpu.Memory = new Bus(memory, false);
			this.cpu.PortsSpace = new Bus(memory, true);
			this.cpu.RegisterInterruptSource(this.irq);
		}
		public bool InterruptLine
		{
			get
			{
				return this.irq.line;
			}
			set
			{
				this.irq.pending = value && (this.irq.pending || !this.irq.line);
				this.irq.line = value;
			}
		}
		public void reset()
		{
			this.cpu.Reset();
			this.cycles = 0;
		}
		public void run(int cycles, int unused)
		{
			this.cycles += cycles;
			while (this.cycles > 0)
			{
				this.cycles -= this.cpu.ExecuteNextInstruction();
			}
		}
		// 19 values of 16 bits, then the cycle debt.
		public int StateSize
		{
			get
			{
				return 42;
			}
		}
		public void RetrieveState(sbyte[] buffer, int offset, int length)
		{
			if (buffer == null || offset < 0 || length < 0 || buffer.Length < offset + length)
			{
				return;
			}
			IZ80Registers r = this.cpu.Registers;
			IMainZ80Registers a = r.Alternate;
			int[] v = { r.AF, r.BC, r.DE, r.HL, a.AF, a.BC, a.DE, a.HL, r.IX, r.IY, r.SP, r.PC, r.IR, this.cpu.InterruptMode, (int)r.IFF1, (int)r.IFF2, this.cpu.IsHalted ? 1 : 0, this.irq.line ? 1 : 0, this.irq.pending ? 1 : 0 };
			for (int i = 0; i < v.Length; i++)
			{
				EmulatorUtils.ShortToByteArray(buffer, v[i], offset + i * 2);
			}
			EmulatorUtils.IntToByteArray(buffer, this.cycles, offset + 38);
		}
		public void RestoreState(sbyte[] buffer, int offset)
		{
			if (buffer == null || offset < 0 || buffer.Length < offset)
			{
				return;
			}
			int[] v = new int[19];
			for (int i = 0; i < v.Length; i++)
			{
				v[i] = EmulatorUtils.ShortFromByteArray(buffer, offset + i * 2);
			}
			this.cpu.Reset();
			IZ80Registers r = this.cpu.Registers;
			if (v[16] != 0)
			{
				// The package has no halt setter: execute a HALT fed from scratch memory just before PC.
				IMemory m = this.cpu.Memory;
				PlainMemory p = new PlainMemory(65536);
				p[(v[11] - 1) & 65535] = 0x76;
				this.cpu.Memory = p;
				r.PC = (ushort)(v[11] - 1);
				this.cpu.ExecuteNextInstruction();
				this.cpu.Memory = m;
			}
			IMainZ80Registers a = r.Alternate;
			r.AF = (short)v[0];
			r.BC = (short)v[1];
			r.DE = (short)v[2];
			r.HL = (short)v[3];
			a.AF = (short)v[4];
			a.BC = (short)v[5];
			a.DE = (short)v[6];
			a.HL = (short)v[7];
			r.IX = (short)v[8];
			r.IY = (short)v[9];
			r.SP = (short)v[10];
			r.PC = (ushort)v[11];
			r.IR = (short)v[12];
			this.cpu.InterruptMode = (byte)v[13];
			r.IFF1 = v[14];
			r.IFF2 = v[15];
			this.irq.line = v[17] != 0;
			this.irq.pending = v[18] != 0;
			this.cycles = EmulatorUtils.IntFromByteArray(buffer, offset + 38);
		}
		// Z80 address space or I/O ports, forwarded to MemoryZ80.
		private sealed class Bus : IMemory
		{
			private MemoryZ80 memory;
			private bool ports;
			public Bus(MemoryZ80 memory, bool ports)
			{
				this.memory = memory;
				this.ports = ports;
			}
			public int Size
			{
				get
				{
					return 65536;
				}
			}
			public byte this[int address]
			{
				get
				{
					return (byte)(this.ports ? this.memory.portIn(address) : this.memory.read8(address));
				}
				set
				{
					if (this.ports)
					{
						this.memory.portOut(address, value);
					}
					else
					{
						this.memory.write8(address, value);
					}
				}
			}
			public void SetContents(int startAddress, byte[] contents, int startIndex = 0, int? length = null)
			{
				throw new NotSupportedException();
			}
			public byte[] GetContents(int startAddress, int length)
			{
				throw new NotSupportedException();
			}
		}
		// The package asks IntLineIsActive only when it would accept, so answering true consumes the request.
		private sealed class IntSource : IZ80InterruptSource
		{
			public bool line;
			public bool pending;
			public bool IntLineIsActive
			{
				get
				{
					bool p = this.pending;
					this.pending = false;
					return p;
				}
			}
			public byte? ValueOnDataBus
			{
				get
				{
					return 0xFF;
				}
			}
			public event EventHandler NmiInterruptPulse
			{
				add
				{
				}
				remove
				{
				}
			}
		}
	}
}
