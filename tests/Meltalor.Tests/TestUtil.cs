using Meltalor.Broadcaster;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Meltalor.Tests;

/// <summary>Temp folders, files and recordings that the tests make.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance creates its own uniquely named folder when constructed.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("meltalor-test-").FullName;

    /// <summary>
    /// The name may hold several levels, such as "pack/bpacks/news". All missing folders are
    /// created.
    /// </summary>
    public string Sub(string name)
    {
        var path = System.IO.Path.Combine(Path, name);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// The same seed always yields the same bytes. The returned array is the expected content for
    /// later comparison.
    /// </summary>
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
        // A recording is written as M2TS only when the output name ends in .m2ts.
        LiBroadcaster.write(folder, stream, pid, output.EndsWith(".m2ts"), false, NullLogger.Instance);
    }

    public void Dispose()
    {
        // Failures while deleting are ignored.
        try { Directory.Delete(Path, true); } catch { }
    }
}

public static class Packages
{
    /// <summary>A package folder: bpack_meta.json naming the title, and a .bpack zip holding index.html.</summary>
    public static string Make(string folder, string id, string title, string page = "<h1>hello</h1>")
    {
        var packageFolder = Path.Combine(folder, id);
        Directory.CreateDirectory(packageFolder);
        var bpackPath = Path.Combine(packageFolder, id + ".bpack");
        using (var zip = System.IO.Compression.ZipFile.Open(bpackPath, System.IO.Compression.ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(zip.CreateEntry("index.html").Open());
            writer.Write(page);
        }
        File.WriteAllText(Path.Combine(packageFolder, "bpack_meta.json"),
            "{\"name\":\"" + id + "\",\"contentInfo\":{\"title\":\"" + title + "\"},\"entries\":[{\"name\":\"" + id + ".bpack\"}]}");
        return packageFolder;
    }
}

/// <summary>An HTTP listener on 127.0.0.1 that records each request and answers 204, or serves a folder's files.</summary>
public sealed class LocalHttpServer : IDisposable
{
    private readonly System.Net.HttpListener _listener = new();
    private readonly string _folder;
    public System.Collections.Concurrent.ConcurrentQueue<(string Url, string UserAgent, string Body)> Requests { get; } = new();
    public string Address { get; }

    public LocalHttpServer(string folder = null)
    {
        _folder = folder;
        // Port 0 lets the system pick a free port, which is released again and then bound by the
        // listener.
        var port = FreePort();
        Address = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Address);
        _listener.Start();
        Task.Run(Serve);
    }

    public static int FreePort()
    {
        var socket = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        socket.Start();
        var port = ((System.Net.IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    private async Task Serve()
    {
        // After Close, GetContextAsync throws, and the loop ends quietly.
        while (_listener.IsListening)
        {
            System.Net.HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); } catch { return; }
            // Each request runs on its own task, so the endless hang.bpack download doesn't hold
            // up other requests.
            _ = Task.Run(() => Handle(context));
        }
    }

    private async Task Handle(System.Net.HttpListenerContext context)
    {
        try
        {
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            Requests.Enqueue((context.Request.Url!.PathAndQuery, context.Request.UserAgent, body));
            var path = _folder == null ? null : Path.Combine(_folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
            // The hang path is checked before any file lookup, so it needs no file on disk.
            if (context.Request.Url.AbsolutePath.EndsWith("/hang.bpack"))
            {
                // a download that never ends, for stop and cancel
                context.Response.ContentLength64 = 1_000_000;
                // Only 1,000 of the announced 1,000,000 bytes are sent, then the response stays
                // open for 20 seconds.
                await context.Response.OutputStream.WriteAsync(new byte[1000]);
                await context.Response.OutputStream.FlushAsync();
                await Task.Delay(20000);
            }
            else if (path != null && File.Exists(path))
            {
                var bytes = File.ReadAllBytes(path);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            else
                context.Response.StatusCode = _folder == null ? 204 : 404;
            context.Response.Close();
        }
        catch
        {
            // the client went away
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>Puts recording scripts for the desktop's programs (xdg-open, xdg-email) first on PATH.</summary>
public sealed class DesktopRecorder : IDisposable
{
    /// <summary>
    /// The PATH at construction is kept so Dispose can put it back.
    /// </summary>
    private readonly string _path = Environment.GetEnvironmentVariable("PATH");
    public string Record { get; }

    public DesktopRecorder(TempFolder temp)
    {
        var bin = temp.Sub("bin");
        Record = Path.Combine(temp.Path, "calls.txt");
        foreach (var name in new[] { "xdg-email", "xdg-open" })
        {
            // Each script appends its own name and arguments, joined by spaces, as one line of the
            // record file. The tests match those lines.
            File.WriteAllText(Path.Combine(bin, name), $"#!/bin/sh\necho {name} \"$@\" >> {Record}\n");
            File.SetUnixFileMode(Path.Combine(bin, name), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        Environment.SetEnvironmentVariable("PATH", bin + ":" + _path);
    }

    public async Task<string[]> WaitForCalls(int count)
    {
        // Polls for up to about five seconds until the file has at least count lines. It then
        // returns whatever has been recorded, possibly fewer lines.
        for (var i = 0; i < 50 && (!File.Exists(Record) || File.ReadAllLines(Record).Length < count); i++)
            await Task.Delay(100);
        return File.Exists(Record) ? File.ReadAllLines(Record) : Array.Empty<string>();
    }

    public void Dispose() => Environment.SetEnvironmentVariable("PATH", _path);
}
