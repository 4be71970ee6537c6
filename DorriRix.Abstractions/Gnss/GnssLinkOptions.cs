namespace DorriRix.Abstractions.Gnss;

/// <summary>
/// Serial port binding for the external GNSS receiver.
/// </summary>
public readonly record struct GnssLinkOptions(string PortName, int BaudRate)
{
    /// <summary>
    /// Used when no rate is chosen, and it is one of the supported rates listed below.
    /// </summary>
    public const int DefaultBaudRate = 230_400;
    public const int UbloxVendorId = 0x1546;

    /// <summary>
    /// Returned as a span over constant data, so reading it allocates nothing; it is ordered from
    /// slowest to fastest.
    /// </summary>
    public static ReadOnlySpan<int> SupportedBaudRates => [115_200, DefaultBaudRate, 460_800];
}
