/*
 * Loads a Genesis cartridge image from raw bytes and keeps its save data on disk. Input is either
 * a plain image, an SMD image interleaved in 16 KiB blocks, or an encrypted LZSS-compressed
 * container, chosen by DecodeRom. loadROMData hands the bytes to loadROM. loadROM gets a flat
 * image, then decodeHeader parses the 512-byte header region and sets up backup RAM or EEPROM.
 * loadROM then checks the checksum, applies the per-CRC EEPROM table, writes the image into
 * console memory and picks the region mode. State slots and SRAM are stored under SaveSlotDir plus
 * the trimmed ROM name. They are XOR-scrambled with a key stream seeded from rom_crc32, so a ROM
 * must be loaded before any save path or scramble gives meaningful results.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Phoenix.Machine.Utils.Interface;
using Phoenix.Machine.Genesis;
using Phoenix.Output;

namespace Phoenix.Machine.Utils
{
    /// <summary>
    /// Header fields are kept twice: as trimmed strings or uppercase hex for display, and as parsed
    /// integers for the emulator. The decryption key cursor is static, so it is shared by every
    /// instance.
    /// </summary>
    public class RomManager : IRomManager
    {
        /// <summary>
        /// Count of numbered save-state slots, which index hasSaveState and SaveStateInfo from 0 to
        /// 9. Slot numbers below it get a leading zero in file names.
        /// </summary>
        public const int NUM_STATES = 10;
        /// <summary>
        /// loadROM casts these values straight to X24C0x.TYPE, so they must match that enum's
        /// numbering.
        /// </summary>
        public const int EEPROM_TYPE_X24C01 = 1;
        public const int EEPROM_TYPE_X24C02 = 2;
        
        /// <summary>
        /// Both enums are filled from 32-bit integers in the encrypted container header and are
        /// only stored, never acted on here.
        /// </summary>
        private enum BramType { Bram_None, Bram_Normal, Bram_EEPROM1, Bram_EEPROM2, Bram_EEPROM2_2bit, Bram_Unknown };
        private enum GameRegion { Region_USA, Region_JAP, Region_EUR, Region_UKN };
        
        /// <summary>
        /// romLoaded turns true only at the end of a successful loadROM. checkState relies on it to
        /// decide whether to probe slot files.
        /// </summary>
        public bool   romLoaded;
        public bool   validRom;
        public string ROM_MACHINE;
        public string ROM_COPYRIGHT;
        public string ROM_GAME_NAME_D;
        public string ROM_GAME_NAME_O;
        public string ROM_PRODUCT_TYPE;
        public string ROM_PRODUCT_CODE;
        public string ROM_CHECKSUM;
        public string ROM_IO_SUPPORT;
        public string ROM_START_ADDRESS;
        public string ROM_END_ADDRESS;
        public string RAM_START_ADDRESS;
        public string RAM_END_ADDRESS;
        public string RAM_EXTERNAL_DATA;
        public string ROM_MODEM_DATA;
        public string ROM_MEMO;
        public string ROM_COUNTRY_CODES;
        /// <summary>
        /// rom_checksum holds the header value until auto-fix replaces it with the computed sum.
        /// </summary>
        public int    rom_checksum = 0;
        public int    rom_start_address = 0;
        public int    rom_end_address = 0;
        public int    ram_start_address = 0;
        public int    ram_end_address = 0;
        public int    rom_size = 0;
        
        /// <summary>
        /// Each row pairs a CRC32 of the image (bytes from offset 512 on) with an EEPROM type.
        /// loadROM scans the rows in order, stops at the first match, and overrides whatever backup
        /// RAM decodeHeader derived.
        /// </summary>
        private readonly uint[,] ROM_W_EEPROM =
        {
            {0x1858015F, EEPROM_TYPE_X24C01},
            {0x0F89AD58, EEPROM_TYPE_X24C01},
            {0x048B5185, EEPROM_TYPE_X24C01},
            {0xC0ADCDCA, EEPROM_TYPE_X24C02},
            {0x3D0B5A18, EEPROM_TYPE_X24C02},
            {0x3A6F4EE4, EEPROM_TYPE_X24C02},
            {0x5861A781, EEPROM_TYPE_X24C02},
            {0x8D57B8C1, EEPROM_TYPE_X24C02}
        };
        
        /// <summary>
        /// Also seeds scrambleState. While it is zero, save data is written and read unscrambled.
        /// </summary>
        private int rom_crc32 = 0;       // CRC32
        
        /// <summary>
        /// After decodeHeader, bram_start is even and bram_end is odd, so bram_size = bram_end -
        /// bram_start + 1 counts a whole number of byte pairs.
        /// </summary>
        public int bram_size   = 0;
        public int bram_start  = 0;
        public int bram_end    = 0;
        
        /// <summary>
        /// A negative value makes getSramPath use the plain game.brm name instead of a per-slot
        /// file.
        /// </summary>
        private int currentSlot;          // Current slot index bring used in the game
        // Slots indicators
        public bool[]       hasSaveState   = new bool[NUM_STATES];
        // Slots extra info
        public string[]     SaveStateInfo  = new string[NUM_STATES];
        
        public bool hasSaveRam = false;
        
        private int initial_PC  = 0;
        private int initial_SSP = 0;
        
        private string BiosPath_Genesis = "";
        /// <summary>
        /// Every save path is this prefix plus strRomFilename plus "/", so the value needs a
        /// trailing separator. setSaveSlotDir stores its argument unchanged.
        /// </summary>
        private string SaveSlotDir = "states/";
        
        /// <summary>
        /// binsize is the length of the last image written to memory, or of the SMD payload while
        /// de-interleaving.
        /// </summary>
        private int    binsize = 0;
        public bool   isSMD = false;
        
        public bool   correctChecksum = false;
        
        public string strRomFilename = "";
        public string strGameName = "";
        
        private string strRomURL = null;
        private bool   isRomLoading = false;
        
        private Genesis.Genesis console;                      // Pointer to Genesis instance singleton
        private IMachineLogger logger;

        /// <summary>
        /// 4 MiB output buffer for LZSS decoding in decryptROM. It also caps how large a decrypted
        /// image can be.
        /// </summary>
        private const int MAX_ROMSIZE = 4194304;
        private static readonly List<string> SUPPORTED_EXTENSION = new List<string>() { ".bin", ".smd", ".gen", ".zip", ".68k", ".rom"};        
        private static byte[] CLOADER_MAGIC   = new byte[] {0x50, 0x53, 0x43, 0x44, 0x71, 0x89, 0x53, 0x12}; // "PSCDq.S."
        private static byte[] CLOADER_SFFDESC = new byte[] {0x50, 0x53, 0x43, 0x53, 0x28, 0x05, 0x19, 0x79}; // "PSCS(..y"
            
        /// <summary>
        /// Key bytes are stored after passing through MK, and scramble turns each back with UK
        /// before use. The array length sets where keyPos wraps.
        /// </summary>
        private byte[] DEC_KEY = { (byte)MK (0x58), (byte)MK (0x58), (byte)MK (0x58), (byte)MK (0x58), (byte)MK (0x58), (byte)MK (0x58), (byte)MK (0x58), (byte)MK (0x58), (byte)MK (0x58), (byte)MK (0x58), (byte)MK (0x58), (byte)MK (0x58), (byte)MK (0x58) };
        /// <summary>
        /// Static, so all instances share one cursor. resetEncoder must run before each scrambled
        /// stream, or the key stream continues from wherever the last one stopped.
        /// </summary>
        private static int keyPos = 0;
        private static uint keyEnc = 0;
        const uint    KeyChecksum = 0x72345617;
        const uint    KeyEncoder  = 0x75A3BD72;

        /// <summary>
        /// Leaves the header string fields null. They only get values from reset or decodeHeader.
        /// </summary>
        public RomManager(IMachineLogger _logger, Genesis.Genesis _console)
        {
            console = _console;
            logger  = _logger;
            isRomLoading = false;
            currentSlot = -1;
        }
        
        /// <summary>
        /// Clears header info, sizes, CRC and slot index. It does not touch hasSaveRam,
        /// correctChecksum, validRom, strRomFilename, strGameName or the slot arrays. loadROMData
        /// and decodeHeader reset some of those themselves.
        /// </summary>
        public void reset() {
            ROM_MACHINE           = "";
            ROM_COPYRIGHT         = "";
            ROM_GAME_NAME_D       = "";
            ROM_GAME_NAME_O       = "";
            ROM_PRODUCT_TYPE      = "";
            ROM_PRODUCT_CODE      = "";
            ROM_CHECKSUM          = "";
            ROM_IO_SUPPORT        = "";
            ROM_START_ADDRESS     = "";
            ROM_END_ADDRESS       = "";
            RAM_START_ADDRESS     = "";
            RAM_END_ADDRESS       = "";
            RAM_EXTERNAL_DATA     = "";
            ROM_MODEM_DATA        = "";
            ROM_MEMO              = "";
            ROM_COUNTRY_CODES     = "";
            rom_checksum          = 0;
            rom_start_address     = 0;
            rom_end_address       = 0;
            ram_start_address     = 0;
            ram_end_address       = 0;
            rom_size              = 0;
            bram_size  = bram_start = bram_end = 0;
            romLoaded             = false;
            isSMD                 = false;
            binsize               = 0;
            rom_crc32             = 0;
            currentSlot           = -1;
        }
        
        public int InitialPC {
            get { return initial_PC; }
        }
        public int InitialSSP {
            get { return initial_SSP; }
        }
        public string GameName {
            get { return strGameName; }
        }
        public bool SaveRam {
            get { return hasSaveRam; }
        }
        public bool ROMLoaded
        {
            get
            {
                return romLoaded;
            }
        }
        public int ROMCrc32 {
            get { return rom_crc32; }
        }
        /// <summary>
        /// When true, loadROMData routes the bytes through decryptROM instead of SMD detection.
        /// </summary>
        public bool DecodeRom { get; set; }

        /// <summary>
        /// Turns raw bytes into a flat image, then runs header parsing, checksum, EEPROM table,
        /// memory write, region selection and save loading in that order. Returns romLoaded. An
        /// exception while getting the image returns false at once. A null image or a rejected
        /// header also gives false, but the null case still sets strGameName from the file name.
        /// </summary>
        private bool loadROM(sbyte[] data, bool decode)
        {
            string[] names = new string[2];
            names[0] = names[1] ="";
            sbyte[] filebuffer = null;
            
            try {
                if (decode) {                    
                    // decryptROM returns null when the LZSS output size does not match the
                    // container. Everything that needs an image is then skipped.
                    filebuffer = decryptROM (data);
                } else {
                    isSMD = is_SMD(data);
                    if (isSMD) {
                        // If decodeRomSMD returns null, the indexing below throws
                        // NullReferenceException. The catch then fails the load.
                        filebuffer = decodeRomSMD(data);
                        StringBuilder sb = new StringBuilder();
                        // The 16 machine-name bytes of the de-interleaved image must contain SEGA.
                        // Otherwise the SMD guess is dropped and the raw bytes are used as they
                        // are.
                        for (int i = 0; i < 16; i++) {
                            sb.Append ((char)filebuffer[0x100 + i]);
                        }
                        // all Genesis games end with SEGA*, except for Dynamite Dux (world)
                        if (!sb.ToString ().ToUpper ().Contains ("SEGA")) {
                            filebuffer = data;
                        }
                    } else {
                        filebuffer = data;
                    }
                }
            } catch (Exception e) {
                logger.Log(e);
                romLoaded = false;
                filebuffer = null;
                strRomFilename = "";
                return false;
            }
            
            if (filebuffer != null)
            {
                // The CRC is taken from a copy made before any patching, so the auto-fix and code
                // patches below never change rom_crc32. decodeHeader has already required more
                // than 512 bytes when Compute runs, so crcLen is positive.
                int fbcrc32Len = 0, crcLen = 0;
                byte[] fbcrc32 = null;
                fbcrc32Len = filebuffer.Length;
                crcLen = fbcrc32Len - 512;
                fbcrc32 = new byte[fbcrc32Len];
                System.Buffer.BlockCopy(filebuffer, 0, fbcrc32, 0, fbcrc32.Length);

                if (!decodeHeader(filebuffer)) {
                    romLoaded = false;
                    return romLoaded;
                }
                
                rom_crc32 = (int)Crc32.Compute(fbcrc32, 512, crcLen);
                
                // Get the ROM ID
                int checksum = getChecksum(filebuffer);
                if (checksum == rom_checksum)
                    correctChecksum = true;
                else
                    correctChecksum = false;

                // Writes the computed sum big-endian into offsets 398 and 399 (0x18E and 0x18F),
                // where decodeHeader read it. For example, 0x1A2B puts 0x1A at 398 and 0x2B at
                // 399. The header area is outside the CRC range, so the CRC stays valid.
                if (console.IsAutoFix && !correctChecksum) {
                    rom_checksum = checksum;
                    filebuffer[398] = (sbyte)((checksum >> 8) & 0xff);
                    filebuffer[399] = (sbyte)( checksum       & 0xff);
                    console._scr.drawOSDMessage("Checksum fixed", 200);
                }
               
                long crc32 = (int)Crc32.Compute(fbcrc32, 512, crcLen);
                // Length of a two-dimensional array counts every element: 8 rows times 2 columns
                // is 16, and halving it gives the row count.
                for (int i = 0; i < ROM_W_EEPROM.Length/2; i++) {
                    if (ROM_W_EEPROM[i, 0] == (uint)crc32) {
                        int type = (int)ROM_W_EEPROM[i, 1];
                        // The matched type's capacity replaces any size decodeHeader computed. The
                        // window is reset to 0x200000 through 0x200001.
                        bram_size = X24C0x.TYPE_CAPACITY((X24C0x.TYPE)type);
                        // some CRC addresses are known and constant (3 instances)                           
                        bram_start = 0x200000;
                        bram_end   = 0x200001;
                        hasSaveRam = true;
                        // Only X24C01 matches call initEEPROM here. X24C02 matches still set the
                        // size, window, hasSaveRam and the EEPROM info flag.
                        if (type != EEPROM_TYPE_X24C02) {
                            console.Mem68K.initEEPROM((X24C0x.TYPE)type);
                        }
                        console.info.setEEPROM(true);
                        
                        // Disabling lock detection
                        switch (crc32) {
                            case 0x1858015F:
                                filebuffer[0x142942] = (sbyte)0x4E;
                                filebuffer[0x142943] = (sbyte)0x71;
                                break;
                            case 0x0F89AD58:
                                filebuffer[0x13FBA0] = (sbyte)0x4E;
                                filebuffer[0x13FBA1] = (sbyte)0x71;
                                break;
                        }
                        break;
                    }
                }
                // this initialization cannot be done before calling initEEPROM
                console.Mem68K.initBRAM(bram_size, bram_start, bram_end);
                // Runs after initBRAM, so the memory map already has its backup RAM window when
                // the ROM bytes land.
                console.Mem68K.writeRomData(filebuffer);
                binsize  = filebuffer.Length;

                // Scans the first three country-code bytes. The first non-space byte becomes the
                // candidate, and a later 'U' overrides it. "JUE" gives 'J' then 'U', so USA. "E  "
                // stays 'E', so Europe. Three spaces leave the default 'U'.
                char c = 'U';
                bool notspace = false;
                for (int i = 0x1F0; i < 0x1F3; i++) {
                    if (!notspace) {
                        if (filebuffer[i] != 0x20) {
                            c = (char)filebuffer[i];
                            notspace = true;
                        }
                    } else {
                        if ((c != 'U') & (filebuffer[i] == 0x55)) {
                            c = 'U';
                        }
                    }
                }

                // Japan prefers the domestic title and every other mode the overseas one. Any code
                // not listed falls to Europe.
                switch (c)
                {
                    case '1':
                    case 'J':
                        console.setMode (Genesis.Genesis.MODE.MODE_JAP);
                        names[0] = ROM_GAME_NAME_D;
                        names[1] = ROM_GAME_NAME_O;
                        break;

                    case '4':
                    case '5':
                    case 'F':
                    case 'U':
                        console.setMode (Genesis.Genesis.MODE.MODE_USA);
                        names[0] = ROM_GAME_NAME_O;
                        names[1] = ROM_GAME_NAME_D;
                        break;

                    case '8':
                    case 'A':
                    case 'B':
                    case 'E':
                    default:
                        console.setMode (Genesis.Genesis.MODE.MODE_EUR);
                        names[0] = ROM_GAME_NAME_O;
                        names[1] = ROM_GAME_NAME_D;
                        break;
                }
                filebuffer = null;
                romLoaded = true;
                // Drops the extension only when a dot follows the first character: "game.bin"
                // becomes "game", while ".bin" and the default "ROM" stay whole.
                int idx = strRomFilename.LastIndexOf('.');
                strRomFilename = strRomFilename.Substring(0, idx > 0 ? idx : strRomFilename.Length);
                // SRAM and slot flags are looked up only after the name is trimmed, because both
                // build their paths from strRomFilename.
                if (this.hasSaveRam) {
                    loadSRAM_PS();
                }
                checkState();
            }
            
            // Keep the best result so far
            string goodname = names[0];
            // A name is accepted when it is longer than 3 characters and fewer than 3 of its
            // characters fall outside letters, digits, space, underscore, comma, period and
            // hyphen. "SONIC 2" leaves 0 such characters and passes.
            Regex rgxGoodName = new Regex(@"[a-zA-Z_0-9 ,.-]");
            if (goodname != "" && goodname.Length > 3 && rgxGoodName.Replace(goodname, "").Length < 3)
                strGameName = goodname;
            else {
                goodname = names[1];
                if (goodname != "" && goodname.Length > 3 && rgxGoodName.Replace(goodname, "").Length < 3)
                    strGameName = goodname;
                else {
                    // Fallback is the trimmed file name with slashes and backslashes removed.
                    strGameName = strRomFilename;
                    strGameName = strGameName.Replace("\\", "");
                    strGameName = strGameName.Replace("/", "");
                }
            }

            return romLoaded;
        }
        /// <summary>
        /// Clears the result flags, copies the bytes bit for bit into signed form, and fixes the
        /// name to "ROM". Saves therefore go under SaveSlotDir plus "ROM/".
        /// </summary>
        public bool loadROMData(byte[] fileContent)
        {
            romLoaded = false;
            correctChecksum = false;

            sbyte[] data = new sbyte[fileContent.Length];
            System.Buffer.BlockCopy(fileContent, 0, data, 0, fileContent.Length);
            strRomFilename = "ROM";
            return loadROM(data, DecodeRom);
        }
        /// <summary>
        /// Parses fixed offsets 0x100 to 0x1FF of the header, and also configures Mem68K's EEPROM
        /// mode. Needs more than 512 bytes. Returns true only when the machine field starts with
        /// SEGA, ignoring case. loadROM may later override the backup RAM set here.
        /// </summary>
        public bool decodeHeader(sbyte[] filebuffer)
        {
            if (filebuffer == null || filebuffer.Length <= 512) {
                return false;
            }
            
            bool notspace = false;
            StringBuilder sbf = new StringBuilder();
            // Machine
            int j = 0x100;
            // Only the machine field skips leading spaces. The other fields are copied raw and
            // trimmed afterwards.
            for (; j < 0x110; j++) {                
                if (!notspace) {
                    if (filebuffer[j] != 0x20)
                        notspace = true;
                }
                if (notspace) {
                    sbf.Append((char)filebuffer[j]);
                }
            }
            ROM_MACHINE = sbf.ToString().Trim();
            sbf.Remove(0, sbf.Length);
            validRom = ROM_MACHINE.ToUpper().StartsWith("SEGA");
            // Copyright Holder and Release Date
            for (j = 0x110; j < 0x120; j++) {
                sbf.Append((char)filebuffer[j]);
            }
            ROM_COPYRIGHT = sbf.ToString().Trim();
            sbf.Remove(0, sbf.Length);
            // Domestic Name - GAME NAME
            for (j = 0x120; j < 0x150; j++) {
                sbf.Append((char)filebuffer[j]);
            }
            ROM_GAME_NAME_D = sbf.ToString().Trim();
            sbf.Remove(0, sbf.Length);
            // Overseas Name - GAME NAME
            for (j = 0x150; j < 0x180; j++) {
                sbf.Append((char)filebuffer[j]);
            }
            ROM_GAME_NAME_O = sbf.ToString().Trim();
            sbf.Remove(0, sbf.Length);
            // Product type - CODE (*) - Product No. MK-1129-50
            for (j = 0x180; j < 0x182; j++) {
                sbf.Append((char)filebuffer[j]);
            }
            ROM_PRODUCT_TYPE = sbf.ToString().Trim();
            sbf.Remove(0, sbf.Length);
            // ROM Version
            for (j = 0x182; j < 0x18E; j++) {
                sbf.Append((char)filebuffer[j]);
            }
            ROM_PRODUCT_CODE = sbf.ToString().Trim();
            sbf.Remove(0, sbf.Length);
            // I/O Support CODES - Korean Hack: IO: JUE*JUE
            for (j = 0x190; j < 0x1A0; j++) {
                sbf.Append((char)filebuffer[j]);
            }
            ROM_IO_SUPPORT = sbf.ToString().Trim();
            sbf.Remove(0, sbf.Length);
            // Korean Version:  PARO001 990313
            // Modem Support:   SEGA     96.11.21  (*)
            for (j = 0x1BC; j < 0x1C8; j++) {
                sbf.Append((char)filebuffer[j]);
            }
            ROM_MODEM_DATA = sbf.ToString().Trim();
            sbf.Remove(0, sbf.Length);
            // Memo
            for (j = 0x1C8; j < 0x1F0; j++) {
                sbf.Append((char)filebuffer[j]);
            }
            ROM_MEMO = sbf.ToString().Trim();
            sbf.Remove(0, sbf.Length);
            // Country Codes
            for (j = 0x1F0; j < 0x200; j++) {
                sbf.Append((char)filebuffer[j]);
            }
            ROM_COUNTRY_CODES = sbf.ToString().Trim();
            sbf.Remove(0, sbf.Length);
            // Checksum            
            // Convert signed byte to unsigned
            rom_checksum = ((filebuffer[0x18E]   & 0xff) << 8) | ((filebuffer[0x18F] & 0xff) & 0xffff);
            ROM_CHECKSUM = rom_checksum.ToString("X").ToUpper();
            // Starting address of ROM
            rom_start_address = ((int)((filebuffer[0x1A0]   <<  24) & 0xFF000000) | 
                                           ((filebuffer[0x1A1]   <<  16) & 0x00FF0000) | 
                                           ((filebuffer[0x1A2]   <<   8) & 0x0000FF00) | 
                                           ((filebuffer[0x1A3]         ) & 0x000000FF));              
            ROM_START_ADDRESS = rom_start_address.ToString("X").ToUpper();

            // Ending address of ROM
            rom_end_address   = ((filebuffer[0x1A4]   & 0xff) << 24) | ((filebuffer[0x1A5]   & 0xff) << 16) | ((filebuffer[0x1A6]   & 0xff) << 8) | (filebuffer[0x1A7]   & 0xff);
            ROM_END_ADDRESS   = rom_end_address.ToString("X").ToUpper();
            
            // Starting address of RAM
            ram_start_address = ((int)((filebuffer[0x1A8]   <<  24) & 0xFF000000) | 
                                          ((filebuffer[0x1A9]   <<  16) & 0x00FF0000) | 
                                          ((filebuffer[0x1AA]   <<   8) & 0x0000FF00) | 
                                          ((filebuffer[0x1AB]         ) & 0x000000FF));              
            RAM_START_ADDRESS = ram_start_address.ToString("X").ToUpper();
            
            // Ending address of RAM
            ram_end_address = ((int)((filebuffer[0x1AC]   <<  24) & 0xFF000000) | 
                                          ((filebuffer[0x1AD]   <<  16) & 0x00FF0000) | 
                                          ((filebuffer[0x1AE]   <<   8) & 0x0000FF00) | 
                                          ((filebuffer[0x1AF]         ) & 0x000000FF)) & 0xFFFFFF;
            RAM_END_ADDRESS = ram_end_address.ToString("X").ToUpper();

            hasSaveRam = false;
            // An "RA" marker declares backup RAM, with 32-bit big-endian start and end addresses
            // at 0x1B4 and 0x1B8.
            if ((filebuffer[0x1B0] == (sbyte)'R') && (filebuffer[0x1B1] == (sbyte)'A')) {
                bram_start = ((filebuffer[0x1B4] & 0xff) << 24) | ((filebuffer[0x1B5] & 0xff) << 16) | ((filebuffer[0x1B6] & 0xff) << 8) | (filebuffer[0x1B7] & 0xff);
                bram_end   = ((filebuffer[0x1B8] & 0xff) << 24) | ((filebuffer[0x1B9] & 0xff) << 16) | ((filebuffer[0x1BA] & 0xff) << 8) | (filebuffer[0x1BB] & 0xff);
                // Example: start 0x200001 and end 0x203FFF. Start drops to 0x200000, end is
                // already odd, so bram_size = 0x203FFF - 0x1FFFFF = 16384.
                if (bram_start < bram_end) {
                    if ((bram_start & 1) > 0) {
                        bram_start -= 1        ;    // always an even number
                    }
                    if ((bram_end & 1) == 0) {
                        bram_end += 1;              // always an odd number
                    }            
                    bram_size = bram_end - (bram_start - 1);
                    this.hasSaveRam = true;
                    console.Mem68K.noEEPROM();
                } else if ((bram_start == bram_end) && (bram_start == 0x200001)) {
                    this.bram_size  = 128;          // 1/2 byte x size, always EEPROM(I2C) battery memory?
                    this.bram_start = 0x200000;
                    this.bram_end   = 0x2000FF;
                    this.hasSaveRam = true;
                    console.Mem68K.initEEPROM(X24C0x.TYPE.TYPE_X24C01);
                } else {
                    bram_size = bram_start = bram_end = 0;
                    console.Mem68K.noEEPROM();
                }
            } else {
                bram_size = bram_start = bram_end = 0;
                console.Mem68K.noEEPROM();
            }

            return validRom;
        }
        
        /// <summary>
        /// Applies the same "RA" and address test as decodeHeader, but changes no state. The buffer
        /// must reach offset 0x1BB.
        /// </summary>
        public bool saveRamInHeader(byte[] filebuffer) {
            bool sraminhdr = false;
            if ((filebuffer[0x1B0] == (sbyte)'R') && (filebuffer[0x1B1] == (sbyte)'A')) {
                int stmp = ((filebuffer[0x1B4] & 0xff) << 24) | ((filebuffer[0x1B5] & 0xff) << 16) | ((filebuffer[0x1B6] & 0xff) << 8) | (filebuffer[0x1B7] & 0xff);
                int etmp = ((filebuffer[0x1B8] & 0xff) << 24) | ((filebuffer[0x1B9] & 0xff) << 16) | ((filebuffer[0x1BA] & 0xff) << 8) | (filebuffer[0x1BB] & 0xff);
                if (stmp < etmp) {
                    sraminhdr = true;
                } else if ((stmp == etmp) && (stmp == 0x200001)) {
                    sraminhdr = true;
                }
            }
            return sraminhdr;
        }
        
        /// <summary>
        /// Adds the image from offset 512 on as big-endian 16-bit words and keeps the low 16 bits.
        /// Bytes 0x12 then 0x34 add 0x1234. A trailing byte at an even offset counts as a high
        /// byte.
        /// </summary>
        public int getChecksum(sbyte[] romdata) {
            int seed = 0;
            for (int i = 512; i < romdata.Length; i++) {
                if ((i & 1) == 0) {
                    seed += ((romdata[i] & 0xff) * 256);
                } else {
                    seed += (romdata[i] & 0xff);
                }
            }
            return (seed & 0xFFFF);
        }
       
        public void setSaveSlotDir(string dir) {
            SaveSlotDir = dir;
        }
        
        public string getSavefolderPath() {
            return SaveSlotDir + strRomFilename + "/";        
        }
        
        /// <summary>
        /// Slot 3 gives "states/ROM/savegame_03.jst" with the default folder and name. Slot 10 or
        /// higher is used without padding.
        /// </summary>
        public string getSaveStatePath(int slot) {
            string s = "" + slot;
            if (slot < NUM_STATES) {
                s = "0" + s;
            }
            return SaveSlotDir + strRomFilename + "/savegame_" + s + ".jst";
        }
        
        /// <summary>
        /// Per-slot SRAM files follow the same zero padding as state files, for example
        /// game_03.brm.
        /// </summary>
        public string getSramPath() {
            if (currentSlot >= 0) {
                string s = "" + currentSlot;
                if (currentSlot < NUM_STATES) {
                    s = "0" + s;
                }
                return SaveSlotDir + strRomFilename + "/game_" + s + ".brm";
            }
            return SaveSlotDir + strRomFilename + "/game.brm";
        }
        
        /// <summary>
        /// XORs each byte with the low 8 bits of a key that rotates right by 4 bits per byte. Seed
        /// 0x12345678 XORs the first byte with 0x78, then the key becomes 0x81234567 and the second
        /// byte gets 0x67. The stream restarts at the seed on every call, so the same call both
        /// scrambles and unscrambles, but only when applied from a buffer's first byte.
        /// </summary>
        public void scrambleState(sbyte[] buffer) {
            if (rom_crc32 != 0 && buffer != null) {
                int crc32 = rom_crc32;
                for (int i = 0; i < buffer.Length; i++) {
                    buffer[i] ^= (sbyte)crc32;
                    crc32 = (int)((uint)crc32 >> 4) | (crc32 << 28);
                }
            }
        }
        
        /// <summary>
        /// Failure to create the folder is only logged. The write then throws and the catch logs it
        /// too. The dirty flag is cleared only after the file is written.
        /// </summary>
        public void saveSRAM_PS()
        {
            string path     = getSramPath();
            string savepath = getSavefolderPath();

            try
            {
                if(!Directory.Exists(savepath)) {
                    if(!Directory.CreateDirectory(savepath).Exists) {
                        logger.Log(LOG_LEVEL.EXCEPTION, "Folder " + savepath + " could not be created.");
                    }
                }
                
                // The file length equals bram_size at save time, and loadSRAM_PS takes its length
                // back from the file.
                sbyte[] buffer = new sbyte[bram_size];
                console.Mem68K.getSRAMData(buffer);
                scrambleState(buffer);
                byte[] temp = new byte[buffer.Length];
                System.Buffer.BlockCopy(buffer, 0, temp, 0, temp.Length);
                File.WriteAllBytes(path, temp);
                buffer = null;
                console.Mem68K.IsSramDirty = false;
            }
            catch (Exception e)
            {
                logger.Log(LOG_LEVEL.EXCEPTION, e.ToString());
            }
        }
        
        /// <summary>
        /// Returns the number of bytes restored. It returns 0 for an empty file, or after logging
        /// when the file is missing or unreadable. reinitSRAM uses that 0 to decide whether to
        /// start with blank memory.
        /// </summary>
        public int loadSRAM_PS()
        {
            int sramlen = 0, rlen = 0;
            string path = getSramPath();

            try
            {
                byte[] temp = File.ReadAllBytes(path);
                if(temp != null && temp.Length != 0)
                {
                    rlen = temp.Length;
                    
                    if (rlen > 0)
                    {
                        sbyte[] buffer = new sbyte[rlen];
                        System.Buffer.BlockCopy(temp, 0, buffer, 0, rlen);
                        scrambleState(buffer);
                        console.Mem68K.writeSRAMData(buffer);
                        sramlen = rlen;
                    }
                }
            }
            catch(Exception e)
            {
                logger.Log(LOG_LEVEL.EXCEPTION, e.ToString());
            }
            return sramlen;
        }

        /// <summary>
        /// Without a loaded ROM, only the flags are cleared and SaveStateInfo keeps its old text.
        /// An error on one slot is logged and the loop moves on to the next.
        /// </summary>
        public void checkState()
        {
            if(!romLoaded) {
                for(int i = 0; i < NUM_STATES; i++) {
                    hasSaveState  [i] = false;
                }
            } else {
                for(int i = 0; i < NUM_STATES; i++) {
                    try {
                        string filename   = getSaveStatePath(i);
                        hasSaveState  [i] = File.Exists(filename);
                        if(hasSaveState[i]) {
                            SaveStateInfo[i]  = loadStateInfo(filename);
                        } else {
                            SaveStateInfo[i]  = "";
                        }
                    } catch (Exception e) {
                        logger.Log(LOG_LEVEL.EXCEPTION, e.ToString());
                    }
                }
            }
        }
        
        /// <summary>
        /// The buffer from CurrentState is scrambled in place before it is copied out. Backup RAM
        /// is saved alongside, so a state and its SRAM file stay in step. Returns false only if an
        /// exception escapes.
        /// </summary>
        public bool saveState(GenesisSaveState state, string filePath) {
            string savepath = Path.GetDirectoryName(filePath);

            try
            {
                if(!Directory.Exists(savepath)) {
                    if(!Directory.CreateDirectory(savepath).Exists) {
                        logger.Log(LOG_LEVEL.EXCEPTION, "Folder " + savepath + " could not be created.");
                    }
                }

                sbyte[] buffer = state.CurrentState();
                scrambleState(buffer);
                byte[] temp = new byte[buffer.Length];
                System.Buffer.BlockCopy(buffer, 0, temp, 0, temp.Length);
                File.WriteAllBytes(filePath, temp);
                if(hasSaveRam)
                    saveSRAM_PS();
            }
            catch (Exception e)
            {
                logger.Log (LOG_LEVEL.EXCEPTION, e.ToString ());
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Unscrambles the whole file before Restore, then reloads SRAM from disk. Failures are
        /// only logged, so callers get no signal.
        /// </summary>
        public void loadState(GenesisSaveState state, string filePath) {
            try
            {
                byte[] temp = File.ReadAllBytes(filePath);
                sbyte[] buffer = new sbyte[temp.Length];

                System.Buffer.BlockCopy(temp, 0, buffer, 0, temp.Length);
                scrambleState(buffer);
                state.Restore(buffer);
                
                if (hasSaveRam) {
                  loadSRAM_PS();
                }
            }
            catch (Exception e)
            {
                logger.Log(LOG_LEVEL.EXCEPTION, e.ToString());
            }
        }
        
        /// <summary>
        /// Unscrambling just the header prefix works because scrambleState's key stream starts at
        /// byte 0 whatever the buffer length. Returns an empty string when the file cannot be read.
        /// </summary>
        public string loadStateInfo(String filename) {
            string info = "";

            try
            {
                using FileStream sweetSavegame = new FileStream (filename, FileMode.Open);
                int header_size = GenesisSaveState.STATE_HEADER_SIZE;
                sbyte[] header = new sbyte[header_size];
                int data;
                int i0 = 0;
                while ((data = sweetSavegame.ReadByte ()) != -1 && (i0 != header_size))
                {
                    header[i0++] = (sbyte)data;
                }
                scrambleState (header);
                info = GenesisSaveState.GetStateInfo (header);
                sweetSavegame.Close ();
            }
            catch ( Exception e) {
                logger.Log(e);
            }

            return info;
        }
        
        /// <summary>
        /// When a saved file exists, its length wins: start 0x200000 with 8192 bytes read sets
        /// bram_end to 0x201FFF. Only when nothing is read does it set up a fresh region.
        /// </summary>
        public void reinitSRAM(int len, int start, int end) {
            int sramlen = 0;
            this.bram_size  = len;
            this.bram_start = start;
            this.bram_end   = end;
            this.hasSaveRam = true;
            sramlen = loadSRAM_PS();
            if (sramlen == 0) {
                console.Mem68K.initBRAM(bram_size, bram_start, bram_end);
            } else {
                this.bram_size  = sramlen;
                this.bram_end   = this.bram_start + sramlen - 1;
            }
        }
        /// <summary>
        /// Only updates the fields. Memory mapping and bram_start are left unchanged.
        /// </summary>
        public void resizeSRAM(int len, int end) {
            this.bram_size  = len;
            this.bram_end   = end;
        }

        // ROM Loading (SMD Doctor)
        
        public sbyte[] decodeRomSMD(sbyte[] smdbuf)
        {
            // SMD layout: a 512-byte header, then 16 KiB blocks that each hold 8 KiB of odd-offset
            // bytes followed by 8 KiB of even-offset bytes. Block byte 0 goes to output offset 1,
            // and byte 8192 to offset 0. Only whole blocks are copied, so bytes past the last full
            // block stay zero.
            if (smdbuf == null) return null;

            if (smdbuf.Length < 512)
            {
                return null;
            }

            sbyte[] binbuf = null;
            sbyte[] tmpbuf = null;

            try
            {
                int bufpos = 0, i = 0, j = 0;
                binsize = smdbuf.Length - 512;
                // Despite its name this is the number of whole 16 KiB blocks: a 512 + 32768 byte
                // file gives 2.
                int blocksize = binsize >> 14;
                // Both write cursors carry across blocks, so each block continues the interleave
                // where the previous one stopped.
                int idxl = 0, idxh = 1;

                binbuf = new sbyte[binsize];
                tmpbuf = new sbyte[16384];
                
                bufpos = 512;
                for (i = 0; i < blocksize; i++)
                {
                    System.Array.Copy(smdbuf, bufpos, tmpbuf, 0, 16384);
                    bufpos += 16384;

                    for (j = 0; j < 16384; j++)
                    {
                        if (j < 8192)
                        {
                            if (idxh < binbuf.Length)
                                binbuf[idxh] = tmpbuf[j];
                            idxh += 2;
                        }
                        else
                        {
                            if (idxl < binbuf.Length)
                                binbuf[idxl] = tmpbuf[j];
                            idxl += 2;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Log(LOG_LEVEL.EXCEPTION, e.ToString());
                return null;
            }

            return binbuf;
        }

        public bool is_SMD(sbyte[] buffer)
        {
            if (buffer == null) return false;

            if (buffer.Length < 512)
            {
                return false;
            }
            
            // Counts which of the four bytes after the leading spaces at 0x100 spell SEGA. Only a
            // full match means a plain image. Any other result, even a partial match, is treated
            // as SMD, and loadROM checks again after de-interleaving.
            int s = 0;

            try
            {
                int i = 0x100;
                while (buffer[i] == 0x20) i++;
                // "SEGA"
                if (buffer[i] == 'S')
                {
                    s++;
                }
                if (buffer[i + 0x01] == 'E')
                {
                    s++;
                }
                if (buffer[i + 0x02] == 'G')
                {
                    s++;
                }
                if (buffer[i + 0x03] == 'A')
                {
                    s++;
                }
            }
            catch (Exception e)
            {
                logger.Log(e);
                return false;
            }

            if (s == 4)
            {
                // Not an SMD format.
                return false;
            }

            // SMD format ROM, starting memory address is 0x200.
            return true;
        }
        
        /// <summary>
        /// Reads the 96-byte container header and unscrambles the title. It skips the header and an
        /// optional embedded image of imgsize bytes, then unscrambles and LZSS-decodes the rest.
        /// The result is rejected unless the decoded size equals decsize. By default each byte pair
        /// is then swapped.
        /// </summary>
        private sbyte[] decryptROM(sbyte[] encryptedData, bool swapBytes = true)
        {
            int reqRomSize = encryptedData.Length;
            int pos = 0;
            byte[] tmp = new byte[HeaderSize];
            System.Buffer.BlockCopy (encryptedData, 0, tmp, 0, HeaderSize);
            GameFileHeader gameFile = new GameFileHeader (tmp);
            resetEncoder (gameFile.checksum);
            // 0x30 is the 48-byte title length read by GameFileHeader.
            scramble (gameFile.gameTitle, 0, 0x30);
            reqRomSize -= HeaderSize;
            pos += HeaderSize;
            if (gameFile.imgsize != 0) {
                reqRomSize -= (int)gameFile.imgsize;
                pos += (int)gameFile.imgsize;
            }
            
            byte[] compressedData = new byte[reqRomSize];
            System.Buffer.BlockCopy (encryptedData, pos, compressedData, 0, compressedData.Length);
            // Resetting again makes the payload's key stream start from the seed, independent of
            // how many bytes the title used.
            resetEncoder (gameFile.checksum);
            scramble (compressedData, 0, reqRomSize);
            byte[] rom = new byte[MAX_ROMSIZE];
            Lzss lz = new Lzss ();
            reqRomSize = (int)lz.lzss_decode (compressedData, rom, (uint)reqRomSize, MAX_ROMSIZE, 0);            
            if (reqRomSize == 0 || reqRomSize != gameFile.decsize) {
                return null;
            }
            sbyte[] decryptedData = new sbyte[reqRomSize];
            System.Buffer.BlockCopy (rom, 0, decryptedData, 0, reqRomSize);
            // Swaps byte pairs: 0x12 0x34 becomes 0x34 0x12.
            if (swapBytes) {
                for (int i = 0; i < decryptedData.Length; i += 2) {
                    sbyte temp = decryptedData[i];
                    decryptedData[i] = decryptedData[i + 1];
                    decryptedData[i + 1] = temp;
                }
            }
            return decryptedData;
        }

        /// <summary>
        /// The seed is the container's checksum field, combined with a fixed constant.
        /// </summary>
        private void resetEncoder (uint seed) {
            keyPos = 0;
            keyEnc = KeyEncoder ^ seed;
        }

        /// <summary>
        /// MK and UK are inverses: UK(MK(c)) = ((2c - 0x17) + 0x17) &gt;&gt; 1 = c.
        /// </summary>
        private static uint MK (uint c) {
            return (c << 1) - 0x17;
        }

        private static uint UK (uint c) {
            return (c + 0x17) >> 1;
        }

        /// <summary>
        /// For each byte, keyEnc rotates left 3 bits. The high nibble comes from the key byte plus
        /// keyEnc's low 3 bits, and the low nibble from keyEnc masked with 0xB1 minus the key byte.
        /// Since the result is XORed in, one pass from the same starting state undoes another.
        /// keyPos steps by 3 through the 13 key bytes, wrapping back into range.
        /// </summary>
        private void scramble (byte[] block, int off, int length) {
            if (block == null)
                return;
            for (int i = off; i < off + length; i++) {
                keyEnc = (keyEnc << 3) | (keyEnc >> 29);
                uint a = (((UK (DEC_KEY[keyPos])) + (keyEnc & 7))) & 0xF0;
                uint b = ((keyEnc & 0xB1) - ((UK (DEC_KEY[keyPos])))) & 0xF;
                block[i] ^= (byte)(a | b);
                keyPos += 3;
                if (keyPos >= DEC_KEY.Length)
                    keyPos -= DEC_KEY.Length;
            }
        }
        
        const int K_MAGIC_LEN = 8;
        const int K_TITLE_LEN = 48;
        /// <summary>
        /// Fixed size of the container header that decryptROM copies and skips before the payload.
        /// </summary>
        const int HeaderSize  = 96;   
        /// <summary>
        /// BinaryReader reads the fields in order as little-endian values. dataSwapped takes a
        /// single byte, and the two enums take four bytes each.
        /// </summary>
        struct GameFileHeader {
            public byte[] magic;
            public uint decsize;
            public uint datasize;
            public uint checksum;
            public uint imgsize;
            public bool dataSwapped;
            public ushort version;
            public uint reservedFlags;
            public ushort bramPage;
            public ushort bramLen;
            public BramType bram;
            public GameRegion region;
            public byte[] gameTitle;
            public uint headerChecksum;
            public GameFileHeader (byte[] data) {
                BinaryReader br = new BinaryReader (new MemoryStream (data));
                this.magic = br.ReadBytes (K_MAGIC_LEN);
                this.decsize = br.ReadUInt32 ();
                this.datasize = br.ReadUInt32 ();
                this.checksum = br.ReadUInt32 ();
                this.imgsize = br.ReadUInt32 ();

                this.dataSwapped = br.ReadBoolean ();

                this.version = br.ReadUInt16 ();
                this.reservedFlags = br.ReadUInt32 ();
                this.bramPage = br.ReadUInt16 ();
                this.bramLen = br.ReadUInt16 ();
                this.bram = (BramType)br.ReadInt32 ();
                this.region = (GameRegion)br.ReadInt32 ();
                gameTitle = br.ReadBytes (K_TITLE_LEN);
                this.headerChecksum = br.ReadUInt32 ();
            }
        }
    }
}
