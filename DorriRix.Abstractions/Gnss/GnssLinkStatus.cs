namespace DorriRix.Abstractions.Gnss;

/// <summary>
/// Outcome of opening the external receiver port; only Opened means the link can be read and
/// written.
/// </summary>
public enum GnssLinkStatus
{
    /// <summary>
    /// The requested external GNSS serial port is open.
    /// </summary>
    Opened,

    /// <summary>
    /// No supported external port is attached.
    /// </summary>
    DeviceNotFound,

    /// <summary>
    /// Permission to access the device is unavailable.
    /// </summary>
    PermissionDenied,

    /// <summary>
    /// The port is already in use.
    /// </summary>
    PortBusy,

    /// <summary>
    /// The requested transport or protocol is not available through this implementation.
    /// </summary>
    NotSupported,

    /// <summary>
    /// The user has been asked for access to the device and has not answered yet; opening again
    /// after the approval succeeds.
    /// </summary>
    PermissionPending,
}
