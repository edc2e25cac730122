/*
 * Implements the processor's operand access for each addressing mode, plus unpacking of the status
 * register and evaluation of the sixteen branch conditions. Every operand helper decodes the same
 * fields: a mode and a register number, taken from OC or passed by the caller. They then take the
 * value from D or A, or build an address from registers, sign-extended extension words fetched at
 * PC, and brief index words. The readEA and writeEA families consume extension words by advancing
 * PC and apply post-increment and pre-decrement to A. getEA returns only the address, while
 * getEA_OP_8 and getEA_OP_16 read the operand but leave PC and A untouched. Illegal mode and
 * register combinations are logged rather than thrown, and the fallback value is returned.
 */
using Phoenix;
using Phoenix.Output;
using Phoenix.Machine.CPU.Bus;

namespace Phoenix.Machine.CPU.M68000
{
	public sealed partial class M68K : IGenesisSaveStateRetriever, ITickTimeProvider
	{
		/// <summary>
		/// Splits a 16-bit status word into the separate flag fields, so the rest of the core tests
		/// flags as ints. For example, 0x2704 gives intMask 7, Z set (so fnZ 0), and X, N, V and C
		/// all 0. fTM and fSS come from bit positions 15 and 13.
		/// </summary>
		protected void setStatusReg(int val)
		{
			// Bits above 15 are dropped first, so callers may pass a value whose upper half holds
			// other data.
			val &= 65535;
			fTM = ((val >> 15) & 1);
			fSS = ((val >> 13) & 1);
			intMask = ((val >> 8) & 7);
			fX = ((val >> 4) & 1);
			fN = ((val >> 3) & 1);
			// Zero is kept inverted: fnZ is nonzero when the result was not zero. Every condition
			// test below relies on that inversion.
			fnZ = (((val >> 2) & 1) ^ 1);
			fV = ((val >> 1) & 1);
			fC = (val & 1);
		}

		/// <summary>
		/// Evaluates a condition field from a branch or set instruction against the current flags.
		/// Cases 0 and 1 are always-true and always-false. The rest pair up as a condition and its
		/// negation, so each odd case is the opposite of the even case before it.
		/// </summary>
		protected bool check_condition(int condition_code)
		{
			// Only the bits kept by the mask 15 choose the case, so callers can pass the raw
			// opcode without shifting off higher fields first.
			switch (condition_code & 15)
			{
				case 0:
				{
					return true;
				}
				case 1:
				{
					return false;
				}
				case 2:
				{
					// Unsigned "higher": true only when both carry and zero are clear, that is,
					// when fnZ is nonzero and fC is 0.
					return (((fnZ != 0) && (fC == 0)));
				}
				case 3:
				{
					return (((fnZ == 0) || (fC != 0)));
				}
				case 4:
				{
					return (fC == 0);
				}
				case 5:
				{
					return (fC != 0);
				}
				case 6:
				{
					return (fnZ != 0);
				}
				case 7:
				{
					return (fnZ == 0);
				}
				case 8:
				{
					return (fV == 0);
				}
				case 9:
				{
					return (fV != 0);
				}
				case 10:
				{
					return (fN == 0);
				}
				case 11:
				{
					return (fN != 0);
				}
				case 12:
				{
					// Signed tests compare N with V. They match when a signed result is
					// non-negative once overflow is accounted for. For example, N=1 with V=1
					// counts as greater-or-equal.
					return (((fN ^ fV) & 1) == 0);
				}
				case 13:
				{
					return (((fN ^ fV) & 1) != 0);
				}
				case 14:
				{
					// Signed "greater than" also requires Z clear. Case 15 is its exact negation,
					// using De Morgan's law.
					return (((fnZ != 0) && (((fN ^ fV) & 1) == 0)));
				}
				case 15:
				{
					return (((fnZ == 0) || (((fN ^ fV) & 1) != 0)));
				}
			}
			// Reached only when the masked code falls outside 0 to 15.
			return false;
		}

