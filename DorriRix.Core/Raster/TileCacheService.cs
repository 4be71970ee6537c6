/*
 * Stores map tiles as files under CacheDirectory, with one {y}.jpg per tile inside nested z and x
 * folders. Reads return null for missing or unreadable tiles. Read and write errors inside the
 * guarded blocks are logged rather than thrown. A save writes a .tmp file first and then moves it
 * over the final name. The size, count and clear operations work on the whole folder tree.
 */
using DorriRix.Core.Diagnostics;

namespace DorriRix.Core.Raster;

/// <summary>
/// 다운로드한 정사영상 타일의 영구 디스크 캐싱을 담당합니다.
/// 캐시 파일은 {캐시 폴더}\z\x\y.jpg 형태로 저장됩니다.
/// </summary>
public sealed class TileCacheService
{
    public string CacheDirectory { get; }

    public TileCacheService(string? cacheDirectory = null)
    {
        // Null selects the per-user default below; the folder is not created until the first save.
        CacheDirectory = cacheDirectory ?? GetDefaultCacheDirectory();
    }

    public static string GetDefaultCacheDirectory()
    {
        // Falls back to local application data, then to the program directory, when the roaming
        // folder path is empty.
        string? appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (string.IsNullOrWhiteSpace(appData))
        {
            appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
        if (string.IsNullOrWhiteSpace(appData))
        {
            appData = AppContext.BaseDirectory;
        }

        return Path.Combine(appData, "dorririx", "cache", "tiles");
    }

    public string GetTileFilePath(int z, int x, int y)
    {
        // Example: z 12, x 3490, y 1587 → {CacheDirectory}/12/3490/1587.jpg; the extension is
        // fixed whatever the bytes hold.
        return Path.Combine(CacheDirectory, z.ToString(), x.ToString(), $"{y}.jpg");
    }

    public bool HasTile(int z, int x, int y) =>
        File.Exists(GetTileFilePath(z, x, y));

    public async Task<byte[]?> GetTileBytesAsync(int z, int x, int y, CancellationToken ct = default)
    {
        var tilePath = GetTileFilePath(z, x, y);
        // A missing file and a read error both give null, so callers see both as a cache miss.
        if (!File.Exists(tilePath))
        {
            return null;
        }

        try
        {
            return await File.ReadAllBytesAsync(tilePath, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("CACHE", $"타일 읽기 실패 ({z}/{x}/{y}): {ex.Message}");
            return null;
        }
    }

    public async Task SaveTileBytesAsync(int z, int x, int y, byte[] data, CancellationToken ct = default)
    {
        // Null or empty data is never written, so an empty response cannot become a cached tile.
        if (data == null || data.Length == 0)
        {
            return;
        }

        var tilePath = GetTileFilePath(z, x, y);
        var dir = Path.GetDirectoryName(tilePath);
        // Folder creation sits outside the try, so its exceptions reach the caller.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        try
        {
            // 중간에 끊긴 파일이 남지 않도록 임시 파일을 거쳐 파일 이동으로 교체합니다.
            var tempFile = tilePath + ".tmp";
            await File.WriteAllBytesAsync(tempFile, data, ct).ConfigureAwait(false);
            // overwrite: true replaces an existing tile; a failed write stops before the move and
            // leaves any old tile in place.
            File.Move(tempFile, tilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("CACHE", $"타일 저장 실패 ({z}/{x}/{y}): {ex.Message}");
        }
    }

    /// <summary>
    /// 캐시 폴더의 물리적 총 용량을 바이트 단위로 조회합니다.
    /// </summary>
    public long GetCacheSizeBytes()
    {
        if (!Directory.Exists(CacheDirectory)) return 0;

        try
        {
            var dir = new DirectoryInfo(CacheDirectory);
            // Sums every file, including leftover .tmp files, while GetCacheTileCount counts only
            // .jpg; any enumeration error reports 0.
            return dir.EnumerateFiles("*.*", SearchOption.AllDirectories).Sum(fi => fi.Length);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// 캐시 디렉터리에 저장된 정사영상 타일 파일의 총 개수를 조회합니다.
    /// </summary>
    public int GetCacheTileCount()
    {
        if (!Directory.Exists(CacheDirectory)) return 0;

        try
        {
            var dir = new DirectoryInfo(CacheDirectory);
            return dir.EnumerateFiles("*.jpg", SearchOption.AllDirectories).Count();
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// 캐시에 저장된 모든 타일 사진들을 삭제합니다. (비우기 기능)
    /// </summary>
    public void ClearCache()
    {
        if (!Directory.Exists(CacheDirectory)) return;

        try
        {
            // Deletes the cache root itself; SaveTileBytesAsync recreates the folders on the next
            // save.
            Directory.Delete(CacheDirectory, recursive: true);
            AppLogger.Info("CACHE", "타일 캐시 전체 삭제 완료: " + CacheDirectory);
        }
        catch (Exception ex)
        {
            AppLogger.Error("CACHE", "타일 캐시 삭제 실패: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// 캐시 용량을 UI에 표시하기 좋은 문자열로 변환합니다 (예: "128.5 MB (1,240개 타일)" 또는 "0 KB").
    /// </summary>
    public string FormatCacheSize()
    {
        long bytes = GetCacheSizeBytes();
        int count = GetCacheTileCount();

        // If either total is 0, the fixed zero text is returned.
        if (bytes <= 0 || count <= 0) return "0 KB (0개 타일)";
        double mb = bytes / (1024.0 * 1024.0);
        // Example: 134,742,016 bytes shows as 128.5 MB; 900,000 bytes is under 1 MB and shows as
        // 879 KB.
        if (mb >= 1.0)
        {
            return $"{mb:F1} MB ({count:N0}개 타일)";
        }
        double kb = bytes / 1024.0;
        return $"{kb:F0} KB ({count:N0}개 타일)";
    }
}
