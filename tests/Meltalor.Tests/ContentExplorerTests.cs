using Ga4.Ga4Tracking;
using Meltalor.ContentExplorer;
using PortableStorage.Providers;
using Xunit;

namespace Meltalor.Tests;

public class ContentExplorerTests
{
    [Fact]
    public void GetContentItem_ListsPackageWithTitleAndStartPageInsideBpack()
    {
        using var temp = new TempFolder();
        Packages.Make(temp.Sub("bpacks"), "news", "Daily news");
        using var explorer = new LiContentExplorer(new LiContentExplorerOptions
        {
            Storage = FileStorgeProvider.CreateStorage(temp.Path),
            DownloadManagerDataPath = "/.meltalor/downloadlist.json",
            Tracker = new Ga4Tracker()
        });

        var item = explorer.getContentItem("/bpacks");

        var package = Assert.Single(item.items);
        Assert.Equal(LiSyncState.localIsOnlyAvailable, package.syncState);
        Assert.Equal("Daily news", package.localEntry.contentInfo.title);
        Assert.Equal("news.bpack/index.html", package.localEntry.contentInfo.startPagePath);
        Assert.Equal("<h1>hello</h1>", explorer.storage.ReadAllText("/bpacks/news/" + package.localEntry.contentInfo.startPagePath));
    }
}
