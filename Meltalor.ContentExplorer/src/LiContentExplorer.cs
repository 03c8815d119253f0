/*
 * Builds a browsable tree of content packages by pairing a local Storage with a remote catalog
 * storage, marking each item's sync state, and drives downloads and deletions to bring the local
 * side in line. getContentItem lists both sides through getFsEntryRuntime, then compareContentItem
 * walks them together, attaching download-manager status and channel info. syncDowload reuses that
 * tree, and syncDownload queues file downloads into the local paths the comparison recorded. A
 * separate path, updateStorageFs, rewrites per-folder metadata files with sizes, SHA1 hashes and
 * public keys, then carries changes up to parent folders. The local and remote storage caches and
 * the remote-existence map are dropped on the first getContentItem call after 30 minutes.
 */
using Ga4.Ga4Tracking;
using Meltalor.ContentExplorer.Channels;
using PortableDownloader;
using PortableStorage;
using PortableStorage.Exceptions;
using PortableStorage.Providers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;


namespace Meltalor.ContentExplorer
{

    public class LiContentExplorer : IDisposable
    {
        /// <summary>
        /// All three names are the same file, so the local and remote choices in
        /// getStorageContentInfo and readStorageFsEntry read and write one bpack_meta.json per
        /// folder.
        /// </summary>
        public const string folder_info = "bpack_meta.json";
        public const string folder_info_local = "bpack_meta.json";
        public const string folder_info_metadata = "bpack_meta.json";


        /// <summary>
        /// Package extensions opened as zip virtual storages, which lets a path such as
        /// book.bpack/index.html reach into the archive.
        /// </summary>
        static readonly string[] zipPackageExtensions = new string[] { ".zip", ".bpack", ".bucket" };
        /// <summary>
        /// 1800 seconds; getContentItem clears all caches once more than this has passed since its
        /// last clear.
        /// </summary>
        public const int autoReleaseCacheSeconds = 30 * 60;
        const string zipPackageExtension = ".bpack";
        Storage _storage;
        public Ga4Tracker tracker { get; set; }
        public Storage storage
        {
            get
            {
                return _storage;
            }
            set
            {
                _storage = value;
                if (value == null)
                    return;

                bool isChanged = false;
                // Works on a copy of the provider map and assigns it back only when something was
                // added; if ".bpack" is already registered, the other extensions are left as they
                // are.
                var map = new Dictionary<string, IVirtualStorageProvider>(value.VirtualStorageProviders);
                if (!value.VirtualStorageProviders.ContainsKey(zipPackageExtension))
                {
                    foreach (var zipPackageExtension in LiContentExplorer.zipPackageExtensions)
                    {
                        if (!map.ContainsKey(zipPackageExtension))
                        {
                            map.Add(zipPackageExtension, new ZipVirualStorageProvider());
                            isChanged = true;
                        }
                    }
                }
                if (isChanged)
                    _storage.VirtualStorageProviders = map;
            }
        }
        /// <summary>
        /// Starts at MinValue so the first getContentItem call always clears the caches.
        /// </summary>
        DateTime _lastAutoReleaseCacheTime = DateTime.MinValue;
        /// <summary>
        /// Keys are remoteUri + "/" + remotePath; a true value records that the remote listing was
        /// found, which cacheOnly mode needs before it fetches again.
        /// </summary>
        ConcurrentDictionary<string, bool> _remoteUriCache = new ConcurrentDictionary<string, bool>();
        private StorageRoot _remoteStorage;
        private string _remoteStorageUri;
        readonly bool _autoCloseStorage;
        readonly string _publicKey;
        readonly DownloadManager _downloadManager;
        ChannelProviderFactory _channelProviderFactory;
        /// <summary>
        /// Lock object that serializes background deletion of renamed folders.
        /// </summary>
        object _deleteObject = new object();

