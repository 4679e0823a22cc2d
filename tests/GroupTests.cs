/*
 * GatedJob writes its steps into its Gate settings and blocks in PerformTask until the test
 * releases it. This lets a test decide when each job ends and whether it throws. The two Gate
 * subclasses let two job types, each with its own settings type, be registered in one host. The
 * tests check the order of the steps, that null settings are refused, and that the application
 * stops only after the last job ends, including when that job throws.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Galvaza.Shared.BackgroundService.Tests;

/// <summary>
/// Settings that steer a job from the test: it says when it is in, waits to be released, and may
/// throw; the job writes its steps here.
/// </summary>
public class Gate
{
    public readonly TaskCompletionSource Entered = new();
    public readonly TaskCompletionSource Released = new();
    public readonly List<string> Steps = [];
    public bool Throws;
}

/// <summary>
/// A distinct settings type per job, so the two jobs in one host are separate service types with
/// separate settings.
/// </summary>
public sealed class GateA : Gate;

public sealed class GateB : Gate;

public sealed class GatedJob<TGate>(IHostApplicationLifetime appLifetime, TGate gate)
    : GroupBackgroundService<TGate>(appLifetime, gate) where TGate : Gate
{
    protected override Task OnBeforeStartedAsync(CancellationToken cancellationToken)
    {
        Settings.Steps.Add("before");
        return Task.CompletedTask;
    }

    protected override async Task PerformTask(CancellationToken stoppingToken)
    {
        Settings.Steps.Add("perform");
        Settings.Entered.SetResult();
        // Waiting with stoppingToken lets a stop end the wait even if the test never releases the
        // gate.
        await Settings.Released.Task.WaitAsync(stoppingToken);
        // This throw comes after "perform", so the job never reaches OnCompletedAsync.
        if (Settings.Throws)
            throw new InvalidOperationException("job failed");
    }

    protected override Task OnCompletedAsync(CancellationToken cancellationToken)
    {
        Settings.Steps.Add("completed");
        return Task.CompletedTask;
    }
}

[Collection(Serial.Name)]
public sealed class GroupTests
{
    /// <summary>
    /// Each test registers its jobs through this, so every host gets the same quiet logging and the
    /// exception setting below.
    /// </summary>
    private static IHost BuildHost(Action<IServiceCollection> register)
    {
        var builder = Serial.QuietHostBuilder();
        // So that only the jobs' own count can stop the application, not a job that throws.
        builder.Services.Configure<HostOptions>(o => o.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore);
        register(builder.Services);
        return builder.Build();
    }

    [Fact]
    public async Task AJobGetsItsSettingsRunsItsStepsInTurnAndStopsTheApplication()
    {
        var gate = new GateA();
        // The gate is released in advance, so the job runs straight through and the host stops
        // without further signals.
        gate.Released.SetResult();
        using var host = BuildHost(s => s.AddGroupBackgroundService<GatedJob<GateA>, GateA>(gate));

        await host.StartAsync();
        await host.WaitForShutdownAsync().WaitAsync(Serial.Patience);

        Assert.Equal(["before", "perform", "completed"], gate.Steps);
        // Null settings are refused at registration.
        Assert.Throws<ArgumentNullException>(() =>
            new ServiceCollection().AddGroupBackgroundService<GatedJob<GateA>, GateA>(null!));
    }

    [Fact]
    public async Task TheApplicationStopsOnlyWhenTheLastJobEndsAlsoWhenItThrows()
    {
        var first = new GateA();
        var last = new GateB { Throws = true };
        using var host = BuildHost(s => s
            .AddGroupBackgroundService<GatedJob<GateA>, GateA>(first)
            .AddGroupBackgroundService<GatedJob<GateB>, GateB>(last));
        var stopping = host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
        var firstJob = host.Services.GetServices<IHostedService>().OfType<GatedJob<GateA>>().Single();

        await host.StartAsync();
        await Task.WhenAll(first.Entered.Task, last.Entered.Task).WaitAsync(Serial.Patience);
        first.Released.SetResult();
        await firstJob.ExecuteTask!.WaitAsync(Serial.Patience);
        // The first job has fully ended, but the second is still running, so the application must
        // not be stopping yet.
        Assert.False(stopping.IsCancellationRequested);

        last.Released.SetResult();
        await host.WaitForShutdownAsync().WaitAsync(Serial.Patience);
        // "completed" is missing because the last job threw, yet the host still shut down above.
        Assert.Equal(["before", "perform"], last.Steps);
    }
}
