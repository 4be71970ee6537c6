using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DorriRix.Abstractions.Geo;
using DorriRix.Core.Diagnostics;

namespace DorriRix.Core.Geo;

/// <summary>
/// 지도 앱 공유문의 단축 링크를 풀어 좌표를 찾는다. 리다이렉트를 한 단계씩 직접 따라가며
/// 매 Location 주소를 SharedLocationParser 로 읽고, 끝 페이지에선 본문을 읽는다.
/// </summary>
public static class SharedLinkResolver
{
    private const int MaxHops = 8;

    // Redirects are followed by hand so every Location can be read before it is requested
    // (a maps URL with coordinates needs no further request, and an intent: one cannot be made).
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>링크를 풀어 좌표를 돌려준다. 찾지 못하면 GeoPoint.None.</summary>
    public static async Task<GeoPoint> TryResolveAsync(string url, CancellationToken cancellationToken)
    {
        var current = url;
        try
        {
            for (var hop = 0; hop <= MaxHops; hop++)
            {
                // An app link carries the web address in S.browser_fallback_url.
                current = SharedLocationParser.BrowserFallbackUrl(current) ?? current;
                if (SharedLocationParser.TryParse(current, out var position))
                {
                    return position;
                }
                if (hop == MaxHops
                    || !Uri.TryCreate(current, UriKind.Absolute, out var uri)
                    || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                {
                    break;
                }

                using var response = await Http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
                if (response.Headers.Location is { } location)
                {
                    current = location.IsAbsoluteUri ? location.OriginalString : new Uri(uri, location).AbsoluteUri;
                    continue;
                }
                // The last page: some services keep the position only in the page (meta tags,
                // embedded map URLs).
                var body = response.IsSuccessStatusCode
                    ? await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)
                    : null;
                if (SharedLocationParser.TryParse(body, out position))
                {
                    return position;
                }
                break;
            }
            AppLogger.Warn("SHARE", "링크에서 좌표를 찾지 못했습니다: " + current);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            AppLogger.Warn("SHARE", "링크를 풀지 못했습니다: " + current + " (" + ex.Message + ")");
        }
        return GeoPoint.None;
    }
}