        public LiContentExplorer(LiContentExplorerOptions options)
        {
            this.tracker = options.Tracker;
            this.storage = options.Storage;
            this._channelProviderFactory = new ChannelProviderFactory();
            this._autoCloseStorage = options.AutoCloseStorage;
            this._publicKey = options.PublicKey;
            // The download manager writes into the same storage the explorer browses, with one
            // part per download.
            _downloadManager = new DownloadManager(new DownloadManagerOptions()
            {
                Storage = options.Storage,
                DataPath=options.DownloadManagerDataPath,
                MaxPartCount = 1
            });

            _downloadManager.DownloadStateChanged += downloadManager_DownloadStateChanged;
            _downloadManager.RemoveFinishedItems();
        }
        private void downloadManager_DownloadStateChanged(object sender, DownloadStateChangedEventArgs e)
        {
            if (e.DownloadController.State == DownloadState.Finished)
            {
                // Track event
                var fileName = Path.GetFileName(e.DownloadController.LocalPath);
                // Only finished downloads whose local file ends in .bpack are reported; the
                // duration is cast to int, dropping any fraction.
                if (Path.GetExtension(fileName) == zipPackageExtension)
                {
                    tracker.Track(new Ga4TagEvent() { EventName = "file_download_completed", 
                        Properties = new Dictionary<string, object>()
                        {
                            { Ga4TagProperties.PageLocation, fileName },
                            { "download_duration", (int)e.DownloadController.DownloadDuration }
                        } }, null);
                }
            }
        }
        /// <summary>
        /// Per-entry data kept in LiFsEntry.customData: path is the storage path used for
        /// download-manager lookups, uri is the download source, and localPath is the destination
        /// that compareContentItem writes for remote entries.
        /// </summary>
        class EntryCustomData
        {
            public string localPath;
            public Uri uri;
            public string path;
        }
        /// <summary>
        /// Returns the local entry, the remote entry if it was fetched, and their comparison for
        /// one path, listing depth levels below it.
        /// </summary>
        public LiContentItem getContentItem(string path, string remoteUri = null, string remotePath = null, RemoteViewMode remoteViewMode = RemoteViewMode.cacheAndFetch, int depth = 1)
        {
            // Without a remote uri nothing remote is fetched, whatever mode was passed.
            if (remoteUri == null)
                remoteViewMode = RemoteViewMode.none;

            // auto release cache if needed
            if ((DateTime.Now - _lastAutoReleaseCacheTime).TotalSeconds > autoReleaseCacheSeconds)
            {
                _lastAutoReleaseCacheTime = DateTime.Now;
                ClearCache();
            }

            // An empty path means the storage root.
            if (string.IsNullOrEmpty(path))
                path = Storage.SeparatorChar.ToString();


            bool exists = false;
            var remoteUriCacheKey = (remoteUri != null && remotePath != null) ? remoteUri + "/" + remotePath : null;

            // In cacheOnly mode the remote side is fetched only when an earlier call found it
            // under the same key; for a key "u/p" never seen before, exists stays false and
            // remoteEntry is null.
            if (remoteViewMode == RemoteViewMode.cacheOnly && remoteUriCacheKey != null)
                _remoteUriCache.TryGetValue(remoteUriCacheKey, out exists);

            bool fetchRemoteInfo = remoteViewMode == RemoteViewMode.cacheAndFetch || (remoteViewMode == RemoteViewMode.cacheOnly & exists);

            var localEntry = getFsEntryRunTimeLocal(path, depth);
            var remoteEntry = fetchRemoteInfo ? getFsEntryRunTimeRemote(remoteUri, remotePath, depth) : null;

            var contentItem = new LiContentItem()
            {
                localEntry = localEntry,
                remoteEntry = remoteEntry,
                syncState = LiSyncState.remoteIsUnknown,
            };

            // add to cache
            if (remoteUriCacheKey != null && contentItem.remoteEntry != null)
                _remoteUriCache.TryAdd(remoteUriCacheKey, true);


            // The third argument tells the comparison whether the remote listing was reachable,
            // which decides between localIsOnlyAvailable and remoteIsNewer for local-only items.
            compareContentItem(contentItem, path, contentItem.remoteEntry != null);


            // get channel info
            var channelProvider = _channelProviderFactory.CreateChannelProvider(contentItem);
            contentItem.Channels = channelProvider.Channels;


            return contentItem;
        }
        void compareContentItem(LiContentItem contentItem, string localPath, bool isRemoteFound)
        {
            var localEntry = contentItem.localEntry;
            var remoteEntry = contentItem.remoteEntry;
            var items = new List<LiContentItem>();

            if (localEntry == null && remoteEntry == null)
                throw new StorageNotFoundException(new Uri("path://" + localPath));

            // A local entry counts as available when no download is recorded for it or that
            // download has finished; a folder is also available while its content info has no
            // start page.
            if (localEntry != null)
            {
                // When the remote listing was reachable but lacks this entry, the entry is marked
                // remoteIsNewer, which syncDownload treats as a deletion.
                if (remoteEntry == null)
                {
                    // local only
                    contentItem.syncState = isRemoteFound ? LiSyncState.remoteIsNewer : LiSyncState.localIsOnlyAvailable;
                }
                else
                {
                    // local-remote found
                    contentItem.syncState = (remoteEntry.size == localEntry.size && remoteEntry.hash == localEntry.hash) ? LiSyncState.same : LiSyncState.remoteIsNewer;
                }

                // Prepare Syncing Information
                contentItem.downloadStatus = _downloadManager.GetItem(((EntryCustomData)localEntry.customData).path);

                // Prepare Availability
                localEntry.isAvailable = ((!localEntry.isFolder && (contentItem.downloadStatus == null || contentItem.downloadStatus.State == DownloadState.Finished)) || (localEntry.isFolder && (contentItem.downloadStatus == null || contentItem.downloadStatus.State == DownloadState.Finished || localEntry?.contentInfo?.startPagePath == null)));

                // Local children that have a remote child of the same name, ignoring case, are
                // left for the remote loop below, so each name is compared once.
                if (localEntry.entries != null)
                    foreach (var entry in localEntry.entries)
                        if (remoteEntry == null || !remoteEntry.entries.Any(x => x.name.Equals(entry.name, StringComparison.OrdinalIgnoreCase)))
                        {
                            var subContentItem = new LiContentItem()
                            {
                                localEntry = entry
                            };
                            // Children inherit isRemoteFound, so every local-only descendant under
                            // a reachable catalog is marked remoteIsNewer as well.
                            compareContentItem(subContentItem, Storage.PathCombine(localPath, subContentItem.localEntry.name), isRemoteFound);
                            items.Add(subContentItem);
                        }
            }
            if (remoteEntry != null)
            {
                if (localEntry == null)
                    contentItem.syncState = LiSyncState.remoteIsNewer;
                else
                {
                    // Hashes are set only for metadata-file entries, so for other files both
                    // hashes are null and equal sizes alone yield same.
                    contentItem.syncState = (remoteEntry.size == localEntry.size && remoteEntry.hash == localEntry.hash) ? LiSyncState.same : LiSyncState.remoteIsNewer;
                    contentItem.downloadStatus = _downloadManager.GetItem(((EntryCustomData)localEntry.customData).path);
                }

                ((EntryCustomData)remoteEntry.customData).localPath = localPath;

                // Records where each remote entry should land locally; syncDownload later
                // downloads into this localPath.
                if (remoteEntry.entries != null)
                    foreach (var entry in remoteEntry.entries)
                    {
                        // Names that are empty, "." or "..", or that contain a separator are
                        // dropped, so combining them with localPath stays one level below it.
                        if (!isSingleEntryName(entry.name))
                            continue;

                        var localSubEntry = localEntry?.entries.FirstOrDefault(x => x.name.Equals(entry.name, StringComparison.OrdinalIgnoreCase));
                        var localSubEntryPath = Storage.PathCombine(localPath, entry.name);
                        ((EntryCustomData)entry.customData).localPath = localSubEntryPath;

                        var subContentItem = new LiContentItem()
                        {
                            localEntry = localSubEntry,
                            remoteEntry = entry,
                            downloadStatus = (localSubEntry != null) ? _downloadManager.GetItem(localSubEntryPath) : null
                        };
                        compareContentItem(subContentItem, localSubEntryPath, isRemoteFound);
                        items.Add(subContentItem);
                    }

                // Any child that differs marks this parent remoteIsNewer, so syncDownload can stop
                // at items marked same.
                if (items.Any(x => x.syncState != LiSyncState.same))
                    contentItem.syncState = LiSyncState.remoteIsNewer;

                // For a file this is its remote size; for a folder it is the sum over the child
                // items built here, e.g. children of 10 and 25 give 35.
                contentItem.remoteDiffSize = (remoteEntry.isFolder) ? items.Sum(x=> x.remoteDiffSize) : remoteEntry.size;
            }
            contentItem.items = items.ToArray();
            contentItem.path = localPath;
            // sort
            Array.Sort(contentItem.items, (a, b) =>
            {
                // Folders sort first, then by name with culture-sensitive string.Compare, naming
                // each item by its remote entry when one is present.
                var fsEntryA = a.remoteEntry ?? a.localEntry;
                var fsEntryB = b.remoteEntry ?? b.localEntry;
                if (fsEntryA.isFolder == fsEntryB.isFolder)
                    return string.Compare(fsEntryA.name, fsEntryB.name);
                else
                    return fsEntryA.isFolder ? -1 : 1;
            });
        }
        private static bool isSingleEntryName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".."
                && name.IndexOfAny(new[] { '/', '\\', Storage.SeparatorChar }) < 0;
        }
        ConcurrentDictionary<string, string> _iconCache = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Drops the local and remote storage caches and the in-memory icon and remote-existence
        /// maps; getContentItem calls this every 30 minutes.
        /// </summary>
        public void ClearCache()
        {
            this.storage?.ClearCache();


            this._remoteStorage?.ClearCache();

            _iconCache.Clear();
            _remoteUriCache.Clear();
        }
        /// <summary>
        /// Returns null instead of throwing when the path is missing, which compareContentItem
        /// needs in order to tell local-only items from remote-only ones.
        /// </summary>
        LiFsEntry getFsEntryRunTimeLocal(string path, int depth)
        {
            try
            {
                StorageEntry entry;

                // Trailing separators are trimmed, so a path made only of separators selects the
                // root entry.
                if (path != null) path = path.TrimEnd(Storage.SeparatorChar);

                // A partial download is looked up first: for path "a/b", an entry named "a/b" plus
                // the downloading extension wins over "a/b" itself.
                if (string.IsNullOrEmpty(path))
                    entry = this.storage.Entry;
                else if (!this.storage.TryGetEntry(path + _downloadManager.DownloadingExtension, out entry))
                    entry = this.storage.GetEntry(path);

                // Listing a folder also starts removal of any leftover "-deleting" folders inside
                // it.
                if (entry.IsStorage)
                    deletePendingStorageItems(entry.OpenStorage());

                return getFsEntryRuntime(entry, depth);
            }
            catch (StorageNotFoundException)
            {
                return null;
            }
        }
        /// <summary>
        /// Lists a path in the remote catalog storage; any failure yields null, which callers treat
        /// as remote not found.
        /// </summary>
        LiFsEntry getFsEntryRunTimeRemote(string uri, string path, int depth)
        {
            try
            {
                if (string.IsNullOrEmpty(uri))
                    return null;


                // The remote storage is rebuilt only when the uri changes, so repeated browsing of
                // one catalog reuses its cache; the one it replaces is released.
                if (_remoteStorageUri != uri || _remoteStorage == null)
                {
                    _remoteStorage?.Dispose();
                    _remoteStorage = RemoteStorageProvider.CreateStorage(new Uri(uri), new StorageOptions() { CacheTimeout = 0xFFFFFF });
                    _remoteStorageUri = uri;
                }

                if (path != null) path = path.TrimEnd(Storage.SeparatorChar);


                var storage = string.IsNullOrEmpty(path) ? _remoteStorage.Entry : _remoteStorage.GetEntry(path);
                var entry = getFsEntryRuntime(storage, depth);
                // Entries whose content info title is "*error*" are left out of the listing.
                entry.entries = entry.entries.Where(x => x.contentInfo?.title != "*error*").ToArray();
                return entry;
            }
            catch
            {
                // For one specific catalog uri, a failure retries once against a second uri;
                // because that uri differs, a second failure falls through to null instead of
                // looping.
                if (uri == "https://catalog.example/bpacks/root/catalog2.json")
                    return getFsEntryRunTimeRemote("https://catalog-mirror.example/catalog2.json?dl=1", path, depth);
                else
                    return null;
            }
        }
        /// <summary>
        /// Converts a StorageEntry into an LiFsEntry, listing children while depth is at least 0
        /// and passing depth - 1 down; depth 1 therefore covers the entry, its children and its
        /// grandchildren, whose own lists stay empty.
        /// </summary>
        LiFsEntry getFsEntryRuntime(StorageEntry entry, int depth)
        {

            LiFsEntry[] subEntries = Array.Empty<LiFsEntry>();
            if (entry.IsStorage && !entry.IsVirtualStorage && depth >= 0)
            {
                var fsEntriesQueue = new ConcurrentQueue<LiFsEntry>();
                try
                {
                    var storage = entry.OpenStorage();
                    // Up to four children are read in parallel into a ConcurrentQueue, so their
                    // order is arbitrary until the sort below.
                    Parallel.ForEach(storage.Entries.Where(x => !x.IsHidden), new ParallelOptions() { MaxDegreeOfParallelism = 4 }, (subEntry)=>
                    {
                        //ignore-catalog-download-temp-file
                        if (Path.GetExtension(subEntry.Name) == _downloadManager.DownloadingInfoExtension)
                            return;
                        // A stream that has a companion downloading file is skipped, because the
                        // partial file is listed itself and renamed below.
                        if (storage.StreamExists(subEntry.Name + _downloadManager.DownloadingExtension))
                            return;


                        var subFsEntry = getFsEntryRuntime(subEntry, depth - 1);
                        fsEntriesQueue.Enqueue(subFsEntry);
                    });
                    subEntries = fsEntriesQueue.ToArray();
                    Array.Sort(subEntries, (a, b) => (a.isFolder != b.isFolder) ? (a.isFolder ? -1 : 1) : string.Compare(a.name, b.name));
                }
                // A folder that can't be listed or read fails the listing instead of showing as empty.
                catch (Exception ex) when (ex.GetBaseException() is not (IOException or UnauthorizedAccessException))
                {
                }
            }


            // A folder's size is the sum of its listed children, so folders beyond the listing
            // depth report 0; a hash is computed only for metadata files.
            var entityData = new LiFsEntry()
            {
                contentInfo = entry.IsStorage ? getStorageContentInfo(entry.OpenStorage()) : null,
                isFolder = entry.IsStorage && !entry.IsVirtualStorage,
                lastWriteTime = entry.LastWriteTime,
                name = entry.Name,
                version = 1,
                size = entry.IsStream ? entry.Size : subEntries.Sum(x => x.size),
                entries = subEntries,
                hash = (entry.Name == LiContentExplorer.folder_info_metadata) ? Convert.ToBase64String(getHash(entry)) : null,
                customData = new EntryCustomData()
                {
                    path = entry.Path,
                    uri = entry.Uri
                }
            };
            // A partial download is shown under its final name and path, so it matches the remote
            // entry it comes from.
            if (Path.GetExtension(entityData.name) == _downloadManager.DownloadingExtension)
            {
                entityData.name = Path.GetFileNameWithoutExtension(entityData.name);
                ((EntryCustomData)entityData.customData).path = entry.Path.Substring(0, entry.Path.Length - _downloadManager.DownloadingExtension.Length);
            }

            return entityData;
        }

