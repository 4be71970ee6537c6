using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace DorriRix.Views;

/// <summary>
/// 필터를 걸어 그릴 비트맵마다 Skia 사본을 한 장씩 둔다. 한 프레임에 쓰이지 않은 사본은 그 프레임 끝에 버린다.
/// </summary>
internal sealed class FilteredImageCache
{
    private readonly Dictionary<Bitmap, SKImage> _images = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Bitmap> _usedThisFrame = new(ReferenceEqualityComparer.Instance);

    /// <summary>들고 있는 사본의 바이트 수.</summary>
    public long Bytes { get; private set; }

    public void BeginFrame() => _usedThisFrame.Clear();

    /// <summary><paramref name="bitmap"/> 의 사본. 픽셀 형식을 모르거나 뜨지 못하면 null.</summary>
    public SKImage? Acquire(Bitmap bitmap)
    {
        if (!_images.TryGetValue(bitmap, out var image))
        {
            image = Copy(bitmap);
            if (image is null)
                return null;
            _images[bitmap] = image;
            Bytes += (long)image.Width * image.Height * 4;
        }
        _usedThisFrame.Add(bitmap);
        return image;
    }

    public void EndFrame()
    {
        foreach (var bitmap in _images.Keys.Where(b => !_usedThisFrame.Contains(b)).ToList())
            Forget(bitmap);
    }

    public void Clear()
    {
        foreach (var bitmap in _images.Keys.ToList())
            Forget(bitmap);
    }

    private void Forget(Bitmap bitmap)
    {
        var image = _images[bitmap];
        _images.Remove(bitmap);
        Bytes -= (long)image.Width * image.Height * 4;
        // Not disposed here: a frame already handed to the render thread may still draw this copy,
        // so it is left to the garbage collector.
    }

    private static SKImage? Copy(Bitmap bitmap)
    {
        var colorType = bitmap.Format == PixelFormat.Bgra8888 ? SKColorType.Bgra8888
            : bitmap.Format == PixelFormat.Rgba8888 ? SKColorType.Rgba8888
            : SKColorType.Unknown;
        var size = bitmap.PixelSize;
        if (colorType == SKColorType.Unknown || size.Width <= 0 || size.Height <= 0)
            return null;

        var alpha = bitmap.AlphaFormat == AlphaFormat.Unpremul ? SKAlphaType.Unpremul : SKAlphaType.Premul;
        try
        {
            using var pixels = new SKBitmap(new SKImageInfo(size.Width, size.Height, colorType, alpha));
            bitmap.CopyPixels(new PixelRect(size), pixels.GetPixels(), pixels.ByteCount, pixels.RowBytes);
            // An immutable bitmap lends its pixels to the image instead of being copied a second time.
            pixels.SetImmutable();
            return SKImage.FromBitmap(pixels);
        }
        catch (Exception ex) when (ex is NotSupportedException or ObjectDisposedException)
        {
            // Some bitmap kinds (e.g. render targets) cannot be read back; those are drawn unfiltered.
            return null;
        }
    }
}
