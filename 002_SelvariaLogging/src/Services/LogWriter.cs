/*
 * Buffers log items in memory and appends them to per-day files on one background task. WriteLog
 * enqueues an item and releases a semaphore. The loop started by StartWriter waits on that
 * semaphore for at most the batch timeout, then takes up to BatchSize items, groups them by target
 * file and appends each group, echoing every record to the console and the OnLog event. Old .log
 * files are pruned at start and again after more than ten hours. Cancelling StartWriter's token
 * ends the loop with a final flush, which WaitStopped then awaits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Selvaria.Logging.Interfaces;
using Selvaria.Logging.Model;
using Selvaria.Logging.Models;

namespace Selvaria.Logging.Services
{
    /// <summary>
    ///   Low level log writer that will write log to disk in a background worker
    /// </summary>
    public class LogWriter : ILogWriter
    {
        /// <summary>
        /// Filled by WriteLog callers on any thread; only the background loop dequeues from it.
        /// </summary>
        private readonly ConcurrentQueue<LogItemModel> queue = new();

        /// <summary>
        /// Counts enqueued items, but one wake-up may drain a whole batch, so leftover counts make
        /// later waits return at once with an empty queue, which the loop tolerates.
        /// </summary>
        private readonly SemaphoreSlim signal = new(0);

        private Task? workerTask;

        private readonly bool consoleAvailable;
        /// <summary>
        /// Updated after each pruning pass; the loop compares it with the clock to space passes
        /// more than ten hours apart.
        /// </summary>
        private DateTime lastCleanupTime = DateTime.Now;

        private CancellationTokenSource? cts;

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="options"></param>
        public LogWriter(LogOptions options)
        {
            consoleAvailable = Environment.UserInteractive;
            Options = options;
        }

        public event EventHandler<OnLogEventArgument>? OnLog;

        /// <summary>
        /// Logger options
        /// </summary>
        public LogOptions Options { get; }

        /// <summary>
        /// Start the background writer task that polls the in‑memory queue  
        /// and writes the logs to disk.
        /// </summary>
        public void StartWriter(CancellationToken token)
        {
            // Linking lets the caller's token stop the loop. WaitStopped does not cancel, so the
            // caller must cancel that token first or the wait runs its full five seconds.
            cts = CancellationTokenSource.CreateLinkedTokenSource(token);          // new linked token
            workerTask = Task.Run(() => BackgroundWorkAsync(cts.Token),cts.Token); // Capture token source
        }

        /// <summary>
        /// Block caller until the background task has terminated.
        /// </summary>
        public void WaitStopped()
        {
            if (workerTask != null)
            {
                try
                {
                    // A timeout returns false unchecked and the fields below are cleared anyway; a
                    // faulted or cancelled task surfaces as AggregateException and is swallowed.
                    workerTask.Wait(TimeSpan.FromSeconds(5));   // give writer a chance to flush
                }
                catch (AggregateException)
                {
                    // ignore
                }
                finally
                {
                    workerTask = null;
                    cts?.Dispose();   // dispose the linked source as well
                    cts = null;
                }
            }
        }

        /// <summary>
        /// Add a log
        /// </summary>
        /// <param name="item"></param>
        public void WriteLog(LogItemModel item)
        {
            queue.Enqueue(item);
            signal.Release();          // wake up the writer if it’s waiting
        }

        // ---------- core writer loop ----------
        private async Task BackgroundWorkAsync(CancellationToken cancellationToken)
        {
            // Runs before the first wait, which also restarts the ten-hour spacing from the
            // worker's start.
            await ClearOldFilesAsync();
            
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // A timeout returns false without throwing, so the queue is still drained at
                    // least every BatchTimeoutMilliseconds; only cancellation leaves the loop
                    // here.
                    await signal.WaitAsync(Options.BatchTimeoutMilliseconds, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break; // cancelled
                }

                // Get batch of items up to BatchSize
                List<LogItemModel> batch = DequeueBatch(Options.BatchSize);
                if (batch.Count > 0)
                {
                    await ProcessBatchAsync(batch, cancellationToken);
                }

                // Clean old files if needed
                if (DateTime.Now.Subtract(lastCleanupTime).TotalHours > 10)
                {
                    await ClearOldFilesAsync();
                }
            }

            // Final flush on shutdown
            List<LogItemModel> remainingBatch = DequeueBatch(int.MaxValue);
            if (remainingBatch.Count > 0)
            {
                // CancellationToken.None keeps the token that just ended the loop from aborting
                // this last write; the queue was drained with no size limit.
                await ProcessBatchAsync(remainingBatch, CancellationToken.None);
            }
        }

        private List<LogItemModel> DequeueBatch(int maxSize)
        {
            // Capacity is capped by the current count so the unbounded final drain does not
            // preallocate int.MaxValue slots; the list grows if items keep arriving. With
            // BatchSize 50 and 120 queued items, successive passes take 50, 50 and 20.
            List<LogItemModel> result = new List<LogItemModel>(Math.Min(maxSize, queue.Count));
            LogItemModel item;

            while (result.Count < maxSize && queue.TryDequeue(out item))
            {
                result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// Each key joins the expanded folder with the file template whose {ts} is the item's own
        /// date as yyyyMMdd, so a batch spanning midnight goes to two files, each opened once.
        /// </summary>
        private async Task ProcessBatchAsync(List<LogItemModel> batch, CancellationToken cancellationToken)
        {
            // Group items by target file to minimize file operations
            var logsByFile = batch.GroupBy(item =>
                Path.Combine(ReplaceTokens(Options.FolderPath),
                    Options.FileNameTemplate.Replace("{ts}", item.TimeStamp.ToString("yyyyMMdd"))));

            foreach (var fileGroup in logsByFile)
            {
                await WriteBatchToFileAsync(fileGroup.Key, fileGroup.ToList(), cancellationToken);
            }
        }

        private async Task WriteBatchToFileAsync(string filePath, List<LogItemModel> items, CancellationToken cancellationToken)
        {
            try
            {
                var sb = new StringBuilder();
                foreach (var item in items)
                {
                    // Tab-separated: local timestamp to milliseconds, category, level name, then
                    // the message, which may hold line breaks.
                    var record =
                        $"{item.TimeStamp:yyyyMMdd HHmmss.fff}\t{item.Category}\t{item.Level.ToString()}\t{item.Message}{Environment.NewLine}";

                    sb.Append(record);
                    
                    // Console echo and the event happen while the text is built, before the file
                    // is opened, so they still occur when the write below fails.
                    WriteToConsole(item, record);
                    RaiseLogEvent(item);
                }

                // The folder may hold macros expanded only now, so it is created here.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

                // Append mode creates a missing file, FileShare.Read lets readers open it during
                // the write, and the last argument requests asynchronous I/O.
                await using var stream = new FileStream(
                    filePath,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.Read,
                    4096,
                    true);

                await using var writer = new StreamWriter(stream, System.Text.Encoding.UTF8);

                await writer.WriteAsync(sb.ToString().AsMemory(), cancellationToken);
            }
            catch (Exception ex)
            {
                // Fallback in case of file system errors
                if (consoleAvailable)
                {
                    // Any failure, a cancelled write included, drops this group's text; it is
                    // reported only when a console is available.
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine($"Failed to write logs to {filePath}: {ex.Message}");
                    Console.ResetColor();
                }
            }
        }

        private void WriteToConsole(LogItemModel item, string record)
        {
            if (!consoleAvailable) return;
            
            var consoleColor = item.Level switch
            {
                Microsoft.Extensions.Logging.LogLevel.Trace => ConsoleColor.Cyan,
                Microsoft.Extensions.Logging.LogLevel.Debug => ConsoleColor.Green,
                Microsoft.Extensions.Logging.LogLevel.Information => ConsoleColor.White,
                Microsoft.Extensions.Logging.LogLevel.Warning => ConsoleColor.Yellow,
                Microsoft.Extensions.Logging.LogLevel.Error => ConsoleColor.Red,
                Microsoft.Extensions.Logging.LogLevel.Critical => ConsoleColor.Magenta,
                _ => ConsoleColor.White,
            };
                    
            Console.ForegroundColor = consoleColor;
            Console.Write(record);
            Console.ResetColor();
        }
        
        private void RaiseLogEvent(LogItemModel item)
        {
            // Handlers run on the background task; an exception from one is swallowed so the loop
            // survives, though later handlers in the list are then skipped.
            if (OnLog == null) return;
            
            try
            {
                var argument = new OnLogEventArgument(item.Category, item.Level, item.TimeStamp, item.Message);
                OnLog.Invoke(this, argument);
            }
            catch
            {
                // ignored
            }
        }

        private async Task ClearOldFilesAsync()
        {
            if (string.IsNullOrEmpty(Options.FolderPath))
                return;
            // The folder's macros are expanded as for writing.
            var folder = ReplaceTokens(Options.FolderPath);
            
            await Task.Run(() =>
            {
                // The cutoff is midnight, so with DaysToKeep 30 a file written at any hour 30 days
                // back is kept and only earlier ones are deleted.
                var cutoffDate = DateTime.Today.AddDays(-Options.DaysToKeep);
                var deletedCount = 0;

                // Recursive and matches every *.log file under the folder, not only files this
                // writer created. A folder not yet written has nothing to prune.
                foreach (var file in Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.log", SearchOption.AllDirectories) : [])
                {
                    try
                    {
                        var lastWriteTime = File.GetLastWriteTime(file);
                        if (lastWriteTime < cutoffDate)
                        {
                            File.Delete(file);
                            deletedCount++;
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }

                // Set even when the folder does not exist, so the next pass still waits another
                // ten hours.
                lastCleanupTime = DateTime.Now;
            });
        }
        
        /// <summary>
        /// Replaces macros case-insensitively, with {app} as the process name and {ts} as today's
        /// date rather than an item's, then expands %VAR% environment references. An empty path
        /// yields ApplicationData\processName\Logs.
        /// </summary>
        private string ReplaceTokens(string? path)
        {
            if (string.IsNullOrEmpty(path))
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), System.Diagnostics.Process.GetCurrentProcess().ProcessName, "Logs");

            string resultPath = path;

            string appName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            string machineName = Environment.MachineName;
        
            resultPath = resultPath.Replace("{app}", appName, StringComparison.OrdinalIgnoreCase);
            resultPath = resultPath.Replace("{machine}", machineName, StringComparison.OrdinalIgnoreCase);
            resultPath = resultPath.Replace("{ts}", DateTime.Now.ToString("yyyyMMdd"), StringComparison.OrdinalIgnoreCase);
            resultPath = Environment.ExpandEnvironmentVariables(resultPath);

            return resultPath;
        }
    }
}
