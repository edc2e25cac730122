using Unity.IL2CPP.CompilerServices;
using Phoenix.Machine.CPU.M68000;
using Phoenix.Machine.Genesis;
using Phoenix.Output;
using Phoenix.Machine.Utils;
using System;
using Phoenix.Machine.CPU.Z80;

namespace Phoenix.Machine.CPU.Bus
{
    [Il2CppSetOption(Option.NullChecks, false)]
    [Il2CppSetOption(Option.ArrayBoundsChecks, false)]
    public class Memory68K : IGenesisSaveStateRetriever
    {

        // Memory Constants
        private const int ROMSIZE = 4194304;
        private const int RAMSIZE = 65536;

        // Bios related definitions
        private const int BIOS_GEN_SIZE = 2048;

        // EEPROM related definition
        public const int BYTE = 1;
        public const int WORD = 2;
        public const int LONG = 4;

        public const X24C0x.TYPE EEPROM_TYPE_ONE_WIRE = X24C0x.TYPE.TYPE_X24C02;
        public const X24C0x.TYPE EEPROM_TYPE_TWO_WIRE = X24C0x.TYPE.TYPE_X24C02_2W;
        public const X24C0x.TYPE EEPROM_TYPE_NONE = X24C0x.TYPE.TYPE_NONE;

        private IMachineLogger _logger;
        // Members
        private byte[] wram = new byte[RAMSIZE];
        private byte[] bram;
        public  byte[] rom = new byte[ROMSIZE];

        private byte[] bios_gen;
        private bool bios_init;

        private bool hasSaveRam;
        private bool volatileSaveRam;
        private bool isEeprom;

        private X24C0x.TYPE eepromType;
        private int BRAM_start;
        private int BRAM_end;

        private int romSize;
        private bool sramDirty;

        // EEPROM related
        private int EEPROM_SCL;
        private int EEPROM_SDA;
        private X24C0x eeprom;

        internal bool pagingEnabled;
        private int[] pagingRegisters = new int[8];

        private bool sw;

        public MemByteReader[] READ_MAP_BYTE = new MemByteReader[256];
        public MemWordReader[] READ_MAP_WORD = new MemWordReader[256];
        public MemWriter[] WRITE_MAP_BYTE = new MemWriter[256];
        public MemWriter[] WRITE_MAP_WORD = new MemWriter[256];

        public int z80busreq;
        public int z80busack = 1;
        public int z80reset;
        public int z80bank;

        private int ramMode = 1;
        private int retval;
        private int fake;

        private int nAckRead;

        // Our References
        private Genesis.Genesis console;
        private MemoryZ80 _z80bus;
        private Video.VDP _vdp;


        public Memory68K(IMachineLogger logger, Genesis.Genesis console, Video.VDP vdp, MemoryZ80 busz80)
        {
            _logger = logger;
            this.console = console;
            _vdp = vdp;
            _z80bus = busz80;
            pagingEnabled = false;
            sramDirty = false;
            romSize = 0;
        }

        /* MEMORY READS */

        #region MEMORY READS

        //---ROM BYTE---
        private byte R_ROM_B(int address)
        {
            address &= 0x3FFFFF;

            if (ramMode == 1 || hasSaveRam)
            {
                if (hasSaveRam)
                {
                    if (address >= BRAM_start && address <= BRAM_end)
                    {
                        if (ramMode == 0 && romSize >= BRAM_end)
                            return rom[address];
                        if (isEeprom)
                            return (byte)eeprom.read();

                        address -= BRAM_start;
                        return bram[address];
                    }
                }
                else
                {
                    if ((address & 0xff0000) == 0x200000)
                    {
                        int newBRAM_end = address | 0x3fff;
                        int newBRAM_size = (newBRAM_end - 0x200000) + 1;
                        initBRAM(newBRAM_size, 0x200000, newBRAM_end);
                        console._rom.reinitSRAM(newBRAM_size, 0x200000, newBRAM_end);

                        address -= BRAM_start;
                        if (bram != null)
                            return bram[address];
                    }
                }
            }

            return rom[address];
        }

        //---ROM BYTE FAST---
        private byte R_ROM_B_FAST(int address)
        {
            address &= 0x3FFFFF;
            return rom[address];
        }

        //---ROM BYTE WITH PAGING---
        private byte R_ROM_B_PAGING(int address)
        {
            address &= 0x3FFFFF;

            if (hasSaveRam && ramMode == 1 && address >= BRAM_start && address <= BRAM_end)
            {
                address -= BRAM_start;
                return bram[address];
            }
            else
            {
                return rom[((pagingRegisters[(address & 0x380000) >> 19] & 0x3f) << 19) | (address & 0x7ffff)];
            }

        }

        //---RAM BYTE---
        private byte R_RAM_B(int address)
        {
            return wram[address & 0xFFFF];
        }

        //---BUS BYTE---
        private byte R_BUS_B(int address)
        {
            return (byte)getNextInstr_8(address);
        }

