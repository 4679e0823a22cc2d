/*
 * Tests the batching and periodic base services directly, without a host. Each test writes its
 * items first, calls StartAsync, waits on a completion source that the subclass sets, then calls
 * StopAsync and checks the steps recorded. The subclasses only record what the base classes hand
 * them, so each assertion is about the base classes' order of calls. The last test checks that the
 * constructors reject a zero batch size and a zero interval.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Galvaza.Shared.BackgroundService.Tests;

/// <summary>
/// Records each batch as "0,1,2", then "completed".
/// </summary>
public sealed class Batcher(int batchSize, TimeSpan batchTimeout, Func<CancellationToken, Task>? hold = null)
    : BatchChannelBackgroundService<int>(batchSize, batchTimeout)
{
    public readonly ConcurrentQueue<string> Steps = new();
    public readonly TaskCompletionSource TwoBatches = new();

    protected override async Task ProcessBatchAsync(IReadOnlyList<int> batch, CancellationToken cancellationToken)
    {
        // The final batch at stop is expected to get through, so hold is skipped when the token
        // cannot be canceled; with CancellationToken.None, Task.Delay(Timeout.Infinite, ct) would
        // never end.
        if (hold != null && cancellationToken.CanBeCanceled)
            await hold(cancellationToken);
        Steps.Enqueue(string.Join(",", batch));
        // This fires once, on the second recorded batch; "completed" is added by OnCompletedAsync
        // and never reaches this check.
        if (Steps.Count == 2)
            TwoBatches.TrySetResult();
    }

    protected override Task OnCompletedAsync(CancellationToken cancellationToken)
    {
        Steps.Enqueue("completed");
        return Task.CompletedTask;
    }
}

/// <summary>
/// Counts its runs and says when the third has run.
/// </summary>
public sealed class Ticker(TimeSpan interval) : PeriodicBackgroundService(interval)
{
    public int Runs;
    public bool Completed;
    public readonly TaskCompletionSource ThreeRuns = new();

    protected override Task PerformPeriodicTaskAsync(CancellationToken stoppingToken)
    {
        // Runs goes up by one per call, so it equals 3 exactly once and SetResult is called only
        // once.
        if (++Runs == 3)
            ThreeRuns.SetResult();
        return Task.CompletedTask;
    }

    protected override Task OnCompletedAsync(CancellationToken cancellationToken)
    {
        Completed = true;
        return Task.CompletedTask;
    }
}

public sealed class BatchAndPeriodicTests
{
    [Fact]
    public async Task ItemsArriveInFullBatchesThenAPartialOneAfterTheTimeout()
    {
        // With batch size 3 and four items, "0,1,2" fills at once; "3" alone has to wait out the
        // 100 ms timeout to form the second, partial batch.
        var batcher = new Batcher(3, TimeSpan.FromMilliseconds(100));
        for (var i = 0; i < 4; i++)
            batcher.Writer.TryWrite(i);

        await batcher.StartAsync(CancellationToken.None);
        await batcher.TwoBatches.Task.WaitAsync(Serial.Patience);
        await batcher.StopAsync(CancellationToken.None);

        // Nothing is left in the channel at stop, so no empty batch appears before "completed".
        Assert.Equal(["0,1,2", "3", "completed"], batcher.Steps);
    }

    [Fact]
    public async Task AtStopEveryRemainingItemGoesInOneLastBatchThenCompletes()
    {
        var held = new TaskCompletionSource();
        // The first batch is held until the stop cancels it; its items are sent again at the end.
        var batcher = new Batcher(2, TimeSpan.FromMinutes(1), async ct =>
        {
            held.SetResult();
            await Task.Delay(Timeout.Infinite, ct);
        });
        for (var i = 0; i < 5; i++)
            batcher.Writer.TryWrite(i);

        await batcher.StartAsync(CancellationToken.None);
        await held.Task.WaitAsync(Serial.Patience);
        await batcher.StopAsync(CancellationToken.None);

        // "0,1" is never recorded because hold runs before Steps.Enqueue, and the canceled first
        // call throws out of it.
        Assert.Equal(["0,1,2,3,4", "completed"], batcher.Steps);
    }

    [Fact]
    public async Task PeriodicTaskRunsOncePerIntervalUntilStopThenCompletes()
    {
        var ticker = new Ticker(TimeSpan.FromMilliseconds(100));
        var clock = Stopwatch.StartNew();

        await ticker.StartAsync(CancellationToken.None);
        // At a 100 ms interval with a wait before the first run, the third run comes at about 300
        // ms; the check allows anything from 250 ms.
        await ticker.ThreeRuns.Task.WaitAsync(Serial.Patience);
        // The first run waits a whole interval too.
        Assert.True(clock.ElapsedMilliseconds >= 250, $"3 runs in {clock.ElapsedMilliseconds} ms");
        await ticker.StopAsync(CancellationToken.None);

        Assert.True(ticker.Completed);
    }

    [Fact]
    public void NonPositiveBatchSizeOrIntervalThrows()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new Batcher(0, TimeSpan.FromSeconds(1)));
        Assert.Throws<ArgumentOutOfRangeException>(() => new Ticker(TimeSpan.Zero));
    }
}
