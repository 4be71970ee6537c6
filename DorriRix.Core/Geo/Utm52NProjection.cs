/*
 * Holds one shared TransverseMercatorProjection for WGS 84 with central meridian 129°, scale
 * 0.9996, false easting 500000 and no false northing. ToPlane and ToGeographic only forward to it.
 */
using DorriRix.Abstractions.Geo;

namespace DorriRix.Core.Geo;

/// <summary>
/// WGS 84 / UTM zone 52N (EPSG:32652). 중앙자오선 동경 129°, 축척계수 0.9996.
/// </summary>
public static class Utm52NProjection
{
    public const int Epsg = 32652;

    public static TmPlanePoint ToPlane(GeoPoint point) => Projection.ToPlane(point);

    public static GeoPoint ToGeographic(TmPlanePoint point) => Projection.ToGeographic(point);

    public static readonly TransverseMercatorProjection Projection = new(
        Epsg, "WGS 84 / UTM Zone 52N",
        semiMajorAxis: 6378137.0,
        inverseFlattening: 298.257223563,
        originLatitudeDegrees: 0,
        originLongitudeDegrees: 129,
        scaleFactor: 0.9996,
        falseEasting: 500000,
        falseNorthing: 0);
}
