/*
 * Callback receiving the level of an acknowledged interrupt.
 */
namespace Phoenix.Machine.CPU
{
    public interface IIntAckListener
    {
        void interruptAcknowledged(int IRQ_Level);
    }
}
