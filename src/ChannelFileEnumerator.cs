/*
 * Abstract channel-driven service whose items pair a string with a FileInfo.
 */
using System.IO;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;

namespace Galvaza.Shared.BackgroundService;

public abstract class ChannelFileEnumerator : ChannelBackgroundService<(string, FileInfo)>
{
    protected ChannelFileEnumerator() : base(null, 1)
    {
    }
}
