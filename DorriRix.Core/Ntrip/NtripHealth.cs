namespace DorriRix.Core.Ntrip;

/// <summary>
/// State of the NTRIP correction data flow.
/// </summary>
public enum NtripHealth
{
    /// <summary>Correction input is off.</summary>
    Off,

    /// <summary>No corrections are arriving.</summary>
    NotFlowing,

    /// <summary>Corrections arrive with interruptions.</summary>
    Intermittent,

    /// <summary>Corrections arrive in time.</summary>
    Flowing
}
