/*
 * Exposes the channel names found for one content item.
 */
namespace Meltalor.ContentExplorer.Channels;

public interface IChannelProvider
{
    string[] Channels { get; }
}
