/*
 * Holds size, modification time, checksum and cluster progress for one stream. Cluster count,
 * completed size and percentage are derived from size and completedClustersCount, and the fields
 * are read and written as attributes of an XML element.
 */
using System;
using System.Xml.Linq;

namespace Meltalor.Core {
    public class LiStreamInfo : ILiXmlSerializable {
        public long size;
        public DateTime modifiedTime;
        public byte[] checksum;
        public DateTime? completedTime;


        public uint clusterCount {
            get {
                return LiCluster.calcClusterCount(size);
            }
        }

        public uint completedClustersCount { get; set; }

        public long completedSize {
            get {
                // Until the stream is complete, progress is counted in whole clusters; once every
                // cluster is done, the exact size is returned instead of a cluster multiple.
                if (!isCompleted) {
                    return (long)completedClustersCount * LiCluster.clusterLength;
                }
                return size;
            }
        }
        public bool isCompleted {
            get {
                return (completedClustersCount == clusterCount);
            }
        }

        public string completedPercent {
            get {
                // Uses float division: 3 of 8 clusters gives "37.50", with the decimal separator
                // taken from the current culture. With zero clusters the division yields NaN
                // instead of throwing.
                return ((float)completedClustersCount / (float)clusterCount * 100.0f).ToString("0.00");
            }
        }
        public void serialize(XElement element) {
            element.SetAttributeValue("size", size.ToString());
            element.SetAttributeValue("modifiedTime", modifiedTime.ToString("o"));
            element.SetAttributeValue("completedClustersCount", completedClustersCount.ToString());
            // clusterCount and completedPercent are only written; deserialize recomputes them from
            // size and completedClustersCount.
            element.SetAttributeValue("clusterCount", clusterCount.ToString());
            element.SetAttributeValue("completedPercent", completedPercent);
            // checksum must be set, because Convert.ToBase64String throws ArgumentNullException on
            // null.
            element.SetAttributeValue("checksum", Convert.ToBase64String(checksum));
            if (completedTime.HasValue) {
                element.SetAttributeValue("completedTime", completedTime.Value.ToString("o"));
            }
        }

        public void deserialize(XElement element) {
            // size, completedClustersCount and checksum are required. A missing attribute throws
            // NullReferenceException, and unparsable text throws FormatException.
            size = Int64.Parse(element.Attribute("size").Value);
            var modifiedTimeAttribute = element.Attribute("modifiedTime");
            if (modifiedTimeAttribute != null) {
                DateTime dtResult;
                // RoundtripKind keeps the Kind written by the "o" format. The parse result is not
                // checked, so text that fails to parse sets DateTime.MinValue.
                DateTime.TryParse(modifiedTimeAttribute.Value, null, System.Globalization.DateTimeStyles.RoundtripKind, out dtResult);
                modifiedTime = dtResult;
            }
            completedClustersCount = UInt32.Parse(element.Attribute("completedClustersCount").Value);
            checksum = Convert.FromBase64String(element.Attribute("checksum").Value);
            var comTimeAttribute = element.Attribute("completedTime");
            if (comTimeAttribute != null) {
                DateTime dtResult;
                // completedTime is assigned only on a successful parse; otherwise it keeps its
                // current value.
                if (DateTime.TryParse(comTimeAttribute.Value, null, System.Globalization.DateTimeStyles.RoundtripKind, out dtResult)) {
                    completedTime = dtResult;
                }
            }
        }


    }
}
