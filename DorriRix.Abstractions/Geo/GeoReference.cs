/*
 * Maps raster pixel positions to plane model coordinates and back with a six-parameter affine
 * transform. Both directions give the None point or false when any parameter is not finite or the
 * transform is singular.
 */
namespace DorriRix.Abstractions.Geo;

/// <summary>
/// Six-parameter affine transform between positive-down raster pixels and GIS model
/// coordinates.  No datum or projection behavior lives here.
/// </summary>
public readonly record struct GeoReference(
    double OriginX,
    double OriginY,
    double ScaleX,
    double ScaleY,
    double SkewX,
    double SkewY)
{
    /// <summary>
    /// All zeros, so the determinant is 0 and IsKnown is false.
    /// </summary>
    public static GeoReference None => default;

    public bool IsKnown =>
        double.IsFinite(OriginX)
        && double.IsFinite(OriginY)
        && double.IsFinite(ScaleX)
        && double.IsFinite(ScaleY)
        && double.IsFinite(SkewX)
        && double.IsFinite(SkewY)
        && ScaleX * ScaleY - SkewX * SkewY != 0;

    public TmPlanePoint ToModel(double pixelX, double pixelY)
    {
        if (!IsKnown)
        {
            return TmPlanePoint.None;
        }

        // Example: origin (1000, 2000), ScaleX 0.5, ScaleY -0.5 and no skew map pixel (10, 20) to
        // (1005, 1990).
        return new TmPlanePoint(
            OriginX + ScaleX * pixelX + SkewX * pixelY,
            OriginY + SkewY * pixelX + ScaleY * pixelY);
    }

    public bool TryToPixel(TmPlanePoint point, out double pixelX, out double pixelY)
    {
        pixelX = double.NaN;
        pixelY = double.NaN;

        if (!IsKnown || !point.IsValid)
        {
            return false;
        }

        double det = ScaleX * ScaleY - SkewX * SkewY;
        if (det == 0)
        {
            return false;
        }

        double deltaX = point.Easting - OriginX;
        double deltaY = point.Northing - OriginY;
        // Cramer's rule on the 2×2 system. Continuing the example, deltas (5, -10) and det -0.25
        // give pixel (10, 20).
        pixelX = (deltaX * ScaleY - deltaY * SkewX) / det;
        pixelY = (deltaY * ScaleX - deltaX * SkewY) / det;
        return true;
    }
}
