/*
 * Hands out one LiConsoleLogger per category name, creating it on the first request and returning
 * the same instance afterwards.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace Meltalor.Core.Logging {
    public class LiConsoleLoggerProvider : ILoggerProvider {
        readonly ConcurrentDictionary<string, LiConsoleLogger> _loggers = new ConcurrentDictionary<string, LiConsoleLogger>();

        public LiConsoleLoggerProvider() {
        }


        public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName) {
            return _loggers.GetOrAdd(categoryName, name => new LiConsoleLogger());
        }


        public void Dispose() {
            // Only empties the cache; loggers already handed out keep working.
            _loggers.Clear();
        }
    }


}
