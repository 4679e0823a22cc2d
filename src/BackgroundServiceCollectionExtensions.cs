using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Channels;

namespace Galvaza.Shared.BackgroundService;

/// <summary>
/// Provides extension methods for registering background services in an <see cref="IServiceCollection"/>.
/// </summary>
/// <remarks>These extension methods simplify the registration and configuration of <see cref="ChannelBackgroundService{T}"/>
/// and <see cref="ConsoleLogBackgroundService"/> instances as hosted services in a .NET dependency injection container. Use these methods to
/// enable background processing of work items or console logging without manual service wiring. The methods support
/// customization of channel options and worker count, and ensure that background services are properly registered for
/// dependency injection and lifecycle management.</remarks>
public static class BackgroundServiceCollectionExtensions
{
    /// <summary>
    /// Registers a ConsoleLog instance and a ConsoleLogBackgroundService as hosted services in the specified service
    /// collection.
    /// </summary>
    /// <remarks>Use this method to enable asynchronous console logging for ASP.NET background services. This
    /// method should be called during application startup configuration. If no ConsoleLog instance is provided, the
    /// default singleton instance is used.</remarks>
    /// <param name="services">The IServiceCollection to which the ConsoleLog and ConsoleLogBackgroundService will be added. Cannot be null.</param>
    /// <param name="consoleLog">An optional ConsoleLog instance to register. If not specified, the default ConsoleLog instance is used.</param>
    /// <returns>The same IServiceCollection instance, enabling method chaining for additional service registrations.</returns>
    /// <exception cref="ArgumentNullException">Thrown if the services parameter is null.</exception>
    public static IServiceCollection AddConsoleLog(this IServiceCollection services, ConsoleLog? consoleLog = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        // A null argument falls back to ConsoleLog.Instance, so the container and any direct users
        // of that static instance share one object.
        var instance = consoleLog ?? ConsoleLog.Instance;
        services.AddSingleton(instance);
        services.AddHostedService<ConsoleLogBackgroundService>();
        return services;
    }

    /// <summary>
    /// Registers and configures a channel-based background service for processing work items of the specified type in
    /// the application's service collection.
    /// </summary>
    /// <remarks>Use this method to enable efficient processing of asynchronous work items in ASP.NET background services.
    /// The registered service can be resolved and used by consuming code to write work items to its channel. This
    /// method should be called during application startup configuration.</remarks>
    /// <typeparam name="TService">The type of the channel background service to register. Must inherit from ChannelBackgroundService&lt;TWorkItem&gt;.</typeparam>
    /// <typeparam name="TWorkItem">The type of work items handled by the background service.</typeparam>
    /// <param name="services">The service collection to which the background service will be added. Cannot be null.</param>
    /// <param name="options">Optional channel options that configure the behavior and capacity of the background service's work item channel.
    /// If null, the default options are used.</param>
    /// <param name="workerCount">The number of worker threads to use for processing work items in the channel. Values are clamped to at least one.
    /// The default is 1.</param>
    /// <returns>The same service collection instance, enabling method chaining for additional service registrations.</returns>
    public static IServiceCollection AddChannelBackgroundService<TService, TWorkItem>(this IServiceCollection services, ChannelOptions? options = null, int workerCount = 1)
        where TService : ChannelBackgroundService<TWorkItem>
    {
        ArgumentNullException.ThrowIfNull(services);
        // Registered as a singleton first so that producers injecting TService and the host both
        // get the same instance, and therefore the same channel.
        services.AddSingleton<TService>(sp =>
        {
            // ActivatorUtilities fills constructor parameters from the container, so TService
            // needs no registration of its own to be built here.
            var svc = ActivatorUtilities.CreateInstance<TService>(sp);
            // This runs before the instance is handed out, so these settings are in place before
            // the first Writer or Reader access creates the channel. They replace whatever the
            // constructor set, including with null options and the default count of 1.
            svc.Configure(options, workerCount);
            return svc;
        });
        // Resolving the singleton here, instead of using AddHostedService<TService>(), avoids a
        // second instance whose channel no producer could reach.
        services.AddHostedService<TService>(sp => sp.GetRequiredService<TService>());
        return services;
    }

    /// <summary>
    /// Registers a channel-based background service for processing work items in ASP.NET applications.
    /// </summary>
    /// <remarks>Use this method to enable background processing of work items using a channel-based architecture
    /// in ASP.NET background services. The specified service type is instantiated and started with the desired number of worker
    /// tasks to process items asynchronously as they are enqueued.</remarks>
    /// <typeparam name="TService">The type of the channel background service to register. Must inherit from ChannelBackgroundService&lt;TWorkItem&gt;.</typeparam>
    /// <typeparam name="TWorkItem">The type of work item processed by the channel background service.</typeparam>
    /// <param name="services">The service collection to which the background service is added. Cannot be null.</param>
    /// <param name="workerCount">The number of concurrent worker tasks to use for processing work items. Values are clamped to at least one.</param>
    /// <returns>The same service collection instance, enabling method chaining for additional service registrations.</returns>
    public static IServiceCollection AddChannelBackgroundService<TService, TWorkItem>(this IServiceCollection services, int workerCount)
        where TService : ChannelBackgroundService<TWorkItem> => services.AddChannelBackgroundService<TService, TWorkItem>(null, workerCount);
}
