/*
 * Shapes the JSON body of a GA4 Measurement Protocol request: a client id, an optional user id,
 * timestamp and user properties, and the events to send.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;


namespace Ga4.Ga4Tracking;

internal class Ga4MeasurementPayload
{
    [JsonPropertyName("client_id")]
    public required string ClientId { set; get; }

    /// <summary>
    /// Optional members left null are dropped from the serialized JSON instead of being written as
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("user_id")]
    public string UserId { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("timestamp_micros")]
    public ulong? TimestampMicros { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("user_properties")]
    public Dictionary<string, UserProperty> UserProperties { get; set; }

    [JsonPropertyName("events")]
    public required IEnumerable<Ga4MeasurementEvent> Events { get; set; }

    /// <summary>
    /// Wraps each user property value in its own object under "value".
    /// </summary>
    public class UserProperty
    {
        [JsonPropertyName("value")]
        public required object Value { get; init; }
    }
}
