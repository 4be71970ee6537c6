namespace DorriRix.Core.Staking;

/// <summary>측점을 화살표로 조금씩 옮기는 간격.</summary>
public static class MapNudge
{
    /// <summary>저장된 간격이 없을 때 쓰는 기본 간격 (10 cm).</summary>
    public const double FallbackStepMeters = 0.1;
}
