/*
 * Runs a subclass's task repeatedly at a fixed positive interval until the stopping token fires,
 * with one hook before the timer starts and one after the loop ends. The first run comes one
 * interval after start, not immediately.
 */
namespace Galvaza.Shared.BackgroundService;

public abstract class PeriodicBackgroundService(TimeSpan interval) : Microsoft.Extensions.Hosting.BackgroundService
{
    /// <summary>
    /// Zero or negative intervals throw when the service is constructed.
    /// </summary>
    public TimeSpan Interval { get; } = interval > TimeSpan.Zero
        ? interval
        : throw new ArgumentOutOfRangeException(nameof(interval), "Interval must be greater than zero.");

    protected abstract Task PerformPeriodicTaskAsync(CancellationToken stoppingToken);

    protected virtual Task OnBeforeStartedAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    protected virtual Task OnCompletedAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await OnBeforeStartedAsync(stoppingToken).ConfigureAwait(false);
        using var timer = new PeriodicTimer(Interval);
        try
        {
            // PeriodicTimer buffers at most one tick, so a task longer than the interval runs
            // again at once, with no backlog of missed runs.
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                await PerformPeriodicTaskAsync(stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            try
            {
                // On normal shutdown the hook receives an already-cancelled token; its exceptions
                // are swallowed, while errors from the periodic task still propagate after it
                // runs.
                await OnCompletedAsync(stoppingToken).ConfigureAwait(false);
            }
            catch
            {
                // Optional cleanup must not prevent service stop.
            }
        }
    }
}
