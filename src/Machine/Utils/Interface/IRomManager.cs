/*
 * Contract for cartridge handling: loading ROM data, decoding its header, detecting and converting
 * SMD images, checksum and CRC, battery save RAM load, save and resize, and save-state files per
 * slot with their folder paths. GameName, InitialPC and InitialSSP report on the loaded ROM.
 */
namespace Phoenix.Machine.Utils.Interface
{
    public interface IRomManager
    {
        string GameName { get; }
        bool SaveRam { get; }
        bool ROMLoaded { get; }
        int InitialPC { get; }
        int InitialSSP { get; }
        int ROMCrc32 { get; }

        bool DecodeRom { get; set; }
        void checkState();
        bool decodeHeader(sbyte[] filebuffer);
        sbyte[] decodeRomSMD(sbyte[] smdbuf);
        int getChecksum(sbyte[] romdata);
        string getSavefolderPath();
        string getSaveStatePath(int slot);
        string getSramPath();
        bool is_SMD(sbyte[] buffer);
        /// <summary>
        /// Takes unsigned bytes, while the decode methods work on sbyte buffers.
        /// </summary>
        bool loadROMData(byte[] data);
        int loadSRAM_PS();
        void loadState(GenesisSaveState state, string filePath);
        string loadStateInfo(string filename);
        void reinitSRAM(int len, int start, int end);
        void reset();
        void resizeSRAM(int len, int end);
        bool saveRamInHeader(byte[] filebuffer);
        void saveSRAM_PS();
        bool saveState(GenesisSaveState state, string filePath);
        void scrambleState(sbyte[] buffer);
        void setSaveSlotDir(string dir);
    }
}
