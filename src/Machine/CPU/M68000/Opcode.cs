/*
 * Delegate type for one instruction handler acting on the given M68K.
 */
namespace Phoenix.Machine.CPU.M68000
{
    public delegate void Opcode(M68K cpu);
}