        //---Z80 BYTE--
        private byte R_Z80_B(int address)
        {
            if (z80busack == 1)
				return (byte)getNextInstr_8(address);
			
			int addr = (address & 0x6000);
			
			switch (addr) {
			case 0x0000:
			case 0x2000:
				return _z80bus.read8_68k(address & 0x1FFF);
			case 0x4000:
				return (byte)console._sound.readFM(address & 0x03);
			case 0x6000:
				addr = address & 0xFF00;
				if (addr == 0x7F00) 
					return (byte)illegalMemoryRead(address);
				
				return 0xFF;
			default:
				return (byte)getNextInstr_8(address);
			}

        }

        //---IO BYTE---
        private byte R_IO_B(int address)
        {
            if ((address < 0xA10020))
            {
                return (byte)console.ioRead_8(address & 0xFF);
            }
            else if (address == 0xA11100)
            {
                return (byte)(read_z80_busack());
            }
            else if (address == 0xA130F1)
            {
                return (byte)(ramMode & 1);
            }
            else if (address >= 0xA130F3 && address <= 0xA130FF)
            {
                return (byte)pagingRegisters[(address & 0x0F) >> 1];
            }

            return (byte)getNextInstr_8(address);
        }

        //---VDP BYTE---
        private byte R_VDP_B(int address)
        {
            if ((address & 0xE700E0) == 0xC00000)
                return (byte)_vdp.read_8(address & 0x1F);

            return (byte)illegalMemoryRead(address);
        }

        //---ROM WORD---
        private ushort R_ROM_W(int address)
        {
            if (ramMode == 1 || hasSaveRam)
            {
                if (hasSaveRam)
                {
                    if (address >= BRAM_start && address <= BRAM_end)
                    {
                        if (ramMode == 0 && romSize >= BRAM_end)
                        {
                            address &= 0x3FFFFE;
                            return (ushort)((rom[address] << 8) | rom[address + 1]);
                        }
                        if (isEeprom)
                            return (ushort)eeprom.read();
                        address &= 0x3FFFFF;
                        address -= BRAM_start;
                        return (ushort)((bram[address] << 8) | bram[address + 1]);
                    }
                }
                else
                {
                    if ((address & 0xff0000) == 0x200000)
                    {
                        int newBRAM_end = address | 0x3fff;
                        int newBRAM_size = (newBRAM_end - 0x200000) + 1;
                        initBRAM(newBRAM_size, 0x200000, newBRAM_end);
                        console._rom.reinitSRAM(newBRAM_size, 0x200000, newBRAM_end);
                        if (bram != null)
                        {
                            address -= BRAM_start;
                            address &= 0x3FFFFF;
                            return (ushort)((bram[address] << 8) | bram[address + 1]);
                        }
                    }
                }
            }

            address &= 0x3FFFFE;
            return (ushort)((rom[address] << 8) | rom[address + 1]);
        }

        //---ROM WORD FAST---
        private ushort R_ROM_W_FAST(int address)
        {
            address &= 0x3FFFFE;
            return (ushort)((rom[address] << 8) | rom[address + 1]);
        }

        //---ROM WORD WITH PAGING---
        private ushort R_ROM_W_PAGING(int address)
        {
            if (hasSaveRam && ramMode == 1 && address >= BRAM_start && address <= BRAM_end)
            {
                address &= 0x3FFFFF;
                address -= BRAM_start;
                return (ushort)((bram[address] << 8) | bram[address + 1]);
            }
            else
            {
                address = ((pagingRegisters[(address & 0x380000) >> 19] & 0x3f) << 19) | (address & 0x7fffe);
                return (ushort)((rom[address] << 8) | rom[address + 1]);
            }
        }

        //---RAM WORD---
        private ushort R_RAM_W(int address)
        {
            address &= 0xFFFE;
            return (ushort)((wram[address] << 8) | wram[address + 1]);
        }

        //---BUS WORD---
        private UInt16 R_BUS_W(int address)
		{
            return getNextInstr_16(true);
        }

        //----Z80 WORD----
        private UInt16 R_Z80_W(int address)
        {
			if (z80busack == 1)
				return getNextInstr_16(false);
			
			int addr;

			switch ((address & 0x6000))
			{
			case 0x0000:
			case 0x2000:
				addr = _z80bus.read8_68k(address & 0x1FFF);
				return (ushort)(((addr & 0xff) << 8) | (addr & 0xff));
			case 0x4000:
				addr = console._sound.readFM(address & 0x03);
				return (ushort)(((addr & 0xff) << 8) | (addr & 0xff));
			case 0x6000:
				addr = address & 0xFF00;
				if (addr == 0x7F00)
					return illegalMemoryRead(address);
				return 0xFFFF;
			default:
				return getNextInstr_16(false);
			}

        }

        //---IO WORD---
        private UInt16 R_IO_W(int address)
        {
            if (address < 0xA10020)
                return (ushort)console.ioRead_16(address & 0xFF);

            if (address == 0xA11100)
            {
                int data = read_z80_busack();
                return (ushort)((getNextInstr_16(true) & 0xFCFF) | data << 8 | (data << 9) | (data));
            }

            return getNextInstr_16(true);
        }

