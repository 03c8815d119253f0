/*
 * Declares how a channel provider is created for a given content item.
 */
namespace Meltalor.ContentExplorer.Channels;

public interface IChannelProviderFactory
{
    IChannelProvider CreateChannelProvider(LiContentItem contentItem);
}
