/*
 * Emulates the subtract, compare, multiply, divide, clear, sign-extend, negate and AND instruction
 * families as static handlers that each take the CPU instance and decode the current opcode word
 * in cpu.OC. Source operands come from readEA_*, while read-modify-write destinations are read
 * with getEA_OP_* and stored with writeEA_* using the same mode and register fields. Each handler
 * sets the flag fields fC, fX, fN and fV as single bits and stores the result in fnZ. It then adds
 * a cycle count, either a fixed number or the OPCODE_CYCLES entry for the full opcode. Immediate
 * forms fetch their operand at PC and advance PC before resolving the effective address, because
 * the destination's extension words follow the immediate.
 */
namespace Phoenix.Machine.CPU.M68000
{

	using System;

	using Phoenix.Output;
	using static Phoenix.Output.LOG_LEVEL;

	public sealed partial class M68K : IGenesisSaveStateRetriever, ITickTimeProvider
	{

		/// <summary>
		/// Bits 9–11 pick the data register, bits 6–8 (the 448 mask) pick size and direction, and
		/// bits 0–5 give the effective address; values 0/64/128 subtract the EA from Dn, values
		/// 256/320/384 subtract Dn from the EA and write the result back there.
		/// </summary>
		private static void SUB( M68K cpu )
		{

			int src, dst, result;
			result = 0;
			int mod = (cpu.OC >> 3) & 7;
			int reg = cpu.OC & 7;
			int reg_num = (cpu.OC >> 9) & 7;
			dst = cpu.D[ reg_num ];
			int opmode = cpu.OC & 448;// 001 000 000;
			switch( opmode )
			{
				case 0://8 Bit [EA] -> [Dn]
					src = cpu.readEA_8();
					dst &= 0xFF;
					result = dst - src;
					// Both operands are masked to 8 bits, so a borrow makes the int result
					// negative and sets bit 8; for example 0x10 - 0x20 = -16 = 0xFFFFFFF0 sets C,
					// X and N, and masking then leaves 0xF0.
					cpu.fX = cpu.fC = ( result >>> 8 ) & 1;
					cpu.fN = ( result >>> 7 ) & 1;
					result &= 0xFF;
					// Overflow is the top bit of (src^dst)&(result^dst), meaning the operands had
					// different signs and the result's sign differs from dst; for example 0x80 -
					// 0x01 gives 0x7F, then 0x81 & 0xFF = 0x81, so V is 1.
					cpu.fV = ( ( ( src ^ dst ) & ( result ^ dst ) ) >>> 7 ) & 1;
					// Only the low byte of Dn is replaced, and the upper 24 bits are kept.
					cpu.D[ reg_num ] &= unchecked( (int)0xFFFFFF00 );
					cpu.D[ reg_num ] |= result;
					break;
				case 64:// 16 Bit [EA] -> [Dn]
					src = cpu.readEA_16();
					dst &= 0xFFFF;
					result = dst - src;
					cpu.fX = cpu.fC = ( result >>> 16 ) & 1;
					cpu.fN = ( result >>> 15 ) & 1;
					result &= 0xFFFF;
					cpu.fV = ( ( ( src ^ dst ) & ( result ^ dst ) ) >>> 15 ) & 1;
					cpu.D[ reg_num ] &= unchecked( (int)0xFFFF0000 );
					cpu.D[ reg_num ] |= result;
					break;
				case 128:// 32 Bit [EA] -> [Dn]
					src = cpu.readEA_32();
					result = dst - src;
					// With no spare bit above 32, the borrow of dst - src equals the unsigned
					// carry of src + result, which is computed from halves; for example dst=0 and
					// src=1 give result 0xFFFFFFFF, and 1 + 0 + 0x7FFFFFFF = 0x80000000, so C is
					// 1.
					cpu.fX = cpu.fC = ( ( src & result & 1 ) + ( src >>> 1 ) + ( result >>> 1 ) ) >>> 31 & 1;
					cpu.fN = ( result >>> 31 ) & 1;
					cpu.fV = ( ( ( src ^ dst ) & ( result ^ dst ) ) >>> 31 ) & 1;
					cpu.D[ reg_num ] = result;
					break;
				case 256:// 8 Bit [Dn] - [EA]
					src = cpu.D[ ( cpu.OC >> 9 ) & 7 ] & 0xFF;
					dst = cpu.getEA_OP_8();
					result = dst - src;
					cpu.fX = cpu.fC = ( result >>> 8 ) & 1;
					cpu.fN = ( result >>> 7 ) & 1;
					result &= 0xFF;
					cpu.fV = ( ( ( src ^ dst ) & ( result ^ dst ) ) >>> 7 ) & 1;
					cpu.writeEA_8( mod, reg, result );
					break;
				case 320:// 16 Bit [Dn] - [EA]
					src = cpu.D[ ( cpu.OC >> 9 ) & 7 ] & 0xFFFF;
					dst = cpu.getEA_OP_16();
					result = dst - src;
					cpu.fX = cpu.fC = ( result >>> 16 ) & 1;
					cpu.fN = ( result >>> 15 ) & 1;
					result &= 0xFFFF;
					cpu.fV = ( ( ( src ^ dst ) & ( result ^ dst ) ) >>> 15 ) & 1;
					cpu.writeEA_16( mod, reg, result & 0xFFFF );
					break;
				case 384:// 32 Bit [Dn] - [EA]
					src = cpu.D[ ( cpu.OC >> 9 ) & 7 ];
					dst = cpu.getEA_OP_32();
					result = dst - src;
					cpu.fX = cpu.fC = ( ( src & result & 1 ) + ( src >>> 1 ) + ( result >>> 1 ) ) >>> 31 & 1;
					cpu.fN = ( result >>> 31 ) & 1;
					cpu.fV = ( ( ( src ^ dst ) & ( result ^ dst ) ) >>> 31 ) & 1;
					cpu.writeEA_32( mod, reg, result );
					break;
				default: break;
			}
			// fnZ receives the masked result for byte and word sizes and the whole 32-bit result
			// for long size.
			cpu.clock_cycles += OPCODE_CYCLES[ cpu.OC ];
			cpu.fnZ = result;
		}

