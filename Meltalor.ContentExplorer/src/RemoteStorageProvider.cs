/*
 * Exposes a remote content tree over HTTP as a read-only PortableStorage provider, and every write
 * operation throws NotSupportedException. The root provider downloads a catalog and lists each
 * pack as a child storage. OpenStorage then creates a non-root provider for a child URI, naming it
 * from the root's listing. A non-root provider downloads a folder-info JSON describing an
 * LiFsEntry. It lists that entry's children plus the folder-info file itself, and keeps the raw
 * bytes so OpenStream can serve that file from memory.
 */
using PortableStorage;
using PortableStorage.Providers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Meltalor.ContentExplorer
{
    public class RemoteStorageProvider : IStorageProvider, IDisposable
    {
        private class CatalogBpack
        {
            public string id { get; set; }
            public string uri { get; set; }
        }

        private class Catalog
        {
            public string version { get; set; }
            public CatalogBpack[] bpacks { get; set; }
        }

        public static StorageRoot CreateStorage(Uri uri, StorageOptions storageOptions)
        {
            return new StorageRoot(new RemoteStorageProvider(uri, "root"), storageOptions);
        }

        private readonly Lazy<HttpClient> _httpClient = new Lazy<HttpClient>(() => new HttpClient());
        /// <summary>
        /// Folder-info bytes from the last GetEntries on a non-root provider, or a generated error
        /// entry. OpenStream serves the folder-info file from these bytes once they are set.
        /// </summary>
        private byte[] _localFsEntryBytes = null;
        private readonly string _name;
        /// <summary>
        /// True only for the catalog root; the object initializer in OpenStorage clears it for
        /// child providers.
        /// </summary>
        private bool _isRoot;
        /// <summary>
        /// Pack entries from the root listing, used by OpenStorage to find a child's name by URI.
        /// Stays null until the root is listed, and on child providers.
        /// </summary>
        private StorageEntryBase[] _entries;

        private HttpClient httpClient => _httpClient.Value;

        private RemoteStorageProvider(Uri uri, string name)
        {
            Uri = uri;
            _name = name;
            _isRoot = true;
        }

        public Uri Uri { get; }

        /// <summary>
        /// With no stored name, falls back to the last segment of the URI's local path.
        /// </summary>
        public string Name => _name ?? Path.GetFileName(PathUtil.RemoveLastSeparator(this.Uri.LocalPath));


        public bool IsGetEntriesBySearchPatternFast => false;

        public bool IsGetEntryUriByNameFast => true;

        public CreateStorageResult CreateStorage(string name)
        {
            throw new NotSupportedException("Remote update is not supported!");
        }

        public CreateStreamResult CreateStream(string name, StreamAccess access, StreamShare share, int bufferSize)
        {
            throw new NotSupportedException("Remote update is not supported!");
        }

        public void RemoveStorage(Uri uri)
        {
            throw new NotSupportedException("Remote update is not supported!");
        }

        public void RemoveStream(Uri uri)
        {
            throw new NotSupportedException("Remote update is not supported!");
        }

        public Uri Rename(Uri uri, string desName)
        {
            throw new NotSupportedException("Remote update is not supported!");
        }

        public void SetAttributes(Uri uri, StreamAttributes attributes)
        {
            throw new NotSupportedException("Remote update is not supported!");
        }

        /// <summary>
        /// searchPattern is ignored. The call blocks on the async fetch through Result, so a
        /// failure in the root listing surfaces as an AggregateException.
        /// </summary>
        public StorageEntryBase[] GetEntries(string searchPattern = null)
        {
            if (!_isRoot)
                return GetEntriesAsync().Result;

            return GetEntriesRootAsync().Result;
        }

        private async Task<StorageEntryBase[]> GetEntriesAsync()
        {
            var entries = new List<StorageEntryBase>();

            try
            {
                var uri = this.Uri;
                using var response = await httpClient.GetAsync(uri);
                // The bytes are kept before parsing, so OpenStream can later return this exact
                // document without a second request.
                this._localFsEntryBytes = await response.Content.ReadAsByteArrayAsync();
                var fsEntry = await JsonSerializer.DeserializeAsync<LiFsEntry>(new MemoryStream(this._localFsEntryBytes));
                if (fsEntry.entries != null)
                {
                    foreach (var item in fsEntry.entries)
                    {
                        // A child's explicit uri is resolved against this folder-info URI. Without
                        // one, a folder points at the folder-info file under its own name, and a
                        // file at its bare name. A write time equal to MinValue is replaced with
                        // now.
                        entries.Add(new StorageEntryBase
                        {
                            IsStorage = item.isFolder,
                            LastWriteTime = item.lastWriteTime == DateTime.MinValue ? DateTime.Now : item.lastWriteTime,
                            Name = item.name,
                            Uri = item.uri != null ? new Uri(uri, item.uri) : new Uri(this.Uri, item.isFolder ? Storage.PathCombine(item.name, LiContentExplorer.folder_info) : item.name),
                            Attributes = StreamAttributes.Normal,
                            Size = item.size
                        });
                    }
                }

                // Lists the folder-info file itself so callers can open it. Its size is the
                // Content-Length header, or 0 when that header is absent.
                entries.Add(new StorageEntryBase
                {
                    IsStorage = false,
                    LastWriteTime = DateTime.Today,
                    Name = LiContentExplorer.folder_info,
                    Uri = uri,
                    Attributes = StreamAttributes.Normal,
                    Size = response.Content.Headers.ContentLength ?? 0
                });
            }
            catch (Exception ex)
            {
                // On any exception while fetching or parsing, the folder shows only a folder-info
                // entry. Its bytes are a generated LiFsEntry titled *error* with the exception
                // message, so browsing continues without throwing.
                using var responseStream = GetFakeStreamForErrorMetaData(ex);
                this._localFsEntryBytes = responseStream.ToArray();               

                entries.Add(new StorageEntryBase
                {
                    IsStorage = false,
                    LastWriteTime = DateTime.Today,
                    Name = LiContentExplorer.folder_info,
                    Uri = this.Uri,
                    Attributes = StreamAttributes.Normal,
                    Size = this._localFsEntryBytes.Length
                });
            }

            return entries.ToArray();
        }

        /// <summary>
        /// Each catalog pack becomes a child storage named by its id, with a URI resolved relative
        /// to the catalog URI. Exceptions here are not caught.
        /// </summary>
        private async Task<StorageEntryBase[]> GetEntriesRootAsync()
        {
            using var response = await httpClient.GetAsync(this.Uri);
            var catalog = JsonSerializer.Deserialize<Catalog>(await response.Content.ReadAsStringAsync());
            var entries = new List<StorageEntryBase>();
            foreach (var bpack in catalog.bpacks)
            {
                entries.Add(new StorageEntryBase
                {
                    IsStorage = true,
                    LastWriteTime = DateTime.Now,
                    Name = bpack.id,
                    Uri = new Uri(this.Uri, bpack.uri),
                    Attributes = StreamAttributes.Normal,
                    Size = 0
                });
            }

            // The caller gets a separate array, so changes to it do not touch this cache.
            this._entries = entries.ToArray();
            return entries.ToArray();
        }

        public long GetFreeSpace()
        {
            return 0;
        }

        public IStorageProvider OpenStorage(Uri uri)
        {
            string name = null;
            if (this._entries != null)
                name = this._entries.FirstOrDefault(x => x.Uri == uri)?.Name;

            // The initializer runs after the constructor, overriding its _isRoot = true.
            return new RemoteStorageProvider(uri, name) { _isRoot = false };
        }

        public Stream OpenStream(Uri uri, StreamMode mode, StreamAccess access, StreamShare share, int bufferSize)
        {
            if (mode != StreamMode.Open) throw new ArgumentException($"mode is not supported! mode: {mode}");
            if (access != StreamAccess.Read) throw new ArgumentException($"access is not supported! access: {access}");

            // The folder-info file is matched by file name alone, so any such URI opened after
            // GetEntries gets the cached bytes. Other URIs, and a folder-info opened before
            // GetEntries, are downloaded.
            if (this._localFsEntryBytes != null && (Path.GetFileName(uri.AbsolutePath) == LiContentExplorer.folder_info))
            {
                return new MemoryStream(this._localFsEntryBytes);
            }

            return httpClient.GetStreamAsync(uri).Result;
        }

        public void Dispose()
        {
            // Reading Value creates a client if none existed yet, then disposes it.
            this._httpClient.Value?.Dispose();
        }

        /// <summary>
        /// Disposing the writer at method exit flushes the JSON into the MemoryStream and closes
        /// it. MemoryStream.ToArray still works after closing, which the caller relies on.
        /// </summary>
        private MemoryStream GetFakeStreamForErrorMetaData(Exception ex)
        {
            var fsEntry = new LiFsEntry
            {
                contentInfo = new LiContentInfo { title = "*error*", description = ex.Message, publishDate = DateTime.Now },
                name = "*error*"
            };

            var bytes = new MemoryStream();
            using var sw = new StreamWriter(bytes);
            sw.Write(JsonSerializer.Serialize(fsEntry));

            return bytes;
        }
    }
}
