namespace DorriRix.Core.Gnss.Ubx;

/// <summary>
/// 현재 fix 를 제공한 원천.
/// </summary>
public enum GnssFixSource
{
    None = 0,
    NmeaGga = 1,
    UbxNavPvt = 2,
    UbxNavHpPosLlh = 3,

    /// <summary>
    /// Unicore binary BESTNAVB.
    /// </summary>
    UnicoreBestNav = 4
}
