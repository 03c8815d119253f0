using PortableStorage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Meltalor.Extractor {
	public static class LiExtractorUtil {
		/// <summary>
		/// The hidden folder of a destination that keeps stream info, cluster maps, the FAT and
		/// the stats.
		/// </summary>
		public static Storage getMeltalorPrivateStorage(Storage storage) {
			return storage.OpenStorage(LiStreamExtension.meltalorStorage, true);
		}

		public static string getStreamIncompleteName(string streamName) {
			return streamName + LiStreamExtension.inCompletedStreamExtension;
		}

		/// <summary>
		/// The first version number in a file name, such as 2.3.1 in "Setup-2.3.1.deb".
		/// </summary>
		public static Version findVersionInFileName(string fileName) {
			var match = Regex.Match(fileName, @"\d+(\.\d+){1,3}");
			return match.Success ? Version.Parse(match.Value) : null;
		}

		/// <summary>
		/// The entry with the highest version among those that match the patterns, if it is newer
		/// than curVersion; else null.
		/// </summary>
		public static StorageEntry findLatestVersion(Storage storage, IEnumerable<string> searchPatterns, Version curVersion) {
			StorageEntry result = null;
			var resultVersion = curVersion;
			foreach (var entry in searchPatterns.SelectMany(x => storage.GetStreamEntries(x))) {
				var version = findVersionInFileName(entry.Name);
				if (version != null && version > resultVersion) {
					result = entry;
					resultVersion = version;
				}
			}
			return result;
		}
	}
}
