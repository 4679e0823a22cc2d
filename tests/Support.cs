using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Galvaza.Shared.BackgroundService.Tests;

/// <summary>
/// ConsoleLog.Instance, the console and GroupBackgroundService's job count are shared by the whole
/// process, so the tests take turns.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class Serial
{
    public const string Name = "Serial";

    /// <summary>
    /// A generous upper bound for the code's own signals: the machines are shared and noisy.
    /// </summary>
    public static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A host builder whose own log stays out of the test output.
    /// </summary>
    public static HostApplicationBuilder QuietHostBuilder()
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        return builder;
    }
}

/// <summary>
/// Captures the console until disposed.
/// </summary>
public sealed class ConsoleCapture : IDisposable
{
    private readonly TextWriter _original = Console.Out;
    private readonly StringWriter _writer = new();

    public ConsoleCapture() => Console.SetOut(_writer);

    public string Text
    {
        // Console.SetOut wraps the writer in one that locks itself on every write.
        get { lock (Console.Out) return _writer.ToString(); }
    }

    public async Task WaitForAsync(string pattern)
    {
        var deadline = DateTime.UtcNow + Serial.Patience;
        while (!Regex.IsMatch(Text, pattern))
        {
            Assert.True(DateTime.UtcNow < deadline, $"the console never printed {pattern}:\n{Text}");
            await Task.Delay(20);
        }
    }

    public void Dispose() => Console.SetOut(_original);
}