		/// <summary>
		/// Subtracts from a whole address register without touching any flag. Opmode 192 takes a
		/// word and 448 a long.
		/// </summary>
		private static void SUBA( M68K cpu )
		{
			int result;
			switch( cpu.OC & 448 )
			{
				case 192: //16 Bit [EA] -> An

					// The word is sign-extended, so 0xFFFF subtracts -1 from the full 32-bit
					// register, which adds one.
					result = (short)( cpu.readEA_16() );
					cpu.A[ ( ( cpu.OC >> 9 ) & 7 ) ] -= result;
					break;
				case 448: // 32 Bit [EA] -> An
					result = cpu.readEA_32();
					cpu.A[ ( ( cpu.OC >> 9 ) & 7 ) ] -= result;
					break;
			}
			cpu.clock_cycles += OPCODE_CYCLES[ cpu.OC ];
		}

		/// <summary>
		/// Bits 6–7 give the size, and the immediate is subtracted from the effective-address
		/// operand, which is then written back.
		/// </summary>
		private static void SUBI( M68K cpu )
		{
			int src, dst;
			int result = 0;
			int opmode = ( cpu.OC >> 6 ) & 3;
			int mod = ( cpu.OC >> 3 ) & 7;
			int reg = cpu.OC & 7;
			switch( opmode )
			{
				case 0: // 8 Bit
					// A byte immediate still fills a whole extension word, and on this big-endian
					// bus its value is the low byte at PC+1, so PC advances by 2.
					src = cpu.FetchOpByteFunc( cpu.PC + 1 );
					cpu.PC += 2;
					dst = cpu.getEA_OP_8();
					result = dst - src;
					cpu.fC = cpu.fX = ( result >>> 8 ) & 1;
					cpu.fN = ( result >>> 7 ) & 1;
					result &= 0xFF;
					cpu.fV = ( ( ( src ^ dst ) & ( result ^ dst ) ) >>> 7 ) & 1;
					cpu.writeEA_8( mod, reg, result );
					break;
				case 1: // 16 Bit
					src = cpu.FetchOpWordFunc( cpu.PC );
					cpu.PC += 2;
					dst = cpu.getEA_OP_16();
					result = dst - src;
					cpu.fC = cpu.fX = ( result >>> 16 ) & 1;
					cpu.fN = ( result >>> 15 ) & 1;
					result &= 0xFFFF;
					cpu.fV = ( ( ( src ^ dst ) & ( result ^ dst ) ) >>> 15 ) & 1;
					cpu.writeEA_16( mod, reg, result );
					break;
				case 2: // 32 Bit
					src = cpu.FetchOpLongFunc( cpu.PC );
					cpu.PC += 4;
					dst = cpu.getEA_OP_32();
					result = dst - src;
					cpu.fN = ( result >>> 31 ) & 1;
					cpu.fV = ( ( ( src ^ dst ) & ( result ^ dst ) ) >>> 31 ) & 1;
					cpu.fC = cpu.fX = ( ( src & result & 1 ) + ( src >>> 1 ) + ( result >>> 1 ) ) >>> 31 & 1;
					cpu.writeEA_32( mod, reg, result );
					break;
				default: break;
			}
			cpu.clock_cycles += OPCODE_CYCLES[ cpu.OC ];
			cpu.fnZ = result;
		}

