using System.Text;
using System.Text.RegularExpressions;

namespace DorriRix.Core.Diagnostics;

/// <summary>
/// 서버로 보내는 진단 로그에서 좌표와 기기의 폴더 경로를 지우는 비식별화 장치.
///
/// 위치는 이 앱에서 가장 민감한 값이며, 진단 로그에는 수신한 NMEA 문장과 사용자 폴더의
/// 절대 경로가 남을 수 있습니다.
///
/// 사본에는 원본 로그의 마지막 줄만 상한만큼 담아 메모리와 읽기 비용을 묶습니다.
/// </summary>
public static partial class LogRedactor
{
    public const string CoordinateToken = "{좌표삭제}";
    public const string PathToken = "{경로삭제}";
    public const string UserToken = "{user}";

    // 라벨이 붙은 십진수 좌표
    [GeneratedRegex(@"(위도|경도|latitude|longitude|lat|lon)\s*[:=]\s*-?\d+\.\d+", RegexOptions.IgnoreCase)]
    private static partial Regex LabeledCoordinateRegex();

    // "35.2204° N" 같은 도 단위 표기
    [GeneratedRegex(@"-?\d+\.\d{4,}\s*°\s*[NSEW]", RegexOptions.IgnoreCase)]
    private static partial Regex DegreeCoordinateRegex();

    // NMEA 문장($GPGGA 등)에는 위도·경도·시각이 함께 들어 있어 문장 전체를 지운다.
    [GeneratedRegex(@"\$G[A-Z]{4}[^\s]*", RegexOptions.IgnoreCase)]
    private static partial Regex NmeaSentenceRegex();

    // "원점 x, y" 형식의 평면 원점 좌표
    [GeneratedRegex(@"원점\s*-?\d+(\.\d+)?\s*,\s*-?\d+(\.\d+)?")]
    private static partial Regex PlaneOriginRegex();
    [GeneratedRegex(@"(?<=[\\/])Users[\\/][^\\/\r\n]+", RegexOptions.IgnoreCase)]
    private static partial Regex WindowsUserRegex();
    [GeneratedRegex(@"/data/(user/\d+|data)/[^/\s]+", RegexOptions.IgnoreCase)]
    private static partial Regex AndroidDataRegex();

    // Windows 절대 경로는 통째로 지운다.
    [GeneratedRegex(@"[A-Za-z]:\\[^\s""']*")]
    private static partial Regex WindowsPathRegex();

    public static string RedactLine(string line)
    {
        if (string.IsNullOrEmpty(line)) return "";

        var value = line;
        // NMEA runs first so whole sentences are replaced before the narrower coordinate patterns
        // could split them.
        value = NmeaSentenceRegex().Replace(value, CoordinateToken);
        // The label is kept and only the number is replaced; for example "lat=37.5" becomes "lat:
        // {좌표삭제}".
        value = LabeledCoordinateRegex().Replace(value, match =>
        {
            int separator = match.Value.IndexOfAny(new[] { ':', '=' });
            string label = separator > 0 ? match.Value[..separator] : match.Value;
            return label + ": " + CoordinateToken;
        });
        value = DegreeCoordinateRegex().Replace(value, CoordinateToken);
        value = PlaneOriginRegex().Replace(value, "원점 " + CoordinateToken);
        // The user-folder rewrite comes before the drive-path rule, which then removes the whole
        // Windows path, including the rewritten part.
        value = WindowsUserRegex().Replace(value, "Users/" + UserToken);
        value = AndroidDataRegex().Replace(value, PathToken);
        value = WindowsPathRegex().Replace(value, PathToken);
        return value;
    }

    /// <summary>
    /// 로그 파일의 마지막 줄을 최대 <paramref name="maximumLines"/>줄 비식별화해 복사합니다.
    /// 보낼 때마다 로그가 늘어도 메모리와 읽기 비용은 <paramref name="maximumLines"/>에 묶입니다.
    /// </summary>
    /// <returns>사본에 쓴 줄 수</returns>
    public static int RedactFile(string sourcePath, string targetPath, int maximumLines = 2000)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        if (maximumLines <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumLines), "담을 줄 수는 0보다 커야 합니다.");

        var tail = new Queue<string>(maximumLines);
        // ReadWrite sharing lets the copy read a log file that the logger still has open for
        // appending.
        using (var reader = new StreamReader(new FileStream(sourcePath, FileMode.Open,
                   FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8))
        {
            while (reader.ReadLine() is { } line)
            {
                // Keeps only the last maximumLines lines; for example, a 5000-line log with the
                // default 2000 keeps lines 3001 to 5000.
                if (tail.Count == maximumLines) tail.Dequeue();
                tail.Enqueue(RedactLine(line));
            }
        }

        string parent = Path.GetDirectoryName(targetPath) ?? "";
        if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
        using var writer = new StreamWriter(targetPath, append: false, Encoding.UTF8);
        writer.WriteLine("# 이 사본은 서버 전송용이며 좌표와 경로가 지워져 있습니다.");
        foreach (string line in tail) writer.WriteLine(line);
        return tail.Count;
    }
}
