/*
 * Draws the map control's overlays: the fading GNSS trail, the vehicle crosshair with its quality
 * tag, an edge arrow with a distance badge when the vehicle is off screen, and stake points with
 * polygon edge-length and area labels. Static dictionaries cache brushes, pens and formatted text
 * by color or string, so repeated frames reuse drawing objects. Stake-point screen data is built
 * lazily: a collection change only sets a stale flag and requests a repaint, and RebuildStakeSpots
 * later projects every valid point to pixels and prepares its texts. Report labels are rendered
 * once into bitmaps at the display scaling and stamped afterwards, and placement helpers test
 * candidate rectangles against a shared list of already placed boxes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using DorriRix.Abstractions.Geo;
using DorriRix.Core.Geo;
using DorriRix.Core.Gnss;
using DorriRix.Core.Staking;

namespace DorriRix.Views;

public sealed partial class MapCanvasControl : Control
{
    /// <summary>측량 궤적 — 인접 두 점을 품질 색 선분으로 잇고, 각 점을 품질 색 원으로 찍는다(투명도는 샘플의 Opacity).</summary>
    private void RenderTrail(DrawingContext context)
    {
        // The trail is read into a local once, so the rest of the method works on a single
        // instance.
        var trail = Trail;
        if (trail is null || trail.Count == 0)
        {
            return;
        }

        // Samples are taken at the current UTC time, which lets each sample carry an opacity that
        // depends on its age.
        var samples = trail.GetSamples(DateTime.UtcNow);
        if (samples.Count == 0)
        {
            return;
        }

        Point? previous = null;
        var previousOpacity = 0.0;
        // Each segment runs from the previous projected point to the current one, so a point that
        // cannot be projected breaks the line instead of bridging the gap.
        for (var i = 0; i < samples.Count; i++)
        {
            var sample = samples[i];
            if (!TryGetScreenPoint(sample.Position, out var screen))
            {
                // Clearing the previous point means the next visible sample starts a new run with
                // no connecting segment.
                previous = null;
                continue;
            }

            var color = QualityColor(sample.Quality);
            if (previous is { } prev)
            {
                // The segment opacity is the mean of its two endpoints, so a segment between 0.2
                // and 0.6 is drawn at 0.4 and the fade looks smooth.
                var opacity = (previousOpacity + sample.Opacity) / 2;
                // Segments at 0.01 opacity or less are skipped because they would be practically
                // invisible.
                if (opacity > 0.01)
                {
                    var segmentPen = new ImmutablePen(new ImmutableSolidColorBrush(color, opacity), TrailLineThickness, null, PenLineCap.Round, PenLineJoin.Miter);
                    context.DrawLine(segmentPen, prev, screen);
                }
            }

            if (sample.Opacity > 0.01)
            {
                // A square of side 2 × TrailDotRadius with corner radius TrailDotRadius is drawn
                // as a filled circle, at 90% of the sample's opacity.
                context.FillRectangle(new ImmutableSolidColorBrush(color, sample.Opacity * 0.9), new Rect(screen.X - TrailDotRadius, screen.Y - TrailDotRadius, TrailDotRadius * 2, TrailDotRadius * 2), (float)TrailDotRadius);
            }

            // The current point and its opacity become the start of the next segment.
            previous = screen;
            previousOpacity = sample.Opacity;
        }
    }

    /// <summary>측위 품질 → 궤적 선분 색.</summary>
    private static Color QualityColor(FixQuality quality) => quality switch
    {
        FixQuality.RtkFixed => FixColor,
        FixQuality.RtkFloat => FloatColor,
        _ => InvalidColor,
    };

    /// <summary>색별 차량 마커 도구(펄스·십자·동심원·태그 배경)를 캐시에서 꺼내거나 만든다.</summary>
    private static CrosshairTools GetCrosshairTools(Color color)
    {
        // The cache is keyed by color, so each distinct marker color builds its brushes and pens
        // only once.
        if (!CrosshairToolsByColor.TryGetValue(color, out var tools))
        {
            // Field order in CrosshairTools follows the constructor: pulse brush (alpha 0x28),
            // ring pen 1.5 wide, cross pen 2 wide, then the tag background brush (alpha 0xC8).
            var strong = new ImmutableSolidColorBrush(color);
            tools = new CrosshairTools(
                new ImmutableSolidColorBrush(Color.FromArgb(0x28, color.R, color.G, color.B)),
                new ImmutablePen(strong, 1.5),
                new ImmutablePen(strong, 2),
                new ImmutableSolidColorBrush(Color.FromArgb(0xC8, color.R, color.G, color.B)));
            CrosshairToolsByColor[color] = tools;
        }

        return tools;
    }

    /// <summary>캐시된 품질 태그 — 글자는 색이 없어 색별로 따로 두지 않는다.</summary>
    private static FormattedText GetCrosshairTag(string tag)
    {
        // Tag text is white, so one cached FormattedText per tag string serves every marker color.
        if (!CrosshairTags.TryGetValue(tag, out var formatted))
        {
            formatted = new FormattedText(
                tag,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal),
                11,
                Brushes.White);
            CrosshairTags[tag] = formatted;
        }

        return formatted;
    }

    /// <summary>차량 위치 마커(점·십자·동심원·펄스·품질 태그).</summary>
    private void DrawCrosshairMarker(DrawingContext context, Point center, Color color, GnssFix fix)
    {
        // Layers go from the back to the front: the translucent pulse disc, the ring, the halo
        // lines under the colored cross, and the white center dot.
        var tools = GetCrosshairTools(color);
        var pen = tools.Cross;
        var halo = CrosshairHaloPen;
        // A 44 × 44 rectangle with corner radius 22 is a filled circle of radius 22 centered on
        // the vehicle.
        context.FillRectangle(tools.Pulse, new Rect(center.X - 22, center.Y - 22, 44, 44), 22);
        context.DrawRectangle(tools.Ring, new Rect(center.X - 18, center.Y - 18, 36, 36), 18);
        // The halo pen strokes the same 28 px arms before the colored pen, so the cross stays
        // readable on any map background.
        context.DrawLine(halo, new Point(center.X - 14, center.Y), new Point(center.X + 14, center.Y));
        context.DrawLine(halo, new Point(center.X, center.Y - 14), new Point(center.X, center.Y + 14));
        context.DrawLine(pen, new Point(center.X - 14, center.Y), new Point(center.X + 14, center.Y));
        context.DrawLine(pen, new Point(center.X, center.Y - 14), new Point(center.X, center.Y + 14));
        context.FillRectangle(Brushes.White, new Rect(center.X - 3, center.Y - 3, 6, 6), 3);

        // Only the two RTK qualities get their own labels, and every other quality is tagged as
        // SINGLE.
        var tag = fix.Quality switch
        {
            FixQuality.RtkFixed => "RTK FIX",
            FixQuality.RtkFloat => "RTK FLOAT",
            _ => "SINGLE",
        };
        var text = GetCrosshairTag(tag);
        // The background starts 16 px right of the center and is 12 px wider and 6 px taller than
        // the text, which gives 6 px of padding on the left and 3 px on top.
        var tagBounds = new Rect(center.X + 16, center.Y - 10, text.Width + 12, text.Height + 6);
        context.FillRectangle(tools.TagBackground, tagBounds, 3);
        context.DrawText(text, new Point(center.X + 22, center.Y - 7));
    }

    /// <summary>화면 밖 방향 화살표 기하 — (12,0)을 향하는 삼각형.</summary>
    private static StreamGeometry CreateOffScreenArrow()
    {
        // The tip lies on the positive x axis at (MousePickRadius, 0), and the notched tail sits
        // near the origin, so a rotation aims the tip along the chosen angle.
        var geometry = new StreamGeometry();
        using var ctx = geometry.Open();
        ctx.BeginFigure(new Point(MousePickRadius, 0), true);
        ctx.LineTo(new Point(-8, -9), true);
        ctx.LineTo(new Point(-4, 0), true);
        ctx.LineTo(new Point(-8, 9), true);
        // Closing the figure joins the last tail point back to the tip.
        ctx.EndFigure(true);
        return geometry;
    }

    /// <summary>캐시된 거리 텍스트 — 항목이 64개를 넘으면 캐시를 비운다.</summary>
    private static FormattedText GetOffScreenDistanceText(string text)
    {
        if (!OffScreenDistanceTexts.TryGetValue(text, out var formatted))
        {
            // The cache is cleared only on a miss once it already holds more than 64 entries, so
            // it never grows beyond 65 strings.
            if (OffScreenDistanceTexts.Count > 64)
            {
                OffScreenDistanceTexts.Clear();
            }

            formatted = new FormattedText(
                text,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal),
                12,
                Brushes.White);
            OffScreenDistanceTexts[text] = formatted;
        }

        return formatted;
    }

    /// <summary>화면 밖 차량 방향 표시 — 가장자리 화살표와 거리 뱃지(모서리 반경 4). 색별 브러시·펜은 캐시한다.</summary>
    private void DrawOffScreenIndicator(DrawingContext context, OffScreenIndicatorResult indicator, Color color)
    {
        var edge = new Point(indicator.EdgeX, indicator.EdgeY);
        // Each color keeps one tuple: a solid fill brush for the arrow and a 2 px pen of the same
        // brush for the arrow outline and the badge border.
        if (!OffScreenToolsByColor.TryGetValue(color, out var tools))
        {
            var brush = new ImmutableSolidColorBrush(color);
            tools = (brush, new ImmutablePen(brush, 2));
            OffScreenToolsByColor[color] = tools;
        }

        var accent = tools.Item1;
        var pen = tools.Item2;
        // The matrix rotates about the origin first and then translates. This spins the arrow
        // around its own origin before moving it to the edge point.
        using (context.PushTransform(Matrix.CreateRotation(indicator.AngleDegrees * Math.PI / 180.0) * Matrix.CreateTranslation(edge.X, edge.Y)))
        {
            // The geometry is a shared instance, and the pushed transform alone places it at the
            // edge point.
            context.DrawGeometry(accent, pen, OffScreenArrowGeometry);
        }

        // 뱃지 — 거리 텍스트.
        var text = GetOffScreenDistanceText(indicator.DistanceText);
        // The badge is at least 54 px wide, so short distance strings still give a stable badge.
        var width = Math.Max(text.Width + 16, 54);
        const double height = 26.0;
        var x = edge.X - width / 2;
        // The badge sits 16 px below the edge point by default.
        var y = edge.Y + 16;
        // If that would put its bottom within 10 px of the control's bottom, it moves to 16 px
        // above the edge point.
        if (y + height > Bounds.Height - 10)
        {
            y = edge.Y - height - 16;
        }

        // Horizontal clamping keeps the badge at least 8 px from both sides. If the control is
        // narrower than the badge plus 16 px, the left side wins.
        x = Math.Max(8, Math.Min(x, Bounds.Width - width - 8));

        // The stored bounds add 4 px on every side of the drawn badge.
        _offScreenBadgeBounds = new Rect(x - 4, y - 4, width + 8, height + 8);
        context.FillRectangle(OffScreenBadgeBackground, new Rect(x, y, width, height), 4);
        context.DrawRectangle(pen, new Rect(x, y, width, height), 4);
        // The text is centered inside the badge both ways.
        var textX = x + (width - text.Width) / 2;
        var textY = y + (height - text.Height) / 2;
        context.DrawText(text, new Point(textX, textY));
    }

    /// <summary>다각형 꼭짓점이 되는 지점 출처인지.</summary>
    private static bool IsPolygonVertex(StakePointOrigin origin)
        => origin == StakePointOrigin.Measured;

    /// <summary>지점 화면 좌표 캐시가 무효임을 표시해둔다 — 실제 구성은 다음 렌더 시점에 한 번만 수행한다.</summary>
    private void InvalidateStakeSpots()
    {
        // Setting only the flag lets many collection changes before one frame cost a single
        // rebuild.
        _stakeSpotsStale = true;
    }

    /// <summary>지점 목록 변경 구독을 새 목록으로 옮긴다.</summary>
    private void WatchStakePoints(INotifyCollectionChanged? oldList, INotifyCollectionChanged? newList)
    {
        // A repeated call with the same list does nothing, so the handler is never attached twice.
        if (ReferenceEquals(_watchedStakePoints, newList))
        {
            return;
        }

        if (_watchedStakePoints is not null)
        {
            // The handler is detached from the list tracked in the field, and the list that was
            // watched before moves to the new subscription.
            _watchedStakePoints.CollectionChanged -= OnStakePointsChanged;
        }

        _watchedStakePoints = newList;
        if (_watchedStakePoints is not null)
        {
            _watchedStakePoints.CollectionChanged += OnStakePointsChanged;
        }
    }

    private void OnStakePointsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The cache is marked stale first, so the repaint that follows rebuilds it.
        InvalidateStakeSpots();
        InvalidateVisual();
    }

    /// <summary>
    /// Rebuilds the projected stake spots and their texts from StakePoints and records which target
    /// number they were built for.
    /// </summary>
    private void RebuildStakeSpots()
    {
        // Every cached result is reset before the checks, so an empty list or a missing projection
        // leaves no stale spots or labels behind.
        _stakeSpotsStale = false;
        _stakeSpotsTarget = TargetNumber;
        _stakeSpots = null;
        _polygonSpots = null;
        _edgeLabels = null;
        _areaLabel = null;
        // Cached label bitmaps are keyed by the old FormattedText objects, which this rebuild
        // replaces, so they are disposed here.
        DropLabelBitmaps();
        var stakePoints = StakePoints;
        if (stakePoints is null || stakePoints.Count == 0 || !TryGetProjection(out var projection))
        {
            return;
        }

        var metaFont = ResourceDouble("FontSizeMeta", 10.0);
        var captionFont = ResourceDouble("FontSizeCaption", 11.0);
        var spots = new List<StakeSpot>(stakePoints.Count);
        var polygonVertices = new List<GeoPoint>(stakePoints.Count);
        foreach (var point in stakePoints)
        {
            // Invalid points and points that cannot be projected to a plane or pixel are skipped,
            // so the spot list may be shorter than StakePoints.
            if (!point.IsValid)
            {
                continue;
            }

            var plane = projection.ToPlane(point.Position);
            if (!plane.IsValid || !GeoRef.TryToPixel(plane, out var pixelX, out var pixelY))
            {
                continue;
            }

            // The target point's number uses the caption size plus one, and all other points use
            // the meta size.
            var isTarget = point.Number == TargetNumber;
            // Only measured points become polygon vertices, and they use the report text brush so
            // they stand apart from the other points.
            var onPolygon = IsPolygonVertex(point.Origin);
            var brush = onPolygon ? ReportTextBrush : Brushes.White;
            var labelBrush = onPolygon ? ReportTextBrush : StakeCoordinateBrush;
            var numberText = new FormattedText(
                point.DisplayName,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(Typeface.Default.FontFamily, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal),
                isTarget ? captionFont + 1 : metaFont,
                brush);
            var nameText = new FormattedText(
                point.LabeledCoordinate,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                Typeface.Default,
                metaFont,
                labelBrush);
            spots.Add(new StakeSpot(point.Number, pixelX, pixelY, numberText, nameText, onPolygon));
            if (onPolygon)
            {
                polygonVertices.Add(point.Position);
            }
        }

        _stakeSpots = spots;
        // The polygon spots keep the order of StakePoints, which is also the vertex order used to
        // build the edge labels.
        _polygonSpots = spots.Where(s => s.InPolygon).ToList();
        // Edge and area labels are built only when there are at least PolygonMinPoints vertices.
        if (polygonVertices.Count >= PolygonMinPoints)
        {
            BuildPolygonLabels(polygonVertices);
        }
    }

    /// <summary>변 길이(m)와 면적(m²) 라벨을 미리 구성한다.</summary>
    private void BuildPolygonLabels(IReadOnlyList<GeoPoint> vertices)
    {
        var metaFont = ResourceDouble("FontSizeMeta", 10.0);
        var captionFont = ResourceDouble("FontSizeCaption", 11.0);
        var culture = CultureInfo.InvariantCulture;
        var edgeLabels = new FormattedText[vertices.Count];
        for (var i = 0; i < vertices.Count; i++)
        {
            // Edge i runs from vertex i to vertex i + 1, wrapping around, so the last label
            // belongs to the closing edge back to the first vertex.
            var meters = PolygonMeasure.DistanceMeters(vertices[i], vertices[(i + 1) % vertices.Count]);
            // Distances are formatted with two decimals under the invariant culture, so 3.14159
            // becomes "3.14 m" whatever the user's locale.
            edgeLabels[i] = new FormattedText($"{meters.ToString("F2", culture)} m", culture, FlowDirection.LeftToRight, new Typeface(Typeface.Default.FontFamily, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal), metaFont, ReportTextBrush);
        }

        var area = PolygonMeasure.AreaSquareMeters(vertices);
        string areaText;
        // A NaN area is the signal that the area cannot be computed.
        if (!double.IsNaN(area))
        {
            // N2 adds group separators, so 1234.5 becomes "1,234.50 m²".
            areaText = $"{area.ToString("N2", culture)} m²";
        }
        else
        {
            // In that case a two-line warning says the lines cross and asks the user to take
            // points in order along the boundary.
            areaText = "선이 엇갈려 면적을 낼 수 없습니다" + Environment.NewLine + "경계를 따라 차례로 찍으세요";
        }

        _edgeLabels = edgeLabels;
        _areaLabel = new FormattedText(
            areaText,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(Typeface.Default.FontFamily, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal),
            double.IsNaN(area) ? captionFont : captionFont + 2,
            double.IsNaN(area) ? WarningTextBrush : ReportTextBrush)
        {
            TextAlignment = TextAlignment.Center,
        };
    }

    /// <summary>화면점에서 반경 안의 가장 가까운 지점 번호(없으면 0) — 캐시된 지점 좌표로 판정한다.</summary>
    private int FindStakePointAt(Point screen, double radius)
    {
        // Spots store content pixels, so each one is converted to screen coordinates before the
        // distance test.
        var spots = _stakeSpots;
        if (spots is null)
        {
            return 0;
        }

        var bestNumber = 0;
        // Starting the best distance at the radius rejects any spot farther than the radius, and a
        // result of 0 means no spot was found.
        var bestDistance = radius;
        foreach (var spot in spots)
        {
            var distance = Point.Distance(ContentToScreen(spot.PixelX, spot.PixelY), screen);
            // Because the test uses <=, a later spot at the same distance replaces an earlier one.
            if (distance <= bestDistance)
            {
                bestNumber = spot.Number;
                bestDistance = distance;
            }
        }
        return bestNumber;
    }

    /// <summary>숫자 리소스(없으면 기본값).</summary>
    private double ResourceDouble(string key, double fallback)
        => this.TryFindResource(key, out var value) && value is double number ? number : fallback;

    /// <summary>from→tip 방향의 보고서 노랑 화살촉.</summary>
    private static void DrawArrowHead(DrawingContext context, Point from, Point tip)
    {
        Vector direction = tip - from;
        // Vectors shorter than 1 px are skipped, since they give no usable direction.
        if (direction.Length < 1)
        {
            return;
        }

        // After normalization the head is 8 px long from the tip to its base and 8 px wide, 4 px
        // on each side of the axis.
        direction /= direction.Length;
        var normal = new Vector(-direction.Y, direction.X);
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(tip, true);
            ctx.LineTo(tip - direction * 8 + normal * 4, true);
            ctx.LineTo(tip - direction * 8 - normal * 4, true);
            ctx.EndFigure(true);
        }

        context.DrawGeometry(ReportYellowBrush, null, geometry);
    }

    /// <summary>익혀 둔 라벨 비트맵을 모두 해제한다.</summary>
    private void DropLabelBitmaps()
    {
        foreach (var entry in _labelBitmaps.Values)
        {
            // The first tuple item is the bitmap, and it is disposed before its entry is removed.
            entry.Item1.Dispose();
        }

        _labelBitmaps.Clear();
    }

    /// <summary>라벨 카드를 표시 배율의 비트맵에 한 번 그려 두고, 이후에는 그 비트맵을 주어진 배율로 찍는다. 표시 배율이 바뀌면 다시 그린다.</summary>
    private void DrawScaledReportLabel(DrawingContext context, Rect box, double scale, double padX, double padY, FormattedText first, FormattedText? second)
    {
        // The box is in screen units at the given scale, so dividing by the scale gives the card's
        // unscaled size in device-independent units.
        var width = box.Width / scale;
        var height = box.Height / scale;
        var renderScale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
        var key = (first, second);
        // A bitmap is redrawn when there is none for this text pair or when the window's render
        // scaling has changed.
        if (!_labelBitmaps.TryGetValue(key, out var cached) || cached.Item2 != renderScale)
        {
            // On a cache miss the tuple is default and its bitmap is null, so nothing is disposed.
            cached.Item1?.Dispose();
            var bitmap = new RenderTargetBitmap(new PixelSize(
                Math.Max(1, (int)Math.Ceiling(width * renderScale)),
                Math.Max(1, (int)Math.Ceiling(height * renderScale))));
            using (var bitmapContext = bitmap.CreateDrawingContext())
            using (bitmapContext.PushTransform(Matrix.CreateScale(renderScale, renderScale)))
            {
                // The half-pixel inset keeps the border stroke inside the bitmap.
                DrawReportBox(bitmapContext, new Rect(0.5, 0.5, width - 1, height - 1));
                bitmapContext.DrawText(first, new Point(padX, padY));
                if (second is not null)
                {
                    // The second line sits directly below the first, offset by the first line's
                    // height.
                    bitmapContext.DrawText(second, new Point(padX, padY + first.Height));
                }
            }

            cached = (bitmap, renderScale);
            _labelBitmaps[key] = cached;
        }

        var pixels = cached.Item1.PixelSize;
        // For example, a box 100 wide at scale 2 is 50 units; at render scaling 1.5 the bitmap is
        // 75 px, and the factor 2 / 1.5 draws it 100 wide again.
        var factor = scale / cached.Item2;
        context.DrawImage(cached.Item1, new Rect(0, 0, pixels.Width, pixels.Height), new Rect(box.X, box.Y, pixels.Width * factor, pixels.Height * factor));
    }

    /// <summary>보고서 톤 라벨 상자(배경 + 노랑 테두리).</summary>
    private static void DrawReportBox(DrawingContext context, Rect box)
    {
        context.DrawRectangle(ReportLabelBackBrush, ReportLabelBorderPen, box, 2, 2);
    }

    /// <summary>면적 라벨을 다각형 중심에, 변 길이 라벨을 각 변 위의 빈 자리에 그린다.</summary>
    private void DrawPolygonLabels(DrawingContext context, List<StakeSpot> spots, double scale, List<Rect> placed)
    {
        var edgeLabels = _edgeLabels;
        // Edge labels are drawn only when there is exactly one label for each spot passed in.
        if (edgeLabels is null || edgeLabels.Length != spots.Count)
        {
            return;
        }

        var screenPoints = spots.Select(s => ContentToScreen(s.PixelX, s.PixelY)).ToArray();
        if (_areaLabel is { } areaLabel)
        {
            // The area label is centered on the mean of the vertex screen positions.
            var center = new Point(screenPoints.Average(p => p.X), screenPoints.Average(p => p.Y));
            var width = (areaLabel.Width + 16) * scale;
            var height = (areaLabel.Height + 8) * scale;
            var box = new Rect(center.X - width / 2, center.Y - height / 2, width, height);
            DrawScaledReportLabel(context, box, scale, 8, 4, areaLabel, null);
            // Adding the area box first makes the edge labels avoid it.
            placed.Add(box);
        }

        // Positions are tried from the edge midpoint outwards, alternating sides, at 50%, 35%,
        // 65%, 25% and 75% of the edge.
        double[] tValues = { 0.5, 0.35, 0.65, 0.25, 0.75 };
        for (var i = 0; i < spots.Count; i++)
        {
            var a = screenPoints[i];
            var b = screenPoints[(i + 1) % spots.Count];
            var text = edgeLabels[i];
            var w = (text.Width + 10) * scale;
            var h = (text.Height + 4) * scale;
            // 변이 라벨보다 짧으면 라벨을 넣지 않는다.
            if (Point.Distance(a, b) < w + 14 * scale)
            {
                continue;
            }

            foreach (var t in tValues)
            {
                var mid = new Point(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
                var rect = new Rect(mid.X - w / 2, mid.Y - h / 2, w, h);
                // If every position overlaps an earlier label, the edge gets no label at all.
                if (Overlaps(rect, placed))
                {
                    continue;
                }

                DrawScaledReportLabel(context, rect, scale, 5, 2, text, null);
                placed.Add(rect);
                break;
            }
        }
    }

    /// <summary>겹침 면적 합 — 이미 놓인 사각형들과 실제로 겹치는 면적을 합한다.</summary>
    private static double OverlapArea(Rect box, List<Rect> placed)
    {
        var area = 0.0;
        foreach (var other in placed)
        {
            var clip = box.Intersect(other);
            // Only positive width and height count, so boxes that merely touch add no area.
            if (clip.Width > 0 && clip.Height > 0)
            {
                area += clip.Width * clip.Height;
            }
        }

        return area;
    }

    /// <summary>후보 중 처음으로 겹치지 않는 자리를 쓴다 — 모두 겹치면 겹침 면적 합이 가장 작은 후보를 쓴다.</summary>
    private Rect PlaceVertexLabel(Point spot, Vector outward, double rw, double rh, double leader, double w, double h, List<Rect> placed)
    {
        Rect Candidate(int index)
        {
            // The rotation is chosen by index modulo the number of rotations, and the length tier
            // by integer division, so all rotations are tried at one leader length before the next
            // length.
            var (cos, sin) = CandidateRotations[index % CandidateRotations.Length];
            var (bx, by) = new Vector(outward.X * cos - outward.Y * sin, outward.X * sin + outward.Y * cos);
            var (ax, ay) = spot + new Vector(bx, by) * leader * CandidateLengths[index / CandidateRotations.Length];
            // If the direction is almost vertical the label is centered on the anchor
            // horizontally, otherwise it ends at the anchor when pointing left or starts there
            // when pointing right; the vertical rule is the same.
            var left = Math.Abs(bx) < 0.35 ? ax - rw / 2 : (bx < 0 ? ax - rw : ax);
            var top = Math.Abs(by) < 0.35 ? ay - rh / 2 : (by < 0 ? ay - rh : ay);
            // Math.Max keeps the upper clamp bound at 4 or more, so Math.Clamp gets a valid range
            // even when the label is wider than the available space.
            left = Math.Clamp(left, 4, Math.Max(4, w - LabelRightReserve - rw));
            top = Math.Clamp(top, 4, Math.Max(4, h - rh - 4));
            return new Rect(left, top, rw, rh);
        }

        // The first pass returns the earliest candidate that overlaps nothing.
        for (var i = 0; i < CandidateCount; i++)
        {
            var rect = Candidate(i);
            if (!Overlaps(rect, placed))
            {
                return rect;
            }
        }

        var best = default(Rect);
        var bestOverlap = double.MaxValue;
        // The fallback pass keeps the first candidate with the smallest total overlap area, since
        // ties do not replace it.
        for (var i = 0; i < CandidateCount; i++)
        {
            var rect = Candidate(i);
            var overlap = OverlapArea(rect, placed);
            if (overlap < bestOverlap)
            {
                bestOverlap = overlap;
                best = rect;
            }
        }
        return best;
    }

    /// <summary>라벨 겹침 판정.</summary>
    private static bool Overlaps(Rect box, List<Rect> placed)
    {
        foreach (var other in placed)
        {
            // The comparisons are strict, so rectangles that only share an edge do not count as
            // overlapping.
            if (box.X < other.Right && other.X < box.Right && box.Y < other.Bottom && other.Y < box.Bottom)
            {
                return true;
            }
        }

        return false;
    }
}
