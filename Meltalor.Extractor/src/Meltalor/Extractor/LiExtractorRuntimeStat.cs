namespace Meltalor.Extractor {
	/// <summary>
	/// What the extractor is doing now, for the page to show while it runs.
	/// </summary>
	public class LiExtractorRuntimeStat {
		public string streamName { get; set; }
		public int streamIndex { get; set; }
		public int streamCount { get; set; }
		public long processedSize { get; set; }
		public long totalSize { get; set; }
		public int clusterCount { get; set; }
		public int packetRestoredCount { get; set; }
		public int packetLossCount { get; set; }
		public int extractedFilesCount { get; set; }
	}
}
