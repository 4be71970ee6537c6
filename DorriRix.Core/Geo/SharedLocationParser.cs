/*
 * Pulls a latitude/longitude pair out of pasted share text or URLs. It also lists the links found
 * in the text and unwraps intent fallback addresses, so a caller can resolve short links itself.
 * TryParse percent-decodes the text, then runs TryParseOnce on the decoded and raw forms.
 * TryParseOnce tries a fixed sequence of patterns and keeps the first one that yields a point.
 * Every pattern goes through TryMake, which applies the ±90/±180 range and GeoPoint validity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DorriRix.Abstractions.Geo;

namespace DorriRix.Core.Geo;

/// <summary>
/// 지도 앱의 "공유" 텍스트나 URL에서 좌표를 뽑는다.
///
/// 이유: 위도·경도를 앱으로 옮겨 적는 단계가 사람 실수의 입구가 되므로, 공유 텍스트를
/// 붙여 넣으면 그 단계를 없앤다. 지역 제한 없음.
///
/// 짧은 주소(단축 링크)는 여기선 풀지 않는다. FindLinks 로 찾아 호출 측이 푼다.
/// </summary>
public static partial class SharedLocationParser
{
    /// <summary>
    /// An optional minus, one to three integer digits and an optional fraction. All URL patterns
    /// below share it, so text such as 1234.5 or exponent notation never matches as a coordinate.
    /// </summary>
    private const string Num = """-?\d{1,3}(?:\.\d+)?""";

    [GeneratedRegex($@"!3d({Num})!4d({Num})")]
    private static partial Regex GooglePinRegex();

    /// <summary>
    /// Allows an optional loc: prefix and spaces around the comma, and takes the leftmost such
    /// parameter in the text, whichever key it uses.
    /// </summary>
    [GeneratedRegex($@"[?&](?:q|ll|sll|query|center|destination|daddr|saddr)=(?:loc:)?({Num})\s*,\s*({Num})")]
    private static partial Regex QueryPairRegex();

    [GeneratedRegex($@"geo:({Num})\s*,\s*({Num})")]
    private static partial Regex GeoUriRegex();

    [GeneratedRegex($@"@({Num}),({Num})(?:,[\d.]+[zm])?")]
    private static partial Regex GoogleAtRegex();

    /// <summary>
    /// The only pair whose first capture is longitude; TryParseOnce passes latFirst: false for it.
    /// The pair must be followed by a comma, an ampersand or the end of the text.
    /// </summary>
    [GeneratedRegex($@"[?&]c=({Num}),({Num})(?:,|$|&)")]
    private static partial Regex NaverCenterRegex();

    // URL ?lat=&lng= 쌍 (웹뷰 service URL·타 앱 공유 형식).
    [GeneratedRegex($@"[?&](?:lat)=({Num})")]
    private static partial Regex LatParamRegex();

    [GeneratedRegex($@"[?&](?:lng|lon)=({Num})")]
    private static partial Regex LngParamRegex();

    /// <summary>
    /// An optional name segment ending in a comma is skipped, so both .../map/name,lat,lng and
    /// .../map/lat,lng forms give the pair.
    /// </summary>
    [GeneratedRegex($@"/link/(?:map|to|roadview)/(?:[^/,?]*,)?({Num}),({Num})")]
    private static partial Regex KakaoLinkRegex();

    // WGS84 도·분·초 표기.
    [GeneratedRegex(
        "(\\d{1,3})\\s*°\\s*(\\d{1,2})\\s*['′]\\s*(\\d{1,2}(?:\\.\\d+)?)\\s*[\"″]?\\s*([NS])[\\s,]+" +
        "(\\d{1,3})\\s*°\\s*(\\d{1,2})\\s*['′]\\s*(\\d{1,2}(?:\\.\\d+)?)\\s*[\"″]?\\s*([EW])",
        RegexOptions.IgnoreCase)]
    private static partial Regex DmsRegex();

    // 소수 넷째 자리 이상인 순수 숫자쌍. 공유 텍스트에 딸려 오는 숫자 뭉치를
    // 좌표로 오인하지 않도록 자릿수를 요구한다.
    [GeneratedRegex(@"(?<![\d.])(-?\d{1,2}\.\d{4,})\s*[, ]\s*(-?\d{1,3}\.\d{4,})(?![\d.])")]
    private static partial Regex PlainPairRegex();

    // http(s) URL. 공백·따옴표·꺾쇠에서 끊는다.
    [GeneratedRegex(@"https?://[^\s""'<>]+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlRegex();

    /// <summary>
    /// 붙여 넣은 텍스트에서 좌표를 찾는다. 퍼센트 인코딩은 풀어서 한 번 더 시도한다.
    /// </summary>
    public static bool TryParse(string? text, out GeoPoint position)
    {
        position = GeoPoint.None;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // When decoding changes the text, the decoded form is tried first, so an encoded comma
        // such as %2C acts as a separator; the raw text is kept as a second try.
        var decoded = Decode(text);
        foreach (var candidate in decoded == text ? new[] { text } : new[] { decoded, text })
        {
            if (TryParseOnce(candidate, out position))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// intent:// URI에서 브라우저 폴백 주소(S.browser_fallback_url)를 꺼낸다.
    /// intent: 가 아니거나 폴백이 없거나 http(s) 주소가 아니면 null.
    /// </summary>
    public static string? BrowserFallbackUrl(string? intentUri)
    {
        if (intentUri is null || !intentUri.StartsWith("intent:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        const string Key = "S.browser_fallback_url=";
        var start = intentUri.IndexOf(Key, StringComparison.Ordinal);
        if (start < 0)
        {
            return null;
        }
        start += Key.Length;
        // The value runs from just after the key to the next semicolon, or to the end when none
        // follows, and is percent-decoded once before the scheme check.
        var end = intentUri.IndexOf(';', start);
        var encoded = end < 0 ? intentUri[start..] : intentUri[start..end];
        var url = Uri.UnescapeDataString(encoded);
        return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? url
            : null;
    }

    /// <summary>
    /// 붙여 넣은 텍스트에서 URL 을 순서대로 뽑는다. 지도 앱의 공유문에 단축 링크가
    /// 같이 실리므로, 그 숨은 링크를 받아 풀어 줄 클라이언트가 이것으로 찾는다.
    /// </summary>
    public static IReadOnlyList<string> FindLinks(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }
        // Trailing periods, commas and closing brackets picked up from surrounding prose are
        // trimmed before duplicates are removed, so a link written twice comes back once.
        return UrlRegex().Matches(text)
            .Select(match => match.Value.TrimEnd('.', ',', ')', ']'))
            .Distinct()
            .ToList();
    }

    private static bool TryParseOnce(string text, out GeoPoint position)
    {
        // Order sets priority: the first pattern that yields an in-range point wins, and the bare
        // number pair is tried last. Because && binds tighter than ||, the zero check applies only
        // to the geo: match; a geo:0,0 result is dropped and the later patterns still get a
        // chance.
        if (TryPair(GooglePinRegex().Match(text), latFirst: true, out position)
            || TryPair(GeoUriRegex().Match(text), latFirst: true, out position) && !IsZero(position)
            || TryPair(QueryPairRegex().Match(text), latFirst: true, out position)
            || TryPair(KakaoLinkRegex().Match(text), latFirst: true, out position)
            || TryPair(GoogleAtRegex().Match(text), latFirst: true, out position)
            || TryPair(NaverCenterRegex().Match(text), latFirst: false, out position)
            || TryLatLngParams(text, out position)
            || TryDms(text, out position)
            || TryPair(PlainPairRegex().Match(text), latFirst: true, out position))
        {
            return true;
        }
        position = GeoPoint.None;
        return false;
    }

    /// <summary>
    /// Both captures are parsed with the invariant culture, so a period is always the decimal
    /// point; latFirst decides which capture becomes latitude.
    /// </summary>
    private static bool TryPair(Match match, bool latFirst, out GeoPoint position)
    {
        position = GeoPoint.None;
        if (!match.Success
            || !double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var first)
            || !double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var second))
        {
            return false;
        }
        var lat = latFirst ? first : second;
        var lng = latFirst ? second : first;
        return TryMake(lat, lng, out position);
    }

    /// <summary>
    /// lat and lng/lon are matched separately, so they may come in either order with other
    /// parameters between them, but both must be present.
    /// </summary>
    private static bool TryLatLngParams(string text, out GeoPoint position)
    {
        position = GeoPoint.None;
        var latMatch = LatParamRegex().Match(text);
        var lngMatch = LngParamRegex().Match(text);
        return latMatch.Success && lngMatch.Success
            && double.TryParse(latMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            && double.TryParse(lngMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lng)
            && TryMake(lat, lng, out position);
    }

    private static bool TryDms(string text, out GeoPoint position)
    {
        position = GeoPoint.None;
        var match = DmsRegex().Match(text);
        if (!match.Success)
        {
            return false;
        }
        double Part(int g) => double.Parse(match.Groups[g].Value, CultureInfo.InvariantCulture);
        // Degrees, minutes and seconds add as d + m/60 + s/3600; 37°33'59.4"N gives 37 + 0.55 +
        // 0.0165 = 37.5665, negated for S or W.
        var lat = Part(1) + Part(2) / 60 + Part(3) / 3600;
        var lng = Part(5) + Part(6) / 60 + Part(7) / 3600;
        if (match.Groups[4].Value.Equals("S", StringComparison.OrdinalIgnoreCase))
        {
            lat = -lat;
        }
        if (match.Groups[8].Value.Equals("W", StringComparison.OrdinalIgnoreCase))
        {
            lng = -lng;
        }
        return TryMake(lat, lng, out position);
    }

    private static bool TryMake(double lat, double lng, out GeoPoint position)
    {
        position = GeoPoint.None;
        // Rejects NaN, infinities and values beyond ±90 latitude or ±180 longitude; exactly 90 or
        // 180 passes this check, and GeoPoint.IsValid then has the final say.
        if (!double.IsFinite(lat) || !double.IsFinite(lng)
            || Math.Abs(lat) > 90 || Math.Abs(lng) > 180)
        {
            return false;
        }
        position = new GeoPoint(lat, lng);
        return position.IsValid;
    }

    private static bool IsZero(GeoPoint p) => p.Latitude == 0 && p.Longitude == 0;

    /// <summary>
    /// Percent-decodes at most twice after turning '+' into a space. It stops early when a pass
    /// changes nothing or throws UriFormatException. Two passes unwrap doubly encoded text: %252C
    /// becomes %2C, then a comma.
    /// </summary>
    private static string Decode(string text)
    {
        var current = text;
        for (var i = 0; i < 2; i++)
        {
            string next;
            try
            {
                next = Uri.UnescapeDataString(current.Replace('+', ' '));
            }
            catch (UriFormatException)
            {
                break;
            }
            if (next == current)
            {
                break;
            }
            current = next;
        }
        return current;
    }
}
