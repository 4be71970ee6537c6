namespace DorriRix.Core.Maps;

public readonly record struct TileIndex(int Z, int X, int Y);

public readonly record struct GeoBounds(double West, double South, double East, double North);

/// <summary>
/// Web Mercator (EPSG:3857) helpers.
/// All coordinates crossing this class are degrees (WGS84).
/// </summary>
public static class WebMercator
{
    /// <summary>Latitude limit of the Mercator square; anything beyond stretches to infinity.</summary>
    public const double MaxLatitude = 85.05112878;
    public const int TileSize = 256;

    public static TileIndex ToTile(double latitude, double longitude, int zoom)
    {
        var count = TileCount(zoom);
        // Clamping keeps tan and 1/cos finite. At ±90° the y value would be infinite.
        var lat = Math.Clamp(latitude, -MaxLatitude, MaxLatitude);
        var x = (Math.Clamp(longitude, -180, 180) + 180) / 360 * count;
        var latRad = lat * Math.PI / 180;
        // Example: latitude 0 at zoom 1 gives log(1) = 0, so y = 0.5 × 2 = 1, which is the top
        // edge of the southern row.
        var y = (1 - Math.Log(Math.Tan(latRad) + 1 / Math.Cos(latRad)) / Math.PI) / 2 * count;
        return new TileIndex(
            zoom,
            Math.Clamp((int)Math.Floor(x), 0, count - 1),
            Math.Clamp((int)Math.Floor(y), 0, count - 1));
    }

    /// <summary>West/South/East/North edges of the tile.</summary>
    public static GeoBounds ToBounds(TileIndex tile)
    {
        var count = TileCount(tile.Z);
        var west = tile.X / (double)count * 360 - 180;
        var east = (tile.X + 1) / (double)count * 360 - 180;
        // Y grows southward, so row Y gives the north edge and row Y+1 gives the south edge.
        var north = LatitudeAt(tile.Y, count);
        var south = LatitudeAt(tile.Y + 1, count);
        return new GeoBounds(west, south, east, north);
    }

    /// <summary>
    /// Zoom is clamped to 0–22 so the shift stays inside int. Zoom 22 gives 4,194,304 tiles per
    /// side.
    /// </summary>
    public static int TileCount(int zoom) => 1 << Math.Clamp(zoom, 0, 22);

    /// <summary>
    /// Zoom level whose ground resolution is closest to <paramref name="metersPerPixel"/>
    /// at the given latitude. Invalid scales fall back to a street-level zoom.
    /// </summary>
    public static int ChooseZoom(double latitude, double metersPerPixel, int maxZoom)
    {
        if (!double.IsFinite(metersPerPixel) || metersPerPixel <= 0)
        {
            return Math.Clamp(15, 0, maxZoom);
        }
        // This is the ground resolution at zoom 0 for 256-pixel tiles, shrunk by the cosine of the
        // latitude.
        var zoomZeroResolution = 156543.03392 * Math.Cos(
            Math.Clamp(latitude, -MaxLatitude, MaxLatitude) * Math.PI / 180);
        if (zoomZeroResolution <= 0)
        {
            return Math.Clamp(15, 0, maxZoom);
        }
        // Example: at the equator, 1.19 m/px gives log2(131,549) ≈ 17.0, so zoom 17.
        return Math.Clamp((int)Math.Round(Math.Log2(zoomZeroResolution / metersPerPixel)), 0, maxZoom);
    }

    /// <summary>
    /// Tiles covering the bounds, or an empty list when more than
    /// <paramref name="maxTiles"/> would be needed.
    /// </summary>
    public static IReadOnlyList<TileIndex> CoverBounds(GeoBounds bounds, int zoom, int maxTiles = 64)
    {
        var topLeft = ToTile(bounds.North, bounds.West, zoom);
        var bottomRight = ToTile(bounds.South, bounds.East, zoom);
        var minX = Math.Min(topLeft.X, bottomRight.X);
        var maxX = Math.Max(topLeft.X, bottomRight.X);
        var minY = Math.Min(topLeft.Y, bottomRight.Y);
        var maxY = Math.Max(topLeft.Y, bottomRight.Y);
        // The count is kept in long so a very large range cannot overflow before it is compared.
        var count = (long)(maxX - minX + 1) * (maxY - minY + 1);
        // Coverage is all or nothing: too many tiles returns an empty list, not a partial set.
        if (count > maxTiles)
        {
            return Array.Empty<TileIndex>();
        }
        var tiles = new List<TileIndex>((int)count);
        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                tiles.Add(new TileIndex(zoom, x, y));
            }
        }
        return tiles;
    }

    static double LatitudeAt(double y, int count)
    {
        var n = Math.PI - 2 * Math.PI * y / count;
        return 180 / Math.PI * Math.Atan(Math.Sinh(n));
    }
}
