namespace DorriRix.Services;

/// <summary>
/// Progress of an offline map download for one map.
/// </summary>
public enum MapDownloadState
{
    NotDownloaded,
    Queued,
    Downloading,
    Ready,
    Failed
}
