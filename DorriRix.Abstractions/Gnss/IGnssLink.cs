namespace DorriRix.Abstractions.Gnss;

/// <summary>
/// Platform-owned GNSS I/O boundary.  Implementations expose raw serial bytes only.
/// </summary>
public interface IGnssLink : IAsyncDisposable
{
    /// <summary>
    /// Callers can check what the link offers before asking to open it.
    /// </summary>
    GnssLinkCapabilities Capabilities { get; }

    bool IsOpen { get; }

    /// <summary>
    /// Failure is reported through the result rather than by throwing for the cases named in
    /// GnssLinkStatus.
    /// </summary>
    ValueTask<GnssLinkOpenResult> OpenAsync(
        GnssLinkOptions options,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns the number of bytes placed in the buffer, which may be fewer than its length.
    /// </summary>
    ValueTask<int> ReadAsync(
        Memory<byte> buffer,
        CancellationToken cancellationToken);

    ValueTask WriteAsync(
        ReadOnlyMemory<byte> buffer,
        CancellationToken cancellationToken);
}
