namespace Ga4.Ga4Tracking;

public class Ga4TagProperties
{
    /// <summary>Defines the full or partial URL of the page where this event occurred.</summary>
    public static string PageLocation => "page_location";
    /// <summary>
    /// Title of the page where this event occurred.
    /// </summary>
    public static string PageTitle => "page_title";
}
