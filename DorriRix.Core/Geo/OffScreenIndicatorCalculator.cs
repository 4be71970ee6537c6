using System;
using System.Globalization;
using DorriRix.Abstractions.Geo;

namespace DorriRix.Core.Geo;

/// <summary>화면 밖 지점 표시: 가장자리 위치, 방향(도, 0 = +X, 화면에서 시계 방향), 거리 글.</summary>
public readonly record struct OffScreenIndicatorResult(
    bool IsOffScreen, double EdgeX, double EdgeY, double AngleDegrees, string DistanceText);

/// <summary>
/// 화면 밖에 있는 지점(현재 측위 등)을 가리키는 가장자리 화살표의 자리와 방향을 구한다.
/// </summary>
public static class OffScreenIndicatorCalculator
{
    /// <summary>두 경위도 지점의 거리(m). 유효하지 않은 점이 있으면 NaN.</summary>
    public static double DistanceMeters(double lat1, double lon1, double lat2, double lon2)
        => PolygonMeasure.DistanceMeters(new GeoPoint(lat1, lon1), new GeoPoint(lat2, lon2));

    /// <summary>
    /// 화면 좌표가 여백(margin)만큼 안쪽으로 줄인 화면 밖이면, 화면 중심에서 그 점으로 가는
    /// 선이 줄인 사각형과 만나는 자리와 방향을 돌려준다.
    /// </summary>
    public static OffScreenIndicatorResult Calculate(
        double viewWidth, double viewHeight, double screenX, double screenY, double distanceMeters, double margin = 36)
    {
        var left = margin;
        var top = margin;
        var right = viewWidth - margin;
        var bottom = viewHeight - margin;
        if (screenX >= left && screenX <= right && screenY >= top && screenY <= bottom)
        {
            return new OffScreenIndicatorResult(false, screenX, screenY, 0, FormatDistance(distanceMeters));
        }

        var cx = viewWidth / 2;
        var cy = viewHeight / 2;
        var dx = screenX - cx;
        var dy = screenY - cy;
        // The ray leaves the inset rectangle through whichever side it reaches first, i.e. the
        // smaller of the horizontal and vertical scale factors.
        var scaleX = dx == 0 ? double.PositiveInfinity : (right - cx) / Math.Abs(dx);
        var scaleY = dy == 0 ? double.PositiveInfinity : (bottom - cy) / Math.Abs(dy);
        var scale = Math.Max(0, Math.Min(scaleX, scaleY));
        // Screen Y grows downward, so atan2(dy, dx) already turns clockwise on screen.
        var angle = Math.Atan2(dy, dx) * 180.0 / Math.PI;
        return new OffScreenIndicatorResult(true, cx + dx * scale, cy + dy * scale, angle, FormatDistance(distanceMeters));
    }

    private static string FormatDistance(double meters)
    {
        if (!double.IsFinite(meters))
        {
            return "-";
        }
        // 999.5 m and up would print as "1000 m", so they switch to kilometres.
        return meters < 999.5
            ? string.Create(CultureInfo.InvariantCulture, $"{meters:F0} m")
            : string.Create(CultureInfo.InvariantCulture, $"{meters / 1000:0.0} km");
    }
}
