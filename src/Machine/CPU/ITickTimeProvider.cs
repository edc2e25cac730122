/*
 * Source of a tick count that can be read and reset to zero.
 */
namespace Phoenix.Machine.CPU
{
    public interface ITickTimeProvider
    {
        /**
         * Reset the provider's tick count to 0.
         */
        void resetTickCount();

        /**
         * Get the tick count.
         */
        long getTickCount();
    }
}
