/*
 * Flat record of capability flags and descriptive values, such as the name, title, version, host
 * addresses and port. Every property has a public getter and an internal setter, so code outside
 * this assembly can read the values but only code inside it can fill them in. Nothing here sets
 * defaults, so every flag starts false, the strings and the address array start null, and the port
 * starts at 0 until assigned.
 */
namespace Meltalor.Extractor.App;

public class LiAppFeatures
{
    public string appName { get; internal set; }
    public bool is_backpackSupported { get; internal set; }
    public bool is_useUseWebFileBrowser { get; internal set; }
    public bool is_jump_supported { get; internal set; }
    public bool is_discovery_supported { get; internal set; }
    public bool is_selectSource_supported { get; internal set; }
    public bool is_autoFindSource_supported { get; internal set; }
    public bool is_selectDestination_supported { get; internal set; }
    public bool is_selectDestinationInSource_supported { get; internal set; }
    public bool is_selectDestinationInDevice_supported { get; internal set; }
    public bool is_reportLog_supported { get; internal set; }
    public bool is_selectContentItemInExplorer_supported { get; internal set; }
    public bool is_usbDrive_supported { get; internal set; }
    public bool is_share_supported { get; internal set; }
    public bool isMobile { get; internal set; }
    public bool isLinux { get; internal set; }
    public bool isWindows { get; internal set; }
    public bool isBeta { get; internal set; }
    public bool isDebug { get; internal set; }
    public string title { get; internal set; }
    public string version { get; internal set; }
    /// <summary>
    /// No initializer, so this stays null rather than empty until the assembly assigns it.
    /// </summary>
    public string[] hostAddresses { get; internal set; }
    public string hostAddressLocal { get; internal set; }
    public bool is_installPackageSupported { get; internal set; }
    public int contentPortNumber { get; internal set; }
    public string jump_version { get; internal set; }
}
