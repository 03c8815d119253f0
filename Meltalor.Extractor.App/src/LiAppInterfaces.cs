/*
 * Declares the contracts between the extractor's front end and its back end: ILiAgentHandler
 * receives log output, alerts, property-change notices and back navigation, and ILiApi exposes the
 * operations and state the front end can call on. ILiAppProvider extends ILiCoreProvider with what
 * each platform must supply: settings storage, storage opened by URI, device details, and native
 * actions such as shell open, email, share and package install. Most native actions come paired
 * with an is_..._supported flag that callers should check first, since the Linux provider in this
 * document throws NotSupportedException wherever its flag is false.
 */
using Meltalor.Extractor.Stat;
using Meltalor.Core;
using PortableStorage.Exceptions;
using System.Net.Http;
using PortableStorage;
using Meltalor.ContentExplorer;

namespace Meltalor.Extractor.App;

/// <summary>
/// The kind of alert passed as the first argument of ILiAgentHandler.showAlert.
/// </summary>
public enum LiAlertType
{
    question,
    info,
    warning,
    error
}

public interface ILiAgentHandler
{
    void writeLog(string logType, bool newLine, string value);
    void clearLog();
    /// <summary>
    /// An alert carries an id and text for the message and for each of up to two buttons, plus a
    /// right-to-left flag and a timeout.
    /// </summary>
    void showAlert(LiAlertType type,
        string messageId, string messageText,
        string buttonId1, string buttonText1, string buttonId2, string buttonText2,
        bool isRTL, int timeout);
    void clearAlerts();
    void on_propertyChanged(string propertyName);
    void goBack();
}

public interface ILiApi
{
    void refreshStorage();
    /// <summary>
    /// A null path is the default and means no path is given.
    /// </summary>
    void selectSource(string path = null);
    void selectSourceAuto();
    long destinationFreeSpace { get; }
    long destinationSize { get; }
    void selectDestination(string path = null);
    void selectDestinationInDevice();
    void autoFindDestination();
    void start();
    void cancel();
    LiExtractStat statSummary { get; }
    void reportLog();
    void share(string url);
    string checkNewVersion(bool installNewer);
    LiHostInfo[] discoverHosts();
    LiExtractionStatus getExtractionStatus(string logPosition);
    LiAppState appState { get; }
    LiAppFeatures appFeatures { get; }
    LiUserSettings get_userSettings();
    void set_userSettings(object value);
    /// <summary>
    /// The default view mode is passed as a string, the member name of RemoteViewMode.none, not as
    /// the enum value.
    /// </summary>
    LiContentItem getContentItem(string path, string remoteUrl = null, string remoteViewMode = nameof(RemoteViewMode.none));
    void deleteContentItem(string path);
    void syncDowload(string path, string remoteUrl);
    void syncStop(string path);
    void syncCancel(string path);
    void selectContentItemInExplorer(string path);
    void exit();
    Task<LiLatestVersion> checkNewVersionOnline();

    /// <summary>
    /// The jump_ members start, stop and query the agent whose executable
    /// ILiAppProvider.jump_filePath locates.
    /// </summary>
    string jump_start();
    string jump_stop();
    bool jump_isStarted { get; }
    string jump_version { get; }
    
    /// <summary>
    /// Both folders and files are included unless the caller turns one kind off.
    /// </summary>
    string[] getStorageItems(string path, bool folders = true, bool files = true);
}

public interface ILiAppProvider : ILiCoreProvider
{
    string jump_filePath { get; }
    string machineName { get; }
    Uri latestPackageInfoUri { get; }
    string systemUserAgent { get; }
    string systemDeviceType { get; }
    string systemScreenResoulation { get; }
    string[] packageExtenstions { get; }
    Uri defaultDestinationUri { get; }
    Storage localStorage { get; }
    /// <summary>
    /// By default the storage is not created when it is missing.
    /// </summary>
    StorageRoot openStorageByUri(Uri uri, bool createIfNotExists = false);

    bool is_installPackageSupported { get; }
    void installPackage(StorageEntry packageStorageEntry);

    bool is_selectSourceSupported { get; }
    void selectSource();

    bool is_selectDestinationSupported { get; }
    void selectDestination();

    bool is_removableStorageUrisSupported { get; }
    Uri[] removableStorageUris { get; }

    bool is_openStorageUriByShellSupported { get; }
    void openStorageUriByShell(Uri storageUri);
    string getDisplayTextForUri(Uri uri);

    bool is_sendEmailSupported { get; }
    void sendEmail(string title, string text, StorageEntry attachmentStorageEntry, string[] emails);

    bool is_shareSupported { get; }
    void share(string topic, string description, StorageEntry storageEntry);

    bool is_UsbDriveSupported { get; }
    bool is_beta { get; }
    bool is_mobile { get; }

    bool is_createHostFinder_supported { get; }
    LiHostFinder createHostFinder();

    void launchBrowser(Uri uri);
    void exit();
}
