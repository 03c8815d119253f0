/*
 * End-to-end tests that start the extractor app through AppHost on temp folders and drive it over
 * its JSON API as the page does. They cover reading features and state, choosing a source and
 * destination, extracting a recorded pack, keeping settings across restarts, importing the old XML
 * settings and refusing members to a remote caller. The tests share the "app" collection, which
 * has parallelization off, because LiApp.Current and the environment variables that AppHost sets
 * are process-wide. Each test holds its host in a using, so the app and its temp folder are
 * disposed even when an assertion fails.
 */
using Meltalor.Extractor.App;
using System.Net;
using Xunit;

namespace Meltalor.Tests;

[Collection("app")]
public class AppTests
{
    [Fact]
    public async Task Start_AnswersFeaturesAndStateAndExits()
    {
        using var host = new AppHost();

        // The expected address is host.Address, which AppHost reads from the same features,
        // because AppHost sets the port numbers to 0 instead of a fixed port.
        var features = await host.Call("appFeatures");
        Assert.Equal("Broadcast Receiver", features.GetProperty("title").GetString());
        Assert.Equal(host.Address, features.GetProperty("hostAddressLocal").GetString());
        var state = await host.Call("appState");
        Assert.Equal("Ready", state.GetProperty("statusMessage").GetString());
        // The test's own HttpClient calls over loopback, so the app counts it as local; the remote
        // test below checks the opposite.
        Assert.True(state.GetProperty("is_localRequest").GetBoolean());
        using var page = await new HttpClient().GetAsync(host.Address);
        Assert.Contains("<html", await page.Content.ReadAsStringAsync());

        // exit answers first. waitForExit then runs on a worker and is bounded to five seconds, so
        // a hang fails the test instead of blocking it.
        await host.Call("exit");
        await Task.Run(host.Provider.waitForExit).WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Extract_FromSourceFolderIntoDestination()
    {
        using var host = new AppHost();
        using var desktop = new DesktopRecorder(host.Temp);

        // With autoLaunchContentsExplorer on, the single desktop call checked at the end is
        // expected.
        await host.Call("set_userSettings", new { value = "{\"autoFindSource\":false,\"autoLaunchContentsExplorer\":true}" });
        var file = await host.ChooseRecordedSourceAndDestination();
        await host.Call("start");
        // WaitForExtraction polls appState 100 ms apart, up to 300 times, and always waits at
        // least once, so a run that hasn't yet flagged itself as extracting isn't taken as
        // finished.
        await host.WaitForExtraction();

        var destination = host.DestinationPath;
        Assert.Equal(file, File.ReadAllBytes(Path.Combine(destination, "a.bin")));
        var status = await host.Call("getExtractionStatus", new { logPosition = "" });
        Assert.Contains("Extraction has been finished.", status.GetProperty("log").GetString());
        // Both the log's stat and the summary count the one file of the recorded pack as newly
        // extracted.
        Assert.Equal(1, status.GetProperty("stat").GetProperty("newCompletedStreamCount").GetInt32());
        var summary = await host.Call("statSummary");
        Assert.Equal(1, summary.GetProperty("tsStreamStats")[0].GetProperty("extractedNewFilesCount").GetInt32());
        Assert.Equal(100, (await host.Call("appState")).GetProperty("progressValue").GetInt32());
        // Exactly one desktop call is expected: opening the destination folder.
        Assert.Equal($"xdg-open {destination}", Assert.Single(await desktop.WaitForCalls(1)));
    }

    [Fact]
    public async Task SelectSourceAuto_TakesTheDriveWithRecordingsAndStartExtractsThem()
    {
        using var host = new AppHost();
        var drive = host.Temp.Sub("media/usb");
        var file = TempFolder.WriteFile(Path.Combine(host.Temp.Path, "pack", "a.bin"), 50000, 1);
        TempFolder.Record(Path.Combine(host.Temp.Path, "pack"), Path.Combine(drive, "rec.ts")); // its name doesn't mention the program

        // selectSourceAuto gets no path and must pick the drive under the media root that holds a
        // recording; sourceName then reads back as that drive.
        await host.Call("selectSourceAuto");
        Assert.Equal(drive, (await host.Call("appState")).GetProperty("sourceName").GetString());
        await host.Call("start");
        await host.WaitForExtraction();
        // With no destination chosen, extraction goes to the program's folder under the temp
        // "home" that MELTALOR_DESTINATION points at.
        Assert.Equal(file, File.ReadAllBytes(Path.Combine(host.Temp.Path, "home", AppHost.DestinationFolderName, "a.bin")));
    }

    [Fact]
    public async Task Settings_KeptInSettingsJsonAcrossStarts()
    {
        using var host = new AppHost();

        // autoFindSource is off, so the source chosen by path afterwards is kept rather than
        // replaced by a search.
        await host.Call("set_userSettings", new { value = "{\"autoDeleteSourceFiles\":true,\"autoFindSource\":false,\"cultureName\":\"en\"}" });
        var file = await host.ChooseRecordedSourceAndDestination();
        // Restart disposes the app and starts a new one on the same settings folder, so everything
        // read back comes from what the first instance stored.
        host.Restart();

        var settings = await host.Call("get_userSettings");
        Assert.True(settings.GetProperty("autoDeleteSourceFiles").GetBoolean());
        Assert.Equal("en", settings.GetProperty("cultureName").GetString());
        var state = await host.Call("appState");
        // The source and destination chosen before the restart are kept; the destination reads
        // back with the program's folder appended to "des".
        Assert.Equal(Path.Combine(host.Temp.Path, "src"), state.GetProperty("sourceName").GetString());
        Assert.Equal(host.DestinationPath, state.GetProperty("destinationName").GetString());
        await host.Call("start");
        await host.WaitForExtraction();
        Assert.Equal(file, File.ReadAllBytes(Path.Combine(host.DestinationPath, "a.bin")));
    }

    [Fact]
    public async Task Settings_OldSettingsXmlIsReadOnce()
    {
        // The temp folder is made first and passed to AppHost, so settings.xml exists before the
        // app's first start reads it.
        var temp = new TempFolder();
        var xmlPath = Path.Combine(temp.Sub("settings"), "settings.xml");
        File.WriteAllText(xmlPath, "<liSettings autoLaunchContentsExplorer=\"true\" cultureName=\"de\" track_missed=\"3\" />");
        using var host = new AppHost(temp);

        var settings = await host.Call("get_userSettings");
        Assert.True(settings.GetProperty("autoLaunchContentsExplorer").GetBoolean());
        Assert.Equal("de", settings.GetProperty("cultureName").GetString());

        // After the first import, the XML is not read again, so editing it and restarting leaves
        // the culture at "de".
        File.WriteAllText(xmlPath, "<liSettings autoLaunchContentsExplorer=\"false\" cultureName=\"fr\" />");
        host.Restart();
        Assert.Equal("de", (await host.Call("get_userSettings")).GetProperty("cultureName").GetString());
    }

    [Fact]
    public async Task RemoteCaller_RefusedWhatTheNetworkChecksGuard()
    {
        using var host = new AppHost();
        // Replacing the loopback address with TestNetwork.OtherAddress reaches the same server as
        // a non-local caller.
        var remote = host.Address.Replace("127.0.0.1", TestNetwork.OtherAddress);

        // An empty package named after the program in the destination's Updates folder is what
        // checkNewVersion reports as "2.0.0".
        var updates = Path.Combine(host.Temp.Path, "home", AppHost.DestinationFolderName, "Updates");
        Directory.CreateDirectory(updates);
        File.WriteAllText(Path.Combine(updates, LiApp.appName + "-2.0.0.deb"), "");

        await host.Call("set_userSettings", new { value = "{\"broadcastMode\":\"readOnly\"}" });
        // A broadcast mode change restarts the server after the call answers, so the first remote
        // call is retried until it connects.
        var state = await Retry(() => AppHost.Call(remote, "appState"));
        Assert.False(state.GetProperty("is_localRequest").GetBoolean());
        var blocked = await Assert.ThrowsAsync<InvalidOperationException>(() => AppHost.Call(remote, "reportLog"));
        Assert.Equal("This is not available to a remote caller.", blocked.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => AppHost.Call(remote, "statSummary"));
        // Reading the newer version is allowed remotely; only installNewer is refused.
        Assert.Equal("2.0.0", (await AppHost.Call(remote, "checkNewVersion", new { installNewer = false })).GetString());
        Assert.Equal(blocked.Message, (await Assert.ThrowsAsync<InvalidOperationException>(() => AppHost.Call(remote, "checkNewVersion", new { installNewer = true }))).Message);
        Assert.Equal(blocked.Message, (await Assert.ThrowsAsync<InvalidOperationException>(() => AppHost.Call(remote, "syncDowload", new { path = "/bpacks/news", remoteUrl = "http://127.0.0.1:1/catalog.json" }))).Message);

        // Full mode opens statSummary to remote callers, while reportLog stays refused.
        await host.Call("set_userSettings", new { value = "{\"broadcastMode\":\"full\"}" });
        await AppHost.Call(remote, "statSummary");
        await Assert.ThrowsAsync<InvalidOperationException>(() => AppHost.Call(remote, "reportLog"));

        await host.Call("set_userSettings", new { value = "{\"broadcastMode\":\"disabled\"}" });
        await Task.Delay(300); // the server restarts once the call has answered
        // Once broadcasting is disabled, the remote address gets no answer at all, so the call
        // fails at the HTTP level rather than with an API error.
        await Assert.ThrowsAsync<HttpRequestException>(() => AppHost.Call(remote, "appState"));
    }

    /// <summary>
    /// Retries only HttpRequestException, up to 20 retries 100 ms apart; at i = 20 the filter is
    /// false and the exception propagates. Any other exception, such as an API error thrown by
    /// Call, ends it at once.
    /// </summary>
    static async Task<T> Retry<T>(Func<Task<T>> call)
    {
        for (var i = 0; ; i++)
        {
            try { return await call(); }
            catch (HttpRequestException) when (i < 20) { await Task.Delay(100); }
        }
    }
}

/// <summary>
/// Holds the second address that RemoteCaller_RefusedWhatTheNetworkChecksGuard swaps into the host
/// address.
/// </summary>
public static class TestNetwork
{
    /// <summary>
    /// An address that the README's test command puts on the loopback device of the tests' own
    /// network namespace, so that a caller there is not a local one.
    /// </summary>
    public const string OtherAddress = "192.0.2.1";
}
