/*
 * Routes each Serilog event into the shared ConsoleLog by formatting it to text, trimming trailing
 * whitespace including the template's newline, and queuing it as one line.
 */
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace Galvaza.Shared.BackgroundService;

public sealed class ConsoleLogSerilogSink : ILogEventSink
{
    private readonly ITextFormatter _textFormatter;

    public ConsoleLogSerilogSink(ITextFormatter? textFormatter = null)
    {
        // Default shows time, three-letter level and message, with any exception on following
        // lines.
        _textFormatter = textFormatter ??
                         new MessageTemplateTextFormatter("[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
    }

    public void Emit(LogEvent logEvent)
    {
        using var writer = new StringWriter();
        _textFormatter.Format(logEvent, writer);
        var rendered = writer.ToString().TrimEnd();
        // Events that render to nothing or only whitespace are dropped.
        if (string.IsNullOrEmpty(rendered))
            return;

        ConsoleLog.Instance.WriteLine(rendered);
    }
}
