using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Selvaria.Logging.Models
{
    /// <summary>
    ///   Log option class
    /// </summary>
    public class LogOptions
    {
        /// <summary>
        ///   Specified log file path, it can use macro such as {machine} to specify some directory.
        /// </summary>
        public virtual string FolderPath { get; set; }

        public void VerifyData()
        {
            var baseFolder = AppContext.BaseDirectory;

            if (string.IsNullOrEmpty(FolderPath))
            {
                FolderPath = Path.Combine(baseFolder, "Log", Environment.MachineName);
            }
            else
            {
                // A path starting with "." has its first two characters dropped, assuming a prefix
                // like ".\" or "./" ("." alone is the base folder); ".." is not handled as a parent.
                if (FolderPath.StartsWith("."))
                {
                    FolderPath = Path.Combine(baseFolder, FolderPath.Substring(Math.Min(2, FolderPath.Length)));
                }

                FolderPath = FolderPath.Replace("{machine}", Environment.MachineName);
            }

            var exePath = Assembly.GetEntryAssembly()?.Location ?? Assembly.GetExecutingAssembly().Location;
            var versionInfo = FileVersionInfo.GetVersionInfo(exePath);
            
            if (string.IsNullOrEmpty(FileNameTemplate))
            {
                // An empty template gets a startup timestamp, so each run writes its own file and
                // the {ts} token is absent.
                FileNameTemplate = $"{versionInfo.ProductName}_{DateTime.Now:yyyyMMdd HHmmss}.log";
            }
            else
            {
                // {app} becomes the entry assembly's product name; {ts} is left for per-entry
                // replacement.
                FileNameTemplate = FileNameTemplate.Replace("{app}", versionInfo.ProductName);
            }

            // Guarantees a catch-all rule at Trace, so unmatched categories log everything.
            if (Filters.Count == 0 || Filters.FirstOrDefault(r => r.Name == "*" || r.Name == "Default") == null)
            {
                Filters.Add(new LogFilter() { Level = "Trace", Name = "Default" });
            }

            if (!Directory.Exists(FolderPath))
            {
                Directory.CreateDirectory(FolderPath);
            }

            // Non-positive batch sizes would stop dequeuing entirely.
            if (BatchSize < 1)
            {
                BatchSize = 50;
            }

            // Timeouts under 100 ms are reset to 1000, not clamped to 100.
            if (BatchTimeoutMilliseconds < 100)
            {
                BatchTimeoutMilliseconds = 1000;
            }
        }

        /// <summary>
        ///   Specified file name template, it can use macro to specify dynamic content.
        /// </summary>
        public virtual string FileNameTemplate { get; set; } = "{app}_{ts}.log";

        /// <summary>
        ///   Filters to log
        /// </summary>
        public virtual List<LogFilter> Filters { get; set; } = new List<LogFilter>();

        /// <summary>
        ///   How many days to keep the log
        /// </summary>
        public virtual int DaysToKeep { get; set; } = 30;
        
        /// <summary>
        ///   How many log items to write in one batch
        /// </summary>
        public virtual int BatchSize { get; set; } = 50;
        
        /// <summary>
        ///   How long to wait for new log items before writing, in milliseconds
        /// </summary>
        public virtual int BatchTimeoutMilliseconds { get; set; } = 1000;
    }
}
