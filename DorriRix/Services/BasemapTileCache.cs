using System.Net.Http;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Maps;

namespace DorriRix.Services;

/// <summary>
/// 기저지도 타일을 가져와 디스크에 캐시하고 화면에 그릴 수 있게 내놓는다.
///
/// 세 단계로 찾는다. 메모리에 있으면 바로 쓰고, 디스크에 있으면 읽고, 둘 다
/// 없으면 내려받는다. 받은 것은 디스크에 남겨 두므로 다음에 열 때는 네트워크가
/// 필요하지 않다.
///
/// 타일을 다 받으면 알리는 일은 호출부가 정한다.
/// </summary>
public sealed class BasemapTileCache : IDisposable
{
    /// <summary>
    /// 타일 하나를 읽거나 받아 메모리에 올렸거나 출처가 바뀌었다는 신호. 디스크 캐시가 바뀌지 않아도 올라온다.
    /// </summary>
    public event EventHandler? TileReady;

    /// <summary>
    /// Called from the UI thread paths shown (SetSource and the dispatcher callback), so handlers
    /// run there.
    /// </summary>
    private void RaiseTileReady()
    {
        TileReady?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>디스크에 캐시해 둘 자리. 로컬 응용 데이터 폴더 아래에 둔다.</summary>
    // Create: on Linux a missing ~/.local/share would otherwise give "" and a path under the current directory.
    public static string CacheDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "dorririx", "basemap");

    private const int MaxTiles = 200;
    private const int MaxConcurrentFetches = 4;

    private readonly HttpClient _http;
    /// <summary>
    /// Caps network downloads at 4 at a time; disk reads are not gated.
    /// </summary>
    private readonly SemaphoreSlim _fetchGate = new(MaxConcurrentFetches, MaxConcurrentFetches);
    private readonly Dictionary<TileIndex, Bitmap> _tiles = new();
    private readonly LinkedList<TileIndex> _order = new();
    private readonly Dictionary<TileIndex, LinkedListNode<TileIndex>> _orderNodes = new();
    private readonly HashSet<TileIndex> _inFlight = new();
    /// <summary>
    /// Maps a tile to the TickCount64 of its last failure so it is not retried for 20 seconds.
    /// </summary>
    private readonly Dictionary<TileIndex, long> _failed = new();
    private const long RetryFailedAfterMs = 20_000;
    private readonly Action _onTileReady;
    private bool _disposed;

    /// <summary>지금 쓰는 기저지도 출처. 바꾸면 메모리를 비운다.</summary>
    public BasemapSource Source { get; private set; } = BasemapSources.Get("google-hybrid");

    public BasemapTileCache(Action onTileReady, HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(onTileReady);
        _onTileReady = onTileReady;
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        // 일부 타일 서버는 연락 가능한 식별자가 없는 요청을 거부한다.
        if (!_http.DefaultRequestHeaders.Contains("User-Agent"))
        {
            _http.DefaultRequestHeaders.Add("User-Agent", "dorririx/1.0 (+https://dorririx.example/)");
        }
    }

    /// <summary>
    /// 기저지도 출처를 바꾼다.
    ///
    /// 타일은 출처마다 따로 캐시하므로 예전 출처의 것이 이어지지는 않는다. 메모리에
    /// 올려 둔 비트맵은 쓸 수 없게 되므로 비우고 화면을 새로 그린다. 디스크 캐시는
    /// 남겨 두어 다시 돌아올 때 다시 받지 않게 한다.
    /// </summary>
    public void SetSource(BasemapSource source)
    {
        // The same source id is a no-op, so memory is not cleared and no redraw is raised.
        if (string.Equals(source.Id, Source.Id, StringComparison.Ordinal))
        {
            return;
        }

        Source = source;
        // ClearMemory also empties the failure list, so tiles that failed under the old source are
        // retried at once. In-flight tiles are not cleared; their results are dropped by the
        // source check in LoadAsync.
        ClearMemory();
        RaiseTileReady();

        AppLogger.Info("BASEMAP", $"기저지도 출처를 {source.DisplayName} 으로 바꿨습니다.");
    }

    /// <summary>메모리의 타일을 비운다. 출처를 바꾸었을 때 화면을 이전 것으로 그리지 않게 한다.</summary>
    public void ClearMemory()
    {
        foreach (var tile in _tiles.Values)
        {
            tile.Dispose();
        }

        _tiles.Clear();
        _order.Clear();
        _orderNodes.Clear();
        _failed.Clear();
    }

    /// <summary>
    /// 디스크에 캐시된 타일을 모두 지운다. 돌려주는 것은 비우기 전 크기(바이트).
    /// </summary>
    public static long ClearDiskCache()
    {
        try
        {
            var dir = new DirectoryInfo(CacheDirectory);
            if (!dir.Exists)
            {
                return 0;
            }

            // Size is summed before deleting so the freed amount can be reported; a failure midway
            // returns 0 even if some files were removed.
            var size = dir.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            dir.Delete(recursive: true);

            AppLogger.Info("BASEMAP", $"기저지도 파일 캐시를 비웠습니다 ({size / (1024.0 * 1024):F1} MB).");
            return size;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("BASEMAP", $"기저지도 캐시를 비우지 못했습니다: {ex.Message}");
            return 0;
        }
    }

