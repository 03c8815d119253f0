using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Meltalor.Core;

namespace Meltalor.Extractor.Stat;

// this class represents statistics of completed data restoration
public class LiExtractStat : ILiXmlSerializable
{
	// all TS-stream statistics, no matter - whether file is new or not
	public List<LiTsStreamStat> tsStreamStats = new();

	// the TS-stream statistics filtered by IsNew flag
	public IEnumerable<LiTsStreamStat> newTsStreamStats => tsStreamStats.Where(x => x.isNew);

	// the TS-stream statistics filtered opposite to IsNew flag
	public IEnumerable<LiTsStreamStat> oldTsStreamStats => tsStreamStats.Where(x => !x.isNew);

	// size of TS-files in bytes only for new files
	public long newTsFilesSize => newTsStreamStats.Sum(x => x.streamSize);

	// size of TS-files in bytes only for old files
	public long oldTsFilesSize => oldTsStreamStats.Sum(x => x.streamSize);

	// count of TS-files only for new files
	public int newTsFileCount => newTsStreamStats.Count();

	// count of TS-files only for old files
	public int oldTsFileCount => oldTsStreamStats.Count();

	// size of corrupted TS-files in bytes only for new files
	public long newCorruptedTsFilesSize => newTsStreamStats.Where(x => x.isCorrupted).Sum(x => x.streamSize);

	// size of corrupted TS-files in bytes only for old files
	public long oldCorruptedTsFilesSize => oldTsStreamStats.Where(x => x.isCorrupted).Sum(x => x.streamSize);

	// count of corrupted TS-files only for new files
	public long newCorruptedTsFileCount => newTsStreamStats.Count(x => x.isCorrupted);

	// count of corrupted TS-files only for old files
	public long oldCorruptedTsFileCount => oldTsStreamStats.Count(x => x.isCorrupted);

	// all statistics of a file system in removable storage
	public LiStorageStat storageStat = new();

	// total data size, in bytes
	public long totalDataSize { get; private set; }

	// size of all TS-files in bytes
	public long totalStreamsSize { get; private set; }

	// count of TS-files
	public int totalStreamCount { get; private set; }

	// count of TS-file packets
	public int tsTotalPacketCount { get; private set; }

	// count of packets that are included to TS-files or independent
	public int totalPacketCount { get; private set; }

	// whether the format is M2TS
	public bool isM2TS { get; private set; }

	// whether any TS-stream is new
	public bool isNew => tsStreamStats.Any(x => x.isNew);

	// count of new FAT entries
	public int newFatCount { get; private set; }

	// size of data, in bytes, that have not been processed in a current launch
	public long oldDataSize => totalDataSize - newDataSize;

	// size of data, in percent, that have not been processed in a current launch
	public float? oldDataSizePercent => totalDataSize == 0
		? null
		: (float)oldDataSize / totalDataSize * 100;

	// size of data, in bytes, that have been processed in a current launch
	public long newDataSize { get; private set; }

	// size of data, in percent, that have been processed in a current launch
	public float? newDataSizePercent => totalDataSize == 0
		? null
		: (float)newDataSize / totalDataSize * 100;

	// size of all completed stream files in bytes, old and new
	public long totalCompletedStreamsSize => newCompletedStreamsSize + oldCompletedStreamsSize;

	// size of all completed stream files in percent, old and new
	public float? totalCompletedStreamsSizePercent => totalStreamsSize == 0
		? null
		: (float)totalCompletedStreamsSize / totalStreamsSize * 100;

	// count of completed streams
	public long totalCompletedStreamCount => newCompletedStreamCount + oldCompletedStreamCount;

	// count of completed streams in percent
	public float? totalCompletedStreamCountPercent => totalStreamCount == 0
		? null
		: (float)totalCompletedStreamCount / totalStreamCount * 100;

	// size of all stream files in bytes that had been completed in previous launches
	public long oldCompletedStreamsSize { get; private set; }

	// size of all stream files in percent that had been completed in previous launches
	public float? oldCompletedStreamsSizePercent => totalStreamsSize == 0
		? null
		: (float)oldCompletedStreamsSize / totalStreamsSize * 100;

	// count of old completed streams
	public int oldCompletedStreamCount { get; private set; }

	// count of old completed streams in percent
	public float? oldCompletedStreamCountPercent => totalStreamCount == 0
		? null
		: (float)oldCompletedStreamCount / totalStreamCount * 100;

