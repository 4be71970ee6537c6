using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using SkiaSharp;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Skia;
using DorriRix.Abstractions.Geo;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Geo;
using DorriRix.Core.Gnss;
using DorriRix.Core.Staking;
using DorriRix.Core.Text;
using DorriRix.ViewModels;

namespace DorriRix.Views;

/// <summary>
/// 측정 지도의 렌더링과 입력 처리를 담당한다. 장비 제어나 GNSS 해석은 ViewModel의 책임으로 남긴다.
/// </summary>
public sealed partial class MapCanvasControl : Control
{
    /// <summary>
    /// Maps the four corners of a width-by-height overlay through its affine transform into content
    /// pixels. It takes their axis-aligned bounding box so a rotated or flipped transform still
    /// gets the right extremes, then applies pan and zoom. Example: identity transform, 100×50,
    /// zoom 2 and pan (10, 20) give a screen rect of (10, 20, 200, 100).
    /// </summary>
    private Rect GetOverlayScreenBounds(Affine2D transform, double width, double height)
    {
        var (x1, y1) = transform.Apply(0, 0);
        var (x2, y2) = transform.Apply(width, 0);
        var (x3, y3) = transform.Apply(0, height);
        var (x4, y4) = transform.Apply(width, height);

        var minX = Math.Min(Math.Min(x1, x2), Math.Min(x3, x4));
        var maxX = Math.Max(Math.Max(x1, x2), Math.Max(x3, x4));
        var minY = Math.Min(Math.Min(y1, y2), Math.Min(y3, y4));
        var maxY = Math.Max(Math.Max(y1, y2), Math.Max(y3, y4));

        var screenMinX = _pan.X + minX * _zoom;
        var screenMinY = _pan.Y + minY * _zoom;
        // A zoom at or below zero would make these products negative or zero, so they are clamped
        // to zero and the rect comes out empty rather than negatively sized.
        var screenWidth = Math.Max(0, (maxX - minX) * _zoom);
        var screenHeight = Math.Max(0, (maxY - minY) * _zoom);

        return new Rect(screenMinX, screenMinY, screenWidth, screenHeight);
    }

