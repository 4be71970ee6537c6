/*
 * Turns stake points into CSV text for sharing and leaves file writing to the caller. Format
 * filters and sorts the points, then writes each one as a CRLF-terminated row in Header column
 * order. It uses Number, QualityName and Escape for fields that may be empty, coded, or contain
 * separators.
 */
using System.Globalization;
using System.Text;
using DorriRix.Core.Gnss;

namespace DorriRix.Core.Staking;

/// <summary>
/// 측점·스테이킹 포인트의 공유용 CSV 직렬화(순수 계산). UI/파일쓰기는 호출부가 담당한다.
/// </summary>
public static class StakePointCsv
{
    /// <summary>출력 헤더. 순서를 바꾸면 다른 도구로 분석하기 어려워진다.</summary>
    public const string Header = "number,name,latitude,longitude,altitude_m,quality,h_acc_m,origin,created_utc,note";

    /// <summary>유효한 측점을 측점 번호 오름차순(안정 정렬)으로 한 줄당 하나씩 직렬화한다.</summary>
    public static string Format(IEnumerable<StakePoint> points)
    {
        // The header and every row end in CRLF, so an input with no valid points yields just the
        // header line followed by a line break.
        var builder = new StringBuilder(Header).Append("\r\n");
        // Invalid points are dropped. OrderBy is a stable sort, so points with the same number
        // keep their input order.
        foreach (var point in points
            .Where(p => p.IsValid)
            .OrderBy(p => p.Number))
        {
            // Numbers use the invariant culture, so the decimal separator is always a dot and
            // never clashes with the comma delimiter. The origin column gets the enum member's
            // name.
            builder.Append(point.Number.ToString(CultureInfo.InvariantCulture))
                   .Append(',')
                   .Append(Escape(point.DisplayName))
                   .Append(',')
                   .Append(point.Position.Latitude.ToString("F8", CultureInfo.InvariantCulture))
                   .Append(',')
                   .Append(point.Position.Longitude.ToString("F8", CultureInfo.InvariantCulture))
                   .Append(',')
                   .Append(Number(point.AltitudeMeters, "F3"))
                   .Append(',')
                   .Append(QualityName(point.Quality))
                   .Append(',')
                   .Append(point.HasHorizontalAccuracy ? Number(point.HorizontalAccuracyMeters, "F3") : string.Empty)
                   .Append(',')
                   .Append(point.Origin)
                   .Append(',')
                   .Append(point.CreatedAtUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))
                   .Append(',')
                   .Append(Escape(point.Note ?? string.Empty))
                   .Append("\r\n");
        }

        return builder.ToString();
    }

    private static string Number(double value, string format)
    {
        // A NaN or infinite altitude or accuracy becomes an empty cell instead of NaN or Infinity
        // text.
        return double.IsFinite(value) ? value.ToString(format, CultureInfo.InvariantCulture) : string.Empty;
    }

    private static string QualityName(FixQuality quality)
    {
        return quality switch
        {
            FixQuality.RtkFixed => "RTK_FIXED",
            FixQuality.RtkFloat => "RTK_FLOAT",
            FixQuality.Differential => "DGPS",
            FixQuality.Single => "SINGLE",
            FixQuality.Invalid => "NONE",
            _ => "UNKNOWN",
        };
    }

    /// <summary>쉼표·따옴표·줄바꿈이 있으면 CSV 규칙대로 따옴표로 감싼다.</summary>
    private static string Escape(string value)
    {
        // Text without a comma, quote, CR or LF passes through unchanged. For example, a note a
        // "b" becomes "a ""b""", with inner quotes doubled and the whole value wrapped in quotes.
        if (value.AsSpan().IndexOfAny(",\"\r\n") < 0)
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
