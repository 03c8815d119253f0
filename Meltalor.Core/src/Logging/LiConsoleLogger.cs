/*
 * Console ILogger that accepts every level, supports no scopes, and collapses runs of identical
 * consecutive messages into one line plus a repeat count. Warning, Error and Critical entries are
 * prefixed with their level in dark yellow.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Collections.Concurrent;

namespace Meltalor.Core.Logging {
    public class LiConsoleLogger : ILogger {

        String _lastMessage = null;
        Int32 _lastMessageCounter = 0;
        public LiConsoleLogger() {
        }
        public IDisposable BeginScope<TState>(TState state) {
            return null;
        }

        public bool IsEnabled(LogLevel logLevel) {
            return true;
        }

        /// <summary>
        /// The exception reaches the output only through formatter. A message identical to the
        /// previous one is counted but not printed, and the count appears just before the next
        /// different message, so the last run's count is not written unless another message
        /// follows.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) {
            var message = formatter(state, exception) + "\r\n";
            var repeatNotice = "";
            // Remove identical Messages
            if (_lastMessage == message) {
                _lastMessageCounter++;
                return;
            } else if (_lastMessageCounter > 0) {
                repeatNotice = string.Format("Last message repeated {0} times.\n",
                        _lastMessageCounter);
            }

            _lastMessage = message;
            _lastMessageCounter = 0;

            string usedMessage = repeatNotice + message;
            if (logLevel == LogLevel.Error || logLevel == LogLevel.Critical || logLevel == LogLevel.Warning) {
                Console.ForegroundColor = ConsoleColor.DarkYellow;
                Console.Write(string.Format("{0}: ", logLevel));
            }
            Console.Write(usedMessage);
            Console.ResetColor();
        }


        //http://stackoverflow.com/questions/965232/detecting-rtl-language
        public static bool IsRtl(string value) {
            if (value == null) {
                return false;
            }
            // True when any character lies in the Arabic block U+0600 to U+06FF; other
            // right-to-left scripts are not detected.
            return (value.FirstOrDefault(x => x >= '\u0600' && x <= '\u06FF') != default(char));
        }
    }
}
