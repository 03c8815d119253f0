/*
 * Version-check results: latest and current version, download URL, new-version flag, and the
 * jump's latest version and URL.
 */
namespace Meltalor.Extractor.App;

public class LiLatestVersion
{
    public string latestVersion { get; set; }
    public string curVersion { get; set; }
    public Uri referUrl { get; set; }
    public bool isNewVersionAvailable { get; set; }
    public string jump_latestVersion { get; set; }
    public Uri jump_referUrl { get; set; }
}
