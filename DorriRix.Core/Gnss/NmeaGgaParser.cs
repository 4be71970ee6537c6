/*
 * Validates and decodes one NMEA GGA sentence into a GnssFix without allocating. TryParse first
 * checks the framing and checksum. It then splits the body between '$' and '*' into field ranges
 * on the stack and reads each field by its fixed position. A missing optional field becomes NaN or
 * null, but a bad latitude or longitude rejects the whole sentence. The parser keeps no state, so
 * calls can run at any time or concurrently.
 */
using System.Globalization;
using DorriRix.Abstractions.Geo;

namespace DorriRix.Core.Gnss;

/// <summary>
/// NMEA GGA 문장의 필드를 읽어 fix 값으로 바꾸는 도구다.
/// </summary>
public static class NmeaGgaParser
{
    /// <summary>
    /// Split stops at this many fields, so any text after the sixteenth comma joins nothing and is
    /// ignored.
    /// </summary>
    private const int MaxFields = 16;
    /// <summary>
    /// The type field plus nine more reach the altitude, the last field read without the count
    /// guard in Field.
    /// </summary>
    private const int MinFields = 10;

    /// <summary>
    /// <c>$xxGGA,...*hh</c> 문장 하나를 읽는다. 검사합이 틀리거나 필드가 모자라거나 위경도를
    /// 읽을 수 없으면 false 다.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<char> sentence, out GnssFix fix)
    {
        // Every false return leaves fix as GnssFix.None, so callers get a value that cannot be
        // displayed.
        fix = GnssFix.None;
        sentence = sentence.Trim();
        var star = sentence.LastIndexOf('*');
        // The || order matters: the body is only sliced once '*' is known to exist, and the
        // checksum covers exactly the characters between '$' and '*'.
        if (sentence.Length < 7 || sentence[0] != '$' || star < 0
            || !ChecksumMatches(sentence[1..star], sentence[(star + 1)..]))
        {
            return false;
        }

        var body = sentence[1..star];
        Span<Range> ranges = stackalloc Range[MaxFields];
        var count = Split(body, ranges);
        // Only the tail of the first field is compared, so any talker prefix such as GP or GN is
        // accepted.
        if (count < MinFields || !body[ranges[0]].EndsWith("GGA", StringComparison.Ordinal))
        {
            return false;
        }

        // Guards the optional trailing fields 11 and 13, which need not be present once the
        // ten-field minimum is met. An index past the count yields an empty span, which ReadDouble
        // turns into NaN.
        ReadOnlySpan<char> Field(int index, ReadOnlySpan<char> text, Span<Range> fields, int fieldCount)
            => index < fieldCount ? text[fields[index]] : ReadOnlySpan<char>.Empty;

        // Latitude has 2 degree digits and longitude has 3, matching ddmm.mmmm and dddmm.mmmm.
        if (!TryReadAngle(body[ranges[2]], body[ranges[3]], 2, 'S', 90, out var latitude)
            || !TryReadAngle(body[ranges[4]], body[ranges[5]], 3, 'W', 180, out var longitude))
        {
            return false;
        }

        fix = new GnssFix(
            new GeoPoint(latitude, longitude),
            ReadQuality(body[ranges[6]]),
            ReadInt(body[ranges[7]]),
            ReadDouble(body[ranges[8]]),
            ReadDouble(body[ranges[9]]),
            ReadDouble(Field(11, body, ranges, count)),
            ReadDouble(Field(13, body, ranges, count)),
            ReadTimeOfDay(body[ranges[1]]));
        return true;
    }

    /// <summary>필드를 <paramref name="fields"/>에 나눈다. 필드 수를 돌려주고 용량을 넘지 않는다.</summary>
    private static int Split(ReadOnlySpan<char> body, Span<Range> fields)
    {
        // A comma at the end of the body still yields one more, empty field, because the loop also
        // closes a field when index equals the length. For example, "A,B," gives three ranges.
        var count = 0;
        var start = 0;
        for (var index = 0; index <= body.Length && count < fields.Length; index++)
        {
            if (index == body.Length || body[index] == ',')
            {
                fields[count] = start..index;
                count++;
                start = index + 1;
            }
        }

        return count;
    }

