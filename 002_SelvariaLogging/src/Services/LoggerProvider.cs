using Selvaria.Logging.Models;
using Microsoft.Extensions.Logging;
using Selvaria.Logging.Interfaces;

namespace Selvaria.Logging.Services
{
    /// <summary>
    ///   Underlying logger provider class that used by external program to log things.
    /// </summary>
    [ProviderAlias("LogProvider")]
    public class LoggerProvider : ILoggerProvider
    {

        private readonly ILogWriter writer;
        private readonly LogOptions options;

        /// <summary>
        ///   Default constructor
        /// </summary>
        /// <param name="writer">Underlying ILogWriter object</param>
        /// <param name="options">Logger options</param>
        public LoggerProvider(ILogWriter writer, LogOptions options)
        {
            this.writer = writer;
            this.options = options;
        }

        /// <summary>
        ///   Create a logger class
        /// </summary>
        /// <param name="categoryName"></param>
        /// <returns></returns>
        public ILogger CreateLogger(string categoryName)
        {
            // A new Logger per call; all share the same writer and options.
            return new Logger(writer, categoryName, options);
        }

        /// <summary>
        ///   Dispose is not needed since there's no state need to clean up and dispose
        /// </summary>
        public void Dispose()
        {
            // Nothing need to dispose in this class
        }
    }
}
