using System;
using System.Globalization;
using System.Text;

namespace DorriRix.Core.Gnss.WitMotion;

/// <summary>GGA 문장에서 얻는 보정 정보 — 품질, 보정 경과 시간, 기준국 ID.</summary>
public readonly record struct GgaCorrectionInfo(int Quality, string DiffAgeText, string StationId)
{
    /// <summary>보정 경과 시간 필드가 채워져 있는가.</summary>
    public bool HasDiffAge => DiffAgeText.Length > 0;

    /// <summary>
    /// GGA 문장에서 품질(6번 필드), 보정 경과 시간(13번), 기준국 ID(14번)를 읽음.
    /// $ 시작 + GGA 마커를 확인해 오수신·부분 수신을 걸러냄.
    /// </summary>
    public static bool TryParse(string sentence, out GgaCorrectionInfo info)
    {
        info = default;
        // Trimming removes the trailing CR/LF. Without it, the last field would carry line-end
        // characters.
        sentence = sentence.Trim();
        if (sentence.Length < 6 ||
            sentence[0] != '$' || !sentence.Contains("GGA,", StringComparison.Ordinal))
        {
            return false; // ! GGA 미확인 → 오수신·부분 수신
        }
        int star = sentence.IndexOf('*');
        // The body drops the leading '$' and anything from '*' on. The checksum is not verified
        // here.
        var body = star >= 0 ? sentence.Substring(1, star - 1) : sentence.Substring(1);
        var f = body.Split(',');
        // f[0] is the talker plus type, such as "GNGGA", so "xxGGA" from any talker passes. f[6]
        // is the fix quality.
        if (f.Length < 7 || f[0].Length < 5 || !f[0].EndsWith("GGA", StringComparison.Ordinal) ||
            !int.TryParse(f[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out int quality))
        {
            return false; // ! 해석 불가
        }
        // Short sentences yield empty strings rather than failing. In that case HasDiffAge is
        // false.
        string diffAge = f.Length > 13 ? f[13].Trim() : ""; // 보정 경과 시간
        string station = f.Length > 14 ? f[14].Trim() : ""; // 기준국 ID
        info = new GgaCorrectionInfo(quality, diffAge, station);
        return true;
    }
}

/// <summary>
/// WitMotion WT901BLE_RTK 모듈의 UART AT 명령 세트.
/// The accessory is configured through an ASCII command chat, not NMEA sentences:
/// <c>AT+CFG</c>, <c>AT+GETROVER?</c>, <c>AT+OPEN ROVER</c>, then <c>AT+EXIT</c>.
/// <see cref="WitMotionRoverEnabler"/> drives the sequence.
/// </summary>
public static class WitMotionProtocol
{
    /// <summary>Enter AT configuration mode.</summary>
    public static byte[] EnterConfig() => Command("AT+CFG");

    /// <summary>Query the rover-input flag (<c>AT+GETROVER?</c>),
    /// which the reply frames as <c>+GETROVER=0</c> / <c>+GETROVER=1</c>.</summary>
    public static byte[] QueryRover() => Command("AT+GETROVER?");

    /// <summary>Open the rover input (<c>AT+OPEN ROVER</c>).</summary>
    public static byte[] OpenRover() => Command("AT+OPEN ROVER");

    /// <summary>Leave AT configuration mode.</summary>
    public static byte[] ExitConfig() => Command("AT+EXIT");

    /// <summary>
    /// Every command ends in CR LF.
    /// </summary>
    private static byte[] Command(string text) => Encoding.ASCII.GetBytes(text + "\r\n");

    /// <summary>
    /// True when an inbound line is an AT-command echo or reply rather than an NMEA
    /// sentence or binary traffic. Heuristic — used only to decide whether a line is
    /// worth routing to the command channel before logging it.
    /// </summary>
    public static bool IsAtResponseLine(string line)
    {
        // Lines starting with '$' are treated as NMEA. Lines over 60 characters are treated as
        // data, not replies.
        if (string.IsNullOrEmpty(line) || line.Length > 60 || line[0] == '$') return false;
        // Any control or non-ASCII byte marks the line as binary traffic.
        foreach (char c in line) if (c < 0x20 || c > 0x7E) return false; // printable only
        return line == "OK"                      // plain OK
            || line[0] == '+'                    // replies such as +CFG, +GETROVER=, +EXIT
            || line.StartsWith("ROVER ", StringComparison.Ordinal)   // bare ack, e.g. "ROVER OPEN OK"
            || line.StartsWith("BASE ", StringComparison.Ordinal)
            || line.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses a proprietary <c>$WTRTK</c> fix sentence. The closing <c>*hh</c> XOR
    /// checksum is verified only when present.
    /// Field 8 holds the <b>position status</b>, field 12 the <b>RTK mode</b>.
    /// </summary>
    public static bool TryParseWtrtk(string sentence, out WtrtkStatus value)
    {
        value = default;
        sentence = sentence.Trim();
        if (!sentence.StartsWith("$WTRTK,", StringComparison.Ordinal)) return false;

        string body = sentence.Substring(1);
        int star = body.IndexOf('*');
        if (star >= 0)
        {
            // The checksum needs two hex digits after '*'. A sentence truncated there is rejected
            // rather than parsed unchecked.
            if (body.Length < star + 3 || !NmeaChecksumMatches(body.AsSpan(0, star), body.AsSpan(star + 1, 2)))
                return false;
            body = body.Substring(0, star);
        }

        var f = body.Split(',');
        // Needs at least 13 fields, because index 12 is the RTK mode and index 8 is the position
        // status.
        if (f.Length < 13 ||
            !int.TryParse(f[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out int positionStatus) ||
            !int.TryParse(f[12], NumberStyles.Integer, CultureInfo.InvariantCulture, out int rtkMode))
        {
            return false;
        }
        value = new WtrtkStatus(positionStatus, rtkMode);
        return true;
    }

    private static bool NmeaChecksumMatches(ReadOnlySpan<char> body, ReadOnlySpan<char> hex)
    {
        int xor = 0;
        // The XOR covers the body after '$' and before '*', the same span the NMEA checksum uses.
        foreach (char c in body) xor ^= c;
        return int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int got) && got == xor;
    }
}

/// <summary>
/// Fields of a proprietary <c>$WTRTK</c> fix sentence that say whether the module is
/// applying RTK corrections.
/// </summary>
/// <param name="PositionStatus">
/// <para><b>0</b> — 초기화.</para>
/// <para><b>1</b> — 단독.</para>
/// <para><b>2</b> — 코드 차분.</para>
/// <para><b>4</b> — RTK Fixed.</para>
/// <para><b>5</b> — RTK Float.</para>
/// </param>
/// <param name="RtkMode">RTK 모드 필드 값.</param>
public readonly record struct WtrtkStatus(int PositionStatus, int RtkMode)
{
    public string PositionStatusText => PositionStatus switch
    {
        0 => "초기화",
        1 => "단독",
        2 => "코드 차분",
        4 => "고정(RTK Fixed)",
        5 => "부동(RTK Float)",
        _ => $"알 수 없음({PositionStatus})",
    };
}
