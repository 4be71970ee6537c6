/*
 * Resolves shared map links through a local HTTP server. Its paths lead, by different kinds of
 * redirect, to a maps URL carrying '@latitude,longitude', or to a page with no position.
 */
using System.Text;
using DorriRix.Core.Geo;

namespace DorriRix.Tests.Core;

public class SharedLinkTests
{
    private const string MapsUrl = "https://www.google.com/maps/place/X/@37.6148874,128.7419226,17z";

    [Theory]
    [InlineData("/short", true)]   // redirect straight to a maps URL
    [InlineData("/app", true)]     // intent: redirect, read through S.browser_fallback_url
    [InlineData("/hop", true)]     // relative redirect to a page whose body holds the position
    [InlineData("/nothing", false)] // page without a position
    public async Task ResolvesShortLinkThroughRedirects(string path, bool found)
    {
        using var server = new LocalHttpServer(context =>
        {
            var response = context.Response;
            var body = "";
            switch (context.Request.Url!.AbsolutePath)
            {
                case "/short": response.Redirect(MapsUrl); break;
                case "/app":
                    response.StatusCode = 302;
                    // The maps URL is percent-escaped inside the intent fragment, so it has to be
                    // unescaped before its position can be read.
                    response.Headers["Location"] = "intent://maps#Intent;scheme=https;S.browser_fallback_url="
                        + Uri.EscapeDataString(MapsUrl) + ";end";
                    break;
                // A relative Location, which must be resolved against the server's own URL to
                // reach /page.
                case "/hop": response.StatusCode = 301; response.Headers["Location"] = "/page"; break;
                case "/page": body = "<meta content=\"" + MapsUrl + "\">"; break;
                default: body = "장소 이름만 있음"; break;
            }
            response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
        });

        var position = await SharedLinkResolver.TryResolveAsync(server.Url(path), CancellationToken.None);

        Assert.Equal(found, position.IsValid);
        if (found)
        {
            // These are the two numbers after '@' in the maps URL.
            Assert.Equal(37.6148874, position.Latitude, 7);
            Assert.Equal(128.7419226, position.Longitude, 7);
        }
    }
}