		/// <summary>
		/// The 3-bit data field is a count from 1 to 8, subtracted from a data register, an address
		/// register or memory.
		/// </summary>
		private static void SUBQ( M68K cpu )
		{
			int dst;
			int result;
			int reg = cpu.OC & 7;
			int mode = ( cpu.OC >> 3 ) & 7;
			// Field value 0 encodes 8: (0-1)&7 = 7, plus 1 gives 8, while values 1–7 map to
			// themselves, for example 3 becomes 2 and then 3.
			int data = ( ( ( ( ( cpu.OC >>> 9 ) & 7 ) - 1 ) & 7 ) + 1 );
			int size = ( cpu.OC >> 6 ) & 3;
			switch( mode )
			{
				case 0:// Rn
					switch( size )
					{
						case 0: //8 Bit

							dst = cpu.D[ reg ] & 0xFF;
							result = dst - data;
							cpu.fC = cpu.fX = ( result >>> 8 ) & 1;
							cpu.fN = ( result >>> 7 ) & 1;
							result &= 0xFF;
							cpu.fV = ( ( ( data ^ dst ) & ( result ^ dst ) ) >>> 7 ) & 1;
							cpu.fnZ = result;
							cpu.D[ reg ] &= unchecked( (int)0xFFFFFF00 );
							cpu.D[ reg ] |= result;
							// Register forms use fixed cycle counts, 4 for byte and word and 8 for
							// long, instead of the table.
							cpu.clock_cycles += 4;
							break;
						case 1: //16 Bit
							dst = cpu.D[ reg ] & 0xFFFF;
							result = dst - data;
							cpu.fC = cpu.fX = ( result >>> 16 ) & 1;
							cpu.fN = ( result >>> 15 ) & 1;
							result &= 0xFFFF;
							cpu.fV = ( ( ( data ^ dst ) & ( result ^ dst ) ) >>> 15 ) & 1;
							cpu.fnZ = result;
							cpu.D[ reg ] &= unchecked( (int)0xFFFF0000 );
							cpu.D[ reg ] |= result;
							cpu.clock_cycles += 4;
							break;
						case 2:// 32 Bit
							dst = cpu.D[ reg ];
							result = dst - data;
							cpu.fC = cpu.fX = ( ( data & result & 1 ) + ( data >>> 1 ) + ( result >>> 1 ) ) >>> 31 & 1;
							cpu.fV = ( ( ( data ^ dst ) & ( result ^ dst ) ) >>> 31 ) & 1;
							cpu.fN = ( result >>> 31 ) & 1;
							cpu.fnZ = result;
							cpu.D[ reg ] = result;
							cpu.clock_cycles += 8;
							break;
					}
					break;
				case 1:// An
					// For an address register the whole 32 bits are reduced whatever the size
					// field says, and no flag changes.
					cpu.A[ reg ] -= data;
					cpu.clock_cycles += 8;
					break;
				default:// (An)
					switch( size )
					{
						case 0: //8 Bit
							dst = cpu.getEA_OP_8();
							result = dst - data;
							cpu.fC = cpu.fX = ( result >>> 8 ) & 1;
							cpu.fN = ( result >>> 7 ) & 1;
							result &= 0xFF;
							cpu.fV = ( ( ( data ^ dst ) & ( result ^ dst ) ) >>> 7 ) & 1;
							cpu.fnZ = result;
							cpu.writeEA_8( mode, reg, result );
							break;
						case 1: //16 Bit
							dst = cpu.getEA_OP_16();
							result = dst - data;
							cpu.fC = cpu.fX = ( result >>> 16 ) & 1;
							cpu.fN = ( result >>> 15 ) & 1;
							result &= 0xFFFF;
							cpu.fV = ( ( ( data ^ dst ) & ( result ^ dst ) ) >>> 15 ) & 1;
							cpu.fnZ = result;
							cpu.writeEA_16( mode, reg, result );
							break;
						case 2:// 32 Bit
							dst = cpu.getEA_OP_32();
							result = dst - data;
							cpu.fC = cpu.fX = ( ( data & result & 1 ) + ( data >>> 1 ) + ( result >>> 1 ) ) >>> 31 & 1;
							cpu.fV = ( ( ( data ^ dst ) & ( result ^ dst ) ) >>> 31 ) & 1;
							cpu.fN = ( result >>> 31 ) & 1;
							cpu.fnZ = result;
							cpu.writeEA_32( mode, reg, result );
							break;
					}
					// Only the memory forms take their cycles from OPCODE_CYCLES.
					cpu.clock_cycles += OPCODE_CYCLES[ cpu.OC ];
					break;

			}
		}

