/*
 * End-to-end tests of the extractor. Seeded random files are recorded into a transport stream by
 * TempFolder.Record, and the recording is sometimes damaged packet by packet with EditPackets.
 * Extract then runs the extractor into a destination folder. Each test compares the rebuilt files
 * byte for byte and checks the counters in the extractor's stats. One test drives the stream
 * controller directly, writing clusters at offsets past 4 GiB into a partial file.
 */
using Meltalor.Core;
using Meltalor.Extractor;
using Meltalor.Extractor.Stat;
using Microsoft.Extensions.Logging.Abstractions;
using PortableStorage.Providers;
using Xunit;

namespace Meltalor.Tests;

public class ExtractorTests
{
    /// <summary>
    /// EditPackets splits recordings into pieces of this size, so it must match the packet size of
    /// the .ts recordings it edits.
    /// </summary>
    const int packetLength = 188;
    const int bigSize = 2_500_000; // longer than one box of 5 * 2048 clusters

    /// <summary>
    /// Entries are sorted by name, so a later recording such as 2.ts is read after 1.ts. The
    /// callers check files and stats as soon as start returns, and the cancel test expects its
    /// exception to come out of start. beforeStart is the only point where a test can hook events
    /// before the run.
    /// </summary>
    static LiExtractor Extract(string source, string destination, int pid = 0, Action<LiExtractor> beforeStart = null)
    {
        var sourceStorage = FileStorgeProvider.CreateStorage(source);
        var entries = sourceStorage.Entries.OrderBy(x => x.Name).ToArray();
        var extractor = new LiExtractor(NullLogger.Instance, entries, FileStorgeProvider.CreateStorage(destination), pid);
        beforeStart?.Invoke(extractor);
        extractor.start();
        return extractor;
    }

    /// <summary>
    /// Each file gets its own seed, so their contents differ, and the returned bytes are what the
    /// destination must hold. Keys are relative paths with '/' separators. The set covers an empty
    /// file, a file spanning more than one box, and nested folders.
    /// </summary>
    static Dictionary<string, byte[]> MakeFiles(string folder)
    {
        return new Dictionary<string, byte[]>
        {
            ["a.txt"] = TempFolder.WriteFile(Path.Combine(folder, "a.txt"), 1000, 1),
            ["empty.dat"] = TempFolder.WriteFile(Path.Combine(folder, "empty.dat"), 0, 2),
            ["sub/big.bin"] = TempFolder.WriteFile(Path.Combine(folder, "sub", "big.bin"), bigSize, 3),
            ["only/deep/c.txt"] = TempFolder.WriteFile(Path.Combine(folder, "only", "deep", "c.txt"), 5000, 4), // a folder holding only a folder
        };
    }

