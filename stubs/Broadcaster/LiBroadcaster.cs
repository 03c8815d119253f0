// Broadcaster stand-in (the real broadcaster is a head-end program that is not part of this
// product): writes a folder's files as one TS or M2TS recording of the broadcast format, the FAT
// stream first, then the files in tree order, with an info packet every infoInterval packets.
using Meltalor.Core;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Meltalor.Broadcaster {
    public static class LiBroadcaster {
        public const int infoInterval = 100;

        public static void Main(string[] args) {
            if (args.Length < 2) {
                Console.WriteLine("usage: Broadcaster <folder> <output.ts|output.m2ts> [--pid N] [--genloss]");
                Environment.Exit(2);
            }
            int pidIndex = Array.IndexOf(args, "--pid");
            int pid = pidIndex != -1 ? int.Parse(args[pidIndex + 1]) : 0x100;
            using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
            using var output = File.Create(args[1]);
            write(args[0], output, pid, args[1].EndsWith(".m2ts", StringComparison.OrdinalIgnoreCase), args.Contains("--genloss"), loggerFactory.CreateLogger("Broadcaster"));
        }

        public static LiFatFolder createFatFolder(DirectoryInfo directory) {
            var folder = new LiFatFolder { name = directory.Name };
            foreach (var file in directory.GetFiles().OrderBy(x => x.Name, StringComparer.Ordinal)) {
                using var stream = file.OpenRead();
                folder.files.Add(new LiFatFile { name = file.Name, size = file.Length, time = file.LastWriteTimeUtc, checksum = SHA1.HashData(stream) });
            }
            foreach (var subDirectory in directory.GetDirectories().OrderBy(x => x.Name, StringComparer.Ordinal)) {
                folder.folders.Add(createFatFolder(subDirectory));
            }
            return folder;
        }

        static IEnumerable<string> getFilePaths(LiFatFolder folder, string path) {
            foreach (var file in folder.files) {
                yield return Path.Combine(path, file.name);
            }
            foreach (var subFolder in folder.folders) {
                foreach (var filePath in getFilePaths(subFolder, Path.Combine(path, subFolder.name))) {
                    yield return filePath;
                }
            }
        }

        public static void write(string folderPath, Stream output, int pid, bool isM2TS, bool genloss, ILogger logger) {
            var fatFolder = createFatFolder(new DirectoryInfo(folderPath));
            var doc = new XDocument(new XElement("liFat"));
            fatFolder.serialize(doc.Root);
            var fatBytes = System.Text.Encoding.UTF8.GetBytes(doc.ToString());
            var descriptor = new LiFatFile { name = fatFolder.name + ".lifat", size = fatBytes.Length, time = DateTime.UtcNow, checksum = SHA1.HashData(fatBytes) };

            var stream = isM2TS ? new M2tsStream(output) : output;
            using var writer = new LiPacketWriter(stream, pid, logger) { genloss = genloss };
            uint clusterNumber = 0;
            long packetCount = 0;
            void writePacket(LiPacket packet) {
                if (packetCount++ % infoInterval == 0) {
                    var info = new LiPacket();
                    info.payloadType = LiPacketPayloadType.info;
                    descriptor.serialize(new MemoryStream(info.buffer, LiPacket.bodyOffset, info.buffer.Length - LiPacket.bodyOffset));
                    writer.write(info);
                    packetCount++;
                }
                writer.write(packet);
            }
            void writeStream(Stream source) {
                var cluster = new LiCluster();
                int length;
                while ((length = source.ReadAtLeast(cluster.buffer, LiCluster.clusterLength, false)) > 0) {
                    Array.Clear(cluster.buffer, length, LiCluster.clusterLength - length);
                    cluster.clusterNumber = clusterNumber++;
                    writePacket(cluster.toPacket());
                }
            }

            writeStream(new MemoryStream(fatBytes));
            foreach (var filePath in getFilePaths(fatFolder, folderPath)) {
                using var file = File.OpenRead(filePath);
                writeStream(file);
            }
        }

        /// <summary>
        /// Puts the 4-byte prefix of M2TS (a packet clock here) before each 188-byte packet.
        /// </summary>
        class M2tsStream : Stream {
            readonly Stream stream;
            uint clock;

            public M2tsStream(Stream stream) {
                this.stream = stream;
            }

            public override void Write(byte[] buffer, int offset, int count) {
                var prefix = BitConverter.GetBytes(clock++);
                Array.Reverse(prefix);
                stream.Write(prefix, 0, prefix.Length);
                stream.Write(buffer, offset, count);
            }

            public override void Flush() => stream.Flush();
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
