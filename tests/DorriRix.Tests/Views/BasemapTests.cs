using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless.XUnit;
using DorriRix.Core.Maps;
using DorriRix.Services;
using DorriRix.Tests.Core;
using DorriRix.ViewModels;
using DorriRix.Views;
using static DorriRix.Tests.Views.MapCanvasControlTests;

using static DorriRix.Tests.ViewModels.MainViewModelTests;

namespace DorriRix.Tests.Views;

/// <summary>
/// The basemap as the program joins it: the view model's tile cache under a map canvas (bound as
/// MainView binds it) over a GeoTIFF layer, tiles from the stand-in stubs/tile-server on 127.0.0.1,
/// the disk cache in the test run's own data folder.
/// </summary>
public class BasemapTests
{
    /// <summary>The stand-in's port; BasemapSources reads DORRIRIX_BASEMAP_URL once, so it is set before any test runs.</summary>
    internal static int TilePort { get; private set; }

    [ModuleInitializer]
    internal static void PointTilesAtStandIn()
    {
        TilePort = LocalHttpServer.FreePort();
        Environment.SetEnvironmentVariable("DORRIRIX_BASEMAP_URL", $"http://127.0.0.1:{TilePort}/{{id}}/{{z}}/{{x}}/{{y}}.png");
    }

    /// <summary>stubs/tile-server/tile_server.py on <see cref="TilePort"/>, every request logged.</summary>
    private sealed class TileServer(string log) : IDisposable
    {
        private ServerProcess? _process;

        public void Start(params string[] refuse)
        {
            Dispose();
            _process = new ServerProcess("python3", TilePort, new[] { ServerProcess.Stub("tile-server/tile_server.py"),
                "--port", TilePort.ToString(), "--log", log }.Concat(refuse.SelectMany(t => new[] { "--refuse", t })));
        }

        public void Dispose()
        {
            _process?.Dispose();
        }
    }


    private static string TilePath(string sourceId, TileIndex t) =>
        Path.Combine(BasemapTileCache.CacheDirectory, sourceId, $"{t.Z}", $"{t.X}", $"{t.Y}.tile");

    private static Window Shown(MapCanvasControl canvas)
    {
        var window = new Window { Width = 400, Height = 300, Content = canvas };
        window.Show();
        Frame(window);
        return window;
    }

    /// <summary>The tiles under the view's corners at the level the canvas draws.</summary>
    private static TileIndex[] CornerTiles(MapCanvasControl canvas)
    {
        Assert.True(canvas.TryGetViewCenter(out var centre, out var metersPerPixel));
        var zoom = WebMercator.ChooseZoom(centre.Latitude, metersPerPixel, 20);
        return new[] { new Point(1, 1), new Point(399, 1), new Point(1, 299), new Point(399, 299) }
            .Select(p => canvas.TryScreenToGeoPoint(p, out var geo) ? WebMercator.ToTile(geo.Latitude, geo.Longitude, zoom) : default)
            .Distinct().ToArray();
    }

