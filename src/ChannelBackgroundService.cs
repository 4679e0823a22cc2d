using Microsoft.Extensions.Hosting;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Galvaza.Shared.BackgroundService;

/// <summary>
/// Provides a background service that processes items from a channel using one or more worker tasks.
/// </summary>
/// <remarks>Derive from this class to implement background processing that enqueues work items and processes them
/// asynchronously using configurable worker concurrency. Typical use cases include log processing, telemetry
/// aggregation, or any producer/consumer pattern where work items are produced and consumed in a background host.
/// The service starts and stops with the host and ensures that any
/// pending items are processed during shutdown when possible.</remarks>
/// <typeparam name="T">The type of items to enqueue and process in the background channel.</typeparam>
public abstract class ChannelBackgroundService<T> : Microsoft.Extensions.Hosting.BackgroundService
{
    /// <summary>
    /// Guards the options, the worker count and lazy channel creation, since producers may touch
    /// Writer from other threads while the host is starting.
    /// </summary>
    private readonly Lock _lock = new();
    private Channel<T>? _channel;
    private ChannelOptions? _options;
    private int _workerCount = 1;

    /// <summary>
    /// Initializes a new instance of the ChannelBackgroundService class using the specified channel options and worker
    /// count.
    /// </summary>
    /// <param name="options">The options that configure the underlying channel for message passing. If null, default channel options are used.</param>
    /// <param name="workerCount">The number of concurrent worker tasks to use for processing messages from the channel. Must be at least 1.</param>
    public ChannelBackgroundService(ChannelOptions? options = null, int workerCount = 1)
    {
        _options = options;
        // The count is clamped to the range 1 to twice ProcessorCount. On 8 logical processors, 0
        // becomes 1 and 40 becomes 16.
        _workerCount = Math.Clamp(workerCount, 1, Environment.ProcessorCount * 2);
    }

    /// <summary>
    /// Initializes a new instance of the ChannelBackgroundService class using the specified number of worker tasks.
    /// </summary>
    /// <param name="workerCount">The number of concurrent worker tasks to use for processing messages from the channel. Must be at least 1.</param>
    public ChannelBackgroundService(int workerCount) : this(null, workerCount)
    {
    }

    /// <summary>
    /// Gets or sets the number of worker tasks that process items from the channel.
    /// </summary>
    /// <remarks>Increasing the worker count enables concurrent processing of channel messages, which can improve throughput on multi-core systems.
    /// Setting this property does not affect workers that are already running; changes take effect on the next execution cycle.
    /// If the value is less than 1, it is clamped to 1. The maximum value is twice the number of processor cores.</remarks>
    public int WorkerCount
    {
        get { using (_lock.EnterScope()) return _workerCount; }
        set { using (_lock.EnterScope()) _workerCount = Math.Clamp(value, 1, Environment.ProcessorCount * 2); }
    }

    /// <summary>
    /// Gets or sets the options used to configure the underlying message channel.
    /// </summary>
    /// <remarks>Changing this property after the channel has been created has no effect. To apply new options,
    /// set this property before the channel is initialized, typically before starting the background service.</remarks>
    public ChannelOptions? Options
    {
        get { using (_lock.EnterScope()) return _options; }
        // The value is only read when the channel is first created. After that, a new value is
        // stored but never used.
        set { using (_lock.EnterScope()) _options = value; }
    }

    /// <summary>
    /// Gets a <see cref="ChannelWriter{T}"/> that can be used to asynchronously write items to the underlying channel.
    /// </summary>
    /// <remarks>Use the returned <see cref="ChannelWriter{T}"/> to enqueue items for processing by the background service.
    /// Multiple producers can safely write to the channel concurrently. The writer's lifetime is tied to the owning object;
    /// disposing the owner will complete the channel and prevent further writes.</remarks>
    public ChannelWriter<T> Writer => GetOrCreateChannel().Writer;

    /// <summary>
    /// Gets the <see cref="ChannelReader{T}"/> associated with the underlying channel.
    /// </summary>
    /// <remarks>Use this reader to asynchronously read items from the channel as they are written by producers.
    /// The reader supports cancellation and can be used in scenarios such as log streaming, telemetry processing, or
    /// data pipelines where the producer and consumer are decoupled.</remarks>
    public ChannelReader<T> Reader => GetOrCreateChannel().Reader;