        //---VDP WORD---
        private ushort R_VDP_W(int address)
        {
            if ((address & 0xE700E0) == 0xC00000)
                return (ushort)_vdp.read_16(address & 0x1F);

            return illegalMemoryRead(address);
        }

#endregion //MEM READS

        #region MEM WRITES

        //---DUMMY---
        private void W_DUMMY(int address, int value)
        {
        }

        //---ROM BYTE---
        private void W_ROM_B(int address, int value)
        {
            if (hasSaveRam || ramMode == 1)
            {
                if ((volatileSaveRam) && ((address & 0xff0000) == 0x200000) && (address > BRAM_end))
                {
                    int newBRAM_end = address | 0x0f;
                    int newBRAM_size = (newBRAM_end - 0x200000) + 1;

                    var old_bram = (sbyte[])bram.Clone();
                    initBRAM(newBRAM_size, 0x200000, newBRAM_end);
                    volatileSaveRam = true;
                    writeSRAMData(old_bram);
                    console._rom.resizeSRAM(newBRAM_size, newBRAM_end);
                }

                if (address >= BRAM_start && address <= BRAM_end)
                {
                    if (isEeprom)
                    {
                        if (eepromType == X24C0x.TYPE.TYPE_X24C02_2W)
                        {
                            if (address == 0x200000)
                            {
                                EEPROM_SCL = ((value & 0x01) << 1);
                            }
                            if (address == 0x200001)
                            {
                                EEPROM_SDA = (value & 0x01);
                            }
                        }
                        else
                        {
                            EEPROM_SCL = (value & 0x02);
                            EEPROM_SDA = (value & 0x01);
                        }

                        IsSramDirty = true;
                        eeprom.write(EEPROM_SCL, EEPROM_SDA);
                    }
                    else
                    {
                        writeBRAM_8(address, value);
                    }
                }
            }
            else
            {
                if (!hasSaveRam)
                {
                    if ((address & 0xff0000) == 0x200000)
                    {
                        int newBRAM_end = address | 0x0f;
                        int newBRAM_size = (newBRAM_end - 0x200000) + 1;

                        initBRAM(newBRAM_size, 0x200000, newBRAM_end);
                        console._rom.reinitSRAM(newBRAM_size, 0x200000, newBRAM_end);
                        volatileSaveRam = true;
                        writeBRAM_8(address, value);
                    }
                }
            }
        }

        //---RAM BYTE---
        private void W_RAM_B(int address, int value)
        {
            address &= 0xFFFF;
            wram[address] = (byte)(value & 0xFF);
        }

        //---VDP BYTE---
        private void W_VDP_B(int address, int value)
        {
            if ((address & 0xE700E0) == 0xC00000)
            {
                switch (address & 0x1F)
                {
                    case 0x11:
                    case 0x13:
                    case 0x15:
                    case 0x17:
                        console._sound.writeToPSG(value & 0xff);
                        break;

                    default:
                        _vdp.write_8(address & 0x1F, value & 0xff);
                        break;
                }
            }
			else
				illegalMemoryWrite(address);
        }

        //---IO BYTE---
        private void W_IO_B(int address, int value)
        {
            if (address < 0xA10020)
            {
                console.ioWrite_8(address & 0x1F, value & 0xFF);
                return;
            }

            switch (address)
            {
                case 0xA11100: //---Z80 BUS REQuest---
                    write_z80_busreq(value & 0x01);
                    break;

                case 0xA11200: //---Z80 RESET request
                    write_reset_req(value & 0x01);
                    break;

                case 0xA130F1: //---ROM/RAM bank switch---
                    ramMode = value & 0x01;
                    break;

                case 0xA130F3:
                case 0xA130F4:
                case 0xA130F5:
                case 0xA130F6:
                case 0xA130F7:
                case 0xA130F8:
                case 0xA130F9:
                case 0xA130FA:
                case 0xA130FB:
                case 0xA130FC:
                case 0xA130FD:
                case 0xA130FE:
                case 0xA130FF:
                    pagingRegisters[(address & 0x0F) >> 1] = value & 0x3f;
                    break;

                case 0xA13F01: // BIOS ROM init
                    if (!bios_init)
                    {
                        if ((value & 0x01) == 0)
                        {
                            bios_init = true;
                            return;
                        }
                    }
                    else
                    {
                        if ((value & 0x01) == 1)
                        {
                            bios_init = false;
                            disableBios();
                        }
                    }
                    break;
            }
        }

        //---Z80 BYTE---
        private void W_Z80_B(int address, int value)
        {
			if (z80busack != 0)
			{
				dummyWrite();
				return;
			}

			switch ((address & 0x6000))
			{
				case 0x0000:
				case 0x2000:
					_z80bus.write8_68k(address & 0x1FFF, value);
					break;
				case 0x4000:
					console._sound.writeToFM(address & 0x03, value);
					break;
				case 0x6000:
					address &= 0xFF00;
					switch (address)
				{
					case 0x6000:
						write_z80_bank(value & 0x01);
						break;
					case 0x7F00:
						illegalMemoryWrite(address);
						break;
					default:
						dummyWrite();
						break;
				}
					break;
				default:
					break;
			}
        }

