using System;
using Microsoft.Extensions.Logging;

namespace Selvaria.Logging.Models
{
    /// <summary>
    /// Log item model, for internal.
    /// </summary>
    public class LogItemModel
    {
        /// <summary>
        ///   Log Level
        /// </summary>
        public LogLevel Level { get; set; }
        /// <summary>
        ///   Category which can be assembly name
        /// </summary>
        public string? Category { get; set; }
        /// <summary>
        ///   When it was created
        /// </summary>
        public DateTime TimeStamp { get; set; }
        /// <summary>
        ///   Log message
        /// </summary>
        public string? Message { get; set; }
    }
}
