/*
 * Tests the app's content API against catalogs served by LocalHttpServer. The tests compare local
 * packages with a catalog in each remote view mode, download a package and see it served on the
 * content port, stop and cancel a download that stays unfinished, and delete items. Like AppTests,
 * they run in the "app" collection, one LiApp at a time. Folders under the program's destination
 * folder in the temp "home" are what the API lists under /bpacks.
 */
using System.Text.Json;
using Xunit;

namespace Meltalor.Tests;

[Collection("app")]
public class ContentTests
{
    /// <summary>
    /// Walks up five folders from the test output folder to reach stubs/catalog.
    /// </summary>
    static readonly string CatalogFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/catalog"));

    /// <summary>
    /// Matches by the remote entry's name when there is one, else the local entry's; Single throws
    /// if no item or more than one matches.
    /// </summary>
    static JsonElement Item(JsonElement contentItem, string name) =>
        contentItem.GetProperty("items").EnumerateArray().Single(x => (x.GetProperty("remoteEntry").ValueKind != JsonValueKind.Null ? x.GetProperty("remoteEntry") : x.GetProperty("localEntry")).GetProperty("name").GetString() == name);

    static Task<JsonElement> List(AppHost host, string remoteUrl, string mode, string path = "/bpacks") =>
        host.Call("getContentItem", new { path, remoteUrl, remoteViewMode = mode });

    /// <summary>
    /// Polls up to 100 times, 100 ms apart, then asserts once more, so a timeout fails with the
    /// condition still false.
    /// </summary>
    static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public async Task GetContentItem_ComparesLocalPackagesWithCatalog()
    {
        using var catalog = new LocalHttpServer(CatalogFolder);
        using var host = new AppHost();
        var catalogUrl = catalog.Address + "catalog.json";
        Packages.Make(Path.Combine(host.Temp.Path, "home", AppHost.DestinationFolderName, "bpacks"), "old", "Old news");

        // "none" doesn't touch the catalog, so remoteEntry is null and the local package counts as
        // local only.
        var none = await List(host, catalogUrl, "none");
        Assert.Equal(JsonValueKind.Null, none.GetProperty("remoteEntry").ValueKind);
        Assert.Equal("localIsOnlyAvailable", Item(none, "old").GetProperty("syncState").GetString());
        // "cacheOnly" before any fetch has nothing cached, so there is still no remote entry.
        Assert.Equal(JsonValueKind.Null, (await List(host, catalogUrl, "cacheOnly")).GetProperty("remoteEntry").ValueKind);

        // "cacheAndFetch" reads the catalog; the later cacheOnly call then finds a remote entry,
        // which shows the fetched catalog is kept.
        var fetched = await List(host, catalogUrl, "cacheAndFetch");
        var news = Item(fetched, "news");
        Assert.Equal("remoteIsNewer", news.GetProperty("syncState").GetString());
        // The meta file's size is read from disk rather than fixed, so the expected total follows
        // that file's content.
        Assert.Equal(394 + new FileInfo(Path.Combine(CatalogFolder, "news", "bpack_meta.json")).Length, news.GetProperty("remoteDiffSize").GetInt64());
        Assert.Equal("Daily news", news.GetProperty("remoteEntry").GetProperty("contentInfo").GetProperty("title").GetString());
        Assert.Equal("remoteIsNewer", Item(fetched, "old").GetProperty("syncState").GetString());
        Assert.NotEqual(JsonValueKind.Null, (await List(host, catalogUrl, "cacheOnly")).GetProperty("remoteEntry").ValueKind);

        // FreePort gives a port that nothing listens on, so the fetch fails and the listing falls
        // back to local only, without an error.
        var unreachable = await List(host, "http://127.0.0.1:" + LocalHttpServer.FreePort() + "/catalog.json", "cacheAndFetch");
        Assert.Equal(JsonValueKind.Null, unreachable.GetProperty("remoteEntry").ValueKind);
        Assert.Equal("localIsOnlyAvailable", Item(unreachable, "old").GetProperty("syncState").GetString());
    }

