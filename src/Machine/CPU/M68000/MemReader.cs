/*
 * Delegate types for reading a byte or a 16-bit word at an address.
 */
namespace Phoenix.Machine.CPU.M68000
{
    public delegate byte MemByteReader(int address);
    public delegate ushort MemWordReader(int address);
}