    [AvaloniaFact]
    public async Task TilesCoverTheViewStayOnDiskFollowTheKindAndClear()
    {
        if (Directory.Exists(BasemapTileCache.CacheDirectory))
            Directory.Delete(BasemapTileCache.CacheDirectory, true);
        var log = Path.Combine(Directory.CreateDirectory(TestApp.DataDirectory).FullName, "tile-requests.log");
        File.Delete(log);
        using var server = new TileServer(log);
        server.Start();
        File.Delete(Path.Combine(TestApp.DataDirectory, "settings.json"));
        var vm = App.CreateMainViewModel();
        await vm.LoadImagesAsync([TiffOrthoReaderTests.WriteGeoTiff(Path.Combine(Directory.CreateTempSubdirectory().FullName, "map.tif"))]);

        // A first run opens with the basemap at 30 %; the canvas fetches the tiles under the view into the cache folder.
        Assert.Equal((true, 0.30, "© Google"), (vm.ShowBasemap, vm.BasemapOpacity, vm.BasemapAttribution));
        var canvas = new MapCanvasControl { DataContext = vm };
        foreach (var (property, path) in new (AvaloniaProperty, string)[] {
            (MapCanvasControl.OrthoBitmapProperty, "OrthoBitmap"), (MapCanvasControl.GeoRefProperty, "GeoRef"),
            (MapCanvasControl.ProjectedEpsgProperty, "ProjectedEpsg"), (MapCanvasControl.ShowBasemapProperty, "ShowBasemap"),
            (MapCanvasControl.BasemapOpacityProperty, "BasemapOpacity"), (MapCanvasControl.BasemapTilesProperty, "BasemapTileCache") })
            canvas.Bind(property, new Binding(path));
        var window = Shown(canvas);
        var corners = CornerTiles(canvas);
        Assert.True(corners.Length > 1);
        await Until(() => corners.All(t => File.Exists(TilePath("google-hybrid", t))));

        // Another view of the same place with a cache of its own reads them from disk: the server hears nothing.
        await Task.Delay(500);
        var heard = File.ReadAllLines(log).Length;
        using (var second = new BasemapTileCache(() => { }))
        {
            var other = Shown(new MapCanvasControl { ProjectedEpsg = vm.ProjectedEpsg, GeoRef = vm.GeoRef, OrthoBitmap = vm.OrthoBitmap, BasemapOpacity = 0.3, BasemapTiles = second });
            await Until(() => corners.All(t => second.GetOrFetch(t, false) is not null));
            other.Close();
        }
        Assert.Equal(heard, File.ReadAllLines(log).Length);

        // The kind button moves to the map source, whose tiles land in its own folder.
        vm.ToggleBasemapKindCommand.Execute(null);
        Assert.Equal("지도", vm.BasemapKindText);
        await Until(() => corners.All(t => File.Exists(TilePath("google-roadmap", t))));

        // Opening the settings shows the cache size; clearing empties the folder.
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        vm.ToggleSettingsCommand.Execute(null);
        Assert.Contains(nameof(vm.BasemapCacheSizeText), changed);
        Assert.EndsWith("MB", vm.BasemapCacheSizeText);
        var refused = corners[0];
        server.Start($"{refused.Z}/{refused.X}/{refused.Y}");
        vm.ClearBasemapCacheCommand.Execute(null);
        Assert.False(Directory.Exists(BasemapTileCache.CacheDirectory));
        Assert.Equal("받아 둔 타일 없음", vm.BasemapCacheSizeText);

        // Fetched again with one tile refused, the others are cached and drawn.
        canvas.InvalidateVisual();
        await Until(() => corners.Skip(1).All(t => vm.BasemapTileCache!.GetOrFetch(t, false) is not null)
                          && File.ReadAllLines(log).Contains($"/google-roadmap/{refused.Z}/{refused.X}/{refused.Y}.png"));
        Assert.False(File.Exists(TilePath("google-roadmap", refused)));
        await Task.Delay(200);
        var on = Frame(window);

        // The map button cycles 30 % → custom → 80 % → off; off leaves the canvas without tiles.
        vm.BasemapCustomPercent = 50;
        var steps = new List<double>();
        do
        {
            vm.ToggleBasemapCommand.Execute(null);
            steps.Add(vm.ShowBasemap ? vm.BasemapOpacity : 0);
        } while (vm.ShowBasemap);
        Assert.Equal([0.5, 0.8, 0], steps);
        Assert.Equal((null, ""), (canvas.BasemapTiles, vm.BasemapAttribution));
        Assert.NotEqual(PixelAt(on, 398, 298), PixelAt(Frame(window), 398, 298));

        // The settings check box turns it on the same way.
        vm.ShowBasemap = true;
        Assert.Equal((0.3, true), (vm.BasemapOpacity, canvas.BasemapTiles is not null));
        window.Close();
        await vm.DisposeAsync();
    }
}
