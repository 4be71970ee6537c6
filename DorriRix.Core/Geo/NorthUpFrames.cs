using DorriRix.Abstractions.Geo;
using DorriRix.Abstractions.Raster;

namespace DorriRix.Core.Geo;

/// <summary>
/// 회전된 사진의 바닥 자국을 감싸는, 북쪽이 위인 축 정렬 틀을 만든다. 픽셀 크기는 사진과 같다.
/// </summary>
public static class NorthUpFrames
{
    public static bool TryBuild(in OrthoImageInfo photoInfo, out OrthoImageInfo northUp)
    {
        northUp = photoInfo;
        var reference = photoInfo.Reference;
        if (!reference.IsKnown || photoInfo.Width <= 0 || photoInfo.Height <= 0)
        {
            return false;
        }

        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var (px, py) in new[] { (0, 0), (photoInfo.Width, 0), (0, photoInfo.Height), (photoInfo.Width, photoInfo.Height) })
        {
            var corner = reference.ToModel(px, py);
            minX = Math.Min(minX, corner.Easting);
            maxX = Math.Max(maxX, corner.Easting);
            minY = Math.Min(minY, corner.Northing);
            maxY = Math.Max(maxY, corner.Northing);
        }

        // |det| is the ground area of one pixel, so its square root keeps the photo's GSD.
        var pixelSize = Math.Sqrt(Math.Abs(reference.ScaleX * reference.ScaleY - reference.SkewX * reference.SkewY));
        northUp = photoInfo with
        {
            Width = (int)Math.Ceiling((maxX - minX) / pixelSize),
            Height = (int)Math.Ceiling((maxY - minY) / pixelSize),
            Reference = new GeoReference(minX, maxY, pixelSize, -pixelSize, 0, 0),
        };
        return true;
    }
}
