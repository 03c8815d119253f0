/*
 * Reads, writes and deletes the XML info file for each stream, kept in private storage under the
 * stream name plus the info suffix. `loadStreamInfo` swallows parse errors and returns null. It
 * also returns null when the data file that the info describes is gone: the final stream for
 * completed info, the incomplete stream otherwise. A null result sends the controller into a full
 * reset. `createStreamInfo` builds completed info for a file that already exists.
 */
using PortableStorage;
using Meltalor.Core;
using System.Xml.Linq;
using System.IO;

namespace Meltalor.Extractor {
	public static class LiStreamInfoController {
		private static string getInfoStreamName(string streamName) {
			return streamName + LiStreamExtension.infoStreamExtension;
		}

		public static LiStreamInfo loadStreamInfo(Storage storage, string streamName) {
			LiStreamInfo streamInfo = null;
			var infoStreamName = getInfoStreamName(streamName);
			var privateStorage = LiExtractorUtil.getMeltalorPrivateStorage(storage);

			if (privateStorage.StreamExists(infoStreamName)) {
				var tempStreamInfo = new LiStreamInfo();
				using (var st = privateStorage.OpenStreamRead(infoStreamName)) {
					try {
						var doc = XDocument.Load(st);
						tempStreamInfo.deserialize(doc.Root);
						streamInfo = tempStreamInfo;
					} catch { }
				}
			}
			// Completed info is only trusted while the final stream still exists.
			if (streamInfo != null && streamInfo.isCompleted && !storage.StreamExists(streamName)) return null;
			// Incomplete info is only trusted while its incomplete stream still exists.
			if (streamInfo != null && !streamInfo.isCompleted && !storage.StreamExists(LiExtractorUtil.getStreamIncompleteName(streamName))) return null;
			return streamInfo;
		}
		public static void saveStreamInfo(Storage storage, string streamName, LiStreamInfo streamInfo) {
			var infoStreamName = getInfoStreamName(streamName);
			var privateStorage = LiExtractorUtil.getMeltalorPrivateStorage(storage);
			// Each save starts from an empty `liFileInfo` root and overwrites the previous file,
			// so fields no longer set are not kept.
			var doc = XDocument.Parse("<?xml version='1.0' encoding='utf-8' ?><liFileInfo/>");
			streamInfo.serialize(doc.Root);
			using (Stream st = privateStorage.CreateStream(infoStreamName, true)) {
				doc.Save(st);
			}
		}
		public static void removeStreamInfo(Storage storage, string streamName) {
			var infoStreamName = getInfoStreamName(streamName);
			var privateStorage = LiExtractorUtil.getMeltalorPrivateStorage(storage);
			if (privateStorage.StreamExists(infoStreamName)) privateStorage.DeleteStream(infoStreamName);
		}
		/// <summary>
		/// Hashes the whole stream and records its last write time as both the modified and the
		/// completed time.
		/// </summary>
		public static LiStreamInfo createStreamInfo(Storage storage, string streamName,bool save=true) {
			LiStreamInfo streamInfo = null;
			using(var st=storage.OpenStreamRead(streamName)) {
				var modTime = storage.GetStreamEntry(streamName).LastWriteTime;
				streamInfo = new LiStreamInfo() {
					checksum = LiUtil.getStreamHash(st),
					completedTime =modTime,
					modifiedTime =modTime.Value,
					size=st.Length,
				};
				// Marks every cluster as completed, so the info describes a finished file.
				streamInfo.completedClustersCount = streamInfo.clusterCount;
				if (save) saveStreamInfo(storage, streamName, streamInfo);
			}
			return streamInfo;
		}
	}
}
