/*
 * Stream ILogger that writes UTF-8 text, drops repeated identical messages the same way as the
 * console logger, and prefixes every non-Information entry with its level. Writes lock on the
 * stream, so loggers sharing one stream do not interleave their bytes.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Collections.Concurrent;

namespace Meltalor.Core.Logging {
    public class LiStreamLogger : ILogger {
        readonly Stream _stream;

        String _lastMessage = null;
        Int32 _lastMessageCounter = 0;
        public LiStreamLogger(Stream stream) {
            _stream = stream;
        }
        public IDisposable BeginScope<TState>(TState state) {
            return null;
        }

        public bool IsEnabled(LogLevel logLevel) {
            return true;
        }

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

            var usedMessage = repeatNotice + message;
            // Information is written without a prefix. For other levels, text with Arabic-block
            // characters gets U+202B (right-to-left embedding), and the "Level: " prefix is then
            // placed before it.
            if (logLevel != LogLevel.Information) {
                if (IsRtl(usedMessage)) {
                    usedMessage = "\u202B" + usedMessage;
                }
                usedMessage = string.Format("{0}: {1}", logLevel, usedMessage);
            }

            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(usedMessage);
            lock (_stream) {
                // Seeking to the end before each write appends even if something else moved the
                // stream's position; a non-seekable stream is written at its current position.
                if (_stream.CanSeek) {
                    _stream.Seek(0, SeekOrigin.End);
                }
                _stream.Write(buffer, 0, buffer.Length);
            }
        }

        //http://stackoverflow.com/questions/965232/detecting-rtl-language
        public static bool IsRtl(string value) {
            if (value == null) {
                return false;
            }
            return (value.FirstOrDefault(x => x >= '\u0600' && x <= '\u06FF') != default(char));
        }
    }
}
