/*
 * Ties a ConsoleLog's lifetime to the host: ExecuteAsync idles until the stopping token fires,
 * then stops the log so its loop prints the remaining lines. The shared instance is used when none
 * is passed.
 */
using Microsoft.Extensions.Hosting;

namespace Galvaza.Shared.BackgroundService;

public sealed class ConsoleLogBackgroundService : Microsoft.Extensions.Hosting.BackgroundService
{
    public ConsoleLogBackgroundService(ConsoleLog? consoleLog = null)
    {
        Log = consoleLog ?? ConsoleLog.Instance;
    }

    public ConsoleLog Log { get; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            await Log.StopAsync().ConfigureAwait(false);
        }
    }
}