        /// <summary>
        /// Builds a one-level item tree from a folder's metadata file rather than from a live
        /// listing, refreshing that file first when update is true.
        /// </summary>
        LiContentItem getContentItem(Storage storage, bool update)
        {
            var fsEntry = getFsEntry(storage, update);
            var contentItem = new LiContentItem()
            {
                localEntry = fsEntry
            };
            contentItem.items = fsEntry.entries.Select(x => new LiContentItem() { localEntry = x }).ToArray();

            // sort

            Array.Sort(contentItem.items, (a, b) =>
            {
                return (a.localEntry.isFolder != b.localEntry.isFolder) ? (a.localEntry.isFolder ? -1 : 1) : string.Compare(a.localEntry.name, b.localEntry.name);
            });

            return contentItem;
        }
        /// <summary>
        /// Reads a folder's metadata as an LiFsEntry and takes its contentInfo, or else reads the
        /// whole JSON as LiContentInfo; any failure returns null.
        /// </summary>
        LiContentInfo getStorageContentInfo(Storage storage)
        {
            var metaPath = storage.StreamExists(folder_info_local) ? folder_info_local : folder_info;
            if (!storage.StreamExists(metaPath))
                return null;

            try
            {
                var json = storage.ReadAllText(metaPath);
                var entry = JsonSerializer.Deserialize<LiFsEntry>(json);
                var contentInfo = entry?.contentInfo ?? JsonSerializer.Deserialize<LiContentInfo>(json);
                // The first entry ending in .bpack or .bucket becomes a prefix for the start page.
                var packageName = entry?.entries?.FirstOrDefault(x => Path.GetExtension(x.name) == zipPackageExtension || Path.GetExtension(x.name) == ".bucket")?.name;

                try
                {
                    // A failure while resolving the icon leaves iconPath as it was read and does
                    // not discard the content info.
                    if (contentInfo.iconPath != null)
                    {
                        var iconEntry = entry.entries.FirstOrDefault(x => x.name.Equals(contentInfo.iconPath, StringComparison.OrdinalIgnoreCase));
                        contentInfo.iconPath = getIconPath(storage, contentInfo.iconPath, iconEntry?.uri);
                    }
                }
                catch { }


                if (string.IsNullOrEmpty(contentInfo.startPagePath))
                    contentInfo.startPagePath = "index.html";

                // E.g. package "book.bpack" and start page "index.html" give
                // "book.bpack/index.html", which resolves inside the archive through the zip
                // provider added in the storage setter.
                if (!string.IsNullOrEmpty(contentInfo.startPagePath) && packageName != null)
                    contentInfo.startPagePath = packageName + "/" + contentInfo.startPagePath;

                return contentInfo;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Without update, the metadata file must be readable or the exception propagates; with
        /// update, the tree is rescanned and changes are carried up to parent folders.
        /// </summary>
        LiFsEntry getFsEntry(Storage storage, bool update)
        {
            if (!update)
                return readStorageFsEntry(storage, false);

            // read all items in the tree and update repository info in case of expire
            var updatedUris = new SortedSet<string>(); //avoid update in reparse items
            return updateStorageFs(storage, updatedUris, false, false, true);
        }
        /// <summary>
        /// lastWriteTime is replaced with the metadata file's own write time, which is the value
        /// updateStorageFsImpl later compares against a child folder's metadata file to skip
        /// unchanged folders.
        /// </summary>
        static LiFsEntry readStorageFsEntry(Storage storage, bool returnNullOnError, bool local = true)
        {
            var metaPath = local ? folder_info_local : folder_info;
            try
            {
                var fsEntry = JsonSerializer.Deserialize<LiFsEntry>(storage.ReadAllText(metaPath));
                fsEntry.lastWriteTime = storage.GetEntry(metaPath).LastWriteTime;
                return fsEntry;
            }
            catch
            {
                if (!returnNullOnError)
                    throw;
            }

            return null;
        }
        public void updateFs(bool recursive, bool resetHash = false)
        {
            updateFs("", recursive, resetHash);
        }
        public void updateFs(string path, bool recursive, bool resetHash = false)
        {
            updateFs(new string[] { path }, recursive, resetHash);
        }
        /// <summary>
        /// Every overload ends here, and this clears the storage cache.
        /// </summary>
        public void updateFs(string[] pathes, bool recursive = false, bool resetHash = false)
        {
            storage.ClearCache();
        }

        /// <summary>
        /// updatedUris holds the storage uris already rewritten in this pass, and a storage found
        /// there is only re-read. When a folder changed and bubbleUp is set, each ancestor is
        /// refreshed non-recursively in turn, so parent sizes and hashes follow the child.
        /// </summary>
        LiFsEntry updateStorageFs(Storage storage, SortedSet<string> updatedUris, bool recursive, bool resetHash, bool bubbleUp)
        {
            var uri = storage.Uri;
            if (updatedUris.Contains(uri.ToString())) //avoid update in reparse items
                return readStorageFsEntry(storage, false);

            var fsEntry = updateStorageFsImpl(storage, updatedUris, recursive, resetHash, out var isChanged);
            if (isChanged && bubbleUp && storage.Parent != null)
                updateStorageFs(storage.Parent, updatedUris, false, false, true);

            return fsEntry;
        }
        /// <summary>
        /// Metadata files and hidden entries are left out of the stored entry list, so a folder's
        /// own metadata never feeds its hash.
        /// </summary>
        bool isValidEntry(StorageEntry storageEntry)
        {
            return storageEntry.Name != folder_info_local && storageEntry.Name != folder_info_metadata && !storageEntry.IsHidden;
        }


        /// <summary>
        /// Walks up from storage reading each folder's metadata and returns the first publicKey
        /// found. At a direct child of the explorer's root it falls back to the root's key, then
        /// bestPublicKey, then the configured key; a storage with no parent gets the configured
        /// key.
        /// </summary>
        string findStoragePublicKey(Storage storage, string bestPublicKey)
        {
            var fsEntry = readStorageFsEntry(storage, true, false);
            if (fsEntry?.publicKey != null)
                return fsEntry.publicKey;
            if (storage.Parent == null)
                return _publicKey;
            if (storage.Parent == this.storage)
            {
                fsEntry = readStorageFsEntry(storage.Parent, true, false);
                return fsEntry?.publicKey ?? bestPublicKey ?? _publicKey;
            }
            return findStoragePublicKey(storage.Parent, bestPublicKey);
        }
        /// <summary>
        /// Rebuilds one folder's metadata, reusing old entries that look unchanged and recomputing
        /// the rest; isChanged reports whether the file was rewritten. resetHash skips the old
        /// data, so every entry is rehashed.
        /// </summary>
        LiFsEntry updateStorageFsImpl(Storage storage, SortedSet<string> updatedUris, bool recursive, bool resetHash, out bool isChanged)
        {
            var oldData = resetHash ? null : readStorageFsEntry(storage, true);
            var newItems = new List<LiFsEntry>();

            // The cache is cleared so that Entries reflects the folder's current contents.
            storage.ClearCache();
            var entries = storage.Entries;
            isChanged = false;
            foreach (var curEntry in entries)
            {
                // ignore old storage
                if (!isValidEntry(curEntry))
                    continue;


                var oldItem = oldData?.entries?.FirstOrDefault(x => x.name == curEntry.Name);
                var isSame = false;
                if (oldItem != null)
                {
                    // A file is unchanged when both its write time and its size match the stored
                    // entry.
                    if (curEntry.IsStream)
                        isSame = oldItem.lastWriteTime == curEntry.LastWriteTime && oldItem.size == curEntry.Size;
                    else
                        // note: the folder date should not be checked if the file is new - something changed, but it's difficult to detect and will take long to compare
                        // so it just check the repo date but ignore the folder date
                        isSame = !recursive && curEntry.Parent.OpenStorage(curEntry.Name).TryGetEntry(folder_info_local, out var subRepoInfo)
                            ? subRepoInfo.LastWriteTime == oldItem.lastWriteTime && curEntry.Name == oldItem.name : false;
                }

                LiFsEntry newItem;
                if (isSame)
                {
                    newItems.Add(oldItem);
                    continue;
                }

                // Files get a fresh SHA1 of their contents, which reads the whole stream.
                if (curEntry.IsStream)
                    newItem = new LiFsEntry() { lastWriteTime = curEntry.LastWriteTime, size = curEntry.Size, name = curEntry.Name, isFolder = !curEntry.IsStream, hash = Convert.ToBase64String(getHash(curEntry)), contentInfo = curEntry.IsStorage ? getStorageContentInfo(curEntry.Parent.OpenStorage(curEntry.Name)) : null };
                else
                {
                    var childStorage = curEntry.Parent.OpenStorage(curEntry.Name);
                    // Subfolders are updated without carrying changes upward, because this call
                    // already covers their parent.
                    newItem = updateStorageFs(childStorage, updatedUris, recursive, resetHash, false);

                    // ignore item if it's not changed
                    if (oldItem != null && newItem.hash == oldItem.hash && newItem.lastWriteTime == oldItem.lastWriteTime)
                    {
                        newItems.Add(oldItem);
                        continue;
                    }
                }

                newItems.Add(newItem);
                isChanged = true;
            }

            // Also counts as changed when there was no old data, the entry count differs (e.g. a
            // file was deleted), the folder was renamed, or the old data has no public key, so a
            // folder without a key is rewritten on every pass.
            isChanged |= (oldData == null || oldData.entries.Length != newItems.Count) || (oldData != null && oldData.name != storage.Name) || oldData?.publicKey == null;

            // Returning the old data leaves the metadata file untouched, so its write time still
            // matches what the parent stored.
            if (!isChanged)
                return oldData;

            // A child's key is only a hint passed to findStoragePublicKey when the folder has none
            // of its own.
            var publicKey = oldData?.publicKey ?? newItems.FirstOrDefault(x => x.publicKey != null)?.publicKey;
            // The folder hash is SHA1 over the child hashes joined with "-"; e.g. children hashed
            // "A" and "B" give the hash of "A-B", so a change in any child alters every ancestor's
            // hash once it is carried up.
            var newData = new LiFsEntry()
            {
                entries = newItems.ToArray(),
                size = newItems.Sum(x => x.size),
                name = storage.Name,
                isFolder = true,
                hash = Convert.ToBase64String(getHash(string.Join("-", newItems.Select(x => x.hash)))),
                contentInfo = getStorageContentInfo(storage),
                publicKey = oldData?.publicKey ?? findStoragePublicKey(storage, publicKey),
                lastWriteTime=DateTime.Now,
                recentFolderInfoTime = null
            };

            // A folder that carries the configured key stamps recentFolderInfoTime with now; other
            // folders keep the latest value among their children and the metadata already on disk.
            if (newData.publicKey == _publicKey)
            {
                newData.recentFolderInfoTime = newData.lastWriteTime;
                storage.WriteAllText(folder_info, JsonSerializer.Serialize(newData));
            }
            else
            {
                foreach (var entry in newData.entries)
                {
                    if (entry.recentFolderInfoTime == null || newData.recentFolderInfoTime != null && entry.recentFolderInfoTime <= newData.recentFolderInfoTime)
                        continue;
                    newData.recentFolderInfoTime = entry.recentFolderInfoTime;
                }

                var oldFolderInfo = readStorageFsEntry(storage, true, false);
                if (oldFolderInfo?.recentFolderInfoTime != null && (newData.recentFolderInfoTime == null || oldFolderInfo.recentFolderInfoTime > newData.recentFolderInfoTime))
                    newData.recentFolderInfoTime = oldFolderInfo.recentFolderInfoTime;
            }

            storage.WriteAllText(folder_info, JsonSerializer.Serialize(newData));

            // The stored time is replaced with the file's actual write time, so later isSame
            // checks in the parent compare equal values.
            newData.lastWriteTime = storage.GetEntry(folder_info).LastWriteTime;
            // Marks this storage as done for the pass, so carrying changes upward and reparse
            // items do not rewrite it again.
            updatedUris.Add(storage.Uri.ToString());
            return newData;
        }

        /// <summary>
        /// SHA1 digests of a storage entry's content, a stream or a UTF-8 string; callers
        /// Base64-encode them.
        /// </summary>
        static byte[] getHash(StorageEntry storageEntry)
        {
            using (var stream = storageEntry.OpenStreamRead())
                return getHash(stream);
        }
        static byte[] getHash(Stream stream)
        {
            using (var sha = SHA1.Create())
                return sha.ComputeHash(stream);
        }
        static byte[] getHash(string value)
        {
            using (var sha = SHA1.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// The root storage is closed only when AutoCloseStorage was set; the download manager and
        /// any remote catalog storage are always disposed.
        /// </summary>
        public void Dispose()
        {
            if (_autoCloseStorage)
                storage.RootStorage.Dispose();
            _downloadManager.Dispose();
            _remoteStorage?.Dispose();
        }

        /// <summary>
        /// Cancels any download for the path before deleting; a path with a download record but no
        /// entry returns quietly, while a path with neither throws.
        /// </summary>
        public void deleteStoragePath(string path)
        {
            var downloadItem = _downloadManager.GetItem(path);

            _downloadManager.Cancel(path);

            if (!storage.TryGetEntry(path, out var entry))
            {
                if (downloadItem != null)
                    return;

                else
                    throw new Exception("Nothing found to delete!: path: " + path);
            }

            if (entry.IsStream)
                entry.Delete();
            else
            {
                // Folders are closed and renamed to "." + name + "-deleting" instead of being
                // removed at once, and the renamed folder is then deleted in the background.
                entry.Parent.Close();
                storage.Rename(path, "." + Path.GetFileName(path) + "-deleting");

                deletePendingStorageItems(entry.Parent);
            }
        }
        /// <summary>
        /// Deletes every entry matching ".*-deleting" on a thread-pool task; the lock keeps two
        /// runs from deleting at once, and failures are ignored so the entry is tried again the
        /// next time its parent is listed.
        /// </summary>
        void deletePendingStorageItems(Storage storage)
        {
            Task.Run(() => {

                lock (_deleteObject)
                    foreach (var subEntry in storage.GetEntries(".*-deleting"))
                    {
                        try
                        {
                            subEntry.Delete();
                        }
                        catch { }
                    }
            });
        }
        public void syncStop(string path)
        {
            _downloadManager.Stop(path);
        }
        public void syncCancel(string path)
        {
            _downloadManager.Cancel(path);
        }

        /// <summary>
        /// Lists the path with depth 1000, which in practice covers the whole remote tree, then
        /// queues everything that differs.
        /// </summary>
        public void syncDowload(string path, string remoteUri, string remotePath)
        {
            tracker.Track(new Ga4TagEvent() { EventName = "file_download", Properties = new Dictionary<string, object>() { { Ga4TagProperties.PageLocation, Path.GetFileName(path) }, { "file_name", Path.GetFileName(path) } } }, null);

            var contentItem = getContentItem(path, remoteUri, remotePath, RemoteViewMode.cacheAndFetch, 1000);
            syncDownload(contentItem);
        }
        /// <summary>
        /// Walks the compared tree; an item not marked remoteIsNewer is skipped with its whole
        /// subtree, which works because a parent with a remote entry is marked remoteIsNewer
        /// whenever any child differs.
        /// </summary>
        void syncDownload(LiContentItem contentItem)
        {
            if (contentItem.syncState != LiSyncState.remoteIsNewer)
                return;

            var localEntryCustomData = (EntryCustomData)contentItem.localEntry?.customData;
            var remoteEntryCustomData = (EntryCustomData)contentItem.remoteEntry?.customData;
            // An item present locally but absent from the remote is deleted unless it is being
            // downloaded or is the root "/".
            if (contentItem.remoteEntry == null && contentItem.localEntry != null && localEntryCustomData.path != "/")
            {
                if (!_downloadManager.IsDownloadingStream(localEntryCustomData.path))
                    _storage.GetEntry(localEntryCustomData.path).Delete();
                return;
            }

            if (contentItem.remoteEntry.isFolder)
            {
                if (!_storage.EntryExists(remoteEntryCustomData.localPath))
                    _storage.CreateStorage(remoteEntryCustomData.localPath, true);
            }
            else
            {
                // An existing file is deleted before the download is queued into the localPath
                // recorded during comparison.
                if (_storage.TryGetEntry(remoteEntryCustomData.localPath, out _))
                    _storage.DeleteStream(remoteEntryCustomData.localPath);

                _downloadManager.Add(remoteEntryCustomData.localPath, remoteEntryCustomData.uri, true);
            }

            foreach (var subEntry in contentItem.items)
                syncDownload(subEntry);
        }

        /// <summary>
        /// For non-file storages the icon becomes an absolute uri, taken from the entry's remote
        /// uri or resolved against the storage uri; for file storages the relative path is kept
        /// only when that file exists.
        /// </summary>
        private string getIconPath(Storage storage, string path, Uri remoteUri)
        {
            if (!storage.Uri.IsFile)
                return remoteUri?.AbsoluteUri ?? new Uri(storage.Uri, path).AbsoluteUri;

            if (!storage.StreamExists(path))
                return null;

            return path;
        }
    }
}
