/*
 * Implements ILiAppProvider for a Linux desktop. Each path or address is read from a
 * MELTALOR_-prefixed environment variable on every access, falling back to a default under the
 * user's home, the media root or the app folder. Storages are opened straight from local file
 * paths. Shell actions start xdg-open or xdg-email as child processes without waiting on them.
 * exit and waitForExit share one reset event, so the thread that blocks in waitForExit resumes
 * once exit is called.
 */
using Meltalor.Core;
using PortableStorage;
using PortableStorage.Providers;
using System.Diagnostics;

namespace Meltalor.Extractor.App;

/// <summary>
/// The desktop Linux provider. Each folder and address is a setting (an environment variable
/// MELTALOR_...) with a plain default. What this desktop can't do (share, installing a package,
/// native folder dialogs) is said through the is_..._supported flags; the page's own folder
/// browser takes the dialogs' place.
/// </summary>
public class LiLinuxAppProvider : ILiAppProvider
{
    /// <summary>
    /// A manual-reset event stays set, so any waitForExit after exit returns at once.
    /// </summary>
    private readonly ManualResetEventSlim _exitEvent = new();

    /// <summary>
    /// For example, GetSetting("DESTINATION", Home) reads MELTALOR_DESTINATION, and both an unset
    /// and an empty variable give Home.
    /// </summary>
    public static string GetSetting(string name, string defaultValue)
    {
        var value = Environment.GetEnvironmentVariable("MELTALOR_" + name);
        return string.IsNullOrEmpty(value) ? defaultValue : value;
    }

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public LiLinuxAppProvider()
    {
        // Built once per provider and created if missing, so later settings reads and writes have
        // a folder to use.
        localStorage = FileStorgeProvider.CreateStorage(GetSetting("SETTINGS_FOLDER", Path.Combine(Home, ".config", LiApp.appName)), true);
    }

    public string jump_filePath => GetSetting("JUMP_PATH", Path.Combine(AppContext.BaseDirectory, "jump", "JumpAgent"));
    public string machineName => Environment.MachineName;
    /// <summary>
    /// A new Uri is built on each read, so a malformed MELTALOR_UPDATE_URI throws at the moment it
    /// is read, not at construction.
    /// </summary>
    public Uri latestPackageInfoUri => new(GetSetting("UPDATE_URI", "https://catalog.example/update/latest.json"));
    public string systemUserAgent => "X11; Linux x86_64";
    public string systemDeviceType => "desktop";
    public string systemScreenResoulation => null;
    public string[] packageExtenstions => new[] { "deb", "AppImage" };
    public Uri defaultDestinationUri => new(GetSetting("DESTINATION", Home));
    public Storage localStorage { get; }

    public StorageRoot openStorageByUri(Uri uri, bool createIfNotExists = false)
    {
        // Only the URI's LocalPath is used, so the URI is treated as a file path.
        return FileStorgeProvider.CreateStorage(uri.LocalPath, createIfNotExists);
    }

    public bool is_installPackageSupported => false;
    public void installPackage(StorageEntry packageStorageEntry) => throw new NotSupportedException();

    public bool is_selectSourceSupported => false;
    public void selectSource() => throw new NotSupportedException();

    public bool is_selectDestinationSupported => false;
    public void selectDestination() => throw new NotSupportedException();

    public bool is_removableStorageUrisSupported => true;

    /// <summary>The folders under the removable drives' root, where the desktop mounts them.</summary>
    public Uri[] removableStorageUris
    {
        get
        {
            // Subfolders are sorted so the list keeps the same order from call to call, and a
            // missing root gives an empty array instead of throwing.
            var root = GetSetting("MEDIA_ROOT", Path.Combine("/media", Environment.UserName));
            return Directory.Exists(root) ? Directory.GetDirectories(root).Order().Select(x => new Uri(x)).ToArray() : Array.Empty<Uri>();
        }
    }

    private static void Run(string fileName, params string[] args)
    {
        // Each argument goes in ArgumentList as its own entry, so spaces in a path or subject
        // don't split it. Run returns once the process has started.
        var startInfo = new ProcessStartInfo(fileName) { UseShellExecute = false };
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        Process.Start(startInfo);
    }

    public bool is_openStorageUriByShellSupported => true;
    public void openStorageUriByShell(Uri storageUri) => Run("xdg-open", storageUri.LocalPath);
    /// <summary>
    /// File URIs are shown as plain paths and any other URI in full.
    /// </summary>
    public string getDisplayTextForUri(Uri uri) => uri.IsFile ? uri.LocalPath : uri.ToString();

    public bool is_sendEmailSupported => true;

    public void sendEmail(string title, string text, StorageEntry attachmentStorageEntry, string[] emails)
    {
        // The recipients follow the options as trailing arguments, e.g. xdg-email --subject T
        // --body B --attach /tmp/log.zip a@x.
        Run("xdg-email", new[] { "--subject", title, "--body", text, "--attach", attachmentStorageEntry.Uri.LocalPath }.Concat(emails).ToArray());
    }

    public bool is_shareSupported => false;
    public void share(string topic, string description, StorageEntry storageEntry) => throw new NotSupportedException();

    public bool is_UsbDriveSupported => false;
    public bool is_beta => false;
    public bool is_mobile => false;

    public bool is_createHostFinder_supported => true;
    public LiHostFinder createHostFinder() => new LiMdnsHostFinder();

    public void launchBrowser(Uri uri) => Run("xdg-open", uri.ToString());

    /// <summary>
    /// Releases the thread blocked in waitForExit.
    /// </summary>
    public void exit() => _exitEvent.Set();

    public void waitForExit() => _exitEvent.Wait();
}
