/*
 * Tests the analytics tracker by pointing it at a LocalHttpServer that records each incoming
 * request, then inspecting the recorded URLs, headers and JSON bodies. Tracker builds a configured
 * Ga4Tracker for a given server, and Event pulls the first entry of a body's events array. Each
 * test creates its own server, so the recorded requests start empty. The tests cover action
 * events, stat reporting with a preceding error event, and both the disabled and
 * unreachable-endpoint cases.
 */
using Ga4.Ga4Tracking;
using Meltalor.Extractor;
using Meltalor.Extractor.Stat;
using System.Text.Json;
using Xunit;

namespace Meltalor.Tests;

public class TrackerTests
{
    /// <summary>
    /// The server address must end in a slash for the request path to come out as /mp/collect.
    /// Passing enabled as false lets a test check that nothing gets posted.
    /// </summary>
    static Ga4Tracker Tracker(LocalHttpServer server, bool enabled = true) => new()
    {
        EndPoint = server.Address + "mp/collect",
        MeasurementId = "G-TEST",
        ApiSecret = "secret",
        ClientId = "client1",
        SessionId = "42",
        IsEnabled = enabled,
        UserAgent = "TestAgent/1.0"
    };

    /// <summary>
    /// Only the first element of events is checked, so each request is expected to carry its event
    /// at index zero.
    /// </summary>
    static JsonElement Event(string body) => JsonDocument.Parse(body).RootElement.GetProperty("events")[0];

    [Fact]
    public async Task TrackAction_PostsMeasurementProtocolJson()
    {
        using var server = new LocalHttpServer();
        var tracker = new ExtractResultTracker(Tracker(server));

        await tracker.TrackAction("start_btn", "Start");

        var request = Assert.Single(server.Requests);
        // The measurement id and API secret travel in the query string rather than the JSON body.
        Assert.Equal("/mp/collect?measurement_id=G-TEST&api_secret=secret", request.Url);
        Assert.Equal("TestAgent/1.0", request.UserAgent);
        var root = JsonDocument.Parse(request.Body).RootElement;
        Assert.Equal("client1", root.GetProperty("client_id").GetString());
        var e = Event(request.Body);
        Assert.Equal("start_btn", e.GetProperty("name").GetString());
        Assert.Equal("action/start_btn", e.GetProperty("params").GetProperty("page_location").GetString());
        Assert.Equal("Start", e.GetProperty("params").GetProperty("page_title").GetString());
        Assert.Equal("42", e.GetProperty("params").GetProperty("session_id").GetString());
    }

    [Fact]
    public async Task TrackStat_SendsErrorsThenStat()
    {
        using var server = new LocalHttpServer();
        var tracker = new ExtractResultTracker(Tracker(server));
        var stat = new LiExtractStat();
        // With 10 of 100 packets lost, the stat event should report 10 %. A 3,000,000-byte stream
        // should appear as 3 in newTsFilesSize.
        stat.tsStreamStats.Add(new LiTsStreamStat { streamName = "a.ts", streamSize = 3_000_000, isNew = true, clusterCount = 90, packetLossCount = 10, packetRestoredCount = 5, tsPacketCount = 100, errorName = "IOException", errorMessage = "bad" });
        stat.recalc(0, 0);

        await tracker.TrackStat(stat);

        var bodies = server.Requests.Select(x => x.Body).ToArray();
        Assert.Equal(2, bodies.Length);
        // The error event must come before the stat event in the recorded order.
        Assert.Equal("exception", Event(bodies[0]).GetProperty("name").GetString());
        Assert.Equal("error/cmd:IOException", Event(bodies[0]).GetProperty("params").GetProperty("page_location").GetString());
        var p = Event(bodies[1]).GetProperty("params");
        Assert.Equal("extract_stat", Event(bodies[1]).GetProperty("name").GetString());
        Assert.Equal(3, p.GetProperty("newTsFilesSize").GetInt64());
        Assert.Equal("TS", p.GetProperty("tsFormat").GetString());
        Assert.Equal("10 %", p.GetProperty("packetLostCountPercent").GetString());
    }

    [Fact]
    public async Task Track_NotEnabledOrFailing()
    {
        using var server = new LocalHttpServer();
        await new ExtractResultTracker(Tracker(server, false)).TrackAction("x");
        await Tracker(server, false).TrackErrorByTag("start", "msg");
        Assert.Empty(server.Requests);

        var failing = Tracker(server);
        // A free port has no listener, so the post fails and the test expects the
        // HttpRequestException to reach the caller.
        failing.EndPoint = "http://127.0.0.1:" + LocalHttpServer.FreePort() + "/mp/collect";
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => failing.TrackErrorByTag("start", "msg"));
    }
}