		/// <summary>
		/// Reads a byte operand chosen by the mode (bits 3 to 5) and register (bits 0 to 2) of OC.
		/// For example, OC 0x001A gives mode 3, register 2. Side effects are part of the result:
		/// extension words advance PC, and post-increment and pre-decrement change A. Each call
		/// must therefore match exactly one use of the operand.
		/// </summary>
		protected int readEA_8()
		{
			int ext;
			int mode = ((OC >> 3) & 7);
			int register = (OC & 7);
			int ep = 0;
			switch (mode)
			{
				case 0:
				{
					// Register direct returns only the low byte. The upper 24 bits of the register
					// are masked off.
					return D[register] & 255;
				}
				case 1:
				{
					return A[register] & 255;
				}
				case 2:
				{
					// The read map is indexed by the upper bits of the 24-bit address, and the
					// chosen handler receives the full masked address.
					return memory.READ_MAP_BYTE[(A[register] & 0xFFFFFF) >> 16](A[register] & 0xFFFFFF);
				}
				case 3:
				{
					ep = A[register];
					// The register is advanced by 2 instead of 1 when it is A7, so the stack
					// pointer stays even after byte accesses. The read uses the pre-increment
					// value saved in ep.
					A[register] += ((register == 7) ? 2 : 1);
					return memory.READ_MAP_BYTE[(ep & 0xFFFFFF) >> 16](ep & 0xFFFFFF);
				}
				case 4:
				{
					// Pre-decrement changes the register before the read, so the byte comes from
					// the new address. A7 again moves by 2.
					A[register] -= ((register == 7) ? 2 : 1);
					return ReadByteFunc(A[register]);
				}
				case 5:
				{
					ep = A[register];
					// The displacement word is sign-extended through short, so 0xFFFC adds -4
					// rather than 65532. PC then moves past that word.
					ep += (short)memory.READ_MAP_WORD[(PC & 0xFFFFFF) >> 16](PC & 0xFFFFFF);
					PC += 2;
					return memory.READ_MAP_BYTE[(ep & 0xFFFFFF) >> 16](ep & 0xFFFFFF);
				}
				case 6:
				{
					ep = A[register];
					ext = FetchOpWordFunc(PC);
					PC += 2;
					ep += (sbyte)ext;
					if ((ext & 32768) == 0)
					{
						if ((ext & 2048) == 0)
						{
							// Bit 11 clear means word-sized index: the register's low half is
							// sign-extended, so a data register holding 0x0001FFFF contributes -1.
							return ReadByteFunc((ep + (short)D[((ext >> 12) & 15)]));
						}
						return ReadByteFunc((ep + D[((ext >> 12) & 15)]));
					}
					else
					{
						if ((ext & 2048) == 0)
						{
							// With bit 15 set, the field extracted by the shift 12 and
							// the mask 15 lands in 8 to 15. Subtracting 8 maps it onto A0 to A7.
							return ReadByteFunc((ep + (short)A[(((ext >> 12) & 15) - 8)]));
						}
						return ReadByteFunc((ep + A[(((ext >> 12) & 15) - 8)]));
					}
				}
				case 7:
				{
					switch (register)
					{
						case 0:
						{
							// Absolute short: when bits 22 and 23 of the masked PC are clear and the
							// ROM is not paged, the extension word is assembled big-endian straight
							// from memory.rom. Otherwise it goes through the word read map. Both
							// paths sign-extend it to form the address.
							tmpPC = PC & 0xFFFFFF;
							if ((tmpPC & 12582912) == 0 && !memory.pagingEnabled)
							{
								ep = (short)(((memory.rom[tmpPC] & 255) << 8) | (memory.rom[tmpPC + 1] & 255));
							}
							else
							{
								ep = (short)memory.READ_MAP_WORD[(tmpPC >> 16) & 255](tmpPC);
							}
							PC += 2;
							return memory.READ_MAP_BYTE[(ep & 0xFFFFFF) >> 16](ep & 0xFFFFFF);
						}
						case 1:
						{
							ep = FetchOpLongFunc(PC);
							PC += 4;
							return ReadByteFunc(ep);
						}
						case 2:
						{
							// PC-relative addressing takes PC before it is advanced, so the
							// displacement is measured from the extension word's own address.
							ep = PC;
							ep += (short)FetchOpWordFunc(PC);
							PC += 2;
							return ReadByteFunc(ep);
						}
						case 3:
						{
							ep = PC;
							ext = FetchOpWordFunc(PC);
							PC += 2;
							ep += (sbyte)ext;
							if ((ext & 32768) == 0)
							{
								if ((ext & 2048) == 0)
								{
									return ReadByteFunc((ep + (short)D[((ext >> 12) & 15)]));
								}
								return ReadByteFunc((ep + D[((ext >> 12) & 15)]));
							}
							else
							{
								if ((ext & 2048) == 0)
								{
									return ReadByteFunc((ep + (short)A[(((ext >> 12) & 15) - 8)]));
								}
								return ReadByteFunc((ep + A[(((ext >> 12) & 15) - 8)]));
							}
						}
						case 4:
						{
							// An immediate byte still occupies a whole extension word. The value
							// is its low byte, at PC+1 in big-endian order, and PC skips both
							// bytes.
							ep = FetchOpByteFunc(PC + 1);
							PC += 2;
							return ep;
						}
					}
					break;
				}
			}
			// Reached for mode 7 with register 5 to 7. The error is logged, and ep is returned as
			// it stands (0 here), so execution continues with a zero operand.
			logger.Log(LOG_LEVEL.EXCEPTION, "ILLEGAL EA MODE !!!");
			return ep;
		}

