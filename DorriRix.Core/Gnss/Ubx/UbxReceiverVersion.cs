using System.Globalization;
using System.Text;

namespace DorriRix.Core.Gnss.Ubx;

/// <summary>
/// UBX-MON-VER(클래스 0x0A, ID 0x04). 받는 기계의 소프트웨어·하드웨어 판과 확장 문자열.
/// </summary>
public sealed record UbxReceiverVersion(
    string Software,
    string Hardware,
    IReadOnlyList<string> Extensions)
{
    /// <summary> UBX 메시지 클래스(= 0x0A). </summary>
    public const byte MessageClass = 0x0A;

    /// <summary> UBX-MON-VER 메시지 ID(= 0x04). </summary>
    public const byte MessageId = 0x04;

    /// <summary>
    /// F9 세대의 첫 프로토콜 판(27.00).
    /// </summary>
    public const double FirstF9ProtocolVersion = 27.0;

    /// <summary>
    /// M8 세대 RTK의 최대 측정 빈도(Hz).
    /// </summary>
    public const int M8RtkMaxRateHz = 5;

    /// <summary>
    /// M8 세대가 받아들이는 RTCM 메시지 종류.
    /// </summary>
    public static IReadOnlySet<int> M8RtcmInputTypes { get; } = new HashSet<int>
    {
        1001, 1002, 1003, 1004,
        1005, 1006, 1007, 1009, 1010, 1011, 1012,
        1074, 1075, 1077,                       // GPS MSM4/5/7
        1084, 1085, 1087,                       // GLONASS MSM4/5/7
        1124, 1125, 1127,                       // BDS MSM4/5/7
        1230,
        4072,
    };

    /// <summary>
    /// 빈 집합.
    /// </summary>
    public static IReadOnlySet<int> HoldAllRtcmTypes { get; } = new HashSet<int>();

    /// <summary>프로토콜 판. 확장 문자열 `PROTVER`에서 읽는다.</summary>
    public double? ProtocolVersion
    {
        get
        {
            // PROTVER is parsed with the invariant culture, so a comma-decimal locale cannot
            // misread 27.31.
            var text = FindExtension("PROTVER");
            return text is not null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : null;
        }
    }

    /// <summary>펌웨어 판. 확장 문자열 `FWVER`에서 읽는다.</summary>
    public string? FirmwareVersion => FindExtension("FWVER");

    /// <summary>모듈 이름. 확장 문자열 `MOD`에서 읽는다.</summary>
    public string? Module => FindExtension("MOD");

    /// <summary>프로토콜 판이 F9 세대보다 낮으면 true.</summary>
    public bool IsM8OrOlder => ProtocolVersion is double version && version < FirstF9ProtocolVersion;

    /// <summary>모듈·펌웨어·프로토콜 판을 한 줄로 요약한다.</summary>
    public string Summary =>
        $"{Module ?? "모듈 미상"} · {FirmwareVersion ?? Software} · 프로토콜 {ProtocolVersion?.ToString("0.00", CultureInfo.InvariantCulture) ?? "미상"}";

    /// <summary>본문 없는 MON-VER 요청 조각.</summary>
    public static byte[] CreatePoll()
        => UbxPacketBuilder.Build(MessageClass, MessageId, ReadOnlySpan<byte>.Empty);

    /// <summary>
    /// 본문을 푼다. 앞 40바이트(소프트웨어 30, 하드웨어 10) 뒤에 30바이트씩의 확장 문자열이 온다.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> payload, out UbxReceiverVersion? version)
    {
        version = null;
        // Any length that does not split into a 40-byte header plus whole 30-byte blocks is
        // rejected; 40 alone is valid and gives no extensions.
        if (payload.Length < 40 || (payload.Length - 40) % 30 != 0) return false;

        var extensions = new List<string>();
        for (var offset = 40; offset + 30 <= payload.Length; offset += 30)
        {
            var text = ReadZeroTerminated(payload.Slice(offset, 30));
            // Empty extension fields are dropped, so the list holds only filled entries.
            if (text.Length > 0) extensions.Add(text);
        }

        version = new UbxReceiverVersion(
            ReadZeroTerminated(payload.Slice(0, 30)),
            ReadZeroTerminated(payload.Slice(30, 10)),
            extensions);
        return true;
    }

    /// <summary>
    /// `KEY=value` 또는 `KEY value` 꼴의 확장 문자열에서 값을 찾는다.
    /// </summary>
    private string? FindExtension(string key)
    {
        foreach (var extension in Extensions)
        {
            // The length check guarantees that a character exists right after the key before it is
            // indexed.
            if (!extension.StartsWith(key, StringComparison.Ordinal) || extension.Length <= key.Length) continue;
            // Only '=' or a space may follow the key, so a key such as MOD does not match a longer
            // key like MODE.
            if (extension[key.Length] is not ('=' or ' ')) continue;
            // The first matching extension wins, so later duplicates are ignored.
            return extension[(key.Length + 1)..].Trim();
        }
        return null;
    }

    /// <summary> 0 바이트 앞까지를 ASCII 문자열로 읽는다. </summary>
    private static string ReadZeroTerminated(ReadOnlySpan<byte> field)
    {
        // A field without a zero byte is read in full.
        var end = field.IndexOf((byte)0);
        return System.Text.Encoding.ASCII.GetString(end >= 0 ? field[..end] : field).Trim();
    }
}
