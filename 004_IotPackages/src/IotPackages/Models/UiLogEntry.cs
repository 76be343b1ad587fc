using System;

namespace IotPackages.Models
{
    /// <summary>
    /// One line of the upload log.
    /// </summary>
    public class UiLogEntry
    {
        public enum LogLevel { Info, Warning, Error }

        public DateTime Timestamp { get; set; }
        public LogLevel Level { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
