/*
 * Turns a Ga4TagEvent into one measurement event, or into two with a leading first_visit, and adds
 * session and debug parameters. The events are wrapped with the client id and user properties and
 * posted as JSON, with the measurement id and secret in the query. One static HttpClient serves
 * all trackers, and each tracker copies DefaultEndPoint into EndPoint when it is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Ga4.Ga4Tracking;

/// <summary>
/// Posts tag events to the GA4 Measurement Protocol while IsEnabled; a failed post faults the
/// returned task.
/// </summary>
public class Ga4Tracker
{
    /// <summary>
    /// The collection address; a setting, so that tries and tests point it at this machine.
    /// </summary>
    public static string DefaultEndPoint { get; set; } = "https://www.google-analytics.com/mp/collect";

    private static readonly HttpClient _httpClient = new();

    public string EndPoint { get; set; } = DefaultEndPoint;
    public string MeasurementId { get; set; }
    public string ApiSecret { get; set; }
    public string ClientId { get; set; }
    public string SessionId { get; set; }
    public bool IsAdminDebugView { get; set; }
    public bool IsEnabled { get; set; }
    public string UserAgent { get; set; }

    public Task Track(Ga4TagEvent tagEvent, Dictionary<string, object> userProperties = null)
    {
        // Returns a completed task without building or sending anything, so callers can await or
        // discard it alike.
        if (!IsEnabled)
            return Task.CompletedTask;

        // The parameters are copied, so the caller's Properties stays unchanged; the event's
        // document location and title override same-named entries.
        var measurementEvent = new Ga4MeasurementEvent { Name = tagEvent.EventName, Parameters = new Dictionary<string, object>(tagEvent.Properties) };
        if (tagEvent.DocumentLocation != null)
            measurementEvent.Parameters[Ga4TagProperties.PageLocation] = tagEvent.DocumentLocation;
        if (tagEvent.DocumentTitle != null)
            measurementEvent.Parameters[Ga4TagProperties.PageTitle] = tagEvent.DocumentTitle;
        measurementEvent.Parameters["session_id"] = SessionId;
        measurementEvent.Parameters["engagement_time_msec"] = 100;
        if (IsAdminDebugView)
            measurementEvent.Parameters["debug_mode"] = true;

        var events = new List<Ga4MeasurementEvent> { measurementEvent };
        if (tagEvent.IsFirstVisit)
        {
            // first_visit goes first and gets its own copy of the parameters.
            events.Insert(0, new Ga4MeasurementEvent { Name = "first_visit", Parameters = new Dictionary<string, object>(measurementEvent.Parameters) });
        }

        var payload = new Ga4MeasurementPayload
        {
            ClientId = ClientId,
            UserProperties = userProperties?.ToDictionary(x => x.Key, x => new Ga4MeasurementPayload.UserProperty { Value = x.Value }),
            Events = events
        };
        return Post(JsonSerializer.Serialize(payload));
    }

    public Task TrackErrorByTag(string action, string message)
    {
        return Track(new Ga4TagEvent
        {
            EventName = "exception",
            Properties = new Dictionary<string, object>
            {
                { Ga4TagProperties.PageLocation, "error/" + action },
                { Ga4TagProperties.PageTitle, action },
                { "description", message }
            }
        });
    }

    private async Task Post(string json)
    {
        // A null id or secret goes out as an empty value; escaping keeps reserved characters from
        // breaking the query.
        var uri = $"{EndPoint}?measurement_id={Uri.EscapeDataString(MeasurementId ?? "")}&api_secret={Uri.EscapeDataString(ApiSecret ?? "")}";
        using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        if (!string.IsNullOrEmpty(UserAgent))
            request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
        using var response = await _httpClient.SendAsync(request);
        // A non-success status throws HttpRequestException, which faults the task Track returned.
        response.EnsureSuccessStatusCode();
    }
}
