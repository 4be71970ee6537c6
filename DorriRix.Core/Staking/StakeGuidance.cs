using DorriRix.Abstractions.Geo;

namespace DorriRix.Core.Staking;

/// <summary>
/// 타겟 말뚝까지의 잔여 거리와 "북(위)=화면 위" 기준 방향.
/// <para>방위각 정의: 북 0° · 동 90° · 남 180° · 서 270° (시계방향).
/// 반전·시계 역방향 같은 부호 관례는 두지 않는다.</para>
/// </summary>
public readonly record struct StakeGuidance(double DistanceMeters, double ScreenAngleDegrees, bool HasDirection)
{
    /// <summary>잔여 거리를 모를 때의 안내.</summary>
    public static StakeGuidance None => new(double.NaN, 0.0, false);

    /// <summary>
    /// The NaN distance from None marks an unknown distance. An infinite distance also counts as
    /// unknown.
    /// </summary>
    public bool IsKnown => double.IsFinite(DistanceMeters);

    /// <summary>거리 표시 문자열 (예: "23.40 m", "5 cm").</summary>
    public string DistanceText
    {
        get
        {
            if (!IsKnown)
            {
                return "—";
            }

            if (DistanceMeters < 1.0)
            {
                // Distances under 1 m are shown in whole centimetres. For example, 0.054 gives "5
                // cm" and 0.996 rounds to "100 cm".
                return $"{DistanceMeters * 100.0:F0} cm";
            }

            if (DistanceMeters < 100.0)
            {
                return $"{DistanceMeters:F2} m";
            }

            return $"{DistanceMeters:F0} m";
        }
    }
}
