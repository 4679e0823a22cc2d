/*
 * Tests ChannelBackgroundService through Worker, which passes every item to a delegate from the
 * test. In the first test that delegate comes from the container, and the test checks that one
 * instance is both the injectable service and the hosted service, that the bounded options apply,
 * and that two items are processed at once. The second test checks that items still queued when
 * the service stops are processed anyway.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Galvaza.Shared.BackgroundService.Tests;

/// <summary>
/// Hands each item to the test's own delegate.
/// </summary>
public sealed class Worker(Func<int, CancellationToken, Task> process) : ChannelBackgroundService<int>
{
    protected override Task ProcessItemAsync(int item, CancellationToken cancellationToken) => process(item, cancellationToken);
}

[Collection(Serial.Name)]
public sealed class ChannelTests
{
    [Fact]
    public async Task ProducersReachTheHostedServiceWhichRunsWithTheRegisteredOptionsAndWorkers()
    {
        var processed = new ConcurrentBag<int>();
        var bothIn = new TaskCompletionSource();
        var entered = 0;
        var builder = Serial.QuietHostBuilder();
        builder.Services.AddSingleton<Func<int, CancellationToken, Task>>(async (item, ct) =>
        {
            processed.Add(item);
            // Each item waits until both are in, so one worker alone would never finish.
            if (Interlocked.Increment(ref entered) == 2)
                bothIn.SetResult();
            await bothIn.Task.WaitAsync(Serial.Patience, ct);
        });
        // Each delegate call waits for the other, so the last argument must let two items be in
        // process at once, or the test times out.
        builder.Services.AddChannelBackgroundService<Worker, int>(new BoundedChannelOptions(1), 2);
        using var host = builder.Build();

        var worker = host.Services.GetRequiredService<Worker>();
        Assert.Same(worker, host.Services.GetServices<IHostedService>().OfType<Worker>().Single());
        // Nothing reads before StartAsync, so with capacity 1 the first write fits and the second
        // is refused because the channel is full.
        Assert.True(worker.Writer.TryWrite(1));
        Assert.False(worker.Writer.TryWrite(2));

        await host.StartAsync();
        // After start, this waits only until a worker has taken item 1 and freed the single slot.
        await worker.Writer.WriteAsync(2);
        await bothIn.Task.WaitAsync(Serial.Patience);
        await host.StopAsync();

        // A ConcurrentBag keeps no order, so the items are sorted before comparing.
        Assert.Equal([1, 2], processed.Order());
    }

    [Fact]
    public async Task ItemsStillQueuedAtStopAreProcessed()
    {
        var processed = new ConcurrentQueue<int>();
        var firstIn = new TaskCompletionSource();
        var worker = new Worker(async (item, ct) =>
        {
            processed.Enqueue(item);
            if (item != 0)
                return;
            firstIn.SetResult();
            // Holds the only worker until the stop cancels it.
            await Task.Delay(Timeout.Infinite, ct);
        });
        for (var i = 0; i < 5; i++)
            worker.Writer.TryWrite(i);

        await worker.StartAsync(CancellationToken.None);
        await firstIn.Task.WaitAsync(Serial.Patience);
        await worker.StopAsync(CancellationToken.None);

        // Only one worker runs here, so items 1 to 4 are expected in queue order, all of them
        // after the stop has canceled item 0.
        Assert.Equal([0, 1, 2, 3, 4], processed);
    }
}
