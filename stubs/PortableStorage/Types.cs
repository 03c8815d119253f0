// Stand-in for the PortableStorage library (not served by any registry here): the enums, entry
// records and provider interfaces that the program's storages are built on.
using System;
using System.IO;

namespace PortableStorage
{
    [Flags]
    public enum StreamAttributes
    {
        Normal = 0,
        ReadOnly = 1,
        Hidden = 2,
        System = 4,
        Directory = 16
    }

    public enum StreamMode
    {
        Open,
        Create,
        Append
    }

    public enum StreamAccess
    {
        Read,
        Write,
        ReadWrite
    }

    public enum StreamShare
    {
        None,
        Read,
        Write,
        ReadWrite
    }

    public class StorageOptions
    {
        /// <summary>Seconds that a storage keeps its listing before it reads it again.</summary>
        public int CacheTimeout { get; set; } = 1;
    }

    public class StorageEntryBase
    {
        public Uri Uri { get; set; }
        public string Name { get; set; }
        public bool IsStorage { get; set; }
        public DateTime? LastWriteTime { get; set; }
        public StreamAttributes Attributes { get; set; }
        public long Size { get; set; }
    }

    public class CreateStorageResult
    {
        public Uri Uri { get; set; }
    }

    public class CreateStreamResult
    {
        public Uri Uri { get; set; }
        public Stream Stream { get; set; }
    }

    /// <summary>One folder of some backing store; Storage walks paths over it.</summary>
    public interface IStorageProvider
    {
        Uri Uri { get; }
        string Name { get; }
        bool IsGetEntriesBySearchPatternFast { get; }
        bool IsGetEntryUriByNameFast { get; }
        CreateStorageResult CreateStorage(string name);
        CreateStreamResult CreateStream(string name, StreamAccess access, StreamShare share, int bufferSize);
        void RemoveStorage(Uri uri);
        void RemoveStream(Uri uri);
        Uri Rename(Uri uri, string desName);
        void SetAttributes(Uri uri, StreamAttributes attributes);
        StorageEntryBase[] GetEntries(string searchPattern = null);
        long GetFreeSpace();
        IStorageProvider OpenStorage(Uri uri);
        Stream OpenStream(Uri uri, StreamMode mode, StreamAccess access, StreamShare share, int bufferSize);
    }

    /// <summary>Opens a stream of a given extension as a folder (a zip package, say).</summary>
    public interface IVirtualStorageProvider
    {
        IStorageProvider CreateStorageProvider(Stream stream, Uri streamUri, string name);
    }

    public static class PathUtil
    {
        public static string RemoveLastSeparator(string path)
        {
            if (path != null && path.Length > 1 && (path[^1] == '/' || path[^1] == '\\'))
                return path[..^1];
            return path;
        }
    }
}

namespace PortableStorage.Exceptions
{
    public class StorageNotFoundException : IOException
    {
        public StorageNotFoundException(Uri uri) : base("Storage entry not found: " + uri)
        {
        }
    }

    public class StorageNotEnoughSpaceException : IOException
    {
        public long MinSpace { get; }

        public StorageNotEnoughSpaceException(long minSpace) : base("Not enough space; needed: " + minSpace + " bytes")
        {
            MinSpace = minSpace;
        }
    }
}
