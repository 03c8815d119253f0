using System;

namespace Meltalor.Core {
    /// <summary>
    /// The 184-byte payload of one TS packet: [0] payloadType, [1..2] continuity_counter_ex, and
    /// from [3] a cluster (LiCluster) or the descriptor of the FAT stream on air (LiFatFile).
    /// </summary>
    public class LiPacket {
        public const int bodyOffset = 3;

        public byte[] buffer { get; private set; }

        public LiPacket() {
            buffer = new byte[TsPacket.payloadLength];
        }

        public LiPacket(byte[] buffer) {
            if (buffer.Length != TsPacket.payloadLength) {
                throw new ArgumentException("Invalid buffer size for LiPacket");
            }
            this.buffer = buffer;
        }

        public LiPacketPayloadType payloadType {
            get { return (LiPacketPayloadType)buffer[0]; }
            set { buffer[0] = (byte)value; }
        }

        public ushort continuity_counter_ex {
            get { return (ushort)(buffer[1] | (buffer[2] << 8)); }
            set { buffer[1] = (byte)value; buffer[2] = (byte)(value >> 8); }
        }
    }
}
