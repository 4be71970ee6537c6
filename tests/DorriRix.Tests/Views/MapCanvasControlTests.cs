using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using DorriRix.Abstractions.Geo;
using DorriRix.Core.Geo;
using DorriRix.Core.Gnss;
using DorriRix.Core.Raster;
using DorriRix.Core.Staking;
using DorriRix.Views;

namespace DorriRix.Tests.Views;

/// <summary>
/// The map canvas as MainView uses it: a 400×300 window holding the control, a 200×100 ortho image
/// at 0.5 m per pixel in EPSG:5186. Fitting gives zoom 2 with the image across the middle band
/// (screen y 50…250).
/// </summary>
public class MapCanvasControlTests
{
    private const uint ImageColor = 0xFF2E7D32;
    private const uint RightHalfColor = 0xFF909090;
    private static readonly GeoReference GeoRef = new(200000, 600000, 0.5, -0.5, 0, 0);
    private static readonly TransverseMercatorProjection Projection = ProjectedCrs.TryGet(5186, out var p) ? p : null!;

    private static (Window Window, MapCanvasControl Canvas, WriteableBitmap Image) Shown()
    {
        var image = new WriteableBitmap(new PixelSize(200, 100), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var buffer = image.Lock())
        {
            // The left half in the image colour, the right half grey: the edge shows what a filter does.
            var pixels = Enumerable.Range(0, 200 * 100)
                .Select(i => unchecked((int)(i % 200 < 100 ? ImageColor : RightHalfColor))).ToArray();
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, buffer.Address, pixels.Length);
        }

