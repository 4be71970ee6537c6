using System;
using System.Collections.Generic;
using System.Linq;
using DorriRix.Abstractions.Geo;

namespace DorriRix.Core.Geo;

/// <summary>
/// WGS84 경위도 다각형의 면적과 선분 교차를 잰다.
///
/// 이유: 모서리를 밀어 넣으면 꼭짓점은 제자리에 있어도 변이 다른 변과 교차할 수 있으므로,
/// 꼭짓점만 대조하지 않고 변끼리의 교차도 검사한다.
/// </summary>
public static class PolygonMeasure
{
    private const double A = 6378137.0;
    /// <summary>
    /// E2 is the WGS84 eccentricity squared, f(2 − f), rounded to 13 digits.
    /// </summary>
    private const double E2 = 0.0066943800229;
    private const double Deg = Math.PI / 180.0;

    private static double MeridianRadius(double latRad)
    {
        var w = Math.Sin(latRad);
        var denominator = 1 - E2 * w * w;
        return A * (1 - E2) / (denominator * Math.Sqrt(denominator));
    }

    private static double PrimeVerticalRadius(double latRad)
    {
        var w = Math.Sin(latRad);
        return A / Math.Sqrt(1 - E2 * w * w);
    }

    /// <summary>
    /// 두 지점의 지표면 거리(m). 중간 위도의 자오선·묘유선 곡률 반경으로 평면 근사한다.
    /// 어느 한 점이라도 유효하지 않으면 NaN.
    /// </summary>
    public static double DistanceMeters(GeoPoint a, GeoPoint b)
    {
        if (!a.IsValid || !b.IsValid)
        {
            return double.NaN;
        }
        // Both radii are taken at the mid-latitude, a flat approximation. Error grows with
        // distance, and longitude spans across ±180 are not wrapped.
        var midLatRad = (a.Latitude + b.Latitude) / 2.0 * Deg;
        var north = (b.Latitude - a.Latitude) * Deg * MeridianRadius(midLatRad);
        var east = (b.Longitude - a.Longitude) * Deg * PrimeVerticalRadius(midLatRad) * Math.Cos(midLatRad);
        return Math.Sqrt(east * east + north * north);
    }

    /// <summary>
    /// 점을 동쪽·북쪽으로 미터만큼 옮긴다. 이동 구간의 중간 위도를 두 번 다시 구해
    /// 그 위도의 곡률 반경을 쓴다.
    /// </summary>
    public static GeoPoint Offset(GeoPoint point, double eastMeters, double northMeters)
    {
        if (!point.IsValid || !double.IsFinite(eastMeters) || !double.IsFinite(northMeters))
        {
            return GeoPoint.None;
        }
        var latRad = point.Latitude * Deg;
        var lat = latRad;
        // Two fixed-point passes: first estimate Δlat at the start latitude, then recompute it
        // using the radius at the midpoint of the move.
        var north = northMeters / MeridianRadius(lat);
        lat = latRad + north / 2;
        north = northMeters / MeridianRadius(lat);
        lat = latRad + north / 2;
        // The east radius shrinks with cos(lat), so the same east offset in metres covers more
        // degrees of longitude toward the poles.
        var east = eastMeters / (PrimeVerticalRadius(lat) * Math.Cos(lat));
        return new GeoPoint(
            point.Latitude + north / Deg,
            point.Longitude + east / Deg);
    }

    /// <summary>
    /// 위도·경도 다각형의 면적(m²). 국소 평면에 옮긴 뒤 신발끈 공식으로 잰다.
    /// 꼭짓점이 3개 미만이거나, 유효하지 않은 점이 있거나, 자기교차 다각형이면 NaN.
    /// </summary>
    public static double AreaSquareMeters(IReadOnlyList<GeoPoint> vertices)
    {
        // Self-intersecting polygons return NaN rather than a value, because the shoelace formula
        // gives meaningless areas when edges cross.
        if (vertices.Count < 3 || vertices.Any(v => !v.IsValid) || IsSelfIntersecting(vertices))
        {
            return double.NaN;
        }
        var planeVertices = ToEqualAreaPlane(vertices);

        // The signed sum is twice the area, and its sign depends on winding direction; Abs makes
        // clockwise and counter-clockwise rings give the same result.
        double doubleSigned = 0;
        for (var i = 0; i < planeVertices.Length; i++)
        {
            var (x0, y0) = planeVertices[i];
            var (x1, y1) = planeVertices[(i + 1) % planeVertices.Length];
            doubleSigned += x0 * y1 - x1 * y0;
        }
        return Math.Abs(doubleSigned) / 2.0;
    }