    /// <summary>본체의 모든 문자를 XOR하고 16진 검사합과 비교한다.</summary>
    private static bool ChecksumMatches(ReadOnlySpan<char> payload, ReadOnlySpan<char> given)
    {
        var computed = 0;
        foreach (var ch in payload)
        {
            // For example, if the payload XORs to 0x47, the text after '*' must parse as hex 47.
            computed ^= ch;
        }

        return int.TryParse(given, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var expected)
            && computed == expected;
    }

    /// <summary>
    /// NMEA 전용 <c>ddmm.mmmm</c> 값을 부호 있는 도(degree)로 바꾼다. 고정 자릿수와
    /// 점이 관례라서 문화권 숫자 구분자에 의존하지 않는다.
    /// </summary>
    private static bool TryReadAngle(
        ReadOnlySpan<char> value,
        ReadOnlySpan<char> hemisphere,
        int degreeDigits,
        char negativeHemisphere,
        double limit,
        out double degrees)
    {
        degrees = double.NaN;
        // The value needs at least one character past the degree digits to hold minutes. The
        // hemisphere must be exactly one character, and any character other than
        // negativeHemisphere counts as positive.
        if (value.Length <= degreeDigits || hemisphere.Length != 1)
        {
            return false;
        }

        if (!int.TryParse(
                value[..degreeDigits],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var wholeDegrees)
            || !double.TryParse(
                value[degreeDigits..],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var minutes))
        {
            return false;
        }

        // For example, "4807.038" with 2 degree digits gives 48 + 7.038 / 60 ≈ 48.1173 degrees.
        var magnitude = wholeDegrees + (minutes / 60);
        if (!double.IsFinite(magnitude) || magnitude > limit)
        {
            return false;
        }

        degrees = hemisphere[0] == negativeHemisphere ? -magnitude : magnitude;
        return true;
    }

    /// <summary>
    /// Empty or non-numeric text and codes without a case, such as 3, map to Unknown.
    /// </summary>
    private static FixQuality ReadQuality(ReadOnlySpan<char> value)
        => !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var code)
            ? FixQuality.Unknown
            : code switch
            {
                0 => FixQuality.Invalid,
                1 => FixQuality.Single,
                2 => FixQuality.Differential,
                // 4: RTK Fixed — 정밀 측량에 쓸 수 있는 유일한 값
                4 => FixQuality.RtkFixed,
                5 => FixQuality.RtkFloat,
                6 => FixQuality.DeadReckoning,
                _ => FixQuality.Unknown,
            };

    /// <summary>
    /// An empty satellite field reads as 0, not as a failure.
    /// </summary>
    private static int ReadInt(ReadOnlySpan<char> value)
        => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : 0;

    /// <summary>
    /// An empty field reads as NaN, which GnssFix treats as "not known" through its IsFinite
    /// checks.
    /// </summary>
    private static double ReadDouble(ReadOnlySpan<char> value)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number
            : double.NaN;

    /// <summary>UTC <c>hhmmss.sss</c> 값을 날짜가 없는 하루 안의 경과로 바꾼다.</summary>
    private static TimeSpan? ReadTimeOfDay(ReadOnlySpan<char> value)
    {
        if (value.Length < 6
            || !int.TryParse(value[..2], NumberStyles.None, CultureInfo.InvariantCulture, out var hour)
            || !int.TryParse(value.Slice(2, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var minute)
            || !double.TryParse(
                value[4..],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var seconds))
        {
            return null;
        }

        // For example, "123519.00" gives 12 h 35 min plus 19.00 s.
        return new TimeSpan(hour, minute, 0) + TimeSpan.FromSeconds(seconds);
    }
}
