using Phoenix.Machine.CPU.Bus;
using Phoenix.Output;

namespace Phoenix.Machine.CPU.M68000
{
    public sealed partial class M68K : IGenesisSaveStateRetriever, ITickTimeProvider
    {
        /// <summary>
        /// Returns the 32-bit operand chosen by the mode field (bits 3-5 of OC) and the register
        /// field (bits 0-2). Modes 0 and 1 give register values and the memory modes do a long read
        /// through ReadLongFunc. For mode 7 the register field picks the absolute, PC-relative or
        /// immediate forms.
        /// </summary>
        protected int getEA_OP_32()
        {
            // ext holds an extension word; addr starts at 0, which is what the method returns when
            // no case matches.
            int ext, EA = OC >>> 3 & 7, reg = OC & 7, addr = 0;

            switch (EA)
            {
                case 0:
                    return D[reg];
                case 1:
                    return A[reg];
                case 2:
                    return ReadLongFunc(A[reg]);
                case 3:
                    addr = A[reg];
                    return ReadLongFunc(addr);
                case 4:
                    // Reads the long that starts four bytes below A[reg].
                    addr = A[reg] - 4;
                    return ReadLongFunc(addr);
                case 5:
                    addr = A[reg];
                    // The extension word is cast to short, so words 0x8000-0xFFFF become negative:
                    // A[reg] = 0x1000 with word 0xFFFE reads at 0x0FFE.
                    addr += (short)FetchOpWordFunc(PC);
                    return ReadLongFunc(addr);
                case 6:
                    addr = A[reg];
                    // This extension word holds a signed 8-bit displacement in its low byte, the
                    // index register kind in bit 15 and the index size in bit 11.
                    ext = FetchOpWordFunc(PC);
                    addr += (sbyte)ext;
                    // Bit 15 clear takes the index from D. Bit 11 clear uses only the
                    // sign-extended low word of that register; bit 11 set adds all 32 bits.
                    if ((ext & 0x8000) == 0)
                    {
                        if ((ext & 0x800) == 0) return ReadLongFunc(addr + (short)D[ext >>> 12 & 15]);
                        else return ReadLongFunc(addr + D[ext >>> 12 & 15]);
                    }
                    else
                    {
                        // With bit 15 set, the extracted register field is reduced by 8 before
                        // indexing A, so the same shift and mask serve both register files.
                        if ((ext & 0x800) == 0) return ReadLongFunc(addr + (short)A[(ext >>> 12 & 15) - 8]);
                        else return ReadLongFunc(addr + A[(ext >>> 12 & 15) - 8]);
                    }
                case 7:
                    switch (reg)
                    {
                        case 0:
                            // Absolute short form: the word is sign-extended, so 0xFF00 addresses
                            // 0xFFFFFF00.
                            addr = (short)FetchOpWordFunc(PC);
                            return ReadLongFunc(addr);
                        case 1:
                            // Absolute long form: the whole fetched long is the address.
                            addr = FetchOpLongFunc(PC);
                            return ReadLongFunc(addr);
                        case 2:
                            // The PC-relative forms add to PC as it stands when this method is
                            // called.
                            addr = PC;
                            addr += (short)FetchOpWordFunc(PC);
                            return ReadLongFunc(addr);
                        case 3:
                            addr = PC;
                            // Same extension-word layout as mode 6, but the base is PC instead of
                            // A[reg].
                            ext = FetchOpWordFunc(PC);
                            addr += (sbyte)ext;
                            if ((ext & 0x8000) == 0)
                            {
                                if ((ext & 0x800) == 0) return ReadLongFunc(addr + (short)D[ext >>> 12 & 15]);
                                else return ReadLongFunc(addr + D[ext >>> 12 & 15]);
                            }
                            else
                            {
                                if ((ext & 0x800) == 0) return ReadLongFunc(addr + (short)A[(ext >>> 12 & 15) - 8]);
                                else return ReadLongFunc(addr + A[(ext >>> 12 & 15) - 8]);
                            }
                        case 4:
                            // The fetched long is returned as the operand value itself, with no
                            // memory read.
                            addr = FetchOpLongFunc(PC);
                            return addr;
                    }
                    break;
            }

            // Mode 7 with register values 5 to 7 ends here: the message is logged and addr, still
            // 0, is returned.
            logger.Log(LOG_LEVEL.EXCEPTION, "ILLEGAL EA MODE !!!");

            return addr;
        }

        #region MOVE

        /// <summary>
        /// Loads the low byte of OC, sign-extended, into both D[bits 9-11] and fnZ. For example
        /// 0x7F gives 127 and 0x80 gives -128 (0xFFFFFF80). fC and fV are cleared, fX is left
        /// alone, and the cost is a fixed 4 cycles.
        /// </summary>
        private static void MOVEQ(M68K cpu)
        {
            cpu.fnZ = cpu.D[cpu.OC >> 9 & 7] = (sbyte)cpu.OC;
            cpu.fN = cpu.fnZ >>> 31;
            cpu.fC = cpu.fV = 0;
            cpu.clock_cycles += 4;
        }