        //---ROM WORD---
        private void W_ROM_W(int address, int value)
        {
			address &= 0x3FFFFF;

            if (hasSaveRam || ramMode == 1)
            {
                if ((volatileSaveRam) && ((address & 0xff0000) == 0x200000) && (address > BRAM_end))
                {
                    int newBRAM_end = address | 0x0f;
                    int newBRAM_size = (newBRAM_end - 0x200000) + 1;

                    var old_bram = (sbyte[])bram.Clone();
                    initBRAM(newBRAM_size, 0x200000, newBRAM_end);
                    volatileSaveRam = true;
                    writeSRAMData(old_bram);
                    console._rom.resizeSRAM(newBRAM_size, newBRAM_end);
                }

                if (address >= BRAM_start && address <= BRAM_end)
                {
                    if (isEeprom)
                    {
                        if (eepromType == X24C0x.TYPE.TYPE_X24C02_2W)
                        {
                            if (address == 0x200000)
                            {
                                EEPROM_SCL = ((value & 0x01) << 1);
                            }
                            if (address == 0x200001)
                            {
                                EEPROM_SDA = (value & 0x01);
                            }
                        }
                        else
                        {
                            EEPROM_SCL = (value & 0x02);
                            EEPROM_SDA = (value & 0x01);
                        }

                        IsSramDirty = true;
                        eeprom.write(EEPROM_SCL, EEPROM_SDA);
                    }
                    else
                    {
                        writeBRAM_16(address, value);
                    }
                }
            }
            else
            {
                if (!hasSaveRam)
                {
                    if ((address & 0xff0000) == 0x200000)
                    {
                        int newBRAM_end = address | 0x0f;
                        int newBRAM_size = (newBRAM_end - 0x200000) + 1;

                        initBRAM(newBRAM_size, 0x200000, newBRAM_end);
                        console._rom.reinitSRAM(newBRAM_size, 0x200000, newBRAM_end);
                        volatileSaveRam = true;
                        writeBRAM_16(address, value);
                    }
                }
            }
        }

        //---RAM WORD---
        private void W_RAM_W(int address, int value)
        {
			address &= 0xfffe;
			wram[address] = (byte)((value >> 8) & 0xFF);
			wram[address+1] = (byte)(value & 0xFF);
        }

        //---VDP WORD---
        private void W_VDP_W(int address, int value)
        {
			if ((address & 0xE700E0) == 0xC00000)
			{
				switch (address & 0x1f)
				{
					case 0x10:
					case 0x12:
					case 0x14:
					case 0x16:
                        console._sound.writeToPSG(value & 0xff);
						break;

					default:
						_vdp.write_16(address & 0x1f, value & 0xffff);
						break;
				}
			}
			else
				illegalMemoryWrite(address);
        }

        //---IO WORD---
        private void W_IO_W(int address, int value)
        {
			if (address < 0xA10020)
			{
                console.ioWrite_16(address & 0x1F, value & 0xffff);
				return;
			}

			switch (address)
			{
				case 0xA11100: //---Z80 BUS REQuest---
					write_z80_busreq((value >> 8) & 0x01);
					break;

				case 0xA11200: //---Z80 RESET request
					write_reset_req((value >> 8) & 0x01);
					break;
			}
        }

        //---Z80 WORD---
        private void W_Z80_W(int address, int value)
        {
			if (z80busack == 1)
			{
				dummyWrite();
				return;
			}
			
			switch ((address & 0x6000))
			{
				case 0x0000:
				case 0x2000:
					_z80bus.write8_68k(address & 0x1FFF, (value >> 8) & 0xFF);
					break;
				case 0x4000:
					console._sound.writeToFM(address & 0x03, (value >> 8) & 0xFF);
					break;
				case 0x6000:
					address &= 0x7F00;
					switch (address)
					{
						case 0x6000:
							write_z80_bank((value >> 8) & 0x01);
							break;
						case 0x7F00:
							illegalMemoryWrite(address);
							break;
						default:
							dummyWrite();
							break;
					}
					break;
				default:
					break;
			}
		}

        //---------- Main Memory Functions ----------- //
        public void reset()
        {
            int a;

            for (a = 0; a < wram.Length; a++)
                wram[a] = 0;

            for (a = 0; a < rom.Length; a++)
                rom[a] = 0;

            retval = 0;
            fake = 0;
            z80busreq = z80reset = 0;
            z80busack = 1;
            z80bank = 0;
            ramMode = 0;
            pagingEnabled = false;
            sramDirty = false;
            buildMemoryMap();
        }

        public void softReset()
        {
            for (int a = 0; a < wram.Length; a++)
                wram[a] = 0;

            // HW-WISE SKIP LOADING SRAM

            retval = 0;
            fake = 0;
            z80busreq = z80reset = 0;
            z80busack = 1;
            z80bank = 0;
            ramMode = 0;
            pagingEnabled = rom.Length > ROMSIZE;
            sramDirty = false;

            hasSaveRam = console._rom.saveRamInHeader(rom);
        }