		/// <summary>
		/// Subtracts source, destination and the X flag for multi-precision arithmetic. Bit 3
		/// chooses data registers Dy,Dx or predecrement memory -(Ay),-(Ax), where y is bits 0–2 and
		/// x is bits 9–11.
		/// </summary>
		private static void SUBX( M68K cpu )
		{
			int op_mode, src, dst;
			int result = 0;
			op_mode = ( cpu.OC >> 6 ) & 3;
			int x = ( cpu.OC >> 9 ) & 7;
			int y = cpu.OC & 7;
			int rm = cpu.OC & 8;
			switch( rm )
			{
				case 0:// Data Registers
					src = cpu.D[ y ];
					dst = cpu.D[ x ];
					switch( op_mode )
					{
						case 0: // 8 Bit
							dst &= 0xFF;
							src &= 0xFF;
							// Subtracting fX makes a borrow from the previous, lower-order SUBX
							// carry into this one.
							result = dst - src - cpu.fX;
							cpu.fC = cpu.fX = ( result >>> 8 ) & 1;
							cpu.fN = ( result >>> 7 ) & 1;
							result &= 0xFF;
							cpu.fV = ( ( ( src ^ dst ) & ( result ^ dst ) ) >>> 7 ) & 1;
							cpu.D[ x ] &= unchecked( (int)0xFFFFFF00 );
							cpu.D[ x ] |= result;
							cpu.clock_cycles += 4;
							break;
						case 1: // 16 Bit
							dst &= 0xFFFF;
							src &= 0xFFFF;
							result = dst - src - cpu.fX;
							cpu.fC = cpu.fX = ( result >>> 16 ) & 1;
							cpu.fN = ( result >>> 15 ) & 1;
							result &= 0xFFFF;
							cpu.fV = ( ( ( src ^ dst ) & ( result ^ dst ) ) >>> 15 ) & 1;
							cpu.D[ x ] &= unchecked( (int)0xFFFF0000 );
							cpu.D[ x ] |= result;
							cpu.clock_cycles += 4;
							break;
						case 2: //32 Bit
							result = dst - src - cpu.fX;
							cpu.fC = cpu.fX = ( ( ( ( src & 1 ) + ( result & 1 ) + cpu.fX ) >>> 1 ) + ( src >>> 1 ) + ( result >>> 1 ) ) >>> 31 & 1;
							cpu.fV = ( ( ( src ^ dst ) & ( result ^ dst ) ) >>> 31 ) & 1;
							cpu.fN = ( result >>> 31 ) & 1;
							cpu.D[ x ] = result;
							cpu.clock_cycles += 8;
							break;
					}
					break;
				case 8:// Memory

					switch( op_mode )
					{
						case 0: // 8 Bit

							// For byte steps, register 7 moves by 2 instead of 1, which keeps the
							// stack pointer on even addresses.
							int factor1 = ( y == 7 ) ? 2 : 1;
							int factor2 = ( x == 7 ) ? 2 : 1;

							// The source register is decremented and read before the destination;
							// when x equals y the same register is decremented twice, so the two
							// reads come from consecutive elements.
							cpu.A[ y ] -= factor1;
							src = cpu.ReadByteFunc( cpu.A[ y ] ) & 0xFF;
							cpu.A[ x ] -= factor2;
							dst = cpu.ReadByteFunc( cpu.A[ x ] ) & 0xFF;
							result = dst - src - cpu.fX;
							cpu.fC = cpu.fX = ( result >>> 8 ) & 1;
							cpu.fN = ( result >>> 7 ) & 1;
							result &= 0xFF;
							cpu.fV = ( ( ( src ^ dst ) & ( result ^ dst ) ) >>> 7 ) & 1;
							cpu.WriteByteFunc( cpu.A[ x ], result );
							cpu.clock_cycles += 18;
							break;
						case 1: // 16 Bit
							cpu.A[ y ] -= 2;
							src = cpu.ReadWordFunc( cpu.A[ y ] ) & 0xFFFF;
							cpu.A[ x ] -= 2;
							dst = cpu.ReadWordFunc( cpu.A[ x ] ) & 0xFFFF;
							result = dst - src - cpu.fX;
							cpu.fC = cpu.fX = ( result >>> 16 ) & 1;
							cpu.fN = ( result >>> 15 ) & 1;
							result &= 0xFFFF;
							cpu.fV = ( ( ( src ^ dst ) & ( result ^ dst ) ) >>> 15 ) & 1;
							cpu.WriteWordFunc( cpu.A[ x ], result );
							cpu.clock_cycles += 18;
							break;
						case 2: //32 Bit
							cpu.A[ y ] -= 4;
							src = cpu.ReadLongFunc( cpu.A[ y ] );
							cpu.A[ x ] -= 4;
							dst = cpu.ReadLongFunc( cpu.A[ x ] );
							result = dst - src - cpu.fX;
							cpu.fC = cpu.fX = ( ( ( ( src & 1 ) + ( result & 1 ) + cpu.fX ) >>> 1 ) + ( src >>> 1 ) + ( result >>> 1 ) ) >>> 31 & 1;
							cpu.fV = ( ( ( src ^ dst ) & ( result ^ dst ) ) >>> 31 ) & 1;
							cpu.fN = ( result >>> 31 ) & 1;
							cpu.WriteLongFunc( cpu.A[ x ], result );
							cpu.clock_cycles += 30;
							break;
					}
					break;
			}
			// OR-ing leaves fnZ nonzero once any part of a chain gives a nonzero result, while a
			// zero result keeps the earlier value, so fnZ stays zero only while every part is
			// zero.
			cpu.fnZ |= result;
		}

		/// <summary>
		/// Divides the 32-bit Dn by a sign-extended 16-bit source and packs the remainder into the
		/// high word and the quotient into the low word.
		/// </summary>
		private static void DIVS( M68K cpu )
		{
			int x, src, dst, result, remainder;
			x = ( ( cpu.OC >> 9 ) & 7 );
			src = (short)( cpu.readEA_16() );
			// A zero divisor raises exception 5 and leaves the register and flags as they are.
			if( src == 0 )
			{
				cpu.generateException( V_DIVISION_BY_ZERO );
				return;
			}
			dst = cpu.D[ x ];
			// In C#, Int32.MinValue / -1 throws, so this pair is handled before the division: the
			// quotient 0x80000000 overflows, so only V is set and Dn is kept.
			if( dst == Int32.MinValue && src == -1 )
			{
				cpu.fV = 1;
				cpu.clock_cycles += 50;
				return;
			}
			result = dst / src;
			remainder = dst % src;
			// A quotient outside the signed 16-bit range sets only V and keeps Dn unchanged.
			if( result > 32767 || result < -32768 )
			{
				cpu.fV = 1;
				cpu.clock_cycles += 80;
				return;
			}
			result &= 0xFFFF;
			// C# truncates toward zero and the remainder takes the dividend's sign; for example
			// 100 / -7 gives -14 remainder 2, so Dn = 0x0002FFF2.
			cpu.D[ x ] = ( remainder & 0xFFFF ) << 16 | result;
			cpu.fV = cpu.fC = 0;
			cpu.fnZ = result;
			cpu.fN = ( result >>> 15 ) & 1;
			cpu.clock_cycles += 158;
		}

		/// <summary>
		/// Unsigned version of DIVS, where the dividend is treated as a 32-bit unsigned value by
		/// masking it in a long.
		/// </summary>
		private static void DIVU( M68K cpu )
		{
			int x,  result, remainder;
			long dst;
			x = ( ( cpu.OC >> 9 ) & 7 );
			int src = cpu.readEA_16();
			if( src == 0 )
			{
				cpu.generateException( V_DIVISION_BY_ZERO );
				cpu.clock_cycles += 14;
				return;
			}
			dst = cpu.D[ x ];
			// The masks stop the sign-extended long from making large dividends negative; for
			// example 0x80000000 divides as 2147483648.
			result = (int)( ( dst & 0xFFFFFFFFL ) / ( src & 0xFFFFFFFFL ) );
			remainder = (int)( ( dst & 0xFFFFFFFFL ) % ( src & 0xFFFFFFFFL ) );
			// Any bits above 15 in the quotient mean overflow; for example 0x00020000 / 1 sets V
			// and leaves Dn unchanged.
			if( ( result & 0xFFFF0000 )!= 0)
			{
				cpu.fV = 1;
				cpu.clock_cycles += 74;
				return;
			}
			result &= 0xFFFF;
			cpu.D[ x ] = ( remainder & 0xFFFF ) << 16 | result;
			cpu.fC = cpu.fV = 0;
			cpu.fnZ = result;
			cpu.fN = ( result >>> 15 ) & 1;
			cpu.clock_cycles += 140;
		}

