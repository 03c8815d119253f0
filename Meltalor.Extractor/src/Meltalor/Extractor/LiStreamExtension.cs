/*
 * Holds the fixed folder name and file-name suffixes used for extraction bookkeeping, plus a list
 * of media extensions treated as partially playable.
 */
using System.Runtime.CompilerServices;

namespace Meltalor.Extractor {
	public static class LiStreamExtension {
		public const string meltalorStorage = ".meltalor";
		public const string fatStreamExtension = ".lifat";
		public const string inCompletedStreamExtension = ".!li";
		public const string infoStreamExtension = ".liinfo";
		public const string clusterMapStreamExtension = ".limap";
		public static string[] partialPlayableExtensions=new string[] { "ts", "mpg", "mpeg", "mpeg2", "mpeg4", "avi", "mp4", "wmv", "wma", "mov", "webm", "divx", "flv", "f4v", "dts", "mkv", "flac", "mp3", "aac", "ac3", "ogg", "oga", "ogm", "ogv", "vob", "wav", "jpg", "jpeg" };
	}
}
