// Stand-in for the PortableStorage library (not served by any registry here): providers over
// folders on disk and over zip files, and a buffered stream that can leave its inner stream open.
using PortableStorage.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace PortableStorage.Providers
{
    public class FileStorgeProvider : IStorageProvider
    {
        private readonly string _path;

        public FileStorgeProvider(string path)
        {
            _path = System.IO.Path.GetFullPath(path);
        }

        public static StorageRoot CreateStorage(string path, bool createIfNotExists = false, StorageOptions storageOptions = null)
        {
            if (createIfNotExists)
                Directory.CreateDirectory(path);
            if (!Directory.Exists(path))
                throw new StorageNotFoundException(new Uri(System.IO.Path.GetFullPath(path)));
            return new StorageRoot(new FileStorgeProvider(path), storageOptions);
        }

        public Uri Uri => FileUri(_path);
        public string Name => System.IO.Path.GetFileName(PathUtil.RemoveLastSeparator(_path));
        public bool IsGetEntriesBySearchPatternFast => true;
        public bool IsGetEntryUriByNameFast => true;

        private string Child(string name) => System.IO.Path.Combine(_path, name);
        /// <summary>An absolute file:/// URI, so that it reads back as the same folder once written as text.</summary>
        private static Uri FileUri(string path) => new(new Uri(path).AbsoluteUri);

        public CreateStorageResult CreateStorage(string name)
        {
            Directory.CreateDirectory(Child(name));
            return new CreateStorageResult { Uri = FileUri(Child(name)) };
        }

        public CreateStreamResult CreateStream(string name, StreamAccess access, StreamShare share, int bufferSize)
        {
            var stream = new FileStream(Child(name), FileMode.Create, (FileAccess)(access + 1), (FileShare)share, Math.Max(bufferSize, 1));
            return new CreateStreamResult { Uri = FileUri(Child(name)), Stream = stream };
        }

        public void RemoveStorage(Uri uri) => Directory.Delete(uri.LocalPath, true);
        public void RemoveStream(Uri uri) => File.Delete(uri.LocalPath);

        public Uri Rename(Uri uri, string desName)
        {
            var desPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(uri.LocalPath)!, desName);
            if (Directory.Exists(uri.LocalPath))
                Directory.Move(uri.LocalPath, desPath);
            else
                File.Move(uri.LocalPath, desPath, true);
            return FileUri(desPath);
        }

        public void SetAttributes(Uri uri, StreamAttributes attributes) => File.SetAttributes(uri.LocalPath, (FileAttributes)attributes);

        public StorageEntryBase[] GetEntries(string searchPattern = null)
        {
            return new DirectoryInfo(_path).EnumerateFileSystemInfos(searchPattern ?? "*").Select(ToEntry).Where(x => x != null).ToArray();
        }

        /// <summary>Null for an entry that was renamed or deleted while the folder was being listed.</summary>
        private static StorageEntryBase ToEntry(FileSystemInfo x)
        {
            try
            {
                return new StorageEntryBase
                {
                    Uri = FileUri(x.FullName),
                    Name = x.Name,
                    IsStorage = x is DirectoryInfo,
                    LastWriteTime = x.LastWriteTime,
                    Attributes = (StreamAttributes)((int)x.Attributes & 0x17) | (x.Name.StartsWith('.') ? StreamAttributes.Hidden : 0),
                    Size = x is FileInfo file ? file.Length : 0
                };
            }
            catch (IOException e) when (e is FileNotFoundException or DirectoryNotFoundException)
            {
                return null;
            }
        }

        public long GetFreeSpace() => new DriveInfo(_path).AvailableFreeSpace;
        public IStorageProvider OpenStorage(Uri uri) => new FileStorgeProvider(uri.LocalPath);

        public Stream OpenStream(Uri uri, StreamMode mode, StreamAccess access, StreamShare share, int bufferSize)
        {
            var fileMode = mode == StreamMode.Open ? FileMode.Open : mode == StreamMode.Append ? FileMode.Append : FileMode.Create;
            return new FileStream(uri.LocalPath, fileMode, (FileAccess)(access + 1), (FileShare)share, Math.Max(bufferSize, 1));
        }
    }

    /// <summary>A read-only folder inside a zip file; folders are the prefixes of its entry names.</summary>
    public class ZipStorgeProvider : IStorageProvider, IDisposable
    {
        private readonly ZipArchive _archive;
        private readonly string _prefix;
        private readonly string _name;

        public ZipStorgeProvider(Stream stream, Uri uri, string name) : this(new ZipArchive(stream, ZipArchiveMode.Read), uri, name, "")
        {
        }

        private ZipStorgeProvider(ZipArchive archive, Uri uri, string name, string prefix)
        {
            _archive = archive;
            Uri = uri;
            _name = name;
            _prefix = prefix;
        }

        public static StorageRoot CreateStorage(Stream stream, StorageOptions storageOptions = null)
        {
            return new StorageRoot(new ZipStorgeProvider(stream, new Uri("zip://root/"), ""), storageOptions);
        }

        public Uri Uri { get; }
        public string Name => _name;
        public bool IsGetEntriesBySearchPatternFast => false;
        public bool IsGetEntryUriByNameFast => false;

        private Uri ChildUri(string name, bool isFolder) => new(new Uri(Uri.AbsoluteUri.TrimEnd('/') + "/"), Uri.EscapeDataString(name) + (isFolder ? "/" : ""));

        public StorageEntryBase[] GetEntries(string searchPattern = null)
        {
            var result = new Dictionary<string, StorageEntryBase>();
            foreach (var entry in _archive.Entries.Where(x => x.FullName.StartsWith(_prefix) && x.FullName.Length > _prefix.Length))
            {
                var rest = entry.FullName[_prefix.Length..];
                var index = rest.IndexOf('/');
                var name = index == -1 ? rest : rest[..index];
                if (result.ContainsKey(name))
                    continue;
                result[name] = new StorageEntryBase
                {
                    Name = name,
                    IsStorage = index != -1,
                    Uri = ChildUri(name, index != -1),
                    LastWriteTime = entry.LastWriteTime.DateTime,
                    Size = index == -1 ? entry.Length : 0,
                    Attributes = name.StartsWith('.') ? StreamAttributes.Hidden : StreamAttributes.Normal
                };
            }
            return result.Values.ToArray();
        }

        public IStorageProvider OpenStorage(Uri uri)
        {
            var name = Uri.UnescapeDataString(uri.Segments[^1].TrimEnd('/'));
            return new ZipStorgeProvider(_archive, uri, name, _prefix + name + "/");
        }

        public Stream OpenStream(Uri uri, StreamMode mode, StreamAccess access, StreamShare share, int bufferSize)
        {
            if (mode != StreamMode.Open || access != StreamAccess.Read)
                throw new NotSupportedException("A zip storage is read-only.");
            var entry = _archive.GetEntry(_prefix + Uri.UnescapeDataString(uri.Segments[^1])) ?? throw new StorageNotFoundException(uri);
            var memoryStream = new MemoryStream();
            lock (_archive)
            {
                using var stream = entry.Open();
                stream.CopyTo(memoryStream);
            }
            memoryStream.Position = 0;
            return memoryStream;
        }

        public long GetFreeSpace() => 0;
        public CreateStorageResult CreateStorage(string name) => throw new NotSupportedException("A zip storage is read-only.");
        public CreateStreamResult CreateStream(string name, StreamAccess access, StreamShare share, int bufferSize) => throw new NotSupportedException("A zip storage is read-only.");
        public void RemoveStorage(Uri uri) => throw new NotSupportedException("A zip storage is read-only.");
        public void RemoveStream(Uri uri) => throw new NotSupportedException("A zip storage is read-only.");
        public Uri Rename(Uri uri, string desName) => throw new NotSupportedException("A zip storage is read-only.");
        public void SetAttributes(Uri uri, StreamAttributes attributes) => throw new NotSupportedException("A zip storage is read-only.");

        public void Dispose()
        {
            if (_prefix == "")
                _archive.Dispose();
        }
    }

    /// <summary>Lets a .zip, .bpack or .bucket file be opened as a folder.</summary>
    public class ZipVirualStorageProvider : IVirtualStorageProvider
    {
        public IStorageProvider CreateStorageProvider(Stream stream, Uri streamUri, string name)
        {
            return new ZipStorgeProvider(stream, streamUri, name);
        }
    }
}

