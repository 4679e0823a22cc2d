/*
 * Buffers console lines in an unbounded channel that any thread may write and one background loop,
 * started by the constructor, drains. On each timer tick at the flush interval the loop prints
 * queued lines and can redraw a one-line spinner with the wait message, erasing it before the next
 * printed line. The queued and printed counters let FlushLogsAsync wait for earlier writes.
 * StopAsync, Complete and Dispose complete the channel and cancel the loop, which then prints what
 * remains; after that WriteLine returns false.
 */
using System.Threading.Channels;

namespace Galvaza.Shared.BackgroundService;

public sealed class ConsoleLog : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Shared instance used by callers without their own; built on first access, which also starts
    /// its loop.
    /// </summary>
    private static readonly Lazy<ConsoleLog> DefaultInstance = new(() => new ConsoleLog(
        waitMessage: "[INFO] Working...",
        enableSpinner: false,
        flushIntervalMs: 100));

    private static readonly char[] SpinnerFrames = { '|', '/', '-', '\\' };

    private readonly CancellationTokenSource _cts = new();
    private readonly Task _flushTask;
    private readonly Channel<string> _logChannel = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = false
    });
    /// <summary>
    /// One lock guards the wait message, spinner flag and interval, since the loop reads them while
    /// setters run on other threads.
    /// </summary>
    private readonly Lock _waitMessageLock = new();
    private bool _enableSpinner;
    private int _flushIntervalMs = 100;
    // Lines accepted by WriteLine and lines printed by the loop, so FlushLogsAsync knows when it
    // is done.
    private long _queued;
    private long _printed;
    private string _waitMessage = "[INFO] Working...";

    public ConsoleLog(string waitMessage = "[INFO] Working...", bool enableSpinner = false, int flushIntervalMs = 100)
    {
        _waitMessage = string.IsNullOrWhiteSpace(waitMessage) ? "[INFO] Working..." : waitMessage;
        _enableSpinner = enableSpinner;
        // The interval has a floor of 10 ms, so 0 or -5 becomes 10.
        _flushIntervalMs = Math.Max(10, flushIntervalMs);
        // The loop reads the interval once when it creates its timer, so later FlushIntervalMs
        // changes do not alter this instance's tick rate.
        _flushTask = Task.Run(FlushLoopAsync);
    }

    public static ConsoleLog Instance => DefaultInstance.Value;

    public string WaitMessage
    {
        get
        {
            using (_waitMessageLock.EnterScope()) return _waitMessage;
        }
        set
        {
            using (_waitMessageLock.EnterScope())
                _waitMessage = string.IsNullOrWhiteSpace(value) ? "[INFO] Working..." : value;
        }
    }

    public bool EnableSpinner
    {
        get
        {
            using (_waitMessageLock.EnterScope()) return _enableSpinner;
        }
        set
        {
            using (_waitMessageLock.EnterScope()) _enableSpinner = value;
        }
    }

    public int FlushIntervalMs
    {
        get
        {
            using (_waitMessageLock.EnterScope()) return _flushIntervalMs;
        }
        set
        {
            using (_waitMessageLock.EnterScope())
                _flushIntervalMs = Math.Max(10, value);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _cts.Dispose();
    }

    public void Dispose()
    {
        // Blocks the calling thread until the loop has ended.
        StopAsync().GetAwaiter().GetResult();
        _cts.Dispose();
    }

    public bool WriteLine(string message)
    {
        // Null is queued as an empty line; returns false once the channel has been completed.
        // Counted before the write, so a flush never waits on fewer lines than were queued.
        Interlocked.Increment(ref _queued);
        if (_logChannel.Writer.TryWrite(message ?? string.Empty)) return true;
        // Undoes the count so FlushLogsAsync never waits for a line that was refused.
        Interlocked.Decrement(ref _queued);
        return false;
    }

    public bool Write(string message)
    {
        return WriteLine(message);
    }

    public ConsoleLog SetWaitMessage(string waitMessage)
    {
        WaitMessage = waitMessage;
        return this;
    }

    public void Complete()
    {
        // Same shutdown as StopAsync, but returns without waiting for the loop to print the rest.
        _logChannel.Writer.TryComplete();
        _cts.Cancel();
    }

    public async Task StopAsync()
    {
        _logChannel.Writer.TryComplete();
        _cts.Cancel();
        try
        {
            await _flushTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Waits until the loop has printed every line queued before this call, or has ended.
    /// </summary>
    public async Task FlushLogsAsync()
    {
        var queued = Interlocked.Read(ref _queued);
        // Lines written after the snapshot are not awaited; the IsCompleted check is needed
        // because the final drain does not raise _printed.
        while (Interlocked.Read(ref _printed) < queued && !_flushTask.IsCompleted)
            await Task.Delay(10).ConfigureAwait(false);
    }

    private async Task FlushLoopAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(FlushIntervalMs));
        var spinnerActive = false;
        var lastRenderedLength = 0;
        try
        {
            var frameIndex = 0;
            // Cancelling _cts makes this await throw OperationCanceledException, which ends the
            // loop through the catch below.
            while (await timer.WaitForNextTickAsync(_cts.Token).ConfigureAwait(false))
            {
                while (_logChannel.Reader.TryRead(out var message))
                {
                    // Erases the spinner first so a log line never shares its row.
                    if (spinnerActive)
                    {
                        Console.Write(ClearLine(lastRenderedLength));
                        spinnerActive = false;
                        lastRenderedLength = 0;
                    }

                    Console.WriteLine(message);
                    Interlocked.Increment(ref _printed);
                }

                // The spinner is skipped when output is redirected, where carriage returns would
                // leave every frame in the output.
                if (!_cts.IsCancellationRequested && EnableSpinner && !Console.IsOutputRedirected)
                {
                    var render = $"\r{WaitMessage} {SpinnerFrames[frameIndex++ % SpinnerFrames.Length]}";
                    // The leading carriage return is not visible, so for "[INFO] Working... |"
                    // plus it (20 chars) 19 columns are cleared later.
                    lastRenderedLength = Math.Max(0, render.Length - 1);
                    Console.Write(render);
                    spinnerActive = true;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            if (spinnerActive)
                Console.Write(ClearLine(lastRenderedLength));
            // Lines left after cancellation are printed here; they are not counted in _printed.
            while (_logChannel.Reader.TryRead(out var message))
                Console.WriteLine(message);
        }
    }

    private static string ClearLine(int length)
    {
        // Returns to column start, overwrites the old text with spaces, then returns again so the
        // next write starts clean.
        return "\r" + new string(' ', Math.Max(0, length)) + "\r";
    }
}
