namespace DorriRix.Abstractions.Platform;

/// <summary>
/// Keeps the screen awake while requested.
/// </summary>
public interface IScreenWake
{
    bool IsSupported { get; }
    /// <summary>
    /// Callers should check IsSupported before relying on this.
    /// </summary>
    void SetKeepAwake(bool keepAwake);
}
