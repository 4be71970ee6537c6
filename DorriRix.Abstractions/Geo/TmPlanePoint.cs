namespace DorriRix.Abstractions.Geo;

/// <summary>
/// Projected GIS model coordinate (easting, northing) on a plane.
/// </summary>
public readonly record struct TmPlanePoint(double Easting, double Northing)
{
    /// <summary>
    /// NaN values, so IsValid is false.
    /// </summary>
    public static TmPlanePoint None => new(double.NaN, double.NaN);

    /// <summary>
    /// Only finiteness is checked; the plane has no range limits.
    /// </summary>
    public bool IsValid => double.IsFinite(Easting) && double.IsFinite(Northing);
}
