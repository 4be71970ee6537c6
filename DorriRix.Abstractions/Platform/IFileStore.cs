namespace DorriRix.Abstractions.Platform;

/// <summary>
/// Storage layout owned by the platform.
/// </summary>
public interface IFileStore
{
    string OrthoDirectory { get; }
    string DataDirectory { get; }

    /// <summary>
    /// The caller owns the returned stream and must dispose it.
    /// </summary>
    Stream OpenRead(string path);
}
