using Meltalor.Extractor.App;
using Meltalor.LocalWebServer;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Meltalor.Tests;

/// <summary>Starts the program's LiApp with the Linux provider on temp folders, and calls its API as the page does.</summary>
public sealed class AppHost : IDisposable
{
    private static readonly HttpClient _http = new();
    /// <summary>The folder that the program makes in a destination whose name lacks its name.</summary>
    public static string DestinationFolderName => LiApp.appName + "Files";
    public TempFolder Temp { get; }
    public LiLinuxAppProvider Provider { get; private set; }
    public LiApp App => LiApp.Current!;
    public string Address => App.appFeatures.hostAddressLocal;

    public AppHost(TempFolder temp = null)
    {
        Temp = temp ?? new TempFolder();
        Environment.SetEnvironmentVariable("MELTALOR_SETTINGS_FOLDER", Temp.Sub("settings"));
        Environment.SetEnvironmentVariable("MELTALOR_DESTINATION", Temp.Sub("home"));
        Environment.SetEnvironmentVariable("MELTALOR_MEDIA_ROOT", Temp.Sub("media"));
        LWebServerOptions.DefaultPortNumber = 0;
        LWebServerOptions.DefaultContentPortNumber = 0;
        Provider = new LiLinuxAppProvider();
        LiApp.Init(Provider);
    }

    public static async Task<JsonElement> Call(string address, string member, object args = null)
    {
        using var response = await _http.PostAsJsonAsync(address + "api/" + member, args ?? new { });
        var root = (await response.Content.ReadFromJsonAsync<JsonElement>());
        if (root.TryGetProperty("error", out var error))
            throw new InvalidOperationException(error.GetString());
        return root.GetProperty("result");
    }

    public Task<JsonElement> Call(string member, object args = null) => Call(Address, member, args);

    /// <summary>The folder that the program extracts into once "des" is chosen.</summary>
    public string DestinationPath => Path.Combine(Temp.Path, "des", DestinationFolderName);

    /// <summary>Records a one-file pack into "src", then chooses "src" and "des" by path as the page's folder browser does; returns the file's bytes.</summary>
    public async Task<byte[]> ChooseRecordedSourceAndDestination()
    {
        var file = TempFolder.WriteFile(Path.Combine(Temp.Path, "pack", "a.bin"), 50000, 1);
        TempFolder.Record(Path.Combine(Temp.Path, "pack"), Path.Combine(Temp.Sub("src"), "rec.ts"));
        await Call("selectSource", new { path = Path.Combine(Temp.Path, "src") });
        await Call("selectDestination", new { path = Temp.Sub("des") });
        return file;
    }

    public async Task WaitForExtraction()
    {
        for (var i = 0; i < 300 && (await Call("appState")).GetProperty("is_extracting").GetBoolean() | i == 0; i++)
            await Task.Delay(100);
    }

    public void Restart()
    {
        App.Dispose();
        Provider = new LiLinuxAppProvider();
        LiApp.Init(Provider);
    }

    public void Dispose()
    {
        LiApp.Current?.Dispose();
        Temp.Dispose();
    }
}

[CollectionDefinition("app", DisableParallelization = true)]
public class AppCollection
{
}