        #endregion // MEM WRITES

        /* SAVESTATE FUNCTIONS */
        #region SAVESTATE FUNCTIONS

        public int StateSize
        {
            get { return (RAMSIZE + 21 + (8 * 4)); }
        }

        public void RetrieveState(sbyte[] buffer, int offset, int length)
        {
            if (buffer == null || offset < 0 || length < 0 || buffer.Length < (offset + length))
                return;

            int index = offset;
            Buffer.BlockCopy(wram, 0, buffer, offset, RAMSIZE);
            index += RAMSIZE;
            EmulatorUtils.IntToByteArray(buffer, z80busreq, index); index += 4;
            EmulatorUtils.IntToByteArray(buffer, z80reset, index); index += 4;
            EmulatorUtils.IntToByteArray(buffer, z80busack, index); index += 4;
            EmulatorUtils.IntToByteArray(buffer, z80bank, index); index += 4;
            EmulatorUtils.IntToByteArray(buffer, ramMode, index); index += 4;
            EmulatorUtils.BoolToByteArray(buffer, pagingEnabled, index); index += 1;

            for (int i = 0; i < 8; i++)
            {
                EmulatorUtils.IntToByteArray(buffer, pagingRegisters[i], index);
                index += 4;
            }
        }

        public void RestoreState(sbyte[] buffer, int offset)
        {
            if (buffer == null || offset < 0 || buffer.Length < offset)
                return;

            int index = offset;
            Buffer.BlockCopy(buffer, offset, wram, 0, RAMSIZE);
            index += RAMSIZE;
            z80busreq = EmulatorUtils.IntFromByteArray(buffer, index); index += 4;
            z80reset = EmulatorUtils.IntFromByteArray(buffer, index); index += 4;
            z80busack = EmulatorUtils.IntFromByteArray(buffer, index); index += 4;
            z80bank = EmulatorUtils.IntFromByteArray(buffer, index); index += 4;
            ramMode = EmulatorUtils.IntFromByteArray(buffer, index); index += 4;
            pagingEnabled = EmulatorUtils.BoolFromByteArray(buffer, index); index += 1;

            for (int i = 0; i < 8; i++)
            {
                pagingRegisters[i] = EmulatorUtils.IntFromByteArray(buffer, index);
                index += 4;
            }
        }

        #endregion //SAVESTATE FUNCTIONS

        /* FUNCTIONS */
        #region FUNCTIONS

        public void buildMemoryMap()
        {
            for (int i = 0; i <= 255; i++)
            {
                READ_MAP_BYTE[i] = decode_readByte(i);
                READ_MAP_WORD[i] = decode_readWord(i);
                WRITE_MAP_BYTE[i] = decode_writeByte(i);
                WRITE_MAP_WORD[i] = decode_writeWord(i);
            }
        }

        public void rebuildRomMap()
        {
            for (int i = 0; i <= 63; i++)
            {
                this.READ_MAP_BYTE[i] = decode_readByte(i);
                this.READ_MAP_WORD[i] = decode_readWord(i);
            }
        }

        public byte readByte(int address)
        {
            address &= 0xFFFFFF;
            return READ_MAP_BYTE[(address >> 16)].Invoke(address);
        }

        public ushort readWord(int address)
        {
            address &= 0xFFFFFF;
            return READ_MAP_WORD[(address >> 16)].Invoke(address);
        }

        public int readLong(int address)
        {
            address &= 0xFFFFFF;
            return (READ_MAP_WORD[(address >> 16)].Invoke(address) << 16 | READ_MAP_WORD[(address >> 16)].Invoke(address + 2));
        }

        public int fetchOpByte(int PC)
        {
            PC &= 0xFFFFFF;
            if ((PC & 0xc00000) == 0 && !pagingEnabled)
                return rom[PC] & 0xFF;

            return READ_MAP_BYTE[((PC >> 16) & 0xFF)].Invoke(PC);
        }

        public int fetchOpWord(int PC)
        {
            PC &= 0xFFFFFF;
            if ((PC & 0xc00000) == 0 && !pagingEnabled) // Ignore CPU READ 4 LRG ROM
                return (rom[PC] & 0xFF) << 8 | (rom[PC + 1]) & 0xFF;

            return READ_MAP_WORD[((PC >> 16) & 0xFF)].Invoke(PC);
        }

        public int fetchOpLong(int PC)
        {
            PC &= 0xFFFFFF;
            if ((PC & 0xc00000) == 0 && !pagingEnabled) // Ignore CPU READ 4 LRG ROM
                return (rom[PC] & 0xFF) << 24 | (rom[PC + 1] & 0xFF) << 16 | (rom[PC + 2] & 0xFF) << 8 | (rom[PC + 3]) & 0xFF;

            return readLong(PC);
        }

        #region REGION DECODERS