	// size of all stream files in bytes that have been completed in a current launch
	public long newCompletedStreamsSize { get; private set; }

	// size of all stream files in percent that have been completed in a current launch
	public float? newCompletedStreamsSizePercent => totalStreamsSize == 0
		? null
		: (float)newCompletedStreamsSize / totalStreamsSize * 100;

	// count of new completed streams
	public int newCompletedStreamCount { get; private set; }

	// count of new completed streams in percent
	public float? newCompletedStreamCountPercent => totalStreamCount == 0
		? null
		: (float)newCompletedStreamCount / totalStreamCount * 100;

	// size of all stream files in bytes that are not completed
	public long uncompletedStreamsSize => totalStreamsSize - newCompletedStreamsSize - oldCompletedStreamsSize;

	// size of all stream files in percent that are not completed
	public float? uncompletedStreamsSizePercent => totalStreamsSize == 0
		? null
		: (float)uncompletedStreamsSize / totalStreamsSize * 100;

	// count of uncompleted streams
	public int uncompletedStreamCount => totalStreamCount - newCompletedStreamCount - oldCompletedStreamCount;

	// count of uncompleted streams in percent
	public float? uncompletedStreamCountPercent => totalStreamCount == 0
		? null
		: (float)uncompletedStreamCount / totalStreamCount * 100;

	// count of TS-packet sync losses
	public int tsPacketSyncLossCount { get; private set; }

	// count of TS-packets with the TEI flag set
	public int tsPacketTEICount { get; private set; }

	// percent of TS-packets with the TEI flag set
	public float? tsPacketTEICountPercent => tsTotalPacketCount == 0
		? null
		: tsPacketTEICount / (float)tsTotalPacketCount * 100;

	// count of packets damaged or lost, after the extraction procedure
	public int packetMissedCount { get; private set; }

	// percent of packets damaged or lost
	public float? packetMissedCountPercent => totalPacketCount == 0
		? null
		: packetMissedCount / (float)totalPacketCount * 100;

	// count of restored packets
	public int packetRestoredCount { get; private set; }

	// percent of Restored packets
	public float? packetRestoredCountPercent => totalPacketCount == 0
		? null
		: packetRestoredCount / (float)totalPacketCount * 100;

	// count of lost packets
	public int packetLossCount { get; private set; }

	// percent of Lost packets
	public float? packetLossCountPercent => totalPacketCount == 0
		? null
		: packetLossCount / (float)totalPacketCount * 100;

	// percent of missed packets that could not be restored
	public float? packetRestoreFailedPercent => totalPacketCount == 0 || packetMissedCount == 0
		? null
		: packetLossCount * 100f / packetMissedCount;

	// name of last FAT file-->*.lifat or root FAT
	// this value is not set by deserialization
	public string LastFatFileName { get; set; }

	// update values
	public void recalc(long totalStreamsSize, int totalStreamCount) {
		// Sets the totals before recalculating, because the later clamp of totalDataSize uses
		// totalStreamsSize and the percent properties divide by these totals.
		this.totalStreamCount = totalStreamCount;
		this.totalStreamsSize = totalStreamsSize;
		recalc();
	}

	// update values
	private void recalc() {
		// The counter starts at one for the root FAT, and each new stream adds only its FAT
		// entries beyond the first, so two streams reporting 3 and 1 give 1 + 2 + 0 = 3.
		newFatCount = 1;
		// Accumulators are never reset here, so a second call on the same object adds the new
		// streams again on top of the earlier sums.
		foreach (var item in tsStreamStats) {
			// Only streams from the current launch feed the packet and data totals; old streams
			// count only in the storage totals below.
			if (!item.isNew) continue;
			tsTotalPacketCount += item.tsPacketCount;
			totalPacketCount += item.packetCount;
			// Data size is estimated as 177 bytes per cluster, so 1000 clusters give 177000 bytes
			// before the clamp below.
			totalDataSize += (long)item.clusterCount * LiCluster.clusterLength;
			tsPacketSyncLossCount += item.tsPacketSyncLossCount;
			tsPacketTEICount += item.tsPacketTEICount;
			packetMissedCount += item.packetMissedCount;
			packetRestoredCount += item.packetRestoredCount;
			packetLossCount += item.packetLossCount;
			isM2TS |= item.isM2TS;
			if (item.newFatCount > 1) newFatCount += item.newFatCount - 1;
		}

		// The cluster estimate may exceed the real stream bytes, so it is capped at
		// totalStreamsSize; this also keeps oldDataSize from going negative when newDataSize stays
		// within the streams.
		totalDataSize = System.Math.Min(totalDataSize, totalStreamsSize);

		// calc old and new sizes of storages
		foreach (var item in storageStat.getStreamStatsRecursive()) {
			// Only the growth of each stream in this launch counts as new data, so a file at 400
			// bytes before and 1000 now adds 600.
			newDataSize += item.sizeNew - item.sizeOld;

			// calc totals
			if (item.sizeOld == item.sizeTotal) {
				oldCompletedStreamsSize += item.sizeTotal;
				oldCompletedStreamCount++;
			}
			else if (item.sizeNew == item.sizeTotal) {
				newCompletedStreamsSize += item.sizeTotal;
				newCompletedStreamCount++;
			}
		}
	}

