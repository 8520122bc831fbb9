// Stands in for the RevitMCPSDK package: the logger contract and its levels.
namespace RevitMCPSDK.API.Interfaces
{
    /// <summary>
    /// Log levels in rising order, so a level can be compared with a threshold.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// A logger taking composite-format messages with arguments.
    /// </summary>
    public interface ILogger
    {
        void Log(LogLevel level, string message, params object[] args);

        void Debug(string message, params object[] args);

        void Info(string message, params object[] args);

        void Warning(string message, params object[] args);

        void Error(string message, params object[] args);
    }
}
