// Stand-in for the PortableStorage library (not served by any registry here): a folder tree over
// an IStorageProvider, with paths ("/a/b" from the root, "a/b" from here), a cached listing, search
// patterns and virtual folders (a stream opened as a folder by its extension).
using PortableStorage.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PortableStorage
{
    public class StorageEntry
    {
        private readonly StorageEntryBase _base;
        private readonly Storage _self;

        internal StorageEntry(Storage parent, StorageEntryBase entryBase, bool isVirtualStorage, Storage self = null)
        {
            Parent = parent;
            _base = entryBase;
            IsVirtualStorage = isVirtualStorage;
            _self = self;
        }

        public Storage Parent { get; }
        public string Name => _base.Name;
        public Uri Uri => _base.Uri;
        public string Path => Parent == null ? _self.Path : Storage.PathCombine(Parent.Path, Name);
        public bool IsStorage => _base.IsStorage || IsVirtualStorage;
        public bool IsStream => !_base.IsStorage;
        public bool IsVirtualStorage { get; }
        public StreamAttributes Attributes => _base.Attributes;
        public bool IsHidden => Attributes.HasFlag(StreamAttributes.Hidden);
        public DateTime? LastWriteTime => _base.LastWriteTime;
        public long Size => _base.Size;

        public Storage OpenStorage() => _self ?? Parent.OpenStorage(Name);
        public Stream OpenStreamRead() => Parent.OpenStreamRead(Name);

        public void Delete()
        {
            if (IsStream)
                Parent.DeleteStream(Name);
            else
                Parent.DeleteStorage(Name);
        }
    }

    public class Storage : IDisposable
    {
        public const char SeparatorChar = '/';

        private readonly string _name;
        private StorageEntry[] _entries;
        private DateTime _entriesTime;
        private readonly Dictionary<string, Storage> _storages = new();
        private readonly Stream _virtualStream;
        protected readonly object LockObject = new();

        internal Storage(IStorageProvider provider, Storage parent, string name, Stream virtualStream = null)
        {
            Provider = provider;
            Parent = parent;
            _name = name;
            _virtualStream = virtualStream;
        }

        protected IStorageProvider Provider { get; }
        public Storage Parent { get; }
        public StorageRoot RootStorage => Parent?.RootStorage ?? (StorageRoot)this;
        public string Name => Parent == null ? Provider.Name : _name;
        public string Path => Parent == null ? SeparatorChar.ToString() : PathCombine(Parent.Path, Name);
        public Uri Uri => Provider.Uri;

        public Dictionary<string, IVirtualStorageProvider> VirtualStorageProviders
        {
            get => RootStorage.VirtualProviders;
            set { RootStorage.VirtualProviders = value; ClearCache(true); }
        }

        public static string PathCombine(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1))
                return path2;
            return path1.TrimEnd(SeparatorChar) + SeparatorChar + path2.TrimStart(SeparatorChar);
        }

        /// <summary>The root's entry takes its time from its listing, so a root that can't be listed throws here.</summary>
        public StorageEntry Entry => Parent == null
            ? new StorageEntry(null, new StorageEntryBase { Name = Name, Uri = Uri, IsStorage = true, Attributes = StreamAttributes.Directory, LastWriteTime = Entries.Max(x => x.LastWriteTime) }, false, this)
            : Parent.GetEntry(Name);

        public StorageEntry[] Entries
        {
            get
            {
                lock (LockObject)
                {
                    if (_entries == null || (DateTime.Now - _entriesTime).TotalSeconds > RootStorage.Options.CacheTimeout)
                    {
                        var map = VirtualStorageProviders;
                        _entries = Provider.GetEntries()
                            .Select(x => new StorageEntry(this, x, !x.IsStorage && map.ContainsKey(System.IO.Path.GetExtension(x.Name).ToLowerInvariant())))
                            .ToArray();
                        _entriesTime = DateTime.Now;
                    }
                    return _entries;
                }
            }
        }

        // Splits a path into the storage that holds its last part and that part's name.
        private (Storage owner, string name) Resolve(string path, bool createStorages = false)
        {
            path = (path ?? "").Replace('\\', SeparatorChar);
            var storage = path.StartsWith(SeparatorChar) ? RootStorage : this;
            var parts = path.Split(SeparatorChar, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < parts.Length - 1; i++)
                storage = storage.OpenStorageLocal(parts[i], createStorages);
            return (storage, parts.Length == 0 ? "" : parts[^1]);
        }

        private Uri ChildUri(string name) => new(Uri.AbsoluteUri.TrimEnd(SeparatorChar) + SeparatorChar + Uri.EscapeDataString(name));

        private StorageEntry FindLocal(string name) => Entries.FirstOrDefault(x => x.Name == name);

        private void Invalidate(string name = null)
        {
            lock (LockObject)
            {
                _entries = null;
                if (name != null && _storages.Remove(name, out var child))
                    child.Dispose();
            }
        }

        public bool TryGetEntry(string path, out StorageEntry entry)
        {
            try
            {
                entry = GetEntry(path);
                return true;
            }
            catch (StorageNotFoundException)
            {
                entry = null;
                return false;
            }
        }

        public StorageEntry GetEntry(string path)
        {
            var (owner, name) = Resolve(path);
            if (name == "")
                return owner.Entry;
            return owner.FindLocal(name) ?? throw new StorageNotFoundException(owner.ChildUri(name));
        }

        public StorageEntry GetStreamEntry(string path)
        {
            var entry = GetEntry(path);
            return entry.IsStream ? entry : throw new StorageNotFoundException(entry.Uri);
        }

        public bool EntryExists(string path) => TryGetEntry(path, out _);
        public bool StreamExists(string path) => TryGetEntry(path, out var entry) && entry.IsStream;
        public bool StorageExists(string path) => TryGetEntry(path, out var entry) && entry.IsStorage;

        public Storage OpenStorage(string path, bool createIfNotExists = false)
        {
            var (owner, name) = Resolve(path, createIfNotExists);
            return name == "" ? owner : owner.OpenStorageLocal(name, createIfNotExists);
        }

        private Storage OpenStorageLocal(string name, bool createIfNotExists)
        {
            lock (LockObject)
            {
                if (_storages.TryGetValue(name, out var cached))
                    return cached;
            }

            Storage storage;
            var entry = FindLocal(name);
            if (entry == null && createIfNotExists)
            {
                Provider.CreateStorage(name);
                Invalidate();
                entry = FindLocal(name);
            }
            if (entry == null || !entry.IsStorage)
                throw new StorageNotFoundException(ChildUri(name));

            if (entry.IsVirtualStorage)
            {
                var stream = Provider.OpenStream(entry.Uri, StreamMode.Open, StreamAccess.Read, StreamShare.ReadWrite, 0);
                var provider = VirtualStorageProviders[System.IO.Path.GetExtension(name).ToLowerInvariant()];
                storage = new Storage(provider.CreateStorageProvider(stream, entry.Uri, name), this, name, stream);
            }
            else
                storage = new Storage(Provider.OpenStorage(entry.Uri), this, name);

            lock (LockObject)
                _storages[name] = storage;
            return storage;
        }

        public Storage CreateStorage(string path, bool openIfAlreadyExists = false)
        {
            var (owner, name) = Resolve(path, true);
            if (owner.FindLocal(name) != null && !openIfAlreadyExists)
                throw new IOException("Storage already exists: " + path);
            return owner.OpenStorageLocal(name, true);
        }

        public Stream CreateStream(string path, bool overwriteExisting = false, int bufferSize = 0)
        {
            return CreateStream(path, StreamShare.None, overwriteExisting, bufferSize);
        }

        public Stream CreateStream(string path, StreamShare share, bool overwriteExisting = true, int bufferSize = 0)
        {
            var (owner, name) = Resolve(path);
            if (!overwriteExisting && owner.FindLocal(name) != null)
                throw new IOException("Stream already exists: " + path);
            var result = owner.Provider.CreateStream(name, StreamAccess.ReadWrite, share, bufferSize);
            owner.Invalidate(name);
            return result.Stream;
        }

        public Stream OpenStream(string path, StreamMode mode, StreamAccess access, StreamShare share, int bufferSize = 0)
        {
            var (owner, name) = Resolve(path);
            var entry = owner.FindLocal(name);
            if (entry == null || !entry.IsStream)
            {
                if (mode == StreamMode.Open)
                    throw new StorageNotFoundException(owner.ChildUri(name));
                return owner.CreateStream(name, share, true, bufferSize);
            }
            var stream = owner.Provider.OpenStream(entry.Uri, mode, access, share, bufferSize);
            if (access != StreamAccess.Read)
                owner.Invalidate();
            return stream;
        }

        public Stream OpenStreamRead(string path) => OpenStream(path, StreamMode.Open, StreamAccess.Read, StreamShare.ReadWrite);

        public byte[] ReadAllBytes(string path)
        {
            using var stream = OpenStreamRead(path);
            using var memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);
            return memoryStream.ToArray();
        }

        public void WriteAllBytes(string path, byte[] bytes)
        {
            using var stream = CreateStream(path, true);
            stream.Write(bytes, 0, bytes.Length);
        }

        public string ReadAllText(string path, Encoding encoding = null)
        {
            using var reader = new StreamReader(OpenStreamRead(path), encoding ?? Encoding.UTF8);
            return reader.ReadToEnd();
        }

        public void WriteAllText(string path, string text, Encoding encoding = null)
        {
            WriteAllBytes(path, (encoding ?? new UTF8Encoding(false)).GetBytes(text));
        }

        public void DeleteStream(string path) => Remove(path, true);

        public void DeleteStorage(string path) => Remove(path, false);

        private void Remove(string path, bool isStream)
        {
            var (owner, name) = Resolve(path);
            var entry = owner.FindLocal(name);
            if (entry == null || entry.IsStream != isStream)
                throw new StorageNotFoundException(owner.ChildUri(name));
            owner.Invalidate(name);
            if (isStream)
                owner.Provider.RemoveStream(entry.Uri);
            else
                owner.Provider.RemoveStorage(entry.Uri);
            owner.Invalidate(name);
        }

        public void Rename(string path, string desName)
        {
            var (owner, name) = Resolve(path);
            var entry = owner.FindLocal(name) ?? throw new StorageNotFoundException(owner.ChildUri(name));
            owner.Invalidate(name);
            owner.Provider.Rename(entry.Uri, desName);
            owner.Invalidate(desName);
        }

        public long GetFreeSpace() => Provider.GetFreeSpace();

        public long GetSize()
        {
            return Entries.Sum(x => x.IsStream ? x.Size : OpenStorageLocal(x.Name, false).GetSize());
        }

        public StorageEntry[] GetEntries(string searchPattern = null)
        {
            if (string.IsNullOrEmpty(searchPattern))
                return Entries;
            var index = searchPattern.LastIndexOf(SeparatorChar);
            var storage = index == -1 ? this : OpenStorage(index == 0 ? SeparatorChar.ToString() : searchPattern[..index]);
            var regex = new Regex("^" + Regex.Escape(searchPattern[(index + 1)..]).Replace("\\*", ".*").Replace("\\?", ".") + "$");
            return storage.Entries.Where(x => regex.IsMatch(x.Name)).ToArray();
        }

        public StorageEntry[] GetStorageEntries(string searchPattern = null) => GetEntries(searchPattern).Where(x => x.IsStorage).ToArray();
        public StorageEntry[] GetStreamEntries(string searchPattern = null) => GetEntries(searchPattern).Where(x => x.IsStream).ToArray();

        public void ClearCache(bool recursive = false)
        {
            lock (LockObject)
            {
                _entries = null;
                foreach (var storage in _storages.Values)
                    storage.Dispose();
                _storages.Clear();
            }
        }

        public void Close() => ClearCache();

        public virtual void Dispose()
        {
            ClearCache();
            _virtualStream?.Dispose();
        }
    }

    public class StorageRoot : Storage
    {
        internal Dictionary<string, IVirtualStorageProvider> VirtualProviders = new();
        internal StorageOptions Options { get; }

        public StorageRoot(IStorageProvider provider, StorageOptions storageOptions = null) : base(provider, null, null)
        {
            Options = storageOptions ?? new StorageOptions();
        }

        public override void Dispose()
        {
            base.Dispose();
            (Provider as IDisposable)?.Dispose();
        }
    }
}
