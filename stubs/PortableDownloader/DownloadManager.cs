// Stand-in for the PortableDownloader library (not served by any registry here): downloads HTTP
// addresses into paths of a Storage through a partial file and an info file, and keeps its list in
// a JSON file of that storage.
using PortableStorage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PortableDownloader
{
    public enum DownloadState
    {
        None,
        Downloading,
        Stopped,
        Finished,
        Error
    }

    public class DownloadManagerOptions
    {
        public Storage Storage { get; set; }
        public string DataPath { get; set; }
        /// <summary>
        /// This stub never reads MaxPartCount and fetches each download as one HTTP stream, unlike
        /// the PortableDownloader library, which splits a download into up to this many parts.
        /// </summary>
        public int MaxPartCount { get; set; } = 1;
    }

    public class DownloadManagerItem
    {
        public string Path { get; set; }
        public Uri RemoteUri { get; set; }
        public DownloadState State { get; set; }
        public long TotalSize { get; set; }
        public long CurrentSize { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class DownloadController
    {
        internal DownloadManagerItem Item { get; set; }
        internal CancellationTokenSource Cancellation { get; } = new();
        internal bool IsCanceled { get; set; }
        public string LocalPath => Item.Path;
        public DownloadState State => Item.State;
        public double DownloadDuration { get; internal set; }
    }

    public class DownloadStateChangedEventArgs : EventArgs
    {
        public DownloadController DownloadController { get; set; }
    }

    public class DownloadManager : IDisposable
    {
        private static readonly HttpClient _httpClient = new();
        private readonly DownloadManagerOptions _options;
        private readonly Dictionary<string, DownloadController> _controllers = new();
        private readonly object _lock = new();

        public event EventHandler<DownloadStateChangedEventArgs> DownloadStateChanged;
        public string DownloadingExtension => ".downloading";
        public string DownloadingInfoExtension => ".downloadinfo";

        public DownloadManager(DownloadManagerOptions options)
        {
            _options = options;
            try
            {
                var items = JsonSerializer.Deserialize<DownloadManagerItem[]>(options.Storage.ReadAllText(options.DataPath));
                foreach (var item in items)
                {
                    if (item.State == DownloadState.Downloading)
                        item.State = DownloadState.Stopped;
                    _controllers[item.Path] = new DownloadController { Item = item };
                }
            }
            catch
            {
                // no list yet
            }
        }

        private void Save()
        {
            lock (_lock)
            {
                var dir = _options.DataPath[..Math.Max(0, _options.DataPath.LastIndexOf(Storage.SeparatorChar))];
                if (dir != "")
                    _options.Storage.CreateStorage(dir, true);
                _options.Storage.WriteAllText(_options.DataPath, JsonSerializer.Serialize(_controllers.Values.Select(x => x.Item).ToArray()));
            }
        }

        public DownloadManagerItem GetItem(string path)
        {
            lock (_lock)
                return _controllers.TryGetValue(path, out var controller) ? controller.Item : null;
        }

        public bool IsDownloadingStream(string path)
        {
            var item = GetItem(path);
            return item != null && item.State != DownloadState.Finished;
        }

        public void RemoveFinishedItems()
        {
            lock (_lock)
            {
                foreach (var path in _controllers.Where(x => x.Value.Item.State == DownloadState.Finished).Select(x => x.Key).ToArray())
                    _controllers.Remove(path);
            }
            Save();
        }

        public void Add(string path, Uri remoteUri, bool startByQueue = true)
        {
            Stop(path);
            var controller = new DownloadController { Item = new DownloadManagerItem { Path = path, RemoteUri = remoteUri, State = DownloadState.Downloading } };
            lock (_lock)
                _controllers[path] = controller;
            Save();
            OnStateChanged(controller);
            Task.Run(() => Download(controller));
        }

        private async Task Download(DownloadController controller)
        {
            var item = controller.Item;
            var stopwatch = Stopwatch.StartNew();
            try
            {
                _options.Storage.WriteAllText(item.Path + DownloadingInfoExtension, JsonSerializer.Serialize(item));
                using (var response = await _httpClient.GetAsync(item.RemoteUri, HttpCompletionOption.ResponseHeadersRead, controller.Cancellation.Token))
                {
                    response.EnsureSuccessStatusCode();
                    item.TotalSize = response.Content.Headers.ContentLength ?? 0;
                    using var source = await response.Content.ReadAsStreamAsync(controller.Cancellation.Token);
                    using var target = _options.Storage.CreateStream(item.Path + DownloadingExtension, true);
                    var buffer = new byte[81920];
                    int count;
                    while ((count = await source.ReadAsync(buffer, controller.Cancellation.Token)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, count), controller.Cancellation.Token);
                        item.CurrentSize += count;
                    }
                }
                _options.Storage.Rename(item.Path + DownloadingExtension, System.IO.Path.GetFileName(item.Path));
                _options.Storage.DeleteStream(item.Path + DownloadingInfoExtension);
                item.State = DownloadState.Finished;
            }
            catch (OperationCanceledException) when (controller.Cancellation.IsCancellationRequested)
            {
                item.State = DownloadState.Stopped;
            }
            catch (Exception ex)
            {
                item.State = DownloadState.Error;
                item.ErrorMessage = ex.Message;
            }

            controller.DownloadDuration = stopwatch.Elapsed.TotalSeconds;
            if (controller.IsCanceled)
            {
                DeleteFiles(item.Path);
                return;
            }
            Save();
            OnStateChanged(controller);
        }

        private void OnStateChanged(DownloadController controller)
        {
            DownloadStateChanged?.Invoke(this, new DownloadStateChangedEventArgs { DownloadController = controller });
        }

        private void DeleteFiles(string path)
        {
            foreach (var extension in new[] { DownloadingExtension, DownloadingInfoExtension })
            {
                try
                {
                    if (_options.Storage.StreamExists(path + extension))
                        _options.Storage.DeleteStream(path + extension);
                }
                catch (IOException)
                {
                    // the download task deletes it when it ends
                }
            }
        }

        public void Stop(string path)
        {
            DownloadController controller;
            lock (_lock)
                _controllers.TryGetValue(path, out controller);
            if (controller == null || controller.Item.State != DownloadState.Downloading)
                return;
            controller.Cancellation.Cancel();
        }

        public void Cancel(string path)
        {
            DownloadController controller;
            lock (_lock)
            {
                if (!_controllers.Remove(path, out controller))
                    return;
            }
            controller.IsCanceled = true;
            controller.Cancellation.Cancel();
            DeleteFiles(path);
            Save();
        }

        public void Dispose()
        {
            lock (_lock)
            {
                foreach (var controller in _controllers.Values)
                    controller.Cancellation.Cancel();
            }
        }
    }
}
