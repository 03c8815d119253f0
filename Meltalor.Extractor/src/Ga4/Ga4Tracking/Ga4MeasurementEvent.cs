using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace Ga4.Ga4Tracking;


public class Ga4MeasurementEvent : ICloneable
{
    [JsonPropertyName("name")]
    public required string Name { init; get; }

    [JsonPropertyName("params")]
    public Dictionary<string, object> Parameters { set; get; } = new();

    
    /// <summary>
    /// Copies the parameters with their own key comparer. Values stay shared.
    /// </summary>
    public object Clone()
    {
        return new Ga4MeasurementEvent
        {
            Name = Name,
            Parameters = new Dictionary<string, object>(Parameters, Parameters.Comparer)
        };
    }
}
