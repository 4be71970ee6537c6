/*
 * Describes a GNSS link's abilities as three flags.
 */
namespace DorriRix.Abstractions.Gnss;

/// <summary>Способности линка.</summary>
public readonly record struct GnssLinkCapabilities(
    bool CanEnumeratePorts,
    bool CanSendCorrections,
    bool RequiresRuntimePermission)
{
    /// <summary>
    /// The default value, with all three flags false.
    /// </summary>
    public static GnssLinkCapabilities None => default;
}
