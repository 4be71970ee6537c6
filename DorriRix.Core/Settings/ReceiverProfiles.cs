/*
 * Tests whether a receiver profile is either Unicore profile, binary or NMEA.
 */
namespace DorriRix.Core.Settings;

public static class ReceiverProfiles
{
    /// <summary>Unicore 수신기(바이너리·NMEA 최소)면 true.</summary>
    public static bool IsUnicore(ReceiverProfile profile) =>
        profile is ReceiverProfile.UnicoreBinary or ReceiverProfile.UnicoreNmea;
}