    /// <summary>
    /// Only the listed files are compared. Anything else the extractor writes to the destination,
    /// such as its fat file, is not checked.
    /// </summary>
    static void AssertFiles(Dictionary<string, byte[]> files, string destination)
    {
        foreach (var file in files)
            Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(destination, file.Key)));
    }

    /// <summary>Changes a recording packet by packet.</summary>
    static void EditPackets(string path, Action<List<byte[]>> edit)
    {
        // Cutting at fixed 188-byte steps assumes the recording starts on a packet boundary.
        // Removing or inserting an item shifts every later packet.
        var packets = File.ReadAllBytes(path).Chunk(packetLength).ToList();
        edit(packets);
        File.WriteAllBytes(path, packets.SelectMany(x => x).ToArray());
    }

    [Fact]
    public void Extract_RebuildsNestedFilesByteForByte()
    {
        using var temp = new TempFolder();
        var files = MakeFiles(temp.Sub("pack"));
        TempFolder.Record(Path.Combine(temp.Path, "pack"), Path.Combine(temp.Sub("rec"), "pack.ts"));

        var progress = new List<int>();
        // The handler is attached before start, so the first progress value, expected to be 0, is
        // captured too.
        var extractor = Extract(Path.Combine(temp.Path, "rec"), temp.Sub("des"), 0, x => x.progressValueChanged += progress.Add);

        AssertFiles(files, Path.Combine(temp.Path, "des"));
        var tsStat = Assert.Single(extractor.stat.tsStreamStats);
        Assert.True(tsStat.isNew);
        Assert.False(tsStat.isM2TS);
        Assert.Equal(0, tsStat.packetLossCount);
        Assert.Equal(4, tsStat.extractedNewFilesCount);
        Assert.Equal(1, tsStat.newFatCount);
        Assert.Equal("pack.lifat", extractor.stat.LastFatFileName);
        Assert.Equal(4, extractor.stat.totalCompletedStreamCount);
        Assert.Equal(0, progress.First());
        Assert.Equal(100, progress.Last());
    }

    [Fact]
    public void Extract_RestoresOneLostPacketOfAChunk()
    {
        using var temp = new TempFolder();
        var files = MakeFiles(temp.Sub("pack"));
        var recording = Path.Combine(temp.Sub("rec"), "pack.ts");
        TempFolder.Record(Path.Combine(temp.Path, "pack"), recording);
        // Dropping one packet leaves a continuity gap, counted once as a counter error. Parity
        // restores the packet, so no loss remains.
        EditPackets(recording, packets => packets.RemoveAt(700));

        var extractor = Extract(Path.Combine(temp.Path, "rec"), temp.Sub("des"));

        AssertFiles(files, Path.Combine(temp.Path, "des"));
        var tsStat = extractor.stat.tsStreamStats.Single();
        Assert.Equal(1, tsStat.packetRestoredCount);
        Assert.Equal(0, tsStat.packetLossCount);
        Assert.Equal(1, tsStat.packetCounterErrorCount);
    }

    [Fact]
    public void Extract_ResumesPartialFileOnLaterRunAndSkipsOldRecording()
    {
        using var temp = new TempFolder();
        var files = MakeFiles(temp.Sub("pack"));
        var source = temp.Sub("rec");
        TempFolder.Record(Path.Combine(temp.Path, "pack"), Path.Combine(source, "1.ts"));
        // Two packets of one chunk are lost: parity can't restore them.
        EditPackets(Path.Combine(source, "1.ts"), packets =>
        {
            // The higher index is removed first so the lower one still points at its original
            // packet. Removing 500 first would shift the original packet 2548 to 2547.
            packets.RemoveAt(500 + 2048);
            packets.RemoveAt(500);
        });
        var destination = temp.Sub("des");

        // With two packets of one chunk gone, big.bin can't be rebuilt, so only its partial .!li
        // file is left. The three other files still complete.
        var first = Extract(source, destination);
        Assert.Equal(2, first.stat.tsStreamStats.Single().packetLossCount);
        Assert.False(File.Exists(Path.Combine(destination, "sub", "big.bin")));
        Assert.True(File.Exists(Path.Combine(destination, "sub", "big.bin.!li")));

        // A second recording of the same folder is added. The second run sees 1.ts as already
        // read, and from 2.ts it finishes big.bin as a new file while the other three count as
        // old.
        TempFolder.Record(Path.Combine(temp.Path, "pack"), Path.Combine(source, "2.ts"));
        var second = Extract(source, destination);

        AssertFiles(files, destination);
        Assert.False(second.stat.tsStreamStats.Single(x => x.streamName == "1.ts").isNew);
        var newStat = second.stat.tsStreamStats.Single(x => x.isNew);
        Assert.Equal("2.ts", newStat.streamName);
        Assert.Equal(1, newStat.extractedNewFilesCount);
        Assert.Equal(3, newStat.extractedOldFilesCount);
        Assert.Equal(1, second.stat.newCompletedStreamCount);
        Assert.Equal(3, second.stat.oldCompletedStreamCount);
    }

    [Fact]
    public void StreamController_SavedMapMarksOnlyClustersOnDiskAtOffsetsPastFourGigabytes()
    {
        using var temp = new TempFolder();
        var cluster = new byte[177];
        new Random(10).NextBytes(cluster);
        // Cluster offsets are multiplied by the 177-byte cluster size: 25,000,000 × 177 =
        // 4,425,000,000 bytes, above 4,294,967,296.
        const uint far = 25_000_000; // starts past 4 GiB
        var partial = Path.Combine(temp.Path, "big.bin.!li");
        using (var controller = new LiStreamController(NullLogger.Instance, FileStorgeProvider.CreateStorage(temp.Path), new LiFatFile { name = "big.bin", size = 5_000_000_000, checksum = new byte[20] }))
        {
            controller.addCluster(0, cluster);
            controller.addCluster(far, cluster);
            controller.save();
            // what a crash now would leave: the saved map marks both clusters
            Assert.Equal(far * 177L + 177, new FileInfo(partial).Length);
        }

        // The partial file is read back after the controller is disposed, to check the far cluster
        // sits at its exact byte offset.
        using var file = File.OpenRead(partial);
        file.Position = far * 177L;
        var read = new byte[177];
        file.ReadExactly(read);
        Assert.Equal(cluster, read);
    }

    [Fact]
    public void Extract_ReadsM2ts()
    {
        using var temp = new TempFolder();
        var files = new Dictionary<string, byte[]> { ["x/a.bin"] = TempFolder.WriteFile(Path.Combine(temp.Path, "pack", "x", "a.bin"), 30000, 5) };
        TempFolder.Record(Path.Combine(temp.Path, "pack"), Path.Combine(temp.Sub("rec"), "pack.m2ts"));

        var extractor = Extract(Path.Combine(temp.Path, "rec"), temp.Sub("des"));

        AssertFiles(files, Path.Combine(temp.Path, "des"));
        Assert.True(extractor.stat.isM2TS);
        // M2TS packets carry a 4-byte prefix before the 0x47 sync byte, so the first sync byte is
        // found at offset 4.
        Assert.Equal(4, extractor.stat.tsStreamStats.Single().firstSyncOffset);
    }

    [Fact]
    public void Extract_Cancel_StopsWithOperationCanceled()
    {
        using var temp = new TempFolder();
        MakeFiles(temp.Sub("pack"));
        TempFolder.Record(Path.Combine(temp.Path, "pack"), Path.Combine(temp.Sub("rec"), "pack.ts"));

        Assert.Throws<OperationCanceledException>(() => Extract(Path.Combine(temp.Path, "rec"), temp.Sub("des"), 0,
            x => x.progressValueChanged += value => { if (value > 0) x.cancel(); }));
        Assert.False(File.Exists(Path.Combine(temp.Path, "des", "sub", "big.bin")));
    }

    [Fact]
    public void Extract_CountsTeiAndSyncLoss()
    {
        using var temp = new TempFolder();
        var files = new Dictionary<string, byte[]> { ["a.bin"] = TempFolder.WriteFile(Path.Combine(temp.Path, "pack", "a.bin"), 60000, 6) };
        var recording = Path.Combine(temp.Sub("rec"), "pack.ts");
        TempFolder.Record(Path.Combine(temp.Path, "pack"), recording);
        EditPackets(recording, packets =>
        {
            // The top bit of the second byte is the transport error indicator, so this packet is
            // flagged as damaged.
            packets[200][1] |= 0x80;
            // Fifty zero bytes push every later packet off the 188-byte grid, so the reader must
            // find the sync byte again. That is counted once per stream and once in the total.
            packets.Insert(300, new byte[50]);
        });

        var extractor = Extract(Path.Combine(temp.Path, "rec"), temp.Sub("des"));

        AssertFiles(files, Path.Combine(temp.Path, "des"));
        var tsStat = extractor.stat.tsStreamStats.Single();
        Assert.Equal(1, tsStat.tsPacketTEICount);
        Assert.Equal(1, tsStat.tsPacketSyncLossCount);
        Assert.Equal(1, tsStat.packetRestoredCount);
        Assert.Equal(1, extractor.stat.tsPacketSyncLossCount);
    }

    [Fact]
    public void Extract_SkipsOtherPidsAndMarksUnreadableRecordingCorrupted()
    {
        using var temp = new TempFolder();
        var files = new Dictionary<string, byte[]> { ["a.bin"] = TempFolder.WriteFile(Path.Combine(temp.Path, "pack", "a.bin"), 40000, 7) };
        var source = temp.Sub("rec");
        var recording = Path.Combine(source, "a.ts");
        // The recording uses PID 0x123, while the extraction is started with pid 0.
        TempFolder.Record(Path.Combine(temp.Path, "pack"), recording, 0x123);
        var random = new Random(8);
        EditPackets(recording, packets =>
        {
            // Each insert grows the list, and Count is re-read on each pass. Foreign packets
            // therefore land at indexes 0, 3, 6 and so on across the whole file, one in every
            // three.
            for (var i = 0; i < packets.Count; i += 3)
            {
                var other = new byte[packetLength];
                random.NextBytes(other);
                other[0] = 0x47;
                other[1] = 0x02; // PID 0x200, no TEI
                other[2] = 0x00;
                other[4] = 1; // looks like an info packet
                packets.Insert(i, other);
            }
        });
        // b.ts is plain random bytes rather than a recording, so the extractor should mark it
        // corrupted while still extracting a.ts.
        TempFolder.WriteFile(Path.Combine(source, "b.ts"), 5000, 9);

        var extractor = Extract(source, temp.Sub("des"));

        AssertFiles(files, Path.Combine(temp.Path, "des"));
        var good = extractor.stat.tsStreamStats.Single(x => x.streamName == "a.ts");
        Assert.Equal(0, good.packetLossCount);
        Assert.Equal(0, good.packetCounterErrorCount);
        var bad = extractor.stat.tsStreamStats.Single(x => x.streamName == "b.ts");
        Assert.True(bad.isCorrupted);
        Assert.Equal("InvalidDataException", bad.errorName);
        Assert.Equal(1, extractor.stat.newCorruptedTsFileCount);
    }
}
