/*
 * Buffers incoming LiPackets into boxes of blockCountWitoutParity blocks of blockLength packets.
 * When a box is full, it writes every data packet and then one XOR parity packet per column, each
 * wrapped in a transport stream packet with PID desPID. write fills the box and triggers flush;
 * flush runs calcParityBlock, then writePacket for each packet, then reset to start an empty box.
 * One running counter across all written packets supplies the continuity fields and wraps at
 * maxCounter. Dispose pads the last box with empty packets so that it is flushed, then logs
 * totals.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Meltalor.Core {
    /// <summary>
    /// File Packets
    /// 	Data Packets are grouped in chuncks
    /// 	Interleaving between Packets of a block
    /// 
    /// 	BoxSize = blocksInBox * (blockSize + parity)
    /// 
    /// Packet(n)  => blockIndex (n / PacketLength)	, chunckIndex (n % PacketLength)   
    /// 
    /// </summary>
    public class LiPacketWriter :  IDisposable {

        public const int defaultBlockLength = 2048;
        public const int defaultBlockCountWitoutParity = 5;

        public int blockLength{ get; private set; } = defaultBlockLength;
        public int blockCountWitoutParity { get; private set; } = defaultBlockCountWitoutParity;
        public int blockCountWithParity { get { return blockCountWitoutParity + 1; } }

        LiPacket[] dataPackets;
        LiPacket[] parityPackets;

        /// <summary>
        /// With the defaults this is 0xfffff / (6 * 2048) = 85 boxes, so maxCounter is 85 * 12288 =
        /// 1044480. Because each box writes exactly 12288 packets, the counter restarts at a box
        /// boundary, and counter &gt;&gt; 4 stays at most 65279, which fits the ushort
        /// continuity_counter_ex.
        /// </summary>
        public int maxBlockCount { get { return 0xfffff / (blockCountWithParity * blockLength);} }
        public int maxCounter { get{ return maxBlockCount * blockCountWithParity * blockLength; } }

        Stream stream;
        
        readonly ILogger logger = NullLogger.Instance;
        int counter;
        int droppedPacketCount;

        /// <summary>
        /// data packets writen per box
        /// </summary>
        int dataBoxLength {
            // With the defaults, a box holds 2048 * 5 = 10240 data packets; parity adds another
            // blockLength packets on output.
            get { return blockLength * blockCountWitoutParity; }
        }

        public int desPID{ get; private set; }

        public bool genloss { get; set; }

        /// <summary>
        /// Only this constructor sets a logger; the other one logs nothing.
        /// </summary>
        public LiPacketWriter(Stream stream, int desPID, ILogger logger) : this(stream, desPID, defaultBlockCountWitoutParity, defaultBlockLength) {
            this.logger = logger; 
        }
        Random rnd = new Random();
        /// <summary>
        /// A zero blockCountWitoutParity or blockLength keeps the default, and other values are
        /// used as given. reset must run here because write indexes into the arrays it allocates.
        /// </summary>
        public LiPacketWriter(Stream stream, int desPID, int blockCountWitoutParity, int blockLength) {
            if (blockLength != 0) {
                this.blockLength = blockLength;
            }
            if (blockCountWitoutParity != 0) {
                this.blockCountWitoutParity = blockCountWitoutParity;
            }

            this.stream = stream;
            this.desPID = desPID;

            reset();
        }

        bool isStartOfBox {
            get {
                // True on a fresh writer, and again right after the last slot of a box is filled,
                // since write increments packetIndex before testing it.
                return packetIndex % dataBoxLength == 0;
            }
        }

        public uint packetIndex{ get; private set; }
        public void write(LiPacket packet) {
            // The slot index wraps each box: with the defaults, packetIndex 10245 lands in slot 5
            // of the second box.
            int index = (int)(packetIndex % dataBoxLength);
            dataPackets[index] = packet;

            packetIndex++;
            // flush is called only from here, once the last slot has been filled, so it always
            // sees a full dataPackets array.
            if (isStartOfBox) {
                flush();
            }
        }


        public void reset() {
            // Allocates empty arrays for the next box; any packets held in the current arrays are
            // discarded.
            dataPackets = new LiPacket[dataBoxLength];
            parityPackets = new LiPacket[blockLength];
        }

        void calcParityBlock() {
            // Parity packet i is the XOR of packets i, i + blockLength, i + 2 * blockLength and so
            // on, one from each block. With the defaults, parity 3 covers slots 3, 2051, 4099,
            // 6147 and 8195. By XOR, any single missing member of such a column equals the XOR of
            // the others with the parity.
            for (int i = 0; i < blockLength; i++) {
                //xor all packets in a block
                //first packet can not be empty to proceed
                byte[] parityBuffer = (byte[])dataPackets[i].buffer.Clone();
                for (int j = 1; j < blockCountWitoutParity; j++) {
                    // xorBuffer walks the length of parityBuffer, so every buffer in the column
                    // must be at least as long as the first.
                    LiUtil.xorBuffer(parityBuffer, dataPackets[j * blockLength + i].buffer);
                }
                parityPackets[i] = new LiPacket(parityBuffer);
            }
        }

        void flush() {
            //Aggregate Data Packets
            calcParityBlock();
            // Data packets go out in slot order and then the parity packets, so each box writes
            // dataBoxLength + blockLength transport packets (12288 with the defaults).
            foreach (var packet in dataPackets) {
                writePacket(packet);
            }

            //Add Parity Block
            foreach (var packet in parityPackets) {
                writePacket(packet);
            }
            reset();
        }

        void writePacket(LiPacket packet) {
            // The counter is split: its low 4 bits go into the transport header's
            // continuity_counter and the remaining bits into continuity_counter_ex. A counter of
            // 1000 gives 8 and 62.
            packet.continuity_counter_ex = (ushort)(counter >> 4);
            TsPacket tsPacket = new TsPacket(false);
            tsPacket.PID = desPID;
            tsPacket.contains_payload = true;
            // The payload setter requires exactly 184 bytes, so a packet buffer of any other
            // length throws ArgumentException here.
            tsPacket.payload = packet.buffer;

            tsPacket.continuity_counter = counter;

            // With genloss on, each packet is skipped with a chance of 1 in blockLength * 3 (1 in
            // 6144 by default). The counter still advances, which leaves a gap in the continuity
            // values.
            if (genloss && rnd.Next(blockLength*3) == 0)
            {
                droppedPacketCount++;
                logger.LogInformation("Counter {0} has been dropped for test. Total: {1} ", counter, droppedPacketCount);
            }
            else
            {
                stream.Write(tsPacket.buffer, 0, tsPacket.buffer.Length);
            }

            counter++;
            if (counter >= maxCounter) {
                counter = 0;
            }
        }
        public void Dispose() {
            //Fill last Box with emptypackets
            while (!isStartOfBox) {
                LiPacket emptyPacket = new LiPacket();
                emptyPacket.payloadType = LiPacketPayloadType.empty;
                write(emptyPacket);
            }
            stream.Flush();

            // packetIndex includes the padding, so these counts cover whole boxes.
            ulong blockCount = packetIndex / (ulong)blockLength;
            ulong boxCount = packetIndex / (ulong)dataBoxLength;

            logger.LogInformation("\nWriting Packet has finished.");
            logger.LogInformation("Settings: BlockCount: {0}, BlockLength: {1}, BoxLength: {2} ",
                    blockCountWitoutParity, blockLength, blockCountWithParity * blockLength
                );
            logger.LogInformation("Written Data: PacketCount: {0}, BlockCount: {1}, BoxCount: {2}",
                packetIndex,
                blockCount,
                boxCount
            );
            // The percentage uses integer division, so with six blocks per box it logs 16.
            logger.LogInformation("Written Parity: PacketCount: {0} ({1}%) ",
                boxCount * (ulong)blockLength,
                100 / blockCountWithParity
            );
            logger.LogInformation("Dropped TsPacketCount: {0} ", droppedPacketCount);
        }
    }
}
