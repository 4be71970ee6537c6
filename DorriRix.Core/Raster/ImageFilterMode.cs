namespace DorriRix.Core.Raster;

/// <summary>
/// Filter applied to a scanned image when it is opened.
/// </summary>
public enum ImageFilterMode
{
    /// <summary>Use the decoded scan unchanged.</summary>
    None,

    /// <summary>Smoothing to reduce scan noise.</summary>
    Smooth,

    /// <summary>Sharpening to firm up faint lines.</summary>
    Sharpen,

    /// <summary>Smooth first, then sharpen.</summary>
    SmoothSharpen
}
