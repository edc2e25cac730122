/*
 * Delegate type for writing a value to a memory address.
 */
namespace Phoenix.Machine.CPU.M68000
{
    public delegate void MemWriter(int address, int value);
}