		/// <summary>
		/// Word version of readEA_8, with the same decoding and side effects. Increments and
		/// decrements are always 2, and immediate data is the full extension word.
		/// </summary>
		protected int readEA_16()
		{
			int ext;
			int register = (OC & 7);
			int mode = ((OC >> 3) & 7);
			int ep = 0;
			switch (mode)
			{
				case 0:
				{
					// Only the low 16 bits of a register are returned, with no sign extension.
					// Callers that need a signed value must cast it themselves.
					return D[register] & 65535;
				}
				case 1:
				{
					return A[register] & 65535;
				}
				case 2:
				{
					return ReadWordFunc(A[register]);
				}
				case 3:
				{
					ep = A[register];
					A[register] += 2;
					return ReadWordFunc(ep);
				}
				case 4:
				{
					A[register] -= 2;
					return ReadWordFunc(A[register]);
				}
				case 5:
				{
					ep = A[register];
					ep += (short)FetchOpWordFunc(PC);
					PC += 2;
					// This path goes through the word read map with a 24-bit masked address
					// instead of ReadWordFunc.
					return memory.READ_MAP_WORD[(ep & 0xFFFFFF) >> 16](ep & 0xFFFFFF);
				}
				case 6:
				{
					ep = A[register];
					ext = FetchOpWordFunc(PC);
					PC += 2;
					ep += (sbyte)ext;
					if ((ext & 32768) == 0)
					{
						if ((ext & 2048) == 0)
						{
							return ReadWordFunc((ep + (short)D[((ext >> 12) & 15)]));
						}
						return ReadWordFunc((ep + D[((ext >> 12) & 15)]));
					}
					else
					{
						if ((ext & 2048) == 0)
						{
							return ReadWordFunc((ep + (short)A[(((ext >> 12) & 15) - 8)]));
						}
						return ReadWordFunc((ep + A[(((ext >> 12) & 15) - 8)]));
					}
				}
				case 7:
				{
					switch (register)
					{
						case 0:
						{
							// Absolute short addresses are sign-extended, so 0x8000 becomes -32768
							// and then reaches high memory through the accessor.
							ep = (short)FetchOpWordFunc(PC);
							PC += 2;
							return ReadWordFunc(ep);
						}
						case 1:
						{
							ep = FetchOpLongFunc(PC);
							PC += 4;
							return ReadWordFunc(ep);
						}
						case 2:
						{
							ep = PC;
							ep += (short)FetchOpWordFunc(PC);
							PC += 2;
							return ReadWordFunc(ep);
						}
						case 3:
						{
							ep = PC;
							ext = FetchOpWordFunc(PC);
							PC += 2;
							ep += (sbyte)ext;
							if ((ext & 32768) == 0)
							{
								if ((ext & 2048) == 0)
								{
									return ReadWordFunc((ep + (short)D[((ext >> 12) & 15)]));
								}
								return ReadWordFunc((ep + D[((ext >> 12) & 15)]));
							}
							else
							{
								if ((ext & 2048) == 0)
								{
									return ReadWordFunc((ep + (short)A[(((ext >> 12) & 15) - 8)]));
								}
								return ReadWordFunc((ep + A[(((ext >> 12) & 15) - 8)]));
							}
						}
						case 4:
						{
							// The immediate word is the value itself, not an address, and PC skips
							// it.
							ep = FetchOpWordFunc(PC);
							PC += 2;
							return ep;
						}
					}
					break;
				}
			}
			// Mode 7 with register 5 to 7 is logged and returns 0.
			logger.Log(LOG_LEVEL.EXCEPTION, "ILLEGAL EA MODE !!!");
			return ep;
		}

