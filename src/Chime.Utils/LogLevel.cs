namespace Chime.Utils
{
    /// <summary>
    /// The log4net levels, for code that chooses the level of a log message at run time.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