    /// <summary>
    /// 다각형이 자기 자신과 교차하는지. 인접 두 변은 꼭짓점을 공유하므로 닿는 게 정상이고,
    /// 그 밖의 변 쌍은 닿으면 교차로 본다. 서로 다른 두 꼭짓점이 같은 자리에 놓여도 교차로 본다.
    /// </summary>
    public static bool IsSelfIntersecting(IReadOnlyList<GeoPoint> vertices)
    {
        var count = vertices.Count;
        if (count < 3)
        {
            return false;
        }
        var points = ToEqualAreaPlane(vertices);

        for (var i = 0; i < count; i++)
        {
            var a1 = points[i];
            var a2 = points[(i + 1) % count];
            // Starting at j = i + 2 skips each edge's immediate successor, which always shares a
            // vertex.
            for (var j = i + 2; j < count; j++)
            {
                if (i == 0 && j == count - 1)
                {
                    continue; // 마지막 변과 첫 변은 꼭짓점을 공유한다.
                }
                if (SegmentsTouch(a1, a2, points[j], points[(j + 1) % count]))
                {
                    return true;
                }
            }
        }

        // 서로 다른 꼭짓점 쌍이 같은 자리에 놓인다.
        for (var i = 0; i < count; i++)
        {
            for (var j = i + 1; j < count; j++)
            {
                // Exact equality catches duplicated vertices; points only nearly coincident pass
                // this check.
                if (points[i] == points[j])
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static (double x, double y)[] ToEqualAreaPlane(IReadOnlyList<GeoPoint> vertices)
    {
        // The origin is the first vertex, so plane coordinates are small, which keeps the cross
        // products precise.
        var lat0 = vertices[0].Latitude;
        var lon0 = vertices[0].Longitude;
        // A single meridian radius at the mean latitude serves every y, while x uses each vertex's
        // own latitude.
        var midLatRad = vertices.Average(v => v.Latitude) * Deg;
        var ky = MeridianRadius(midLatRad);

        var planeVertices = new (double x, double y)[vertices.Count];
        for (var i = 0; i < vertices.Count; i++)
        {
            var latRad = vertices[i].Latitude * Deg;
            planeVertices[i] = (
                (vertices[i].Longitude - lon0) * Deg * PrimeVerticalRadius(latRad) * Math.Cos(latRad),
                (vertices[i].Latitude - lat0) * Deg * ky);
        }
        return planeVertices;
    }

    // o 를 기준으로 한 a, b 의 외적.
    private static double Cross((double x, double y) o, (double x, double y) a, (double x, double y) b)
        => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

    private static bool OnSegment((double x, double y) p, (double x, double y) q, (double x, double y) r)
        => Math.Min(p.x, r.x) <= q.x && q.x <= Math.Max(p.x, r.x)
           && Math.Min(p.y, r.y) <= q.y && q.y <= Math.Max(p.y, r.y);

    /// <summary>
    /// 닿음을 넓게 잡는다: 한 점을 공유하는 경우도 포함한다. 이 검사는 제출 거절에 쓰이므로
    /// 놓치는 쪽보다 거절하는 쪽을 택한다.
    /// </summary>
    private static bool SegmentsTouch(
        (double x, double y) p1, (double x, double y) p2,
        (double x, double y) q1, (double x, double y) q2)
    {
        // Each d is the signed side of one segment's endpoint relative to the other segment's
        // line; opposite signs on both pairs mean a proper crossing.
        var d1 = Cross(q1, q2, p1);
        var d2 = Cross(q1, q2, p2);
        var d3 = Cross(p1, p2, q1);
        var d4 = Cross(p1, p2, q2);
        if ((d1 > 0 && d2 < 0 || d1 < 0 && d2 > 0) && (d3 > 0 && d4 < 0 || d3 < 0 && d4 > 0))
        {
            return true; // 두 선분이 서로를 가로지른다.
        }
        // 한 끝점이 다른 선분의 직선 위에 있고 그 선분 범위 안이면 맞닿음으로 본다.
        return d1 == 0 && OnSegment(q1, p1, q2)
            || d2 == 0 && OnSegment(q1, p2, q2)
            || d3 == 0 && OnSegment(p1, q1, p2)
            || d4 == 0 && OnSegment(p1, q2, p2);
    }
}