namespace PortableStorage
{
    /// <summary>Buffers writes; with leaveOpen, disposing it flushes but keeps the inner stream open.</summary>
    public class BufferedStream : Stream
    {
        private readonly Stream _stream;
        private readonly bool _leaveOpen;
        private readonly MemoryStream _buffer = new();
        private readonly int _bufferSize;

        public BufferedStream(Stream stream, int bufferSize, bool leaveOpen = false)
        {
            _stream = stream;
            _bufferSize = bufferSize;
            _leaveOpen = leaveOpen;
        }

        public override bool CanRead => _stream.CanRead;
        public override bool CanSeek => _stream.CanSeek;
        public override bool CanWrite => _stream.CanWrite;
        public override long Length { get { Flush(); return _stream.Length; } }
        public override long Position { get { Flush(); return _stream.Position; } set { Flush(); _stream.Position = value; } }

        public override void Flush()
        {
            if (_buffer.Length > 0)
            {
                _stream.Write(_buffer.GetBuffer(), 0, (int)_buffer.Length);
                _buffer.SetLength(0);
            }
            _stream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count) { Flush(); return _stream.Read(buffer, offset, count); }
        public override long Seek(long offset, SeekOrigin origin) { Flush(); return _stream.Seek(offset, origin); }
        public override void SetLength(long value) { Flush(); _stream.SetLength(value); }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _buffer.Write(buffer, offset, count);
            if (_buffer.Length >= _bufferSize)
                Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Flush();
                if (!_leaveOpen)
                    _stream.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
