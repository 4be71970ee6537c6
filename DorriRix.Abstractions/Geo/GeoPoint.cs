/*
 * Latitude and longitude pair. None uses NaN so it fails IsValid, which also limits values to ±90
 * and ±180 degrees.
 */
namespace DorriRix.Abstractions.Geo;

/// <summary>
/// WGS84 geographic coordinate (EPSG:4326).
/// </summary>
public readonly record struct GeoPoint(double Latitude, double Longitude)
{
    public static GeoPoint None => new(double.NaN, double.NaN);

    public bool IsValid =>
        double.IsFinite(Latitude)
        && double.IsFinite(Longitude)
        && Latitude is >= -90 and <= 90
        && Longitude is >= -180 and <= 180;
}
