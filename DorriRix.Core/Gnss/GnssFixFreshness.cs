namespace DorriRix.Core.Gnss;

/// <summary>
/// 플랫폼 어댑터가 마지막 fix가 도착한 UTC 시각을 보관할 때 쓰는 신선도 기준이다.
/// </summary>
public static class GnssFixFreshness
{
    /// <summary>표준 위치 구독 주기에서 대기·백그라운드 지연을 허용한 기본 표시 유지 시간이다.</summary>
    public static readonly TimeSpan DefaultMaxAge = TimeSpan.FromSeconds(3);

    /// <summary>
    /// A missing timestamp never counts as stale, and an age exactly equal to maxAge is still
    /// fresh.
    /// </summary>
    public static bool IsStale(
        DateTime? lastFixUtc,
        DateTime nowUtc,
        TimeSpan maxAge)
        => lastFixUtc is { } last && nowUtc - last > maxAge;

    /// <summary>
    /// <paramref name="maxAge"/>보다 오래된 fix이면
    /// <see cref="GnssFix.None"/>을 반환한다.
    /// </summary>
    public static GnssFix Current(
        in GnssFix fix,
        DateTime? lastFixUtc,
        DateTime nowUtc,
        TimeSpan maxAge)
        => IsStale(lastFixUtc, nowUtc, maxAge) ? GnssFix.None : fix;
}
