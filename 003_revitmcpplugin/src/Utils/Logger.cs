/*
 * Appends timestamped, leveled log lines to one file per day under the logs directory. The four
 * level helpers all funnel into Log, which filters, formats and writes, and file-write errors are
 * swallowed.
 */
using System;
using System.IO;
using RevitMCPSDK.API.Interfaces;

namespace revit_mcp_plugin.Utils
{
    /// <summary>
    /// Basic file logger implementation.
    /// </summary>
    public class Logger : ILogger
    {
        /// <summary>
        /// The file name is fixed from the date at construction, so an instance created before
        /// midnight keeps writing to that day's file.
        /// </summary>
        private readonly string _logFilePath;
        /// <summary>
        /// Only levels comparing at or above Info are written, and nothing in this class changes
        /// this value.
        /// </summary>
        private LogLevel _currentLogLevel = LogLevel.Info;

        public Logger()
        {
            // Initialize log file path
            _logFilePath = Path.Combine(PathManager.GetLogsDirectoryPath(), $"mcp_{DateTime.Now:yyyyMMdd}.log");
        }

        /// <summary>
        /// Write log with specified level.
        /// </summary>
        public void Log(LogLevel level, string message, params object[] args)
        {
            if (level < _currentLogLevel)
                return;

            // Format the message with args if any
            string formattedMessage = args.Length > 0 ? string.Format(message, args) : message;
            
            // Construct complete log line
            string logLine = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {formattedMessage}";
            
            // Write to log file with no UI dependency
            try
            {
                // AppendAllText creates the file if it is missing and opens and closes it on every
                // call.
                File.AppendAllText(_logFilePath, logLine + Environment.NewLine);
            }
            catch
            {
                // Silently fail logging to file system errors
            }
        }

        /// <summary>
        /// Write debug log.
        /// </summary>
        public void Debug(string message, params object[] args)
        {
            Log(LogLevel.Debug, message, args);
        }
        
        /// <summary>
        /// Write info log.
        /// </summary>
        public void Info(string message, params object[] args)
        {
            Log(LogLevel.Info, message, args);
        }
        
        /// <summary>
        /// Write warning log.
        /// </summary>
        public void Warning(string message, params object[] args)
        {
            Log(LogLevel.Warning, message, args);
        }
        
        /// <summary>
        /// Write error log.
        /// </summary>
        public void Error(string message, params object[] args)
        {
            Log(LogLevel.Error, message, args);
        }
    }
}
