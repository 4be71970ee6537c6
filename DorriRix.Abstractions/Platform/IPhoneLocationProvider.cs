/*
 * Says whether the phone supplies a location and fetches one asynchronously.
 */
namespace DorriRix.Abstractions.Platform;

public interface IPhoneLocationProvider
{
    bool IsSupported { get; }
    Task<PhoneLocationResult> GetCurrentAsync(CancellationToken cancellationToken);
}
