/*
 * Tests LiContentExplorer on its own, over a file storage rooted at a temp folder. One test lists
 * a package made by Packages.Make, reads its start page through the bpack, and checks that a
 * locked package file fails the listing. The other checks that browsing a second catalog drops the
 * connection held to the first.
 */
using Ga4.Ga4Tracking;
using Meltalor.ContentExplorer;
using PortableStorage.Providers;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Meltalor.Tests;

public class ContentExplorerTests
{
    /// <summary>
    /// Because the storage is rooted at the temp folder, explorer paths such as /bpacks map to
    /// folders under it.
    /// </summary>
    static LiContentExplorer Explorer(TempFolder temp) => new(new LiContentExplorerOptions
    {
        Storage = FileStorgeProvider.CreateStorage(temp.Path),
        DownloadManagerDataPath = "/.meltalor/downloadlist.json",
        Tracker = new Ga4Tracker()
    });

    [Fact]
    public void GetContentItem_ListsPackageWithTitleAndStartPageInsideBpack()
    {
        using var temp = new TempFolder();
        var packageFolder = Packages.Make(temp.Sub("bpacks"), "news", "Daily news");
        using var explorer = Explorer(temp);

        var item = explorer.getContentItem("/bpacks");

        var package = Assert.Single(item.items);
        Assert.Equal(LiSyncState.localIsOnlyAvailable, package.syncState);
        Assert.Equal("Daily news", package.localEntry.contentInfo.title);
        Assert.Equal("news.bpack/index.html", package.localEntry.contentInfo.startPagePath);
        // The start page lies inside the news.bpack file, so ReadAllText goes through the package
        // file as if it were a folder.
        Assert.Equal("<h1>hello</h1>", explorer.storage.ReadAllText("/bpacks/news/" + package.localEntry.contentInfo.startPagePath));

        // a file that another program holds can't be read: the listing fails rather than show the package empty
        using (File.Open(Path.Combine(packageFolder, "bpack_meta.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.IsAssignableFrom<IOException>(Assert.ThrowsAny<Exception>(() => explorer.getContentItem("/bpacks")).GetBaseException());
    }

    [Fact]
    public async Task GetContentItem_ReleasesTheCatalogBrowsedBefore()
    {
        using var temp = new TempFolder();
        using var explorer = Explorer(temp);
        // The first catalog is a bare TCP listener, so the test can see when the client closes its
        // connection.
        using var catalog = new TcpListener(IPAddress.Loopback, 0);
        catalog.Start();
        var closed = Task.Run(async () =>
        {
            using var client = await catalog.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[4096];
            var request = "";
            // Reads until the blank line that ends the headers, then answers with a
            // Content-Length, so the client can keep the connection open afterwards.
            while (!request.Contains("\r\n\r\n"))
                request += Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 13\r\n\r\n{\"bpacks\":[]}"));
            return await stream.ReadAsync(buffer) == 0; // the client kept the connection until it was released
        });
        using var other = new LocalHttpServer(temp.Path);

        explorer.getContentItem("/", $"http://127.0.0.1:{((IPEndPoint)catalog.LocalEndpoint).Port}/catalog.json");
        // Browsing a different catalog must release the first one, which ends the listener's
        // pending read with 0 bytes.
        explorer.getContentItem("/", other.Address + "catalog.json");

        // The ten-second bound makes a connection that is never released fail the test instead of
        // hanging it.
        Assert.True(await closed.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