        public MemByteReader decode_readByte(int address)
        {
            switch ((address >> 4) & 0x0F)
            {
                case 0x00: // - (ROM First 64 KB)
                case 0x01: // - (ROM)
                case 0x03: // ''
                    if (pagingEnabled)
                        return R_ROM_B_PAGING;
                    return R_ROM_B_FAST;

                case 0x02: // - (ROM Expanded)
                    if (pagingEnabled)
                        return R_ROM_B_PAGING;
                    return R_ROM_B;

                case 0x04: // Unused
                case 0x05: // Unused
                case 0x06: // Unused
                case 0x07: // Unused
                    return R_BUS_B;

                case 0xA:
                    switch (address & 0xF)
                    {
                        case 0x00: // I/O Z80
                            return R_Z80_B;

                        case 0x01: // I/O Controls
                            return R_IO_B;

                        default:
                            return R_BUS_B;
                    }

                case 0x0B: //Unused
                    return R_BUS_B;

                case 0x0C: // VDP Ports
                case 0x0D: // ''
                    return R_VDP_B;

                case 0x0E: // RAM
                case 0x0F: // ''
                    return R_RAM_B;

                default:
#if DEBUG
                    _logger.Log(LOG_LEVEL.INFO, String.Format("{0} : 68k  Unhandled Memory Read -- {1}", System.DateTime.Now.TimeOfDay, address.ToString("X")));
#endif
                    return R_BUS_B;
            }
        }

        public MemWordReader decode_readWord(int address)
        {
            address &= 0xffffff;
            switch ((address >> 4) & 0x0F)
            {
                case 0x00: // - (ROM First 64 KB)
                case 0x01: // - (ROM)
                case 0x03: // ''
                    if (pagingEnabled)
                        return R_ROM_W_PAGING;
                    return R_ROM_W_FAST;

                case 0x02: // - (ROM Expanded)
                    if (pagingEnabled)
                        return R_ROM_W_PAGING;
                    return R_ROM_W;

                case 0x04: // Unused
                case 0x05: // Unused
                case 0x06: // Unused
                case 0x07: // Unused
                    return R_BUS_W;

                case 0xA:
                    switch (address & 0xF)
                    {
                        case 0x00: // Z80 I/O
                            return R_Z80_W;

                        case 0x01: // I/O Controls
                            return R_IO_W;

                        default:
                            return R_BUS_W; // Fake I/O
                    }

                case 0x0B: //Unused
                    return R_BUS_W;

                case 0x0C: // VDP Ports
                case 0x0D: // ''
                    return R_VDP_W;

                case 0x0E: // RAM
                case 0x0F: // ''
                    return R_RAM_W;

                default:
#if DEBUG
                    _logger.Log(LOG_LEVEL.INFO, String.Format("{0} : 68k  Unhandled Memory Read -- {1}", System.DateTime.Now.TimeOfDay, address.ToString("X")));
#endif
                    return R_BUS_W;
            }
        }

        public void writeByte(int address, int value)
        {
            WRITE_MAP_BYTE[address >> 16 & 0xFF].Invoke(address & 0xFFFFFF, value);
        }

        public void writeWord(int address, int value)
        {
            WRITE_MAP_WORD[address >> 16 & 0xFF].Invoke(address & 0xFFFFFF, value);
        }

        public void writeLong(int address, int value)
        {
            WRITE_MAP_WORD[((address >> 16) & 0xFF)].Invoke((address) & 0xFFFFFF, (value >> 16) & 0xffff);
            WRITE_MAP_WORD[((address + 2 >> 16) & 0xFF)].Invoke((address + 2) & 0xFFFFFF, value & 0xffff);
        }

        public MemWriter decode_writeByte(int address)
        {
            address &= 0xFFFFFF;
            switch ((address >> 4) & 0x0F)
            {
                case 0x00: // - (ROM First 64 KB)
                case 0x01: // - (ROM)
                case 0x02: // - (ROM Expanded)
                case 0x03: // ''
                    return W_ROM_B;
                case 0xA:
                    switch (address & 0xF)
                    {
                        case 0x00: // Z80 I/O
                            return W_Z80_B;

                        case 0x01: // I/O Controls
                            return W_IO_B;

                        default:
                            return W_DUMMY;
                    }

                case 0x0C: // VDP
                case 0x0D: // ''
                    return W_VDP_B;


                case 0x0E: // RAM
                case 0x0F: // ''
                    return W_RAM_B;

                default:
#if DEBUG
                    _logger.Log(LOG_LEVEL.INFO, String.Format("{0} : 68k  Unhandled Memory WRITE -- {1}", System.DateTime.Now.TimeOfDay, address.ToString("X")));
#endif
                    return W_DUMMY;
            }
        }

