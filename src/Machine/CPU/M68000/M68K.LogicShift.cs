/*
 * Carries out the 68000 logic, test, set-on-condition, shift and rotate opcodes as static
 * handlers. Each handler takes the M68K instance, decodes bit fields of the current opcode cpu.OC,
 * and updates operands, flags and timing in place. Read-modify-write destinations are read with
 * getEA_OP_* and written back with writeEA_*, using the same mode and register fields. Plain
 * sources use readEA_*, and immediates that follow the opcode are fetched through the FetchOp*Func
 * delegates at PC. Every handler sets fN from the result, stores the result in fnZ and clears or
 * computes fV and fC. It then adds cycles either from OPCODE_CYCLES, indexed by the opcode, or
 * from a count-dependent formula for the register shifts.
 */
using System;

namespace Phoenix.Machine.CPU.M68000
{
    public sealed partial class M68K
    {
        #region opcodes

        /// <summary>
        /// EOR: exclusive-or of data register Dn, named by bits 9-11, into the effective-address
        /// destination; the result always goes to the EA, never back to Dn.
        /// </summary>
        private static void EOR(M68K cpu)
        {
            int dst;
            int d = 0;
            // r_dst (bits 0-2) and ea (bits 3-5) are passed unchanged to writeEA_*, so the result
            // lands where the operand was read from.
            int r_dst = cpu.OC & 7;
            // The size field is taken as three bits (6-8), so byte, word and long are cases 4, 5
            // and 6 rather than 0, 1 and 2; e.g. bits 8-6 = 101 select the word case.
            int size = cpu.OC >> 6 & 7;
            int ea = cpu.OC >> 3 & 7;
            int reg = cpu.OC >> 9 & 7;
            // The full 32-bit Dn is read once; the byte and word cases mask it down before
            // combining.
            int src = cpu.D[reg];

            switch (size)
            {
                case 4: // Byte
                    dst = cpu.getEA_OP_8();
                    // Masking keeps Dn's upper bits out of the result: Dn = 0x123456F0 with an
                    // operand of 0x0F gives d = 0xF0 ^ 0x0F = 0xFF and fN = 1.
                    src &= 0xff;
                    d = (src ^ dst) & 0xff;
                    cpu.fN = d >>> 7 & 1;
                    cpu.writeEA_8(ea, r_dst, d);
                    break;
                case 5: // Word
                    dst = cpu.getEA_OP_16();
                    src &= 0xffff;
                    d = (src ^ dst) & 0xffff;
                    // fN takes the bit at position 15 of the 16-bit result, masked to 0
                    // or 1.
                    cpu.fN = d >>> 15 & 1;
                    cpu.writeEA_16(ea, r_dst, d);
                    break;
                case 6: // Long
                    dst = cpu.getEA_OP_32();
                    // No mask is needed for long: all 32 bits take part, and fN is read with an
                    // unsigned shift.
                    d = dst ^ src;
                    cpu.fN = d >>> 31 & 1;
                    cpu.writeEA_32(ea, r_dst, d);
                    break;
            }

            // OPCODE_CYCLES is indexed by the whole opcode, so size and addressing-mode timing are
            // looked up per opcode value rather than computed here.
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
            // Logic results always clear V and C, while X keeps its previous value.
            cpu.fC = cpu.fV = 0;
            // fnZ receives the masked result, so a zero byte or word leaves fnZ at zero whatever
            // Dn's upper bits hold.
            cpu.fnZ = d;
        } // EOR

        /// <summary>
        /// EORI: exclusive-or of an immediate that follows the opcode into the EA destination; here
        /// the size field is two bits (6-7), so the cases are 0, 1 and 2.
        /// </summary>
        private static void EORI(M68K cpu)
        {
            int src;
            int d = 0;
            int size = cpu.OC >> 6 & 3;
            int ea = cpu.OC >> 3 & 7;
            int r_dst = cpu.OC & 7;

            switch (size)
            {
                case 0: // Byte
                    // A byte immediate sits in the low half of its extension word, so it is read
                    // at PC+1 while PC still steps by a whole word.
                    src = cpu.FetchOpByteFunc.Invoke(cpu.PC + 1);
                    // PC is moved past the immediate before the destination is resolved, because
                    // any extension words of the destination follow the immediate in the
                    // instruction stream.
                    cpu.PC += 2;
                    d = (cpu.getEA_OP_8() ^ src) & 0xff;
                    cpu.fN = d >>> 7 & 1;
                    cpu.writeEA_8(ea, r_dst, d);
                    break;
                case 1: // Word
                    src = cpu.FetchOpWordFunc.Invoke(cpu.PC);
                    cpu.PC += 2;
                    d = (cpu.getEA_OP_16() ^ src) & 0xffff;
                    cpu.fN = d >>> 15 & 1;
                    cpu.writeEA_16(ea, r_dst, d);
                    break;
                case 2: // Long
                    src = cpu.FetchOpLongFunc.Invoke(cpu.PC);
                    // A long immediate occupies two extension words, hence the step of 4.
                    cpu.PC += 4;
                    d = cpu.getEA_OP_32() ^ src;
                    cpu.fN = d >>> 31 & 1;
                    cpu.writeEA_32(ea, r_dst, d);
                    break;
            }

            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
            // As in EOR, V and C are cleared and X is left alone.
            cpu.fC = cpu.fV = 0;
            cpu.fnZ = d;
        } // EORI

