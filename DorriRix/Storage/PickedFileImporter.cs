using Avalonia.Platform.Storage;
using DorriRix.Core.Diagnostics;
namespace DorriRix.Storage;

/// <summary>
/// 직접 고른 이미지 파일을 읽을 수 있는 로컬 경로로 바꾼다.
///
/// 사용자가 파일 선택기로 고른 경로는 권한 문제로 바로 열어 보지 못하는 경우가
/// 있으므로, 읽을 때 실제로 열리는 사본을 만든다. 고정 크기로 나누어 읽어
/// 큰 .tif 도 메모리를 많이 차지하지 않는다.
/// </summary>
public static class PickedFileImporter
{
    /// <summary>앱이 이미지를 두는 로컬 폴더.</summary>
    public static string ImageDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "dorririx", "images");

    /// <summary>
    /// 직접 고른 이미지가 저장되는 로컬 폴더. `ApplicationData/images` 의
    /// 데이터세트별 하위 폴더와는 분리되어 있어, 서버 지도에 영향을 주지 않고
    /// 따로 지울 수 있다.
    /// </summary>
    public static string LocalDirectory { get; } = Path.Combine(ImageDirectory, "local");

    /// <summary>한 번에 쓰는 완충 크기.</summary>
    private const int BufferSize = 1024 * 1024;

    /// <summary>
    /// 들여온 이미지 중 <paramref name="keepPaths"/> 에 없는 것을 지운다.
    ///
    /// 새로 고른 파일은 덮어쓰지 않고 사본을 만들어 두므로, 파일 선택기로
    /// 가져온 이미지가 들어 있는 폴더에는 고른 횟수만큼 사본이 쌓인다.
    /// 이 폴더는 서버 지도와 갈라져 있어 지도 목록에는 나오지 않으므로,
    /// 어서 느는지 모르게 디스크만 채우게 된다.
    ///
    /// 정리할 때마다 직전까지 쓰던 사본은 남겨 놓는다. 방금 고른 이미지를
    /// 화면이 아직 그리고 있을 수 있어서다.
    /// </summary>
    public static int ClearPreviousImports(IEnumerable<string> keepPaths)
    {
        // A null sequence throws before anything is touched; an empty one keeps nothing, so every
        // file in the local folder is deleted.
        ArgumentNullException.ThrowIfNull(keepPaths);

        // Comparison ignores case, so a keep path that differs from the file's full name only in
        // letter case still protects that file. Paths must be full paths, since they are matched
        // against FileInfo.FullName.
        var keep = keepPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var removed = 0;

        try
        {
            var directory = new DirectoryInfo(LocalDirectory);
            if (!directory.Exists)
            {
                return 0;
            }

            // Only top-level files are visited; subfolders and their contents are never removed
            // here.
            foreach (var file in directory.GetFiles())
            {
                if (keep.Contains(file.FullName))
                {
                    continue;
                }

                // One failed delete is logged and skipped so the rest of the folder is still
                // cleaned; the count includes only files actually removed.
                try
                {
                    file.Delete();
                    removed++;
                }
                catch (Exception ex)
                {
                    // 화면이 아직 잡고 있는 사본은 지우지 못한다. 다음에 다시 고를 때
                    // 치운다.
                    AppLogger.Info("IMPORT", $"{file.Name} 을 지우지 못했습니다: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            // Failure to list the folder is logged, not thrown, and the count of files already
            // removed is still returned.
            AppLogger.Warn("IMPORT", $"들여온 이미지를 정리하지 못했습니다: {ex.Message}");
        }

        if (removed > 0)
        {
            AppLogger.Info("IMPORT", $"직접 고른 이미지 {removed}개를 정리했습니다 (서버 지도는 그대로).");
        }

        return removed;
    }

    /// <summary>
    /// 저장소 파일을 앱이 읽을 수 있는 로컬 경로로 만든다.
    /// </summary>
    public static async Task<ImportedFile> ImportAsync(
        IStorageFile file, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(file);

        var name = string.IsNullOrWhiteSpace(file.Name) ? "image" : file.Name;

        try
        {
            // 가능하면 원본 경로를 그대로 쓴다. 대용량 GeoTIFF 를 복사하면 시간과
            // 디스크를 크게 쓰므로, 읽을 수 있는 로컬 경로라면 그대로 연다.
            var localPath = file.TryGetLocalPath();
            // A path that is returned but does not exist on disk falls through to the copy, so a
            // stale or inaccessible local path never reaches the caller.
            if (!string.IsNullOrWhiteSpace(localPath) && File.Exists(localPath))
            {
                AppLogger.Info("IMPORT", $"파일 경로를 그대로 사용합니다: {localPath}");
                return new ImportedFile(localPath, name, string.Empty);
            }

            AppLogger.Info("IMPORT", $"경로로 열 수 없어 앱 저장소로 복사합니다: {name}");

            Directory.CreateDirectory(LocalDirectory);
            // Two picked files with the same name map to the same target, so the later one
            // replaces the earlier copy unless the sizes match.
            var safeName = SanitizeFileName(name);
            var targetPath = Path.Combine(LocalDirectory, safeName);

            await using var source = await file.OpenReadAsync().ConfigureAwait(false);
            var expectedSize = await TryGetSizeAsync(file, source).ConfigureAwait(false);

            // 같은 이름으로 이미 복사해 둔 파일이 있으면 다시 쓰지 않는다.
            if (File.Exists(targetPath) && expectedSize > 0
                && new FileInfo(targetPath).Length == expectedSize)
            {
                AppLogger.Info("IMPORT", $"이미 들여온 사본을 재사용합니다: {targetPath}");
                return new ImportedFile(targetPath, name, string.Empty);
            }

            // 임시 이름으로 쓰고 끝나면 바꾸어, 복사가 도중에 끊겨도 반쪽짜리 파일이
            // 원래 이름으로 남지 않는다.
            var tempPath = targetPath + ".importing";

            await using (var target = new FileStream(
                tempPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize))
            {
                var buffer = new byte[BufferSize];
                long copied = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    copied += read;

                    // With an unknown size no progress is reported at all rather than a misleading
                    // fraction.
                    if (expectedSize > 0)
                    {
                        // Example: 3 MB copied of a 12 MB file reports 0.25; the clamp caps it at
                        // 1 if the source grows beyond its reported size.
                        progress?.Report(Math.Clamp(copied / (double)expectedSize, 0, 1));
                    }
                }
            }

            // The move happens only after the write stream is closed by the using block, so the
            // renamed file is complete.
            File.Move(tempPath, targetPath, overwrite: true);
            AppLogger.Info("IMPORT", $"복사 완료: {targetPath} ({new FileInfo(targetPath).Length / (1024.0 * 1024):F1} MB)");

            return new ImportedFile(targetPath, name, string.Empty);
        }
        catch (OperationCanceledException)
        {
            // A cancelled copy leaves the .importing file behind; callers detect failure by an
            // empty path plus a message.
            return new ImportedFile(string.Empty, name, "가져오기가 취소되었습니다");
        }
        catch (Exception ex)
        {
            AppLogger.Error("IMPORT", $"파일 가져오기 실패: {name}", ex);
            return new ImportedFile(string.Empty, name, ex.Message);
        }
    }

    /// <summary>파일 크기를 알아낸다. 진행률을 보고할 때 쓴다.</summary>
    private static async Task<long> TryGetSizeAsync(IStorageFile file, Stream source)
    {
        try
        {
            // Length is read only on seekable streams, which can still throw, so the fallback to
            // storage properties follows.
            if (source.CanSeek && source.Length > 0)
            {
                return source.Length;
            }
        }
        catch
        {
        }

        try
        {
            var properties = await file.GetBasicPropertiesAsync().ConfigureAwait(false);
            // A missing size maps to 0, which callers treat as unknown.
            return (long)(properties.Size ?? 0);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>파일 이름에서 경로로 쓸 수 없는 문자를 밑줄로 바꾼다.</summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = name
            .Select(c => invalid.Contains(c) ? '_' : c)
            .ToArray();
        var sanitized = new string(chars);

        // A name made only of whitespace falls back to "image"; replaced characters alone never
        // empty the name.
        return string.IsNullOrWhiteSpace(sanitized) ? "image" : sanitized;
    }
}
