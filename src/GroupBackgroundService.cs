/*
 * Runs finite work in hosted services that share one static counter: each ExecuteAsync increments
 * it, runs the before hook, the work and the completion hook in order, then decrements it and asks
 * the host to stop when it reaches zero. Only services whose ExecuteAsync has begun are counted.
 * Static helpers build a Serilog configuration writing every level both to the shared console log
 * and to a new file named with the first unused daily index in a folder.
 */
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;

namespace Galvaza.Shared.BackgroundService;

public abstract class GroupBackgroundService(IHostApplicationLifetime appLifetime) : Microsoft.Extensions.Hosting.BackgroundService
{
    private static readonly Lock Locker = new();
    private static int _counter;

    protected abstract Task PerformTask(CancellationToken stoppingToken);

    protected virtual Task OnBeforeStartedAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    protected virtual Task OnCompletedAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public static LoggerConfiguration CreateDefaultLoggerConfiguration(
        string applicationName,
        string? applicationFolder = null,
        bool preferMarkdown = true)
    {
        var logFilePath = GetNextLogFilePath(applicationName, applicationFolder, preferMarkdown);
        var loggerConfiguration = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .Enrich.FromLogContext();

        loggerConfiguration.WriteTo.Sink(new ConsoleLogSerilogSink());
        // File sink shared across processes, rolling to a new file at 100,000,000 bytes and
        // keeping at most 31 files; no time-based rolling.
        loggerConfiguration.WriteTo.File(
            logFilePath,
            LogEventLevel.Verbose,
            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
            fileSizeLimitBytes: 100_000_000,
            shared: true,
            flushToDiskInterval: TimeSpan.FromSeconds(1),
            rollingInterval: RollingInterval.Infinite,
            rollOnFileSizeLimit: true,
            retainedFileCountLimit: 31);

        return loggerConfiguration;
    }

    public static string GetNextLogFilePath(string applicationName, string? applicationFolder = null,
        bool preferMarkdown = true)
    {
        // Throws for null, empty or whitespace names.
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationName);

        var targetFolder = string.IsNullOrWhiteSpace(applicationFolder)
            ? AppContext.BaseDirectory
            : applicationFolder;

        // Has no effect when the folder already exists.
        Directory.CreateDirectory(targetFolder);

        var extension = GetLogExtension(preferMarkdown);
        // Local date, invariant culture; if "App-dd-MM-yyyy-1.log" exists the probe returns the -2
        // name.
        var date = DateTime.Now.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
        var index = 1;
        while (true)
        {
            var candidate = Path.Combine(targetFolder, $"{applicationName}-{date}-{index}{extension}");
            if (!File.Exists(candidate))
                return candidate;
            index++;
        }
    }

    private static string GetLogExtension(bool preferMarkdown)
    {
        return ".log";
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The lock is static, so every subclass updates the same counter.
        using (Locker.EnterScope()) _counter++;

        try
        {
            // If a hook or the work throws, later steps are skipped and the exception surfaces
            // after the finally block runs.
            await OnBeforeStartedAsync(stoppingToken).ConfigureAwait(false);
            await PerformTask(stoppingToken).ConfigureAwait(false);
            await OnCompletedAsync(stoppingToken).ConfigureAwait(false);
        }
        finally
        {
            // The count drops even after failure or cancellation, so a failing last service still
            // stops the application.
            using (Locker.EnterScope()) _counter--;
            if (_counter == 0)
            {
                appLifetime.StopApplication();
            }
        }
    }
}
