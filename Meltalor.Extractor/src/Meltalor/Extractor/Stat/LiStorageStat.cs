using System.Collections.Generic;
using System.Xml.Linq;
using Meltalor.Core;

namespace Meltalor.Extractor.Stat;

// this class is used for a removable storage analysis
public class LiStorageStat : ILiXmlSerializable
{
	// root path that will be the same for files in this storage
	public string name;

	/// <summary>
	/// Statistics for stream files directly in this storage.
	/// </summary>
	public List<LiStreamStat> streamStats = new();

	// nested storage statistics
	public List<LiStorageStat> storageStats = new();

	// save to xml
	public void serialize(XElement element) {
		// Nested storages are written before the files of this storage, and each child element
		// carries its own name attribute.
		foreach (var storageStat in storageStats) {
			var xStorageStat = new XElement("storageStat");
			element.Add(xStorageStat);
			xStorageStat.SetAttributeValue("name", storageStat.name);
			storageStat.serialize(xStorageStat);
		}

		foreach (var streamStat in streamStats) {
			var xStreamStat = new XElement("streamStat");
			element.Add(xStreamStat);
			streamStat.serialize(xStreamStat);
		}
	}

	// convert to a flat list
	public List<LiStreamStat> getStreamStatsRecursive() {
		// This storage's own files come first, followed by each nested storage depth first, in
		// list order.
		var result = new List<LiStreamStat>();
		result.AddRange(streamStats);
		foreach (var storageStat in storageStats) result.AddRange(storageStat.getStreamStatsRecursive());
		return result;
	}

	// load from xml
	public void deserialize(XElement element) {
		var xName = element.Attribute("name");
		// A missing name attribute yields an empty name rather than null.
		name = xName != null ? xName.Value : "";
		var xElements = element.Elements();
		foreach (var item in xElements) {
			// Child elements with any other name are ignored, and both kinds may appear mixed in
			// any order.
			if (item?.Name == "storageStat") {
				var stat = new LiStorageStat();
				stat.deserialize(item);
				storageStats.Add(stat);
			}

			if (item?.Name == "streamStat") {
				var stat = new LiStreamStat();
				stat.deserialize(item);
				streamStats.Add(stat);
			}
		}
	}
}
