/*
 * Static string helpers for paths. They treat '\\' and '/' alike when searching, but return slices
 * of the caller's original string, so its separators are kept.
 */
using System;

namespace Meltalor.Core {
    public class LiPath {
        /// <summary>
        /// Removes one trailing separator of either kind: "a/b\\" becomes "a/b", and an empty path
        /// comes back unchanged.
        /// </summary>
        public static string removeLastSeperator(string path) {
            string normalizedPath = path.Replace('\\', '/');
            if (normalizedPath.Length > 0 && normalizedPath[normalizedPath.Length - 1] == '/') {
                return path.Substring(0, path.Length - 1);
            }
            return path;
        }
        public static string getDirectory(string path) {
            if (path.Length == 0) {
                return string.Empty;
            }
            // The trailing separator is removed first, so "a/b/" gives "a" rather than "a/b". A
            // path with no separator gives an empty string.
            path = removeLastSeperator(path);
            string normalizedPath = path.Replace('\\', '/');
            int index = normalizedPath.LastIndexOf('/');
            if (index == -1) {
                index = 0;
            }
            return path.Substring(0, index);
        }

        public static string getExtension(string path) {
            string filename = getFileName(path);
            // Only the last segment is searched, so "x.d/file" has no extension, and "f.tar.gz"
            // gives ".gz" with the dot included.
            int i = filename.LastIndexOf('.');
            if (i == -1) {
                return string.Empty;
            }
            return filename.Substring(i);
        }

        public static string getFileName(string path) {
            string normalizedPath = path.Replace('\\', '/');
            int index = normalizedPath.LastIndexOf('/') + 1;
            return path.Substring(index);
        }


        public static string addLastSeperator(string path, char directorySeparatorChar) {
            // Only the given character counts as a separator, and an empty path stays empty, so
            // combine("", "x", '/') yields "x".
            if (path.Length > 0 && path[path.Length - 1] != directorySeparatorChar) {
                path += directorySeparatorChar;
            }
            return path;
        }
        public static string combine(string path1, string path2, char directorySeparatorChar) {
            return addLastSeperator(path1, directorySeparatorChar) + path2;
        }

    }
}
