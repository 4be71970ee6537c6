using DorriRix.Core.Maps;

namespace DorriRix.Services;

/// <summary>다운로드 진행 상황.</summary>
public readonly record struct MapDownloadProgress(
    MapCatalogEntry Entry,
    MapDownloadState State,
    long ReceivedBytes,
    long TotalBytes,
    string Message,
    double BytesPerSecond = 0)
{
    /// <summary>전송 속도를 사람이 읽는 글로. 아직 잴 수 없으면 빈칸.</summary>
    public string SpeedText => BytesPerSecond <= 0
        ? ""
        : BytesPerSecond >= 1024.0 * 1024
            ? $"{BytesPerSecond / (1024.0 * 1024):F1} MB/s"
            : $"{BytesPerSecond / 1024:F0} KB/s";
}
