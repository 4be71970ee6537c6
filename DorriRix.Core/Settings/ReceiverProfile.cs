namespace DorriRix.Core.Settings;

/// <summary>
/// GNSS receiver type and output protocol.
/// </summary>
public enum ReceiverProfile
{
    /// <summary>
    /// The position of each member sets its stored value, so adding members anywhere but the end
    /// changes saved settings.
    /// </summary>
    Ublox,
    UnicoreBinary,
    UnicoreNmea
}