    /// <summary>
    /// Shows one of two red notices: one when there is no georeference at all, the other naming the
    /// projected CRS that cannot yet be answered. MousePickRadius serves as both the font size and
    /// the top offset of the box.
    /// </summary>
    private void DrawPositionUnavailableNotice(DrawingContext context, double w, double h)
    {
        var text = new FormattedText(
            !GeoRef.IsKnown
                ? "이 영상에 지오참조가 없어 내 위치를 그릴 수 없습니다."
                : $"{ProjectedCrs.Describe(ProjectedEpsg)} — 이 좌표계는 아직 답할 수 없습니다.",
            CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, weight: FontWeight.Bold), MousePickRadius,
            new ImmutableSolidColorBrush(Color.FromRgb(248, 113, 113)));
        // Centers the box horizontally with 10 px of padding on each side. Example: w = 800 and a
        // text width of 300 give x = 240 and a box width of 320.
        var box = new Rect((w - text.Width - 20) / 2, MousePickRadius, text.Width + 20, text.Height + 10);
        context.FillRectangle(new ImmutableSolidColorBrush(Color.FromArgb(230, 30, 12, 12)), box, 6);
        context.DrawRectangle(new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(239, 68, 68)),
                                               1), box, 6);
        context.DrawText(text, new Point(box.X + 10, box.Y + 5));
    }

    /// <summary>
    /// Draws the cached patches that touch the visible area first, then the current HighResPatch
    /// last so it sits on top. Nothing is drawn until a non-empty visible rect exists.
    /// </summary>
    private void DrawHighResPatches(DrawingContext context)
    {
        if (_visibleRect.Width <= 0 || _visibleRect.Height <= 0) return;

        for (var index = 0; index < _patchCache.Count; index++)
        {
            var cached = _patchCache[index];
            // The current patch may also sit in the cache; skipping it here stops it being drawn
            // twice.
            if (ReferenceEquals(cached.Bitmap, HighResPatch))
                continue;
            if (!cached.Bounds.Intersects(_visibleRect)) continue;
            DrawPatch(context, cached.Bitmap, cached.Bounds);
        }
        // No intersection test is made here; DrawPatch itself returns when the bounds miss the
        // visible rect.
        if (HighResPatch is not null && HighResPatchBounds.Width > 0
            && HighResPatchBounds.Height > 0)
            DrawPatch(context, HighResPatch, HighResPatchBounds);
    }

    /// <param name="context">A rendering context.</param>
    /// <param name="bitmap">The source bitmap.</param>
    /// <param name="bounds">The bounds occupied by the bitmap.</param>
    private void DrawPatch(DrawingContext context, Bitmap bitmap, Rect bounds)
    {
        // Magnification is screen pixels per bitmap pixel. Example: bounds 512 content px wide at
        // zoom 2 over a 256 px bitmap give 4. A bitmap with zero width falls back to 1.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        var magnification = bitmap.PixelSize.Width <= 0
            ? 1
            : bounds.Width * _zoom / bitmap.PixelSize.Width;
        var source = bounds;
        var sourcePixels = new Rect(0, 0,
                                    bitmap.PixelSize.Width, bitmap.PixelSize.Height);
        // With a known visible rect, only the visible part is drawn, and its content rect is
        // scaled into bitmap pixels. Example: bounds start at x = 100 and are 200 wide over a 400
        // px bitmap, so ratioX = 2; a visible edge at x = 150 gives source x = 100. Without a
        // visible rect, the whole bitmap is drawn.
        if (_visibleRect.Width > 0 && _visibleRect.Height > 0)
        {
            source = bounds.Intersect(_visibleRect);
            if (source.Width <= 0 || source.Height <= 0) return;
            var ratioX = bitmap.PixelSize.Width / bounds.Width;
            var ratioY = bitmap.PixelSize.Height / bounds.Height;
            sourcePixels = new Rect((source.X - bounds.X) * ratioX,
                                    (source.Y - bounds.Y) * ratioY,
                                    source.Width * ratioX,
                                    source.Height * ratioY);
        }

        // The filtered path is tried first; when it declines, the plain draw below runs with
        // interpolation chosen by magnification.
        if (TryDrawFiltered(context, bitmap, sourcePixels, source, magnification))
            return;

        // The pushed render options are disposed when the method returns, so the interpolation
        // mode applies only to this image.
        using var scaling = context.PushRenderOptions(new RenderOptions
            { BitmapInterpolationMode = InterpolationFor(magnification) });
        context.DrawImage(bitmap, sourcePixels, source);
    }

    /// <summary>
    /// Finds which bitmap actually has pixels under a content point. Overlays are searched from the
    /// end of the list, so later entries win. The point is mapped into each overlay's own pixel
    /// space by inverting its transform, and transforms that cannot be inverted are skipped. Only
    /// an overlay's Detail bitmap is tested. The ortho bitmap is checked last, using the point's
    /// coordinates directly, and null means neither has data there.
    /// </summary>
    private Bitmap? VisibleSourceAt(Point point)
    {
        var overlays = Overlays;
        if (overlays is not null)
        {
            for (var index = overlays.Count - 1; index >= 0; index--)
            {
                var overlay = overlays[index];
                if (!overlay.Transform.TryInvert(out var inverse)) continue;
                var (x, y) = inverse.Apply(point.X, point.Y);
                if (overlay.Detail is { } detail && HasDataAt(detail, x, y))
                    return detail;
            }
        }

        var ortho = OrthoBitmap;
        if (ortho is null || !HasDataAt(ortho, point.X, point.Y)) return null;
        return ortho;
    }

    private static bool HasDataAt(Bitmap bitmap, double x, double y)
    {
        // NaN, infinity and anything outside the pixel grid count as no data; coordinates are
        // truncated to whole pixels below.
        if (!double.IsFinite(x) || !double.IsFinite(y) || x < 0 || y < 0
            || x >= bitmap.PixelSize.Width || y >= bitmap.PixelSize.Height)
            return false;
        // A bitmap that is not writeable cannot be locked for reading here, so any in-range point
        // on it counts as having data.
        if (bitmap is not WriteableBitmap writeable) return true;
        try
        {
            using var buffer = writeable.Lock();
            // The offset assumes 4 bytes per pixel with alpha in the fourth byte, so a zero alpha
            // means transparent. Example: x = 10.7, y = 2.3 and RowBytes 4096 give 2·4096 + 10·4 +
            // 3 = 8235.
            var offset = (int)y * buffer.RowBytes + (int)x * 4 + 3;
            return Marshal.ReadByte(buffer.Address, offset) != 0;
        }
        catch (ObjectDisposedException)
        {
            // A bitmap disposed while being read is treated as empty instead of throwing into
            // rendering or hit testing.
            return false;
        }
    }

    public int MosaicVersion
    {
        get => GetValue(MosaicVersionProperty);
        set => SetValue(MosaicVersionProperty, value);
    }

    /// <summary>
    /// Empties the patch cache and the filtered-image copies, and resets the patch level and last
    /// patch zoom bookkeeping. It then schedules a new high-resolution pass and a redraw so patches
    /// are built again for the changed mosaic.
    /// </summary>
    private void ResetPatchesForMosaicChange()
    {
        _patchCache.Clear();
        _currentPatchLevel = 999;
        _lastPatchZoom = 0;
        _filteredImages.Clear();
        ScheduleHighResUpdate();
        InvalidateVisual();
    }

    public MapViewState? InitialView
    {
        get => GetValue(InitialViewProperty);
        set => SetValue(InitialViewProperty, value);
    }

    public bool SuppressAutoFit
    {
        get => GetValue(SuppressAutoFitProperty);
        set => SetValue(SuppressAutoFitProperty, value);
    }

    /// <summary>
    /// Raised with the current center and scale once the view has stopped changing for
    /// ViewSettleDelay.
    /// </summary>
    public event EventHandler<MapViewState>? ViewSettled;

    /// <summary>
    /// Debounces view changes. The timer is created once at Background priority, and every call
    /// stops and restarts it, so a tick comes only after a full ViewSettleDelay with no further
    /// calls.
    /// </summary>
    private void RestartViewSettleTimer()
    {
        if (_viewSettleTimer is null)
        {
            _viewSettleTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = ViewSettleDelay };
            _viewSettleTimer.Tick += (_, _) =>
            {
                // Stopping inside the tick makes each settle report once; nothing is raised when
                // the view cannot be computed.
                _viewSettleTimer.Stop();
                if (TryGetCurrentView(out var view))
                    ViewSettled?.Invoke(this, view);
            };
        }
        _viewSettleTimer.Stop();
        _viewSettleTimer.Start();
    }

    private bool TryGetCurrentView(out MapViewState view)
    {
        view = default;
        var geoRef = GeoRef;
        if (!geoRef.IsKnown || Bounds.Width <= 0 || Bounds.Height <= 0 || _zoom <= 0)
            return false;
        // While a valid saved view is still waiting to be applied, no view is reported. Otherwise
        // the default view shown before restoring would be reported as the settled one.
        if (InitialView is { IsValid: true } && !_initialViewApplied)
            return false;

        // Inverts pan and zoom to find the content pixel at the screen center. Example: width 800,
        // pan.X 100 and zoom 2 give (400 − 100) / 2 = 150. The scale stored is meters per screen
        // pixel: 0.5 m per image pixel at zoom 2 gives 0.25.
        var centerX = (Bounds.Width / 2 - _pan.X) / _zoom;
        var centerY = (Bounds.Height / 2 - _pan.Y) / _zoom;
        var center = geoRef.ToModel(centerX, centerY);
        view = new MapViewState(center.Easting, center.Northing, Math.Abs(geoRef.ScaleX) / _zoom);
        return view.IsValid;
    }

    private void ScheduleInitialView()
    {
        // Deferred through the dispatcher at Background priority; ApplyInitialView rechecks every
        // condition when it runs.
        if (_initialViewApplied || InitialView is not { IsValid: true }) return;
        Dispatcher.UIThread.Post(ApplyInitialView, DispatcherPriority.Background);
    }

    private void ApplyInitialView()
    {
        // Fling is stopped before any early return so a running fling does not keep moving the
        // map.
        StopFling();
        if (_initialViewApplied) return;
        if (InitialView is not { IsValid: true } initial) return;

        var geoRef = GeoRef;
        if (Bounds.Width <= 0 || Bounds.Height <= 0) return;
        // When the saved position cannot be placed, the attempt is marked done only if some image
        // is loaded. Without imagery it stays pending, so a later call can still apply it.
        if (!geoRef.IsKnown
            || !geoRef.TryToPixel(new TmPlanePoint(initial.Easting, initial.Northing), out var pixelX, out var pixelY))
        {
            if (HasAnyImage)
                _initialViewApplied = true;
            return;
        }

        var metersPerPixel = Math.Abs(geoRef.ScaleX);
        // This also rejects NaN, since every comparison with NaN is false; the view stays
        // unapplied.
        if (!(metersPerPixel > 0)) return;

        _initialViewApplied = true;
        // Zoom is the ratio of image to saved scale, e.g. 0.5 m over 0.25 m gives 2, clamped
        // between MinimumZoom and MaximumZoom.
        _zoom = Math.Clamp(metersPerPixel / initial.MetersPerPixel, MinimumZoom, MaximumZoom);
        // Pan puts the saved pixel at the screen center. Example: bounds 800×600, pixel (1000,
        // 500) and zoom 2 give pan (400 − 2000, 300 − 1000) = (−1600, −700).
        _pan = new Vector(Bounds.Width / 2 - pixelX * _zoom, Bounds.Height / 2 - pixelY * _zoom);
        AppLogger.Info("MAP", $"지난번에 보던 자리로 열었습니다 (한 화면 점 {initial.MetersPerPixel * 100:F1} cm)");
        InvalidateVisual();
        ScheduleHighResUpdate();
    }

    /// <summary>
    /// Filtering runs only when this frame allows it and the bitmap is not shrunk below half size
    /// on screen. A null from the cache sends the caller to the plain draw. Source is in bitmap
    /// pixels and dest in content coordinates.
    /// </summary>
    private bool TryDrawFiltered(DrawingContext context, Bitmap bitmap, Rect source, Rect dest, double magnification)
    {
        if (!_filterThisFrame || magnification < 0.5) return false;
        var image = _filteredImages.Acquire(bitmap);
        if (image is null) return false;
        context.Custom(new FilteredImageDrawOperation(image, source, dest, ImageFilter));
        return true;
    }

    private void RecordFilteredFrame()
    {
        // Outside interaction the stopwatch is reset, so the idle gap before the next interaction
        // is never counted as a frame interval.
        if (!IsInteracting)
        {
            _filterFrameWatch.Reset();
            return;
        }

        // Each call while interacting measures the time since the previous call and adds it to a
        // count, a sum and a maximum.
        if (_filterFrameWatch.IsRunning)
        {
            var elapsed = _filterFrameWatch.Elapsed.TotalMilliseconds;
            _filterFrames++;
            _filterFrameSum += elapsed;
            _filterFrameMax = Math.Max(_filterFrameMax, elapsed);
            // Once 3000 ms of intervals have built up, the average, maximum, frame count and
            // filtered-copy size are logged, and the totals start again. Example: 60 frames
            // summing 3010 ms log an average of 50.2 ms. Bytes over 1048576 give megabytes.
            if (_filterFrameSum >= 3000)
            {
                AppLogger.Info("FILTER",
                    $"{ImageFilter} 끄는 동안 프레임 간격 평균 {_filterFrameSum / _filterFrames:F1} ms · "
                    + $"최대 {_filterFrameMax:F0} ms ({_filterFrames}프레임) · 사본 {_filteredImages.Bytes / 1048576.0:F0} MB");
                _filterFrames = 0;
                _filterFrameSum = 0;
                _filterFrameMax = 0;
            }
        }
        _filterFrameWatch.Restart();
    }

    private void DrawEmptyState(DrawingContext context, double w, double h)
    {
        // Text width stays between 120 and 520, otherwise 128 px narrower than the view. Example:
        // w = 400 gives 272, and w = 200 gives 120.
        var maxWidth = Math.Max(120, Math.Min(520, w - 128));
        var title = new FormattedText("볼 지도를 고르세요", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, weight: FontWeight.Bold), 16, EmptyTitleBrush)
        {
            MaxTextWidth = maxWidth,
            TextAlignment = TextAlignment.Center,
        };

        var hints = new List<string>(3)
        {
            "위쪽 차수 옆 «지도» 버튼에서 볼 지도를 체크하세요.",
            "체크하면 그 파일부터 먼저 받아 지도에 겹쳐 줍니다.",
        };
        // The third hint appears only when a position fix exists but there is no image to draw it
        // on.
        if (CurrentFix.CanDisplay)
            hints.Add("측위는 되고 있습니다 — 좌표를 얹을 이미지가 없어 내 위치를 그리지 않습니다.");

        var lines = hints.ToArray();
        var hintTypeface = new Typeface(FontFamily.Default);
        var texts = new FormattedText[lines.Length];
        double hintsHeight = 0;
        for (var index = 0; index < lines.Length; index++)
        {
            // Lines are wrapped by measuring each candidate with the same typeface and size as the
            // final text, then joined with newlines. MaxTextWidth below still bounds any line the
            // wrap leaves too wide.
            var wrapped = string.Join("\n", WordWrap.Lines(lines[index], maxWidth,
                text => new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    hintTypeface, 13, EmptyHintBrush).Width));
            texts[index] = new FormattedText(wrapped, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                hintTypeface, 13, EmptyHintBrush)
            {
                MaxTextWidth = maxWidth,
                TextAlignment = TextAlignment.Center,
            };
            hintsHeight += texts[index].Height + 2;
        }

        // Centers the title, an 8 px gap, and the hints with 2 px after each as one block.
        var y = (h - (title.Height + 8 + hintsHeight)) / 2;
        var x = (w - maxWidth) / 2;
        context.DrawText(title, new Point(x, y));
        y += title.Height + 8;
        for (var index = 0; index < texts.Length; index++)
        {
            context.DrawText(texts[index], new Point(x, y));
            y += texts[index].Height + 2;
        }
    }

    private void DrawFreeMapHint(DrawingContext context, double w, double h)
    {
        // The width is bounded the same way as the empty state, but capped at 420. Wrapping uses
        // 16 px less, which leaves the 8 px side padding of the box.
        var maxWidth = Math.Max(120, Math.Min(420, w - 128));
        var typeface = new Typeface(FontFamily.Default);
        var size = ResourceDouble("FontSizeMeta", 11);
        var message = ShowBasemap
            ? "볼 지도를 고르려면 위쪽 «지도» 버튼에서 체크하세요."
            : "배경지도가 꺼져 있습니다 — 설정에서 켜면 위성사진이 보입니다. 볼 지도는 위쪽 «지도» 버튼에서 고르세요.";
        // A non-blank FreeMapNotice is put in front of the standing hint, so both show in one box.
        if (!string.IsNullOrWhiteSpace(FreeMapNotice))
            message = FreeMapNotice + " " + message;

        var text = new FormattedText(
            string.Join("\n", WordWrap.Lines(message, maxWidth - 16,
                line => new FormattedText(line, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    typeface, size, EmptyHintBrush).Width)),
            CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, size, Brushes.White)
        {
            MaxTextWidth = maxWidth - 16,
            TextAlignment = TextAlignment.Center,
        };
        // The box is centered horizontally, and its bottom edge sits 46 px above the bottom of the
        // view (h − height − 56 + height + 10).
        var box = new Rect((w - text.Width - 16) / 2, h - text.Height - 56, text.Width + 16, text.Height + 10);
        context.DrawRectangle(new ImmutableSolidColorBrush(Color.FromArgb(200, 15, 23, 42)), null, box, 6, 6);
        context.DrawText(text, new Point(box.X + 8, box.Y + 5));
    }

    private void DrawPhoneLocation(DrawingContext context)
    {
        // The phone position is drawn only as a fallback: never while a GNSS fix can be shown, and
        // only when it maps to a screen point.
        if (CurrentFix.CanDisplay || !PhoneLocation.IsValid || !TryGetScreenPoint(PhoneLocation, out var screen))
            return;

        var fill = new ImmutableSolidColorBrush(Color.FromRgb(59, 130, 246));
        // Takes the coarser image axis, divided by zoom, as meters per screen pixel.
        var metersPerScreenPixel = Math.Max(Math.Abs(GeoRef.ScaleX), Math.Abs(GeoRef.ScaleY)) / _zoom;
        if (double.IsFinite(PhoneAccuracyMeters) && metersPerScreenPixel > 0)
        {
            var radius = PhoneAccuracyMeters / metersPerScreenPixel;
            // The accuracy circle is drawn only between 9 and 400 px radius. Example: 20 m
            // accuracy at 0.5 m per pixel gives a 40 px radius, which is drawn.
            if (radius > 9 && radius < 400)
            {
                context.DrawEllipse(new ImmutableSolidColorBrush(Color.FromArgb(40, 59, 130, 246)),
                    new ImmutablePen(new ImmutableSolidColorBrush(Color.FromArgb(160, 59, 130, 246)), 1.5),
                    screen, radius, radius);
            }
        }

        context.DrawEllipse(fill, new ImmutablePen(Brushes.White, TrailDotRadius), screen, 8, 8);
        var label = new FormattedText("폰 위치(대략)", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, weight: FontWeight.Bold), ResourceDouble("FontSizeMeta", 11),
            Brushes.White);
        // The label box starts MousePickRadius to the right of the dot and is centered on it
        // vertically.
        var box = new Rect(screen.X + MousePickRadius, screen.Y - label.Height / 2 - 2, label.Width + 10, label.Height + 4);
        context.DrawRectangle(new ImmutableSolidColorBrush(Color.FromArgb(220, 30, 64, 175)), null, box, 4, 4);
        context.DrawText(label, new Point(box.X + 5, box.Y + 2));
    }

    internal void EnsureSelectedPointVisible()
    {
        var number = SelectedPointNumber;
        // Only positive numbers select a point; the first stake point with that number is used.
        if (number <= 0 || Bounds.Width <= 0 || Bounds.Height <= 0) return;

        var points = StakePoints;
        StakePoint? match = points?.FirstOrDefault(p => p.Number == number);
        if (match is not { IsValid: true } point || !TryGetScreenPoint(point.Position, out var screen))
            return;

        var bottom = Bounds.Height - BottomCover;
        var top = 100.0;
        // The map moves only when the point is within 36 px of the top or left, within 36 px of
        // the strip BottomCover hides, or past the right reserve for labels.
        if (!(screen.Y > bottom - 36 || screen.Y < 36 || screen.X < 36
              || screen.X > Bounds.Width - DefaultLabelRightReserve))
            return;

        // The target y is midway between 100 and the covered edge. Example: height 800 and
        // BottomCover 300 give bottom 500 and target 300. A target x already inside [36, width −
        // 96] is kept; otherwise it is clamped into that range.
        var targetY = Math.Max(36, (top + bottom) / 2);
        var targetX = Math.Max(36, Math.Min(screen.X, Bounds.Width - 96));
        StopFling();
        // The screen-space shift goes through ScreenDeltaToUnrotated before being added to pan.
        // The move is marked as a user move.
        _pan += ScreenDeltaToUnrotated(new Vector(targetX - screen.X, targetY - screen.Y));
        _userMoved = true;
        InvalidateVisual();
        ScheduleHighResUpdate();
    }

    private void DrawBackgroundGrid(DrawingContext context, Rect view)
    {
        var pen = GridLinePen;
        var geoRef = GeoRef;
        // Without a usable georeference the grid falls back to fixed 80 px screen spacing, and the
        // step is zeroed so DrawGridLabel draws nothing.
        if (!geoRef.IsKnown || _zoom <= 0)
        {
            _currentGridStepMeters = 0;
            DrawFixedGrid(context, view, pen);
            return;
        }

        var scaleX = Math.Abs(geoRef.ScaleX);
        var scaleY = Math.Abs(geoRef.ScaleY);
        if (scaleX <= 0 || scaleY <= 0)
        {
            _currentGridStepMeters = 0;
            DrawFixedGrid(context, view, pen);
            return;
        }

        // Pixels per meter uses the larger image scale, so grid spacing follows the coarser axis.
        // Lines are drawn separately along x and y.
        var step = ChooseGridStep(_zoom / Math.Max(scaleX, scaleY));
        DrawMetricLines(context, pen, view, step, geoRef.OriginX, geoRef.ScaleX, _pan.X, true);
        DrawMetricLines(context, pen, view, step, geoRef.OriginY, geoRef.ScaleY, _pan.Y, false);
        _currentGridStepMeters = step;
    }

    private static double ChooseGridStep(double pixelsPerMeter)
    {
        // When the preferred step would already be far enough apart on screen, the first entry in
        // GridStepsMeters that reaches MinimumGridPixels is used, capped at the preferred step.
        if (pixelsPerMeter * PreferredGridStepMeters >= MinimumGridPixels)
        {
            for (var index = 0; index < GridStepsMeters.Length; index++)
            {
                if (GridStepsMeters[index] * pixelsPerMeter >= MinimumGridPixels)
                    return Math.Min(GridStepsMeters[index], PreferredGridStepMeters);
            }
            return PreferredGridStepMeters;
        }

        // Otherwise the first entry larger than the preferred step that reaches the minimum is
        // used, and the last entry serves as a final fallback.
        foreach (var step in GridStepsMeters)
        {
            if (step > PreferredGridStepMeters && step * pixelsPerMeter >= MinimumGridPixels)
                return step;
        }
        return GridStepsMeters[^1];
    }

    private void DrawMetricLines(DrawingContext context, IPen pen, Rect view, double step,
                                 double origin, double scale, double pan, bool vertical)
    {
        var screenStart = vertical ? view.Left : view.Top;
        var screenEnd = vertical ? view.Right : view.Bottom;
        // Screen edges are converted to world coordinates. Scale can be negative, which reverses
        // the order, so min and max are taken.
        var worldStart = origin + (screenStart - pan) / _zoom * scale;
        var worldEnd = origin + (screenEnd - pan) / _zoom * scale;
        var min = Math.Min(worldStart, worldEnd);
        var max = Math.Max(worldStart, worldEnd);
        // More than 400 lines along one axis is skipped entirely rather than flooding the draw
        // list.
        if ((max - min) / step > 400) return;

        // Starts at the first multiple of the step at or above min. Example: origin 1000, scale
        // 0.5, pan 0, zoom 1, view 0–800 and step 100 put lines at world 1000–1400, which is
        // screen 0, 200, … 800.
        for (var value = Math.Ceiling(min / step) * step; value <= max; value += step)
        {
            var screen = (value - origin) / scale * _zoom + pan;
            // Rounding can place a line just past an edge, so such lines are skipped.
            if (screen < screenStart || screen > screenEnd) continue;
            context.DrawLine(pen,
                vertical ? new Point(screen, view.Top) : new Point(view.Left, screen),
                vertical ? new Point(screen, view.Bottom) : new Point(view.Right, screen));
        }
    }

    private void DrawGridLabel(DrawingContext context, double h)
    {
        if (_currentGridStepMeters <= 0) return;

        var step = _currentGridStepMeters;
        // Steps of 1000 m or more switch to kilometers. Example: 2500 m shows as 2.5 km.
        var label = step >= 1000 ? $"모눈 {step / 1000:0.#} km" : $"모눈 {step:0.#} m";
        // The formatted text is kept between frames and rebuilt only when the label string
        // changes.
        if (_gridLabelText is null || !string.Equals(_gridLabel, label, StringComparison.Ordinal))
        {
            _gridLabel = label;
            _gridLabelText = new FormattedText(label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                Typeface.Default, 11, GridLabelBrush);
        }

        var text = _gridLabelText;
        var box = new Rect(8, h - text.Height - 14, text.Width + 14, text.Height + 8);
        context.FillRectangle(GridLabelBackBrush, box, 5);
        context.DrawRectangle(GridLabelBorderPen, box, 5);
        context.DrawText(text, new Point(box.X + 7, box.Y + 4));
    }

    private void DrawFixedGrid(DrawingContext context, Rect view, IPen pen)
    {
        // C# % keeps the sign of the dividend, so adding 80 and taking % again gives a start in
        // [0, 80), and the grid follows the pan. Example: pan.X −30 and view.Left 0 give 50.
        var startX = view.Left + ((_pan.X - view.Left) % 80 + 80) % 80;
        var startY = view.Top + ((_pan.Y - view.Top) % 80 + 80) % 80;
        for (var x = startX; x < view.Right; x += 80)
            context.DrawLine(pen, new Point(x, view.Top), new Point(x, view.Bottom));
        for (var y = startY; y < view.Bottom; y += 80)
            context.DrawLine(pen, new Point(view.Left, y), new Point(view.Right, y));
    }

    private void RenderGnssPosition(DrawingContext context, double viewWidth, double viewHeight)
    {
        var fix = CurrentFix;
        if (!fix.CanDisplay)
        {
            // The off-screen badge flag is cleared on every path that does not draw the badge.
            _isOffScreenBadgeActive = false;
            return;
        }

        var color = QualityColor(fix.Quality);
        if (!TryGetScreenPointOfFix(out var screen))
        {
            _isOffScreenBadgeActive = false;
            return;
        }

        // Distance is measured to the geographic center of the view. The ReplayGnssLink defaults
        // stand in when that center cannot be converted.
        var centerLatitude = ReplayGnssLink.DefaultCenterLat;
        var centerLongitude = ReplayGnssLink.DefaultCenterLon;
        if (TryScreenToGeoPoint(new Point(viewWidth / 2, viewHeight / 2), out var center) && center.IsValid)
        {
            centerLatitude = center.Latitude;
            centerLongitude = center.Longitude;
        }

        var distance = OffScreenIndicatorCalculator.DistanceMeters(
            fix.Position.Latitude, fix.Position.Longitude, centerLatitude, centerLongitude);
        // The indicator is computed with a 36 px margin. When it reports off-screen, an edge
        // indicator replaces the crosshair.
        var indicator = OffScreenIndicatorCalculator.Calculate(viewWidth, viewHeight, screen.X, screen.Y, distance, 36);
        if (indicator.IsOffScreen)
        {
            _isOffScreenBadgeActive = true;
            DrawOffScreenIndicator(context, indicator, color);
            return;
        }

        _isOffScreenBadgeActive = false;
        DrawCrosshairMarker(context, screen, color, fix);
    }

    private bool TryGetScreenPointOfFix(out Point screenPt)
    {
        screenPt = default;
        var fix = CurrentFix;
        return fix.CanDisplay && TryGetScreenPoint(fix.Position, out screenPt);
    }

    private bool TryGetScreenPoint(GeoPoint position, out Point screenPt)
    {
        screenPt = default;
        // The conversion runs in steps: geographic position to projected plane, plane to image
        // pixel through GeoRef, then pixel to screen. Any failing step returns false with a
        // default point.
        if (!position.IsValid || !TryGetProjection(out var projection)) return false;

        var plane = projection.ToPlane(position);
        if (!plane.IsValid) return false;
        if (!GeoRef.TryToPixel(plane, out var pixelX, out var pixelY)) return false;

        screenPt = ContentToScreen(pixelX, pixelY);
        return true;
    }
}
