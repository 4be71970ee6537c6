namespace DorriRix.ViewModels;

/// <summary>
/// Lifecycle state of a GNSS link as shown in the UI.
/// </summary>
public enum GnssLinkPhase
{
    /// <summary>
    /// Disconnected is the default value; Stalled is listed after Receiving.
    /// </summary>
    Disconnected,
    Opened,
    Receiving,
    Stalled
}
