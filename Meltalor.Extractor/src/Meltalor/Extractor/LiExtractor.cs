/*
 * For each recording not read before, it finds the packet length from sync bytes and, when no PID
 * is set, takes the PID of the first valid info packet. It then collects that PID's packets into
 * boxes by counter. A finished box is repaired from parity, and its packets go to addPacket: info
 * packets switch the current FAT, and cluster packets feed either the FAT stream in private
 * storage or, once the FAT is complete, the file their number maps to. Clusters that arrive before
 * the map exists wait in pendingClusters. Stream stats persist, so later runs skip unchanged
 * recordings.
 */
using Meltalor.Core;
using Meltalor.Extractor.Stat;
using Microsoft.Extensions.Logging;
using PortableStorage;
using PortableStorage.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Meltalor.Extractor {
	/// <summary>
	/// Rebuilds the broadcast files of TS or M2TS recordings into a destination: rebuilds the
	/// packet counter, restores lost packets from the parity block, reads the FAT and writes each
	/// file's clusters through LiStreamController.
	/// </summary>
	public class LiExtractor : IDisposable {
		const string statStreamName = "extractstat.xml";
		/// <summary>
		/// The cap on clusters held while no map exists; once it is reached, further clusters are
		/// dropped.
		/// </summary>
		const int maxPendingClusters = 200000;

		readonly ILogger logger;
		readonly StorageEntry[] tsStorageEntries;
		readonly Storage desStorage;
		readonly Storage privateStorage;
		/// <summary>
		/// 0 means not yet known; the first stream's search sets it, and later streams reuse it
		/// without searching.
		/// </summary>
		int pid;
		volatile bool isCanceled;
		/// <summary>
		/// Starts at -1 so that the first setProgress(0) raises the event.
		/// </summary>
		int progressValue = -1;

		readonly int blockLength = LiPacketWriter.defaultBlockLength;
		readonly int blockCount = LiPacketWriter.defaultBlockCountWitoutParity;
		/// <summary>
		/// A box is blockCount data blocks of blockLength packets, followed by one parity block of
		/// blockLength packets; blockLength 4 and blockCount 3 give 12 data packets in a box of 16.
		/// </summary>
		int dataBoxLength => blockLength * blockCount;
		int boxLength => blockLength * (blockCount + 1);
		/// <summary>
		/// The counter range is cut to a whole number of boxes, so it wraps at a box boundary: with
		/// a box of 16, 0xfffff (1048575) gives 1048560.
		/// </summary>
		int maxCounter => 0xfffff / boxLength * boxLength;

		/// <summary>
		/// One file of the loaded FAT: its stream id and cluster count, the first global cluster
		/// number it owns, and the folder it goes to.
		/// </summary>
		class MapItem {
			public LiClusterMapNode node;
			public uint start;
			public string folderPath;
			public LiFatFile file;
		}

		LiFatFile fatFile;
		LiStreamController fatController;
		uint fatClusterCount;
		List<MapItem> map;
		readonly Dictionary<uint, byte[]> pendingClusters = new Dictionary<uint, byte[]>();
		readonly Dictionary<string, LiStreamController> controllers = new Dictionary<string, LiStreamController>();
		/// <summary>
		/// Streams finished under the current FAT; any further clusters for them are ignored. It is
		/// cleared when the FAT changes.
		/// </summary>
		readonly HashSet<string> completedStreams = new HashSet<string>();
		readonly List<LiFatFolder> fatFolders = new List<LiFatFolder>();
		/// <summary>
		/// Keys of FATs already added to the stats, so a FAT found in several recordings is counted
		/// once.
		/// </summary>
		readonly HashSet<string> loadedFats = new HashSet<string>();

		LiTsStreamStat tsStat;
		HashSet<string> streamFats;
		LiPacket[] box;
		int boxIndex;
		int boxMinPos;
		int boxMaxPos;
		bool isFirstBox;
		int lastCounter;

		public bool autoDeleteSourceStreams { get; set; }
		public event Action<int> progressValueChanged;
		public LiExtractStat stat { get; } = new LiExtractStat();
		public LiExtractorRuntimeStat runtimeStat { get; } = new LiExtractorRuntimeStat();

		public LiExtractor(ILogger logger, StorageEntry[] tsStorageEntries, Storage desStorage, int pid) {
			this.logger = logger;
			this.tsStorageEntries = tsStorageEntries;
			this.desStorage = desStorage;
			this.pid = pid;
			privateStorage = LiExtractorUtil.getMeltalorPrivateStorage(desStorage);
		}

		public void cancel() {
			isCanceled = true;
		}

		void setProgress(int value) {
			if (value == progressValue) return;
			progressValue = value;
			progressValueChanged?.Invoke(value);
		}

		public void start() {
			setProgress(0);
			var oldStats = loadOldStats();
			var newEntries = new List<StorageEntry>();
			foreach (var entry in tsStorageEntries) {
				// A stream counts as read before only when its name, size and modified time match
				// a stat that is not corrupted; that stat is reused and the stream is not opened.
				var oldStat = oldStats.FirstOrDefault(x => x.streamName == entry.Name && x.streamSize == entry.Size && x.modifiedTime == entry.LastWriteTime && !x.isCorrupted);
				if (oldStat != null) {
					oldStat.isNew = false;
					stat.tsStreamStats.Add(oldStat);
					logger.LogInformation("Skipping the stream read before: {0}", entry.Name);
				} else {
					newEntries.Add(entry);
				}
			}
			runtimeStat.streamCount = newEntries.Count;
			runtimeStat.totalSize = newEntries.Sum(x => x.Size);

			try {
				foreach (var entry in newEntries) {
					tsStat = new LiTsStreamStat {
						streamName = entry.Name,
						streamSize = entry.Size,
						modifiedTime = entry.LastWriteTime ?? DateTime.MinValue,
						isNew = true
					};
					stat.tsStreamStats.Add(tsStat);
					runtimeStat.streamIndex++;
					runtimeStat.streamName = entry.Name;
					logger.LogInformation("Reading: {0}", entry.Name);
					try {
						readStream(entry);
					} catch (Exception ex) when (ex is not OperationCanceledException && ex is not StorageNotEnoughSpaceException) {
						tsStat.isCorrupted = true;
						tsStat.errorName = ex.GetType().Name;
						tsStat.errorMessage = ex.Message;
						logger.LogError("Could not read {0}: {1}", entry.Name, ex.Message);
					}
					// Saved after each stream, so a later failure keeps what this stream
					// extracted.
					saveControllers();
					tsStat.reportResult(logger);
					runtimeStat.processedSize += entry.Size;
					if (autoDeleteSourceStreams && !tsStat.isCorrupted) {
						entry.Delete();
					}
				}
			} finally {
				saveControllers();
			}

			// Destination stats are refreshed from each FAT loaded in this run, and the totals are
			// recomputed and saved before progress reaches 100.
			foreach (var fatFolder in fatFolders) {
				LiStreamStatBuilder.updateStreamStats(stat.storageStat, fatFolder, desStorage, false);
			}
			var streamStats = stat.storageStat.getStreamStatsRecursive();
			stat.recalc(streamStats.Sum(x => x.sizeTotal), streamStats.Count);
			saveStats();
			setProgress(100);
		}

		List<LiTsStreamStat> loadOldStats() {
			try {
				if (!privateStorage.StreamExists(statStreamName)) return new List<LiTsStreamStat>();
				var oldStat = new LiExtractStat();
				oldStat.deserialize(XDocument.Parse(privateStorage.ReadAllText(statStreamName)).Root);
				return oldStat.tsStreamStats;
			} catch (Exception ex) {
				logger.LogWarning("Could not load the previous stats: {0}", ex.Message);
				return new List<LiTsStreamStat>();
			}
		}

		void saveStats() {
			var doc = XDocument.Parse("<?xml version='1.0' encoding='utf-8' ?><liExtractStat/>");
			stat.serialize(doc.Root);
			privateStorage.WriteAllText(statStreamName, doc.ToString());
		}

		void saveControllers() {
			fatController?.save();
			foreach (var controller in controllers.Values) {
				controller.save();
			}
		}

		#region Packets
		void readStream(StorageEntry entry) {
			using var stream = new System.IO.BufferedStream(entry.OpenStreamRead(), 1 << 20);
			// Four extended packets give enough bytes to test three sync bytes one packet apart at
			// each offset below packetLengthEx.
			var head = new byte[TsPacket.packetLengthEx * 4];
			var headLength = stream.ReadAtLeast(head, head.Length, false);
			int packetLength = 0;
			for (int i = 0; i < TsPacket.packetLengthEx && packetLength == 0; i++) {
				foreach (var length in new[] { TsPacket.packetLength, TsPacket.packetLengthEx }) {
					// An offset qualifies when three sync bytes sit one packet length apart. The
					// shorter length is tried first at each offset, and the lowest qualifying
					// offset wins.
					if (i + length * 2 < headLength && head[i] == TsPacket.syncValue && head[i + length] == TsPacket.syncValue && head[i + length * 2] == TsPacket.syncValue) {
						packetLength = length;
						tsStat.firstSyncOffset = i;
						break;
					}
				}
			}
			if (packetLength == 0) throw new InvalidDataException("No transport stream packets found.");
			tsStat.isM2TS = packetLength == TsPacket.packetLengthEx;
			// Reading starts a pre-header before the sync byte. If that falls before the file
			// start, the next whole packet is used: a sync at 2 with a 4-byte pre-header gives -2,
			// which becomes packetLength - 2.
			var preHeaderLength = packetLength - TsPacket.packetLength;
			var start = tsStat.firstSyncOffset - preHeaderLength;
			if (start < 0) start += packetLength;

			// The PID search stops at the first valid info packet, and the stream is then rewound
			// for the real pass.
			if (pid == 0) {
				stream.Position = start;
				readPackets(stream, packetLength, findPid, false);
			}

			stream.Position = start;
			box = null;
			isFirstBox = true;
			lastCounter = -1;
			streamFats = new HashSet<string>();
			readPackets(stream, packetLength, addTsPacket, true);
			// The last box is flushed with isLast, so places after its last packet are not counted
			// as lost.
			if (box != null) flushBox(true);
			tsStat.newFatCount = streamFats.Count;
		}

		/// <summary>
		/// Reads the packets one by one; after a lost sync it goes on from the next sync byte. The
		/// handler returns false to stop; countSyncLoss is off for the PID search, which reads the
		/// same packets again.
		/// </summary>
		void readPackets(Stream stream, int packetLength, Func<TsPacket, bool> handler, bool countSyncLoss) {
			var preHeaderLength = packetLength - TsPacket.packetLength;
			var buf = new byte[packetLength];
			int count = 0;
			while (stream.ReadAtLeast(buf, packetLength, false) == packetLength) {
				if (buf[preHeaderLength] != TsPacket.syncValue) {
					if (countSyncLoss) tsStat.tsPacketSyncLossCount++;
					int b = 0;
					// The buffer shifts left one byte at a time until the sync byte sits at its
					// place; a lost sync counts once, however many bytes it skips.
					while (buf[preHeaderLength] != TsPacket.syncValue && (b = stream.ReadByte()) != -1) {
						Array.Copy(buf, 1, buf, 0, packetLength - 1);
						buf[packetLength - 1] = (byte)b;
					}
					// End of file during a resync ends reading, and the partial buffer is not
					// handled.
					if (b == -1) break;
				}
				if (!handler(new TsPacket(buf))) break;
				// Cancellation and progress are checked every 4096 packets; progress stays at 99
				// or below until start finishes.
				if (++count % 4096 == 0) {
					if (isCanceled) throw new OperationCanceledException();
					if (runtimeStat.totalSize > 0) setProgress((int)Math.Min(99, (runtimeStat.processedSize + stream.Position) * 100 / runtimeStat.totalSize));
				}
			}
			if (isCanceled) throw new OperationCanceledException();
		}

		bool findPid(TsPacket tsPacket) {
			// Skips packets with the error flag and any packet that is not an info packet holding
			// a valid FAT descriptor; returning false stops the search.
			if (tsPacket.TEI || tsPacket.payload[0] != (byte)LiPacketPayloadType.info || readDescriptor(new LiPacket(tsPacket.payload)) == null) return true;
			pid = tsPacket.PID;
			return false;
		}

		static LiFatFile readDescriptor(LiPacket packet) {
			try {
				var file = new LiFatFile();
				file.deserialize(new MemoryStream(packet.buffer, LiPacket.bodyOffset, packet.buffer.Length - LiPacket.bodyOffset));
				// Only a descriptor for a FAT stream with a non-negative size counts; any parse
				// error gives null.
				return file.name.EndsWith(LiStreamExtension.fatStreamExtension) && file.size >= 0 ? file : null;
			} catch {
				return null;
			}
		}

		bool addTsPacket(TsPacket tsPacket) {
			tsStat.tsPacketCount++;
			if (tsPacket.TEI) {
				tsStat.tsPacketTEICount++;
				return true;
			}
			if (tsPacket.PID != pid) return true;

			var packet = new LiPacket(tsPacket.payload);
			// The extended counter sits above the 4-bit continuity counter: extended 3 with
			// continuity 5 gives 53.
			int counter = (packet.continuity_counter_ex << 4) | tsPacket.continuity_counter;
			if (counter >= maxCounter) {
				tsStat.packetCounterErrorCount++;
				return true;
			}
			// A gap or a repeat is counted, but the packet is still placed.
			if (lastCounter != -1 && counter != (lastCounter + 1) % maxCounter) tsStat.packetCounterErrorCount++;
			lastCounter = counter;

			// With a box of 16, counter 53 goes to box 3 at position 5.
			int index = counter / boxLength;
			int pos = counter % boxLength;
			if (box == null || index != boxIndex) {
				if (box != null) {
					flushBox(false);
					// Each whole box skipped counts as dataBoxLength lost packets: going from box
					// 3 to box 6 loses two boxes. A lower index, as after a wrap, adds no loss.
					if (index > boxIndex) addLoss((index - boxIndex - 1) * dataBoxLength);
				}
				box = new LiPacket[boxLength];
				boxIndex = index;
				boxMinPos = pos;
			}
			box[pos] = packet;
			boxMaxPos = pos;
			return true;
		}

		void addLoss(int count) {
			tsStat.packetLossCount += count;
			runtimeStat.packetLossCount += count;
		}

		/// <summary>
		/// Restores each missing data packet whose chunk lost only it, then hands on the box's data
		/// packets in order. Places before the recording's first packet or after its last are not
		/// counted as lost.
		/// </summary>
		void flushBox(bool isLast) {
			// In the first box, restoring starts at the first packet seen; in the last box it ends
			// at the last packet seen.
			int lo = isFirstBox ? boxMinPos : 0;
			int hi = isLast ? boxMaxPos : boxLength - 1;
			isFirstBox = false;
			for (int n = 0; n < dataBoxLength; n++) {
				if (box[n] != null || n < lo || n > hi) continue;
				// Data packet n is chunk n % blockLength of block n / blockLength, and the parity
				// at dataBoxLength + chunk is the XOR of that chunk across all data blocks. With
				// blockLength 4 and blockCount 3, restoring n = 6 needs parity 14 and packets 2
				// and 10.
				int chunk = n % blockLength;
				var parity = box[dataBoxLength + chunk];
				bool canRestore = parity != null;
				for (int j = 0; j < blockCount && canRestore; j++) {
					canRestore = j == n / blockLength || box[j * blockLength + chunk] != null;
				}
				if (!canRestore) {
					addLoss(1);
					continue;
				}
				var buffer = (byte[])parity.buffer.Clone();
				for (int j = 0; j < blockCount; j++) {
					if (j != n / blockLength) LiUtil.xorBuffer(buffer, box[j * blockLength + chunk].buffer);
				}
				box[n] = new LiPacket(buffer);
				// The restored packet's extended counter is rebuilt from its place in the box,
				// dropping the low 4 bits.
				box[n].continuity_counter_ex = (ushort)((boxIndex * boxLength + n) >> 4);
				tsStat.packetRestoredCount++;
				runtimeStat.packetRestoredCount++;
			}
			// Data packets go on in counter order, and parity packets are not passed on.
			for (int n = 0; n < dataBoxLength; n++) {
				if (box[n] != null) addPacket(box[n]);
			}
		}

		void addPacket(LiPacket packet) {
			switch (packet.payloadType) {
				case LiPacketPayloadType.info:
					tsStat.infoPacketCount++;
					addInfo(readDescriptor(packet));
					break;
				case LiPacketPayloadType.cluster:
					tsStat.clusterCount++;
					runtimeStat.clusterCount++;
					var cluster = LiCluster.fromPacket(packet);
					addCluster(cluster.clusterNumber, cluster.buffer);
					break;
			}
		}
		#endregion

		#region Clusters
		void addInfo(LiFatFile descriptor) {
			if (descriptor == null) return;
			streamFats.Add(fatKey(descriptor));
			// Seeing the same FAT again only records it for this stream. A different FAT ends work
			// on the current one: open files are saved and closed, and waiting clusters and the
			// map are dropped.
			if (descriptor.isSame(fatFile)) return;

			saveControllers();
			closeControllers();
			fatController?.Dispose();
			pendingClusters.Clear();
			completedStreams.Clear();
			map = null;

			logger.LogInformation("FAT: {0}", descriptor.name);
			fatFile = descriptor;
			stat.LastFatFileName = descriptor.name;
			// The FAT's own clusters are numbered 0 to fatClusterCount - 1, and file clusters
			// follow them.
			fatClusterCount = LiCluster.calcClusterCount(descriptor.size);
			fatController = new LiStreamController(logger, privateStorage, descriptor);
			// A FAT stream completed in an earlier run is loaded at once.
			if (fatController.streamInfo.isCompleted) loadFat();
		}

		static string fatKey(LiFatFile descriptor) {
			// Name plus checksum, so FATs with the same name but different content are told apart.
			return descriptor.name + Convert.ToBase64String(descriptor.checksum);
		}

		void addCluster(uint clusterNumber, byte[] buffer) {
			// A cluster waits when there is no FAT yet, or when the map doesn't exist yet and the
			// number lies past the FAT's own clusters.
			if (fatFile == null || (map == null && clusterNumber >= fatClusterCount)) {
				if (pendingClusters.Count < maxPendingClusters) pendingClusters[clusterNumber] = buffer;
				return;
			}
			if (clusterNumber < fatClusterCount) {
				// Once the FAT is complete its clusters are ignored; completing it builds the map
				// and replays the waiting clusters.
				if (fatController.streamInfo.isCompleted) return;
				fatController.addCluster(clusterNumber, buffer);
				if (fatController.streamInfo.isCompleted) loadFat();
				return;
			}

			var item = findMapItem(clusterNumber);
			if (item == null) return;
			var controller = getController(item);
			if (controller == null) return;
			controller.addCluster(clusterNumber - item.start, buffer);
			if (controller.streamInfo.isCompleted) {
				tsStat.extractedNewFilesCount++;
				runtimeStat.extractedFilesCount++;
				completeController(item, controller);
			}
		}

		MapItem findMapItem(uint clusterNumber) {
			// A binary search over a map ordered by start. An item owns start to start +
			// clusterCount - 1, so items with zero clusters never match.
			int lo = 0, hi = map.Count - 1;
			while (lo <= hi) {
				int mid = (lo + hi) / 2;
				var item = map[mid];
				if (clusterNumber < item.start) hi = mid - 1;
				else if (clusterNumber >= item.start + item.node.clusterCount) lo = mid + 1;
				else return item;
			}
			return null;
		}

		LiStreamController getController(MapItem item) {
			var streamId = item.node.streamId;
			if (completedStreams.Contains(streamId)) return null;
			if (controllers.TryGetValue(streamId, out var controller)) return controller;

			var storage = desStorage.OpenStorage(item.folderPath, true);
			var isOld = storage.StreamExists(item.file.name);
			controller = new LiStreamController(logger, storage, item.file);
			// A file completed earlier is saved and closed at once; it is counted as old if its
			// stream already existed on the destination.
			if (controller.streamInfo.isCompleted) {
				controller.save();
				if (isOld) tsStat.extractedOldFilesCount++;
				else tsStat.extractedNewFilesCount++;
				completeController(item, controller);
				return null;
			}
			// Needs room only for the bytes not yet written: a 100 MB file with 30 MB done needs
			// 70 MB free.
			var minSpace = item.file.size - controller.streamInfo.completedSize;
			if (storage.GetFreeSpace() < minSpace) {
				controller.Dispose();
				throw new StorageNotEnoughSpaceException(minSpace);
			}
			controllers.Add(streamId, controller);
			return controller;
		}

		void completeController(MapItem item, LiStreamController controller) {
			controller.Dispose();
			controllers.Remove(item.node.streamId);
			completedStreams.Add(item.node.streamId);
		}

		void closeControllers() {
			foreach (var controller in controllers.Values) {
				controller.Dispose();
			}
			controllers.Clear();
		}

		/// <summary>
		/// Reads the completed FAT stream, maps the clusters that follow it to its files in tree
		/// order, and hands on the clusters that came before it was complete.
		/// </summary>
		void loadFat() {
			var fatFolder = new LiFatFolder();
			fatFolder.deserialize(XDocument.Parse(privateStorage.ReadAllText(fatFile.name)).Root);
			// Stats and folders are added once for each FAT key, while the map is rebuilt on every
			// load.
			if (loadedFats.Add(fatKey(fatFile))) {
				LiStreamStatBuilder.updateStreamStats(stat.storageStat, fatFolder, desStorage, true);
				fatFolders.Add(fatFolder);
			}

			map = new List<MapItem>();
			// File clusters start right after the FAT's, so a FAT of 3 clusters puts the first
			// file at 3.
			uint start = fatClusterCount;
			addMapItems(fatFolder, "", ref start);

			// Files with no clusters never receive a cluster that would open them, so they are
			// opened here.
			foreach (var item in map.Where(x => x.node.clusterCount == 0)) {
				getController(item);
			}
			// Waiting clusters are taken in number order, and the dictionary is emptied before the
			// replay sends each through the new map.
			var pending = pendingClusters.OrderBy(x => x.Key).ToArray();
			pendingClusters.Clear();
			foreach (var cluster in pending) {
				addCluster(cluster.Key, cluster.Value);
			}
		}

		void addMapItems(LiFatFolder folder, string folderPath, ref uint start) {
			// Cluster numbers are given in this order: a folder's files, then its subfolders,
			// depth first.
			foreach (var file in folder.files) {
				var item = new MapItem {
					node = new LiClusterMapNode { streamId = Storage.PathCombine(folderPath, file.name), clusterCount = LiCluster.calcClusterCount(file.size) },
					start = start,
					folderPath = folderPath,
					file = file
				};
				map.Add(item);
				start += item.node.clusterCount;
			}
			foreach (var subFolder in folder.folders) {
				addMapItems(subFolder, Storage.PathCombine(folderPath, subFolder.name), ref start);
			}
		}
		#endregion

		public void Dispose() {
			closeControllers();
			fatController?.Dispose();
		}
	}
}
