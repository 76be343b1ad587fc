using System;
using System.Threading;
using System.Threading.Tasks;
using Selvaria.Logging.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Selvaria.Logging.Services
{
    /// <summary>
    ///   Logger background service class, which used to start the log writer background worker to write log to disk.
    /// </summary>
    public class LoggerWriterService : IHostedService
    {
        private readonly ILogger log;

        private readonly IServiceProvider services;

        private CancellationTokenSource? cancellationTokenSource;

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="services"></param>
        /// <param name="loggerProvider"></param>
        public LoggerWriterService(IServiceProvider services, ILoggerProvider loggerProvider)
        {
            // Entries from this service go through the same writer it starts, so the start message
            // is queued and written once the worker runs.
            log = loggerProvider.CreateLogger("Ag.Log.Background");
            this.services = services;
        }

        /// <summary>
        ///   Hosted start will call this method to starting the background worker to write log
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            var logWriter = services.GetRequiredService<ILogWriter>();

            // A fresh source per start; the host token is not linked, so only StopAsync cancels
            // the writer.
            cancellationTokenSource = new CancellationTokenSource();
            logWriter.StartWriter(cancellationTokenSource.Token);

            log.LogInformation("Logger background service started");
            return Task.CompletedTask;
        }

        /// <summary>
        ///   Hosted stop will call this method to terminating log writer background worker
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Cancel first so the worker leaves its wait loop and runs its final flush before
            // WaitStopped returns.
            cancellationTokenSource?.Cancel();
            log.LogInformation("Logger background service stopping");

            var logWriter = services.GetRequiredService<ILogWriter>();

            // Blocks the host stop for up to five seconds while remaining entries are flushed.
            logWriter.WaitStopped();

            // Disposed after waiting so the worker never observes a disposed token source.
            cancellationTokenSource?.Dispose();

            return Task.CompletedTask;
        }
    }
}
