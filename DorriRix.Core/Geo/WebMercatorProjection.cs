using System;
using DorriRix.Abstractions.Geo;
using DorriRix.Core.Maps;

namespace DorriRix.Core.Geo;

/// <summary>WGS 84 (EPSG:3857) XYZ 타일 수학. 표준 Web Mercator 공식 사용.</summary>
public static class WebMercatorProjection
{
    private const double EarthRadius = 6378137.0;
    private const double InitialResolution = 156543.03392804097; // 적도, 줌 0 의 m/px

    /// <summary>경도(-180~180) → 타일 X.</summary>
    public static int LonToTileX(double lon, int zoom)
    {
        var n = Math.Pow(2, zoom);
        // The clamp keeps longitude inside ±180; longitude exactly 180 would give X = 2^zoom, so X
        // is held at the last tile.
        return Math.Min((int)n - 1, (int)Math.Floor((Math.Clamp(lon, -180, 180) + 180.0) / 360.0 * n));
    }

    /// <summary>위도(-85~85) → 타일 Y. 북쪽이 Y=0.</summary>
    public static int LatToTileY(double lat, int zoom)
    {
        var n = Math.Pow(2, zoom);
        // ±85.05112878° is where the square Web Mercator map ends. Beyond it the tile Y would fall
        // outside 0…2^zoom − 1.
        var clamped = Math.Clamp(lat, -WebMercator.MaxLatitude, WebMercator.MaxLatitude);
        var latRad = clamped * Math.PI / 180.0;
        var y = (1.0 - Math.Log(Math.Tan(latRad) + 1.0 / Math.Cos(latRad)) / Math.PI) / 2.0 * n;
        return (int)Math.Floor(y);
    }

    /// <summary>타일 X → 경도 (서쪽 경계).</summary>
    public static double TileXToLon(int x, int zoom)
    {
        var n = Math.Pow(2, zoom);
        return x / n * 360.0 - 180.0;
    }

    /// <summary>타일 Y → 위도 (북쪽 경계).</summary>
    public static double TileYToLat(int y, int zoom)
    {
        var n = Math.Pow(2, zoom);
        var mercatorY = Math.PI - 2.0 * Math.PI * y / n;
        // The expression 0.5·(eˣ − e⁻ˣ) is sinh, so this computes atan(sinh(π − 2πy/n)), the
        // inverse of the tile Y formula.
        return 180.0 / Math.PI * Math.Atan(0.5 * (Math.Exp(mercatorY) - Math.Exp(-mercatorY)));
    }

    /// <summary>타일 (x, y, zoom) → (왼쪽 경도, 아래쪽 위도, 오른쪽 경도, 위쪽 위도).</summary>
    public static (double minLon, double minLat, double maxLon, double maxLat) TileToBounds(int x, int y, int zoom)
    {
        var minLon = TileXToLon(x, zoom);
        var maxLon = TileXToLon(x + 1, zoom);
        var maxLat = TileYToLat(y, zoom);
        // Tile Y grows southward, so the bottom edge is the north edge of tile y + 1.
        var minLat = TileYToLat(y + 1, zoom);
        return (minLon, minLat, maxLon, maxLat);
    }

    /// <summary>
    /// 영상의 m/px와 영상 중심 위도에서 타일 줌 레벨을 계산한다.
    ///
    /// 영상의 지면 해상도에 맞춰 타일 줌을 고른다. 결과는 2~20 으로 제한하고,
    /// m/px 가 0 이하이면 18 을 돌려준다.
    /// </summary>
    public static int CalculateZoomLevel(double metersPerPixel, double latitude)
    {
        if (metersPerPixel <= 0)
        {
            return 18;
        }
        // Example: 0.3 m/px at 37.5° gives log2(156543 × 0.793 / 0.3) ≈ 18.66, which rounds to
        // zoom 19.
        var ideal = IdealZoom(metersPerPixel, latitude);
        // The result is rounded, not floored, so the tile resolution may end up slightly coarser
        // or finer than the image.
        return Math.Clamp((int)Math.Round(ideal), 2, 20);
    }

    /// <summary>m/px 가 지면 해상도와 같아지는 줌(소수, 자르지 않음). 위도는 ±85° 로 묶는다.</summary>
    internal static double IdealZoom(double metersPerPixel, double latitude)
    {
        var latRad = Math.Clamp(latitude, -85.0, 85.0) * Math.PI / 180.0;
        return Math.Log2(InitialResolution * Math.Cos(latRad) / metersPerPixel);
    }
}
