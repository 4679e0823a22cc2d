using System;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Galvaza.Shared.BackgroundService;

/// <summary>
/// Represents a background service that enumerates all subdirectories within a specified folder and processes each
/// folder asynchronously.
/// </summary>
/// <remarks>Use this class to recursively enumerate subdirectories of a given folder and process each one in a
/// background operation. The enumeration can be customized with a search mask and search option. This is useful for
/// scenarios such as indexing, cleanup, or batch processing of directory structures. Only directories matching the
/// specified criteria are included in the enumeration.</remarks>
public class ChannelFolderEnumerator : ChannelBackgroundService<DirectoryInfo>
{
    private readonly ChannelFileEnumerator _fileService;
    private readonly DirectoryInfo _folder;
    private readonly string _mask;
    private readonly SearchOption _searchOption;

    /// <summary>
    /// Initializes a new instance of the ChannelFolderEnumerator class, which enumerates folders using an asynchronous
    /// channel and a file service provider.
    /// </summary>
    /// <param name="fileService">The file service used to read and manage file system operations during folder enumeration. Cannot be null.</param>
    /// <param name="folder">The root directory to enumerate. All subdirectories matching the specified mask and search options will be
    /// processed.</param>
    /// <param name="mask">A search pattern that specifies which subdirectories to include in the enumeration. The default is "*", which includes
    /// all subdirectories.</param>
    /// <param name="options">A value that determines whether the enumeration includes subdirectories and their contents recursively or only
    /// the top-level directories. Specify SearchOption.AllDirectories to enumerate recursively; otherwise, use
    /// SearchOption.TopDirectoryOnly.</param>
    public ChannelFolderEnumerator(ChannelFileEnumerator fileService, DirectoryInfo folder, string mask = "*", SearchOption options = SearchOption.AllDirectories)
    {
        _fileService = fileService;
        _folder = folder;
        _mask = mask;
        _searchOption = options;
    }

    /// <inheritdoc/>
    protected override async Task OnBeforeStartedAsync(CancellationToken cancellationToken)
    {
        // Only subdirectories are enumerated, never the root folder itself. The enumeration is
        // lazy, so I/O errors surface during the loop.
        var folders = _folder.EnumerateDirectories(_mask, _searchOption);
        foreach (var folder in folders)
        {
            // Workers have not started yet, so every folder is queued here first. The default
            // unbounded channel keeps this from blocking.
            await Writer.WriteAsync(folder, cancellationToken).ConfigureAwait(false);
        }
        // Completing the writer lets workers finish once the queue is drained, which is what
        // allows ExecuteAsync to reach OnCompletedAsync.
        Writer.TryComplete();
    }

    /// <inheritdoc/>
    protected override async Task ProcessItemAsync(DirectoryInfo folderInfo, CancellationToken cancellationToken)
    {
        ConsoleLog.Instance.WriteLine($"[Enumerate] Processing folder: {folderInfo.Name}");
        // When the folders are enumerated recursively, deeper folders are items of their own, so
        // only the files directly inside are taken here and each file is queued once.
        var files = folderInfo.EnumerateFiles("*", _searchOption == SearchOption.AllDirectories ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);
        foreach (var file in files)
        {
            // The label is the file's directory relative to the processed folder: "." for files
            // directly inside it, or, with SearchOption.TopDirectoryOnly, a path such as sub/inner,
            // with the platform separator, for deeper ones.
            var label = Path.GetRelativePath(folderInfo.FullName, file.Directory!.FullName);
            await _fileService.Writer.WriteAsync((label, file), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc/>
    protected override Task OnCompletedAsync(CancellationToken cancellationToken)
    {
        // This tells the file service that no more files will come. It runs only after every
        // folder worker has finished without an unhandled error.
        _fileService.Writer.TryComplete();
        return Task.CompletedTask;
    }
}
