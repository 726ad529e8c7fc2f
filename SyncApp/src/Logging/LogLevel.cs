/*
 * Levels numbered 0 to 3 in listed order; log lines print the name.
 */
namespace SyncApp.Logging
{
    public enum LogLevel
    {
        Verbose,
        Info,
        Warning,
        Error
    }
}
