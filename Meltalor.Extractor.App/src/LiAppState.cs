/*
 * Snapshot of the current application state: user settings, extraction progress and status texts,
 * tracking counters and jump status. All properties are read-only outside this assembly.
 */
namespace Meltalor.Extractor.App;

public class LiAppState
{
    /// <summary>
    /// A reference to a settings object, not a copy; it is null until set internally.
    /// </summary>
    public LiUserSettings userSettings { get; internal set; }
    public bool is_extracting { get; internal set; }
    public string sourceName { get; internal set; }
    public string destinationName { get; internal set; }
    public int progressValue { get; internal set; }
    public string statusMessage { get; internal set; }
    public string trackStatus { get; internal set; }
    public int track_missed { get; internal set; }
    public bool is_localRequest { get; internal set; }
    public bool is_readableDestinationUri { get; internal set; }
    public bool is_jumpStarted { get; internal set; }
    public string jump_statusMessage { get; internal set; }
}
