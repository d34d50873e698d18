/*
 * Collects timestamped log lines from any thread in a concurrent queue and writes them to one file
 * from a single background loop, which Initialize starts. A one-slot SemaphoreSlim makes the
 * writer, ReadLogFile and ClearLogFile take turns on the file. Initialize clears the old file
 * before the loop starts, so entries queued earlier are written into the fresh file. ShutdownAsync
 * cancels the loop and waits for it, so Initialize must have run first.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Diagnostics;

namespace SyvaRo.Models
{
    public class AppLogger
    {
        private string? _logFilePath;
        /// <summary>
        /// The limit is in kilobytes: 5 * 1024 = 5120 KB, or 5 MB.
        /// </summary>
        private int _maxLogFileSizeKB = 5 * 1024; // Default to 5 MB
        private ConcurrentQueue<string> _logQueue = new ConcurrentQueue<string>();
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private Task? _loggingTask;
        /// <summary>
        /// Has one slot, so only one file operation runs at a time across the writer loop and the
        /// public read and clear methods.
        /// </summary>
        private SemaphoreSlim _fileAccessSemaphore = new SemaphoreSlim(1, 1);
        private bool _initialized = false;

        public AppLogger()
        {
        }

        /// <summary>
        /// The path and size limit are set before the file is cleared, because ClearLogFile reads
        /// _logFilePath.
        /// </summary>
        public async Task Initialize(string logFilePath, int maxLogFileSizeKB = 5 * 1024)
        {
            _logFilePath = logFilePath;
            _maxLogFileSizeKB = maxLogFileSizeKB;
            _initialized = true;

            // Clear the log file on startup, before the writer can append queued entries to it
            await ClearLogFile();

            // Start the background logging task
            _loggingTask = Task.Run(() => ProcessLogQueueAsync(_cancellationTokenSource.Token));
        }

        public void LogInfo(string message)
        {
            EnqueueLogEntry("INFO", message);
        }

        public void LogWarning(string message)
        {
            EnqueueLogEntry("WARN", message);
        }

        public void LogError(string message, Exception? exception = null)
        {
            var fullMessage = message;
            if (exception != null)
            {
                // The exception message and stack trace are appended on new lines, so one ERROR
                // entry can span several lines in the file.
                fullMessage += $"\nException: {exception.Message}\nStackTrace: {exception.StackTrace}";
            }
            EnqueueLogEntry("ERROR", fullMessage);
        }
        public void LogDebug(string message)
        {
        }

        private void EnqueueLogEntry(string level, string message)
        {
            // Milliseconds and the UTC offset are included, e.g. "[2000-01-01 12:00:00.123 +02:00]
            // [INFO] text" for an entry.
            string timestamp = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz");
            string logEntry = $"[{timestamp}] [{level}] {message}";
            _logQueue.Enqueue(logEntry);
            Trace.WriteLine($"Enqueued: {logEntry}"); // Direct debug output
        }

        private async Task ProcessLogQueueAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Writes one entry per pass and loops straight back, so a backlog drains without
                // delay between entries.
                if (_logQueue.TryDequeue(out var logEntry))
                {
                    await WriteLogEntryToFileAsync(logEntry);
                }
                else
                {
                    // Wait before checking the queue again; a cancel ends the wait and the loop
                    await Task.Delay(100, cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                }
            }
        }

        private async Task WriteLogEntryToFileAsync(string logEntry)
        {
            await _fileAccessSemaphore.WaitAsync();
            try
            {
                var logFileInfo = new FileInfo(_logFilePath!);
                // Integer division rounds down, so with the 5120 KB default the file is deleted
                // only at 5121 * 1024 bytes or more. The entry being written then starts the new
                // file.
                if (logFileInfo.Exists && (logFileInfo.Length / 1024) > _maxLogFileSizeKB)
                {
                    File.Delete(_logFilePath!);
                    Trace.WriteLine($"Log file {_logFilePath!} exceeded {_maxLogFileSizeKB}KB. New log file created.");
                }

                await File.AppendAllTextAsync(_logFilePath!, logEntry + Environment.NewLine, Encoding.UTF8);
                Trace.WriteLine($"Written: {logEntry}"); // Direct debug output
            }
            catch (Exception ex)
            {
                // A failed write is only traced, and the entry is dropped instead of being queued
                // again.
                Trace.WriteLine($"ERROR: Failed to write to log file {_logFilePath!}: {ex.Message}"); // Direct debug output
            }
            finally
            {
                _fileAccessSemaphore.Release();
            }
        }

        public async Task<string> ReadLogFile()
        {
            // A missing file gives a message string instead of an exception, so callers always get
            // text back.
            if (!File.Exists(_logFilePath))
            {
                return $"Log file {_logFilePath!} does not exist.";
            }

            await _fileAccessSemaphore.WaitAsync();
            try
            {
                return await File.ReadAllTextAsync(_logFilePath!, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"ERROR: Failed to read log file {_logFilePath!}: {ex.Message}"); // Direct debug output
                return $"Error reading log file {_logFilePath!}: {ex.Message}";
            }
            finally
            {
                _fileAccessSemaphore.Release();
            }
        }



        public async Task ClearLogFile()
        {
            // No file means nothing to clear. The semaphore is not taken in that case.
            if (!File.Exists(_logFilePath))
            {
                return;
            }

            await _fileAccessSemaphore.WaitAsync();
            try
            {
                File.Delete(_logFilePath!);
                Trace.WriteLine($"Log file {_logFilePath!} cleared successfully."); // Direct debug output
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"ERROR: Failed to clear log file {_logFilePath!}: {ex.Message}"); // Direct debug output
            }
            finally
            {
                _fileAccessSemaphore.Release();
            }
        }

        public string? GetLogFilePath() => _logFilePath;

        public async Task ShutdownAsync()
        {
            // Signal the background task to stop
            _cancellationTokenSource.Cancel();
            // Waits for the loop to notice the cancel; the token and semaphore are disposed only
            // after it stops.
            await _loggingTask!;
            _cancellationTokenSource.Dispose();
            _fileAccessSemaphore.Dispose();
            Trace.WriteLine("AppLogger shut down."); // Direct debug output
        }


    }
}
