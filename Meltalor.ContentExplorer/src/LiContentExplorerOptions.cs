/*
 * Settings for a content explorer: storage and its auto-close flag, a public key, the
 * download-list file path and an optional tracker.
 */
using Ga4.Ga4Tracking;
using PortableStorage;

namespace Meltalor.ContentExplorer
{
    public class LiContentExplorerOptions
    {
        public Storage Storage { get; set; }
        public bool AutoCloseStorage { get; set; }
        public string PublicKey { get; set; }
        public string DownloadManagerDataPath { get; set; } = ".downloadlist.json";
        public Ga4Tracker Tracker { get; set; } = null;
    }
}