        var canvas = new MapCanvasControl { ProjectedEpsg = 5186, GeoRef = GeoRef, OrthoBitmap = image };
        var window = new Window { Width = 400, Height = 300, Content = canvas };
        window.Show();
        Frame(window);
        return (window, canvas, image);
    }

    internal static WriteableBitmap Frame(Window window)
    {
        // With one app for the whole run, the first frame of a new window can take another render tick.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            Dispatcher.UIThread.RunJobs();
            if (window.CaptureRenderedFrame() is { } frame) return frame;
        }
        throw new InvalidOperationException("no frame");
    }

    /// <summary>The frame's pixel as 0xAARRGGBB, whichever byte order the frame has.</summary>
    internal static uint PixelAt(WriteableBitmap frame, int x, int y)
    {
        using var buffer = frame.Lock();
        var value = (uint)System.Runtime.InteropServices.Marshal.ReadInt32(buffer.Address, y * buffer.RowBytes + x * 4);
        return buffer.Format == PixelFormat.Rgba8888
            ? (value & 0xFF00FF00) | ((value & 0xFF) << 16) | ((value >> 16) & 0xFF)
            : value;
    }

    private static GeoPoint GeoOfContent(double x, double y) => Projection.ToGeographic(GeoRef.ToModel(x, y));

    private static Point ContentAt(MapCanvasControl canvas, double x, double y) => ContentAt(canvas, GeoRef, Projection, x, y);

    /// <summary>The content pixel under a screen point, read back through the control's own geo lookup.</summary>
    internal static Point ContentAt(MapCanvasControl canvas, GeoReference geoRef, TransverseMercatorProjection projection, double x, double y)
    {
        Assert.True(canvas.TryScreenToGeoPoint(new Point(x, y), out var geo));
        Assert.True(geoRef.TryToPixel(projection.ToPlane(geo), out var px, out var py));
        return new Point(px, py);
    }

    private static void AssertNear(Point expected, Point actual)
    {
        Assert.Equal(expected.X, actual.X, 1);
        Assert.Equal(expected.Y, actual.Y, 1);
    }

    [AvaloniaFact]
    public void ImageRendersFittedAndFitToScreenShowsItAllAgain()
    {
        var (window, canvas, _) = Shown();

        // Auto-fit on the first size: the image's left and right edges meet the window's.
        AssertNear(new Point(0, 50), ContentAt(canvas, 0, 150));
        AssertNear(new Point(200, 50), ContentAt(canvas, 400, 150));
        var frame = Frame(window);
        Assert.Equal(ImageColor, PixelAt(frame, 100, 150));
        Assert.Equal(RightHalfColor, PixelAt(frame, 300, 150));
        Assert.NotEqual(ImageColor, PixelAt(frame, 100, 20));

        // Sharpening lifts the grey side of the edge higher than plain drawing does; far from the
        // edge it stays.
        static uint EdgePeak(WriteableBitmap frame) => Enumerable.Range(196, 10).Max(x => PixelAt(frame, x, 150) & 0xFF);
        var plainPeak = EdgePeak(frame);
        canvas.ImageFilter = ImageFilterMode.Sharpen;
        frame = Frame(window);
        Assert.True(EdgePeak(frame) > plainPeak + 4, $"{EdgePeak(frame):X2} vs {plainPeak:X2}");
        Assert.Equal(RightHalfColor, PixelAt(frame, 300, 150));

        canvas.ZoomIn();
        canvas.FitToScreen();
        AssertNear(new Point(0, 0), ContentAt(canvas, 0, 50));
        AssertNear(new Point(200, 100), ContentAt(canvas, 400, 250));
    }

    [AvaloniaFact]
    public void ZoomStepsKeepTheCentreAndWheelKeepsThePointUnderTheCursor()
    {
        var (window, canvas, _) = Shown();

        canvas.ZoomIn();
        Assert.True(canvas.TryGetViewCenter(out _, out var metersPerPixel));
        Assert.Equal(0.125, metersPerPixel, 6);
        AssertNear(new Point(100, 50), ContentAt(canvas, 200, 150));
        canvas.ZoomOut();
        canvas.TryGetViewCenter(out _, out metersPerPixel);
        Assert.Equal(0.25, metersPerPixel, 6);

        var under = ContentAt(canvas, 100, 120);
        window.MouseWheel(new Point(100, 120), new Vector(0, 1));
        canvas.TryGetViewCenter(out _, out metersPerPixel);
        Assert.Equal(0.25 / 1.25, metersPerPixel, 6);
        AssertNear(under, ContentAt(canvas, 100, 120));
    }

    [AvaloniaFact]
    public void DragPansAndTapPicksTheStakePoint()
    {
        var (window, canvas, _) = Shown();
        var tapped = new List<int>();
        canvas.PointTapped += (_, number) => tapped.Add(number);
        canvas.StakePoints = [new StakePoint(7, GeoOfContent(50, 50), 0, FixQuality.RtkFixed, 0.02, DateTime.UtcNow, StakePointOrigin.Measured, null)];
        Frame(window);

        // Content (50, 50) sits at screen (100, 150) after the fit.
        window.MouseDown(new Point(102, 148), MouseButton.Left);
        window.MouseUp(new Point(102, 148), MouseButton.Left);
        window.MouseDown(new Point(300, 120), MouseButton.Left);
        window.MouseUp(new Point(300, 120), MouseButton.Left);
        Assert.Equal([7, 0], tapped);

        var grabbed = ContentAt(canvas, 200, 150);
        window.MouseDown(new Point(200, 150), MouseButton.Left);
        window.MouseMove(new Point(230, 160));
        window.MouseMove(new Point(260, 170));
        AssertNear(grabbed, ContentAt(canvas, 260, 170));
        window.MouseUp(new Point(260, 170), MouseButton.Left);
        Assert.Equal([7, 0], tapped);
        Assert.True(canvas.UserHasMovedView);
    }

    [AvaloniaFact]
    public void FixOutsideTheViewGetsAnArrowAndCentringFollowsIt()
    {
        var (window, canvas, _) = Shown();
        canvas.ZoomIn();
        canvas.ZoomIn();
        canvas.CurrentFix = GnssFix.None with { Position = GeoOfContent(190, 10), Quality = FixQuality.RtkFixed };

        // Zoom 8 about the image centre shows content 75…125 × 31…69: the fix, at screen (920, −168),
        // lies up and right, so the arrow in the fix colour sits where the line from the centre
        // leaves the 36 px inset, at (364, 78); its distance badge is drawn below it.
        var fixColor = 0xFF22C55Eu;
        static int ArrowPixels(WriteableBitmap frame, Rect area, uint color)
        {
            var count = 0;
            for (var y = (int)area.Top; y < area.Bottom; y++)
                for (var x = (int)area.Left; x < area.Right; x++)
                    if (PixelAt(frame, x, y) == color)
                        count++;
            return count;
        }
        var arrowPixels = ArrowPixels(Frame(window), new Rect(352, 66, 26, 24), fixColor);
        Assert.True(arrowPixels > 20, $"{arrowPixels} arrow pixels");

        // A map narrower than the badge still draws the indicator.
        canvas.Width = 60;
        canvas.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        arrowPixels = ArrowPixels(Frame(window), new Rect(0, 0, 60, 300), fixColor);
        Assert.True(arrowPixels > 20, $"{arrowPixels} indicator pixels in a narrow map");
        canvas.Width = double.NaN;
        canvas.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        Frame(window);

        canvas.CenterOnCurrentLocation(true);
        Assert.True(canvas.IsFollowMe);
        AssertNear(new Point(190, 10), ContentAt(canvas, 200, 150));

        canvas.CurrentFix = canvas.CurrentFix with { Position = GeoOfContent(170, 20) };
        AssertNear(new Point(170, 20), ContentAt(canvas, 200, 150));
    }

    [AvaloniaFact]
    public async Task ViewChangeRequestsAHighResPatchOfTheVisibleContent()
    {
        var (_, canvas, image) = Shown();
        var requests = new List<HighResPatchRequestArgs>();
        canvas.HighResPatchRequested += (_, args) => requests.Add(args);

        canvas.ZoomIn();
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (requests.Count == 0 && DateTime.UtcNow < deadline)
            await Task.Delay(20);

        // Zoom 4 shows 100×75 content pixels around the image centre (100, 50).
        var request = Assert.Single(requests);
        Assert.Same(image, request.Source);
        Assert.Equal((50, 12.5, 100, 75, 400, 300),
            (request.ContentX, request.ContentY, request.ContentWidth, request.ContentHeight, request.ViewportWidth, request.ViewportHeight));

        // With the patch in place the same view asks for nothing more.
        canvas.SetHighResPatch(new WriteableBitmap(new PixelSize(400, 300), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul),
            new Rect(50, 12.5, 100, 75), 0, image);
        canvas.ZoomIn();
        canvas.ZoomOut();
        await Task.Delay(600);
        Assert.Single(requests);
    }
}
