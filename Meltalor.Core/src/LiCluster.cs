/*
 * Splits broadcast data into fixed 177-byte clusters and moves one numbered cluster into or out of
 * a packet buffer, with toPacket and fromPacket using the same layout.
 */
using System;

namespace Meltalor.Core {
    /// <summary>
    /// 177 bytes of the broadcast and its number; a cluster packet holds the number at [3..6] and
    /// the bytes at [7..183].
    /// </summary>
    public class LiCluster {
        public const int clusterLength = 177;
        /// <summary>
        /// The cluster bytes start at 7, right after the 4-byte cluster number at 3.
        /// </summary>
        const int dataOffset = LiPacket.bodyOffset + 4;

        public uint clusterNumber;
        public byte[] buffer = new byte[clusterLength];

        public static uint calcClusterCount(long size) {
            // Rounds up: 354 bytes gives 530/177 = 2 clusters, 355 gives 531/177 = 3, and 0 gives
            // 0.
            return (uint)((size + clusterLength - 1) / clusterLength);
        }

        public LiPacket toPacket() {
            var packet = new LiPacket();
            packet.payloadType = LiPacketPayloadType.cluster;
            // BitConverter writes in the platform's byte order, and fromPacket reads it back the
            // same way.
            BitConverter.TryWriteBytes(new Span<byte>(packet.buffer, LiPacket.bodyOffset, 4), clusterNumber);
            Array.Copy(buffer, 0, packet.buffer, dataOffset, clusterLength);
            return packet;
        }

        public static LiCluster fromPacket(LiPacket packet) {
            var cluster = new LiCluster();
            cluster.clusterNumber = BitConverter.ToUInt32(packet.buffer, LiPacket.bodyOffset);
            Array.Copy(packet.buffer, dataOffset, cluster.buffer, 0, clusterLength);
            return cluster;
        }
    }
}
