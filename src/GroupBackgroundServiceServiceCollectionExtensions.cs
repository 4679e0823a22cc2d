using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Galvaza.Shared.BackgroundService;

/// <summary>
/// Service collection registration helpers for GroupBackgroundService.
/// </summary>
public static class GroupBackgroundServiceServiceCollectionExtensions
{
    /// <summary>
    /// Registers a one-shot settings instance.
    /// </summary>
    public static IServiceCollection AddGroupBackgroundService<TSettings>(this IServiceCollection services,
        TSettings settings)
        where TSettings : class
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(settings);

        // Only the settings are registered here; the hosted service must be added separately.
        services.AddSingleton(settings);

        return services;
    }

    /// <summary>
    /// Registers a typed group background service and settings.
    /// </summary>
    public static IServiceCollection AddGroupBackgroundService<TGroupBackgroundService, TSettings>(
        this IServiceCollection services,
        TSettings settings)
        where TGroupBackgroundService : class, IHostedService
        where TSettings : class
    {
        // Null checks run before anything is registered, so a failed call leaves the collection
        // unchanged.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(settings);

        // Singleton: every service resolving TSettings shares this instance. Registering it again
        // adds another descriptor, and the last one wins for single resolution.
        services.AddSingleton(settings);
        // AddHostedService skips a type that is already registered, so calling twice runs the job
        // once.
        services.AddHostedService<TGroupBackgroundService>();

        return services;
    }
}

/// <summary>
/// Abstract base class for one-shot background services that complete their work and stop the application.
/// Provides infrastructure for work execution with settings injection and optional lifecycle hooks.
/// </summary>
/// <remarks>
/// Use this for services that perform finite work and then request application shutdown (e.g. indexing, export, batch jobs).
/// Register settings explicitly; no implicit settings defaults are created.
/// </remarks>
public abstract class GroupBackgroundService<TSettings>(
    IHostApplicationLifetime appLifetime,
    TSettings settings)
    : GroupBackgroundService(appLifetime) where TSettings : class
{
    /// <summary>
    /// Null is rejected here as well, for subclasses built without the registration helpers.
    /// </summary>
    protected TSettings Settings { get; } = settings ?? throw new ArgumentNullException(nameof(settings));
}
