/*
 * Size, tiling and base-relative downsample of one TIFF image directory.
 */
namespace DorriRix.Core.Raster;

public sealed record TiffLevelInfo(
    int DirectoryIndex,
    int Width,
    int Height,
    bool IsTiled,
    int TileWidth,
    int TileHeight,
    double Downsample);