    [Fact]
    public async Task SyncDownload_FetchesPackageThatContentServerShows()
    {
        using var catalog = new LocalHttpServer(CatalogFolder);
        using var tracker = new LocalHttpServer();
        using var host = new AppHost();
        // Points the app's tracker at a local server, so the download event it sends can be seen
        // in the requests.
        host.App.BackpackTracker.EndPoint = tracker.Address + "mp/collect";
        host.App.BackpackTracker.IsEnabled = true;
        var catalogUrl = catalog.Address + "catalog.json";
        var package = Path.Combine(host.Temp.Path, "home", AppHost.DestinationFolderName, "bpacks", "news");

        // The catalog is fetched by a listing first, before syncDowload is asked for the package.
        await List(host, catalogUrl, "cacheAndFetch");
        await host.Call("syncDowload", new { path = "/bpacks/news", remoteUrl = catalogUrl });
        // syncDowload answers before the download ends, so the test waits until both files exist.
        await WaitFor(() => File.Exists(Path.Combine(package, "news.bpack")) && File.Exists(Path.Combine(package, "bpack_meta.json")));

        Assert.Equal(File.ReadAllBytes(Path.Combine(CatalogFolder, "news", "news.bpack")), File.ReadAllBytes(Path.Combine(package, "news.bpack")));
        await WaitFor(() => tracker.Requests.Any(x => x.Body.Contains("\"file_download_completed\"")));
        // refreshStorage makes the next listing read the folder again, so the downloaded package
        // is compared as "same".
        await host.Call("refreshStorage");
        var item = Item(await List(host, catalogUrl, "cacheAndFetch"), "news");
        Assert.Equal("same", item.GetProperty("syncState").GetString());
        var startPage = item.GetProperty("localEntry").GetProperty("contentInfo").GetProperty("startPagePath").GetString();
        Assert.Equal("news.bpack/index.html", startPage);

        // The content server runs on its own port, given in appFeatures, and serves the start page
        // from inside the bpack.
        var contentPort = (await host.Call("appFeatures")).GetProperty("contentPortNumber").GetInt32();
        var page = await new HttpClient().GetStringAsync($"http://127.0.0.1:{contentPort}/bpacks/news/{startPage}");
        Assert.Contains("<h1>Daily news</h1>", page);
    }

    [Fact]
    public async Task SyncStopAndCancel_StopAndDropRunningDownload()
    {
        var temp = new TempFolder();
        var www = temp.Sub("www");
        File.WriteAllText(Path.Combine(www, "catalog.json"), "{\"bpacks\":[{\"id\":\"slow\",\"uri\":\"slow/bpack_meta.json\"}]}");
        File.WriteAllText(Path.Combine(temp.Sub("www/slow"), "bpack_meta.json"), "{\"name\":\"slow\",\"entries\":[{\"name\":\"hang.bpack\",\"size\":1000000}]}");
        using var catalog = new LocalHttpServer(www);
        using var host = new AppHost(temp);
        var catalogUrl = catalog.Address + "catalog.json";
        // The unfinished download is written under a ".downloading" name; the test waits until
        // 1000 bytes of it exist.
        var partial = Path.Combine(temp.Path, "home", AppHost.DestinationFolderName, "bpacks", "slow", "hang.bpack.downloading");

        await List(host, catalogUrl, "cacheAndFetch");
        await host.Call("syncDowload", new { path = "/bpacks/slow", remoteUrl = catalogUrl });
        await WaitFor(() => File.Exists(partial) && new FileInfo(partial).Length == 1000);
        await host.Call("refreshStorage");
        var downloading = Item(await List(host, catalogUrl, "none", "/bpacks/slow"), "hang.bpack");
        // The running download shows in the local item's downloadStatus.
        Assert.Equal(1, downloading.GetProperty("downloadStatus").GetProperty("State").GetInt32());

        await host.Call("syncStop", new { path = "/bpacks/slow/hang.bpack" });
        await host.Call("refreshStorage");
        var stopped = Item(await List(host, catalogUrl, "none", "/bpacks/slow"), "hang.bpack");
        // Stopping takes effect after the call answers, so the listing is polled up to 50 times,
        // 100 ms apart, until State reads 2.
        for (var i = 0; i < 50 && stopped.GetProperty("downloadStatus").GetProperty("State").GetInt32() != 2; i++)
        {
            await Task.Delay(100);
            stopped = Item(await List(host, catalogUrl, "none", "/bpacks/slow"), "hang.bpack");
        }
        Assert.Equal(2, stopped.GetProperty("downloadStatus").GetProperty("State").GetInt32());
        // Stopping keeps the partial file, and syncCancel below deletes it.
        Assert.True(File.Exists(partial));

        await host.Call("syncCancel", new { path = "/bpacks/slow/hang.bpack" });
        // The partial file is gone as soon as syncCancel answers, so no wait is needed here.
        Assert.False(File.Exists(partial));
        await host.Call("refreshStorage");
        Assert.DoesNotContain((await List(host, catalogUrl, "none", "/bpacks/slow")).GetProperty("items").EnumerateArray(),
            x => x.GetProperty("localEntry").GetProperty("name").GetString() == "hang.bpack");
    }

    [Fact]
    public async Task DeleteContentItem_RemovesFileAndFolder()
    {
        using var host = new AppHost();
        var bpacks = Path.Combine(host.Temp.Path, "home", AppHost.DestinationFolderName, "bpacks");
        var package = Packages.Make(bpacks, "old", "Old news");
        // refreshStorage makes the app see the package that was written straight to disk.
        await host.Call("refreshStorage");

        // A single file is deleted by its path inside the package; then the package folder is
        // deleted as a whole.
        await host.Call("deleteContentItem", new { path = "/bpacks/old/old.bpack" });
        Assert.False(File.Exists(Path.Combine(package, "old.bpack")));

        await host.Call("deleteContentItem", new { path = "/bpacks/old" });
        Assert.False(Directory.Exists(package));
        await WaitFor(() => Directory.GetFileSystemEntries(bpacks).Length == 0);

        // Nothing exists at this path, so the app answers with an error, which Call throws with
        // the app's message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call("deleteContentItem", new { path = "/bpacks/none" }));
        Assert.StartsWith("Nothing found to delete!", error.Message);
    }
}
