/*
 * Maps the Z80's address space: 8 KB of local RAM, FM sound registers, a bank register and PSG
 * port, and a banked window into memory held by Mem68K. read8 and write8 decode address bits 13–15
 * to pick the region, while read8_68k and write8_68k reach the same RAM directly with no decoding.
 * The RAM doubles as the save-state block, copied whole to and from sbyte buffers.
 */
using Phoenix.Machine.Genesis;
using System;

using Unity.IL2CPP.CompilerServices;

namespace Phoenix.Machine.CPU.Z80
{
	[Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.ArrayBoundsChecks, false)]
	[Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.NullChecks, false)]
	public class MemoryZ80 : IGenesisSaveStateRetriever
	{
		private Phoenix.Machine.Genesis.Genesis console;
		private byte[] zram = new byte[8192];
		public MemoryZ80(Phoenix.Machine.Genesis.Genesis console)
		{
			this.console = console;
		}
		public void reset()
		{
			Array.Clear(this.zram, 0, this.zram.Length);
		}
		public int read8(int address)
		{
			// Bits 13–15 pick an 8 KB slot: 0x0000–0x3FFF is RAM, mirrored every 8 KB; 0x4000 is
			// FM; 0x6000 reads as 0; 0x8000 and up is the banked window.
			switch (address >> 13 & 7)
			{
			case 0:
			case 1:
				return this.zram[address & 8191] & 255;
			case 2:
				return this.console._sound.readFM(address & 3);
			case 3:
				return 0;
			default:
				// The bank base is ORed with the low 15 bits, so 0x9234 reads z80bank | 0x1234.
				return this.console.Mem68K.z80_read_banked(this.console.Mem68K.z80bank | (address & 32767));
			}
		}
		public int read16(int address)
		{
			// Little-endian: the byte at address is the low half.
			return (this.read8(address) & 255) | (this.read8(address + 1) & 255) << 8;
		}
		public byte read8_68k(int address)
		{
			return this.zram[address & 8191];
		}
		public void write8_68k(int address, int data)
		{
			this.zram[address & 8191] = (byte)(data & 255);
		}
		public int StateSize
		{
			get
			{
				return 8192;
			}
		}
		public int portIn(int port)
		{
			return 255;
		}
		public void portOut(int port, int value)
		{
		}
		public void RestoreState(sbyte[] buffer, int offset)
		{
			if (buffer == null || offset < 0 || buffer.Length < offset)
			{
				return;
			}
			Buffer.BlockCopy(buffer, offset, this.zram, 0, this.zram.Length);
		}
		public void RetrieveState(sbyte[] buffer, int offset, int length)
		{
			if (buffer == null || offset < 0 || length < 0 || buffer.Length < offset + length)
			{
				return;
			}
			Buffer.BlockCopy(this.zram, 0, buffer, offset, this.zram.Length);
		}
		public void write8(int address, int data)
		{
			switch (address >> 13 & 7)
			{
			case 0:
			case 1:
				this.zram[address & 8191] = (byte)(data & 255);
				return;
			case 2:
				this.console._sound.writeToFM(address & 3, data);
				return;
			case 3:
				{
					// Upper byte 0x60 sets the bank register from data bit 0 only; page 0x7F holds
					// the VDP-range ports, where odd ports 0x11–0x17 feed the PSG.
					switch (address & 65280)
					{
					case 24576:
						this.console.Mem68K.write_z80_bank(data & 1);
						return;
					case 32512:
						{
							int vdpPort = address & 31;
							switch (vdpPort)
							{
							case 0:
							case 1:
							case 2:
							case 3:
							case 4:
							case 5:
							case 6:
							case 7:
								return;
							default:
								switch (vdpPort)
								{
								case 17:
								case 19:
								case 21:
								case 23:
									this.console._sound.writeToPSG(data & 255);
									return;
								case 18:
								case 20:
								case 22:
									return;
								}
								return;
							}
						}
					}
					return;
				}
			default:
				this.console.Mem68K.z80_write_banked(this.console.Mem68K.z80bank | (address & 32767), data);
				return;
			}
		}
	}
}
