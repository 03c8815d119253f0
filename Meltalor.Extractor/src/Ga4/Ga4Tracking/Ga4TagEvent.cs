/*
 * Describes one tag-style event: its name, free-form properties, and page location, title and
 * first-visit flag.
 */
using System.Collections.Generic;

namespace Ga4.Ga4Tracking;

public class Ga4TagEvent
{
    public required string EventName { init; get; }

    public Dictionary<string, object> Properties { init; get; } = new();

    public string DocumentLocation { init; get; }
    public string DocumentTitle { init; get; }
    public bool IsFirstVisit { init; get; }
}
