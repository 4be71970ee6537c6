using DorriRix.Abstractions.Geo;

namespace DorriRix.Core.Geo;

/// <summary>
/// 수직(천정) 촬영한 DJI 사진을 땅에 얹는다: 사진 위치를 투영하고, GSD 와 짐벌 방위로
/// 회전한 6 매개변수 변환을 만든다. 지형 기복과 렌즈 왜곡은 보지 않는다.
/// </summary>
public static class DjiPhotoGeoreferencer
{
    /// <summary>짐벌 피치가 -90°에서 이만큼(도) 안쪽이어야 수직 촬영으로 본다.</summary>
    private const double NadirToleranceDegrees = 5;

    /// <summary>
    /// 경도로 Korea 2000 원점을 고른다: 서부 125°, 중부 127°, 동부 129°, 동해 131°. A boundary
    /// longitude (126°, 128°, 130°) goes to the eastern belt.
    /// </summary>
    public static int ChooseKoreanBelt(double longitude) => longitude switch
    {
        < 126 => 5185,
        < 128 => 5186,
        < 130 => 5187,
        _ => 5188,
    };

    /// <summary>
    /// 광심(없으면 사진 중심)이 촬영 위치에 오도록 변환을 만든다. 수직 촬영이 아니거나 좌표계를
    /// 모르면 false.
    /// </summary>
    public static bool TryBuild(DjiPhotoMetadata metadata, int width, int height, int epsg, out GeoReference reference)
    {
        reference = GeoReference.None;
        var gsd = metadata.GroundSampleDistanceMeters;
        if (width <= 0 || height <= 0 || !(gsd > 0) || !double.IsFinite(gsd)
            || !double.IsFinite(metadata.GimbalYawDegrees)
            || !(Math.Abs(metadata.GimbalPitchDegrees + 90) <= NadirToleranceDegrees)
            || !ProjectedCrs.TryGet(epsg, out var projection))
        {
            return false;
        }

        var position = new GeoPoint(metadata.Latitude, metadata.Longitude);
        var centre = projection.ToPlane(position);
        var north = projection.ToPlane(position with { Latitude = position.Latitude + 1e-4 });
        if (!centre.IsValid || !north.IsValid)
        {
            return false;
        }

        // The image top points along the gimbal yaw (true north, clockwise). Grid north differs
        // from true north by the meridian convergence, so the yaw is turned onto the grid.
        var convergence = Math.Atan2(north.Easting - centre.Easting, north.Northing - centre.Northing);
        var yaw = double.DegreesToRadians(metadata.GimbalYawDegrees) + convergence;
        var cos = gsd * Math.Cos(yaw);
        var sin = gsd * Math.Sin(yaw);

        var cx = metadata.OpticalCenterX is > 0 && metadata.OpticalCenterX < width ? metadata.OpticalCenterX : width / 2.0;
        var cy = metadata.OpticalCenterY is > 0 && metadata.OpticalCenterY < height ? metadata.OpticalCenterY : height / 2.0;
        // Pixel +x runs along bearing yaw + 90° and pixel +y (down) along yaw + 180°.
        reference = new GeoReference(
            centre.Easting - (cos * cx - sin * cy),
            centre.Northing - (-sin * cx - cos * cy),
            ScaleX: cos,
            ScaleY: -cos,
            SkewX: -sin,
            SkewY: -sin);
        return reference.IsKnown;
    }
}
