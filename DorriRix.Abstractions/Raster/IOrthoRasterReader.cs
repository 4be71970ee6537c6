namespace DorriRix.Abstractions.Raster;

/// <summary>
/// Platform-owned large-image reader for a georeferenced raster.
/// </summary>
public interface IOrthoRasterReader : IDisposable
{
    /// <summary>
    /// Describes the opened image, including the sizes that the region coordinates refer to.
    /// </summary>
    OrthoImageInfo Info { get; }

    /// <summary>
    /// Reads a source-image rectangle at the given pyramid level.
    /// </summary>
    ValueTask<byte[]> ReadRegionAsync(
        int level,
        int x,
        int y,
        int width,
        int height,
        CancellationToken cancellationToken);

    /// <summary>
    /// Decodes a source-resolution patch for the current viewport.  Returns
    /// <see langword="null"/> when no patch is produced.
    /// </summary>
    HighResPatchData? ReadHighResPatch(
        double viewContentX, double viewContentY,
        double viewContentW, double viewContentH,
        int overviewWidth, int overviewHeight,
        double screenW, double screenH,
        CancellationToken cancellationToken);
}