        public MemWriter decode_writeWord(int address)
        {
            switch ((address >> 4) & 0x0F)
            {
                case 0x00: // - (ROM First 64 KB)
                case 0x01: // - (ROM)
                case 0x02: // - (ROM Expanded)
                case 0x03: // ''
                    return W_ROM_W;
                case 0xA:
                    switch ((address & 0xF))
                    {
                        case 0x00: // Z80 I/O
                            return W_Z80_W;

                        case 0x01: // I/O Controls
                            return W_IO_W;

                        default:
                            return W_DUMMY;
                    }

                case 0x0C: // VDP
                case 0x0D: // ''
                    return W_VDP_W;

                case 0x0E: // RAM
                case 0x0F: // ''
                    return W_RAM_W;

                default:
#if DEBUG
                    _logger.Log(LOG_LEVEL.INFO, String.Format("{0} : 68k  Unhandled Memory WRITE -- {1}", System.DateTime.Now.TimeOfDay, address.ToString("X")));
#endif
                    return W_DUMMY;
            }
        }

        #endregion // REGION DECODERS

        //-- ADDITIONAL WRITE --
        public void writeRam_8(int address, int value)
        {
            address &= 0xFFFF;
            wram[address] = (byte)(value & 0xff);
        }

        //-- ADDITIONAL READ --
        public int readRom_8(int address)
        {
            address &= 0x3FFFFF;

            if (hasSaveRam && (ramMode == 1 && address >= BRAM_start && address <= BRAM_end))
            {
                if (isEeprom)
                {
                    return eeprom.read();
                }
                else
                {
                    address -= BRAM_start;
                    return bram[address] & 0xff;
                }
            }

            return rom[address] & 0xff;
        }

        #region ROM RELATED 

        public bool IsSramDirty
        {
            get { return sramDirty; }
            set { sramDirty = value; }
        }

        public void writeBRAM_8(int address, int value)
        {
            IsSramDirty = true;
            address -= BRAM_start;
            bram[address] = (byte)(value & 0xFF);
        }

        public void writeBRAM_16(int address, int value)
        {
            IsSramDirty = true;
            address -= BRAM_start;
            bram[address++] = (byte)((value >> 8) & 0xFF);
            bram[address] = (byte)(value & 0xFF);
        }

        public void writeRomData(sbyte[] filebuffer)
        {
            if (filebuffer == null)
                return;

            if (filebuffer.Length > ROMSIZE) // > 4MB  ROM
            {
                if (!pagingEnabled)
                {
                    pagingEnabled = true;
                    rebuildRomMap();
                }

                for (int i = 0; i < pagingRegisters.Length; i++)
                    pagingRegisters[i] = i;

                rom = new byte[filebuffer.Length];
            }
            else
            {
                if (pagingEnabled)
                {
                    pagingEnabled = false;
                    rebuildRomMap();
                }

                if (rom.Length > ROMSIZE)
                    rom = new byte[ROMSIZE];
            }

            romSize = filebuffer.Length;
            Buffer.BlockCopy(filebuffer, 0, rom, 0, filebuffer.Length);
            patchBios();
        }

        public void writeSRAMData(sbyte[] buffer)
        {
            if (buffer == null)
                return;

            if (bram == null || (buffer.Length > bram.Length))
                initBRAM(buffer.Length, BRAM_start, (BRAM_start + buffer.Length - 1));

            if (isEeprom)
                eeprom.Ram = buffer;
            else
                Buffer.BlockCopy(buffer, 0, bram, 0, buffer.Length);
        }

        public void initBRAM(int bramSize, int bramStart, int bramEnd)
        {
            if (bramSize <= 0)
            {
                bram = null;
                BRAM_start = BRAM_end = 0;
                hasSaveRam = false;
                isEeprom = false;
                volatileSaveRam = false;
            }
            else
            {
                bram = new byte[bramSize];
                BRAM_start = bramStart;
                BRAM_end = bramEnd;
                hasSaveRam = true;
                volatileSaveRam = false;
            }
        }

        public void patchBios()
        {
            if (bios_gen != null)
            {
                byte tmp;
                for (int i = 0; i < bios_gen.Length; i++)
                {
                    tmp = rom[i];
                    rom[i] = bios_gen[i];
                    bios_gen[i] = tmp;
                }
            }
        }

        public void disableBios()
        {
            if (bios_gen != null)
            {
                byte tmp;
                for (int i = 0; i < bios_gen.Length; i++)
                {
                    tmp = bios_gen[i];
                    bios_gen[i] = rom[i];
                    rom[i] = tmp;
                }
            }
        }

        public void initEEPROM(X24C0x.TYPE type)
        {
            eepromType = type;
            isEeprom = true;
            eeprom = new X24C0x(type);
            eeprom.reset();
        }

        public void noEEPROM()
        {
            eepromType = X24C0x.TYPE.TYPE_NONE;
            isEeprom = false;
        }

        public void getSRAMData(sbyte[] buffer)
        {
            if (buffer == null)
                return;

            if (isEeprom)
                Buffer.BlockCopy(eeprom.Ram, 0, buffer, 0, buffer.Length);
            else
                Buffer.BlockCopy(bram, 0, buffer, 0, buffer.Length);
        }

        #endregion

        #region MISC 

        public byte getNextInstr_8(int address)
        {
            return (byte)((address & 0x1) != 0 ? 0x4E : 0x71);
        }

		public UInt16 getNextInstr_16(bool MSBonly)
		{
            return MSBonly ? (UInt16)0x4E00 : (UInt16)0x4E71;
		}

