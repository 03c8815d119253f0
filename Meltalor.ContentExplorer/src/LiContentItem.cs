/*
 * Models one node of a content tree, pairing a local and a remote entry with child items, sync
 * state, remote size difference, download status and channels. LiSyncState is written to JSON by
 * member name.
 */
using PortableDownloader;
using System;
using System.Text.Json.Serialization;

namespace Meltalor.ContentExplorer
{
    public class LiContentItem
    {
        public LiFsEntry localEntry { get; set; }
        public LiFsEntry remoteEntry { get; set; }
        /// <summary>
        /// Defaults to an empty array, so ChannelProvider can iterate it without a null check.
        /// </summary>
        public LiContentItem[] items { get; set; } = Array.Empty<LiContentItem>();
        public LiSyncState syncState { get; set; } = LiSyncState.same;
        public string path { get; set; }
        public long remoteDiffSize { get; set; } = 0;
        public DownloadManagerItem downloadStatus { get; set; } = null;
        public string[] Channels { get; set; } = null;
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum LiSyncState
    {
        same,
        remoteIsNewer,
        remoteIsUnknown,
        localIsOnlyAvailable
    }
}
