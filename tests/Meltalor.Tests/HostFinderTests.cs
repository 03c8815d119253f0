/*
 * Checks host discovery on the local network in both directions against a running app host. With
 * broadcast mode set, the app is found by a separate finder; with it disabled, the app's
 * discoverHosts call finds that finder instead.
 */
using Meltalor.Extractor.App;
using Xunit;

namespace Meltalor.Tests;

/// <summary>
/// Tests in the "app" collection run one at a time, so their app hosts, environment variables and
/// advertisements don't overlap.
/// </summary>
[Collection("app")]
public class HostFinderTests
{
    /// <summary>
    /// Polls up to 50 times with 100 ms waits, about five seconds, and returns null if no host with
    /// that port appears.
    /// </summary>
    static async Task<LiHostInfo> Find(LiHostFinder finder, int port)
    {
        for (var i = 0; i < 50; i++)
        {
            var host = finder.search().FirstOrDefault(x => x.port == port);
            if (host != null)
                return host;
            await Task.Delay(100);
        }
        return null;
    }

    // The finder keeps one host per address, and every finder here answers from the same addresses, so
    // each step has a single advertiser.
    [Fact]
    public async Task BroadcastMode_AdvertisesServerAndDiscoverHostsFindsOthers()
    {
        using var host = new AppHost();
        var port = new Uri(host.Address).Port;
        using var other = new LiMdnsHostFinder();
        other.init("other", 4321);

        // The settings value is itself a JSON string inside the call's arguments.
        await host.Call("set_userSettings", new { value = "{\"broadcastMode\":\"readOnly\"}" });
        var found = await Find(other, port);
        Assert.NotNull(found);
        Assert.Equal(Environment.MachineName, found.name);
        Assert.Equal($"http://{found.ip}:{port}", found.link);

        await host.Call("set_userSettings", new { value = "{\"broadcastMode\":\"disabled\"}" });
        other.is_discoverable = true;
        var hosts = await host.Call("discoverHosts");
        // discoverHosts is called again every 100 ms, up to 50 times, until the finder on port
        // 4321 shows up.
        for (var i = 0; i < 50 && !hosts.EnumerateArray().Any(x => x.GetProperty("port").GetInt32() == 4321); i++)
        {
            await Task.Delay(100);
            hosts = await host.Call("discoverHosts");
        }
        Assert.Equal("other", hosts.EnumerateArray().Single(x => x.GetProperty("port").GetInt32() == 4321).GetProperty("name").GetString());
    }
}