        /// <summary>
        /// OR: bitwise or between Dn and an EA operand. Bits 6-8 pick both direction and size:
        /// values 0-2 read the EA and write Dn, while values 4-6 read Dn and write the EA.
        /// </summary>
        private static void OR(M68K cpu)
        {
            int d = 0;
            int r_dst = cpu.OC & 7;
            int reg = cpu.OC >> 9 & 7;
            int ea = cpu.OC >> 3 & 7;
            int dst = cpu.D[reg];

            // The field is compared without being shifted down, which is why the case labels are
            // written as n << 6; e.g. OC & 0x1C0 == 0x140 is the word-to-EA case.
            switch (cpu.OC & (7 << 6))
            {
                case 0: // Byte
                    // readEA_8 is used because the EA is only a source here; Dn is the
                    // destination.
                    int src = cpu.readEA_8();
                    dst &= 0xff;
                    d = (src | dst) & 0xff;
                    cpu.fN = d >>> 7 & 1;
                    // Only the low byte of Dn is replaced: Dn = 0x11223344 with src = 0x80 gives d
                    // = 0xC4, and Dn becomes 0x112233C4.
                    cpu.D[reg] = (int)(cpu.D[reg] & (~0xffU)) | d;
                    break;
                case (1 << 6): // Word
                    src = cpu.readEA_16();
                    dst &= 0xffff;
                    d = (src | dst) & 0xffff;
                    cpu.fN = d >>> 15 & 1;
                    // The upper word of Dn is kept and only the low 16 bits take the result.
                    cpu.D[reg] = (int)(cpu.D[reg] & (~0xffffU)) | d;
                    break;
                case (2 << 6): // Long
                    d = cpu.readEA_32() | dst;
                    cpu.fN = d >>> 31 & 1;
                    // The long form overwrites all 32 bits of Dn.
                    cpu.D[reg] = d;
                    break;
                case (4 << 6): // Byte
                    // In the to-EA direction the roles swap: Dn becomes the source, and dst is
                    // reused for the memory operand.
                    src = dst & 0xff;
                    dst = cpu.getEA_OP_8();
                    d = (src | dst) & 0xff;
                    cpu.fN = d >>> 7 & 1;
                    // The write-back uses the same ea and register fields that getEA_OP_8 decoded.
                    cpu.writeEA_8(ea, r_dst, d);
                    break;
                case (5 << 6): // Word
                    src = dst & 0xffff;
                    dst = cpu.getEA_OP_16();
                    d = (src | dst) & 0xffff;
                    cpu.fN = d >>> 15 & 1;
                    cpu.writeEA_16(ea, r_dst, d);
                    break;
                case (6 << 6): // Long
                    src = dst;
                    dst = cpu.getEA_OP_32();
                    d = src | dst;
                    cpu.fN = d >>> 31 & 1;
                    cpu.writeEA_32(ea, r_dst, d);
                    break;
            }

            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
            // Same flag rule as the other logic handlers: V and C are cleared and X is untouched.
            cpu.fC = cpu.fV = 0;
            cpu.fnZ = d;
        } // OR

        /// <summary>
        /// ORI follows the EORI flow, but combines the immediate with or.
        /// </summary>
        private static void ORI(M68K cpu)
        {
            int d = 0;
            int src;
            int size = cpu.OC >> 6 & 3;
            int ea = cpu.OC >> 3 & 7;
            int r_dst = cpu.OC & 7;

            switch (size)
            {
                case 0: // Byte
                    // As in EORI, a byte immediate is read from the low half of the extension word
                    // at PC+1.
                    src = cpu.FetchOpByteFunc.Invoke(cpu.PC + 1);
                    cpu.PC += 2;
                    d = (cpu.getEA_OP_8() | src) & 0xff;
                    cpu.fN = d >>> 7 & 1;
                    cpu.writeEA_8(ea, r_dst, d);
                    break;
                case 1: // Word
                    src = cpu.FetchOpWordFunc.Invoke(cpu.PC);
                    cpu.PC += 2;
                    d = (cpu.getEA_OP_16() | src) & 0xffff;
                    cpu.fN = d >>> 15 & 1;
                    cpu.writeEA_16(ea, r_dst, d);
                    break;
                case 2: // Long
                    // The delegate is called directly here rather than through Invoke, with the
                    // same effect.
                    src = cpu.FetchOpLongFunc(cpu.PC);
                    cpu.PC += 4;
                    d = cpu.getEA_OP_32() | src;
                    cpu.fN = d >>> 31 & 1;
                    cpu.writeEA_32(ea, r_dst, d);
                    break;
            }

            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
            cpu.fC = cpu.fV = 0;
            cpu.fnZ = d;
        } // ORI

        /// <summary>
        /// NOT complements the EA operand in place; only N and Z depend on the result.
        /// </summary>
        private static void NOT(M68K cpu)
        {
            int d = 0;
            int size = cpu.OC >> 6 & 3;
            int ea = cpu.OC >> 3 & 7;
            int r_dst = cpu.OC & 7;

            switch (size)
            {
                case 0: // Byte
                    // The complement sets every bit above the operand, so masking is needed: an
                    // operand of 0x0F gives ~0x0F = 0xFFFFFFF0, so d = 0xF0 and fN = 1.
                    d = ~cpu.getEA_OP_8() & 0xff;
                    cpu.fN = d >>> 7 & 1;
                    cpu.writeEA_8(ea, r_dst, d);
                    break;
                case 1: // Word
                    d = ~cpu.getEA_OP_16() & 0xffff;
                    cpu.fN = d >>> 15 & 1;
                    cpu.writeEA_16(ea, r_dst, d);
                    break;
                case 2: // Long
                    // Long needs no mask; an operand of 0 becomes -1, which gives a non-zero fnZ.
                    d = ~cpu.getEA_OP_32();
                    cpu.fN = d >>> 31 & 1;
                    cpu.writeEA_32(ea, r_dst, d);
                    break;
            }

            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
            // V and C are cleared and X keeps its value, as in the other logic handlers.
            cpu.fV = cpu.fC = 0;
            cpu.fnZ = d;
        } // NOT
        // Operations ------------------------------

