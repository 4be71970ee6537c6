namespace DorriRix.Abstractions.Platform;

/// <summary>
/// The kind of the current network connection.
/// </summary>
public enum NetworkKind
{
    None,
    Unmetered,
    Metered,
    Unknown,
}

public interface INetworkInfo
{
    /// <summary>
    /// Unknown is kept apart from None, so not knowing the network is never reported as having no
    /// connection.
    /// </summary>
    NetworkKind Current { get; }
}