		/// <summary>
		/// Multiplies the sign-extended low words of the source and Dn, and the full 32-bit product
		/// replaces Dn.
		/// </summary>
		private static void MULS( M68K cpu )
		{
			short src = (short)cpu.readEA_16();
			int reg_num = ( cpu.OC >> 9 ) & 7;
			// Only the low 16 bits of Dn count. The product's magnitude is at most 2^30, so it
			// always fits in an int; for example -1 * 2 gives 0xFFFFFFFE with N set.
			int dst = (short)cpu.D[ reg_num ];
			int result = ( src * dst );
			cpu.D[ reg_num ] = result;
			cpu.fC = cpu.fV = 0;
			cpu.fnZ = result;
			cpu.fN = ( result >>> 31 ) & 1;
			cpu.clock_cycles += 70;
		}

		/// <summary>
		/// Unsigned 16 × 16 multiply into the whole of Dn.
		/// </summary>
		private static void MULU( M68K cpu )
		{
			int src = cpu.readEA_16();
			int reg_num = ( cpu.OC >> 9 ) & 7;
			int dst = (ushort)cpu.D[ reg_num ];
			// The product is formed in 64 bits and then truncated; for example 0xFFFF * 0xFFFF
			// gives 0xFFFE0001, which is negative as an int, so N is set.
			int result = (int)( ( (uint)src & 0xFFFFFFFFL ) * ( (uint)dst & 0xFFFFFFFFL ) );
			cpu.D[ reg_num ] = result;
			cpu.fC = cpu.fV = 0;
			cpu.fnZ = result;
			cpu.fN = ( result >>> 31 ) & 1;
			cpu.clock_cycles += 70;
		}

		/// <summary>
		/// Writes zero at the effective address for the size in bits 6–7, then sets N, V, C and the
		/// fnZ field to 0 and leaves X alone.
		/// </summary>
		private static void CLR( M68K cpu )
		{
			int mod = ( cpu.OC >> 3 ) & 7;
			int size = ( cpu.OC >> 6 ) & 3;
			switch( size )
			{
				case 0:// 8 Bit
					cpu.writeEA_8( mod, cpu.OC & 7, 0 );
					break;
				case 1:// 16 Bit
					cpu.writeEA_16( mod, cpu.OC & 7, 0 );
					break;
				// Size values 2 and 3 both take this 32-bit path.
				default:// 32 Bit
					cpu.writeEA_32( mod, cpu.OC & 7, 0 );
					break;
			}
			cpu.clock_cycles += OPCODE_CYCLES[ cpu.OC ];
			cpu.fN = cpu.fV = cpu.fC = cpu.fnZ = 0;
		}

		/// <summary>
		/// Compares the low byte of Dn with the EA byte. The flags follow SUB, but X is never
		/// changed and no register or memory is written.
		/// </summary>
		private static void CMP_B( M68K cpu )
		{
			int dst = cpu.D[ ( cpu.OC >> 9 ) & 7 ] & 0xFF;
			int src = cpu.readEA_8();
			// The raw difference is kept in fnZ long enough to take N from bit 7 and the borrow
			// from bit 8, and only then is it masked.
			cpu.fnZ = dst - src;
			cpu.fN = ( cpu.fnZ >>> 7 ) & 1;
			cpu.fC = ( cpu.fnZ >>> 8 ) & 1;
			cpu.fnZ &= 0xFF;
			cpu.fV = ( ( ( src ^ dst ) & ( cpu.fnZ ^ dst ) ) >>> 7 ) & 1;
			cpu.clock_cycles += OPCODE_CYCLES[ cpu.OC ];
		}

		private static void CMP_W( M68K cpu )
		{
			int dst = cpu.D[ ( cpu.OC >> 9 ) & 7 ] & 0xFFFF;
			int src = cpu.readEA_16();
			cpu.fnZ = dst - src;
			cpu.fN = ( cpu.fnZ >>> 15 ) & 1;
			cpu.fC = ( cpu.fnZ >>> 16 ) & 1;
			cpu.fnZ &= 0xFFFF;
			cpu.fV = ( ( ( src ^ dst ) & ( cpu.fnZ ^ dst ) ) >>> 15 ) & 1;
			cpu.clock_cycles += OPCODE_CYCLES[ cpu.OC ];
		}

		private static void CMP_L( M68K cpu )
		{
			int dst = cpu.D[ ( cpu.OC >> 9 ) & 7 ];
			int src = cpu.readEA_32();
			cpu.fnZ = dst - src;
			cpu.fN = ( cpu.fnZ >>> 31 ) & 1;
			cpu.fV = ( ( ( src ^ dst ) & ( cpu.fnZ ^ dst ) ) >>> 31 ) & 1;
			// The borrow uses the same halved-sum trick as the 32-bit SUB.
			cpu.fC = ( ( src & cpu.fnZ & 1 ) + ( src >>> 1 ) + ( cpu.fnZ >>> 1 ) ) >> 31 & 1;
			cpu.clock_cycles += OPCODE_CYCLES[ cpu.OC ];
		}