	/// <summary>
	/// Writes the raw stream and storage lists first and then a summary; only the summary totals
	/// are read back, and the other summary figures are rebuilt by recalc.
	/// </summary>
	public void serialize(XElement element) {
		var xStreamStats = new XElement("tsStreamStats");
		element.Add(xStreamStats);
		foreach (var streamStat in tsStreamStats) {
			var xTsStreamStat = new XElement("tsStreamStat");
			xStreamStats.Add(xTsStreamStat);
			streamStat.serialize(xTsStreamStat);
		}

		var xStorageStat = new XElement("storageStat");
		element.Add(xStorageStat);
		storageStat.serialize(xStorageStat);

		var xSummary = new XElement("summary");
		element.Add(xSummary);
		xSummary.SetAttributeValue("newFatCount", newFatCount);
		xSummary.SetAttributeValue("newTsFilesSize", newTsFilesSize);
		xSummary.SetAttributeValue("oldTsFilesSize", oldTsFilesSize);
		xSummary.SetAttributeValue("newTsFileCount", newTsFileCount);
		xSummary.SetAttributeValue("oldTsFileCount", oldTsFileCount);
		xSummary.SetAttributeValue("newCorruptedTsFileCount", newCorruptedTsFileCount);
		xSummary.SetAttributeValue("oldCorruptedTsFileCount", oldCorruptedTsFileCount);
		xSummary.SetAttributeValue("isM2TS", isM2TS);
		xSummary.SetAttributeValue("isNew", isNew);

		var xData = new XElement("data");
		xSummary.Add(xData);
		xData.SetAttributeValue("totalDataSize", totalDataSize);
		// Byte and percent attributes are left out when the total is zero, so a reader must treat
		// them as optional.
		if (totalDataSize != 0) {
			xData.SetAttributeValue("oldDataSize", oldDataSize);
			if (oldDataSizePercent != null)
				xData.SetAttributeValue("oldDataSizePercent", oldDataSizePercent.Value.ToString("0.00"));
			xData.SetAttributeValue("newDataSize", newDataSize);
			if (newDataSizePercent != null)
				xData.SetAttributeValue("newDataSizePercent", newDataSizePercent.Value.ToString("0.00"));
		}

		var xTsPacket = new XElement("tsPacket");
		xSummary.Add(xTsPacket);
		xTsPacket.SetAttributeValue("tsTotalPacketCount", tsTotalPacketCount);
		xTsPacket.SetAttributeValue("tsPacketSyncLossCount", tsPacketSyncLossCount);

		var xPacket = new XElement("packet");
		xSummary.Add(xPacket);
		xPacket.SetAttributeValue("totalPacketCount", totalPacketCount);
		if (packetMissedCountPercent != null)
			xPacket.SetAttributeValue("packetMissedCountPercent", packetMissedCountPercent.Value.ToString("0.00"));
		if (packetRestoredCountPercent != null)
			xPacket.SetAttributeValue("packetRestoredCountPercent", packetRestoredCountPercent.Value.ToString("0.00"));
		if (packetLossCountPercent != null)
			xPacket.SetAttributeValue("packetLossCountPercent", packetLossCountPercent.Value.ToString("0.00"));
		if (packetRestoreFailedPercent != null)
			xPacket.SetAttributeValue("packetRestoreFailedPercent", packetRestoreFailedPercent.Value.ToString("0.00"));

		var xStream = new XElement("stream");
		xSummary.Add(xStream);
		xStream.SetAttributeValue("totalStreamsSize", totalStreamsSize);
		// Uncompleted figures are saved under the attribute names "incompleted..." and must keep
		// those names for any reader of this XML.
		if (totalStreamsSize != 0) {
			xStream.SetAttributeValue("totalCompletedStreamsSize", totalCompletedStreamsSize);
			if (totalCompletedStreamsSizePercent != null)
				xStream.SetAttributeValue("totalCompletedStreamsSizePercent",
					totalCompletedStreamsSizePercent.Value.ToString("0.00"));
			xStream.SetAttributeValue("oldCompletedStreamsSize", oldCompletedStreamsSize);
			if (oldCompletedStreamsSizePercent != null)
				xStream.SetAttributeValue("oldCompletedStreamsSizePercent",
					oldCompletedStreamsSizePercent.Value.ToString("0.00"));
			xStream.SetAttributeValue("newCompletedStreamsSize", newCompletedStreamsSize);
			if (newCompletedStreamsSizePercent != null)
				xStream.SetAttributeValue("newCompletedStreamsSizePercent",
					newCompletedStreamsSizePercent.Value.ToString("0.00"));
			xStream.SetAttributeValue("incompletedStreamsSize", uncompletedStreamsSize);
			if (uncompletedStreamsSizePercent != null)
				xStream.SetAttributeValue("incompletedStreamsSizePercent",
					uncompletedStreamsSizePercent.Value.ToString("0.00"));
			xStream.SetAttributeValue("incompletedStreamCount", uncompletedStreamCount);
			if (uncompletedStreamCountPercent != null)
				xStream.SetAttributeValue("incompletedStreamCountPercent",
					uncompletedStreamCountPercent.Value.ToString("0.00"));
		}

		xStream.SetAttributeValue("totalStreamCount", totalStreamCount);
		if (totalStreamCount != 0) {
			xStream.SetAttributeValue("totalCompletedStreamCount", totalCompletedStreamCount);
			if (totalCompletedStreamCountPercent != null)
				xStream.SetAttributeValue("totalCompletedStreamCountPercent",
					totalCompletedStreamCountPercent.Value.ToString("0.00"));
			xStream.SetAttributeValue("oldCompletedStreamCount", oldCompletedStreamCount);
			if (oldCompletedStreamCountPercent != null)
				xStream.SetAttributeValue("oldCompletedStreamCountPercent",
					oldCompletedStreamCountPercent.Value.ToString("0.00"));
			xStream.SetAttributeValue("newCompletedStreamCount", newCompletedStreamCount);
			if (newCompletedStreamCountPercent != null)
				xStream.SetAttributeValue("newCompletedStreamCountPercent",
					newCompletedStreamCountPercent.Value.ToString("0.00"));
		}
	}

