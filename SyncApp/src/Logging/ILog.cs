namespace SyncApp.Logging
{
    public interface ILog
    {
        void Log(LogLevel logLevel, string message);

        /// <summary>
        /// Logs the message followed by the data as hex.
        /// </summary>
        void Log(LogLevel logLevel, string message, byte[] data);
    }
}
