/*
 * Each call returns a new ChannelProvider that reads channels from the given content item.
 */
namespace Meltalor.ContentExplorer.Channels;

public class ChannelProviderFactory : IChannelProviderFactory
{
    public IChannelProvider CreateChannelProvider(LiContentItem contentItem)
    {
        return new ChannelProvider(contentItem);
    }
}
