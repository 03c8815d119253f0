/*
 * Holds one stream's name and byte sizes and round-trips them as XML attributes; LiExtractStat
 * counts a stream as old-completed when sizeOld equals sizeTotal, otherwise as new-completed when
 * sizeNew does.
 */
using System.Xml.Linq;
using Meltalor.Core;

namespace Meltalor.Extractor.Stat;

// convenient class to display summary
public class LiStreamStat : ILiXmlSerializable
{
	public string name;

	public long sizeOld;

	public long sizeNew;

	public long sizeTotal;

	// save to xml
	public void serialize(XElement element) {
		element.SetAttributeValue("name", name);
		element.SetAttributeValue("sizeOld", sizeOld);
		element.SetAttributeValue("sizeNew", sizeNew);
		element.SetAttributeValue("sizeTotal", sizeTotal);
	}

	// load from xml
	public void deserialize(XElement element) {
		var xName = element.Attribute("name");
		if (xName != null) name = xName.Value;
		var xSizeOld = element.Attribute("sizeOld");
		// A missing attribute keeps the current value, but an unparsable one sets the field to 0,
		// because TryParse always assigns its out argument.
		if (xSizeOld != null) long.TryParse(xSizeOld.Value, out sizeOld);
		var xSizeNew = element.Attribute("sizeNew");
		if (xSizeNew != null) long.TryParse(xSizeNew.Value, out sizeNew);
		var xSizeTotal = element.Attribute("sizeTotal");
		if (xSizeTotal != null) long.TryParse(xSizeTotal.Value, out sizeTotal);
	}
}
