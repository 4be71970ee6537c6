using Avalonia;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Raster;
using SkiaSharp;

namespace DorriRix.Views;

/// <summary>영상 사본의 한 부분을 Skia 필터를 걸어 그린다. Skia 로 그리지 않는 화면이면 다시는 쓰지 않는다.</summary>
internal sealed class FilteredImageDrawOperation : ICustomDrawOperation
{
    private readonly SKImage _image;
    private readonly Rect _source;
    private readonly ImageFilterMode _mode;

    /// <param name="source">사본 픽셀 단위의 잘라 낼 영역.</param>
    /// <param name="dest">그릴 자리(지금 변환 기준).</param>
    public FilteredImageDrawOperation(SKImage image, Rect source, Rect dest, ImageFilterMode mode)
    {
        _image = image;
        _source = source;
        Bounds = dest;
        _mode = mode;
    }

    /// <summary>Skia 를 빌리지 못했거나 그리다 실패하면 true. 그 뒤로는 필터 없이 그린다.</summary>
    public static bool IsUnavailable { get; private set; }

    public Rect Bounds { get; }

    public bool HitTest(Point p) => false;

    public bool Equals(ICustomDrawOperation? other)
        => other is FilteredImageDrawOperation o && ReferenceEquals(o._image, _image)
           && o._source == _source && o.Bounds == Bounds && o._mode == _mode;

    public void Render(ImmediateDrawingContext context)
    {
        if (context.TryGetFeature(typeof(ISkiaSharpApiLeaseFeature)) is not ISkiaSharpApiLeaseFeature feature)
        {
            IsUnavailable = true;
            return;
        }

        try
        {
            using var lease = feature.Lease();
            using var filter = DroneImageFilter.Create(_mode);
            using var paint = new SKPaint { ImageFilter = filter, FilterQuality = SKFilterQuality.Medium };
            lease.SkCanvas.DrawImage(_image,
                SKRect.Create((float)_source.X, (float)_source.Y, (float)_source.Width, (float)_source.Height),
                SKRect.Create((float)Bounds.X, (float)Bounds.Y, (float)Bounds.Width, (float)Bounds.Height), paint);
        }
        catch (Exception ex)
        {
            IsUnavailable = true;
            AppLogger.Warn("FILTER", "필터를 걸어 그리지 못해 필터를 끕니다: " + ex.Message);
        }
    }

    public void Dispose()
    {
    }
}