		/// <summary>
		/// Long version: register direct returns the full 32 bits, post-increment and pre-decrement
		/// step by 4, and immediate data spans two extension words.
		/// </summary>
		protected int readEA_32()
		{
			int ext;
			int register = (OC & 7);
			int mode = ((OC >> 3) & 7);
			int ep = 0;
			switch (mode)
			{
				case 0:
				{
					return D[register];
				}
				case 1:
				{
					return A[register];
				}
				case 2:
				{
					return ReadLongFunc(A[register]);
				}
				case 3:
				{
					ep = A[register];
					A[register] += 4;
					return ReadLongFunc(ep);
				}
				case 4:
				{
					A[register] -= 4;
					return ReadLongFunc(A[register]);
				}
				case 5:
				{
					ep = A[register];
					ep += (short)FetchOpWordFunc(PC);
					PC += 2;
					// Displacement mode still uses a 16-bit signed displacement for long accesses.
					// Only the access width changes.
					return ReadLongFunc(ep);
				}
				case 6:
				{
					ep = A[register];
					ext = FetchOpWordFunc(PC);
					PC += 2;
					ep += (sbyte)ext;
					if ((ext & 32768) == 0)
					{
						if ((ext & 2048) == 0)
						{
							return ReadLongFunc((ep + (short)D[((ext >> 12) & 15)]));
						}
						return ReadLongFunc((ep + D[((ext >> 12) & 15)]));
					}
					else
					{
						if ((ext & 2048) == 0)
						{
							return ReadLongFunc((ep + (short)A[(((ext >> 12) & 15) - 8)]));
						}
						return ReadLongFunc((ep + A[(((ext >> 12) & 15) - 8)]));
					}
				}
				case 7:
				{
					switch (register)
					{
						case 0:
						{
							ep = (short)FetchOpWordFunc(PC);
							PC += 2;
							return ReadLongFunc(ep);
						}
						case 1:
						{
							ep = FetchOpLongFunc(PC);
							PC += 4;
							return ReadLongFunc(ep);
						}
						case 2:
						{
							ep = PC;
							ep += (short)FetchOpWordFunc(PC);
							PC += 2;
							return ReadLongFunc(ep);
						}
						case 3:
						{
							ep = PC;
							ext = FetchOpWordFunc(PC);
							PC += 2;
							ep += (sbyte)ext;
							if ((ext & 32768) == 0)
							{
								if ((ext & 2048) == 0)
								{
									return ReadLongFunc((ep + (short)D[((ext >> 12) & 15)]));
								}
								return ReadLongFunc((ep + D[((ext >> 12) & 15)]));
							}
							else
							{
								if ((ext & 2048) == 0)
								{
									return ReadLongFunc((ep + (short)A[(((ext >> 12) & 15) - 8)]));
								}
								return ReadLongFunc((ep + A[(((ext >> 12) & 15) - 8)]));
							}
						}
						case 4:
						{
							// A long immediate consumes four bytes, so PC advances by 4 and the
							// fetched long is returned as the operand.
							ep = FetchOpLongFunc(PC);
							PC += 4;
							return ep;
						}
					}
					break;
				}
			}
			logger.Log(LOG_LEVEL.EXCEPTION, "ILLEGAL EA MODE !!!");
			return ep;
		}

		/// <summary>
		/// Stores a byte through the mode and register passed by the caller, not through OC. This
		/// lets instructions whose destination field sits elsewhere in the opcode reuse it.
		/// Extension words and register updates happen here, so the source operand must already
		/// have been read, and its extension words consumed.
		/// </summary>
		protected void writeEA_8(int mode, int register, int value)
		{
			int adr = 0;
			int ext;
			switch (mode)
			{
				case 0:
				{
					// Only the low byte changes. For example, D0 = 0x12345678 written with 0xAB
					// becomes 0x123456AB.
					D[register] = (((int)(D[register] & 0xFFFFFF00)) | (value & 0xFF));
					return;
				}
				case 1:
				{
					A[register] = (((int)(A[register] & 0xFFFFFF00)) | (value & 0xFF));
					// Byte writes to an address register are carried out but also logged as
					// unusual.
					logger.Log(LOG_LEVEL.INFO, "write byte to address register");
					return;
				}
				case 2:
				{
					// The write map is indexed with the shifted address masked to 8 bits, and the
					// handler receives the 24-bit masked address.
					memory.WRITE_MAP_BYTE[(A[register] >> 16) & 0xff](A[register] & 0xFFFFFF, value);
					return;
				}
				case 3:
				{
					adr = A[register];
					// As in the reads, A7 moves by 2 so the stack stays word-aligned. The write
					// goes to the address held before the increment.
					A[register] += (register == 7) ? 2 : 1;
					WriteByteFunc(adr, value);
					return;
				}
				case 4:
				{
					A[register] -= (register == 7) ? 2 : 1;
					WriteByteFunc(A[register], value);
					return;
				}
				case 5:
				{
					adr = A[register];
					adr += (short)FetchOpWordFunc(PC);
					PC += 2;
					WriteByteFunc(adr, value);
					return;
				}
				case 6:
				{
					// The brief extension word is fetched and PC advanced before the address is
					// built, so later extension words follow it correctly.
					ext = FetchOpWordFunc(PC);
					PC += 2;
					adr = A[register];
					adr += (sbyte)ext;
					if ((ext & 32768) == 0)
					{
						if ((ext & 2048) == 0)
						{
							WriteByteFunc(adr + (short)D[(ext >> 12) & 15], value);
							return;
						}
						WriteByteFunc(adr + D[(ext >> 12) & 15], value);
						return;
					}
					else
					{
						if ((ext & 2048) == 0)
						{
							WriteByteFunc(adr + (short)A[((ext >> 12) & 15) - 8], value);
							return;
						}
						WriteByteFunc(adr + A[((ext >> 12) & 15) - 8], value);
					}
					// The address-index path has already written by this point. The break only
					// leaves the switch, and nothing else runs.
					break;
				}
				case 7:
				{
					switch (register)
					{
						case 0:
						{
							adr = (short)FetchOpWordFunc(PC);
							PC += 2;
							WriteByteFunc(adr, value);
							return;
						}
						case 1:
						{
							adr = FetchOpLongFunc(PC);
							PC += 4;
							WriteByteFunc(adr, value);
							return;
						}
						case 2:
						{
							adr = PC;
							adr += (short)FetchOpWordFunc(PC);
							PC += 2;
							WriteByteFunc(adr, value);
							return;
						}
						case 3:
						{
							adr = PC;
							ext = FetchOpWordFunc(PC);
							PC += 2;
							adr += (sbyte)ext;
							if ((ext & 32768) == 0)
							{
								if ((ext & 2048) == 0)
								{
									WriteByteFunc(adr + (short)D[(ext >> 12) & 15], value);
									return;
								}
								WriteByteFunc(adr + D[(ext >> 12) & 15], value);
								return;
							}
							else
							{
								if ((ext & 2048) == 0)
								{
									WriteByteFunc(adr + (short)A[((ext >> 12) & 15) - 8], value);
									return;
								}
								WriteByteFunc(adr + A[((ext >> 12) & 15) - 8], value);
							}
							break;
						}
						case 4:
						{
							// A destination of immediate data cannot be written. Only OC, PC and
							// lPC_ are logged for tracing, and no memory changes.
							logger.Log(LOG_LEVEL.INFO, (((("detected immediate memory write. OC:" + OC.ToString("X")) + " PC:" + PC.ToString("X")) + " LPC:" + lPC_.ToString("X"))));
							return;
						}
						default:
						{
							logger.Log(LOG_LEVEL.EXCEPTION, "ILLEGAL EA MODE WRITE : BYTE");
							return;
						}
					}
					break;
				}
				default:
				{
					// Modes outside 0 to 7 are logged and ignored.
					logger.Log(LOG_LEVEL.EXCEPTION, "ILLEGAL EA MODE WRITE : BYTE");
					break;
				}
			}
		}

