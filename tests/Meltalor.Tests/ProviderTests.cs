/*
 * Tests app calls that hand work to outside programs and services. The host starts, updates and
 * stops a stub helper agent, checks versions from an updates folder and from an online JSON file,
 * and passes a log and a folder to desktop programs. Environment variables pointing at the stub
 * agent and a local update server are set before the app host is created and cleared in finally
 * blocks. DesktopRecorder records what the host asks the desktop programs to do.
 */
using Meltalor.Extractor.App;
using System.Diagnostics;
using Xunit;

namespace Meltalor.Tests;

[Collection("app")]
public class ProviderTests
{
    /// <summary>
    /// The built stub agent is found five folders up from the test binaries.
    /// </summary>
    static readonly string JumpAgentPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/JumpAgent/bin/Debug/net10.0/JumpAgent"));

    [Fact]
    public async Task Jump_UpdatesStartsAgentAndTalksThroughPipe()
    {
        var temp = new TempFolder();
        var jump = temp.Sub("jump");
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(JumpAgentPath)!))
            File.Copy(file, Path.Combine(jump, Path.GetFileName(file)));
        var www = temp.Sub("www");
        using (var zip = System.IO.Compression.ZipFile.Open(Path.Combine(www, "jump.zip"), System.IO.Compression.ZipArchiveMode.Create))
            zip.CreateEntry("notes.txt");
        using var server = new LocalHttpServer(www);
        // The advertised agent version 9.0.0 points at the zip served here. The test later checks
        // that the zip's notes.txt was unpacked into the agent's folder.
        File.WriteAllText(Path.Combine(www, "latest.json"), $"{{\"latestVersion\":\"0.1.0\",\"jump_latestVersion\":\"9.0.0\",\"jump_referUrl\":\"{server.Address}jump.zip\"}}");
        // The path points at the copy in the temp folder, so the update unpacks there.
        Environment.SetEnvironmentVariable("MELTALOR_JUMP_PATH", Path.Combine(jump, "JumpAgent"));
        Environment.SetEnvironmentVariable("MELTALOR_UPDATE_URI", server.Address + "latest.json");
        try
        {
            using var host = new AppHost(temp);
            Assert.False((await host.Call("jump_isStarted")).GetBoolean());

            var started = (await host.Call("jump_start")).GetString();
            Assert.True(started.Contains("Starting..."), started);
            Assert.Contains("Downloading version: 9.0.0", started);
            Assert.True(File.Exists(Path.Combine(jump, "notes.txt")));
            // Polls for up to about five seconds for the started agent to report in.
            for (var i = 0; i < 50 && !(await host.Call("jump_isStarted")).GetBoolean(); i++)
                await Task.Delay(100);
            Assert.True((await host.Call("jump_isStarted")).GetBoolean());
            Assert.Contains("Stopping...", (await host.Call("jump_stop")).GetString());
            Assert.False((await host.Call("jump_isStarted")).GetBoolean());
        }
        finally
        {
            // Any agent still running is killed even if an assertion failed, so later tests don't
            // find a leftover process.
            foreach (var process in Process.GetProcessesByName("JumpAgent"))
                process.Kill();
            Environment.SetEnvironmentVariable("MELTALOR_JUMP_PATH", null);
            Environment.SetEnvironmentVariable("MELTALOR_UPDATE_URI", null);
        }
    }

    [Fact]
    public async Task Updates_FromUpdatesFolderAndOnlineJson()
    {
        var temp = new TempFolder();
        File.WriteAllText(Path.Combine(temp.Sub("www"), "latest.json"), "{\"latestVersion\":\"9.1.0\",\"referUrl\":\"http://127.0.0.1/x.deb\"}");
        using var server = new LocalHttpServer(Path.Combine(temp.Path, "www"));
        Environment.SetEnvironmentVariable("MELTALOR_UPDATE_URI", server.Address + "latest.json");
        try
        {
            using var host = new AppHost(temp);
            // Before any file is put in the Updates folder, no newer version is reported.
            Assert.Equal(JsonNull, (await host.Call("checkNewVersion", new { installNewer = false })).ValueKind);

            var updates = Path.Combine(temp.Path, "home", AppHost.DestinationFolderName, "Updates");
            Directory.CreateDirectory(updates);
            // Of these three files, 2.0.0 is reported, not the 3.1.0 one with the .txt extension.
            File.WriteAllText(Path.Combine(updates, LiApp.appName + "-2.0.0.deb"), "");
            File.WriteAllText(Path.Combine(updates, LiApp.appName + "-3.1.0.txt"), "");
            File.WriteAllText(Path.Combine(updates, LiApp.appName + "-0.5.0.deb"), "");
            // The storage is refreshed so the host sees the files just written.
            await host.Call("refreshStorage");
            Assert.Equal("2.0.0", (await host.Call("checkNewVersion", new { installNewer = false })).GetString());
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call("checkNewVersion", new { installNewer = true }));
            Assert.Contains("can't be installed here", error.Message);

            var online = await host.Call("checkNewVersionOnline");
            Assert.Equal("9.1.0", online.GetProperty("latestVersion").GetString());
            Assert.True(online.GetProperty("isNewVersionAvailable").GetBoolean());
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELTALOR_UPDATE_URI", null);
        }
    }

    const System.Text.Json.JsonValueKind JsonNull = System.Text.Json.JsonValueKind.Null;

    [Fact]
    public async Task ReportLogAndExplorer_HandOnToDesktopPrograms()
    {
        var temp = new TempFolder();
        // The recorder is created before the host, so PATH already points at the recording scripts
        // when the host starts.
        using var desktop = new DesktopRecorder(temp);
        using var host = new AppHost(temp);
        var destination = Path.Combine(temp.Path, "home", AppHost.DestinationFolderName);
        File.WriteAllText(Path.Combine(destination, "log.txt"), "log");
        Packages.Make(Path.Combine(destination, "bpacks"), "news", "News");
        await host.Call("refreshStorage");

        await host.Call("reportLog");
        await host.Call("selectContentItemInExplorer", new { path = "/bpacks/news" });

        // Waits until both calls have been written to the record file.
        var calls = await desktop.WaitForCalls(2);
        Assert.Contains($"xdg-email --subject {LiApp.appName} extraction log --body The extraction log of Broadcast Receiver is attached. --attach {destination}/log.txt support@example.com", calls);
        Assert.Contains($"xdg-open {destination}/bpacks/news", calls);
    }
}
