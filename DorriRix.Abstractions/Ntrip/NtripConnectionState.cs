/*
 * Stages an NTRIP correction connection can be in, including reconnecting and failure.
 */
namespace DorriRix.Abstractions.Ntrip;

public enum NtripConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Streaming,
    Reconnecting,
    Failed,
}
