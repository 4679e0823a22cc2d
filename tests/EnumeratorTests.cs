/*
 * Builds a small folder tree in a temporary folder, wires ChannelFolderEnumerator to a
 * FileRecorder the same way the example program wires it to its file logger, and waits for the
 * file service to end by itself. Each received (label, file) is then turned into "label
 * relative-path", sorted, and compared with the expected list for each SearchOption.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Galvaza.Shared.BackgroundService.Tests;

/// <summary>
/// Keeps each (label, file) it receives.
/// </summary>
public sealed class FileRecorder : ChannelFileEnumerator
{
    public readonly ConcurrentBag<(string, FileInfo)> Received = [];

    protected override Task ProcessItemAsync((string, FileInfo) item, CancellationToken cancellationToken)
    {
        Received.Add(item);
        return Task.CompletedTask;
    }
}

[Collection(Serial.Name)]
public sealed class EnumeratorTests
{
    [Theory]
    // Recursively enumerated folders each hand on their own files; top folders hand on all below.
    [InlineData(SearchOption.AllDirectories, ". a/1.txt|. a/b/2.txt|. c/3.txt")]
    [InlineData(SearchOption.TopDirectoryOnly, ". a/1.txt|. c/3.txt|b a/b/2.txt")]
    public async Task EachFileUnderEachSubfolderReachesTheFileServiceOnceWithItsLabel(SearchOption options, string expected)
    {
        var root = Directory.CreateTempSubdirectory();
        try
        {
            // root.txt lies in the root itself and neither expected list has it, so only files
            // inside subfolders are expected to be handed on.
            foreach (var file in new[] { "root.txt", "a/1.txt", "a/b/2.txt", "c/3.txt" })
            {
                var path = Path.Combine(root.FullName, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, file);
            }
            var builder = Serial.QuietHostBuilder();
            builder.Services.AddChannelBackgroundService<FileRecorder, (string, FileInfo)>();
            // The folder enumerator asks for ChannelFileEnumerator; this makes it resolve to the
            // same FileRecorder singleton that is resolved below.
            builder.Services.AddSingleton<ChannelFileEnumerator>(sp => sp.GetRequiredService<FileRecorder>());
            builder.Services.AddSingleton(root);
            // The search option is registered as a service, so the theory's parameter changes how
            // folders are enumerated.
            builder.Services.AddSingleton(typeof(SearchOption), options);
            builder.Services.AddChannelBackgroundService<ChannelFolderEnumerator, DirectoryInfo>();
            using var host = builder.Build();
            var files = host.Services.GetRequiredService<FileRecorder>();

            await host.StartAsync();
            // The file service ends by itself once every folder is done.
            await files.ExecuteTask!.WaitAsync(Serial.Patience);
            await host.StopAsync();

            var received = files.Received
                .Select(r => r.Item1 + " " + Path.GetRelativePath(root.FullName, r.Item2.FullName))
                .Order(StringComparer.Ordinal);
            // For example, with TopDirectoryOnly, a/b/2.txt is expected with label "b", while with
            // AllDirectories every label is ".".
            Assert.Equal(expected.Split('|'), received);
        }
        finally
        {
            root.Delete(true);
        }
    }
}
