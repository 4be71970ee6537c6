/*
 * Turns a map-server listing into an ordered catalog of map images, and reads rounds, places and
 * photo indexes out of names. BuildAsync keeps folders that pass IsRoundFolder, asks the caller's
 * readFiles for each in turn, and keeps files that pass IsMapFile. DefaultConfig resolves the
 * server from an environment variable each time it is read. The other helpers work on names alone
 * and serve sorting and labels.
 */
using System.Text.RegularExpressions;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Ftp;

namespace DorriRix.Core.Maps;

public static class MapCatalog
{
    public const string DefaultHost = "maps.example";
    public const int DefaultPort = 2211;
    public const string DefaultRoot = "/rda-maps/maps";
    public const string DefaultPlace = "안반데기";

    /// <summary>
    /// 지도 서버 주소. 환경 변수 DORRIRIX_MAP_SERVER("host" 또는 "host:port", 예: 127.0.0.1:2211)가 있으면
    /// 그 서버(이 기기의 시험 서버 등)를 쓴다. 읽을 때마다 새로 본다.
    /// </summary>
    public static FtpConfig DefaultConfig
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("DORRIRIX_MAP_SERVER");
            if (string.IsNullOrEmpty(env))
            {
                return FtpConfig.Anonymous(DefaultHost, DefaultPort);
            }
            // "host:port" names its port; a bare host keeps the default one.
            var colon = env.LastIndexOf(':');
            // "name:9000" gives host "name" and port 9000; a colon at index 0 or a tail like
            // "name:x" passes the whole string as host with the default port.
            return colon > 0 && int.TryParse(env[(colon + 1)..], out var port)
                ? FtpConfig.Anonymous(env[..colon], port)
                : FtpConfig.Anonymous(env, DefaultPort);
        }
    }

    private static readonly string[] MapExtensions = [".tif", ".jpg", ".jpeg"];
    private static readonly Regex FolderPattern = new(
        @"^[A-Za-z0-9_-]{1,24}$", RegexOptions.Compiled);
    /// <summary>
    /// Matches one to three digits directly before an underscore; the leftmost match ends the place
    /// and supplies the index.
    /// </summary>
    private static readonly Regex IndexPattern = new(
        @"(\d{1,3})(?=_)", RegexOptions.Compiled);
    private const int MaxPlaceLength = 16;

    static readonly string[] SystemFolders = ["eaDir", "recycle", "Thumbs", "SystemVolumeInformation"];

    /// <summary>
    /// Reads are awaited one after another, so entries group by folder in ordinal order ("10"
    /// before "9", not CompareRounds order), then by ordinal file name.
    /// </summary>
    public static async Task<IReadOnlyList<MapCatalogEntry>> BuildAsync(
        IReadOnlyList<FtpEntry> folders,
        Func<string, CancellationToken, Task<IReadOnlyList<FtpEntry>>> readFiles,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(folders);
        ArgumentNullException.ThrowIfNull(readFiles);

        var entries = new List<MapCatalogEntry>();
        foreach (var folder in folders.Where(IsRoundFolder).OrderBy(f => f.Name, StringComparer.Ordinal))
        {
            IReadOnlyList<FtpEntry> files;
            try
            {
                files = await readFiles(folder.Name, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is not caught and aborts the whole build; any other failure skips
                // only this folder, so the result can be partial.
                AppLogger.Warn("MAPS", $"{folder.Name} 폴더를 읽지 못했습니다: {ex.Message}");
                continue;
            }
            entries.AddRange(files
                .Where(IsMapFile)
                .OrderBy(f => f.Name, StringComparer.Ordinal)
                .Select(f => new MapCatalogEntry(folder.Name, f.Name, f.SizeBytes)));
        }
        return entries;
    }

    /// <summary>
    /// Names must be 1 to 24 ASCII letters, digits, underscores or hyphens, and the system names
    /// are refused in any letter case.
    /// </summary>
    public static bool IsRoundFolder(FtpEntry entry)
        => entry.IsDirectory
           && FolderPattern.IsMatch(entry.Name)
           && !Array.Exists(SystemFolders, name => string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase));

    public static bool IsMapFile(FtpEntry entry)
        => !entry.IsDirectory
           && Array.Exists(MapExtensions, ext => entry.Name.EndsWith(ext, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only JPEG extensions count, so a .tif map is not a photo.
    /// </summary>
    public static bool IsPhoto(string fileName)
        => !string.IsNullOrWhiteSpace(fileName)
           && (fileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
               || fileName.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Higher numbered rounds sort first ("02" before "01").
    /// Numeric names sort before named folders; ties fall back to ordinal.
    /// </summary>
    public static int CompareRounds(string left, string right)
    {
        var leftIsNumber = int.TryParse(left, out var leftValue);
        var rightIsNumber = int.TryParse(right, out var rightValue);
        if (leftIsNumber && rightIsNumber)
        {
            // Reversed to sort descending: "02" vs "01" gives 1.CompareTo(2) = -1; "2" vs "02" tie
            // on value, and ordinal order puts "02" first.
            var byValue = rightValue.CompareTo(leftValue);
            return byValue != 0 ? byValue : string.CompareOrdinal(left, right);
        }
        if (leftIsNumber != rightIsNumber)
        {
            return leftIsNumber ? -1 : 1;
        }
        return string.CompareOrdinal(left, right);
    }

    /// <summary>
    /// "07" parses to 7, so the leading zero is dropped before the suffix is added.
    /// </summary>
    public static string DescribeFolder(string folder)
        => string.IsNullOrWhiteSpace(folder)
            ? ""
            : int.TryParse(folder, out var round)
                ? $"{round}차"
                : folder;

    /// <summary>
    /// Reads the place out of "안반데기-08_176.46-deskew.tif": everything before the first
    /// index segment, with trailing separators dropped. Falls back to the default place.
    /// </summary>
    public static string ReadPlace(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return DefaultPlace;
        }
        var match = IndexPattern.Match(fileName);
        if (!match.Success)
        {
            return DefaultPlace;
        }
        // For "Ridge-08_176.46-deskew.tif" the match is "08" at index 6, so "Ridge-" trims to
        // "Ridge".
        var raw = fileName[..match.Index].Trim().TrimEnd('-', '_', '.', ' ');
        // Any prefix that begins with the default place becomes exactly that place.
        if (raw.Length == 0 || raw.StartsWith(DefaultPlace, StringComparison.Ordinal))
        {
            return DefaultPlace;
        }
        // Prefixes over 16 characters keep their first 16 and gain an ellipsis.
        return raw.Length > MaxPlaceLength ? raw[..MaxPlaceLength] + "…" : raw;
    }

    /// <summary>Reads the two-digit photo index out of the file name, or "" if there is none.</summary>
    public static string ReadIndex(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return "";
        }
        var match = IndexPattern.Match(fileName);
        // "8_" gives "08", while "123_" stays "123".
        return match.Success && int.TryParse(match.Groups[1].Value, out var index)
            ? index.ToString("D2")
            : "";
    }
}
