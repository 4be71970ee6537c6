namespace DorriRix.Core.Gnss;

/// <summary>
/// NMEA GGA fix quality indicator.
/// </summary>
public enum FixQuality
{
    /// <summary>
    /// Unknown is outside the GGA range and marks a quality that has not been read.
    /// </summary>
    Unknown = -1,
    Invalid = 0,
    Single = 1,
    Differential = 2,
    /// <summary>
    /// No member has value 3, so a raw value of 3 does not match a named quality.
    /// </summary>
    RtkFixed = 4,
    RtkFloat = 5,
    DeadReckoning = 6
}