		/// <summary>
		/// Word version of writeEA_8. Increments and decrements are always 2, and no byte-to-A7
		/// special case is needed.
		/// </summary>
		protected void writeEA_16(int mode, int register, int value)
		{
			int adr = 0;
			int ext;
			switch (mode)
			{
				case 0:
				{
					// The upper half of the data register is kept. For example, D1 = 0xCAFE0000
					// written with 0x1234 becomes 0xCAFE1234.
					D[register] = (((int)(D[register] & 0xFFFF0000)) | (value & 65535));
					return;
				}
				case 1:
				{
					// Only the low 16 bits of the address register are replaced. The value is not
					// sign-extended to 32 bits here.
					A[register] = (((int)(A[register] & 0xFFFF0000)) | (value & 65535));
					return;
				}
				case 2:
				{
					memory.WRITE_MAP_WORD[(A[register] >> 16) & 0xff](A[register] & 0xFFFFFF, value);
					return;
				}
				case 3:
				{
					adr = A[register];
					A[register] += 2;
					// The write uses the address saved before the increment, routed through the
					// word write map.
					memory.WRITE_MAP_WORD[(adr >> 16) & 0xff](adr & 0xFFFFFF, value);
					return;
				}
				case 4:
				{
					A[register] -= 2;
					WriteWordFunc(A[register], value);
					return;
				}
				case 5:
				{
					adr = A[register];
					adr += (short)FetchOpWordFunc(PC);
					PC += 2;
					memory.WRITE_MAP_WORD[(adr >> 16) & 0xff](adr & 0xFFFFFF, value);
					return;
				}
				case 6:
				{
					ext = FetchOpWordFunc(PC);
					PC += 2;
					adr = A[register];
					adr += (sbyte)ext;
					if ((ext & 32768) == 0)
					{
						if ((ext & 2048) == 0)
						{
							WriteWordFunc(adr + (short)D[(ext >> 12) & 15], value);
							return;
						}
						WriteWordFunc(adr + D[(ext >> 12) & 15], value);
						return;
					}
					else
					{
						if ((ext & 2048) == 0)
						{
							WriteWordFunc(adr + (short)A[((ext >> 12) & 15) - 8], value);
							return;
						}
						WriteWordFunc(adr + A[((ext >> 12) & 15) - 8], value);
					}
					break;
				}
				case 7:
				{
					switch (register)
					{
						case 0:
						{
							adr = (short)FetchOpWordFunc(PC);
							PC += 2;
							WriteWordFunc(adr, value);
							return;
						}
						case 1:
						{
							adr = FetchOpLongFunc(PC);
							PC += 4;
							WriteWordFunc(adr, value);
							return;
						}
						case 2:
						{
							adr = PC;
							adr += (short)FetchOpWordFunc(PC);
							PC += 2;
							WriteWordFunc(adr, value);
							return;
						}
						case 3:
						{
							adr = PC;
							ext = FetchOpWordFunc(PC);
							PC += 2;
							adr += (sbyte)ext;
							if ((ext & 32768) == 0)
							{
								if ((ext & 2048) == 0)
								{
									WriteWordFunc(adr + (short)D[(ext >> 12) & 15], value);
									return;
								}
								WriteWordFunc(adr + D[(ext >> 12) & 15], value);
								return;
							}
							else
							{
								if ((ext & 2048) == 0)
								{
									WriteWordFunc(adr + (short)A[((ext >> 12) & 15) - 8], value);
									return;
								}
								WriteWordFunc(adr + A[((ext >> 12) & 15) - 8], value);
							}
							break;
						}
						case 4:
						{
							// An immediate destination is only logged, at exception level here,
							// and nothing is stored.
							logger.Log(LOG_LEVEL.EXCEPTION, (((("detected immediate memory write. OC:" + OC.ToString("X")) + " PC:" + PC.ToString("X")) + " LPC:" + lPC_.ToString("X"))));
							return;
						}
						default:
						{
							logger.Log(LOG_LEVEL.EXCEPTION, "ILLEGAL EA MODE WRITE : WORD");
							return;
						}
					}
					break;
				}
				default:
				{
					logger.Log(LOG_LEVEL.EXCEPTION, "ILLEGAL EA MODE WRITE : WORD");
					break;
				}
			}
		}