		/// <summary>
		/// Compares a whole address register, always at 32 bits: opmode 3 takes a sign-extended
		/// word and opmode 7 a long, so the word 0xFFFF equals an address register holding
		/// 0xFFFFFFFF.
		/// </summary>
		private static void CMPA( M68K cpu )
		{
			int src = 0;
			int dst = cpu.A[ ( cpu.OC >> 9 ) & 7 ];
			switch( ( cpu.OC >> 6 ) & 7 )
			{
				case 3:
					src = (short)cpu.readEA_16();
					break;
				case 7:
					src = cpu.readEA_32();
					break;
				// Any other opmode is logged and returns before any cycles or flags are changed.
				default:
					cpu.logger.Log( EXCEPTION, "M68000  Illegal OP-Mode 'cmpa'" );
					return;
			}
			cpu.clock_cycles += OPCODE_CYCLES[ cpu.OC ];
			cpu.fnZ = dst - src;
			cpu.fN = ( cpu.fnZ >>> 31 ) & 1;
			cpu.fC = ( ( src & cpu.fnZ & 1 ) + ( src >>> 1 ) + ( cpu.fnZ >>> 1 ) ) >> 31 & 1;
			cpu.fV = ( ( (src ^ dst) & (cpu.fnZ ^ dst) ) >>> 31 ) & 1;
		}

		/// <summary>
		/// Compares the EA byte with an immediate taken from the low byte of the extension word.
		/// The immediate is skipped before the EA is read.
		/// </summary>
		private static void CMPI_B( M68K cpu )
		{
			int src = cpu.FetchOpByteFunc( cpu.PC + 1 );
			cpu.PC += 2;
			int dst = cpu.readEA_8();
			cpu.fnZ = dst - src;
			cpu.fN = ( cpu.fnZ >>> 7 ) & 1;
			cpu.fC = ( cpu.fnZ >>> 8 ) & 1;
			cpu.fnZ &= 0xFF;
			cpu.fV = ( ( ( src ^ dst ) & ( cpu.fnZ ^ dst ) ) >>> 7 ) & 1;
			cpu.clock_cycles += OPCODE_CYCLES[ cpu.OC ];
		}

		private static void CMPI_W( M68K cpu )
		{
			int src = cpu.FetchOpWordFunc( cpu.PC );
			cpu.PC += 2;
			int dst = cpu.readEA_16();
			cpu.fnZ = dst - src;
			cpu.fN = ( cpu.fnZ >>> 15 ) & 1;
			cpu.fC = ( cpu.fnZ >>> 16 ) & 1;
			cpu.fnZ &= 0xFFFF;
			cpu.fV = ( ( ( src ^ dst ) & ( cpu.fnZ ^ dst ) ) >>> 15 ) & 1;
			cpu.clock_cycles += OPCODE_CYCLES[ cpu.OC ];
		}

		private static void CMPI_L( M68K cpu )
		{
			int src = cpu.FetchOpLongFunc( cpu.PC );
			cpu.PC += 4;
			int dst = cpu.readEA_32();
			cpu.fnZ = dst - src;
			cpu.fN = ( cpu.fnZ >>> 31 ) & 1;
			cpu.fC = ( ( src & cpu.fnZ & 1 ) + ( src >>> 1 ) + ( cpu.fnZ >>> 1 ) ) >> 31 & 1;
			cpu.fV = ( ( ( src ^ dst ) & ( cpu.fnZ ^ dst ) ) >>> 31 ) & 1;
			cpu.clock_cycles += OPCODE_CYCLES[ cpu.OC ];
		}

		/// <summary>
		/// Compares (Ay)+ with (Ax)+. Bit 8 is part of the size field here, so the size values are
		/// 4, 5 and 6 rather than 0–2.
		/// </summary>
		private static void CMPM( M68K cpu )
		{
			int ay = cpu.OC & 7;
			int ax = ( cpu.OC >> 9 ) & 7;
			int size = ( cpu.OC >> 6 ) & 7;
			int src, dst, result = 0;
			switch( size )
			{
				case 4://Byte
					// Byte steps on register 7 move by 2, the same as in SUBX, to keep the stack
					// pointer even.
					int factor1 = ( ay == 7 ) ? 2 : 1;
					int factor2 = ( ax == 7 ) ? 2 : 1;
					// Each address is read first and incremented afterwards. The source register
					// (bits 0–2) goes before the destination.
					src = cpu.ReadByteFunc( cpu.A[ ay ] );
					cpu.A[ ay ] += factor1;
					dst = cpu.ReadByteFunc( cpu.A[ ax ] );
					cpu.A[ ax ] += factor2;
					result = dst - src;
					cpu.fN = ( result >>> 7 ) & 1;
					cpu.fC = ( result >>> 8 ) & 1;
					result &= 0xFF;
					cpu.fV = ( ( ( src ^ dst ) & ( result ^ dst ) ) >>> 7 ) & 1;
					cpu.clock_cycles += 12;
					break;
				case 5:// Word
					src = cpu.ReadWordFunc( cpu.A[ ay ] );
					cpu.A[ ay ] += 2;
					dst = cpu.ReadWordFunc( cpu.A[ ax ] );
					cpu.A[ ax ] += 2;
					result = dst - src;
					cpu.fN = ( result >>> 15 ) & 1;
					cpu.fC = ( result >>> 16 ) & 1;
					result &= 0xFFFF;
					cpu.fV = ( ( ( src ^ dst ) & ( result ^ dst ) ) >>> 15 ) & 1;
					cpu.clock_cycles += 12;
					break;
				case 6:// Long word
					src = cpu.ReadLongFunc( cpu.A[ ay ] );
					cpu.A[ ay ] += 4;
					dst = cpu.ReadLongFunc( cpu.A[ ax ] );
					cpu.A[ ax ] += 4;
					result = dst - src;
					cpu.fN = ( result >>> 31 ) & 1;
					cpu.fC = ( ( src & result & 1 ) + ( src >>> 1 ) + ( result >>> 1 ) ) >> 31 & 1;
					cpu.fV = ( ( ( src ^ dst ) & ( result ^ dst ) ) >>> 31 ) & 1;
					cpu.clock_cycles += 20;
					break;
				default:
					cpu.logger.Log( EXCEPTION, "M68000  Illegal OP-Mode cmpm" );
					return;
			}
			cpu.fnZ = result;
		}

