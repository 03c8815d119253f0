/*
 * Collects the distinct channel names of a content item's direct children, reading the local and
 * the remote entry metadata of each child. The list is rebuilt on every read of Channels, so it
 * reflects the current items. It keeps first-seen order, with a child's local channels ahead of
 * its remote ones.
 */
using System.Collections.Generic;

namespace Meltalor.ContentExplorer.Channels;

public class ChannelProvider : IChannelProvider
{
    private readonly LiContentItem _contentItem;

    public ChannelProvider(LiContentItem contentItem)
    {
        _contentItem = contentItem;
    }

    public string[] Channels
    {
        get
        {
            var channels = new List<string>();

            foreach (var item in _contentItem.items)
            {
                if (item.localEntry?.contentInfo?.channels != null)
                {
                    foreach (var ch in item.localEntry.contentInfo.channels)
                    {
                        // IndexOf is a linear, case-sensitive scan. Duplicates within a child,
                        // across children, or between local and remote entries are added once.
                        if (channels.IndexOf(ch) == -1)
                        {
                            channels.Add(ch);
                        }
                    }
                }

                if (item.remoteEntry?.contentInfo?.channels != null)
                {
                    foreach (var ch in item.remoteEntry.contentInfo.channels)
                    {
                        if (channels.IndexOf(ch) == -1)
                        {
                            channels.Add(ch);
                        }
                    }
                }
            }

            return channels.ToArray();
        }
    }
}
