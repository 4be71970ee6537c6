using DorriRix.Abstractions.Geo;
using DorriRix.Core.Gnss;

namespace DorriRix.Core.Staking;

/// <summary>
/// 현재 위치와 타겟 TM 평면좌표에서 잔여 거리/방향을 구합니다.
/// 순수 계산이라 단위 테스트하기 쉽도록 UI와 분리합니다.
/// </summary>
public static class StakeGuidance2D
{
    /// <summary>이보다 가까우면 원위치 기준 방향이 흔들려 방향 화살표를 감춥니다.</summary>
    public const double MinimumDirectionMeters = 0.15;

    public static StakeGuidance Compute(TmPlanePoint current, TmPlanePoint target)
    {
        if (!current.IsValid || !target.IsValid)
        {
            return StakeGuidance.None;
        }

        double dE = target.Easting - current.Easting;
        double dN = target.Northing - current.Northing;
        // If the coordinate differences are huge, the result overflows to infinity, which the next
        // check catches.
        double distance = Math.Sqrt(dE * dE + dN * dN);
        if (!double.IsFinite(distance))
        {
            return StakeGuidance.None;
        }

        // Under 0.15 m the distance is kept, but HasDirection is false and the angle is 0.
        if (distance < MinimumDirectionMeters)
        {
            return new StakeGuidance(distance, 0.0, false);
        }

        // 북(=+N) 기준 시계방향, 동(=+E)이 90°. 평면에서는 지구곡률/자오선수렴 보정을 하지 않는다.
        double bearing = Math.Atan2(dE, dN) * 180.0 / Math.PI;
        // Atan2 returns values from -180 to 180, so negatives are shifted up. For example, dE=-1
        // and dN=0 gives -90, which becomes 270 (west).
        if (bearing < 0)
        {
            bearing += 360.0;
        }

        return new StakeGuidance(distance, bearing, true);
    }

    /// <summary>
    /// 도달 여부. 여기서는 거리(<paramref name="toleranceMeters"/> 이내) 기준만 판단하며,
    /// 수신 품질까지 보려면 <see cref="Assess"/>를 쓴다.
    /// </summary>
    public static bool HasArrived(StakeGuidance guidance, double toleranceMeters) =>
        guidance.IsKnown && guidance.DistanceMeters <= toleranceMeters;

    /// <summary>
    /// 거리 기준과 수신 품질을 함께 본 도달 평가.
    /// <para>SINGLE로 오차가 수m인 채 말뚝 근처를 지나가면서 "도달"이라
    /// 표시되면 말뚝을 잘못 박는다. FIXED로 고정된 상태에서만 도달로 단정하고, 그 외(부동소수·
    /// 단독측위·DGPS 등)는 "근처지만 미확정"으로 분리해 경고한다.</para>
    /// <para><paramref name="toleranceMeters"/>가 비유한수(예: NaN)면 거리 조건이 성립하지 않아 항상
    /// <see cref="ArrivalState.NotArrived"/>다.</para>
    /// </summary>
    public static ArrivalState Assess(StakeGuidance guidance, double toleranceMeters, FixQuality quality)
    {
        // Fix quality is looked at only after the distance test passes. Outside the tolerance,
        // every quality gives NotArrived.
        if (!HasArrived(guidance, toleranceMeters))
        {
            return ArrivalState.NotArrived;
        }

        return quality == FixQuality.RtkFixed
            ? ArrivalState.Arrived
            : ArrivalState.NearButNotFixed;
    }
}
