using DorriRix.Abstractions.Geo;

namespace DorriRix.Core.Gnss;

/// <summary>
/// 정제된 위치 fix. 플랫폼 어댑터·NMEA 파서·코어 서비스가 공유하는 공용 표현이다.
/// </summary>
public readonly record struct GnssFix(
    GeoPoint Position,
    FixQuality Quality,
    int SatellitesUsed,
    double Hdop,
    double AltitudeMeters,
    double GeoidSeparationMeters,
    double DifferentialAgeSeconds,
    TimeSpan? UtcTimeOfDay,
    double HorizontalAccuracyMeters = double.NaN,
    double Pdop = double.NaN)
{
    /// <summary>
    /// HDOP·PDOP을 모두 알 수 없을 때 캐스터로 보내는 GGA에 쓰는 정밀도 배율이다.
    /// </summary>
    public const double CasterFallbackDilution = 1.0;

    /// <summary>
    /// 캐스터로 보내는 GGA의 HDOP 칸에 쓸 정밀도 배율이다.
    /// HDOP가 있으면 HDOP를 쓰고 없으면 PDOP, 둘 다 신뢰할 값이 없으면 1.0이다.
    /// </summary>
    public double DilutionForCaster
        => double.IsFinite(Hdop) && Hdop > 0
            ? Hdop
            : double.IsFinite(Pdop) && Pdop > 0
                ? Pdop
                : CasterFallbackDilution;

    /// <summary>수신기가 준 수평 정확도가 유효한지 여부다.</summary>
    public bool HasHorizontalAccuracy
        => double.IsFinite(HorizontalAccuracyMeters) && HorizontalAccuracyMeters >= 0;

    /// <summary>fix가 없을 때의 기본값. <see cref="CanDisplay"/>가 false다.</summary>
    public static GnssFix None => new(
        GeoPoint.None,
        FixQuality.Invalid,
        0,
        double.NaN,
        double.NaN,
        double.NaN,
        double.NaN,
        null);

    /// <summary>위치를 실제 강조 색으로 표시할 수 있는 fix인지 여부다.</summary>
    public bool CanDisplay => Position.IsValid && Quality is not (FixQuality.Unknown or FixQuality.Invalid);

    /// <summary>RTK Fixed처럼 정밀 측량에 쓸 수 있다고 명시되는 fix인지 여부다.</summary>
    public bool IsSurveyGrade => Quality == FixQuality.RtkFixed && Position.IsValid;
}
