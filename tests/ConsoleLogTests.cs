/*
 * Tests ConsoleLog against a captured console. The checks cover printing by its own timer loop,
 * keeping each thread's lines in order, printing a null line as an empty one, refusing writes
 * after StopAsync or Complete, and printing queued lines when a host that uses AddConsoleLog shuts
 * down.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Galvaza.Shared.BackgroundService.Tests;

[Collection(Serial.Name)]
public sealed class ConsoleLogTests
{
    [Fact]
    public async Task LinesFromManyThreadsPrintInOrderAndStopPrintsTheRest()
    {
        using var console = new ConsoleCapture();
        var log = new ConsoleLog(flushIntervalMs: 10);

        log.WriteLine("first");
        // The loop prints on its own, before any stop, and a flush waits for it.
        await log.FlushLogsAsync().WaitAsync(Serial.Patience);
        Assert.Contains("first", console.Text);

        // Lines from the four threads may interleave, but each thread's 50 lines must come out in
        // the order it wrote them.
        Parallel.For(0, 4, t =>
        {
            for (var i = 0; i < 50; i++)
                log.Write($"t{t}-{i}");
        });
        log.WriteLine(null!);
        await log.StopAsync();

        // WriteLine reports false once the log has stopped, and the line is never printed.
        Assert.False(log.WriteLine("late"));
        // The captured text ends with a newline, so Split leaves an empty last entry; the
        // null-line check below drops it.
        var lines = console.Text.Split(Environment.NewLine);
        for (var t = 0; t < 4; t++)
        {
            var mine = lines.Where(l => l.StartsWith($"t{t}-")).ToArray();
            Assert.Equal(Enumerable.Range(0, 50).Select(i => $"t{t}-{i}"), mine);
        }
        // The null line is printed empty.
        Assert.Contains("", lines[..^1]);
        Assert.DoesNotContain("late", console.Text);
    }

    [Fact]
    public async Task CompleteStopsWithoutWaiting()
    {
        var log = new ConsoleLog();
        // Complete alone, without StopAsync, must already refuse writes and still let a flush
        // finish.
        log.Complete();

        Assert.False(log.WriteLine("late"));
        await log.FlushLogsAsync().WaitAsync(Serial.Patience);
    }

    [Fact]
    public async Task AddConsoleLogPrintsWhatIsQueuedWhenTheHostStops()
    {
        using var console = new ConsoleCapture();
        // A long interval, so only the stop can print the line.
        var log = new ConsoleLog(flushIntervalMs: 60_000);
        var job = new GateA();
        var builder = Serial.QuietHostBuilder();
        builder.Services.AddConsoleLog(log);
        // The host stops by itself once this job is released, as a program's would.
        builder.Services.AddGroupBackgroundService<GatedJob<GateA>, GateA>(job);
        using var host = builder.Build();
        await host.StartAsync();
        await job.Entered.Task.WaitAsync(Serial.Patience);

        Assert.Same(log, host.Services.GetRequiredService<ConsoleLog>());
        log.WriteLine("queued before stop");
        job.Released.SetResult();
        // Releasing the job lets the host stop on its own, and that stop is what prints the queued
        // line.
        await host.WaitForShutdownAsync().WaitAsync(Serial.Patience);

        Assert.Contains("queued before stop", console.Text);
        Assert.False(log.WriteLine("late"));
        // Without an argument, AddConsoleLog registers the shared ConsoleLog.Instance.
        Assert.Same(ConsoleLog.Instance,
            new ServiceCollection().AddConsoleLog().BuildServiceProvider().GetRequiredService<ConsoleLog>());
    }
}
