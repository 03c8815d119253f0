/*
 * Walks a storage tree recursively and sorts candidate video files into transport-stream and MPEG
 * lists. A file qualifies when its own name or its folder's name contains the match title or one
 * of several fixed keywords, or when the match title is `*`. Transport-stream files that do not
 * qualify are still collected in `tsRootEntries`, but only at the starting level. Subfolders are
 * entered while depth remains, or at any depth if their names match, skipping hidden and system
 * entries and ignoring errors. `recommendedStorage` then chooses a folder from the collected
 * transport-stream entries.
 */
using Meltalor.Core;
using Microsoft.Extensions.Logging;
using PortableStorage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Meltalor.Extractor {
	public class LiWiseTsFileFinder {
		private readonly string matchTitle;
		private readonly ILogger logger;
		public List<StorageEntry> mpegEntries { get; private set; }
		public List<StorageEntry> tsEntries { get; private set; }
		public List<StorageEntry> tsRootEntries { get; private set; }
		/// <summary>
		/// Case-insensitive substring test against the match title and a fixed keyword list.
		/// </summary>
		bool checkTitles(string itemName) {
			return itemName.IndexOf(matchTitle, StringComparison.CurrentCultureIgnoreCase) != -1
				|| itemName.IndexOf("meltalor", StringComparison.CurrentCultureIgnoreCase) != -1
				|| itemName.IndexOf("kkachi", StringComparison.CurrentCultureIgnoreCase) != -1
				|| itemName.IndexOf("toosheh", StringComparison.CurrentCultureIgnoreCase) != -1 
				|| itemName.IndexOf("Knapsack", StringComparison.CurrentCultureIgnoreCase) != -1;
		}
		public LiWiseTsFileFinder(ILogger logger, string matchTitle = "*") {
			this.mpegEntries = new List<StorageEntry>();
			this.tsEntries = new List<StorageEntry>();
			this.tsRootEntries = new List<StorageEntry>();
			this.matchTitle = matchTitle.ToLower();
			this.logger = logger;
		}
		/// <summary>
		/// Holds the starting depth, so only files at the top level go to `tsRootEntries`.
		/// </summary>
		int orgDeepLevel;
		/// <summary>
		/// Returns true when at least one transport-stream or MPEG entry was found anywhere in the
		/// walk.
		/// </summary>
		public bool start(Storage storage, int deepLevel) {
			orgDeepLevel = deepLevel;
			startImp(storage, deepLevel);
			return mpegEntries.Count > 0 || tsEntries.Count > 0;
		}
		private void startImp(Storage storage, int deepLevel) {
			var storageTitle = storage.Name?.ToLower() ?? "";
			var entries = storage.Entries;
			try {
				foreach (var entry in entries.Where(x => !x.IsStorage)) {
					string fileTitle = entry.Name.ToLower();
					string extension = LiPath.getExtension(fileTitle);

					// With the default title `*`, every file is accepted, since `*` itself rarely
					// appears inside a name.
					if (checkTitles(fileTitle) || checkTitles(storageTitle)||matchTitle=="*") {
						if (isTsExtension(extension)) {
							tsEntries.Add(entry);
						} else if (isMpegExtension(extension)) {
							mpegEntries.Add(entry);
						}
					} else if (isTsExtension(extension) && orgDeepLevel == deepLevel) {
						tsRootEntries.Add(entry);
					}
				}
			} catch (Exception ex) {
				// A failure while listing files is logged, and subfolders are still walked.
				logger?.LogWarning($"Could not process streamNames of {storage.Uri}. Message: {ex}");
			}
			foreach (var name in entries.Where(x => x.IsStorage).Select(x => x.Name)) {
				// A folder whose name matches is entered even when the depth has run out, so
				// matching branches can be searched below the requested depth.
				if (checkTitles(name) || (deepLevel > 0)) {
					try {
						var item = storage.GetEntry(name);
						if (item.IsHidden || item.Attributes.HasFlag(StreamAttributes.System)) continue;
						var subStorage = storage.OpenStorage(name);
						// Each level down lowers the depth by one.
						startImp(subStorage, deepLevel - 1);
					} catch {
					}
				}
			}
		}
		public static string[] tsExtensions = new string[] { "ts", "tp0", "tsv", "mts", "m2ts", "rec" };
		public static bool isMpegExtension(string extension) {
			extension = extension.ToLower();
			// Compares with dot-prefixed forms, unlike `isTsExtension`, which strips leading dots.
			return extension == ".mpg" || extension == ".mpeg" || extension == ".mp4" || extension == ".mpeg4";
		}
		public static bool isTsExtension(string extension) {
			extension = extension.ToLower().TrimStart('.');
			foreach (var tsEx in tsExtensions) {
				// Allows a numeric suffix: `ts`, `ts2` and `rec10` match the pattern, but `tsx`
				// does not.
				if (Regex.IsMatch(extension, $@"^{tsEx}(\d+|$)$")) return true;//tsEx3,tsEx2,...
			}
			return tsExtensions.Contains(extension);
		}
		public Storage recommendedStorage {
			get {
				foreach (var item in tsEntries) {
					var parentStorage = item.Parent;
					// A matching parent folder yields its own parent, or itself at the root;
					// otherwise a matching file name yields its folder. The first entry to match
					// decides the result.
					if (parentStorage != null && checkTitles(parentStorage.Name)) return parentStorage.Parent ?? parentStorage;
					if (checkTitles(item.Name)) return item.Parent;
				}
				return null;
			}
		}
	}
}
