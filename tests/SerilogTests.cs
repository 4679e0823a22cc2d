/*
 * Tests the default Serilog configuration and the choice of log file names, in a fresh temporary
 * folder per test that Dispose deletes. File names are expected as name, day-month-year date and a
 * number, such as App-<date>-1.log.
 */
using System.Globalization;
using Serilog;

namespace Galvaza.Shared.BackgroundService.Tests;

[Collection(Serial.Name)]
public sealed class SerilogTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly string _date = DateTime.Now.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task EventsGoToTheConsoleLogAndANumberedFile()
    {
        using var console = new ConsoleCapture();
        // Disposing the logger before reading makes the file hold the event.
        using (var logger = GroupBackgroundService.CreateDefaultLoggerConfiguration("App", _folder).CreateLogger())
            logger.Warning("hello {Name}", "world");

        // The console is polled with a pattern, since the line may appear only after the logger is
        // disposed; the pattern requires a time and the level as WRN.
        await console.WaitForAsync(@"\[\d\d:\d\d:\d\d WRN\] hello world");
        var file = File.ReadAllText(Path.Combine(_folder, $"App-{_date}-1.log"));
        Assert.Contains("[WRN] hello world", file);
    }

    [Fact]
    public void NextLogFileTakesTheFirstFreeNumber()
    {
        File.WriteAllText(Path.Combine(_folder, $"App-{_date}-1.log"), "");
        File.WriteAllText(Path.Combine(_folder, $"App-{_date}-3.log"), "");

        // With numbers 1 and 3 taken, the gap is filled with 2 rather than going above the highest
        // number.
        Assert.Equal(Path.Combine(_folder, $"App-{_date}-2.log"), GroupBackgroundService.GetNextLogFilePath("App", _folder));
        // Without a folder, the path is under the application's base directory.
        Assert.StartsWith(AppContext.BaseDirectory, GroupBackgroundService.GetNextLogFilePath("App"));
        // A whitespace-only name is refused.
        Assert.ThrowsAny<ArgumentException>(() => GroupBackgroundService.GetNextLogFilePath(" ", _folder));
    }
}