        private static void TST_B(M68K cpu)
        {
            // TST.B reads the operand without writing anything back. fnZ is loaded first so fN can
            // be taken from it.
            cpu.fnZ = cpu.readEA_8();
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
            // fN is bit 7 of the byte just read.
            cpu.fN = cpu.fnZ >>> 7 & 1;
            // All three TST handlers clear V and C and leave X unchanged.
            cpu.fV = cpu.fC = 0;
        } // TST.B

        private static void TST_W(M68K cpu)
        {
            // The word operand goes straight into fnZ, and fN is then read from it at position
            // 15.
            cpu.fnZ = cpu.readEA_16();
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
            cpu.fN = cpu.fnZ >>> 15 & 1;
            cpu.fV = cpu.fC = 0;
        } // TST.W

        private static void TST_L(M68K cpu)
        {
            // The full 32-bit operand goes into fnZ, so any set bit makes it non-zero.
            cpu.fnZ = cpu.readEA_32();
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
            cpu.fN = cpu.fnZ >>> 31;
            cpu.fV = cpu.fC = 0;
        } // TST.L

        /// <summary>
        /// Scc stores a byte of all ones when the condition holds and zero otherwise; no flag is
        /// changed.
        /// </summary>
        private static void SCC(M68K cpu)
        {
            int ea = cpu.OC >> 3 & 7;
            int r_dst = cpu.OC & 7;
            // The condition field starts at bit 8, is masked with 15 and is passed to
            // check_condition, which returns whether it holds.
            bool cc = cpu.check_condition(cpu.OC >> 8 & 15);
            int d = cc ? 0xff : 0x00;

            // Mode 0 is the data-register form; it is handled inline so that its timing can depend
            // on the outcome.
            if (ea == 0)
            {
                // Only the low byte changes: D = 0x12345600 with a true condition becomes
                // 0x123456FF.
                cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffu)) | d;
                // The register form costs 6 cycles when the condition holds and 4 when it does
                // not, instead of the table value.
                cpu.clock_cycles += cc ? 6 : 4;
            }
            else
            {
                cpu.writeEA_8(ea, r_dst, d);
                // Memory forms take their timing from OPCODE_CYCLES whatever the outcome.
                cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
            }
        } // SCC

        // shifting/rotating -----------------------

        private static void ASL(M68K cpu)
        {
            // ASL shifts the data register in bits 0-2 left. The count comes from another data
            // register or from the opcode, and each size keeps the register's untouched upper
            // bits.
            int mask, count, d, r;
            int size = cpu.OC >> 6 & 3;
            int r_dst = cpu.OC & 7;

            // When bit 5 (32) is set in the opcode, the count comes from the
            // data register named in bits 9-11, masked with 63; otherwise bits 9-11
            // hold an immediate count.
            if ((cpu.OC & 32) == 32)
            {
                count = cpu.D[cpu.OC >> 9 & 7] & 63;
            }
            else
            {
                // The immediate form maps field 0 to 8 and 1-7 to themselves: field 0 gives
                // (0-1)&7 = 7, then 8 after the increment, and field 3 gives 2, then 3. An
                // immediate count is therefore never zero.
                count = (cpu.OC >>> 9 & 7) - 1 & 7;
                count++;
            }

            switch (size)
            {
                case 0: // Byte
                    // The byte operand is isolated here; the merge below preserves Dn's upper 24
                    // bits.
                    d = cpu.D[r_dst] & 0xff;
                    // A zero count, possible only from a register, leaves Dn unchanged and only
                    // refreshes N and Z.
                    if (count != 0)
                    {
                        // Each shift step costs 2 cycles on top of the base 6 (byte and word) or 8
                        // (long) that every branch adds.
                        cpu.clock_cycles += count << 1;
                        if (count < 8)
                        {
                            // Bit 8 of the widened value is the last bit shifted out, and it goes
                            // to both X and C: d = 0x81 with count 1 gives 0x102, so C = X = 1, r
                            // = 0x02 and fN = 0.
                            cpu.fX = cpu.fC = d << count >>> 8 & 1;
                            r = d << count & 0xff;
                            cpu.fN = r >>> 7 & 1;
                            cpu.fnZ = r;

                            // Only the low byte of Dn is replaced with the shifted value.
                            cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffU)) | r;

                            // set overflow flag if changes were made in msb
                            cpu.fV = 0;
                            mask = int.MinValue >> count + 24 & 0xff;
                            d &= mask;

                            // if "AND" result is non-zero and involves all the bits
                            // then overflow occured
                            if (d != 0 && d != mask) cpu.fV = 1;

                            cpu.clock_cycles += 6;
                        }
                        else
                        {
                            // if size is 8/16/32 everything will be shifted out
                            if (count == 8) cpu.fC = d & 1;
                            else cpu.fC = 0;

                            cpu.fX = cpu.fC;

                            // set overflow if msb has changed
                            cpu.fV = d == 0 ? 0 : 1;

                            // The result is zero here, so N is cleared and fnZ is set to 0 below.
                            r = 0;

                            cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffU)) | r;

                            cpu.fN = 0;
                            cpu.fnZ = 0;
                            cpu.clock_cycles += 6;
                        }
                    }
                    else
                    {
                        // With a zero count V and C are cleared, but X keeps its previous value
                        // because this branch never writes it.
                        cpu.fV = 0;
                        cpu.fC = 0;
                        cpu.fN = d >>> 7 & 1;
                        cpu.fnZ = d;
                        cpu.clock_cycles += 6;
                    }
                    break;
                case 1: // Word
                    // The word operand is isolated; the merge below keeps Dn's upper 16 bits.
                    d = cpu.D[r_dst] & 0xffff;
                    if (count != 0)
                    {
                        cpu.clock_cycles += count << 1;
                        if (count < 8 + 8)
                        {
                            // Bit 16 is the last bit out: d = 0x8001 with count 1 gives 0x10002,
                            // so C = X = 1 and r = 0x0002.
                            cpu.fX = cpu.fC = d << count >>> (8 + 8) & 1;
                            r = d << count & 0xffff;
                            cpu.fN = r >>> 15 & 1;
                            cpu.fnZ = r;

                            // Only the low word of Dn is replaced.
                            cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffffU)) | r;

                            // set overflow flag if changes were made in msb
                            cpu.fV = 0;
                            mask = int.MinValue >> count + 16 & 0xffff;
                            d &= mask;

                            // if "AND" result is non-zero and involves all the bits
                            // then overflow occured
                            if (d != 0 && d != mask) cpu.fV = 1;

                            cpu.clock_cycles += 6;
                        }
                        else
                        {
                            // if size is 8/16/32 everything will be shifted out
                            if (count == 16) cpu.fC = d & 1;
                            else cpu.fC = 0;

                            cpu.fX = cpu.fC;

                            // set overflow if msb has changed
                            cpu.fV = d == 0 ? 0 : 1;

                            r = 0;

                            cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffffU)) | r;

                            cpu.fN = 0;
                            cpu.fnZ = 0;
                            cpu.clock_cycles += 6;
                        }
                    }
                    else
                    {
                        cpu.fV = 0;
                        cpu.fC = 0;
                        cpu.fN = d >>> 15 & 1;
                        cpu.fnZ = d;
                        cpu.clock_cycles += 6;
                    }
                    break;
                case 2: // Long
                    // For long the whole register is the operand, so no merge is needed.
                    d = cpu.D[r_dst];
                    if (count != 0)
                    {
                        cpu.clock_cycles += count << 1;
                        if (count < 32)
                        {
                            // For long the carry is read directly from the bit at position
                            // 32-count: d = 0x80000001 with count 1 gives C = (d>>>31)&1 = 1 and r
                            // = 0x00000002.
                            cpu.fX = cpu.fC = d >>> 32 - count & 1;
                            // C# masks a 32-bit shift count to five bits, which is why counts of
                            // 32 or more take the separate branch below.
                            r = d << count;
                            cpu.fN = r >>> 31 & 1;
                            cpu.fnZ = r;
                            cpu.D[r_dst] = r;
                            cpu.fV = 0;

                            // set overflow flag if changes were made in msb
                            mask = int.MinValue >> count;
                            d &= mask;

                            // if "AND" result is non-zero and involves all the bits
                            // then overflow occured
                            if (d != 0 && d != mask) cpu.fV = 1;

                            cpu.clock_cycles += 8;
                        }
                        else
                        {
                            // if size is 8/16/32 everything will be shifted out
                            if (count == 32) cpu.fC = d & 1;
                            else cpu.fC = 0;

                            cpu.fX = cpu.fC;

                            // set overflow if msb has changed
                            if (d != 0) cpu.fV = 1;
                            else cpu.fV = 0;

                            // Every bit has left the register, so Dn becomes zero and N and fnZ
                            // are cleared.
                            r = 0;
                            cpu.D[r_dst] = r;
                            cpu.fN = 0;
                            cpu.fnZ = 0;
                            cpu.clock_cycles += 8;
                        }
                    }
                    else
                    {
                        cpu.fV = 0;
                        cpu.fC = 0;
                        cpu.fN = d >>> 31 & 1;
                        cpu.fnZ = d;
                        cpu.clock_cycles += 8;
                    }
                    break;
            }
        } // ASL

        private static void ASR(M68K cpu)
        {
            // ASR shifts the data register right while copying the sign bit into the vacated
            // positions; the count is decoded exactly as in ASL.
            int count, data, r;
            int size = cpu.OC >> 6 & 3;
            int r_dst = cpu.OC & 7;

            if ((cpu.OC & 32) == 32)
            {
                count = cpu.D[cpu.OC >> 9 & 7] & 63;
            }
            else
            {
                count = (cpu.OC >>> 9 & 7) - 1 & 7;
                count++;
            }

            switch (size)
            {
                case 0:
                    // The sbyte cast sign-extends the low byte, so >> brings in copies of bit 7;
                    // for example, 0x81 becomes -127.
                    data = (sbyte)cpu.D[r_dst];
                    if (count != 0)
                    {
                        cpu.clock_cycles += count << 1;
                        if (count < 8)
                        {
                            // ASR keeps the sign bit, so V is always cleared.
                            cpu.fV = 0;
                            // The last bit shifted out is bit count-1 of the original: data = 0x81
                            // with count 1 gives C = X = 1, r = -64 (0xFFFFFFC0), a stored byte of
                            // 0xC0 and fN = 1.
                            cpu.fX = cpu.fC = data >> count - 1 & 1;
                            r = data >> count;
                            cpu.fN = r >>> 7 & 1;
                            // fnZ gets the same byte that is merged into Dn, not the sign-extended
                            // value.
                            cpu.fnZ = r & 0xff;

                            cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffU)) | r & 0xff;

                            cpu.clock_cycles += 6;
                        }
                        else
                        {
                            // At counts of 8 or more the byte fills with its sign: a negative byte
                            // becomes 0xFF with C = X = 1, and a positive one becomes 0 with C = X
                            // = 0.
                            if ((data & 0x80) != 0)
                            {
                                cpu.fN = 1;
                                // fnZ is set to a non-zero value to match the non-zero result
                                // 0xFF.
                                cpu.fnZ = 1;
                                cpu.fV = 0;
                                cpu.fC = cpu.fX = 1;
                                r = 0xff;
                                cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffU)) | r & 0xff;
                                cpu.clock_cycles += 6;
                            }
                            else
                            {
                                cpu.fN = 0;
                                cpu.fnZ = 0;
                                cpu.fV = 0;
                                cpu.fC = cpu.fX = 0;
                                r = 0;
                                cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffU)) | r & 0xff;
                                cpu.clock_cycles += 6;
                            }
                        }
                    }
                    else
                    {
                        cpu.fV = 0;
                        cpu.fC = 0;
                        cpu.fN = data >>> 7 & 1;
                        cpu.fnZ = data;
                        cpu.clock_cycles += 6;
                    }
                    break;
                case 1:
                    // The short cast sign-extends bit 15, so the word case works like the byte
                    // case with a threshold of 16.
                    data = (short)cpu.D[r_dst];
                    if (count != 0)
                    {
                        cpu.clock_cycles += count << 1;
                        if (count < 16)
                        {
                            cpu.fV = 0;
                            // Example: data = 0x8004 (-32764) with count 3 gives C = bit 2 = 1, r
                            // = -4096 and a stored word of 0xF000.
                            cpu.fX = cpu.fC = data >> count - 1 & 1;
                            r = data >> count;
                            cpu.fN = r >>> 15 & 1;
                            cpu.fnZ = r & 0xffff;

                            cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffffU)) | r & 0xffff;

                            cpu.clock_cycles += 6;
                        }
                        else
                        {
                            if ((data & 0x8000) != 0)
                            {
                                cpu.fN = 1;
                                cpu.fnZ = 1;
                                cpu.fV = 0;
                                cpu.fC = cpu.fX = 1;
                                r = 0xffff;
                                cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffffU)) | r & 0xffff;
                                cpu.clock_cycles += 6;
                            }
                            else
                            {
                                cpu.fN = 0;
                                cpu.fnZ = 0;
                                cpu.fV = 0;
                                cpu.fC = cpu.fX = 0;
                                r = 0;
                                cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffffU)) | r & 0xffff;
                                cpu.clock_cycles += 6;
                            }
                        }
                    }
                    else
                    {
                        cpu.fV = 0;
                        cpu.fC = 0;
                        cpu.fN = data >>> 15 & 1;
                        cpu.fnZ = data;
                        cpu.clock_cycles += 6;
                    }
                    break;
                case 2:
                    // data is already a signed int, so >> is arithmetic without a cast.
                    data = cpu.D[r_dst];
                    if (count != 0)
                    {
                        cpu.clock_cycles += count << 1;
                        if (count < 32)
                        {
                            cpu.fV = 0;
                            cpu.fX = cpu.fC = data >> count - 1 & 1;
                            r = data >> count;
                            // With an unsigned shift by 31, r>>>31 is already 0 or 1, so no mask
                            // is needed.
                            cpu.fN = r >>> 31;
                            cpu.fnZ = r;
                            cpu.D[r_dst] = r;
                            cpu.clock_cycles += 8;
                        }
                        else
                        {
                            // int & uint is evaluated in 64 bits; the sign-extended data still has
                            // bit 31 set exactly when it is negative.
                            if ((data & 0x80000000) != 0)
                            {
                                // -1 fills all 32 bits with the sign, the result of shifting a
                                // negative value out completely.
                                r = -1;
                                cpu.fN = 1;
                                cpu.fnZ = 1;
                                cpu.fV = 0;
                                cpu.fC = cpu.fX = 1;
                                cpu.D[r_dst] = r;
                                cpu.clock_cycles += 8;
                            }
                            else
                            {
                                cpu.fN = 0;
                                cpu.fnZ = 0;
                                cpu.fV = 0;
                                cpu.fC = cpu.fX = 0;
                                r = 0;
                                cpu.D[r_dst] = r;
                                cpu.clock_cycles += 8;
                            }
                        }
                    }
                    else
                    {
                        cpu.fV = 0;
                        cpu.fC = 0;
                        cpu.fN = data >>> 31 & 1;
                        cpu.fnZ = data;
                        cpu.clock_cycles += 8;
                    }
                    break;
            }
        } // ASR

        private static void LSL(M68K cpu)
        {
            // LSL shifts the data register left, filling with zeros. Unlike ASL it always clears
            // V, and its count decoding matches ASL.
            int count, data, r;
            int size = cpu.OC >> 6 & 3;
            int r_dst = cpu.OC & 7;

            if ((cpu.OC & 32) == 32)
            {
                count = cpu.D[cpu.OC >> 9 & 7] & 63;
            }
            else
            {
                count = (cpu.OC >>> 9 & 7) - 1 & 7;
                count++;
            }

            switch (size)
            {
                case 0: // Byte
                    data = cpu.D[r_dst] & 0xff;
                    if (count != 0)
                    {
                        cpu.clock_cycles += count << 1;
                        // Counts up to 8 use the normal path: d = 0x01 with count 8 gives 0x100,
                        // so C = X = 1 and r = 0.
                        if (count <= 8)
                        {
                            cpu.fX = cpu.fC = data << count >>> 8 & 1;
                            r = data << count & 0xff;
                            cpu.fV = 0;
                            cpu.fN = r >>> 7 & 1;
                            cpu.fnZ = r;

                            cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffU)) | r;

                            cpu.clock_cycles += 6;
                        }
                        else
                        {
                            // Above 8 even bit 0 has passed beyond the carry, so C and X are
                            // cleared and the byte becomes 0.
                            cpu.fX = cpu.fC = 0;
                            cpu.fN = 0;
                            cpu.fnZ = 0;
                            cpu.fV = 0;
                            r = 0;
                            cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffU)) | r;
                            cpu.clock_cycles += 6;
                        }
                    }
                    else
                    {
                        cpu.fV = 0;
                        cpu.fC = 0;
                        cpu.fN = data >>> 7 & 1;
                        cpu.fnZ = data;
                        cpu.clock_cycles += 6;
                    }
                    break;
                case 1: // Word
                    data = cpu.D[r_dst] & 0xffff;
                    if (count != 0)
                    {
                        cpu.clock_cycles += count << 1;
                        // Same pattern for words: counts up to 16 produce the carry from bit 16 of
                        // the widened value.
                        if (count <= 8 + 8)
                        {
                            cpu.fX = cpu.fC = data << count >>> (8 + 8) & 1;
                            r = data << count & 0xffff;
                            cpu.fV = 0;
                            cpu.fN = r >>> 15 & 1;
                            cpu.fnZ = r;

                            cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffffU)) | r;

                            cpu.clock_cycles += 6;
                        }
                        else
                        {
                            cpu.fX = cpu.fC = 0;
                            cpu.fN = 0;
                            cpu.fnZ = 0;
                            cpu.fV = 0;
                            r = 0;
                            cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffffU)) | r;
                            cpu.clock_cycles += 6;
                        }
                    }
                    else
                    {
                        cpu.fV = 0;
                        cpu.fC = 0;
                        cpu.fN = data >>> 15 & 1;
                        cpu.fnZ = data;
                        cpu.clock_cycles += 6;
                    }
                    break;
                case 2: // Long
                    data = cpu.D[r_dst];
                    if (count != 0)
                    {
                        cpu.clock_cycles += count << 1;
                        // Long shifts of 32 or more need their own branches because C# would
                        // otherwise mask the count to five bits.
                        if (count < 32)
                        {
                            cpu.fX = cpu.fC = data >>> 32 - count & 1;
                            r = data << count;
                            cpu.fV = 0;
                            cpu.fN = r >>> 31 & 1;
                            cpu.fnZ = r;
                            cpu.D[r_dst] = r;
                            cpu.clock_cycles += 8;
                        }
                        else if (count == 32)
                        {
                            // With a count of exactly 32, bit 0 is the last bit shifted out and
                            // becomes C and X.
                            cpu.fC = data & 1;
                            cpu.fX = cpu.fC;
                            cpu.fN = 0;
                            cpu.fnZ = 0;
                            cpu.fV = 0;
                            r = 0;
                            cpu.D[r_dst] = r;
                            cpu.clock_cycles += 8;
                        }
                        else
                        {
                            // Above 32 no original bit survives to become the carry.
                            cpu.fC = 0;
                            cpu.fX = cpu.fC;
                            cpu.fN = 0;
                            cpu.fnZ = 0;
                            cpu.fV = 0;
                            r = 0;
                            cpu.D[r_dst] = r;
                            cpu.clock_cycles += 8;
                        }
                    }
                    else
                    {
                        cpu.fV = 0;
                        cpu.fC = 0;
                        cpu.fN = data >>> 31 & 1;
                        cpu.fnZ = data;
                        cpu.clock_cycles += 8;
                    }
                    break;
            }
        } // LSL

        private static void LSR(M68K cpu)
        {
            // LSR shifts the data register right, filling with zeros, so N and V are always 0
            // after a non-zero count.
            int count, data, r;
            int size = cpu.OC >> 6 & 3;
            int r_dst = cpu.OC & 7;

            if ((cpu.OC & 32) == 32)
            {
                count = cpu.D[cpu.OC >> 9 & 7] & 63;
            }
            else
            {
                count = (cpu.OC >>> 9 & 7) - 1 & 7;
                count++;
            }

            switch (size)
            {
                case 0: // Byte
                    data = cpu.D[r_dst] & 0xff;
                    if (count != 0)
                    {
                        cpu.clock_cycles += count << 1;
                        if (count <= 8)
                        {
                            cpu.fN = cpu.fV = 0;
                            // C and X take bit count-1 of the original: data = 0x03 with count 1
                            // gives C = 1 and r = 0x01, and a count of 8 takes bit 7 and leaves r
                            // = 0.
                            cpu.fX = cpu.fC = data >>> count - 1 & 1;
                            // data was already masked to the operand size, so the unsigned shift
                            // only brings zeros into the byte.
                            r = data >>> count;
                            cpu.fnZ = r & 0xff;

                            cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffU)) | r & 0xff;

                            cpu.clock_cycles += 6;
                        }
                        else
                        {
                            cpu.fX = cpu.fC = 0;
                            cpu.fN = 0;
                            cpu.fnZ = 0;
                            cpu.fV = 0;
                            r = 0;
                            cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffU)) | r & 0xff;
                            cpu.clock_cycles += 6;
                        }
                    }
                    else
                    {
                        cpu.fV = 0;
                        cpu.fC = 0;
                        cpu.fN = data >>> 7 & 1;
                        cpu.fnZ = data;
                        cpu.clock_cycles += 6;
                    }
                    break;
                case 1: // Word
                    data = cpu.D[r_dst] & 0xffff;
                    if (count != 0)
                    {
                        cpu.clock_cycles += count << 1;
                        if (count <= 8 + 8)
                        {
                            cpu.fN = cpu.fV = 0;
                            cpu.fX = cpu.fC = data >>> count - 1 & 1;
                            r = data >>> count;
                            cpu.fnZ = r & 0xffff;

                            cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffffU)) | r & 0xffff;

                            cpu.clock_cycles += 6;
                        }
                        else
                        {
                            cpu.fX = cpu.fC = 0;
                            cpu.fN = 0;
                            cpu.fnZ = 0;
                            cpu.fV = 0;
                            r = 0;
                            cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffffU)) | r & 0xffff;
                            cpu.clock_cycles += 6;
                        }
                    }
                    else
                    {
                        cpu.fV = 0;
                        cpu.fC = 0;
                        cpu.fN = data >>> 15 & 1;
                        cpu.fnZ = data;
                        cpu.clock_cycles += 6;
                    }
                    break;
                case 2: // Long
                    data = cpu.D[r_dst];
                    if (count != 0)
                    {
                        cpu.clock_cycles += count << 1;
                        // Below 32 the C# shift is exact; larger counts are split off as in LSL.
                        if (count < 32)
                        {
                            cpu.fN = cpu.fV = 0;
                            cpu.fX = cpu.fC = data >>> count - 1 & 1;
                            r = data >>> count;
                            cpu.fnZ = r;
                            cpu.D[r_dst] = r;
                            cpu.clock_cycles += 8;
                        }
                        else if (count == 32)
                        {
                            // At a count of exactly 32 the carry comes from the original value
                            // shifted by 31, and the register becomes zero.
                            cpu.fC = data >>> 31 & 1;
                            cpu.fX = cpu.fC;
                            cpu.fN = 0;
                            cpu.fnZ = 0;
                            cpu.fV = 0;
                            r = 0;
                            cpu.D[r_dst] = r;
                            cpu.clock_cycles += 8;
                        }
                        else
                        {
                            cpu.fC = 0;
                            cpu.fX = cpu.fC;
                            cpu.fN = 0;
                            cpu.fnZ = 0;
                            cpu.fV = 0;
                            r = 0;
                            cpu.D[r_dst] = r;
                            cpu.clock_cycles += 8;
                        }
                    }
                    else
                    {
                        cpu.fV = 0;
                        cpu.fC = 0;
                        cpu.fN = data >>> 31 & 1;
                        cpu.fnZ = data;
                        cpu.clock_cycles += 8;
                    }
                    break;
            }
        } // LSR

        private static void ROL(M68K cpu)
        {
            // ROL rotates the data register left, so bits leaving the top re-enter at the bottom.
            // V is always cleared and X is never written.
            int count, data, r;
            int size = cpu.OC >> 6 & 3;
            int r_dst = cpu.OC & 7;

            if ((cpu.OC & 32) == 32)
            {
                count = cpu.D[cpu.OC >> 9 & 7] & 63;
            }
            else
            {
                count = (cpu.OC >>> 9 & 7) - 1 & 7;
                count++;
            }

            switch (size)
            {
                case 0: // Byte
                    data = cpu.D[r_dst] & 0xff;
                    if (count != 0)
                    {
                        // The cycles are charged from the full count before it is reduced modulo
                        // the width, so a register count of 9 costs more than a count of 1 even
                        // though both rotate the byte the same way.
                        cpu.clock_cycles += (count << 1) + 6;
                        // The count is reduced to 0-7. A multiple of 8 leaves the value unchanged,
                        // but C is set to bit 0, the last bit carried round.
                        if ((count &= 7) != 0)
                        {
                            // Example: data = 0x81 with count 1 gives C = (0x102>>>8)&1 = 1 and r
                            // = (0x102 | 0x81>>>7) & 0xff = 0x03.
                            cpu.fC = data << count >>> 8 & 1;
                            r = (data << count | data >>> 8 - count) & 0xff;
                            cpu.fV = 0;
                            cpu.fN = r >>> 7 & 1;
                            cpu.fnZ = r;

                            cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffU)) | r;
                        }
                        else
                        {
                            cpu.fV = 0;
                            cpu.fC = data & 1;
                            cpu.fN = data >>> 7 & 1;
                            cpu.fnZ = data;
                        }
                    }
                    else
                    {
                        cpu.fV = 0;
                        cpu.fC = 0;
                        cpu.fN = data >>> 7 & 1;
                        cpu.fnZ = data;
                        cpu.clock_cycles += 6;
                    }
                    break;
                case 1: // Word
                    data = cpu.D[r_dst] & 0xffff;
                    if (count != 0)
                    {
                        cpu.clock_cycles += (count << 1) + 6;
                        // The word count is reduced modulo 16, with the same unchanged-value rule
                        // for multiples of 16.
                        if ((count &= 15) != 0)
                        {
                            // Example: data = 0x8000 with count 4 gives C = (0x80000>>>16)&1 = 0
                            // and r = (0x80000 | 0x8000>>>12) & 0xffff = 0x0008.
                            cpu.fC = data << count >>> 16 & 1;
                            r = (data << count | data >>> 16 - count) & 0xffff;
                            cpu.fV = 0;
                            cpu.fN = r >>> 15 & 1;
                            cpu.fnZ = r;

                            cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffffU)) | r & 0xffff;
                        }
                        else
                        {
                            cpu.fV = 0;
                            cpu.fC = data & 1;
                            cpu.fN = data >>> 15 & 1;
                            cpu.fnZ = data;
                        }
                    }
                    else
                    {
                        cpu.fV = 0;
                        cpu.fC = 0;
                        cpu.fN = data >>> 15 & 1;
                        cpu.fnZ = data;
                        cpu.clock_cycles += 6;
                    }
                    break;
                case 2: // Long
                    data = cpu.D[r_dst];
                    if (count != 0)
                    {
                        cpu.clock_cycles += (count << 1) + 8;
                        // For long the count is reduced by masking with 31, and
                        // a reduced count of zero keeps the register and sets C from bit 0.
                        if ((count &= 31) != 0)
                        {
                            cpu.fC = data >>> 32 - count & 1;
                            // The rotate is built from a left shift and a right shift by the
                            // complementary amount, which together cover every bit.
                            r = data << count | data >>> 32 - count;
                            cpu.fV = 0;
                            cpu.fN = r >>> 31;
                            cpu.fnZ = r;
                            cpu.D[r_dst] = r;
                        }
                        else
                        {
                            cpu.fV = 0;
                            cpu.fC = data & 1;
                            cpu.fN = data >>> 31;
                            cpu.fnZ = data;
                        }
                    }
                    else
                    {
                        cpu.fV = 0;
                        cpu.fC = 0;
                        cpu.fN = data >>> 31;
                        cpu.fnZ = data;
                        cpu.clock_cycles += 8;
                    }
                    break;
            }
        }

        private static void ROR(M68K cpu)
        {
            // ROR rotates the data register right. Like ROL it clears V and never writes X, and
            // its count decoding matches the other shifts.
            int count, data, r;
            int size = cpu.OC >> 6 & 3;
            int r_dst = cpu.OC & 7;

            if ((cpu.OC & 32) == 32)
            {
                count = cpu.D[(cpu.OC >>> 9) & 7] & 63;
            }
            else
            {
                count = (cpu.OC >>> 9 & 7) - 1 & 7;
                count++;
            }

            switch (size)
            {
                case 0: // Byte
                    data = cpu.D[r_dst] & 0xff;
                    // The base cycles are added before the count check, so the zero-count path is
                    // charged them too.
                    cpu.clock_cycles += 6;
                    if (count != 0)
                    {
                        cpu.clock_cycles += count << 1;
                        count &= 7;
                        // C is bit count-1 of the original (bit 7 for a multiple of 8), the last
                        // bit to rotate round: data = 0x01 with count 1 gives C = 1, r = 0x01 |
                        // 0x01<<7 = 0x81 before masking, then 0x80 after the merge...
                        cpu.fC = data >>> (count - 1 & 7) & 1;
                        // Bits pushed above bit 7 by the left shift are cut off by the masks on
                        // fnZ and on the Dn merge.
                        r = data >>> count | data << 8 - count;
                        cpu.fV = 0;
                        cpu.fN = r >>> 7 & 1;
                        cpu.fnZ = r & 0xff;

                        cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffU)) | r & 0xff;
                    }
                    else
                    {
                        cpu.fV = 0;
                        cpu.fC = 0;
                        cpu.fN = data >>> 7 & 1;
                        cpu.fnZ = data;
                    }
                    break;
                case 1: // word
                    data = cpu.D[r_dst] & 0xffff;
                    cpu.clock_cycles += 6;
                    if (count != 0)
                    {
                        cpu.clock_cycles += count << 1;
                        count &= 15;
                        cpu.fC = data >>> (count - 1 & 15) & 1;
                        // Example: data = 0x0001 with count 4 gives C = bit 3 = 0 and r = 0x0000 |
                        // 0x0001<<12 = 0x1000.
                        r = data >>> count | data << 16 - count;
                        cpu.fV = 0;
                        cpu.fN = r >>> 15 & 1;
                        cpu.fnZ = r & 0xffff;

                        // Only the low word of Dn is replaced; the upper word is kept.
                        cpu.D[r_dst] = (int)(cpu.D[r_dst] & (~0xffffU)) | r & 0xffff;
                    }
                    else
                    {
                        cpu.fV = 0;
                        cpu.fC = 0;
                        cpu.fN = data >>> 15 & 1;
                        cpu.fnZ = data;
                    }
                    break;
                case 2:
                    data = cpu.D[r_dst];
                    cpu.clock_cycles += 8;
                    if (count != 0)
                    {
                        cpu.clock_cycles += count << 1;
                        // The long count is reduced to 0-31 before the pair of shifts is formed.
                        count &= 31;
                        cpu.fC = data >>> count - 1 & 1;
                        r = data >>> count | data << 32 - count;
                        cpu.fV = 0;
                        // An unsigned shift by 31 leaves just the top bit, so fN is 0 or 1 without
                        // a mask.
                        cpu.fN = r >>> 31;
                        cpu.fnZ = r;
                        cpu.D[r_dst] = r;
                    }
                    else
                    {
                        cpu.fV = 0;
                        cpu.fC = 0;
                        cpu.fN = data >>> 31;
                        cpu.fnZ = data;
                    }
                    break;
            }
        } // ROR

        #endregion
    }
}
