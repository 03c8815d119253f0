using System.Linq;
using Meltalor.Core;
using PortableStorage;

namespace Meltalor.Extractor.Stat;

// this class enumerates files in a source storage,
// and calculates count of data that is retrieved in a previous time
class LiStreamStatBuilder
{
	public static void updateStreamStats(LiStorageStat storageStat, LiFatFolder fatFolder, Storage storage,
		bool asOldData) {
		// loop for files
		foreach (var fatFile in fatFolder.files) {
			try {
				// A failure on one file skips only that file, so its statistics are left missing
				// or partly updated.
				update(storageStat, fatFile, storage, asOldData);
			}
			catch {
				// skip files whose statistics cannot be calculated
			}
		}

		// loop for folders
		foreach (var fatBranchFolder in fatFolder.folders) {
			// Folders are matched by name, so a second pass, for example the new-data pass after
			// the old-data pass, updates the same nested statistics.
			var stat = storageStat.storageStats.FirstOrDefault(x => x.name == fatBranchFolder.name);
			if (stat == null) {
				stat = new LiStorageStat { name = fatBranchFolder.name };
				storageStat.storageStats.Add(stat);
			}

			// new Storage for a folder
			var subStorage = (storage != null) && storage.StorageExists(fatBranchFolder.name)
				? storage.OpenStorage(fatBranchFolder.name)
				: null;
			// With no matching target storage, the recursion still records the sizes but reports
			// zero completed bytes.
			updateStreamStats(stat, fatBranchFolder, subStorage, asOldData);
		}
	}

	private static void update(LiStorageStat storageStat, LiFatFile fatFile, Storage storage, bool asOldData) {
		// skip lifat files
		if (LiPath.getExtension(fatFile.name) == LiStreamExtension.fatStreamExtension) return;

		// get the file size in a target storage
		var streamName = fatFile.name;
		var oldSize = 0L;
		if (storage != null) {
			// load stream info to get old data size in a target storage
			var streamInfo = LiStreamInfoController.loadStreamInfo(storage, streamName);
			if (streamInfo == null && storage.StreamExists(streamName))
				streamInfo = LiStreamInfoController.createStreamInfo(storage, streamName, false);
			// Completed bytes count only when the saved checksum matches the FAT file, so a
			// changed source file restarts at zero.
			if ((streamInfo != null) && LiUtil.isEqual(streamInfo.checksum, fatFile.checksum))
				oldSize = streamInfo.completedSize;
		}

		var newStat = storageStat.streamStats.FirstOrDefault(x => x.name == streamName);
		if (newStat == null) {
			newStat = new LiStreamStat { name = streamName };
			storageStat.streamStats.Add(newStat);
			// sizeOld is set only when the entry is first created, so a later pass cannot
			// overwrite the size recorded from earlier data.
			if (asOldData) newStat.sizeOld = oldSize;
		}

		// On the current-data pass the completed size found now becomes sizeNew, and recalc later
		// compares it with sizeOld.
		if (!asOldData) newStat.sizeNew = oldSize;
		newStat.sizeTotal = fatFile.size;
	}
}
