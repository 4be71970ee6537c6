using DorriRix.Core.Raster;
using SkiaSharp;

namespace DorriRix.Views;

/// <summary>드론 영상에 거는 Skia 필터(부드럽게·선명하게). 그리는 쪽이 그릴 때마다 만들어 쓴다.</summary>
public static class DroneImageFilter
{
    /// <summary>3×3 선명하게: 가운데를 키우고 이웃을 빼며, 합이 1 이라 밝기는 그대로다.</summary>
    private static readonly float[] SharpenKernel =
    [
        0, -0.5f, 0,
        -0.5f, 3, -0.5f,
        0, -0.5f, 0,
    ];

    private const float SmoothSigma = 0.6f;
    private static bool? _available;

    /// <summary>이 기기에서 Skia 필터를 만들 수 있는지. 처음 물을 때 한 번 만들어 본다.</summary>
    public static bool IsAvailable => _available ??= Probe();

    /// <summary><paramref name="mode"/> 의 필터. None 이면 null.</summary>
    public static SKImageFilter? Create(ImageFilterMode mode) => mode switch
    {
        ImageFilterMode.Smooth => SKImageFilter.CreateBlur(SmoothSigma, SmoothSigma),
        ImageFilterMode.Sharpen => CreateSharpen(null),
        // Smooth first so the sharpening does not lift the scan noise.
        ImageFilterMode.SmoothSharpen => CreateSharpen(SKImageFilter.CreateBlur(SmoothSigma, SmoothSigma)),
        _ => null,
    };

    private static SKImageFilter CreateSharpen(SKImageFilter? input)
        => SKImageFilter.CreateMatrixConvolution(new SKSizeI(3, 3), SharpenKernel, 1, 0, new SKPointI(1, 1),
            SKShaderTileMode.Clamp, false, input);

    private static bool Probe()
    {
        try
        {
            using var filter = Create(ImageFilterMode.SmoothSharpen);
            return filter is not null;
        }
        catch (Exception)
        {
            // A missing or mismatched native Skia library shows up here; filtering then stays off.
            return false;
        }
    }
}
