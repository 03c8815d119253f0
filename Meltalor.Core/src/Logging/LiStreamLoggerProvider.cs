/*
 * Creates one LiStreamLogger per category name, all writing to the stream given to the
 * constructor, so their lock on that stream orders writes across categories.
 */
using System.IO;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace Meltalor.Core.Logging {
    public class LiStreamLoggerProvider : ILoggerProvider {
        readonly Stream _stream;
        readonly ConcurrentDictionary<string, LiStreamLogger> _loggers = new ConcurrentDictionary<string, LiStreamLogger>();

        public LiStreamLoggerProvider(Stream stream) {
            _stream = stream;
        }


        public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName) {
            return _loggers.GetOrAdd(categoryName, name => new LiStreamLogger(_stream));
        }


        public void Dispose() {
            // Clears the cache only; the stream is not disposed here.
            _loggers.Clear();
        }
    }


}
