/*
 * Render draws the whole map once per frame: the background and grid in screen space, then the
 * basemap, orthophoto, overlays and high-res patches inside the content transform, then the trail,
 * position marks, stake points and grid label on top. While the map is covered, the stored
 * snapshot stands in for all of this. Inside the content transform, Render stores the visible
 * content rectangle in _visibleRect before DrawOverlays runs, and VisiblePartOf reads it from
 * there. DrawOverlays picks a coarse or full bitmap for each overlay and draws only the source
 * pixels that VisiblePartOf finds on screen.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using DorriRix.Core.Geo;
using DorriRix.Core.Gnss;
using DorriRix.Core.Raster;

namespace DorriRix.Views;

public sealed partial class MapCanvasControl
{
    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var bounds = Bounds;
        double width = bounds.Width;
        double height = bounds.Height;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // The _renderingCoverSnapshot check matters while TakeCoverSnapshot renders this control
        // into a bitmap: Render then draws the live map instead of returning early, so the
        // snapshot captures real content.
        if (IsCovered && _coverSnapshot is not null && !_renderingCoverSnapshot)
        {
            // 스냅샷은 실제 렌더 크기(화면 배율 곱)라 잘라 넣지 않고 크기에 맞추어 그린다.
            var snapPixels = _coverSnapshot.PixelSize;
            // The source rectangle is in device pixels and the destination is in layout units, so
            // the snapshot scales back down; for example, at render scaling 2 a 400×300 control
            // has an 800×600 snapshot drawn into 400×300.
            context.DrawImage(_coverSnapshot,
                new Rect(0, 0, snapPixels.Width, snapPixels.Height),
                new Rect(0, 0, width, height));
            return;
        }

        context.FillRectangle(BackgroundBrush, new Rect(0, 0, width, height));
        if (_rotation != 0)
        {
            // 배경 격자도 지도와 같이 돌린다.
            using (context.PushTransform(RotationOnlyMatrix()))
            {
                DrawBackgroundGrid(context, ViewportInUnrotated());
            }
        }
        else
        {
            DrawBackgroundGrid(context, ViewportInUnrotated());
        }

        // Low-quality sampling keeps frames cheap while the user pans, pinches or flings, and high
        // quality returns once the motion has settled.
        var interpolation = IsInteracting
            ? BitmapInterpolationMode.LowQuality
            : BitmapInterpolationMode.HighQuality;

        using (context.PushTransform(ContentMatrix()))
        using (context.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = interpolation }))
        {
            var viewport = ViewportInContent();

            // 필터를 쓸 수 있는 프레임이면 필터된 이미지 캐시의 프레임을 연다.
            _visibleRect = viewport;
            // The flag is stored so EndFrame and RecordFilteredFrame run only on frames that
            // called BeginFrame.
            _filterThisFrame = ImageFilter != ImageFilterMode.None
                               && !FilteredImageDrawOperation.IsUnavailable
                               && DroneImageFilter.IsAvailable;
            if (_filterThisFrame)
            {
                _filteredImages.BeginFrame();
            }

            DrawBasemap(context, width, height);

            // 이 비트맵에서 뜬 고배율 패치가 화면을 다 덮으면 아래층 원본은 그리지 않는다.
            if (OrthoBitmap is not null && !IsCoveredByOwnPatch(viewport, OrthoBitmap))
            {
                var full = new Rect(0, 0, OrthoBitmap.PixelSize.Width, OrthoBitmap.PixelSize.Height);
                // The two-pixel margin keeps partly visible edge pixels, and intersecting with the
                // full bitmap keeps the source rectangle inside the image.
                var visible = full.Intersect(viewport.Inflate(2));
                if (visible.Width > 0 && visible.Height > 0
                    && !TryDrawFiltered(context, OrthoBitmap, visible, visible, _zoom))
                {
                    using (context.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = InterpolationFor(_zoom) }))
                    {
                        context.DrawImage(OrthoBitmap, visible, visible);
                    }
                }
            }

            DrawOverlays(context);
            DrawHighResPatches(context);

            if (_filterThisFrame)
            {
                _filteredImages.EndFrame();
                RecordFilteredFrame();
            }
        }

        if (!HasAnyImage)
        {
            // 좌표를 아는 자유 지도는 전용 안내를, 그 밖의 빈 상태는 기본 안내를 그린다.
            if (IsFreeMap && GeoRef.IsKnown)
            {
                DrawFreeMapHint(context, width, height);
            }
            else
            {
                DrawEmptyState(context, width, height);
            }
        }

        // 이동 경로와 기기 위치를 지도 위에 그린다.
        RenderTrail(context);
        RenderGnssPosition(context, width, height);
        DrawPhoneLocation(context);

        // A fix that could be shown but has no usable projection gets a notice, so the missing
        // position marker is not mistaken for having no fix.
        if (HasAnyImage && CurrentFix.CanDisplay && !TryGetProjection(out _))
        {
            DrawPositionUnavailableNotice(context, width, height);
        }

        DrawStakePoints(context, width, height);
        DrawGridLabel(context, height);
    }

    /// <summary>이 비트맵에서 뜬 고배율 패치가 보이는 영역을 다 덮고 있으면 true.</summary>
    private bool IsCoveredByOwnPatch(Rect viewRect, Bitmap? bitmap)
        => bitmap is not null
           && HighResPatch is not null
           && ReferenceEquals(_patchSource, bitmap)
           && HighResPatchBounds.Width > 0 && HighResPatchBounds.Height > 0
           && HighResPatchBounds.Contains(viewRect);

    /// <summary>
    /// 정사영상 덧씌우기를 그린다. 화면에 작게 보이는 것은 거친 배율층(있으면)으로 그린다.
    /// </summary>
    private void DrawOverlays(DrawingContext context)
    {
        var overlays = Overlays;
        if (overlays is not { Count: > 0 })
        {
            return;
        }

        var viewport = ViewportInUnrotated();
        for (int i = 0; i < overlays.Count; i++)
        {
            var overlay = overlays[i];
            var transform = overlay.Transform;
            // Overlays without a known placement or a detail bitmap cannot be positioned, so they
            // are skipped.
            if (!transform.IsKnown || overlay.Detail is not { } full)
            {
                continue;
            }

            double fw = full.PixelSize.Width;
            double fh = full.PixelSize.Height;
            if (fw <= 0 || fh <= 0 || IsCoveredByOwnPatch(_visibleRect, full))
            {
                continue;
            }

            var screen = GetOverlayScreenBounds(transform, fw, fh);
            // Overlays that are off screen, or smaller than MinimumOverlayScreenSize in either
            // direction, are not drawn at all.
            if (!screen.Intersects(viewport) || screen.Width < MinimumOverlayScreenSize || screen.Height < MinimumOverlayScreenSize)
            {
                continue;
            }

            // 화면에 그려질 폭이 거친 배율층 픽셀 수의 여유 배 이하이면 거친 배율층을 쓴다.
            // 움직이는 중에는 여유를 3배로 넓힌다.
            var bestImage = full;
            double bestScaleX = 1;
            double bestScaleY = 1;
            double coarseSwitchMargin = IsInteracting ? CoarseSwitchMarginInteracting : CoarseSwitchMargin;
            var coarse = overlay.Coarse;
            // The coarse layer is used once the overlay's on-screen width fits within its pixel
            // width times the margin; for example, a 1000-pixel coarse layer with a margin of 2 is
            // chosen for any on-screen width up to 2000.
            if (coarse is not null
                && coarse.PixelSize.Width > 0 && coarse.PixelSize.Height > 0
                && screen.Width <= coarse.PixelSize.Width * coarseSwitchMargin)
            {
                bestImage = coarse;
                // These ratios stretch the placement so each coarse pixel covers the same area as
                // the full pixels it replaces; a 4000-pixel full image with a 1000-pixel coarse
                // layer gives 4.
                bestScaleX = fw / coarse.PixelSize.Width;
                bestScaleY = fh / coarse.PixelSize.Height;
            }

            // Screen pixels per pixel of the chosen image; this ratio drives both the
            // interpolation mode and the filtered drawing.
            double scaleFactor = bestImage.PixelSize.Width > 0 ? screen.Width / bestImage.PixelSize.Width : 1;

            // 고른 배율층의 픽셀에 맞게 배치 행렬을 늘리고, 화면에 닿는 부분만 고른다.
            var overlayMatrix = new Matrix(transform.M11 * bestScaleX, transform.M12 * bestScaleX,
                transform.M21 * bestScaleY, transform.M22 * bestScaleY, transform.OffsetX, transform.OffsetY);
            var picked = VisiblePartOf(overlayMatrix, bestImage.PixelSize.Width, bestImage.PixelSize.Height);
            if (picked.Width <= 0 || picked.Height <= 0)
            {
                continue;
            }

            // 배치 행렬을 씌워 보이는 부분만 그린다.
            using (context.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = InterpolationFor(scaleFactor) }))
            using (context.PushTransform(overlayMatrix))
            {
                if (!TryDrawFiltered(context, bestImage, picked, picked, scaleFactor))
                {
                    context.DrawImage(bestImage, picked, picked);
                }
            }
        }
    }

    /// <summary>
    /// 배치 행렬로 놓인 그림에서 보이는 영역에 닿는 부분만 구한다 (2픽셀 여유).
    /// 보이는 영역을 모르거나 행렬을 뒤집을 수 없으면 그림 전체를 돌려준다.
    /// </summary>
    private Rect VisiblePartOf(Matrix placement, double width, double height)
    {
        var whole = new Rect(0, 0, width, height);
        var view = _visibleRect;
        if (view.Width <= 0 || view.Height <= 0 || !placement.TryInvert(out var inverse))
        {
            return whole;
        }

        // Each corner of the visible rectangle is mapped back into image pixels and their bounding
        // box is taken, because the placement may rotate or shear the image.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var corner in new[] { view.TopLeft, view.TopRight, view.BottomLeft, view.BottomRight })
        {
            var p = inverse.Transform(corner);
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y);
        }

        // Non-finite corners give no usable box, so the whole image is drawn instead.
        if (!double.IsFinite(minX) || !double.IsFinite(minY) || !double.IsFinite(maxX) || !double.IsFinite(maxY))
        {
            return whole;
        }

        // The bounds are rounded outward, widened by two pixels and clamped to the image; for
        // example, minX −5.3 floors to −6, becomes −8 and clamps to 0.
        double left = Math.Max(0, Math.Floor(minX) - 2);
        double top = Math.Max(0, Math.Floor(minY) - 2);
        double right = Math.Min(width, Math.Ceiling(maxX) + 2);
        double bottom = Math.Min(height, Math.Ceiling(maxY) + 2);
        // When the view misses the image, the result is an empty rectangle, and DrawOverlays skips
        // that overlay.
        return right > left && bottom > top ? new Rect(left, top, right - left, bottom - top) : default;
    }
}