        /// <summary>
        /// Copies a byte from the source operand read by readEA_8 to the destination whose mode is
        /// bits 6-8 and register bits 9-11 of OC. fnZ keeps the byte for later flag tests. fN is
        /// bit 7 of that byte, fC and fV are cleared, and fX is kept.
        /// </summary>
        private static void MOVE_B(M68K cpu)
        {
            cpu.fnZ = cpu.readEA_8();
            cpu.writeEA_8(cpu.OC >> 6 & 7, cpu.OC >> 9 & 7, cpu.fnZ);
            cpu.fC = cpu.fV = 0;
            cpu.fN = (cpu.fnZ >>> 7 & 1);

            // OPCODE_CYCLES is indexed by the full OC value, so the count can differ per
            // addressing-mode combination encoded in it.
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        /// <summary>
        /// Word version of MOVE_B; fN is the bit of the moved word selected by the 15
        /// shift.
        /// </summary>
        private static void MOVE_W(M68K cpu)
        {
            cpu.fnZ = cpu.readEA_16();
            cpu.writeEA_16(cpu.OC >> 6 & 7, cpu.OC >> 9 & 7, cpu.fnZ);
            cpu.fC = cpu.fV = 0;
            cpu.fN = (cpu.fnZ >>> 15 & 1);

            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        /// <summary>
        /// Moves 32 bits. A predecrement destination (mode 4) is written inline here; every other
        /// destination goes through writeEA_32.
        /// </summary>
        private static void MOVE_L(M68K cpu)
        {
            var EA_DST = cpu.OC >> 6 & 7;
            cpu.fnZ = cpu.readEA_32();

            // The long is stored as two word writes. The low word goes first at A-2, then the bits
            // above the 16 shift at A-4, so A[reg] drops by 4 in total. Example: A =
            // 0x2000 writes at 0x1FFE, then at 0x1FFC, and A ends at 0x1FFC.
            if (EA_DST == 4)
            {
                int reg = cpu.OC >> 9 & 7;
                cpu.A[reg] -= 2;
                // WRITE_MAP_WORD is a 256-entry handler table indexed by the address bits above
                // the 16 shift; the handler receives the address cut to its low 24
                // bits.
                cpu.memory.WRITE_MAP_WORD[cpu.A[reg] >> 16 & 0xFF](cpu.A[reg] & 0xFFFFFF, cpu.fnZ & 0xFFFF);
                cpu.A[reg] -= 2;
                cpu.memory.WRITE_MAP_WORD[cpu.A[reg] >> 16 & 0xFF](cpu.A[reg] & 0xFFFFFF, cpu.fnZ >>> 16 & 0xFFFF);
            }
            else cpu.writeEA_32(EA_DST, cpu.OC >> 9 & 7, cpu.fnZ);

            cpu.fC = cpu.fV = 0;
            cpu.fN = (cpu.fnZ >>> 31 & 1);

            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        #endregion

        #region MOVEA

        /// <summary>
        /// Loads a word operand, sign-extended, into the whole of A[bits 9-11]: 0x8000 becomes
        /// 0xFFFF8000. No flags change.
        /// </summary>
        private static void MOVEA_W(M68K cpu)
        {
            cpu.A[cpu.OC >> 9 & 7] = (short)cpu.readEA_16();
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        /// <summary>
        /// Loads a full long into A[bits 9-11]; flags are left as they are.
        /// </summary>
        private static void MOVEA_L(M68K cpu)
        {
            cpu.A[cpu.OC >> 9 & 7] = cpu.readEA_32();
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        #endregion

        #region MOVEM - Move multiple registers

        /// <summary>
        /// Moves the registers named in a 16-bit mask word, fetched right after the opcode, to or
        /// from memory. Bit 0x40 of OC picks words (clear) or longs (set). Bit 0x400 picks the
        /// direction: clear stores registers, set loads them. Normally mask bit 0 is D[0] and bit
        /// 15 is A[7], at rising addresses; predecrement stores reverse the order and lower the
        /// address. Each register moved adds 4 cycles for words or 8 for longs.
        /// </summary>
        private static void MOVEM(M68K cpu)
        {
            int EA = cpu.OC >> 3 & 7, reg = cpu.OC & 7, i, addr;
            int nextword = cpu.FetchOpWordFunc(cpu.PC);
            // PC is moved past the mask word before any operand address is decoded.
            cpu.PC += 2;
            int nwords = 0;
            int sizeBit = cpu.OC & 0x040;

            if (sizeBit == 0)
            {
                if ((cpu.OC & 0x0400) == 0)
                {
                    // Predecrement store: mask bit i below 8 names A[7 - i], bit 8 + k names D[7 -
                    // k], and addr is lowered before each write. Example: mask 0x0003 with A[reg]
                    // = 0x1000 writes A[7] at 0x0FFE and A[6] at 0x0FFC, then A[reg] becomes
                    // 0x0FFC.
                    if (EA == 4)
                    {
                        addr = cpu.A[reg];
                        for (i = 0; i < 8; i++)
                        {
                            if (((nextword >>> i) & 1) == 1)
                            {
                                addr -= 2;
                                cpu.WriteWordFunc(addr, cpu.A[7 - i] & 0xFFFF);
                                nwords++;
                            }
                        }
                        for (i = 8; i < 16; i++)
                        {
                            if (((nextword >>> i) & 1) == 1)
                            {
                                addr -= 2;
                                cpu.WriteWordFunc(addr, cpu.D[15 - i] & 0xFFFF);
                                nwords++;
                            }
                        }
                        // The base register receives the lowest address written; with an empty
                        // mask it keeps its value.
                        cpu.A[reg] = addr;
                    }
                    else
                    {
                        // Other store modes start at the address getEA returns and write
                        // D[0]..D[7] before A[0]..A[7]; the base register is not updated.
                        addr = cpu.getEA(EA, reg);
                        for (i = 0; i < 8; i++)
                        {
                            if (((nextword >>> i) & 1) == 1)
                            {
                                cpu.WriteWordFunc(addr, cpu.D[i] & 0xFFFF);
                                nwords++;
                                addr += 2;
                            }
                        }
                        for (i = 8; i < 16; i++)
                        {
                            if (((nextword >>> i) & 1) == 1)
                            {
                                cpu.WriteWordFunc(addr, cpu.A[i - 8] & 0xFFFF);
                                nwords++;
                                addr += 2;
                            }
                        }
                    }
                    // Word transfers cost 4 cycles per register, e.g. 3 registers add 12.
                    cpu.clock_cycles += nwords << 2;
                }
                else
                {
                    // A postincrement load (mode 3) starts at A[reg] itself and writes the end
                    // address back afterward. Other modes start at getEA's address and change only
                    // the registers in the mask.
                    if (EA == 3)
                    {
                        addr = cpu.A[reg];
                    }
                    else
                    {
                        addr = cpu.getEA(EA, reg);
                    }
                    for (i = 0; i < 8; i++)
                    {
                        if (((nextword >>> i) & 1) == 1)
                        {
                            // Word loads are sign-extended to 32 bits for D registers as well as
                            // A: 0xFFFF loads as -1.
                            cpu.D[i] = (short)cpu.ReadWordFunc(addr);
                            nwords++;
                            addr += 2;
                        }
                    }
                    for (i = 8; i < 16; i++)
                    {
                        if (((nextword >>> i) & 1) == 1)
                        {
                            cpu.A[i - 8] = (short)cpu.ReadWordFunc(addr);
                            nwords++;
                            addr += 2;
                        }
                    }
                    if (EA == 3)
                    {
                        cpu.A[reg] = addr;
                    }
                    cpu.clock_cycles += nwords << 2;
                }
            }
            else
            {
                if ((cpu.OC & 0x0400) == 0)
                {
                    // Long predecrement store: for each register, the low word is written at the
                    // higher address and the bits above the 16 shift go just below it,
                    // so each register takes 4 bytes.
                    if (EA == 4)
                    {
                        addr = cpu.A[reg];
                        for (i = 0; i < 8; i++)
                        {
                            if (((nextword >>> i) & 1) == 1)
                            {
                                var val = cpu.A[7 - i];
                                addr -= 2;
                                cpu.WriteWordFunc(addr, val & 0xFFFF);
                                addr -= 2;
                                cpu.WriteWordFunc(addr, val >>> 16);
                                nwords++;
                            }
                        }
                        for (i = 8; i < 16; i++)
                        {
                            if (((nextword >>> i) & 1) == 1)
                            {
                                var val = cpu.D[15 - i];
                                addr -= 2;
                                cpu.memory.WRITE_MAP_WORD[addr >> 16 & 0xFF](addr & 0xFFFFFF, val & 0xFFFF);
                                addr -= 2;
                                cpu.memory.WRITE_MAP_WORD[addr >> 16 & 0xFF](addr & 0xFFFFFF, val >>> 16);
                                nwords++;
                            }
                        }
                        cpu.A[reg] = addr;
                    }
                    else
                    {
                        // Long stores in other modes use WriteLongFunc with a 4-byte step; the
                        // base register stays unchanged.
                        addr = cpu.getEA(EA, reg);
                        for (i = 0; i < 8; i++)
                        {
                            if (((nextword >>> i) & 1) == 1)
                            {
                                cpu.WriteLongFunc(addr, cpu.D[i]);
                                nwords++;
                                addr += 4;
                            }
                        }
                        for (i = 8; i < 16; i++)
                        {
                            if (((nextword >>> i) & 1) == 1)
                            {
                                cpu.WriteLongFunc(addr, cpu.A[i - 8]);
                                nwords++;
                                addr += 4;
                            }
                        }
                    }
                    cpu.clock_cycles += nwords << 3;
                }
                else
                {
                    if (EA == 3)
                    {
                        addr = cpu.A[reg];
                    }
                    else
                    {
                        addr = cpu.getEA(EA, reg);
                    }
                    for (i = 0; i < 8; i++)
                    {
                        if (((nextword >>> i) & 1) == 1)
                        {
                            // Long loads fill the whole register, so no sign extension is needed.
                            cpu.D[i] = cpu.ReadLongFunc(addr);
                            nwords++;
                            addr += 4;
                        }
                    }
                    for (i = 8; i < 16; i++)
                    {
                        if (((nextword >>> i) & 1) == 1)
                        {
                            cpu.A[i - 8] = cpu.ReadLongFunc(addr);
                            nwords++;
                            addr += 4;
                        }
                    }
                    if (EA == 3)
                    {
                        cpu.A[reg] = addr;
                    }
                    // Long transfers cost 8 cycles per register.
                    cpu.clock_cycles += nwords << 3;
                }
            }
            // The table cost is added on top of the per-register cost in every branch.
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        #endregion

        #region MOVEP - Move peripheral data

        /// <summary>
        /// Transfers a data register to or from every other byte, starting at A[bits 0-2] plus a
        /// sign-extended 16-bit displacement fetched after the opcode. Successive bytes sit at
        /// addr, addr+2, addr+4 and addr+6. Bits 6-8 of OC select the case; any other value leaves
        /// registers and memory as they are and adds no cycles.
        /// </summary>
        private static void MOVEP(M68K cpu)
        {
            int val, addr, lowByte, reg = cpu.OC >> 9 & 7;
            int temp = (short)cpu.FetchOpWordFunc(cpu.PC);
            cpu.PC += 2;
            addr = cpu.A[cpu.OC & 0x0007] + temp;

            switch (cpu.OC & 0x01C0)
            {
                // Word read: the byte at addr goes to bits 8-15 and the byte at addr+2 to bits
                // 0-7, while the upper half of D[reg] is kept. Example: bytes 0x12 and 0x34 with D
                // = 0xAABBCCDD give 0xAABB1234.
                case 0x0100:
                    temp = cpu.ReadByteFunc(addr);
                    lowByte = cpu.ReadByteFunc(addr + 2);
                    cpu.D[reg] = (int)((cpu.D[reg] & 0xFFFF0000) | (temp & 0xFF) << 8 | (lowByte & 0xFF));

                    cpu.clock_cycles += 16;
                    break;
                // Long read: the bytes at addr and addr+2 are shifted into val. val's upper half
                // is then combined with the bytes at addr+4 and addr+6 in the lower half.
                case 0x0140:
                    temp = cpu.ReadByteFunc(addr);
                    lowByte = cpu.ReadByteFunc(addr + 2);
                    val = (temp & 0xFF) << 24 | (lowByte & 0xFF) << 16;

                    temp = cpu.ReadByteFunc(addr + 4);
                    lowByte = cpu.ReadByteFunc(addr + 6);
                    cpu.D[reg] = (int)((val & 0xFFFF0000) | (temp & 0xFF) << 8 | (lowByte));
                    cpu.clock_cycles += 24;
                    break;
                case 0x0180:
                    // Word write: bits 8-15 go to addr and bits 0-7 to addr+2; the bytes in
                    // between are not touched.
                    cpu.WriteByteFunc(addr, cpu.D[reg] >> 8 & 0xFF);
                    cpu.WriteByteFunc(addr + 2, cpu.D[reg] & 0xFF);

                    cpu.clock_cycles += 16;
                    break;
                case 0x01C0:
                    // Long write goes from the most significant part down, one byte per alternate
                    // address.
                    cpu.WriteByteFunc(addr, cpu.D[reg] >> 24 & 0xFF);
                    cpu.WriteByteFunc(addr + 2, cpu.D[reg] >> 16 & 0xFF);
                    cpu.WriteByteFunc(addr + 4, cpu.D[reg] >> 8 & 0xFF);
                    cpu.WriteByteFunc(addr + 6, cpu.D[reg] & 0xFF);
                    cpu.clock_cycles += 24;
                    break;
            }
        }

        #endregion

        #region EXG - exchange registers

        /// <summary>
        /// Swaps two registers; bits 3-7 of OC choose the pair. 0x40 swaps D[rx] and D[ry], 0x48
        /// swaps A[rx] and A[ry], and 0x88 swaps D[rx] with A[ry]. tmp keeps the first value before
        /// it is overwritten. Flags are untouched, and the 6 cycles are added even when no pattern
        /// matches and only a log entry is made.
        /// </summary>
        private static void EXG(M68K cpu)
        {
            int tmp, rx = cpu.OC >> 9 & 7, ry = cpu.OC & 7;

            switch (cpu.OC & 0x00F8)
            {
                case 0x0040:
                    tmp = cpu.D[ry];
                    cpu.D[ry] = cpu.D[rx];
                    cpu.D[rx] = tmp;
                    break;
                case 0x0048:
                    tmp = cpu.A[ry];
                    cpu.A[ry] = cpu.A[rx];
                    cpu.A[rx] = tmp;
                    break;
                case 0x0088:
                    tmp = cpu.A[ry];
                    cpu.A[ry] = cpu.D[rx];
                    cpu.D[rx] = tmp;
                    break;
                default: cpu.logger.Log(LOG_LEVEL.EXCEPTION, "Illegal EXG instruction."); break;
            }
            cpu.clock_cycles += 6;
        }

        #endregion

        #region LEA - Load effective address

        /// <summary>
        /// Stores the address getEA computes from bits 3-5 and 0-2 into A[bits 9-11]; flags are
        /// unchanged.
        /// </summary>
        private static void LEA(M68K cpu)
        {
            cpu.A[cpu.OC >> 9 & 7] = cpu.getEA(cpu.OC >> 3 & 7, cpu.OC & 7);
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        #endregion

        #region LINK / UNLK / PEA

        /// <summary>
        /// Builds a stack frame. A[reg] is pushed at A[7]-4, A[reg] is pointed at that slot, and
        /// A[7] is moved by the sign-extended displacement, which is negative when reserving space.
        /// Example: A[7] = 0x1000 and disp 0xFFF8 (-8) save A[reg] at 0x0FFC, set A[reg] = 0x0FFC
        /// and leave A[7] = 0x0FF4. Fixed 16 cycles.
        /// </summary>
        private static void LINK(M68K cpu)
        {
            int disp = (short)cpu.FetchOpWordFunc(cpu.PC);
            cpu.PC += 2;
            int reg = cpu.OC & 7;

            // Register 7 is only logged; the frame is still built with A[7] as the linked
            // register.
            if (reg == 7)
                cpu.logger.Log(LOG_LEVEL.EXCEPTION, "A7 LINK!!!");

            cpu.A[7] -= 4;
            cpu.WriteLongFunc(cpu.A[7], cpu.A[reg]);
            cpu.A[reg] = cpu.A[7];
            cpu.A[7] += disp;
            cpu.clock_cycles += 16;
        }

        /// <summary>
        /// Reverses LINK: A[7] takes the frame pointer from A[reg], the long saved there is
        /// reloaded into A[reg], and A[7] moves past it. A[7] must be set first, because the read
        /// uses the new A[7].
        /// </summary>
        private static void UNLK(M68K cpu)
        {
            int reg = cpu.OC & 7;

            cpu.A[7] = cpu.A[reg];
            cpu.A[reg] = cpu.ReadLongFunc(cpu.A[7]);
            cpu.A[7] += 4;
            cpu.clock_cycles += 12;
        }

        /// <summary>
        /// Pushes the address getEA computes onto the stack at A[7]-4. The address is computed
        /// before A[7] changes, so any use of A[7] in getEA sees its old value.
        /// </summary>
        private static void PEA(M68K cpu)
        {
            int addr = cpu.getEA(cpu.OC >> 3 & 7, cpu.OC & 7);
            cpu.A[7] -= 4;
            cpu.WriteLongFunc(cpu.A[7], addr);

            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        #endregion

        #region ADD

        /// <summary>
        /// Adds the low byte of D[bits 9-11] and the byte operand. Only the low byte of the sum
        /// goes back into D; the upper 24 bits stay as they were. fN comes from bit 7 and fC/fX
        /// from bit 8 of the unmasked 9-bit sum.
        /// </summary>
        private static void ADD_MR_B(M68K cpu)
        {
            int rx = cpu.OC >> 9 & 7;
            int src = cpu.D[rx] & 0xFF;
            int dst = cpu.readEA_8();

            cpu.fnZ = src + dst;

            cpu.fN = ((cpu.fnZ >>> 7) & 1);
            // Example: 0xF0 + 0x20 = 0x110, so fC = fX = 1 and the stored byte is 0x10.
            cpu.fC = cpu.fX = ((cpu.fnZ >>> 8) & 1);

            cpu.fnZ &= 0xFF;
            // fV is set when the result's sign bit differs from both operands. Example: 0x7F +
            // 0x01 = 0x80 gives (0x7F^0x80)&(0x01^0x80) = 0x81, bit 7 set, so fV = 1. Operands of
            // differing sign can never set it.
            cpu.fV = ((dst ^ cpu.fnZ) & (src ^ cpu.fnZ)) >>> 7 & 1;

            cpu.D[rx] = (int)((cpu.D[rx] & 0xFFFFFF00) | cpu.fnZ);

            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        /// <summary>
        /// Word form of ADD_MR_B. fN and fC/fX come from the bits selected by the 15 and
        /// 16 shifts of the unmasked sum, and D keeps its upper 16 bits.
        /// </summary>
        private static void ADD_MR_W(M68K cpu)
        {
            int rx = cpu.OC >> 9 & 7;
            int src = cpu.D[rx] & 0xFFFF;
            int dst = cpu.readEA_16();

            cpu.fnZ = src + dst;

            cpu.fN = ((cpu.fnZ >>> 15) & 1);
            cpu.fC = cpu.fX = ((cpu.fnZ >>> 16) & 1);

            cpu.fnZ &= 0xFFFF;
            cpu.fV = ((dst ^ cpu.fnZ) & (src ^ cpu.fnZ)) >>> 15 & 1;

            cpu.D[rx] = (int)((cpu.D[rx] & 0xFFFF0000) | cpu.fnZ);

            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        /// <summary>
        /// 32-bit add into D. The int sum wraps, so the carry cannot be read from a higher bit and
        /// is rebuilt separately.
        /// </summary>
        private static void ADD_MR_L(M68K cpu)
        {
            int rx = cpu.OC >> 9 & 7;
            int src = cpu.D[rx];
            int dst = cpu.readEA_32();

            cpu.D[rx] = cpu.fnZ = src + dst;

            cpu.fN = (cpu.fnZ >>> 31 & 1);
            // Halving both operands and adding back the carry of their lowest bits gives the
            // 33-bit sum shifted right by one, which fits in an int. Its highest bit is the carry
            // out of the 32-bit add. Example: 0x80000000 + 0x80000000 gives 0x40000000 +
            // 0x40000000 + 0 = 0x80000000, top bit set, so fC = fX = 1, while the stored sum wraps
            // to 0.
            cpu.fC = cpu.fX = (((src & dst) & 1) + (dst >>> 1) + (src >>> 1)) >>> 31 & 1;

            cpu.fV = ((dst ^ cpu.fnZ) & (src ^ cpu.fnZ)) >>> 31 & 1;

            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        /// <summary>
        /// Adds the low byte of D[bits 9-11] into the byte operand and writes the byte back through
        /// writeEA_8, using the mode and register from bits 3-5 and 0-2. D is unchanged.
        /// </summary>
        private static void ADD_RM_B(M68K cpu)
        {
            int EA = cpu.OC & 7, EA_MODE = cpu.OC >> 3 & 7, rx = cpu.OC >> 9 & 7;

            int src = cpu.D[rx] & 0xFF,
                dst = cpu.getEA_OP_8();

            cpu.fnZ = src + dst;

            cpu.fN = ((cpu.fnZ >>> 7) & 1);
            cpu.fC = cpu.fX = ((cpu.fnZ >>> 8) & 1);

            cpu.fnZ &= 0xFF;
            cpu.fV = ((dst ^ cpu.fnZ) & (src ^ cpu.fnZ)) >>> 7 & 1;

            cpu.writeEA_8(EA_MODE, EA, cpu.fnZ);

            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        /// <summary>
        /// Word form of ADD_RM_B; the flags follow the same rules as ADD_MR_W.
        /// </summary>
        private static void ADD_RM_W(M68K cpu)
        {
            int EA = cpu.OC & 7, EA_MODE = cpu.OC >> 3 & 7, rx = cpu.OC >> 9 & 7;
            int src = cpu.D[rx] & 0xFFFF,
                dst = cpu.getEA_OP_16();

            cpu.fnZ = dst + src;

            cpu.fN = cpu.fnZ >>> 15 & 1;
            cpu.fC = cpu.fX = cpu.fnZ >>> 16 & 1;

            cpu.fnZ &= 0xFFFF;
            cpu.fV = ((dst ^ cpu.fnZ) & (src ^ cpu.fnZ)) >>> 15 & 1;

            cpu.writeEA_16(EA_MODE, EA, cpu.fnZ);

            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        /// <summary>
        /// Long form: the wrapped sum is written back to the operand, with fC/fX from the same
        /// halved-sum carry as ADD_MR_L.
        /// </summary>
        private static void ADD_RM_L(M68K cpu)
        {
            int EA = cpu.OC & 7, EA_MODE = cpu.OC >> 3 & 7, rx = cpu.OC >> 9 & 7;
            int src = cpu.D[rx], dst = cpu.getEA_OP_32();

            cpu.fnZ = dst + src;

            cpu.fV = ((dst ^ cpu.fnZ) & (src ^ cpu.fnZ)) >>> 31 & 1;
            cpu.fN = cpu.fnZ >>> 31 & 1;
            cpu.fC = cpu.fX = ((src & dst & 1) + (dst >>> 1) + (src >>> 1)) >>> 31 & 1;

            cpu.writeEA_32(EA_MODE, EA, cpu.fnZ);

            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }
        #endregion

        #region ADDA

        /// <summary>
        /// Adds a sign-extended word to the whole of A[bits 9-11], so 0xFFFF subtracts 1. Flags are
        /// untouched.
        /// </summary>
        private static void ADDA_W(M68K cpu)
        {
            int dst = (short)cpu.readEA_16();

            cpu.A[cpu.OC >> 9 & 7] += dst;

            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        /// <summary>
        /// Adds a full long to A[bits 9-11]; the sum wraps in 32 bits and flags are untouched.
        /// </summary>
        private static void ADDA_L(M68K cpu)
        {
            int dst = cpu.readEA_32();

            cpu.A[cpu.OC >> 9 & 7] += dst;

            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }
        #endregion

        #region ADDX

        /// <summary>
        /// Adds source, destination and fX. Bit 3 of OC chooses between two forms. Clear adds D[ry]
        /// into D[rx]. Set lowers A[ry] and then A[rx] before reading each, and writes the result
        /// at the new A[rx]. Bits 6-7 give the size. The result is only OR-ed into fnZ, so a zero
        /// result leaves fnZ as it was and a nonzero one makes it nonzero.
        /// </summary>
        private static void ADDX(M68K cpu)
        {
            int src, dst, sum = 0;
            int size = cpu.OC >> 6 & 3, rx = cpu.OC >> 9 & 7, ry = cpu.OC & 7, rm = cpu.OC & 8;

            switch (rm)
            {
                case 0x00000000:
                    src = cpu.D[ry];
                    dst = cpu.D[rx];

                    switch (size)
                    {
                        case 0x00000000:
                            src &= 0xFF;
                            dst &= 0xFF;

                            // Example: 0xFF + 0x00 with fX = 1 gives 0x100, so fC = fX = 1 and D's
                            // low byte becomes 0x00.
                            sum = src + dst + cpu.fX;

                            cpu.fC = cpu.fX = (sum >>> 8) & 1;
                            cpu.fN = sum >>> 7 & 1;

                            sum &= 0xff;
                            cpu.fV = ((src ^ sum) & (dst ^ sum)) >>> 7 & 1;
                            cpu.D[rx] = (int)((cpu.D[rx] & 0xFFFFFF00) | sum);
                            cpu.clock_cycles += 4;
                            break;
                        case 0x00000001:
                            src &= 0xFFFF;
                            dst &= 0xFFFF;
                            sum = src + dst + cpu.fX;

                            cpu.fN = sum >>> 15 & 1;
                            cpu.fC = cpu.fX = (sum >>> 16) & 1;

                            sum &= 0xFFFF;
                            cpu.fV = ((src ^ sum) & (dst ^ sum)) >>> 15 & 1;

                            cpu.D[rx] = (int)((cpu.D[rx] & 0xFFFF0000) | sum);
                            cpu.clock_cycles += 4;
                            break;
                        case 0x00000002:
                            // Long register form: the wrapped int sum is stored, and fC/fX use the
                            // halved-sum method.
                            sum = src + dst + cpu.fX;
                            cpu.fN = sum >>> 31 & 1;
                            cpu.fV = ((src ^ sum) & (dst ^ sum)) >>> 31 & 1;

                            cpu.fC = cpu.fX = ((((src & 1) + (dst & 1) + cpu.fX) >>> 1) + (dst >>> 1) + (src >>> 1)) >>> 31 & 1;

                            cpu.D[rx] = sum;
                            cpu.clock_cycles += 8;
                            break;
                    }
                    break;
                case 0x00000008:
                    switch (size)
                    {
                        case 0x00000000:
                            //Reading
                            int inc1 = (ry == 7) ? 2 : 1, inc2 = (rx == 7) ? 2 : 1;
                            // Byte steps are 2 rather than 1 when the register is 7. A[ry] is
                            // lowered and read before A[rx].
                            cpu.A[ry] -= inc1;
                            src = cpu.ReadByteFunc(cpu.A[ry]);
                            cpu.A[rx] -= inc2;
                            dst = cpu.ReadByteFunc(cpu.A[rx]);
                            //Adding
                            sum = src + dst + cpu.fX;
                            cpu.fN = sum >>> 7 & 1;
                            cpu.fC = cpu.fX = (sum >>> 8) & 1;
                            sum &= 0xFF;
                            cpu.fV = ((src ^ sum) & (dst ^ sum)) >>> 7 & 1;
                            //Writing	
                            cpu.WriteByteFunc(cpu.A[rx], sum);
                            cpu.clock_cycles += 18;
                            break;
                        case 0x00000001:
                            cpu.A[ry] -= 2;
                            src = cpu.ReadWordFunc(cpu.A[ry]);
                            cpu.A[rx] -= 2;
                            dst = cpu.ReadWordFunc(cpu.A[rx]);

                            sum = src + dst + cpu.fX;
                            cpu.fN = sum >>> 15 & 1;
                            cpu.fC = cpu.fX = (sum >>> 16) & 1;
                            sum &= 0xFFFF;
                            cpu.fV = ((src ^ sum) & (dst ^ sum)) >>> 15 & 1;

                            cpu.WriteWordFunc(cpu.A[rx], sum);
                            cpu.clock_cycles += 18;
                            break;
                        case 0x00000002:
                            // The long memory form lowers each address register by 4 before its
                            // read; the result overwrites the destination long at A[rx].
                            cpu.A[ry] -= 4;
                            src = cpu.ReadLongFunc(cpu.A[ry]);
                            cpu.A[rx] -= 4;
                            dst = cpu.ReadLongFunc(cpu.A[rx]);

                            sum = src + dst + cpu.fX;
                            cpu.fV = ((src ^ sum) & (dst ^ sum)) >>> 31 & 1;
                            cpu.fN = sum >>> 31 & 1;
                            cpu.fC = cpu.fX = ((((src & 1) + (dst & 1) + cpu.fX) >>> 1) + (dst >>> 1) + (src >>> 1)) >>> 31 & 1;

                            cpu.WriteLongFunc(cpu.A[rx], sum);
                            cpu.clock_cycles += 30;
                            break;
                    }
                    break;
            }
            // Size value 3 matches no case: sum stays 0, so fnZ and the registers are unchanged
            // and no cycles are added.
            cpu.fnZ |= sum;
        }

        #endregion

        #region ADDQ

        private static void ADDQ_D_B(M68K cpu)
        {
            // Adds a constant 1-8 from bits 9-11 of OC into the low byte of D[bits 0-2].
            // Subtracting 1, masking to 3 bits and adding 1 turns field 0 into 8 and keeps 1-7:
            // field 0 gives (-1 & 7) + 1 = 8, field 3 gives 2 + 1 = 3. Bits above bit 11 drop out
            // in the mask.
            int rx = cpu.OC & 7, src = ((((cpu.OC >>> 9) - 1) & 7) + 1), dst = cpu.D[rx] & 0xFF;

            cpu.fnZ = dst + src;
            cpu.fC = cpu.fX = (cpu.fnZ >>> 8) & 1;
            cpu.fN = cpu.fnZ >>> 7 & 1;

            cpu.fnZ &= 0xFF; cpu.fV = ((src ^ cpu.fnZ) & (dst ^ cpu.fnZ)) >>> 7 & 1;

            cpu.D[rx] = (int)((cpu.D[rx] & 0xFFFFFF00) | cpu.fnZ);
            cpu.clock_cycles += 4;
        }

        /// <summary>
        /// Word form; only D's low 16 bits change, and the flag bits come from the 15
        /// and 16 shifts of the unmasked sum.
        /// </summary>
        private static void ADDQ_D_W(M68K cpu)
        {
            int rx = cpu.OC & 7;
            int src = ((((cpu.OC >>> 9) - 1) & 7) + 1);
            int dst = cpu.D[rx] & 0xFFFF;

            cpu.fnZ = dst + src;

            cpu.fC = cpu.fX = (cpu.fnZ >>> 16) & 1;
            cpu.fN = cpu.fnZ >>> 15 & 1;

            cpu.fnZ &= 0xFFFF;
            cpu.fV = ((src ^ cpu.fnZ) & (dst ^ cpu.fnZ)) >>> 15 & 1;

            cpu.D[rx] = (int)((cpu.D[rx] & 0xFFFF0000) | cpu.fnZ);
            cpu.clock_cycles += 4;
        }

        /// <summary>
        /// Long form on the whole of D, with the halved-sum carry and a fixed 8 cycles.
        /// </summary>
        private static void ADDQ_D_L(M68K cpu)
        {
            int rx = cpu.OC & 7,
                src = ((((cpu.OC >>> 9) - 1) & 7) + 1),
                dst = cpu.D[rx];

            cpu.D[rx] = cpu.fnZ = dst + src;

            cpu.fC = cpu.fX = (((src & dst) & 1) + (src >>> 1) + (dst >>> 1)) >>> 31 & 1;
            cpu.fV = ((src ^ cpu.fnZ) & (dst ^ cpu.fnZ)) >>> 31 & 1;
            cpu.fN = cpu.fnZ >>> 31 & 1;

            cpu.clock_cycles += 8;
        }

        /// <summary>
        /// Adds the same 1-8 constant to the whole of A[bits 0-2] without touching any flag.
        /// </summary>
        private static void ADDQ_A(M68K cpu)
        {
            cpu.A[cpu.OC & 7] += ((((cpu.OC >>> 9) - 1) & 7) + 1);
            cpu.clock_cycles += 8;
        }

        /// <summary>
        /// Adds the 1-8 constant to a byte operand read by getEA_OP_8 and writes the result back
        /// through writeEA_8 with the same mode and register.
        /// </summary>
        private static void ADDQ_M_B(M68K cpu)
        {
            int EA_MODE = cpu.OC >> 3 & 7,
                EA = cpu.OC & 7,
                src = ((((cpu.OC >>> 9) - 1) & 7) + 1),
                dst = cpu.getEA_OP_8();

            cpu.fnZ = dst + src;

            cpu.fC = cpu.fX = (cpu.fnZ >>> 8) & 1;
            cpu.fN = cpu.fnZ >>> 7 & 1;

            cpu.fnZ &= 0xFF;
            cpu.fV = ((src ^ cpu.fnZ) & (dst ^ cpu.fnZ)) >>> 7 & 1;

            cpu.writeEA_8(EA_MODE, EA, cpu.fnZ);

            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        private static void ADDQ_M_W(M68K cpu)
        {
            int EA_MODE = cpu.OC >> 3 & 7,
                EA = cpu.OC & 7,
                src = ((((cpu.OC >>> 9) - 1) & 7) + 1),
                dst = cpu.getEA_OP_16();

            cpu.fnZ = dst + src;

            cpu.fC = cpu.fX = (cpu.fnZ >>> 16) & 1;
            cpu.fN = cpu.fnZ >>> 15 & 1;

            cpu.fnZ &= 0xFFFF;
            cpu.fV = ((src ^ cpu.fnZ) & (dst ^ cpu.fnZ)) >>> 15 & 1;

            cpu.writeEA_16(EA_MODE, EA, cpu.fnZ);
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        /// <summary>
        /// Long form with the halved-sum carry; the wrapped sum is written back through writeEA_32.
        /// </summary>
        private static void ADDQ_M_L(M68K cpu)
        {
            int EA_MODE = cpu.OC >> 3 & 7,
                EA = cpu.OC & 7,
                src = ((((cpu.OC >>> 9) - 1) & 7) + 1),
                dst = cpu.getEA_OP_32();

            cpu.fnZ = dst + src;

            cpu.fC = cpu.fX = (((src & dst) & 1) + (src >>> 1) + (dst >>> 1)) >>> 31 & 1;
            cpu.fV = ((src ^ cpu.fnZ) & (dst ^ cpu.fnZ)) >>> 31 & 1;
            cpu.fN = cpu.fnZ >>> 31;

            cpu.writeEA_32(EA_MODE, EA, cpu.fnZ);
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
        }

        #endregion

        #region ADDI

        /// <summary>
        /// Adds the immediate that follows the opcode to the operand in bits 3-5 and 0-2 and writes
        /// the result back; bits 6-7 give the size. The immediate is fetched and PC advanced past
        /// it before getEA_OP_* runs, so the operand's own extension words are read after it. Size
        /// 3 runs no case, so fnZ becomes 0 and only cycles are added.
        /// </summary>
        private static void ADDI(M68K cpu)
        {
            int dst, src, res = 0, size = cpu.OC >> 6 & 3, EA_MODE = cpu.OC >> 3 & 7, EA = cpu.OC & 7;

            switch (size)
            {
                case 0x00000000:
                    // A byte immediate still takes a full word; the byte at PC+1 is its low half,
                    // and PC moves by 2.
                    dst = cpu.FetchOpByteFunc(cpu.PC + 1);
                    cpu.PC += 2;
                    src = cpu.getEA_OP_8();
                    res = src + dst;

                    cpu.fC = cpu.fX = (res >>> 8) & 1;
                    cpu.fN = res >>> 7 & 1;

                    res &= 0xFF;
                    cpu.fV = ((dst ^ res) & (src ^ res)) >>> 7 & 1;

                    cpu.writeEA_8(EA_MODE, EA, res);
                    break;
                case 0x00000001:
                    dst = cpu.FetchOpWordFunc(cpu.PC);
                    cpu.PC += 2;

                    src = cpu.getEA_OP_16();
                    res = src + dst;

                    cpu.fC = cpu.fX = (res >>> 16) & 1;
                    cpu.fN = res >>> 15 & 1;

                    res &= 0xFFFF;
                    cpu.fV = ((dst ^ res) & (src ^ res)) >>> 15 & 1;

                    cpu.writeEA_16(EA_MODE, EA, res);
                    break;
                case 0x00000002:
                    // A long immediate takes 4 bytes, so PC moves by 4 before the operand is
                    // decoded.
                    dst = cpu.FetchOpLongFunc(cpu.PC);
                    cpu.PC += 4;
                    src = cpu.getEA_OP_32();
                    res = src + dst;

                    cpu.fC = cpu.fX = (((dst & src) & 1) + (dst >>> 1) + (src >>> 1)) >>> 31 & 1;
                    cpu.fN = res >>> 31 & 1;

                    cpu.fV = ((dst ^ res) & (src ^ res)) >>> 31 & 1;

                    cpu.writeEA_32(EA_MODE, EA, res);
                    break;
            }
            cpu.clock_cycles += OPCODE_CYCLES[cpu.OC];
            // fnZ receives the masked result for the byte and word cases and the wrapped 32-bit
            // sum for the long case.
            cpu.fnZ = res;
        }
        #endregion
    }
}
