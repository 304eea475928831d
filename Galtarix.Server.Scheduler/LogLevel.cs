namespace Galtarix.Server.Scheduler
{
    /// <summary>
    /// Levels of the scheduler's log. The LogLevel… names are the same levels under the names
    /// that the session, resource and extraction parts use.
    /// </summary>
    public enum LogLevel
    {
        Trace = 0,
        Debug = 1,
        Info = 2,
        Fyi = 3,
        Warning = 4,
        Error = 5,
        LogLevelVerbose = Trace,
        LogLevelDev = Debug,
        LogLevelInfo = Info,
        LogLevelImportant = Fyi,
        LogLevelWarning = Warning,
        LogLevelError = Error
    }
}
