/*
 * Tracks the extraction of one stream into a storage, cluster by cluster, so that an interrupted
 * extraction can resume. The constructor fills the expected size, time and checksum from a
 * fat-file entry, checks the name, then `load` either resumes from the saved info and cluster map
 * or wipes everything with `reset`. `addCluster` writes each cluster into a temporary incomplete
 * stream and sets its bit in `_clusterMap`. `save` persists that progress; once every cluster is
 * present it deletes the map and renames the incomplete stream to the final name. `isDirty` links
 * the writers to `save`, so `save` does nothing when no change was made.
 */
using Meltalor.Core;
using Microsoft.Extensions.Logging;
using PortableStorage;
using System;
using System.Collections;
using System.Linq;
using System.IO;

namespace Meltalor.Extractor {
	public class LiStreamController: IDisposable {
		/// <summary>
		/// Built lazily from the storage path and `streamName` on first read, then cached.
		/// </summary>
		private string _streamPath;
		private readonly ILogger _logger;
		/// <summary>
		/// One bit per cluster, set once that cluster has been written; saved to private storage so
		/// a later run can skip clusters already written.
		/// </summary>
		private BitArray _clusterMap;
		/// <summary>
		/// Set by `reset` and `addCluster` and cleared by `save`; while it is false, `save` returns
		/// at once.
		/// </summary>
		private bool isDirty = false;
		private Storage _meltalorPrivateStorage;
		private Stream incompleteStream;
		/// <summary>
		/// Static, so the count is shared by every controller in the process and grows by one each
		/// time any stream completes.
		/// </summary>
		private static int completedCounter;
		public StorageEntry extractedStorageEntry { get; private set; }
		public Storage storage { get; private set; }
		public LiStreamInfo streamInfo { get; private set; }
		public string streamName { get; private set; }
		public string streamPath {
			get {
				if (_streamPath == null) _streamPath = Storage.PathCombine(storage.Path, streamName);
				return _streamPath;
			}
		}
		public static readonly int writeBufferSize = 512 * 1024;

		private Storage liPrivateStorage {
			get {
				if (_meltalorPrivateStorage == null) _meltalorPrivateStorage = LiExtractorUtil.getMeltalorPrivateStorage(storage);
				return _meltalorPrivateStorage;
			}
		}
		private string clusterMapStreamName { get { return streamName + LiStreamExtension.clusterMapStreamExtension; } }
		private string inCompleteStreamName { get { return LiExtractorUtil.getStreamIncompleteName(streamName); } }