		/// <summary>
		/// Sign-extends Dn in place, byte to word when bits 6–8 hold 128 and word to long when they
		/// hold 192.
		/// </summary>
		private static void EXT( M68K cpu )
		{
			int result = 0;
			int op_mode = cpu.OC & 7;
			switch( cpu.OC & 448 )
			{
				case 128:// 16 Bit
					// For example D = 0x123400F0: (sbyte)0xF0 is -16, masked to 0xFFF0, so the
					// register becomes 0x1234FFF0 and N is 1.
					result = (sbyte)cpu.D[ op_mode ] & 0xFFFF;
					cpu.fN = ( result >>> 15 ) & 1;
					cpu.D[ op_mode ] = (int)( cpu.D[ op_mode ] & 0xFFFF0000 ) | ( result & 0xFFFF );
					break;
				case 192:// 32 Bit
					result = (short)cpu.D[ op_mode ];
					cpu.fN = ( result >>> 31 ) & 1;
					cpu.D[ op_mode ] = result;
					break;
				// Other patterns are only logged, and the tail below still adds 4 cycles, clears C
				// and V and sets fnZ to 0.
				default:
					cpu.logger.Log( EXCEPTION, "M68000 Illegal EXT Opcode! " + Convert.ToString( cpu.OC, 2 ) + " " + cpu.OC.ToString( "X" ) );
					break;
			}
			cpu.clock_cycles += 4;
			cpu.fC = cpu.fV = 0;
			cpu.fnZ = result;
		}

		/// <summary>
		/// Subtracts the operand from zero and writes it back.
		/// </summary>
		private static void NEG( M68K cpu )
		{
			int dst;
			int result = 0;
			int opmode = ( cpu.OC >> 6 ) & 3;
			int mod = ( cpu.OC >> 3 ) & 7;
			int reg = cpu.OC & 7;
			switch( opmode )
			{
				case 0:// 8 Bit
					dst = cpu.getEA_OP_8();
					// For byte size, C and X are set for every nonzero operand because -dst is
					// then negative; for example dst = 1 gives -1, so bit 8 is set.
					result = -dst;
					cpu.fN = ( result >>> 7 ) & 1;
					cpu.fC = cpu.fX = ( result >>> 8 ) & 1;
					result &= 0xFF;
					// V needs both the operand and the result to be negative, which happens only
					// for the most negative value; for example 0x80 negates to 0x80, so V is 1.
					cpu.fV = ( result & dst ) >>> 7 & 1;
					cpu.writeEA_8( mod, reg, result );
					break;
				case 1: // 16 Bit
					dst = cpu.getEA_OP_16();
					result = -dst;
					cpu.fN = ( result >>> 15 ) & 1;
					cpu.fC = cpu.fX = ( result >>> 16 ) & 1;
					result &= 0xFFFF;
					cpu.fV = ( result & dst ) >>> 15 & 1;
					cpu.writeEA_16( mod, reg, result );
					break;
				case 2: // 32 Bit
					dst = cpu.getEA_OP_32();
					result = -dst;
					cpu.fN = ( result >>> 31 ) & 1;
					cpu.fV = ( result & dst ) >>> 31 & 1;
					// The carry of dst + result is 1 exactly when dst is nonzero, so it equals the
					// borrow of 0 - dst.
					cpu.fC = cpu.fX = ( ( dst & result & 1 ) + ( dst >>> 1 ) + ( result >>> 1 ) ) >> 31 & 1;
					cpu.writeEA_32( mod, reg, result );
					break;
				default: break;
			}
			cpu.clock_cycles += OPCODE_CYCLES[ cpu.OC ];
			cpu.fnZ = result;
		}