		/// <summary>
		/// Long version: register direct replaces the whole register, and memory modes step A by 4.
		/// Extension words are consumed in the same order as the reads.
		/// </summary>
		protected void writeEA_32(int mode, int register, int value)
		{
			int adr = 0;
			int ext;
			switch (mode)
			{
				case 0:
				{
					D[register] = value;
					return;
				}
				case 1:
				{
					A[register] = value;
					return;
				}
				case 2:
				{
					WriteLongFunc(A[register], value);
					return;
				}
				case 3:
				{
					adr = A[register];
					A[register] += 4;
					WriteLongFunc(adr, value);
					return;
				}
				case 4:
				{
					A[register] -= 4;
					// Pre-decrement lowers A by 4 first, so the long lands just below the old
					// pointer, as a push does.
					WriteLongFunc(A[register], value);
					return;
				}
				case 5:
				{
					adr = A[register];
					adr += (short)FetchOpWordFunc(PC);
					PC += 2;
					WriteLongFunc(adr, value);
					return;
				}
				case 6:
				{
					ext = FetchOpWordFunc(PC);
					PC += 2;
					adr = A[register];
					adr += (sbyte)ext;
					if ((ext & 32768) == 0)
					{
						if ((ext & 2048) == 0)
						{
							WriteLongFunc(adr + (short)D[(ext >> 12) & 15], value);
							return;
						}
						WriteLongFunc(adr + D[(ext >> 12) & 15], value);
						return;
					}
					else
					{
						if ((ext & 2048) == 0)
						{
							WriteLongFunc(adr + (short)A[((ext >> 12) & 15) - 8], value);
							return;
						}
						WriteLongFunc(adr + A[((ext >> 12) & 15) - 8], value);
					}
					break;
				}
				case 7:
				{
					switch (register)
					{
						case 0:
						{
							adr = (short)FetchOpWordFunc(PC);
							PC += 2;
							WriteLongFunc(adr, value);
							return;
						}
						case 1:
						{
							adr = FetchOpLongFunc(PC);
							PC += 4;
							WriteLongFunc(adr, value);
							return;
						}
						case 2:
						{
							adr = PC;
							adr += (short)FetchOpWordFunc(PC);
							PC += 2;
							WriteLongFunc(adr, value);
							return;
						}
						case 3:
						{
							adr = PC;
							ext = FetchOpWordFunc(PC);
							PC += 2;
							adr += (sbyte)ext;
							if ((ext & 32768) == 0)
							{
								if ((ext & 2048) == 0)
								{
									WriteLongFunc(adr + (short)D[(ext >> 12) & 15], value);
									return;
								}
								WriteLongFunc(adr + D[(ext >> 12) & 15], value);
								return;
							}
							else
							{
								if ((ext & 2048) == 0)
								{
									WriteLongFunc(adr + (short)A[((ext >> 12) & 15) - 8], value);
									return;
								}
								WriteLongFunc(adr + A[((ext >> 12) & 15) - 8], value);
							}
							break;
						}
						case 4:
						{
							// Writing to immediate data leaves memory unchanged and only logs the
							// opcode and program counters.
							logger.Log(LOG_LEVEL.EXCEPTION, (((("detected immediate memory write. OC:" + OC.ToString("X")) + " PC:" + PC.ToString("X")) + " LPC:" + lPC_.ToString("X"))));
							return;
						}
						default:
						{
							logger.Log(LOG_LEVEL.EXCEPTION, "ILLEGAL EA MODE WRITE : LONG");
							return;
						}
					}
					break;
				}
				default:
				{
					logger.Log(LOG_LEVEL.EXCEPTION, "ILLEGAL EA MODE WRITE : LONG");
					break;
				}
			}
		}

