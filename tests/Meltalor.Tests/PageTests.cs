/*
 * Drives the app's web page from a headless Chromium over the DevTools protocol. The browser is
 * launched with a debugging port, its page's WebSocket is found through the /json/list endpoint,
 * and script expressions are evaluated with their promises awaited. The page test waits for the
 * page to be ready, then picks source and destination folders and runs an extraction. Finally it
 * lists a served catalog and fetches the package page linked from it.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Meltalor.Tests;

/// <summary>Debian's headless Chromium, driven over its DevTools protocol.</summary>
public sealed class HeadlessChromium : IDisposable
{
    private readonly Process _process;
    private readonly TempFolder _profile = new();
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// Each request carries the next id, and Evaluate waits for the answer bearing that id.
    /// </summary>
    private int _id;

    public HeadlessChromium(string url)
    {
        var port = LocalHttpServer.FreePort();
        _process = Process.Start(new ProcessStartInfo("/usr/bin/chromium",
            $"--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync --user-data-dir={_profile.Path} --remote-debugging-port={port} {url}")
        { RedirectStandardError = true, RedirectStandardOutput = true })!;
        using var http = new HttpClient();
        // Retries every 100 ms while the browser starts. Once i reaches 100 the filter no longer
        // matches, so the last exception propagates out of the constructor.
        for (var i = 0; ; i++)
        {
            try
            {
                var pages = JsonDocument.Parse(http.GetStringAsync($"http://127.0.0.1:{port}/json/list").Result).RootElement;
                var page = pages.EnumerateArray().First(x => x.GetProperty("type").GetString() == "page");
                _socket.ConnectAsync(new Uri(page.GetProperty("webSocketDebuggerUrl").GetString()!), default).Wait();
                return;
            }
            catch when (i < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>Runs a script expression in the page, awaits its promise and returns its value.</summary>
    public async Task<JsonElement> Evaluate(string expression)
    {
        var id = ++_id;
        var request = JsonSerializer.Serialize(new { id, method = "Runtime.evaluate", @params = new { expression, awaitPromise = true, returnByValue = true } });
        await _socket.SendAsync(Encoding.UTF8.GetBytes(request), WebSocketMessageType.Text, true, default);
        // Messages larger than the 1 MiB buffer are assembled across several receives into the
        // MemoryStream.
        var buffer = new byte[1 << 20];
        while (true)
        {
            var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await _socket.ReceiveAsync(buffer, default);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            var root = JsonDocument.Parse(message.ToArray()).RootElement;
            // Protocol events without an id, and answers to other ids, are skipped.
            if (!root.TryGetProperty("id", out var answerId) || answerId.GetInt32() != id)
                continue;
            var value = root.GetProperty("result");
            if (value.TryGetProperty("exceptionDetails", out var exception))
                throw new InvalidOperationException(exception.ToString());
            // A result without a value, such as undefined, comes back as a default JsonElement
            // with kind Undefined. The ready loop in the page test relies on this.
            return value.GetProperty("result").TryGetProperty("value", out var v) ? v : default;
        }
    }

    public void Dispose()
    {
        _socket.Dispose();
        // Kill(true) ends the whole browser process tree. The profile folder is deleted only after
        // the process has exited.
        _process.Kill(true);
        _process.WaitForExit();
        _profile.Dispose();
    }
}

[Collection("app")]
public class PageTests
{
    [Fact]
    public async Task Page_ChoosesFoldersExtractsAndLinksExtractedPackage()
    {
        // The stub catalog is found by walking five folders up from the test binaries.
        using var catalog = new LocalHttpServer(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/catalog")));
        using var host = new AppHost();
        var pack = host.Temp.Sub("pack/bpacks/news");
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/catalog/news")))
            File.Copy(file, Path.Combine(pack, Path.GetFileName(file)));
        var source = host.Temp.Sub("src");
        TempFolder.Record(Path.Combine(host.Temp.Path, "pack"), Path.Combine(source, "rec.ts"));
        var destination = host.Temp.Sub("des");
        using var chromium = new HeadlessChromium(host.Address);

        JsonElement title = default;
        // Until window.ready exists and resolves, the expression yields no string, so the loop
        // polls for up to about ten seconds.
        for (var i = 0; i < 100 && title.ValueKind != JsonValueKind.String; i++)
        {
            await Task.Delay(100);
            title = await chromium.Evaluate("window.ready && window.ready.then(() => document.getElementById('title').textContent)");
        }
        Assert.Equal("Broadcast Receiver", title.GetString());
        Assert.Equal("Ready", (await chromium.Evaluate("document.getElementById('status').textContent")).GetString());
        var buttons = (await chromium.Evaluate("[...document.querySelectorAll('button')].filter(b => b.offsetParent !== null).map(b => b.textContent).join('|')")).GetString()!.Split('|');
        Assert.Contains("Start", buttons);
        Assert.Contains("Send the log by e-mail", buttons);
        Assert.DoesNotContain("Install the newer version", buttons);

        Assert.Equal(source, (await chromium.Evaluate($"browseTo('{source}', 'source').then(chooseFolder).then(() => document.getElementById('sourceName').textContent)")).GetString());
        // The chosen destination is shown with AppHost.DestinationFolderName appended.
        Assert.Equal(destination + "/" + AppHost.DestinationFolderName, (await chromium.Evaluate($"browseTo('{destination}', 'destination').then(chooseFolder).then(() => document.getElementById('destinationName').textContent)")).GetString());
        var log = (await chromium.Evaluate("startExtraction().then(() => document.getElementById('log').textContent)")).GetString();
        Assert.Contains("Extraction has been finished.", log);

        // The doubled braces become {} in the script, so an item without a link yields an
        // undefined href instead of failing.
        var links = await chromium.Evaluate($"document.getElementById('catalog').value = '{catalog.Address}catalog.json'; listContents().then(() => [...document.querySelectorAll('#contents li')].map(li => li.textContent + ' ' + (li.querySelector('a') || {{}}).href))");
        var item = Assert.Single(links.EnumerateArray()).GetString()!;
        Assert.True(item.StartsWith("Daily news [same]"), item);
        // The link is the text after the item's last space.
        var page = await new HttpClient().GetStringAsync(item[(item.LastIndexOf(' ') + 1)..]);
        Assert.Contains("<h1>Daily news</h1>", page);
    }
}
