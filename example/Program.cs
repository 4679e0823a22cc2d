using Galvaza.Shared.BackgroundService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

// Scans FOLDER: every file under each of its subfolders is logged with its label and size, then the
// total; the program ends by itself when the scan is done.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- FOLDER");
    return 2;
}

var folder = new DirectoryInfo(args[0]);
Log.Logger = GroupBackgroundService
    .CreateDefaultLoggerConfiguration("Example", Path.Combine(AppContext.BaseDirectory, "logs"))
    .CreateLogger();
try
{
    var builder = Host.CreateApplicationBuilder();
    builder.Services.AddConsoleLog();
    builder.Services.AddChannelBackgroundService<FileLogger, (string, FileInfo)>();
    // The folder enumerator asks for the file service by its base type.
    builder.Services.AddSingleton<ChannelFileEnumerator>(sp => sp.GetRequiredService<FileLogger>());
    builder.Services.AddSingleton(folder);
    builder.Services.AddChannelBackgroundService<ChannelFolderEnumerator, DirectoryInfo>();
    builder.Services.AddGroupBackgroundService<ScanJob, ScanSettings>(new ScanSettings(folder.FullName));
    await builder.Build().RunAsync().ConfigureAwait(false);
    return 0;
}
finally
{
    await Log.CloseAndFlushAsync().ConfigureAwait(false);
}

/// <summary>
/// The folder that the scan reads.
/// </summary>
public sealed record ScanSettings(string Folder);

/// <summary>
/// Logs each file that the folder enumerator hands on, and counts them.
/// </summary>
public sealed class FileLogger : ChannelFileEnumerator
{
    private long _count;
    private long _totalBytes;

    /// <summary>
    /// Files received so far.
    /// </summary>
    public long Count => Interlocked.Read(ref _count);

    /// <summary>
    /// Their size in bytes, added up.
    /// </summary>
    public long TotalBytes => Interlocked.Read(ref _totalBytes);

    protected override Task ProcessItemAsync((string, FileInfo) item, CancellationToken cancellationToken)
    {
        var (label, file) = item;
        Log.Information("{Label} {Name}: {Size} bytes", label, file.Name, file.Length);
        Interlocked.Increment(ref _count);
        Interlocked.Add(ref _totalBytes, file.Length);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Waits for the file service to finish and logs the total; the application stops when it ends.
/// </summary>
public sealed class ScanJob(IHostApplicationLifetime appLifetime, ScanSettings settings, FileLogger files)
    : GroupBackgroundService<ScanSettings>(appLifetime, settings)
{
    protected override async Task PerformTask(CancellationToken stoppingToken)
    {
        // The stop token ends the wait when the scan fails, so shutdown is not held up.
        await files.ExecuteTask!.WaitAsync(stoppingToken).ConfigureAwait(false);
        Log.Information("{Folder}: {Count} files, {Size} bytes in total", Settings.Folder, files.Count,
            files.TotalBytes);
    }
}
