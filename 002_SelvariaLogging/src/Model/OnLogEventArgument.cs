using System;
using Microsoft.Extensions.Logging;

namespace Selvaria.Logging.Model
{
    /// <summary>
    /// Callback event class that will feed log back to the program itself.
    /// </summary>
    public class OnLogEventArgument : EventArgs
    {
        /// <summary>
        /// Construtor, only used by internal.
        /// </summary>
        /// <param name="category"></param>
        /// <param name="logLevel"></param>
        /// <param name="timestamp"></param>
        /// <param name="msg"></param>
        public OnLogEventArgument(string category, LogLevel logLevel, DateTime timestamp, string msg)
        {
            Category = category;
            LogLevel = logLevel;
            Timestamp = timestamp;
            Message = msg;
        }
        
        /// <summary>
        /// Log level
        /// </summary>
        public LogLevel LogLevel { get; }
        
        /// <summary>
        /// Log message
        /// </summary>
        public string Message { get; }
        
        /// <summary>
        ///  Which provider it belongs to, it can be a formal program or a particular class.
        /// </summary>
        public string Category { get; }
        
        /// <summary>
        /// When the event occured
        /// </summary>
        public DateTime Timestamp { get; }
        
    }
}
