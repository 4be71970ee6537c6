namespace DorriRix.Core.Ntrip;

/// <summary>
/// 캐스터가 SOURCETABLE STR 레코드로 내놓는 마운트포인트 한 줄.
/// </summary>
/// <param name="MountPoint">NTRIP 요청 경로에 쓰는 이름. '/' 는 붙이지 않는다.</param>
/// <param name="Identifier">캐스터가 붙인 설명.</param>
/// <param name="Format">RTCM 3.2 / RTCM 3.3 등.</param>
/// <param name="Latitude">STR 9번 필드(STR 이 0번). 공란이면 NaN.</param>
/// <param name="Longitude">STR 10번 필드. 공란이면 NaN.</param>
/// <param name="RequiresGga">STR 11번 필드(NMEA)가 1 — 캐스터에 GGA 를 올려야 보정이 온다.</param>
/// <param name="IsNetwork">네트워크 보정이면 true.</param>
public readonly record struct NtripMountPoint(
    string MountPoint,
    string Identifier,
    string Format,
    double Latitude,
    double Longitude,
    bool RequiresGga,
    bool IsNetwork)
{
    /// <summary>
    /// Both coordinates must be present; entries with a blank latitude or longitude can't be placed
    /// by position.
    /// </summary>
    public bool HasPosition => !double.IsNaN(Latitude) && !double.IsNaN(Longitude);

    /// <summary>
    /// 목록에 보일 글.
    /// 설명이 마운트포인트와 같으면 한 번만 낸다 — "0028 · 0028" 같은 중복 줄이다.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Identifier) || Identifier == MountPoint ? MountPoint : $"{MountPoint} · {Identifier}";
}