		/// <summary>
		/// Computes an effective address without reading or writing at it, for instructions that
		/// need only the address. Only modes 2, 5, 6 and 7 with register 0 to 3 are accepted.
		/// Extension words are consumed, but A is never modified, because post-increment and
		/// pre-decrement are not handled.
		/// </summary>
		protected int getEA(int mode, int register)
		{
			// Starts at -1, so an unsupported mode returns -1 after logging.
			int adr = -1;
			int ext;
			switch (mode)
			{
				case 2:
				{
					// Register indirect returns A unmasked. Any 24-bit masking is left to whatever
					// later uses the address.
					return A[register];
				}
				case 5:
				{
					adr = A[register];
					adr += (short)FetchOpWordFunc(PC);
					PC += 2;
					return adr;
				}
				case 6:
				{
					ext = FetchOpWordFunc(PC);
					PC += 2;
					adr = A[register];
					adr += (sbyte)ext;
					if ((ext & 32768) == 0)
					{
						if ((ext & 2048) == 0)
						{
							return adr + (short)D[(ext >> 12) & 15];
						}
						return adr + D[(ext >> 12) & 15];
					}
					else
					{
						if ((ext & 2048) == 0)
						{
							return adr + (short)A[((ext >> 12) & 15) - 8];
						}
						return adr + A[((ext >> 12) & 15) - 8];
					}
				}
				case 7:
				{
					switch (register)
					{
						case 0:
						{
							adr = (short)FetchOpWordFunc(PC);
							PC += 2;
							return adr;
						}
						case 1:
						{
							adr = FetchOpLongFunc(PC);
							PC += 4;
							return adr;
						}
						case 2:
						{
							adr = PC;
							adr += (short)FetchOpWordFunc(PC);
							PC += 2;
							return adr;
						}
						case 3:
						{
							adr = PC;
							ext = FetchOpWordFunc(PC);
							PC += 2;
							adr += (sbyte)ext;
							if ((ext & 32768) == 0)
							{
								if ((ext & 2048) == 0)
								{
									return adr + (short)D[(ext >> 12) & 15];
								}
								return adr + D[(ext >> 12) & 15];
							}
							else
							{
								if ((ext & 2048) == 0)
								{
									return adr + (short)A[((ext >> 12) & 15) - 8];
								}
								return adr + A[((ext >> 12) & 15) - 8];
							}
						}
						default:
						{
							// An illegal register in mode 7 logs here, then breaks out and logs
							// again below with the mode number before returning -1.
							logger.Log(LOG_LEVEL.EXCEPTION, "ILLEGAL EA MODE GET_EA");
							break;
						}
					}
					break;
				}
			}
			// Reached for modes 0, 1, 3 and 4, and anything out of range.
			logger.Log(LOG_LEVEL.EXCEPTION, ("get illegal ea mode: " + mode));
			return adr;
		}

		/// <summary>
		/// Reads a byte operand from OC's addressing fields without side effects. PC does not move
		/// past extension words, and A is not incremented or decremented. The same operand can then
		/// be looked at and later taken properly by readEA_8 or a write.
		/// </summary>
		protected int getEA_OP_8()
		{
			int ext;
			int mode = ((OC >> 3) & 7);
			int register = (OC & 7);
			int ep = 0;
			switch (mode)
			{
				case 0:
				{
					return D[register] & 255;
				}
				case 1:
				{
					// A byte read from an address register is logged as an exception, but the low
					// byte is still returned.
					logger.Log(LOG_LEVEL.EXCEPTION, "READ BYTE EA OPERAND FROM ADDRESS REGISTER!");
					return A[register] & 255;
				}
				case 2:
				{
					return ReadByteFunc((A[register]));
				}
				case 3:
				{
					// Post-increment mode reads at the current address and leaves the register as
					// it is.
					ep = A[register];
					return ReadByteFunc(ep);
				}
				case 4:
				{
					// The address a pre-decrement would use is computed without storing it. A7
					// still counts down by 2, so the result matches what readEA_8 would later
					// read.
					ep = A[register] - ((register == 7) ? 2 : 1);
					return ReadByteFunc(ep);
				}
				case 5:
				{
					ep = A[register];
					// The displacement word is read at PC, but PC is not advanced.
					ep += (short)FetchOpWordFunc(PC);
					return ReadByteFunc(ep);
				}
				case 6:
				{
					ep = A[register];
					ext = FetchOpWordFunc(PC);
					ep += (sbyte)ext;
					if ((ext & 32768) == 0)
					{
						if ((ext & 2048) == 0)
						{
							return ReadByteFunc((ep + (short)D[((ext >> 12) & 15)]));
						}
						return ReadByteFunc((ep + D[((ext >> 12) & 15)]));
					}
					else
					{
						if ((ext & 2048) == 0)
						{
							return ReadByteFunc((ep + (short)A[(((ext >> 12) & 15) - 8)]));
						}
						return ReadByteFunc((ep + A[(((ext >> 12) & 15) - 8)]));
					}
				}
				case 7:
				{
					switch (register)
					{
						case 0:
						{
							ep = (short)FetchOpWordFunc(PC);
							// Absolute short is sign-extended as in readEA_8, but read through
							// ReadByteFunc instead of the direct memory.rom path.
							return ReadByteFunc(ep);
						}
						case 1:
						{
							ep = FetchOpLongFunc(PC);
							return ReadByteFunc(ep);
						}
						case 2:
						{
							ep = PC;
							ep += (short)FetchOpWordFunc(PC);
							return ReadByteFunc(ep);
						}
						case 3:
						{
							ep = PC;
							ext = FetchOpWordFunc(PC);
							ep += (sbyte)ext;
							if ((ext & 32768) == 0)
							{
								if ((ext & 2048) == 0)
								{
									return ReadByteFunc((ep + (short)D[((ext >> 12) & 15)]));
								}
								return ReadByteFunc((ep + D[((ext >> 12) & 15)]));
							}
							else
							{
								if ((ext & 2048) == 0)
								{
									return ReadByteFunc((ep + (short)A[(((ext >> 12) & 15) - 8)]));
								}
								return ReadByteFunc((ep + A[(((ext >> 12) & 15) - 8)]));
							}
						}
						case 4:
						{
							// The immediate byte is the low byte of the extension word at PC+1,
							// and PC stays where it is.
							ep = FetchOpByteFunc(PC + 1);
							return ep;
						}
					}
					break;
				}
			}
			// Illegal mode 7 registers are logged and return 0, as in readEA_8.
			logger.Log(LOG_LEVEL.EXCEPTION, "ILLEGAL EA MODE !!!");
			return ep;
		}

