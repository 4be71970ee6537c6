using DorriRix.Abstractions.Geo;
using DorriRix.Abstractions.Raster;

namespace DorriRix.Core.Geo;

/// <summary>영상 픽셀 한 점의 WGS84 좌표.</summary>
public static class PixelGeoLocator
{
    /// <summary>지오참조나 좌표계를 모르면 <see cref="GeoPoint.None"/>.</summary>
    public static GeoPoint Locate(ref readonly OrthoImageInfo info, double pixelX, double pixelY) =>
        ProjectedCrs.TryGet(info.ProjectedEpsg, out var projection)
            ? projection.ToGeographic(info.Reference.ToModel(pixelX, pixelY))
            : GeoPoint.None;
}
