/*
 * Asks the user for USB device or location access, returning the answer asynchronously.
 */
namespace DorriRix.Abstractions.Platform;

public interface IPermissionPrompt
{
    ValueTask<bool> RequestUsbAccessAsync(CancellationToken cancellationToken);
    ValueTask<bool> RequestLocationAsync(CancellationToken cancellationToken);
}
