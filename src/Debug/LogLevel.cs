namespace Shared.Debug
{
    /// <summary>
    /// Log levels from the most verbose to the least; a message is written when its level is at
    /// least Log.Level.
    /// </summary>
    public enum LogLevel
    {
        Dump,
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