	public void deserialize(XElement element) {
		// parse stream-stats
		var xStreamStats = element.Element("tsStreamStats");
		// A missing list leaves the stream statistics unchanged, and entries are appended to any
		// that the object already holds.
		if (xStreamStats != null) {
			var xStreamStat = xStreamStats.Elements("tsStreamStat");
			foreach (var item in xStreamStat) {
				var tsStreamStat = new LiTsStreamStat();
				tsStreamStat.deserialize(item);
				tsStreamStats.Add(tsStreamStat);
			}
		}

		var xStorageStat = element.Element("storageStat");
		// The storage statistics are always replaced, even when the element is missing, so old
		// storage data never mixes with loaded data.
		storageStat = new LiStorageStat();
		if (xStorageStat != null)
			storageStat.deserialize(xStorageStat);

		var xSummary = element.Element("summary");
		if (xSummary != null) {
			var totalStreamsSize = 0L;
			var totalStreamCount = 0;
			var xStream = xSummary.Element("stream");
			if (xStream != null) {
				var xTotalStreamsSize = xStream.Attribute("totalStreamsSize");
				if (xTotalStreamsSize != null)
					long.TryParse(xTotalStreamsSize.Value, out totalStreamsSize);
				var xTotalStreamCount = xStream.Attribute("totalStreamCount");
				if (xTotalStreamCount != null)
					int.TryParse(xTotalStreamCount.Value, out totalStreamCount);
				// Derived figures are rebuilt only when a stream summary is present, so without it
				// every computed total stays at its default.
				recalc(totalStreamsSize, totalStreamCount);
			}
		}
	}
}
