/*
 * Describes a file or folder entry as read from folder-info JSON: size, hash, timestamps, content
 * metadata and nested entries. Properties missing from the JSON keep the defaults shown here.
 * customData is ignored by JSON, so it lives only in memory.
 */
using System;
using System.Text.Json.Serialization;

namespace Meltalor.ContentExplorer
{
    public class LiFsEntry
    {
        public bool isFolder { get; set; }
        public string name { get; set; }
        public Uri uri { get; set; }
        public long size { get; set; }
        public LiContentInfo contentInfo { get; set; }
        public bool isAvailable { get; set; }
        public DateTime? lastWriteTime { get; set; }
        public DateTime? recentFolderInfoTime { get; set; }
        public string hash { get; set; }
        public string publicKey { get; set; }
        public LiFsEntry[] entries { get; set; }
        [JsonIgnore] public object customData { get; set; }
        public bool IsChannelEnabled { get; set; } = true;
        public int version { get; set; } = 1;
    }
}
