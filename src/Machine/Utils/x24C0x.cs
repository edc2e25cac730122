/*
 * Emulates a serial save-data memory chip that the game drives one line change at a time through
 * write(scl, sda) and reads back through read(). Each write stores the new clock and data levels
 * and runs the variant's state machine on a rising clock edge. It then checks for START and STOP
 * conditions and finally keeps the levels as the previous state for the next call. Between a START
 * and a STOP, bits are shifted into the address and data registers, and read() reports the level
 * the chip drives back.
 */
using System;

namespace Phoenix.Machine.Utils
{

// The X24C01 is a bit different from all other variants, as it comes with 
// an 8-bit one-way data bus, and therefore it's not 2-wire compliant.
// Here the data transfer can be obtained by cycling SCL and 
// by varying the SDA line (which is then behaving also as its clock out
// signal). The X24C02 uses the 2-wire protocol, where the data transfer
// is managed by both SCL and SDA lines, the latter becoming again its
// data clock out signal (SDA is bi-directional for the X24C02).
	
	[Unity.IL2CPP.CompilerServices.Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.ArrayBoundsChecks, false), Unity.IL2CPP.CompilerServices.Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.NullChecks, false)]
	public class X24C0x
	{
		private const byte COND_START = 1;
		private const byte COND_STOP = 2;
		private const byte COND_STBY = 3;
		
		private const byte MODE_WRITE = 0;
		private const byte MODE_READ = 1;
		
		/// <summary>
		/// The scl argument is expected as 0 or 2 and sda as 0 or 1; the edge test compares SCL_C
		/// with SCL_HIGH exactly, so passing 1 for a high clock never counts as a rising edge.
		/// </summary>
		private const byte SCL_MASK = 2;
		private const byte SDA_MASK = 1;

		private const byte SCL_HIGH = 2;
		private const byte SCL_LOW = 0;

		private const byte SDA_HIGH = 1;
		private const byte SDA_LOW = 0;

		public enum TYPE
		{
			TYPE_X24C01 = 0,
			TYPE_X24C02,
			TYPE_X24C02_2W,
			TYPE_NONE
		}
		
		/// <summary>
		/// Memory is kept as signed bytes and masked with 0xFF when loaded into data, so a stored
		/// -1 is shifted out as 255.
		/// </summary>
		private readonly sbyte[] ram;
		private  int address = 0;
		private  int slave_address = 0;
		private  int data = 0;
		private  bool address_transmitted = false;
		private  bool slave_address_transmitted = false;
		/// <summary>
		/// Bit counter within a 9-clock frame: 0 to 7 are data bits, 8 is the acknowledge slot,
		/// then it wraps to 0.
		/// </summary>
		private  int cycle = 0;
		private  TYPE type;
		/// <summary>
		/// SDA and SCL hold the levels from the previous write call, SDA_C and SCL_C the current
		/// ones, and SDA_OUT the level the chip drives for read().
		/// </summary>
		private  int SDA = 0;
		private  int SDA_C = 0;
		private  int SDA_OUT = 0;
		private  int SCL = 0;
		private  int SCL_C = 0;
		private  int RW = 0;
		private  int COND = 0;
		private  int MODE = 0;
		private  bool ACK = false;

		private static readonly int[] CAPACITY = new int[]{128, 256, 256};

		public X24C0x(TYPE type)
		{
			if (type != TYPE.TYPE_X24C01 && type != TYPE.TYPE_X24C02 && type != TYPE.TYPE_X24C02_2W)
				type = TYPE.TYPE_X24C01;
			this.type = type;
			ram = new sbyte[CAPACITY[(int)type]];
			// reset also zeroes the memory, so saved contents must be loaded through Ram after
			// construction, and any later reset wipes them.
			reset();
		}

		public static int TYPE_CAPACITY(TYPE type)
		{
			if (type != TYPE.TYPE_X24C01 && type != TYPE.TYPE_X24C02 && type != TYPE.TYPE_X24C02_2W)
				type = TYPE.TYPE_X24C01;
			return CAPACITY[(int)type];
		}

		public void reset()
		{
			for (var addr = 0; addr < ram.Length; addr++)
			{
				ram[addr] = 0;
			}
			SDA = SCL = RW = 0;
			SDA_C = SCL_C = 0;
			SDA_OUT = 1; //High impedance
			address = cycle = data = 0;
			COND = COND_STBY;
			MODE = MODE_WRITE;
		}

		/// <summary>
		/// The getter returns the live array, so changes through it alter chip memory. The setter
		/// copies into the existing array: null is ignored, a shorter array leaves the tail
		/// unchanged, and a longer one is cut, e.g. 200 bytes into 128.
		/// </summary>
		public sbyte[] Ram
		{
			get
			{
				return ram;
			}
			set
			{
				if (value == null)
				{
					return;
				}
				int srcSize = System.Math.Min(value.Length, ram.Length);
				Array.Copy(value, 0, ram, 0, srcSize);
			}
		}

		/// <summary>
		/// Both the state machine and the condition check compare the new levels with the stored
		/// previous ones, so those are overwritten only at the end. A START or STOP needs the clock
		/// high on both calls while a shift needs it rising, so one call never does both.
		/// </summary>
		public void write(int scl, int sda)
		{
			SCL_C = scl;
			SDA_C = sda;
			if (type == TYPE.TYPE_X24C01)
				updateX24C01();
			else
				updateX24C02();
			//Let's see if there's a start or stop condition
			monitor_conditions();
			//We need to store the previous lines' states
			SDA = SDA_C;
			SCL = SCL_C;
		}

		/*
		Based on infos extracted from the datasheets:
	    http://www.idt.com/document/aan/x24c01-evaluation-x24c01-nonvolatile-memory-demonstration-board-appendix
	    http://www.idt.com/document/aan/x24c02-evaluation-plan-x24c00s-family-nonvolatile-memory-devices-rev-05-appendix
	    http://www.idt.com/document/dst/x24c01-memory-i2c-trade-128-x-8-bit-datasheet
	    http://www.idt.com/document/dst/x24c02-2-wire-serial-eeprom-256-x-8-datasheet
	  
	    Memory cell organization:
	    X24C01    16x8-bit
	    X24C02/04 32x8-bit
	    X24C08/16 64x8-bit
	    
	    */
		private void updateX24C01()
		{
			if (COND == COND_START) //Memory addressing is enabled only between START and STOP conditions
				if (SCL_C == SCL_HIGH)
					if ((SCL & SCL_MASK) == SCL_LOW)
					{
						if (!address_transmitted)
						{ //Inside this case, we are looking for an 8-bit address
							// Cycles 0 to 6 shift in the 7-bit word address MSB first, using the
							// level SDA held before the rising edge; cycle 7 is the read/write
							// bit, cycle 8 the acknowledge.
							if (cycle < 7)
								address |= ((SDA & SDA_MASK) << (6 - cycle));
							else if (cycle == 7)
							{
								RW = SDA & SDA_MASK;
								if (RW == MODE_READ)
									data = ram[address] & 0xFF;
								else
									data = 0;
								SDA_OUT = SDA_LOW;
							}
							else
							{
								address_transmitted = true;
								SDA_OUT = SDA_LOW;
							}
						}
						else if (RW == MODE_WRITE)
						{
							if (cycle < 8)
								data |= ((SDA & SDA_MASK) << (7 - cycle));
							else
							{
								SDA_OUT = SDA_LOW;
								ram[address] = (sbyte) (data & 0xFF);
								data = 0;
								// Writes stay within a 4-byte page, since only the low two bits
								// advance: 0x13 becomes 0x10 | (0x14 & 0x03) = 0x10.
								address = (address & 0x7C) | ((address + 1) & 0x03);
							}
						}
						else
						{   //Master requested and processed an ACK
							if (cycle < 8)
							{
								SDA_OUT = data >> (7 - cycle) & SDA_MASK;
							}
							else if (SDA_C == SDA_LOW )
							{
								// Only a low SDA in the acknowledge slot continues a sequential
								// read; the address wraps at 128, so 0x7F is followed by 0x00.
								address = (address + 1) & 0x7F;
								data = ram[address] & 0xFF;
							}
						}
						//The cycle counter gets reset at the end of the addressing sequence
						cycle = (cycle + 1) % 9;
					}
		}

		private void updateX24C02()
		{
			if (COND == COND_START) //Memory addressing is enabled only between START and STOP conditions
				if (SCL_C == SCL_HIGH)
					if ((SCL & SCL_MASK) == SCL_LOW)
					{
						if (!slave_address_transmitted)
						{ //Inside this case, we are looking for an 8-bit slave address
							// The first byte here is a device address frame; the word address
							// follows only on writes, so a read starts from the address left by
							// earlier operations.
							if (cycle < 7)
								slave_address |= ((SDA & SDA_MASK) << (7 - cycle));
							else if (cycle == 7)
							{
								RW = SDA & SDA_MASK;
								if (RW == MODE_READ)
									data = ram[address] & 0xFF;
								else
									data = 0;
								SDA_OUT = SDA_LOW;
							}
							else
							{
								slave_address_transmitted = true;
								SDA_OUT = SDA_LOW;
							}
						}
						else if (RW == MODE_WRITE)
						{
							if (!address_transmitted)
							{
								// Writing an address
								if (cycle < 8)
									address |= ((SDA & SDA_MASK) << (7 - cycle));
								else
								{
									address_transmitted = true;
									SDA_OUT = SDA_LOW;
								}
							}
							else if (cycle < 8)
								data |= ((SDA & SDA_MASK) << (7 - cycle));
							else
							{
								SDA_OUT = SDA_LOW;
								ram[address] = (sbyte) (data & 0xFF);
								data = 0;
								address = (address & 0xFC) | ((address + 1) & 0x03);
							}
						}
						else
						{   //Master requested and processed an ACK
							if (cycle < 8)
							{
								SDA_OUT = (data >> (7 - cycle)) & SDA_MASK;
							}
							else
							{
								// The address advances at every acknowledge slot of a read,
								// acknowledged or not; the next byte is fetched and its top bit
								// driven only when the master pulls SDA low.
								address = (address + 1) & 0xFF;
								if (SDA_C == SDA_LOW)
								{
									data = ram[address] & 0xFF;
									SDA_OUT = (data >> 7) & SDA_MASK;
								}
							}
						}
						//The cycle counter gets reset at the end of the addressing sequence
						cycle = (cycle + 1) % 9;
					}
		}

		public byte read()
		{
			// Only bit 0 is returned: 1 after reset, driven to 0 when the chip acknowledges.
			return (byte) (SDA_OUT & 0x01);
		}

		private void monitor_conditions()
		{
			// SCL must be high on both the previous and the current call; SDA falling is then
			// START and SDA rising is STOP.
			if ((SCL_C & SCL) == SCL_HIGH)
				if (SDA != SDA_C)
				{
					if (SDA_C == SDA_LOW)
					{
						COND = COND_START;
					}
					else
					{
						COND = COND_STOP;
						// Only a STOP clears the word address and its flag; a repeated START keeps
						// them and restarts just the device address frame and the bit counter.
						address = 0;
						address_transmitted = false;
					}
					slave_address = 0;
					slave_address_transmitted = false;
					cycle = 0;
				}
		}
	}
}
