/*
 * Modes for viewing remote content, written to JSON by member name.
 */
using System.Text.Json.Serialization;

namespace Meltalor.ContentExplorer
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum RemoteViewMode
    {
        none,
        cacheOnly,
        cacheAndFetch
    }
}