		/// <summary>
		/// Like NEG, but also subtracts X, so a chain of NEGX steps negates a multi-precision value
		/// from its low part up.
		/// </summary>
		private static void NEGX( M68K cpu )
		{
			int dst;
			int result = 0;
			int opmode = ( cpu.OC >> 6 ) & 3;
			int mod = ( cpu.OC >> 3 ) & 7;
			int reg = cpu.OC & 7;
			switch( opmode )
			{
				case 0:// 8 Bit
					dst = cpu.getEA_OP_8();
					result = -dst - cpu.fX;
					cpu.fN = ( result >>> 7 ) & 1;
					cpu.fC = cpu.fX = ( result >>> 8 ) & 1;
					result &= 0xFF;
					cpu.fV = ( result & dst ) >>> 7 & 1;
					cpu.writeEA_8( mod, reg, result );
					break;
				case 1:// 16 Bit
					dst = cpu.getEA_OP_16();
					result = -dst - cpu.fX;
					cpu.fN = ( result >>> 15 ) & 1;
					cpu.fC = cpu.fX = ( result >>> 16 ) & 1;
					result &= 0xFFFF;
					cpu.fV = ( result & dst ) >>> 15 & 1;
					cpu.writeEA_16( mod, reg, result );
					break;
				case 2: // 32 Bit
					dst = cpu.getEA_OP_32();
					result = -dst - cpu.fX;
					cpu.fN = ( result >>> 31 ) & 1;
					cpu.fC = cpu.fX = ( ( ( ( dst & 1 ) + ( result & 1 ) + cpu.fX ) >>> 1 ) + ( dst >>> 1 ) + ( result >>> 1 ) ) >> 31 & 1;
					cpu.fV = ( result & dst ) >>> 31 & 1;
					cpu.writeEA_32( mod, reg, result );
					break;
				default: break;
			}
			cpu.clock_cycles += OPCODE_CYCLES[ cpu.OC ];
			// The OR keeps fnZ nonzero once any part of the chain was nonzero, the same as in
			// SUBX.
			cpu.fnZ |= result;
		}

		private static void NOP( M68K cpu ) => cpu.clock_cycles += 4;

		/// <summary>
		/// Uses SUB's opmode layout: values 0/64/128 AND the EA into Dn, and 256/320/384 AND Dn
		/// into the EA and write it back there.
		/// </summary>
		private static void AND( M68K cpu )
		{
			int src, dst;
			int result = 0;
			int mod = ( cpu.OC >> 3 ) & 7;
			int reg = cpu.OC & 7;
			int reg_num = ( cpu.OC >> 9 ) & 7;
			dst = cpu.D[ reg_num ];
			int opmode = cpu.OC & 448;// 001 000 000;
			switch( opmode )
			{
				case 0:// 8 Bit
					src = cpu.readEA_8();
					dst &= 0xFF;
					result = ( src & dst ) & 0xFF;
					cpu.fN = ( result >>> 7 ) & 1;
					// Only the low byte of Dn is replaced.
					cpu.D[ reg_num ] &= unchecked( (int)0xFFFFFF00 );
					cpu.D[ reg_num ] |= result;
					break;
				case 64:// 16 Bit
					src = cpu.readEA_16();
					dst &= 0xFFFF;
					result = ( src & dst ) & 0xFFFF;
					cpu.fN = ( result >>> 15 ) & 1;
					cpu.D[ reg_num ] &= unchecked( (int)0xFFFF0000 );
					cpu.D[ reg_num ] |= result;
					break;
				case 128:// 32 Bit
					result = cpu.readEA_32() & dst;
					cpu.D[ reg_num ] = result;
					cpu.fN = ( result >>> 31 ) & 1;
					break;
				// Here Dn is the source, and the destination comes from the effective address.
				case 256:// 8 Bit
					src = dst & 0xFF;
					dst = cpu.getEA_OP_8();
					result = ( src & dst ) & 0xFF;
					cpu.fN = ( result >>> 7 ) & 1;
					cpu.writeEA_8( mod, reg, result );
					break;
				case 320:// 16 Bit
					src = dst & 0xFFFF;
					dst = cpu.getEA_OP_16();
					result = ( src & dst ) & 0xFFFF;
					cpu.fN = ( result >>> 15 ) & 1;
					cpu.writeEA_16( mod, reg, result );
					break;
				case 384:// 32 Bit
					result = dst;
					dst = cpu.getEA_OP_32();
					result = result & dst;
					cpu.fN = ( result >>> 31 ) & 1;
					cpu.writeEA_32( mod, reg, result );
					break;
				default: break;
			}
			cpu.clock_cycles += OPCODE_CYCLES[ cpu.OC ];
			// A logical result always clears C and V, and X is never changed.
			cpu.fC = cpu.fV = 0;
			cpu.fnZ = result;
		}

		/// <summary>
		/// ANDs an immediate into the effective-address operand. dst holds the result that is
		/// written back and stored in fnZ.
		/// </summary>
		private static void ANDI( M68K cpu )
		{
			int imm;
			int dst = 0;
			int op_mode = ( cpu.OC >> 6 ) & 3;
			int mod = ( cpu.OC >> 3 ) & 7;
			int reg = cpu.OC & 7;
			switch( op_mode )
			{
				case 0: // 8 Bit
					// The byte immediate is the low byte of its extension word, fetched at PC+1
					// just as in SUBI.
					imm = cpu.FetchOpByteFunc( cpu.PC + 1 );
					cpu.PC += 2;
					dst = ( cpu.getEA_OP_8() & imm ) & 0xFF;
					cpu.fN = ( dst >>> 7 ) & 1;
					cpu.writeEA_8( mod, reg, dst );
					break;
				case 1:// 16 Bit
					imm = cpu.FetchOpWordFunc( cpu.PC );
					cpu.PC += 2;
					dst = ( cpu.getEA_OP_16() & imm ) & 0xFFFF;
					cpu.fN = ( dst >>> 15 ) & 1;
					cpu.writeEA_16( mod, reg, dst );
					break;
				case 2:// 32 Bit
					imm = cpu.FetchOpLongFunc( cpu.PC );
					cpu.PC += 4;
					dst = cpu.getEA_OP_32() & imm;
					cpu.fN = ( dst >>> 31 ) & 1;
					cpu.writeEA_32( mod, reg, dst );
					break;
				default: break;
			}
			cpu.clock_cycles += OPCODE_CYCLES[ cpu.OC ];
			cpu.fC = cpu.fV = 0;
			cpu.fnZ = dst;
		}
	}
}
