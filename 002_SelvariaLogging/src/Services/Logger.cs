using Selvaria.Logging.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using Selvaria.Logging.Interfaces;

namespace Selvaria.Logging.Services
{
    /// <summary>
    ///   Logger class to capture logs.
    /// </summary>
    public class Logger : ILogger
    {
        private readonly LogOptions options;
        private readonly ILogWriter writer;
        private readonly LogFilter? defaultFilter;
        private string category;

        /// <summary>
        ///   Default constructor
        /// </summary>
        /// <param name="writer">Underlying log writter object</param>
        /// <param name="category">Category of logger, mostly it's assembly nane</param>
        /// <param name="options">Logger option object</param>
        public Logger(ILogWriter writer, string category, LogOptions options)
        {
            this.options = options;
            this.writer = writer;
            this.category = category;
            // Fallback rule used when no filter name prefixes the category; VerifyData guarantees
            // a "Default" entry exists.
            this.defaultFilter = options.Filters.FirstOrDefault(r => r.Name == "*" || r.Name == "Default");
        }
        

        public void ChangeCategory(string category)
        {
            this.category = category;
        }

        /// <summary>
        ///   Check whether logger is enable or not
        /// </summary>
        /// <param name="logLevel"></param>
        /// <returns></returns>
        public bool IsEnabled(LogLevel logLevel)
        {
            // Find the first filter whose name the category starts with
            var filterRule = options.Filters.FirstOrDefault(r => category.StartsWith(r.Name, StringComparison.InvariantCultureIgnoreCase));
            if (filterRule == null) filterRule = defaultFilter;

            // Disabled if no filter is found or its level is not valid
            if (filterRule != null && Enum.TryParse<LogLevel>(filterRule.Level, out var minLevel))
            {
                // Example: Level "Warning" admits Warning, Error, Critical and None, and drops
                // Information.
                return minLevel <= logLevel;
            }

            return false;
        }


        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (state == null || !IsEnabled(logLevel) || formatter == null)
            {
                return;
            }

            string message;
            try
            {
                // If the formatter throws, state.ToString() is used; an empty result drops the
                // entry silently.
                message = formatter(state, exception);
            }
            catch
            {
                // Fallback if formatter fails
                var z = state?.ToString();
                if (string.IsNullOrEmpty(z))
                {
                    return;
                }

                message = z;
            }

            var log = message + (exception == null ? string.Empty : Environment.NewLine + exception);
            // Local time is stamped here, at enqueue; the file name date comes from this value,
            // not from write time.
            writer.WriteLog(new LogItemModel { Category = category, Level = logLevel, TimeStamp = DateTime.Now, Message = log });
        }


        /// <summary>
        ///   Is dummy class, since I don't need it
        /// </summary>
        /// <typeparam name="TState"></typeparam>
        /// <param name="state"></param>
        /// <returns></returns>
        public IDisposable? BeginScope<TState>(TState state)
        {
            // Scopes are not supported; callers receive null instead of a disposable.
            return null;               // stub – no scoping support
        }

        private static readonly object lockObject = new object();
    }
}