		/// <summary>
		/// The expected size and checksum must be in `streamInfo` before `load` runs, because
		/// `load` compares the checksum and `reset` sizes the map from the cluster count.
		/// </summary>
		public LiStreamController(ILogger logger, Storage storage, LiFatFile fatFile) {
			streamInfo = new LiStreamInfo() {
				size = fatFile.size,
				modifiedTime = fatFile.time,
				checksum = fatFile.checksum
			};
			_logger = logger;
			this.storage = storage;
			streamName = checkStreamName(fatFile.name);
			load();
		}
		/// <summary>
		/// Rejects null, rooted paths and any `..` segment split on either slash, so `a/../b` or
		/// `..\x` throws and the name cannot leave the storage.
		/// </summary>
		private static string checkStreamName(string name) {
			if (name == null || Path.IsPathRooted(name) || name.Split('/', '\\').Any(x => x == ".."))
				throw new ArgumentException("Invalid stream name: " + name, nameof(name));
			return name;
		}
		/// <summary>
		/// Discards the info, the map, the final stream and the incomplete stream, then starts
		/// again with an empty map and a fresh incomplete stream.
		/// </summary>
		void reset() {
			incompleteStream?.Dispose();

			LiStreamInfoController.removeStreamInfo(storage, streamName);

			if (liPrivateStorage.StreamExists(clusterMapStreamName)) liPrivateStorage.DeleteStream(clusterMapStreamName);
			if (storage.StreamExists(streamName)) storage.DeleteStream(streamName);
			if (storage.StreamExists(inCompleteStreamName)) storage.DeleteStream(inCompleteStreamName);

			streamInfo.completedTime = null;
			streamInfo.completedClustersCount = 0;

			_clusterMap = new BitArray((int)streamInfo.clusterCount);
			incompleteStream = storage.CreateStream(inCompleteStreamName, true, writeBufferSize);
			isDirty = true;
		}
		public void addCluster(uint clusterNumber, byte[] buffer) {
			if (streamInfo.isCompleted) throw new InvalidOperationException();
			// A cluster already marked is ignored, so duplicates neither rewrite data nor raise
			// the count.
			if (_clusterMap[(int)clusterNumber]) return;

			// The multiplication is done in `long` so that large cluster numbers give byte offsets
			// past the `int` range.
			var index = (long)clusterNumber * LiCluster.clusterLength;
			if (incompleteStream.Position != index) incompleteStream.Position = index;
			// The last cluster is cut to the bytes left in the stream: with a cluster length of
			// 100 and a size of 250, cluster 2 starts at 200 and writes only 50 bytes.
			incompleteStream.Write(buffer, 0, (int)Math.Min(LiCluster.clusterLength, streamInfo.size - incompleteStream.Position));
			_clusterMap[(int)clusterNumber] = true;
			streamInfo.completedClustersCount++;
			isDirty = true;

			// Completion is saved at once, which finalises the file without waiting for a caller
			// to call `save`.
			if (streamInfo.clusterCount == streamInfo.completedClustersCount) {
				streamInfo.completedTime = DateTime.Now;
				_logger.LogInformation("* " + streamName, ++completedCounter);
				save();
			}
		}
		private void load() {
			var savedInfo = LiStreamInfoController.loadStreamInfo(storage, streamName);

			// No info, But video file
			if (savedInfo == null && storage.StreamExists(streamName)) {
				// A finished file with no info is hashed and saved as complete; any leftover
				// cluster map is deleted, since it cannot belong to that file.
				savedInfo = LiStreamInfoController.createStreamInfo(storage, streamName);
				if (liPrivateStorage.StreamExists(clusterMapStreamName)) liPrivateStorage.DeleteStream(clusterMapStreamName);
			}

			// Missing info or a checksum different from the fat entry means the stored data is for
			// other content, so everything restarts.
			if (savedInfo == null || !savedInfo.checksum.SequenceEqual(streamInfo.checksum)) {
				reset();
			} else {
				try {
					if (savedInfo.isCompleted) {
						streamInfo.completedClustersCount = savedInfo.completedClustersCount;
						streamInfo.completedTime = savedInfo.completedTime;
					} else {
						// The completed count is recounted from the saved bits rather than taken
						// from the info file.
						var mapdata = liPrivateStorage.ReadAllBytes(clusterMapStreamName);
						_clusterMap = new BitArray(mapdata);
						streamInfo.completedClustersCount = calcWroteClustersCount(_clusterMap);
						streamInfo.completedTime = null;
						incompleteStream = storage.OpenStream(inCompleteStreamName, StreamMode.Open, StreamAccess.ReadWrite, StreamShare.None, writeBufferSize);
					}
				} catch {
					// Any failure while reading the map or opening the incomplete stream falls
					// back to a full restart.
					reset();
				}
			}
		}
		public void save() {
			if (!isDirty) return;
			LiStreamInfoController.saveStreamInfo(storage, streamName, streamInfo);
			// The info is written first; the incomplete stream is then closed so that its handle
			// is released before the rename to the final name.
			if (streamInfo.isCompleted) {
				if (liPrivateStorage.StreamExists(clusterMapStreamName)) liPrivateStorage.DeleteStream(clusterMapStreamName);
				incompleteStream?.Dispose(); incompleteStream = null;
				storage.Rename(inCompleteStreamName, streamName);
				extractedStorageEntry = storage.GetEntry(streamName);
			} else {
				// The clusters still in the write buffer reach the file before the map that marks
				// them is saved.
				incompleteStream.Flush();
				// The bit array is turned into bytes by a helper and written over the previous
				// map.
				var mapdata = LiUtil.BitArray_GetBuffer(_clusterMap);
				liPrivateStorage.WriteAllBytes(clusterMapStreamName, mapdata);
			}
			isDirty = false;
		}
		public void Dispose() {
			incompleteStream?.Dispose();
		}
		/// <summary>
		/// Counts set bits one by one; a map of 8 bits with 3 set gives 3.
		/// </summary>
		private static uint calcWroteClustersCount(BitArray clusterMap) {
			uint count = 0;
			for (int i = 0; i < clusterMap.Length; i++) {
				if (clusterMap[i]) count++;
			}
			return count;
		}
	}
}
