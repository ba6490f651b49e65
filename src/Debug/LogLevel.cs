namespace Shared.Debug
{
    /// <summary>
    /// Log levels from the least verbose to the most; a message is written when its level is at
    /// most Log.Level.
    /// </summary>
    public enum LogLevel
    {
        Fatal,
        Error,
        Warn,
        Info,
        Debug,
        Trace,
        Dump
    }
}
