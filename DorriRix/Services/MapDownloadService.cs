using DorriRix.Core.Diagnostics;
using DorriRix.Core.Ftp;
using DorriRix.Core.Maps;
using DorriRix.Core.Ntrip;

namespace DorriRix.Services;

/// <summary>
/// 서버 지도를 뒤에서 한 장씩 받는다. 받을 것은 줄에 세우고, 멈추면 받은 만큼(<c>.part</c>)을 남겨 두었다가
/// 다시 받을 때 그 자리부터 잇는다. 진행은 <see cref="MapDownloadProgress"/> 로 알리며, 알림은 백그라운드
/// 스레드에서 온다.
/// </summary>
public sealed class MapDownloadService
{
    private const string PartialSuffix = ".part";

    private readonly string _localRoot;
    private readonly FtpConfig _ftp;
    private readonly string _remoteRoot;
    private readonly Action<MapDownloadProgress> _onProgress;
    private readonly Lock _gate = new();
    private readonly List<MapCatalogEntry> _queue = new();
    private MapCatalogEntry? _inFlight;
    private CancellationTokenSource? _transferCts;
    private bool _dropInFlight;
    private bool _paused;
    private Task? _worker;

    public MapDownloadService(string localRoot, FtpConfig ftp, string remoteRoot, Action<MapDownloadProgress> onProgress)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localRoot);
        ArgumentNullException.ThrowIfNull(ftp);
        ArgumentNullException.ThrowIfNull(onProgress);
        _localRoot = localRoot;
        _ftp = ftp;
        _remoteRoot = remoteRoot.TrimEnd('/');
        _onProgress = onProgress;
    }

    /// <summary>지금 받고 있는 지도. 없으면 null.</summary>
    public MapCatalogEntry? InFlight { get { lock (_gate) return _inFlight; } }

    /// <summary>줄에 서서 기다리는 지도 수(받는 중인 것은 빼고).</summary>
    public int PendingCount { get { lock (_gate) return _queue.Count; } }

    public bool IsPaused { get { lock (_gate) return _paused; } }

    /// <summary>지도 파일을 둘 자리: 회차 폴더별로 나눈다.</summary>
    public string GetLocalPath(MapCatalogEntry entry) => Path.Combine(_localRoot, entry.Folder, entry.Name);

    /// <summary>기기에 다 받아 둔 지도인지(크기가 서버와 같아야 한다).</summary>
    public bool IsReady(MapCatalogEntry entry)
    {
        var file = new FileInfo(GetLocalPath(entry));
        return file.Exists && (entry.SizeBytes <= 0 || file.Length == entry.SizeBytes);
    }

    public bool IsQueuedOrInFlight(MapCatalogEntry entry)
    {
        lock (_gate)
        {
            return _queue.Contains(entry) || _inFlight == entry;
        }
    }

    /// <summary>아직 없는 지도를 줄에 세우고, 멈춘 상태가 아니면 받기 시작한다.</summary>
    public void Start(IEnumerable<MapCatalogEntry> entries)
    {
        var queued = new List<MapCatalogEntry>();
        lock (_gate)
        {
            foreach (var entry in entries)
            {
                if (_queue.Contains(entry) || _inFlight == entry || IsReady(entry))
                {
                    continue;
                }
                _queue.Add(entry);
                queued.Add(entry);
            }
        }
        foreach (var entry in queued)
        {
            _onProgress(new MapDownloadProgress(entry, MapDownloadState.Queued, 0, entry.SizeBytes, "받을 차례를 기다립니다"));
        }
        Kick();
    }

    /// <summary>받기를 멈춘다. 받던 지도는 줄 맨 앞으로 돌아가고 받은 만큼은 남는다.</summary>
    public void Pause()
    {
        lock (_gate)
        {
            _paused = true;
            _transferCts?.Cancel();
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            _paused = false;
        }
        Kick();
    }

    /// <summary>지도 하나를 줄에서 빼고, 받는 중이면 멈춘다. 받은 만큼은 남긴다.</summary>
    public void Cancel(MapCatalogEntry entry)
    {
        bool removed;
        lock (_gate)
        {
            removed = _queue.Remove(entry);
            if (_inFlight == entry)
            {
                _dropInFlight = true;
                _transferCts?.Cancel();
            }
        }
        if (removed)
        {
            _onProgress(new MapDownloadProgress(entry, MapDownloadState.NotDownloaded, 0, entry.SizeBytes, entry.SizeText));
        }
    }

    /// <summary>줄을 비우고 받던 것도 멈춘다. 받은 만큼은 남아 다시 받으면 잇는다.</summary>
    public void StopAll()
    {
        lock (_gate)
        {
            _queue.Clear();
            if (_inFlight is not null)
            {
                _dropInFlight = true;
                _transferCts?.Cancel();
            }
        }
    }

    /// <summary>기기에서 지도 파일과 받다 만 조각을 지운다.</summary>
    public bool TryDelete(MapCatalogEntry entry, out string error)
    {
        Cancel(entry);
        try
        {
            var path = GetLocalPath(entry);
            File.Delete(path);
            File.Delete(path + PartialSuffix);
            error = "";
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            AppLogger.Warn("MAPS", $"{entry.DisplayName} 을 지우지 못했습니다: {ex.Message}");
            return false;
        }
    }

    private void Kick()
    {
        lock (_gate)
        {
            if (_paused || _queue.Count == 0 || _worker is not null)
            {
                return;
            }
            _worker = Task.Run(RunAsync);
        }
    }

    private async Task RunAsync()
    {
        while (true)
        {
            MapCatalogEntry entry;
            CancellationTokenSource cts;
            lock (_gate)
            {
                if (_paused || _queue.Count == 0)
                {
                    // Cleared under the gate, so a Start that queues right after this still finds no
                    // worker and starts a new one.
                    _worker = null;
                    return;
                }
                entry = _queue[0];
                _queue.RemoveAt(0);
                _inFlight = entry;
                _dropInFlight = false;
                cts = _transferCts = new CancellationTokenSource();
            }

            var progress = await DownloadAsync(entry, cts.Token).ConfigureAwait(false);
            lock (_gate)
            {
                // A pause (a cancel that did not drop the map) puts the interrupted map back at the
                // front so Resume continues it.
                if (cts.IsCancellationRequested && !_dropInFlight)
                {
                    _queue.Insert(0, entry);
                    progress = progress with { State = MapDownloadState.Queued, Message = "멈춤 — 다시 이으면 받은 자리부터" };
                }
                _inFlight = null;
                _transferCts = null;
            }
            cts.Dispose();
            _onProgress(progress);
        }
    }

    /// <summary>한 장을 받고, 끝난 상태를 돌려준다(알리기는 부른 쪽이 줄을 고친 뒤에 한다).</summary>
    private async Task<MapDownloadProgress> DownloadAsync(MapCatalogEntry entry, CancellationToken token)
    {
        var path = GetLocalPath(entry);
        var partial = path + PartialSuffix;
        long received = 0;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var local = new FileStream(partial, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                var resumeFrom = local.Length;
                received = resumeFrom;
                var message = resumeFrom > 0 ? "이어받는 중" : "받는 중";
                var meter = new ByteRateMeter();
                _onProgress(new MapDownloadProgress(entry, MapDownloadState.Downloading, received, entry.SizeBytes, message));
                var report = new Progress(bytes =>
                {
                    var now = DateTime.UtcNow;
                    meter.Add(now, bytes - received);
                    received = bytes;
                    _onProgress(new MapDownloadProgress(entry, MapDownloadState.Downloading, bytes, entry.SizeBytes, message,
                        meter.BytesPerSecond(now)));
                });

                await using var ftp = new FtpClient(_ftp);
                await ftp.DownloadAsync($"{_remoteRoot}/{entry.Folder}/{entry.Name}", local, resumeFrom, report, token)
                    .ConfigureAwait(false);
                received = local.Length;
            }

            if (entry.SizeBytes > 0 && received != entry.SizeBytes)
            {
                // A server file that changed size under us cannot be resumed: start over next time.
                File.Delete(partial);
                throw new IOException($"크기가 맞지 않습니다 ({received:N0} / {entry.SizeBytes:N0} 바이트)");
            }
            File.Move(partial, path, overwrite: true);
            AppLogger.Info("MAPS", $"{entry.DisplayName} 받기 완료 ({received / 1048576.0:F1} MB)");
            return new MapDownloadProgress(entry, MapDownloadState.Ready, received, entry.SizeBytes, "받아 둠");
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // Paused or cancelled: the partial file stays for the next resume.
            return new MapDownloadProgress(entry, MapDownloadState.NotDownloaded, received, entry.SizeBytes, entry.SizeText);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("MAPS", $"{entry.DisplayName} 을 받지 못했습니다: {ex.Message}");
            return new MapDownloadProgress(entry, MapDownloadState.Failed, received, entry.SizeBytes, "받지 못함 — " + ex.Message);
        }
    }

    /// <summary>받는 스레드에서 바로 부르는 진행 알림(<see cref="Progress{T}"/> 처럼 다른 스레드로 넘기지 않는다).</summary>
    private sealed class Progress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