		public UInt16 illegalMemoryRead(int address)
		{
			return 0;
		}

		public void illegalMemoryWrite(int address)
		{
		}

        public void dummyWrite()
        {
        }

		public int read_z80_busack()
		{
			int ret = z80busack & 1;
			if (nAckRead > 10)
			{
				ret ^= 1;
			}
			nAckRead++;
			return ret;
		}

		public void write_z80_busreq(int state)
		{
			z80busreq = state & 1;
			z80busack = (1 ^ (z80busreq & z80reset)) & 1;
			if (z80busreq == 0 && z80reset == 1)  
			{
				console.z80.run(32, 0);
			}
			
			nAckRead = 0;
		}

		public void write_reset_req(int state)
		{
			z80reset = state & 1;
			z80busack = (1 ^ (z80busreq & z80reset)) & 1;
			if (z80reset == 0)  
			{
				console._sound._fm.reset();
				console.z80.reset();
			}
			nAckRead = 0;
		}

		public void write_z80_bank(int state)
		{
			z80bank = ((z80bank >> 1) | ((state & 1) << 23)) & 0xFF8000;
		}

		public int z80_read_banked(int address)
		{
			int addr = (address >> 21) & 7;
			
			switch (addr)
			{
			case 0x00:
			case 0x01:
				return readRom_8(address);
			case 0x02:
			case 0x03:
				if ((address & 1) == 0) { return 0xFF; }
				return 0x00;
			case 0x04:
				return 0xFF;
			case 0x05:
				if (address <= 0xA0FFFF) { return 0xFF; }
				
				addr = ((address >> 8) & 0xFF);
				
				switch (addr)
				{
					case 0x00:
						if (address <= 0xA1001F) { return console.ioRead_8((address >> 1) & 0x0F); }
						if ((address & 1) == 0) { return 0xFF; }
						return 0x00;
					case 0x10:
					case 0x12:
					case 0x13:
					case 0x20:
					case 0x30:
						if ((address & 1) == 0) { return 0xFF; }
						return 0x00;
					case 0x11:
						return 0xFF;
					default:
						return 0xFF;
				}
			
			case 0x06:
				if ((address & 0xE700e0) == 0xC00000)
				{
					addr = (address & 0x1F);
					switch (addr)    
					{
						case 0x04:
						case 0x06:
							return ((0xFC | console._vdp.read_8(address & 0x1F))) & 0xFF;
						case 0x10:
						case 0x11:
						case 0x12:
						case 0x13:
						case 0x14:
						case 0x15:
						case 0x16:
						case 0x17:
							return 0xFF;
						case 0x18:
						case 0x19:
						case 0x1A:
						case 0x1B:
						case 0x1C:
						case 0x1D:
						case 0x1E:
						case 0x1F:
							if ((address & 1) == 0) { return 0xFF; }
							return 0x00;
						default:
							return console._vdp.read_8(address & 0x1F);
					}
				}
				
				return 0xFF;
			case 0x07:
				return 0xFF;
			default:
				return 0xFF;
			}
		}

		public void z80_write_banked(int address, int data)
		{
			int addr = ((address >> 21) & 7);
			
			switch (addr)
			{
				case 0x00:
				case 0x01:
				case 0x02:
				case 0x03:
					break;
					
				case 0x04:
					break;
				
				case 0x05:
					if (address <= 0xA0FFFF) { break; }
					
					addr = ((address >> 8) & 0xFF);
					switch (addr)
				{
					case 0x00:
						if (address <= 0xA1001F) 
							console.ioWrite_8((address >> 1) & 0x0F, data);
						break;
					
					case 0x10:
						break;
					
					case 0x11:
						if ((address & 1) != 0) { break; }
						write_z80_busreq(data & 1);
						break;
					
					case 0x12:
						if ((address & 1) != 0) { break; }
						write_reset_req(data & 1);
						break;
					
					case 0x13:
						break;
					case 0x20:
						break;
					
					default:
						break;
				}
					break;
				case 0x06:
					if ((address & 0xE700E0) == 0xC00000)
					{
						addr = (address & 0x1F);
						switch (addr)    
						{
							case 0x00:
							case 0x01:
							case 0x02:
							case 0x03:
							case 0x04:
							case 0x05:
							case 0x06:
							case 0x07:
								console._vdp.write_8(address & 0x1F, data & (0xFF00 | data & 0xFF));
								break;

							case 0x10:
							case 0x12:
							case 0x14:
							case 0x16:
								break;
							
							case 0x11:
							case 0x13:
							case 0x15:
							case 0x17:
                                console._sound.writeToPSG(data);
                                break;
							
							case 0x18:
							case 0x19:
							case 0x1A:
							case 0x1B:
							case 0x1C:
							case 0x1D:
							case 0x1E:
							case 0x1F:
								break;
						}
						return;
					}
					return;
					
				case 0x07:
					writeRam_8(address, data);
					return;
			}
		}
        #endregion // MISC
        #endregion // FUNCTIONS
    }  // end class
}  // end namespace
