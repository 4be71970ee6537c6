/*
 * Outcomes of a phone location request: success, or why no location came back.
 */
namespace DorriRix.Abstractions.Platform;

public enum PhoneLocationStatus
{
    Ok,
    PermissionDenied,
    Unavailable,
    TimedOut,
    NotSupported,
}
