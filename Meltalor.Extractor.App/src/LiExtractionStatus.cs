/*
 * Bundles app state, runtime and extraction statistics with a log chunk and its position; all
 * properties are publicly settable.
 */
using Meltalor.Extractor.Stat;

namespace Meltalor.Extractor.App;

public class LiExtractionStatus
{
    public LiAppState appState { get; set; }
    public LiExtractorRuntimeStat runtimeStat { get; set; }
    public LiExtractStat stat { get; set; }
    public string logPosition { get; set; }
    public string log { get; set; }
    public bool isNewLog { get; set; }
}