		/// <summary>
		/// Word version of getEA_OP_8: it reads without advancing PC or changing A. The matching
		/// readEA_16 or writeEA_16 call later consumes the extension words.
		/// </summary>
		protected int getEA_OP_16()
		{
			int ext;
			int register = (OC & 7);
			int mode = ((OC >> 3) & 7);
			int ep = 0;
			switch (mode)
			{
				case 0:
				{
					return D[register] & 65535;
				}
				case 1:
				{
					return A[register] & 65535;
				}
				case 2:
				{
					return ReadWordFunc((A[register]));
				}
				case 3:
				{
					ep = A[register];
					return ReadWordFunc(ep);
				}
				case 4:
				{
					// The pre-decrement address is A minus 2, computed only. The register itself
					// keeps its value.
					ep = A[register] - 2;
					return ReadWordFunc(ep);
				}
				case 5:
				{
					ep = A[register];
					ep += (short)FetchOpWordFunc(PC);
					return ReadWordFunc(ep);
				}
				case 6:
				{
					ep = A[register];
					ext = FetchOpWordFunc(PC);
					ep += (sbyte)ext;
					if ((ext & 32768) == 0)
					{
						if ((ext & 2048) == 0)
						{
							return ReadWordFunc((ep + (short)D[((ext >> 12) & 15)]));
						}
						return ReadWordFunc((ep + D[((ext >> 12) & 15)]));
					}
					else
					{
						if ((ext & 2048) == 0)
						{
							return ReadWordFunc((ep + (short)A[(((ext >> 12) & 15) - 8)]));
						}
						return ReadWordFunc((ep + A[(((ext >> 12) & 15) - 8)]));
					}
				}
				case 7:
				{
					switch (register)
					{
						case 0:
						{
							ep = (short)FetchOpWordFunc(PC);
							return ReadWordFunc(ep);
						}
						case 1:
						{
							ep = FetchOpLongFunc(PC);
							return ReadWordFunc(ep);
						}
						case 2:
						{
							ep = PC;
							ep += (short)FetchOpWordFunc(PC);
							return ReadWordFunc(ep);
						}
						case 3:
						{
							ep = PC;
							ext = FetchOpWordFunc(PC);
							ep += (sbyte)ext;
							if ((ext & 32768) == 0)
							{
								if ((ext & 2048) == 0)
								{
									return ReadWordFunc((ep + (short)D[((ext >> 12) & 15)]));
								}
								return ReadWordFunc((ep + D[((ext >> 12) & 15)]));
							}
							else
							{
								if ((ext & 2048) == 0)
								{
									return ReadWordFunc((ep + (short)A[(((ext >> 12) & 15) - 8)]));
								}
								return ReadWordFunc((ep + A[(((ext >> 12) & 15) - 8)]));
							}
						}
						case 4:
						{
							// The immediate word is read at PC, with PC left unchanged for a later
							// consuming read.
							ep = FetchOpWordFunc(PC);
							return ep;
						}
					}
					break;
				}
			}
			// Modes that fall through are logged, and 0 is returned as the operand.
			logger.Log(LOG_LEVEL.EXCEPTION, "ILLEGAL EA MODE !!!");
			return ep;
		}
	}
}
