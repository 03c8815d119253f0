/*
 * Describes the broadcast's file tree: each file's name, size, time and checksum, grouped under
 * nested folders. A file serializes either to XML attributes or to a compact binary record.
 * Folders serialize recursively to XML, writing every file element before any child folder, and
 * deserialize rebuilds both lists in document order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace Meltalor.Core {
    /// <summary>
    /// A broadcast file: its name, size, time and SHA1 checksum. Saved as XML in the FAT, and in
    /// binary as the descriptor of an info packet.
    /// </summary>
    public class LiFatFile : ILiXmlSerializable, ILiBinarySerializable {
        public string name;
        public long size;
        public DateTime time;
        public byte[] checksum;

        public void serialize(XElement element) {
            element.SetAttributeValue("name", name);
            element.SetAttributeValue("size", size);
            // Converting to UTC and using the round-trip "o" format lets deserialize parse it back
            // with RoundtripKind as a UTC time.
            element.SetAttributeValue("time", time.ToUniversalTime().ToString("o"));
            // Convert.ToBase64String throws if checksum is null, so it must be set before
            // serializing.
            element.SetAttributeValue("checksum", Convert.ToBase64String(checksum));
        }

        public void deserialize(XElement element) {
            // Attribute returns null for a missing attribute, so .Value throws; name, size, time
            // and checksum are all required.
            name = element.Attribute("name").Value;
            size = long.Parse(element.Attribute("size").Value);
            time = DateTime.Parse(element.Attribute("time").Value, null, System.Globalization.DateTimeStyles.RoundtripKind);
            checksum = Convert.FromBase64String(element.Attribute("checksum").Value);
        }

        public void serialize(Stream stream) {
            // leaveOpen is true so disposing the writer does not close the caller's stream, and
            // more data can follow.
            using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
            writer.Write(size);
            writer.Write(time.ToUniversalTime().Ticks);
            // One length byte comes before the checksum, and deserialize reads it back with
            // ReadBytes(ReadByte()); a 20-byte SHA1 writes 20 and then the 20 bytes.
            writer.Write((byte)checksum.Length);
            writer.Write(checksum);
            // Write(string) puts a length prefix before the UTF-8 bytes, which ReadString expects.
            writer.Write(name);
        }

        public void deserialize(Stream stream) {
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            size = reader.ReadInt64();
            // Fields must be read in the same order they are written; the ticks were saved in UTC,
            // so the kind is set back to Utc.
            time = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
            checksum = reader.ReadBytes(reader.ReadByte());
            name = reader.ReadString();
        }

        public bool isSame(LiFatFile other) {
            // Time is not compared, and a null other gives false.
            return other != null && name == other.name && size == other.size && LiUtil.isEqual(checksum, other.checksum);
        }
    }

    /// <summary>
    /// A folder of the broadcast's file tree; a folder's files come before its folders in the
    /// broadcast's cluster order.
    /// </summary>
    public class LiFatFolder : ILiXmlSerializable {
        public string name;
        public List<LiFatFile> files = new List<LiFatFile>();
        public List<LiFatFolder> folders = new List<LiFatFolder>();

        public void serialize(XElement element) {
            // A folder with a null name writes no name attribute, and deserialize turns the
            // missing attribute back into null.
            if (name != null) {
                element.SetAttributeValue("name", name);
            }
            foreach (var file in files) {
                var fileElement = new XElement("file");
                file.serialize(fileElement);
                element.Add(fileElement);
            }
            foreach (var folder in folders) {
                var folderElement = new XElement("folder");
                folder.serialize(folderElement);
                element.Add(folderElement);
            }
        }

        public void deserialize(XElement element) {
            name = element.Attribute("name")?.Value;
            // Elements returns only direct children, so nested folders are loaded by the recursive
            // call.
            foreach (var fileElement in element.Elements("file")) {
                var file = new LiFatFile();
                file.deserialize(fileElement);
                files.Add(file);
            }
            foreach (var folderElement in element.Elements("folder")) {
                var folder = new LiFatFolder();
                folder.deserialize(folderElement);
                folders.Add(folder);
            }
        }
    }
}