    /// <summary>디스크에 캐시된 타일의 전체 크기(바이트).</summary>
    public static long GetDiskCacheSize()
    {
        try
        {
            var dir = new DirectoryInfo(CacheDirectory);
            return dir.Exists ? dir.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// 타일의 비트맵을 지금 돌려준다. 메모리에 없으면 null.
    ///
    /// <paramref name="fetchIfMissing"/> 가 참이면 없을 때 비동기로 디스크에서 읽거나
    /// 받기 시작하고, 다 되면 <see cref="TileReady"/> 를 올린다.
    /// </summary>
    public Bitmap? GetOrFetch(TileIndex tile, bool fetchIfMissing = true)
    {
        if (_disposed)
        {
            return null;
        }

        // Not thread-safe; these collections are only touched on the UI thread, which callers of
        // this method must be on.
        if (_tiles.TryGetValue(tile, out var cached))
        {
            Touch(tile);
            return cached;
        }

        if (!fetchIfMissing)
        {
            return null;
        }

        if (_failed.TryGetValue(tile, out var tick))
        {
            // Example: a tile that failed at tick 100000 returns null until tick 120000, then is
            // removed and fetched again.
            if (Environment.TickCount64 - tick < RetryFailedAfterMs)
            {
                return null;
            }

            _failed.Remove(tile);
        }

        // Add fails when the tile is already loading, which keeps one load per tile.
        if (!_inFlight.Add(tile))
        {
            // 이미 가져오는 중이다.
            return null;
        }

        // 뒤늦게 끝난 타일이 다른 출처의 칸에 들어가지 않도록 시작할 때의 출처를
        // 묶어 둔다.
        _ = LoadAsync(tile, Source);
        return null;
    }

    /// <summary>못 쓰는 파일은 남겨 두지 않는다. 다음에 다시 받아 캐시하게 한다.</summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    private async Task LoadAsync(TileIndex tile, BasemapSource source)
    {
        try
        {
            var path = PathFor(source, tile);
            var bytes = await ReadFileAsync(path).ConfigureAwait(false);
            if (bytes == null)
            {
                // The gate is entered only for network fetches, so cached tiles load without
                // waiting for slow downloads.
                await _fetchGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    bytes = await _http.GetByteArrayAsync(source.BuildUrl(tile)).ConfigureAwait(false);
                    // A failed disk write is logged inside WriteFileAsync and does not stop the
                    // tile from being shown.
                    await WriteFileAsync(path, bytes).ConfigureAwait(false);
                }
                finally
                {
                    _fetchGate.Release();
                }
            }

            // Checked before decoding to skip the work when the source changed; checked again on
            // the UI thread because the source can change in between.
            if (_disposed || !string.Equals(source.Id, Source.Id, StringComparison.Ordinal))
            {
                return;
            }

            Bitmap bitmap;
            try
            {
                using var stream = new MemoryStream(bytes);
                bitmap = new Bitmap(stream);
            }
            catch
            {
                // 손상되었거나 다른 형식의 파일. 캐시에 남기지 않는다.
                TryDelete(path);
                // Rethrown so the tile lands in the failure list and is not retried for 20
                // seconds.
                throw;
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_disposed || !string.Equals(source.Id, Source.Id, StringComparison.Ordinal))
                {
                    // A bitmap no longer wanted is disposed here, since nothing else owns it.
                    bitmap.Dispose();
                    return;
                }

                Add(tile, bitmap);
                _onTileReady();
                RaiseTileReady();
            });
        }
        catch (Exception ex)
        {
            await Dispatcher.UIThread.InvokeAsync(() => _failed[tile] = Environment.TickCount64);
            AppLogger.Debug("BASEMAP", $"타일 {tile.Z}/{tile.X}/{tile.Y} 를 얻지 못했습니다: {ex.Message}");
        }
        finally
        {
            // Removal happens last, after the failure mark, so a new request cannot start before
            // the tile is marked failed.
            await Dispatcher.UIThread.InvokeAsync(() => _inFlight.Remove(tile));
        }
    }

    private static string PathFor(BasemapSource source, TileIndex tile)
    {
        return Path.Combine(
            CacheDirectory, source.Id, tile.Z.ToString(), tile.X.ToString(), $"{tile.Y}.tile");
    }

    private static async Task<byte[]?> ReadFileAsync(string path)
    {
        try
        {
            return File.Exists(path) ? await File.ReadAllBytesAsync(path).ConfigureAwait(false) : null;
        }
        catch
        {
            return null;
        }
    }

    private static async Task WriteFileAsync(string path, byte[] bytes)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var temp = path + ".tmp";
            await File.WriteAllBytesAsync(temp, bytes).ConfigureAwait(false);
            // Written under a temporary name and moved, so a reader never sees a half-written tile
            // file.
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            AppLogger.Debug("BASEMAP", $"타일을 파일로 남기지 못했습니다: {ex.Message}");
        }
    }

    private void Add(TileIndex tile, Bitmap bitmap)
    {
        // A tile loaded twice keeps the first bitmap and disposes the new one.
        if (_tiles.ContainsKey(tile))
        {
            bitmap.Dispose();
            return;
        }

        _tiles[tile] = bitmap;
        _orderNodes[tile] = _order.AddFirst(tile);

        // Least recently used tiles sit at the tail; example: adding the 201st tile disposes the
        // one at the end.
        while (_order.Count > MaxTiles)
        {
            var old = _order.Last!.Value;
            _order.RemoveLast();
            _orderNodes.Remove(old);
            if (_tiles.Remove(old, out var discarded))
            {
                discarded.Dispose();
            }
        }
    }

    private void Touch(TileIndex tile)
    {
        if (_orderNodes.TryGetValue(tile, out var node) && node != _order.First)
        {
            _order.Remove(node);
            _order.AddFirst(node);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        ClearMemory();
        _fetchGate.Dispose();
        _http.Dispose();
    }
}
