/*
 * Holds the GA4 event-name strings for session start and page view.
 */
namespace Ga4.Ga4Tracking;

public class Ga4TagEvents
{
    public static string SessionStart => "session_start";

    public static string PageView => "page_view";

}
