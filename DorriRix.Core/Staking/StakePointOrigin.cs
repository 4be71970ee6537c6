namespace DorriRix.Core.Staking;

/// <summary>
/// How a stake point was created.
/// </summary>
public enum StakePointOrigin
{
    /// <summary>Picked on the image.</summary>
    FromImage,

    /// <summary>Registered by measurement</summary>
    Measured,

    /// <summary>Imported from file</summary>
    Imported,

    /// <summary>Received from a shared file.</summary>
    Shared
}
