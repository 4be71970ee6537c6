using DorriRix.Core.Maps;

namespace DorriRix.Tests.Core;

public sealed class BasemapSourcesTests
{
    [Fact]
    public void Unknown_id_falls_back_to_hybrid_and_url_gets_the_tile()
    {
        var source = BasemapSources.Get("bing-aerial");

        Assert.Equal("google-hybrid", source.Id);
        Assert.Equal("https://mt1.google.com/vt/lyrs=m&x=876&y=396&z=10",
            BasemapSources.Get("google-roadmap").BuildUrl(new TileIndex(10, 876, 396)));
    }
}
