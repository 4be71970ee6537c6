/*
 * Pairs a link open status with a free-text detail string.
 */
namespace DorriRix.Abstractions.Gnss;

/// <summary>Результат открытия.</summary>
public readonly record struct GnssLinkOpenResult(GnssLinkStatus Status, string Detail)
{
    public bool IsOpen => Status == GnssLinkStatus.Opened;

    /// <summary>
    /// Sets the status to Opened, so IsOpen returns true.
    /// </summary>
    public static GnssLinkOpenResult Opened(string detail) => new(GnssLinkStatus.Opened, detail);
}
