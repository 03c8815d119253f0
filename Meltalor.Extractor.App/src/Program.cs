/*
 * Copies the ports and the tracking endpoint from settings into static defaults before LiApp.Init,
 * because server options and trackers take these defaults when they are created. It then prints
 * the local page address, may open a browser, blocks until exit and disposes the app.
 */
using Ga4.Ga4Tracking;
using Meltalor.LocalWebServer;

namespace Meltalor.Extractor.App;

public static class Program
{
    public static void Main(string[] args)
    {
        // int.Parse throws on a non-numeric setting, which stops startup.
        LWebServerOptions.DefaultPortNumber = int.Parse(LiLinuxAppProvider.GetSetting("PORT", "9790"));
        LWebServerOptions.DefaultContentPortNumber = int.Parse(LiLinuxAppProvider.GetSetting("CONTENT_PORT", "9791"));
        Ga4Tracker.DefaultEndPoint = LiLinuxAppProvider.GetSetting("GA4_ENDPOINT", Ga4Tracker.DefaultEndPoint);

        var provider = new LiLinuxAppProvider();
        LiApp.Init(provider);
        var app = LiApp.Current!;
        Console.WriteLine("Page: " + app.appFeatures.hostAddressLocal);
        if (app.Settings.userSettings.autoLaunchMainWindow && !args.Contains("--no-browser"))
            app.LaunchAppInExternalBrowser();

        provider.waitForExit();
        Thread.Sleep(200); // lets the exit call answer
        app.Dispose();
    }
}
