/*
 * Contract for logging a message at a severity level, or a caught exception.
 */
using System;

namespace Phoenix.Output
{
    public interface IMachineLogger
    {
        void Log(LOG_LEVEL level, string msg);
        void Log(Exception e);
    }

    public enum LOG_LEVEL
    {
        INFO,
        ERROR,
        EXCEPTION,
        WARNING,
        ASSERTION,
        DEBUG
    }
}
