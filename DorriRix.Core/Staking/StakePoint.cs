using System.Globalization;
using DorriRix.Abstractions.Geo;
using DorriRix.Core.Gnss;

namespace DorriRix.Core.Staking;

/// <summary>
/// 스테이킹 측점 1건. UI 없이 순수 데이터로만 둔다.
/// </summary>
public readonly record struct StakePoint(
    int Number,
    GeoPoint Position,
    double AltitudeMeters,
    FixQuality Quality,
    double HorizontalAccuracyMeters,
    DateTime CreatedAtUtc,
    StakePointOrigin Origin,
    string? Note)
{
    /// <summary>좌표나 측점 번호가 비정상이면 false.</summary>
    public bool IsValid =>
        Number > 0
        && Position.IsValid;

    /// <summary>수평 정확도가 유한하고 0 이상일 때만 표시·CSV에 쓴다.</summary>
    public bool HasHorizontalAccuracy =>
        !double.IsNaN(HorizontalAccuracyMeters)
        && !double.IsInfinity(HorizontalAccuracyMeters)
        && HorizontalAccuracyMeters >= 0.0;

    /// <summary>화면·CSV <c>name</c> 칸용. 41번은 "P041".</summary>
    public string DisplayName => $"P{Number:D3}";

    /// <summary>
    /// 옮길 수 있는 점인가. 직접 찍은 점과 다른 지도에서 받은 점(<see cref="StakePointOrigin.Shared"/>)만 옮길 수 있다.
    /// </summary>
    public bool CanMove => Origin == StakePointOrigin.Shared || Origin == StakePointOrigin.FromImage;

    /// <summary>
    /// 출처가 영상·파일·다른 지도면 출처를, 그 밖에는 수신 품질과 (있으면) 수평 정확도를 표시한다.
    /// </summary>
    public string QualityText
    {
        get
        {
            // An image, imported or shared origin shows its source instead of the fix quality.
            // Measured and any other origin fall through to the quality label.
            switch (Origin)
            {
                case StakePointOrigin.FromImage:
                    return "영상에서 찍음";
                case StakePointOrigin.Imported:
                    return "파일에서 가져옴";
                case StakePointOrigin.Shared:
                    return "다른 지도에서 받음";
                default:
                    switch (Quality)
                    {
                        case FixQuality.RtkFixed:
                            // The accuracy suffix appears only when the accuracy is finite and not
                            // negative.
                            return HasHorizontalAccuracy ? "RTK FIX · " + Accuracy : "RTK FIX";
                        case FixQuality.RtkFloat:
                            return HasHorizontalAccuracy ? "RTK FLOAT · " + Accuracy : "RTK FLOAT";
                        case FixQuality.Differential:
                            return HasHorizontalAccuracy ? "DGPS · " + Accuracy : "DGPS";
                        case FixQuality.Single:
                            return HasHorizontalAccuracy ? "단독측위 · " + Accuracy : "단독측위";
                        default:
                            return "품질 모름";
                    }
            }
        }
    }

    /// <summary><c>경도: … 위도: …</c> 형식의 좌표 한 줄.</summary>
    public string LabeledCoordinate =>
        string.Create(CultureInfo.InvariantCulture, $"경도: {Position.Longitude:F7} 위도: {Position.Latitude:F7}");

    /// <summary>측점내역 문자열 한 줄 (위도, 경도 순).</summary>
    public string CoordinateLine =>
        string.Create(CultureInfo.InvariantCulture, $"{DisplayName} {Position.Latitude:F7}, {Position.Longitude:F7}");

    /// <summary>측점리스트 클립보드용. 유효한 측점만 한 줄씩 잇는다.</summary>
    public static string CoordinateLines(IEnumerable<StakePoint> points)
    {
        // Invalid points are dropped. There is no trailing newline, and empty input gives an empty
        // string.
        return string.Join(Environment.NewLine, points.Where(p => p.IsValid).Select(p => p.CoordinateLine));
    }

    /// <summary>
    /// Values under 1 m are shown in centimetres, so 0.023 gives "±2cm" and 1.5 gives "±1.50m".
    /// Invariant culture keeps the decimal separator a dot.
    /// </summary>
    private string Accuracy =>
        HorizontalAccuracyMeters < 1.0
            ? $"±{(HorizontalAccuracyMeters * 100.0).ToString("F0", CultureInfo.InvariantCulture)}cm"
            : $"±{HorizontalAccuracyMeters.ToString("F2", CultureInfo.InvariantCulture)}m";
}
