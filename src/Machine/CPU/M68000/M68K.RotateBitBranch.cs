/*
 * Implements a group of M68K opcode handlers: rotates and shifts on registers and memory, half
 * swaps, single-bit operations, packed-decimal arithmetic, branches, calls and jumps. Each one is
 * a static method that takes the CPU object and decodes the fields it needs from the current
 * opcode in OC. Handlers work on the registers D and A, PC and memory through the FetchOp,
 * Read/Write and effective-address helpers. They then set fX, fC, fV, fN and fnZ and add to
 * clock_cycles. Z is stored inversely: fnZ is zero exactly when Z is set, as the BEQ and BNE tests
 * show. When a handler runs, PC already points to the word after the opcode, so forms with an
 * extension word read it at PC and step past it.
 */
namespace Phoenix.Machine.CPU.M68000 {
    public sealed partial class M68K : IGenesisSaveStateRetriever, ITickTimeProvider
    {
        /// <summary>
        /// Rotates the low byte, the low word or the whole register D[bits 0-2] left through X, so
        /// operand and X form a 9-, 17- or 33-bit ring; opcode bits 6-7 give the size.
        /// </summary>
        private static void ROXL(M68K cpu) {
            int count, data, result;
            int mode = (cpu.OC >> 6) & 3;
            int dx_reg = cpu.OC & 7;
            // Bit 5 selects the count source: when set, the count is D[bits 9-11] modulo 64; when
            // clear, it is the 3-bit field with 0 meaning 8, e.g. field 0 gives ((0-1)&7)+1 = 8
            // and field 3 gives 3.
            if ((cpu.OC & 32) == 32)
                count = cpu.D[(cpu.OC >>> 9) & 7] & 63;
            else
                count = (((((cpu.OC >>> 9) & 7) - 1) & 7) + 1);
            // A size field of 3 matches no case, so nothing changes and no cycles are charged.
            switch (mode) {
                case 0: // 8bits
                    data = cpu.D[dx_reg] & 0xff;
                    cpu.clock_cycles += 6;
                    if (count != 0) {
                        // Cycles are charged for the full count before it is reduced, e.g. a byte
                        // rotate by 3 costs 6 + 6 = 12.
                        cpu.clock_cycles += (count << 1);
                        // Rotating a 9-bit ring by 9 changes nothing, so the count is reduced
                        // modulo 9; a remainder of 0 makes the formula below return data
                        // unchanged, with X and C equal to the old X.
                        count = count % 9;
                        // X becomes bit 8 so it takes part in the rotation as the ninth bit.
                        if (cpu.fX != 0)
                            data |= 0x100;
                        // Bits above 8 left by the left shift are ignored, and bit 8 of result is
                        // the new X. E.g. byte 0x80, X=0, count 1: result is 0x100, so X=C=1 and
                        // the byte becomes 0 with Z set.
                        result = (data << count) | (data >>> (9 - count));
                        cpu.fX = cpu.fC = (result >>> 8) & 1;
                        cpu.fV = 0;
                        cpu.fN = (result >>> 7) & 1;
                        cpu.fnZ = result & 0xff;
                        // Only the low byte of the register is replaced; the upper 24 bits are
                        // kept.
                        cpu.D[dx_reg] = (int)(cpu.D[dx_reg] & 0xFFFFFF00) | (result & 0xff);
                    } else {
                        // A zero register count leaves the register and X alone; C copies X, and N
                        // and Z come from the current byte.
                        cpu.fV = 0;
                        cpu.fC = cpu.fX;
                        cpu.fN = (data >>> 7) & 1;
                        cpu.fnZ = data;
                    }
                    break;
                case 1: // 16bits
                    data = cpu.D[dx_reg] & 0xffff;
                    cpu.clock_cycles += 6;
                    if (count != 0) {
                        cpu.clock_cycles += (count << 1);
                        // Same reduction for the 17-bit ring of word plus X.
                        count = count % 17;
                        if (cpu.fX != 0)
                            data |= 0x10000;
                        result = (data << count) | (data >>> (17 - count));
                        cpu.fX = cpu.fC = (result >>> 16) & 1;
                        cpu.fV = 0;
                        cpu.fN = (result >>> 15) & 1;
                        cpu.fnZ = result & 0xffff;
                        // Only the low word is replaced; the high word is kept.
                        cpu.D[dx_reg] = (int)(cpu.D[dx_reg] & 0xFFFF0000) | (result & 0xffff);
                    } else {
                        cpu.fV = 0;
                        cpu.fC = cpu.fX;
                        cpu.fN = (data >>> 15) & 1;
                        cpu.fnZ = data;
                    }
                    break;
                case 2: // 32bits
                    // The long form charges 8 base cycles instead of 6.
                    data = cpu.D[dx_reg];
                    cpu.clock_cycles += 8;
                    if (count != 0) {
                        cpu.clock_cycles += (count << 1);
                        // Reduce modulo 33; a remainder of 0 leaves both the value and X
                        // unchanged.
                        count = count % 33;
                        if (count != 0) {
                            // C# masks int shift counts to 5 bits, so with count 1 the general
                            // form would shift right by 32 (with count 32, left by 32), act as a
                            // shift by 0 and OR in the whole value; the separate forms avoid that.
                            if (count == 1)
                                result = (data << 1) | (cpu.fX & 1);
                            else if (count == 32)
                                result = (data >>> 1) | ((cpu.fX & 1) << 31);
                            else
                                result = (data << count)
                                        | (data >>> (33 - count))
                                        | ((cpu.fX & 1) << (count - 1));
                            // The new X is the last bit rotated out, bit 32-count of the original,
                            // e.g. count 4 takes bit 28.
                            cpu.fX = (data >>> (32 - count)) & 1;
                        } else {
                            result = data;
                        }
                        cpu.fC = cpu.fX;
                        cpu.fV = 0;
                        cpu.fN = (result >>> 31);
                        cpu.fnZ = result;
                        cpu.D[dx_reg] = result;
                    } else {
                        cpu.fV = 0;
                        cpu.fC = cpu.fX;
                        cpu.fN = (data >>> 31);
                        cpu.fnZ = data;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Mirror of ROXL that rotates right through X; count decoding, cycle costs, the modulo
        /// reduction and the zero-count path are the same.
        /// </summary>
        private static void ROXR(M68K cpu) {
            int count, data, result;
            int mode = (cpu.OC >> 6) & 3;
            int dx_reg = cpu.OC & 7;
            if ((cpu.OC & 32) == 32)
                count = cpu.D[(cpu.OC >>> 9) & 7] & 63;
            else
                count = (((((cpu.OC >>> 9) & 7) - 1) & 7) + 1);
            switch (mode) {
                case 0: // 8bits
                    data = cpu.D[dx_reg] & 0xff;
                    cpu.clock_cycles += 6;
                    if (count != 0) {
                        cpu.clock_cycles += (count << 1);
                        count = count % 9;
                        if (cpu.fX != 0)
                            data |= 0x100;
                        // Bits leaving the bottom come back through the left shift by 9-count,
                        // e.g. byte 0x01 with X=0 rotated by 1 gives 0x100, so X=C=1 and the byte
                        // becomes 0.
                        result = (data >>> count) | (data << (9 - count));
                        cpu.fX = cpu.fC = (result >>> 8) & 1;
                        cpu.fV = 0;
                        cpu.fN = (result >>> 7) & 1;
                        cpu.fnZ = result & 0xff;
                        cpu.D[dx_reg] = (int)(cpu.D[dx_reg] & 0xFFFFFF00) | (result & 0xff);
                    } else {
                        cpu.fV = 0;
                        cpu.fC = cpu.fX;
                        cpu.fN = (data >>> 7) & 1;
                        cpu.fnZ = data;
                    }
                    break;
                case 1: // 16bits
                    data = cpu.D[dx_reg] & 0xffff;
                    cpu.clock_cycles += 6;
                    if (count != 0) {
                        cpu.clock_cycles += (count << 1);
                        count = count % 17;
                        if (cpu.fX != 0)
                            data |= 0x10000;
                        result = (data >>> count) | (data << (17 - count));
                        cpu.fX = cpu.fC = (result >>> 16) & 1;
                        cpu.fV = 0;
                        cpu.fN = (result >>> 15) & 1;
                        cpu.fnZ = result & 0xffff;
                        cpu.D[dx_reg] = (int)(cpu.D[dx_reg] & 0xFFFF0000) | (result & 0xffff);
                    } else {
                        cpu.fV = 0;
                        cpu.fC = cpu.fX;
                        cpu.fN = (data >>> 15) & 1;
                        cpu.fnZ = data;
                    }
                    break;
                case 2: // 32bits
                    data = cpu.D[dx_reg];
                    cpu.clock_cycles += 8;
                    if (count != 0) {
                        cpu.clock_cycles += (count << 1);
                        count = count % 33;
                        if (count != 0) {
                            // Counts 1 and 32 are handled apart for the same shift-masking reason
                            // as in ROXL: data << 32 or data >>> 32 would act as a shift by 0.
                            if (count == 1)
                                result = (data >>> 1) | ((cpu.fX & 1) << 31);
                            else if (count == 32)
                                result = (data << 1) | (cpu.fX & 1);
                            else
                                result = (data >>> count)
                                        | (data << (33 - count))
                                        | ((cpu.fX & 1) << (32 - count));
                            // X takes the last bit shifted out at the bottom, bit count-1 of the
                            // original value.
                            cpu.fX = (data >>> (count - 1)) & 1;
                        } else {
                            result = data;
                        }
                        cpu.fC = cpu.fX;
                        cpu.fV = 0;
                        cpu.fN = (result >>> 31);
                        cpu.fnZ = result;
                        cpu.D[dx_reg] = result;
                    } else {
                        cpu.fV = 0;
                        cpu.fC = cpu.fX;
                        cpu.fN = (data >>> 31);
                        cpu.fnZ = data;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Shifts a 16-bit memory operand left by one bit; the operand is read through getEA_OP_16
        /// and the result is written back through the same mode and register fields.
        /// </summary>
        private static void ASLM(M68K cpu) {
            int mode = (cpu.OC >> 3) & 7;
            int reg = cpu.OC & 7;
            int b = cpu.getEA_OP_16();
            int result = (b << 1) & 65535;
            cpu.writeEA_16(mode, reg, result);
            cpu.fC = cpu.fX = (b >>> 15) & 0x01;
            // V is set when the sign bit changed, bit 15 of old XOR new; e.g. 0x4000 becomes
            // 0x8000, so V=1 and C=X=0.
            cpu.fV = ((b ^ result) >>> 15) & 1;
            cpu.fN = result >>> 15;
            cpu.fnZ = result;
            // Memory forms take their cost from OPCODE_CYCLES indexed by the whole opcode.
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        private static void ASRM(M68K cpu) {
            int mode = (cpu.OC >> 3) & 7;
            int reg = cpu.OC & 7;
            int b = cpu.getEA_OP_16();
            // An arithmetic shift keeps bit 15 by ORing it back in, e.g. 0x8001 becomes 0xC000
            // with C=X=1.
            int result = ((b >> 1) | (b & 0x8000)) & 65535;
            cpu.writeEA_16(mode, reg, result);
            cpu.fV = 0;
            cpu.fC = cpu.fX = b & 0x01;
            cpu.fN = (result >>> 15);
            cpu.fnZ = result;
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        private static void LSLM(M68K cpu) {
            int mode = (cpu.OC >> 3) & 7;
            int reg = cpu.OC & 7;
            int b = cpu.getEA_OP_16();
            int result = (b << 1) & 65535;
            cpu.writeEA_16(mode, reg, result);
            cpu.fN = (result >>> 15);
            // Unlike ASLM, V is always cleared here.
            cpu.fV = 0;
            cpu.fC = cpu.fX = (b >>> 15) & 1;
            cpu.fnZ = result;
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        private static void LSRM(M68K cpu) {
            int mode = (cpu.OC >> 3) & 7;
            int reg = cpu.OC & 7;
            int b = cpu.getEA_OP_16();
            int result = (b >>> 1) & 65535;
            cpu.writeEA_16(mode, reg, result);
            cpu.fC = cpu.fX = b & 1;
            cpu.fV = 0;
            // A logical right shift always clears bit 15, so N is 0.
            cpu.fN = 0;
            cpu.fnZ = result;
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        private static void ROLM(M68K cpu) {
            int mode = (cpu.OC >> 3) & 7;
            int reg = cpu.OC & 7;
            int b = cpu.getEA_OP_16();
            // The old bit 15 goes to C and back into bit 0, and X is left alone, e.g. 0x8001
            // becomes 0x0003 with C=1.
            cpu.fC = (b >>> 15) & 1;
            int result = ((b << 1) | cpu.fC) & 65535;
            cpu.writeEA_16(mode, reg, result);
            cpu.fN = result >>> 15;
            cpu.fV = 0;
            cpu.fnZ = result;
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        private static void RORM(M68K cpu) {
            int mode = (cpu.OC >> 3) & 7;
            int reg = cpu.OC & 7;
            int b = cpu.getEA_OP_16();
            // The old bit 0 becomes bit 15 of the result, so it is both the new C and the new N; X
            // is left alone.
            cpu.fN = cpu.fC = b & 1;
            int result = ((b >>> 1) | (cpu.fC << 15)) & 65535;
            cpu.writeEA_16(mode, reg, result);
            cpu.fV = 0;
            cpu.fnZ = result;
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        private static void ROXLM(M68K cpu) {
            int mode = (cpu.OC >> 3) & 7;
            int reg = cpu.OC & 7;
            int b = cpu.getEA_OP_16();
            // The old X is used as the new bit 0, so this step must stay before X is replaced by
            // the old bit 15.
            int result = ((b << 1) | cpu.fX) & 65535;
            cpu.writeEA_16(mode, reg, result);
            cpu.fC = cpu.fX = (b >>> 15) & 1;
            cpu.fN = result >>> 15;
            cpu.fV = 0;
            cpu.fnZ = result;
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        private static void ROXRM(M68K cpu) {
            int mode = (cpu.OC >> 3) & 7;
            int reg = cpu.OC & 7;
            int b = cpu.getEA_OP_16();
            // The old X becomes bit 15 and so is the new N; it must be read here and in the result
            // before X takes the bit shifted out.
            cpu.fN = cpu.fX;
            int result = ((cpu.fX << 15) | (b >>> 1)) & 65535;
            cpu.writeEA_16(mode, reg, result);
            cpu.fC = cpu.fX = b & 1;
            cpu.fV = 0;
            cpu.fnZ = result;
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        /// <summary>
        /// Exchanges the two 16-bit halves of a data register, e.g. 0x12345678 becomes 0x56781234,
        /// then sets N from bit 31 and Z from the whole value.
        /// </summary>
        private static void SWAP(M68K cpu) {
            int reg = cpu.OC & 7;
            cpu.D[reg] = (int)(((((uint)cpu.D[reg] & 0xffff0000) >> 16) & 0xffff)
                            | ((cpu.D[reg] & 0xffff) << 16) & 0xffff0000);
            cpu.fV = cpu.fC = 0;
            cpu.fN = (cpu.D[reg] >>> 31) & 1;
            cpu.fnZ = cpu.D[reg];
            cpu.clock_cycles += 4;
        }

        /// <summary>
        /// Tests and inverts one bit. A data-register destination uses bit numbers modulo 32, any
        /// other destination is a memory byte with bit numbers modulo 8, and Z reflects the bit as
        /// it was before the change.
        /// </summary>
        private static void BCHG(M68K cpu) {
            int bit, operand, result;
            int mode = (cpu.OC >> 3) & 7;
            int reg = cpu.OC & 7;
            if (mode == 0) { // Data Mode
                operand = cpu.D[reg];
                // Opcode bits 6-8 equal to 101 mark the form whose bit number is in D[bits 9-11];
                // otherwise the number comes from the extension word at PC.
                if ((cpu.OC & 448) == 320) {
                    bit = cpu.D[(cpu.OC >> 9) & 7] & 31;
                    cpu.clock_cycles += 8;
                } else {
                    // PC points at the extension word, so PC+1 is its low-order byte in the
                    // big-endian layout.
                    bit = cpu.FetchOpByteFunc(cpu.PC + 1) & 31;
                    // Skip the extension word that holds the bit number.
                    cpu.PC += 2;
                    cpu.clock_cycles += 12;
                }
                cpu.D[reg] = operand ^ (1 << bit);
            } else {
                if ((cpu.OC & 448) == 320) {
                    // Memory operands are bytes, so the bit number is taken modulo 8.
                    bit = cpu.D[(cpu.OC >> 9) & 7] & 7;
                } else {
                    bit = cpu.FetchOpByteFunc(cpu.PC + 1) & 7;
                    cpu.PC += 2;
                }
                operand = cpu.getEA_OP_8();
                result = operand ^ (1 << bit);
                cpu.writeEA_8(mode, reg, result & 255);
                cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
            }
            // fnZ holds the original bit, so Z is set exactly when that bit was 0; e.g. bit 4 of
            // 0x10 gives fnZ 1 and Z clear.
            cpu.fnZ = (operand >>> bit) & 1;
        }

        /// <summary>
        /// Tests and clears one bit under the same operand, bit-number and Z rules as BCHG; the
        /// register-number form is marked by opcode bits 6-8 equal to 110.
        /// </summary>
        private static void BCLR(M68K cpu) {
            int bit, operand, result;
            int mode = (cpu.OC >> 3) & 7;
            int reg = cpu.OC & 7;
            if (mode == 0) { // data mode
                operand = cpu.D[reg];
                if ((cpu.OC & 448) == 384) {
                    bit = cpu.D[(cpu.OC >> 9) & 7] & 31;
                    cpu.clock_cycles += 10;
                } else {
                    bit = cpu.FetchOpByteFunc(cpu.PC + 1) & 31;
                    cpu.PC += 2;
                    cpu.clock_cycles += 14;
                }
                // The mask has every bit set except the target, e.g. clearing bit 4 of 0x1F leaves
                // 0x0F.
                cpu.D[reg] = operand & ~(1 << bit);
            } else {
                if ((cpu.OC & 448) == 384) {
                    bit = cpu.D[(cpu.OC >> 9) & 7] & 7;
                } else {
                    bit = cpu.FetchOpByteFunc(cpu.PC + 1) & 7;
                    cpu.PC += 2;
                }
                operand = cpu.getEA_OP_8();
                result = operand & ~(1 << bit);
                cpu.writeEA_8(mode, reg, result & 255);
                cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
            }
            cpu.fnZ = (operand >>> bit) & 1;
        }

        /// <summary>
        /// Tests and sets one bit under the same rules as BCHG; the register-number form is marked
        /// by opcode bits 6-8 equal to 111.
        /// </summary>
        private static void BSET(M68K cpu) {
            int bit, operand, result;
            int mode = (cpu.OC >> 3) & 7;
            int reg = cpu.OC & 7;
            if (mode == 0) { // data mode
                operand = cpu.D[reg];
                if ((cpu.OC & 448) == 448) {
                    bit = cpu.D[(cpu.OC >> 9) & 7] & 31;
                    cpu.clock_cycles += 8;
                } else {
                    bit = cpu.FetchOpByteFunc(cpu.PC + 1) & 31;
                    cpu.PC += 2;
                    cpu.clock_cycles += 12;
                }
                cpu.D[reg] = operand | (1 << bit);
            } else {
                if ((cpu.OC & 448) == 448) {
                    bit = cpu.D[(cpu.OC >> 9) & 7] & 7;
                } else {
                    bit = cpu.FetchOpByteFunc(cpu.PC + 1) & 7;
                    cpu.PC += 2;
                }
                operand = cpu.getEA_OP_8();
                result = operand | (1 << bit);
                cpu.writeEA_8(mode, reg, result & 255);
                cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
            }
            cpu.fnZ = (operand >> bit) & 1;
        }

        /// <summary>
        /// Only tests a bit, with the register-number form marked by bits 6-8 equal to 100. Memory
        /// bytes are read through readEA_8 and not written back, so no operand changes.
        /// </summary>
        private static void BTST(M68K cpu) {
            int bit, operand;
            int mode = (cpu.OC >> 3) & 7;
            int reg = cpu.OC & 7;
            if (mode == 0) {
                operand = cpu.D[reg];
                if ((cpu.OC & 448) == 256) {
                    bit = cpu.D[(cpu.OC >> 9) & 7] & 31;
                    cpu.clock_cycles += 6;
                } else {
                    bit = cpu.FetchOpByteFunc(cpu.PC + 1) & 31;
                    cpu.PC += 2;
                    cpu.clock_cycles += 10;
                }
            } else {
                if ((cpu.OC & 448) == 256) {
                    bit = cpu.D[(cpu.OC >> 9) & 7] & 7;
                } else {
                    bit = cpu.FetchOpByteFunc(cpu.PC + 1) & 7;
                    cpu.PC += 2;
                }
                operand = cpu.readEA_8();
                cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
            }
            cpu.fnZ = (operand >>> bit) & 1;
        }

        /// <summary>
        /// Adds two packed-decimal bytes plus X, either between data registers or, when opcode bit
        /// 3 is set, between two memory bytes addressed by predecremented address registers.
        /// </summary>
        private static void ABCD(M68K cpu) {
            int source, destination, result, result_hnibble;
            int mode = (cpu.OC >> 3) & 1;
            int ry_reg = cpu.OC & 7;
            int rx_reg = (cpu.OC >> 9) & 7;
            switch (mode) {
                case 0: // data registers
                    source = cpu.D[ry_reg] & 0xff;
                    destination = cpu.D[rx_reg] & 0xff;
                    result = destination + source + (cpu.fX & 1);
                    // The low digits are added first; a sum above 9 gets 6 added so it carries
                    // into the high digit.
                    result_hnibble = (destination & 15) + (source & 15) + (cpu.fX & 1);
                    if (result_hnibble > 9)
                        result_hnibble += 6;
                    // E.g. 0x19 + 0x28 with X=0: low 9+8=17 becomes 23 (0x17), and adding 0x10 and
                    // 0x20 gives 0x47.
                    result_hnibble += (destination & 240) + (source & 240);
                    // A total above 0x99 is a decimal carry, and subtracting 160 (0xA0) removes
                    // it. E.g. 0x55 + 0x55: the low sum 10 becomes 0x10, plus 0xA0 gives 0xB0,
                    // which becomes 0x10 with C=X=1.
                    if (result_hnibble > 0x99) {
                        result_hnibble -= 160;
                        cpu.fC = cpu.fX = 1;
                    } else {
                        cpu.fC = cpu.fX = 0;
                    }
                    // Z can only be cleared here: ORing the byte into fnZ keeps it nonzero once
                    // set, so over a chain of digit operations Z stays set only if every result
                    // byte was zero.
                    cpu.fnZ |= result_hnibble & 0xff;
                    cpu.fN = (result_hnibble >>> 7) & 1;
                    // V is set when the corrected result has bit 7 set but the plain binary sum
                    // does not.
                    if ((cpu.fN == 1) && (((result >>> 7) & 1) == 0))
                        cpu.fV = 1;
                    else
                        cpu.fV = 0;
                    cpu.D[rx_reg] = (int)(cpu.D[rx_reg] & 0xFFFFFF00) | (result_hnibble & 0xff);
                    cpu.clock_cycles += 6;
                    break;
                case 1: // memory
                    // Address register 7 steps by 2 even for a byte so it stays word-aligned; the
                    // others step by 1.
                    if (ry_reg == 7)
                        cpu.A[ry_reg] -= 2;
                    else
                        cpu.A[ry_reg]--;
                    // The source is read before the destination register is decremented; if both
                    // fields name the same register, it is decremented twice and two adjacent
                    // bytes are used.
                    source = cpu.ReadByteFunc(cpu.A[ry_reg]) & 0xff;
                    if (rx_reg == 7)
                        cpu.A[rx_reg] -= 2;
                    else
                        cpu.A[rx_reg]--;
                    destination = cpu.ReadByteFunc(cpu.A[rx_reg]) & 0xff;
                    result = destination + source + (cpu.fX & 1);
                    result_hnibble = (destination & 15) + (source & 15) + (cpu.fX & 1);
                    if (result_hnibble > 9)
                        result_hnibble += 6;
                    result_hnibble += (destination & 240) + (source & 240);
                    if (result_hnibble > 0x99) {
                        result_hnibble -= 160;
                        cpu.fC = cpu.fX = 1;
                    } else
                        cpu.fC = cpu.fX = 0;
                    cpu.fnZ |= result_hnibble & 0xff;
                    cpu.fN = (result_hnibble >>> 7) & 1;
                    if ((cpu.fN == 1) && (((result >>> 7) & 1) == 0))
                        cpu.fV = 1;
                    else
                        cpu.fV = 0;
                    // The result goes back to the destination's decremented address.
                    cpu.WriteByteFunc(cpu.A[rx_reg], result_hnibble & 0xff);
                    cpu.clock_cycles += 18;
                    break;
            }
        }

        /// <summary>
        /// Subtracts the packed-decimal byte operand and X from zero, writing the result back
        /// through the effective-address helpers.
        /// </summary>
        private static void NBCD(M68K cpu) {
            int operand;
            int mode = (cpu.OC >> 3) & 7;
            int reg = cpu.OC & 7;
            operand = cpu.getEA_OP_8();
            // 0x9a minus operand minus X gives the decimal complement with the low digit adjusted
            // in advance, e.g. 0x25 with X=0 gives 0x75.
            operand = (0x9a - operand - (cpu.fX & 1)) & 0xff;
            // A value of 0x9a here means operand plus X was zero: nothing is written, Z keeps its
            // state and C=X=0.
            if (operand != 0x9a) {
                // A low digit of 10 comes from a zero low digit and becomes a carry into the high
                // digit, e.g. 0x20 gives 0x7A, then 0x80.
                if ((operand & 15) == 10)
                    operand = (operand & 0xf0) + 0x10;
                operand &= 0xff;
                cpu.writeEA_8(mode, reg, operand);
                cpu.fnZ |= operand;
                cpu.fC = cpu.fX = 1;
            } else
                cpu.fC = cpu.fX = 0;
            cpu.fN = (operand >>> 7) & 1;
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        /// <summary>
        /// Subtracts the source byte and X from the destination in packed decimal, with the same
        /// register form and predecrement memory form as ABCD.
        /// </summary>
        private static void SBCD(M68K cpu) {
            int source, destination, result, result_hnibble;
            int ry_reg = cpu.OC & 7;
            int rx_reg = (cpu.OC >> 9) & 7;
            int mode = (cpu.OC >> 3) & 1;
            switch (mode) {
                case 0: // data registers
                    source = cpu.D[ry_reg] & 0xff;
                    destination = cpu.D[rx_reg] & 0xff;
                    result = destination - source - (cpu.fX & 1);
                    result_hnibble = (destination & 15) - (source & 15) - (cpu.fX & 1);
                    // A negative low-digit difference becomes a large value once masked to a byte,
                    // which triggers the -6 correction. E.g. 0x47 - 0x19: 7-9 = -2, masked to 254
                    // > 9, so -8, plus 0x30 gives 40 = 0x28.
                    if ((result_hnibble & 255) > 9)
                        result_hnibble -= 6;
                    result_hnibble += (destination & 240) - (source & 240);
                    // A negative total masks to a large 16-bit value, which signals a borrow;
                    // adding 160 wraps it back to a digit pair. E.g. 0x10 - 0x20 gives -16, masked
                    // to 0xFFF0, and adding 160 gives 144 = 0x90 with C=X=1.
                    if ((result_hnibble & 65535) > 0x99) {
                        result_hnibble += 160;
                        cpu.fX = cpu.fC = 1;
                    } else
                        cpu.fX = cpu.fC = 0;
                    // As in ABCD, Z can only be cleared by a nonzero result byte.
                    cpu.fnZ |= result_hnibble & 0xff;
                    cpu.fN = (result_hnibble >>> 7) & 1;
                    // V is set when the binary difference has bit 7 set but the corrected result
                    // does not.
                    if ((cpu.fN == 0) && (((result >>> 7) & 1) == 1))
                        cpu.fV = 1; // borrow set
                    else
                        cpu.fV = 0;
                    cpu.D[rx_reg] = (int)(cpu.D[rx_reg] & 0xFFFFFF00) | (result_hnibble & 0xff);
                    cpu.clock_cycles += 6;
                    break;
                case 1: // memory
                    if (ry_reg == 7)
                        cpu.A[ry_reg] -= 2;
                    else
                        cpu.A[ry_reg]--;
                    source = cpu.ReadByteFunc(cpu.A[ry_reg]) & 0xff;
                    if (rx_reg == 7)
                        cpu.A[rx_reg] -= 2;
                    else
                        cpu.A[rx_reg]--;
                    destination = cpu.ReadByteFunc(cpu.A[rx_reg]) & 0xff;
                    result = destination - source - (cpu.fX & 1);
                    result_hnibble = (destination & 15) - (source & 15) - (cpu.fX & 1);
                    if ((result_hnibble & 255) > 9)
                        result_hnibble -= 6;
                    result_hnibble += (destination & 240) - (source & 240);
                    if ((result_hnibble & 65535) > 0x99) {
                        result_hnibble += 160;
                        cpu.fX = cpu.fC = 1;
                    } else
                        cpu.fX = cpu.fC = 0;
                    cpu.fnZ |= result_hnibble & 0xff;
                    cpu.fN = (result_hnibble >>> 7) & 1;
                    if ((cpu.fN == 0) && (((result >>> 7) & 1) == 1))
                        cpu.fV = 1; // borrow set
                    else
                        cpu.fV = 0;
                    // The result goes back to the destination's decremented address.
                    cpu.WriteByteFunc(cpu.A[rx_reg], result_hnibble & 0xff);
                    cpu.clock_cycles += 18;
                    break;
            }
        }

        /// <summary>
        /// Short form: the signed low byte of the opcode is added to PC, which already points past
        /// the opcode word. It is taken when C and Z are both clear (fnZ nonzero), costing 10
        /// cycles taken and 8 not taken.
        /// </summary>
        private static void BHI(M68K cpu) {
            if ((cpu.fnZ != 0) && (cpu.fC == 0)) {
                cpu.PC += (sbyte) cpu.OC;
                cpu.clock_cycles += 10;
            } else
                cpu.clock_cycles += 8;
        }

        /// <summary>
        /// Word form: the signed 16-bit word at PC is the displacement, relative to that word's own
        /// address; when the branch is not taken, PC steps over it.
        /// </summary>
        private static void BHI_I(M68K cpu) {
            if ((cpu.fnZ != 0) && (cpu.fC == 0)) {
                cpu.PC += (short) cpu.FetchOpWordFunc(cpu.PC);
                cpu.clock_cycles += 10;
            } else {
                cpu.PC += 2;
                cpu.clock_cycles += 12;
            }
        }

        /// <summary>
        /// Complement of BHI: taken when Z is set (fnZ zero) or C is set.
        /// </summary>
        private static void BLS(M68K cpu) {
            if ((cpu.fnZ == 0) || (cpu.fC != 0)) {
                cpu.PC += (sbyte) cpu.OC;
                cpu.clock_cycles += 10;
            } else
                cpu.clock_cycles += 8;
        }

        private static void BLS_I(M68K cpu) {
            if ((cpu.fnZ == 0) || (cpu.fC != 0)) {
                cpu.PC += (short) cpu.FetchOpWordFunc(cpu.PC);
                cpu.clock_cycles += 10;
            } else {
                cpu.PC += 2;
                cpu.clock_cycles += 12;
            }
        }

        /// <summary>
        /// Taken when carry is clear.
        /// </summary>
        private static void BCC(M68K cpu) {
            if (cpu.fC == 0) {
                cpu.PC += (sbyte) cpu.OC;
                cpu.clock_cycles += 10;
            } else
                cpu.clock_cycles += 8;
        }

        private static void BCC_I(M68K cpu) {
            if (cpu.fC == 0) {
                cpu.PC += (short) cpu.FetchOpWordFunc(cpu.PC);
                cpu.clock_cycles += 10;
            } else {
                cpu.PC += 2;
                cpu.clock_cycles += 12;
            }
        }

        /// <summary>
        /// Taken when carry is set.
        /// </summary>
        private static void BCS(M68K cpu) {
            if (cpu.fC != 0) {
                cpu.PC += (sbyte) cpu.OC;
                cpu.clock_cycles += 10;
            } else
                cpu.clock_cycles += 8;
        }

        private static void BCS_I(M68K cpu) {
            if (cpu.fC != 0) {
                cpu.PC += (short) cpu.FetchOpWordFunc(cpu.PC);
                cpu.clock_cycles += 10;
            } else {
                cpu.PC += 2;
                cpu.clock_cycles += 12;
            }
        }

        /// <summary>
        /// Z is clear exactly when fnZ is nonzero.
        /// </summary>
        private static void BNE(M68K cpu) {
            if (cpu.fnZ != 0) {
                cpu.PC += (sbyte) cpu.OC;
                cpu.clock_cycles += 10;
            } else
                cpu.clock_cycles += 8;
        }

        private static void BNE_I(M68K cpu) {
            if (cpu.fnZ != 0) {
                cpu.PC += (short) cpu.FetchOpWordFunc(cpu.PC);
                cpu.clock_cycles += 10;
            } else {
                cpu.PC += 2;
                cpu.clock_cycles += 12;
            }
        }

        private static void BEQ(M68K cpu) {
            if (cpu.fnZ == 0) {
                cpu.PC += (sbyte) cpu.OC;
                cpu.clock_cycles += 10;
            } else
                cpu.clock_cycles += 8;
        }

        private static void BEQ_I(M68K cpu) {
            if (cpu.fnZ == 0) {
                cpu.PC += (short) cpu.FetchOpWordFunc(cpu.PC);
                cpu.clock_cycles += 10;
            } else {
                cpu.PC += 2;
                cpu.clock_cycles += 12;
            }
        }

        /// <summary>
        /// Taken when overflow is clear.
        /// </summary>
        private static void BVC(M68K cpu) {
            if (cpu.fV == 0) {
                cpu.PC += (sbyte) cpu.OC;
                cpu.clock_cycles += 10;
            } else
                cpu.clock_cycles += 8;
        }

        private static void BVC_I(M68K cpu) {
            if (cpu.fV == 0) {
                cpu.PC += (short) cpu.FetchOpWordFunc(cpu.PC);
                cpu.clock_cycles += 10;
            } else {
                cpu.PC += 2;
                cpu.clock_cycles += 12;
            }
        }

        private static void BVS(M68K cpu) {
            if (cpu.fV != 0) {
                cpu.PC += (sbyte) cpu.OC;
                cpu.clock_cycles += 10;
            } else
                cpu.clock_cycles += 8;
        }

        private static void BVS_I(M68K cpu) {
            if (cpu.fV != 0) {
                cpu.PC += (short) cpu.FetchOpWordFunc(cpu.PC);
                cpu.clock_cycles += 10;
            } else {
                cpu.PC += 2;
                cpu.clock_cycles += 12;
            }
        }

        /// <summary>
        /// Taken when the negative flag is clear.
        /// </summary>
        private static void BPL(M68K cpu) {
            if (cpu.fN == 0) {
                cpu.PC += (sbyte) cpu.OC;
                cpu.clock_cycles += 10;
            } else
                cpu.clock_cycles += 8;
        }

        private static void BPL_I(M68K cpu) {
            if (cpu.fN == 0) {
                cpu.PC += (short) cpu.FetchOpWordFunc(cpu.PC);
                cpu.clock_cycles += 10;
            } else {
                cpu.PC += 2;
                cpu.clock_cycles += 12;
            }
        }

        private static void BMI(M68K cpu) {
            if (cpu.fN != 0) {
                cpu.PC += (sbyte) cpu.OC;
                cpu.clock_cycles += 10;
            } else
                cpu.clock_cycles += 8;
        }

        private static void BMI_I(M68K cpu) {
            if (cpu.fN != 0) {
                cpu.PC += (short) cpu.FetchOpWordFunc(cpu.PC);
                cpu.clock_cycles += 10;
            } else {
                cpu.PC += 2;
                cpu.clock_cycles += 12;
            }
        }

        /// <summary>
        /// Signed greater-or-equal: taken when N equals V, tested by XOR masked to the flag bit.
        /// </summary>
        private static void BGE(M68K cpu) {
            if (((cpu.fN ^ cpu.fV) & 1) == 0) {
                cpu.PC += (sbyte) cpu.OC;
                cpu.clock_cycles += 10;
            } else
                cpu.clock_cycles += 8;
        }

        private static void BGE_I(M68K cpu) {
            if (((cpu.fN ^ cpu.fV) & 1) == 0) {
                cpu.PC += (short) cpu.FetchOpWordFunc(cpu.PC);
                cpu.clock_cycles += 10;
            } else {
                cpu.PC += 2;
                cpu.clock_cycles += 12;
            }
        }

        private static void BLT(M68K cpu) {
            if (((cpu.fN ^ cpu.fV) & 1) != 0) {
                cpu.PC += (sbyte) cpu.OC;
                cpu.clock_cycles += 10;
            } else
                cpu.clock_cycles += 8;
        }

        private static void BLT_I(M68K cpu) {
            if (((cpu.fN ^ cpu.fV) & 1) != 0) {
                cpu.PC += (short) cpu.FetchOpWordFunc(cpu.PC);
                cpu.clock_cycles += 10;
            } else {
                cpu.PC += 2;
                cpu.clock_cycles += 12;
            }
        }

        /// <summary>
        /// Signed greater-than: Z clear and N equal to V.
        /// </summary>
        private static void BGT(M68K cpu) {
            if ((cpu.fnZ != 0) && (((cpu.fN ^ cpu.fV) & 1) == 0)) {
                cpu.PC += (sbyte) cpu.OC;
                cpu.clock_cycles += 10;
            } else
                cpu.clock_cycles += 8;
        }

        private static void BGT_I(M68K cpu) {
            if ((cpu.fnZ != 0) && (((cpu.fN ^ cpu.fV) & 1) == 0)) {
                cpu.PC += (short) cpu.FetchOpWordFunc(cpu.PC);
                cpu.clock_cycles += 10;
            } else {
                cpu.PC += 2;
                cpu.clock_cycles += 12;
            }
        }

        /// <summary>
        /// Complement of BGT: Z set, or N different from V.
        /// </summary>
        private static void BLE(M68K cpu) {
            if ((cpu.fnZ == 0) || (((cpu.fN ^ cpu.fV) & 1) != 0)) {
                cpu.PC += (sbyte) cpu.OC;
                cpu.clock_cycles += 10;
            } else
                cpu.clock_cycles += 8;
        }

        private static void BLE_I(M68K cpu) {
            if ((cpu.fnZ == 0) || (((cpu.fN ^ cpu.fV) & 1) != 0)) {
                cpu.PC += (short) cpu.FetchOpWordFunc(cpu.PC);
                cpu.clock_cycles += 10;
            } else {
                cpu.PC += 2;
                cpu.clock_cycles += 12;
            }
        }

        /// <summary>
        /// Always taken, and the PC from before the jump is kept in lPC.
        /// </summary>
        private static void BRA(M68K cpu) {
            int pc = cpu.PC;
            cpu.lPC = pc;
            cpu.PC += (sbyte) cpu.OC;
            cpu.clock_cycles += 10;
        }

        /// <summary>
        /// The displacement is read at the old PC, so the target is relative to the extension
        /// word's address.
        /// </summary>
        private static void BRA_I(M68K cpu) {
            int pc = cpu.PC;
            cpu.lPC = pc;
            cpu.PC += (short) cpu.FetchOpWordFunc(pc);
            cpu.clock_cycles += 10;
        }

        /// <summary>
        /// Pushes the return address by lowering A7 by 4 and writing a long, then branches like
        /// BRA; for the short form the return address is PC itself, the word after the opcode.
        /// </summary>
        private static void BSR(M68K cpu) {
            cpu.A[7] -= 4;
            cpu.WriteLongFunc(cpu.A[7], cpu.PC);
            int pc = cpu.PC;
            cpu.lPC = pc;
            cpu.PC += (sbyte) cpu.OC;
            cpu.clock_cycles += 18;
        }

        /// <summary>
        /// The return address skips the 16-bit displacement word, hence PC + 2; the displacement is
        /// still read at the unchanged PC.
        /// </summary>
        private static void BSR_I(M68K cpu) {
            cpu.A[7] -= 4;
            cpu.WriteLongFunc(cpu.A[7], cpu.PC + 2);
            int pc = cpu.PC;
            cpu.lPC = pc;
            cpu.PC += (short) cpu.FetchOpWordFunc(pc);
            cpu.clock_cycles += 18;
        }

        /// <summary>
        /// Jumps to the address computed from the opcode's mode and register fields and records the
        /// previous PC in lPC.
        /// </summary>
        private static void JMP(M68K cpu) {
            cpu.lPC = cpu.PC;
            cpu.PC = cpu.getEA((cpu.OC >> 3) & 7, cpu.OC & 7);
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        /// <summary>
        /// With its condition always true the loop never runs: no counter register changes, PC
        /// skips the displacement word and 12 cycles are charged.
        /// </summary>
        private static void DBT(M68K cpu) {
            cpu.lPC = cpu.PC;
            cpu.PC += 2;
            cpu.clock_cycles += 12;
        }
    }
}
