using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Galvaza.Shared.BackgroundService;

/// <summary>
/// Provides a background service that processes items from a channel in batches, using a producer-consumer pattern.
/// </summary>
/// <remarks>Derive from this class to implement background processing where items are produced asynchronously and
/// consumed in batches for improved throughput. Typical use cases include log processing, telemetry aggregation, or
/// bulk data ingestion. The service collects items until either the batch size is reached or a timeout occurs, then
/// invokes the provided batch processing logic. All items remaining in the channel at shutdown are processed in a
/// final batch. This class is thread-safe for producers; only one consumer thread is used for batch processing.
/// </remarks>
/// <typeparam name="T">The type of items to be processed by the background service.</typeparam>
public abstract class BatchChannelBackgroundService<T>(
    int batchSize = 50,
    TimeSpan? batchTimeout = null,
    ChannelOptions? options = null
) : Microsoft.Extensions.Hosting.BackgroundService
{
    /// <summary>
    /// Zero or negative sizes throw when the service is constructed.
    /// </summary>
    private readonly int _batchSize = batchSize > 0 ? batchSize : throw new ArgumentOutOfRangeException(nameof(batchSize), "Batch size must be greater than zero.");
    /// <summary>
    /// Without a timeout, half a second is the longest a partial batch waits before it is
    /// processed.
    /// </summary>
    private readonly TimeSpan _batchTimeout = batchTimeout ?? TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// The default channel is marked single-reader because only the loop in ExecuteAsync reads it.
    /// Caller-supplied options are used as given.
    /// </summary>
    private readonly Channel<T> _channel = options switch
    {
        UnboundedChannelOptions unbounded => Channel.CreateUnbounded<T>(unbounded),
        BoundedChannelOptions bounded => Channel.CreateBounded<T>(bounded),
        _ => Channel.CreateUnbounded<T>(new UnboundedChannelOptions { SingleReader = true })
    };

    /// <summary>
    /// Gets a <see cref="ChannelWriter{T}"/> that can be used to asynchronously write items to the underlying channel.
    /// </summary>
    /// <remarks>Use the returned <see cref="ChannelWriter{T}"/> to enqueue items for processing by the background service.
    /// Multiple producers can safely write to the channel concurrently. The writer's lifetime is tied to the owning object;
    /// disposing the owner will complete the channel and prevent further writes.</remarks>
    public ChannelWriter<T> Writer => _channel.Writer;

    /// <summary>
    /// Gets the reader for the underlying channel, providing asynchronous access to emitted events or messages.
    /// </summary>
    public ChannelReader<T> Reader => _channel.Reader;

    /// <summary>
    /// Invoked before the background service begins processing. Override this method to perform initialization logic
    /// required before execution starts.
    /// </summary>
    /// <remarks>Override this method to prepare resources, perform asynchronous setup, or validate configuration
    /// before the background service starts processing. The base implementation does nothing.</remarks>
    /// <param name="cancellationToken">A cancellation token that can be used to signal that the initialization should be stopped gracefully.</param>
    /// <returns>A task that represents the asynchronous initialization operation.</returns>
    protected virtual Task OnBeforeStartedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Called when processing has completed. Override this method to perform cleanup or finalization logic after all
    /// work is done.
    /// </summary>
    /// <remarks>Override this method to release resources, log completion, or perform any final actions when the
    /// operation completes. The base implementation does nothing.</remarks>
    /// <param name="cancellationToken">A cancellation token that can be used to observe cancellation requests.</param>
    /// <returns>A task that represents the asynchronous completion operation.</returns>
    protected virtual Task OnCompletedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Processes the given batch of items asynchronously.
    /// </summary>
    protected abstract Task ProcessBatchAsync(IReadOnlyList<T> batch, CancellationToken cancellationToken);

    /// <summary>
    /// Asynchronously executes the background service's main processing loop, pulling items from the channel reader in batches and handling
    /// completion and cancellation gracefully.
    /// </summary>
    /// <remarks>This method is intended to be overridden by derived classes to implement custom background
    /// processing logic. The processing loop batches items for efficiency, invokes completion hooks, and ensures
    /// pending items are handled when shutting down. The method respects cancellation requests and ensures that
    /// resources are cleaned up even if processing is interrupted.</remarks>
    /// <param name="stoppingToken">A cancellation token that can be used to signal that the background service should stop processing.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // This runs outside the try, so if it throws, neither the final drain nor OnCompletedAsync
        // runs.
        await OnBeforeStartedAsync(stoppingToken).ConfigureAwait(false);

        var batch = new List<T>(_batchSize);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // A fresh linked source is created per batch. The timer starts when collection for
                // this batch begins, and a stop request also cancels the wait.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                timeoutCts.CancelAfter(_batchTimeout);

                // Only timeouts are swallowed here. A cancellation caused by stopping goes to the
                // outer catch, and the finally block then flushes the partial batch.
                try
                {
                    while (true)
                    {
                        // Try to fill the batch without blocking
                        while (batch.Count < _batchSize && _channel.Reader.TryRead(out var item))
                        {
                            batch.Add(item);
                        }

                        // Wait for more items until the batch is full, the channel completes or the timeout elapses
                        if (batch.Count >= _batchSize || !await _channel.Reader.WaitToReadAsync(timeoutCts.Token).ConfigureAwait(false))
                        {
                            break;
                        }
                    }
                }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                {
                    // Timeout, process what we have
                }

                if (batch.Count > 0)
                {
                    // A copy is passed because the list is cleared and reused for the next batch.
                    // If processing throws, the list is not cleared, so the finally block passes
                    // these items again along with whatever is left.
                    await ProcessBatchAsync(batch.ToList(), stoppingToken).ConfigureAwait(false);
                    batch.Clear();
                }
                else if (_channel.Reader.Completion.IsCompleted)
                {
                    // Only an empty batch on a completed, fully read channel ends the loop. An
                    // empty batch after a timeout just starts another wait.
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Graceful shutdown
        }
        finally
        {
            // Process any remaining items
            while (_channel.Reader.TryRead(out var item))
            {
                // The final drain ignores the batch size. With a size of 50 and 180 items left,
                // one call receives all 180 plus any unflushed items.
                batch.Add(item);
            }

            if (batch.Count > 0)
            {
                try
                {
                    // The stop token is already cancelled here, so passing None lets the final
                    // batch run to completion.
                    await ProcessBatchAsync(batch.ToList(), CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                    // Ignore errors during shutdown
                }
            }

            try
            {
                // This receives the stop token, which is usually cancelled by now, so an override
                // that checks it may return at once.
                await OnCompletedAsync(stoppingToken).ConfigureAwait(false);
            }
            catch
            {
                // Ignore errors during shutdown
            }
        }
    }
}
