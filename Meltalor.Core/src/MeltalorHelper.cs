/*
 * Declares the binary and XML serialization contracts and the payload kinds a packet can carry;
 * LiPacketWriter pads partial boxes with the empty kind.
 */
using System.IO;
using PortableStorage;

namespace Meltalor.Core {
    public interface ILiBinarySerializable {
        void serialize(Stream stream);
        void deserialize(Stream stream);
    }


    public interface ILiXmlSerializable {
        void serialize(System.Xml.Linq.XElement element);
        void deserialize(System.Xml.Linq.XElement element);
    }

    public enum LiPacketPayloadType : int {
        empty,
        info,
        cluster
    }
}
