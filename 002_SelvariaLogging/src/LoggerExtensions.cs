/*
 * Registers the logger from the "AgLog" configuration section, falling back to default options.
 * VerifyData normalizes the options and creates the log folder before anything uses them. One
 * writer instance is shared by the provider and the hosted service. All previously added logging
 * providers are cleared.
 */
using Selvaria.Logging.Models;
using Selvaria.Logging.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Selvaria.Logging
{
    public static class LoggerExtensions
    {
        public static IServiceCollection RegisterAgLogger(this IServiceCollection services, IConfiguration configuration)
        {
            var logOptions = configuration.GetSection("AgLog").Get<LogOptions>() ?? new LogOptions();
            logOptions.VerifyData();

            var logWriter = new LogWriter(logOptions);

            services.AddSingleton(logOptions);
            services.AddSingleton<Interfaces.ILogWriter>(logWriter);

            // Register the background service properly
            services.AddSingleton<LoggerWriterService>();
            // The factory resolves the singleton registered above, so the host starts and stops
            // the same instance that other code would resolve.
            services.AddHostedService(s => s.GetRequiredService<LoggerWriterService>());

            services.AddLogging(loggingBuilder =>
            {
                loggingBuilder.ClearProviders();
                loggingBuilder.AddProvider(new LoggerProvider(logWriter, logOptions));
            });

            return services;
        }
    }
}
