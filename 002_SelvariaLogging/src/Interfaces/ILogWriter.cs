using System;
using System.Threading;
using Selvaria.Logging.Model;
using Selvaria.Logging.Models;

namespace Selvaria.Logging.Interfaces
{
    /// <summary>
    ///  Internal log writer interface class
    /// </summary>
    public interface ILogWriter
    {
        /// <summary>
        ///  Event handler for external program to acquire log
        /// </summary>
        event EventHandler<OnLogEventArgument>? OnLog;

        /// <summary>
        /// Add a log item to queue
        /// </summary>
        /// <param name="item"></param>
        void WriteLog(LogItemModel item);

        /// <summary>
        /// Start the log writer in background
        /// </summary>
        /// <param name="token"></param>
        void StartWriter(CancellationToken token);

        /// <summary>
        /// Wait the background log writer to stopped.
        /// </summary>
        void WaitStopped();
    }
}
