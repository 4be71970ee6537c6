using DorriRix.Core.Maps;

namespace DorriRix.Tests.Core;

public sealed class BasemapSourcesTests
{
    [Fact]
    public void Unknown_id_falls_back_to_hybrid_and_url_gets_the_source_and_tile()
    {
        var source = BasemapSources.Get("bing-aerial");

        Assert.Equal("google-hybrid", source.Id);
        // The test run points every source at the tile server stand-in (Views/BasemapTests).
        Assert.Equal($"http://127.0.0.1:{DorriRix.Tests.Views.BasemapTests.TilePort}/google-roadmap/10/876/396.png",
            BasemapSources.Get("google-roadmap").BuildUrl(new TileIndex(10, 876, 396)));
    }
}
