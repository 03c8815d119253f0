/*
 * Holds the counters and flags gathered for one transport stream file, logs them as a result
 * table, and writes them to or reads them from an XML element. serialize puts the file-level
 * values as attributes on the element it is given, then adds a packetStat child for the counters
 * and an error child for the error name and message; deserialize reads the same layout back. Two
 * values, packetCount and packetMissedCount, are computed from stored counters rather than kept.
 * Only packetCount appears in the XML, and it is never read back. The fields are public and carry
 * no validation, so whatever values are set are what get logged and written.
 */
using System;
using Meltalor.Core;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Meltalor.Extractor.Stat
{
    public class LiTsStreamStat : ILiXmlSerializable
    {
        public string streamName;
        /// <summary>
        /// streamSize, modifiedTime and the flags below are stored in XML but are not part of the
        /// logged result table.
        /// </summary>
        public long streamSize;
        public DateTime modifiedTime;

        /// <summary>
        /// isM2TS, isNew and isCorrupted start false; they are written as lowercase "true"/"false"
        /// and parsed back with bool.TryParse.
        /// </summary>
        public bool isM2TS = false;
        public bool isNew = false;
        public bool isCorrupted = false;
        /// <summary>
        /// Kept as a long like streamSize, so the offset is not limited to the int range of the
        /// counters below.
        /// </summary>
        public long firstSyncOffset;

        /// <summary>
        /// Every counter is an int; deserialize sets any counter whose attribute is present but not
        /// a valid integer to 0.
        /// </summary>
        public int newFatCount;
        public int tsPacketCount;
        public int tsPacketTEICount;
        public int tsPacketSyncLossCount;
        public int clusterCount;
        public int infoPacketCount;
        public int packetCounterErrorCount;
        public int packetLossCount;
        public int packetRestoredCount;
        public int extractedNewFilesCount;
        public int extractedOldFilesCount;

        /// <summary>
        /// errorName and errorMessage stay null unless set; a null value makes SetAttributeValue
        /// remove that attribute, so the error element is still written but without it.
        /// </summary>
        public string errorName;
        public string errorMessage;

        /// <summary>
        /// Computed as clusterCount plus packetLossCount: for example, 100 clusters and 3 lost
        /// packets give 103. It is written to XML, but deserialize does not read it because it
        /// follows from the two stored counts.
        /// </summary>
        public int packetCount
        {
            get
            {
                return clusterCount + packetLossCount;
            }
        }


        /// <summary>
        /// Sum of restored and lost packets: for example, 5 restored and 3 lost give 8 missed. It
        /// is only logged, never serialized.
        /// </summary>
        public int packetMissedCount
        {
            get
            {
                return packetRestoredCount + packetLossCount;
            }
        }
        public void reportResult(ILogger logger)
        {
            logger.LogInformation("");
            logger.LogInformation("------ (Result) -----");
            logger.LogInformation("Source TS File:\t\t {0}", streamName);

            logger.LogInformation("TsPacket:\t\t {0}", tsPacketCount);

            logger.LogInformation("Cluster:\t\t {0}", clusterCount);

            logger.LogInformation("New FAT:\t\t {0}", newFatCount);

            logger.LogInformation("InfoPacket:\t\t {0}", infoPacketCount);

            logger.LogInformation("Counter Error:\t\t {0}", packetCounterErrorCount);
            logger.LogInformation("Packet Total:\t\t {0}", packetCount);

            logger.LogInformation("Packet Missed:\t\t {0}", packetMissedCount);
            logger.LogInformation("Packet Restored:\t {0}", packetRestoredCount);
            logger.LogInformation("Packet Loss:\t\t {0}", packetLossCount);

            logger.LogInformation("TsPacket TEI:\t\t {0}", tsPacketTEICount);
            logger.LogInformation("TsPacket SyncLoss:\t {0}", tsPacketSyncLossCount);

            logger.LogInformation("Extracted File(s) (Old):\t {0}", extractedOldFilesCount);
            logger.LogInformation("Extracted File(s) (New):\t {0}", extractedNewFilesCount);

            // Stat too close to each other => add blank lines
            logger.LogInformation("");
            logger.LogInformation("");
        }

        /// <summary>
        /// Attributes are set on the given element, so existing attributes with the same name are
        /// replaced. The packetStat and error children, however, are added on each call: calling
        /// this twice on one element leaves two of each, and deserialize reads only the first.
        /// </summary>
        public void serialize(XElement element)
        {
            element.SetAttributeValue("streamName", streamName);
            element.SetAttributeValue("streamSize", streamSize);
            // "o" is the round-trip format, for example 2020-01-02T03:04:05.0000000, which keeps
            // the ticks and the Kind for parsing back; modifiedTime is written even when it was
            // never set.
            element.SetAttributeValue("modifiedTime", modifiedTime.ToString("o"));
            element.SetAttributeValue("isM2TS", isM2TS);

            element.SetAttributeValue("firstSyncOffset", firstSyncOffset);

            element.SetAttributeValue("newFatCount", newFatCount);

            element.SetAttributeValue("isNew", isNew);
            element.SetAttributeValue("isCorrupted", isCorrupted);

            {
                // Counters go into a child element so the file-level attributes stay separate from
                // the packet statistics.
                XElement packetStatElement = new XElement("packetStat");
                element.Add(packetStatElement);

                packetStatElement.SetAttributeValue("tsPacketCount", tsPacketCount);
                packetStatElement.SetAttributeValue("tsPacketTEICount", tsPacketTEICount);
                packetStatElement.SetAttributeValue("tsPacketSyncLossCount", tsPacketSyncLossCount);
                packetStatElement.SetAttributeValue("packetCount", packetCount);
                packetStatElement.SetAttributeValue("clusterCount", clusterCount);
                packetStatElement.SetAttributeValue("infoPacketCount", infoPacketCount);
                packetStatElement.SetAttributeValue("packetCounterErrorCount", packetCounterErrorCount);
                packetStatElement.SetAttributeValue("packetRestoredCount", packetRestoredCount);
                packetStatElement.SetAttributeValue("packetLossCount", packetLossCount);
                packetStatElement.SetAttributeValue("extractedOldFilesCount", extractedOldFilesCount);
                packetStatElement.SetAttributeValue("extractedNewFilesCount", extractedNewFilesCount);
            }
            {
                // The error child is written even when no error name or message was recorded.
                XElement errorElement = new XElement("error");
                element.Add(errorElement);
                errorElement.SetAttributeValue("name", errorName);
                errorElement.SetAttributeValue("message", errorMessage);
            }
        }

        /// <summary>
        /// Reads the layout written by serialize. Each value is assigned only if its attribute or
        /// child element exists, so missing ones keep whatever the object already held. When an
        /// attribute exists but fails to parse, TryParse's out value is the type's default, so the
        /// field becomes 0, false or DateTime.MinValue rather than keeping its old value.
        /// </summary>
        public void deserialize(XElement element)
        {
            var attr = element.Attribute("streamName");
            if (attr != null)
            {
                streamName = attr.Value;
            }

            attr = element.Attribute("streamSize");
            if (attr != null)
            {
                // The return of TryParse is ignored; value is 0 on failure, so a text such as
                // "12a" sets streamSize to 0.
                long.TryParse(attr.Value, out long value);
                streamSize = value;
            }

            attr = element.Attribute("modifiedTime");
            if (attr != null)
            {
                // An unparsable string leaves value at DateTime.MinValue, which then overwrites
                // modifiedTime.
                DateTime.TryParse(attr.Value, out DateTime value);
                modifiedTime = value;
            }

            attr = element.Attribute("isM2TS");
            if (attr != null)
            {
                bool.TryParse(attr.Value, out bool value);
                isM2TS = value;
            }

            attr = element.Attribute("firstSyncOffset");
            if (attr != null)
            {
                long.TryParse(attr.Value, out long value);
                firstSyncOffset = value;
            }

            attr = element.Attribute("newFatCount");
            if (attr != null)
            {
                int.TryParse(attr.Value, out int value);
                newFatCount = value;
            }

            attr = element.Attribute("isNew");
            if (attr != null)
            {
                bool.TryParse(attr.Value, out bool value);
                isNew = value;
            }

            attr = element.Attribute("isCorrupted");
            if (attr != null)
            {
                bool.TryParse(attr.Value, out bool value);
                isCorrupted = value;
            }

            {
                // Without a packetStat child, none of the counters are touched and they keep their
                // current values.
                XElement packetStatElement = element.Element("packetStat");
                if (packetStatElement != null)
                {
                    attr = packetStatElement.Attribute("tsPacketCount");
                    if (attr != null)
                    {
                        int.TryParse(attr.Value, out int value);
                        tsPacketCount = value;
                    }
                    attr = packetStatElement.Attribute("tsPacketTEICount");
                    if (attr != null)
                    {
                        int.TryParse(attr.Value, out int value);
                        tsPacketTEICount = value;
                    }
                    attr = packetStatElement.Attribute("tsPacketSyncLossCount");
                    if (attr != null)
                    {
                        int.TryParse(attr.Value, out int value);
                        tsPacketSyncLossCount = value;
                    }
                    attr = packetStatElement.Attribute("clusterCount");
                    if (attr != null)
                    {
                        int.TryParse(attr.Value, out int value);
                        clusterCount = value;
                    }
                    attr = packetStatElement.Attribute("infoPacketCount");
                    if (attr != null)
                    {
                        int.TryParse(attr.Value, out int value);
                        infoPacketCount = value;
                    }
                    attr = packetStatElement.Attribute("packetCounterErrorCount");
                    if (attr != null)
                    {
                        int.TryParse(attr.Value, out int value);
                        packetCounterErrorCount = value;
                    }
                    attr = packetStatElement.Attribute("packetRestoredCount");
                    if (attr != null)
                    {
                        int.TryParse(attr.Value, out int value);
                        packetRestoredCount = value;
                    }
                    attr = packetStatElement.Attribute("packetLossCount");
                    if (attr != null)
                    {
                        int.TryParse(attr.Value, out int value);
                        packetLossCount = value;
                    }
                    attr = packetStatElement.Attribute("extractedOldFilesCount");
                    if (attr != null)
                    {
                        int.TryParse(attr.Value, out int value);
                        extractedOldFilesCount = value;
                    }
                    attr = packetStatElement.Attribute("extractedNewFilesCount");
                    if (attr != null)
                    {
                        int.TryParse(attr.Value, out int value);
                        extractedNewFilesCount = value;
                    }
                }
            }
            {
                // Strings are taken as they are, with no parsing, so an empty attribute yields an
                // empty string rather than null.
                XElement errorElement = element.Element("error");
                if (errorElement != null)
                {
                    attr = errorElement.Attribute("name");
                    if (attr != null)
                    {
                        errorName = attr.Value;
                    }
                    attr = errorElement.Attribute("message");
                    if (attr != null)
                    {
                        errorMessage = attr.Value;
                    }
                }
            }

        }
    }
}
