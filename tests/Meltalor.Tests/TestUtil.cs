using Meltalor.Broadcaster;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Meltalor.Tests;

/// <summary>Temp folders, files and recordings that the tests make.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("meltalor-test-").FullName;

    public string Sub(string name)
    {
        var path = System.IO.Path.Combine(Path, name);
        Directory.CreateDirectory(path);
        return path;
    }

    public static byte[] WriteFile(string path, int size, int seed)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        var bytes = new byte[size];
        new Random(seed).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return bytes;
    }

    public static void Record(string folder, string output, int pid = 0x100)
    {
        using var stream = File.Create(output);
        LiBroadcaster.write(folder, stream, pid, output.EndsWith(".m2ts"), false, NullLogger.Instance);
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch { }
    }
}
