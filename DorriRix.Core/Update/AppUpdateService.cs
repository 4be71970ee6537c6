/*
 * Checks a remote JSON manifest for a newer app build, then downloads and verifies its package.
 * CheckForUpdateAsync fetches the manifest and compares its version with the running one through
 * CompareVersions. When the manifest is newer, it returns the resolved package URL, size and
 * SHA-256. The caller passes that URL and hash to DownloadAndVerifyPackageAsync, which streams the
 * file to disk and checks it with ComputeSha256Async. Both methods share one HttpClient, either
 * injected or created here with a 30-second timeout.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using DorriRix.Core.Diagnostics;

namespace DorriRix.Core.Update;

public sealed class AppUpdateService
{
    private readonly HttpClient _httpClient;

    public AppUpdateService(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<UpdateCheckResult> CheckForUpdateAsync(string manifestUrl, string currentVersion, int currentVersionCode = 0, CancellationToken ct = default)
    {
        // Every failure except cancellation requested through ct comes back as a Fail result
        // rather than an exception.
        try
        {
            AppLogger.Info("UPDATE", $"매니페스트 조회 시작: {manifestUrl} (현재: {currentVersion}, code: {currentVersionCode})");
            
            // ResponseHeadersRead returns as soon as the headers arrive, so a failing status is
            // caught before any body is read.
            using var response = await _httpClient.GetAsync(manifestUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var err = $"서버 응답 오류 (HTTP {(int)response.StatusCode})";
                AppLogger.Warn("UPDATE", err);
                return UpdateCheckResult.Fail(err);
            }

            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<AppUpdateManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (manifest is null)
            {
                return UpdateCheckResult.Fail("매니페스트 파싱 실패");
            }

            // VersionName takes priority, and the plain Version field is used only when
            // VersionName is blank.
            var latestVersion = !string.IsNullOrWhiteSpace(manifest.VersionName) ? manifest.VersionName : manifest.Version;
            if (string.IsNullOrWhiteSpace(latestVersion))
            {
                return UpdateCheckResult.Fail("매니페스트에 버전 정보가 없습니다.");
            }

            int nameOrder = CompareVersions(latestVersion, currentVersion);
            // The version code breaks a tie only when the names compare equal and both codes are
            // positive. With 1.2.0 on both sides, a server code of 15 against a current code of 14
            // counts as newer, but a current code of 0 never does.
            bool isNewer = nameOrder > 0 || (nameOrder == 0 && manifest.VersionCode > currentVersionCode && manifest.VersionCode > 0 && currentVersionCode > 0);
            
            AppLogger.Info("UPDATE", $"버전 비교: 서버({latestVersion}, code={manifest.VersionCode}) vs 현재({currentVersion}, code={currentVersionCode}) -> 결과: isNewer={isNewer} (cmp={nameOrder})");

            if (isNewer)
            {
                // The manifest's file entry is resolved against the manifest URL, so a bare file
                // name points into the manifest's directory, while an absolute URL is kept as is.
                var packageUri = new Uri(new Uri(manifestUrl), manifest.File);
                return UpdateCheckResult.Available(
                    currentVersion: currentVersion,
                    latestVersion: latestVersion,
                    fileUrl: packageUri.ToString(),
                    size: manifest.Size,
                    sha256: manifest.Sha256,
                    currentVersionCode: currentVersionCode,
                    latestVersionCode: manifest.VersionCode);
            }

            return UpdateCheckResult.NoUpdate(currentVersion, currentVersionCode);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested through ct propagates. Other cancellations, such as the
            // HttpClient timeout, reach the general catch and become a failure result.
            throw;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("UPDATE", "업데이트 확인 중 예외: " + ex.Message);
            return UpdateCheckResult.Fail("업데이트 확인 실패: " + ex.Message);
        }
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        // The lowercase hex digest lines up with the lowercased expected hash.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// 패키지(APK 등)를 다운로드하고 SHA-256 해시를 검증합니다.
    /// 이미 같은 경로에 받은 파일이 있고 해시가 맞으면 재다운로드하지 않습니다.
    /// </summary>
    public async Task<string> DownloadAndVerifyPackageAsync(string fileUrl, string destinationPath, string expectedSha256, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        AppLogger.Info("UPDATE", "패키지 다운로드 시작: " + fileUrl + " -> " + destinationPath);

        var directory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The expected hash is trimmed and lowercased once, then used both to test an existing
        // file and to check the new download.
        var expectedClean = expectedSha256.Trim().ToLowerInvariant();
        if (File.Exists(destinationPath))
        {
            // An existing file is reused only when a non-empty expected hash matches it. Any other
            // file at that path is deleted before downloading.
            if (expectedClean.Length > 0 && string.Equals(await ComputeSha256Async(destinationPath, ct).ConfigureAwait(false), expectedClean, StringComparison.OrdinalIgnoreCase))
            {
                AppLogger.Info("UPDATE", "이미 받아 둔 설치 파일이 있어 바로 설치로 넘어갑니다.");
                progress?.Report(1.0);
                return destinationPath;
            }
            File.Delete(destinationPath);
        }

        using var response = await _httpClient.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // When Content-Length is missing or zero, no progress is reported during the copy.
        var totalBytes = response.Content.Headers.ContentLength;
        await using (var contentStream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: true))
        {
            var buffer = new byte[81920];
            long totalRead = 0;
            int bytesRead;

            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct).ConfigureAwait(false);
                totalRead += bytesRead;

                if (totalBytes.HasValue && totalBytes.Value > 0)
                {
                    // For example, 40,960 of 163,840 bytes read reports 0.25.
                    progress?.Report((double)totalRead / totalBytes.Value);
                }
            }

            await fileStream.FlushAsync(ct).ConfigureAwait(false);
        }

        // Hashing runs only after the using block has closed the write stream, because
        // ComputeSha256Async reopens the file for reading.
        var actualHash = await ComputeSha256Async(destinationPath, ct).ConfigureAwait(false);
        if (!string.Equals(actualHash, expectedClean, StringComparison.OrdinalIgnoreCase))
        {
            // A mismatching file is removed before throwing, and any delete error is ignored, so a
            // later call starts from an empty path.
            try { File.Delete(destinationPath); } catch { }
            var err = $"SHA-256 해시 불일치 (기대: {expectedClean}, 실제: {actualHash})";
            AppLogger.Error("UPDATE", err);
            throw new InvalidOperationException(err);
        }

        AppLogger.Info("UPDATE", "패키지 다운로드 및 SHA-256 검증 성공: " + actualHash);
        return destinationPath;
    }

    /// <summary>
    /// 버전 문자열 비교 (1.0.1, 1.0.0-dev 등 형태 지원)
    /// </summary>
    public static int CompareVersions(string versionA, string versionB)
    {
        var cleanA = CleanVersion(versionA);
        var cleanB = CleanVersion(versionB);

        // Both strings must parse as Version for a numeric comparison, which sorts 1.10.0 after
        // 1.9.0. If either fails to parse, an ordinal case-insensitive string comparison is used
        // instead.
        if (Version.TryParse(cleanA, out var vA) && Version.TryParse(cleanB, out var vB))
        {
            return vA.CompareTo(vB);
        }

        return string.Compare(cleanA, cleanB, StringComparison.OrdinalIgnoreCase);
    }

    private static string CleanVersion(string v)
    {
        // A blank version compares as 0.0.0.
        if (string.IsNullOrWhiteSpace(v))
        {
            return "0.0.0";
        }
        
        // For example, " v1.2.3-dev+45 " becomes 1.2.3: leading v characters are removed, then
        // everything from '+' is cut, then everything from '-'.
        var s = v.Trim().TrimStart('v', 'V');
        var plusIdx = s.IndexOf('+');
        if (plusIdx >= 0)
        {
            s = s.Substring(0, plusIdx);
        }
        
        var dashIdx = s.IndexOf('-');
        if (dashIdx >= 0)
        {
            s = s.Substring(0, dashIdx);
        }
        
        return s;
    }
}