    /// <summary>
    /// Configures the channel options and worker count used for processing messages in the background service.
    /// </summary>
    /// <remarks>Changing these settings may affect how messages are processed and the concurrency of background
    /// workers. This method should be called before starting the background service to ensure the new configuration
    /// takes effect.</remarks>
    /// <param name="options">The channel options that determine how messages are transmitted between producers and consumers. Specify null to use
    /// default options.</param>
    /// <param name="workerCount">The number of concurrent worker tasks that process messages from the channel. Must be greater than zero.</param>
    public void Configure(ChannelOptions? options, int workerCount)
    {
        using (_lock.EnterScope())
        {
            _options = options;
            // Options set after the channel exists have no effect. The worker count is still read
            // when ExecuteAsync starts.
            _workerCount = Math.Clamp(workerCount, 1, Environment.ProcessorCount * 2);
        }
    }

    private Channel<T> GetOrCreateChannel()
    {
        using (_lock.EnterScope())
        {
            // This is checked under the lock, so concurrent first calls create exactly one
            // channel.
            if (_channel != null) return _channel;
            // By default the channel is single-reader only when one worker is configured at
            // creation time. Raising WorkerCount afterwards does not change that flag.
            _channel = _options switch
            {
                UnboundedChannelOptions unbounded => Channel.CreateUnbounded<T>(unbounded),
                BoundedChannelOptions bounded => Channel.CreateBounded<T>(bounded),
                _ => Channel.CreateUnbounded<T>(new UnboundedChannelOptions { SingleReader = _workerCount == 1 })
            };
            return _channel;
        }
    }

    /// <summary>
    /// Called before the background service starts processing. Override to perform asynchronous initialization logic required before execution begins.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token that can be used to signal that initialization should be aborted.</param>
    /// <returns>A task that represents the asynchronous initialization operation.</returns>
    protected virtual Task OnBeforeStartedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Called when the operation has completed. Override this method to perform any necessary cleanup or finalization actions after
    /// all work is finished.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token that can be used to observe requests to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous cleanup operation.</returns>
    protected virtual Task OnCompletedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// When overridden in a derived class, processes a single item asynchronously using the specified cancellation token.
    /// </summary>
    /// <remarks>This method is typically called within an asynchronous processing loop and should be
    /// implemented to handle the specific processing logic for items of type <typeparamref name="T"/>. The method
    /// should respect the provided cancellation token to allow cancellation of long-running operations.</remarks>
    /// <param name="item">The item to process.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the processing operation.</param>
    /// <returns>A task that represents the asynchronous processing operation.</returns>
    protected abstract Task ProcessItemAsync(T item, CancellationToken cancellationToken);

    /// <summary>
    /// Asynchronously executes the background service, processing channel items using the specified number of worker
    /// tasks.
    /// </summary>
    /// <remarks>The number of concurrent workers and the underlying channel are determined by the service's
    /// configuration. Workers consume items from the channel until the provided cancellation token is triggered. If
    /// cancellation is requested, any remaining items in the channel are processed before exit.</remarks>
    /// <param name="stoppingToken">A cancellation token that is triggered when the service is signaled to stop. Used to gracefully terminate
    /// background processing.</param>
    /// <returns>A task that represents the asynchronous operation. The task completes when background processing is finished.</returns>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Workers start only after this returns, so anything a subclass writes here waits in the
        // channel. With a bounded channel in Wait mode, writing past capacity here would not
        // return.
        await OnBeforeStartedAsync(stoppingToken).ConfigureAwait(false);

        var channel = GetOrCreateChannel();
        // Read once, so later changes to WorkerCount take effect only on a later ExecuteAsync.
        var workerCount = WorkerCount;

        // All workers read the same channel, so with more than one worker, items are processed
        // concurrently and in no fixed order.
        var workers = Enumerable.Range(0, workerCount)
            .Select(_ => RunWorkerAsync(channel, stoppingToken))
            .ToArray();

        // If ProcessItemAsync throws anything other than a cancellation, that worker still drains
        // in its finally block. WhenAll then rethrows, and OnCompletedAsync is skipped.
        await Task.WhenAll(workers).ConfigureAwait(false);

        try
        {
            await OnCompletedAsync(stoppingToken).ConfigureAwait(false);
        }
        catch
        {
            // Ignore exceptions during shutdown
        }
    }

    private async Task RunWorkerAsync(Channel<T> channel, CancellationToken cancellationToken)
    {
        try
        {
            // The loop ends normally once the channel is completed and empty. A stop request
            // throws instead.
            while (await channel.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                while (channel.Reader.TryRead(out var item))
                {
                    // An item whose processing is cancelled by the stop token is not retried in
                    // the drain below.
                    await ProcessItemAsync(item, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Graceful shutdown
        }
        finally
        {
            // Process remaining items during shutdown
            while (channel.Reader.TryRead(out var item))
            {
                try
                {
                    // Each worker drains concurrently with CancellationToken.None and swallows
                    // per-item errors, so one failure does not end the drain.
                    await ProcessItemAsync(item, CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                    // Ignore errors during shutdown processing
                }
            }
        }
    }
}
