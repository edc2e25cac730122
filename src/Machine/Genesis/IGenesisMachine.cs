/*
 * Delegates for a simulate step and for reporting whether a save state succeeded.
 */
namespace Phoenix.Machine.Genesis
{
    public delegate void DGenesisMachineSimulate();

    public delegate void SaveStateCompleted(bool status);
}
