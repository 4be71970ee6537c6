/*
 * Draws the stake points over the map canvas. The cached spot list is rebuilt first when it is
 * flagged stale or the target number has changed. When there are enough polygon spots, the method
 * outlines the polygon and shrinks its labels to fit the outline's on-screen size. It then draws
 * every visible spot. Polygon members get leader-line labels pushed away from the vertices' mean
 * point, avoiding rectangles already taken. Other points get a side label that moves to the left
 * near the right edge. TileQuad describes a tile as a screen parallelogram given by three corners.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using DorriRix.Abstractions.Geo;
using DorriRix.Core.Geo;
using DorriRix.Core.Staking;

namespace DorriRix.Views;

public sealed partial class MapCanvasControl : Control
{
    /// <summary>
    /// The south-east corner is never stored; it is implied by treating the quad as a parallelogram
    /// spanned from NorthWest.
    /// </summary>
    private readonly record struct TileQuad(Point NorthWest, Point NorthEast, Point SouthWest)
    {
        public static TileQuad None => default;

        /// <summary>
        /// Known only when both edge vectors are finite and not parallel. For NW (0,0), NE (10,0)
        /// and SW (0,10) the cross product is 100, so the quad is known. The all-zero None gives 0,
        /// so it is not.
        /// </summary>
        public bool IsKnown
        {
            get
            {
                var ex = NorthEast.X - NorthWest.X;
                var ey = NorthEast.Y - NorthWest.Y;
                var fx = SouthWest.X - NorthWest.X;
                var fy = SouthWest.Y - NorthWest.Y;
                return double.IsFinite(ex) && double.IsFinite(ey) && double.IsFinite(fx) &&
                       double.IsFinite(fy) && Math.Abs(ex * fy - ey * fx) > 1e-12;
            }
        }

        // 타일 사각형 → 화면 사각형의 평면사상.
        public Matrix ToQuad => new(
            NorthEast.X - NorthWest.X, NorthEast.Y - NorthWest.Y,
            SouthWest.X - NorthWest.X, SouthWest.Y - NorthWest.Y,
            NorthWest.X, NorthWest.Y);

        /// <summary>
        /// The fourth corner is NE + SW - NW, and the box spans all four corners. For NW (0,0), NE
        /// (10,2) and SW (-2,8), SE is (8,10), which gives the box left -2, top 0, width 12, height
        /// 10.
        /// </summary>
        public Rect Bounds
        {
            get
            {
                var se = new Point(NorthEast.X + SouthWest.X - NorthWest.X,
                    NorthEast.Y + SouthWest.Y - NorthWest.Y);
                var left = Math.Min(Math.Min(NorthWest.X, NorthEast.X), Math.Min(SouthWest.X, se.X));
                var top = Math.Min(Math.Min(NorthWest.Y, NorthEast.Y), Math.Min(SouthWest.Y, se.Y));
                var right = Math.Max(Math.Max(NorthWest.X, NorthEast.X), Math.Max(SouthWest.X, se.X));
                var bottom = Math.Max(Math.Max(NorthWest.Y, NorthEast.Y), Math.Max(SouthWest.Y, se.Y));
                return new Rect(left, top, right - left, bottom - top);
            }
        }
    }

    // 크로스헤어 펄스 팔레트.
    private sealed record CrosshairTools(
        ImmutableSolidColorBrush Pulse, IPen Ring, IPen Cross, ImmutableSolidColorBrush TagBackground);

    /// <summary>
    /// PixelX and PixelY are content coordinates and go through ContentToScreen before drawing.
    /// Label and Coordinate are pre-formatted, so drawing does no text layout.
    /// </summary>
    private readonly record struct StakeSpot(int Number, double PixelX, double PixelY,
        FormattedText Label, FormattedText Coordinate, bool InPolygon);

    /// <summary>
    /// w and h are the visible area; spots whose screen position falls outside it are skipped along
    /// with their labels.
    /// </summary>
    private void DrawStakePoints(DrawingContext context, double w, double h)
    {
        // The cache is also rebuilt when TargetNumber changes, because target status affects how
        // spots are drawn.
        if (_stakeSpotsStale || _stakeSpotsTarget != TargetNumber)
            RebuildStakeSpots();
        var spots = _stakeSpots;
        if (spots == null || spots.Count == 0) return;
        var bounds = new Rect(0, 0, w, h);

        // A null polygon list counts as empty. The outline, scaling and vertex labels need at
        // least PolygonMinPoints spots.
        var polygonSpots = _polygonSpots ?? [];
        var isPolygon = polygonSpots.Count >= PolygonMinPoints;
        double stakeCentroidX = 0, stakeCentroidY = 0;
        // This is the plain mean of the vertices' screen positions, not an area centroid. It
        // serves only as the origin for the outward label directions.
        if (polygonSpots.Count > 0)
        {
            foreach (var ps in polygonSpots)
            {
                var pp = ContentToScreen(ps.PixelX, ps.PixelY);
                stakeCentroidX += pp.X;
                stakeCentroidY += pp.Y;
            }
            stakeCentroidX /= polygonSpots.Count;
            stakeCentroidY /= polygonSpots.Count;
        }
        var displayScale = 1.0;
        var showPolygonCoordinates = ShowPointCoordinates;
        if (isPolygon)
        {
            // The screen bounding box of the vertices yields the diagonal that drives label scale
            // and coordinate visibility.
            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            foreach (var spot in polygonSpots)
            {
                var point = ContentToScreen(spot.PixelX, spot.PixelY);
                var x = point.X;
                var y = point.Y;
                minX = Math.Min(minX, x);
                maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y);
                maxY = Math.Max(maxY, y);
            }
            var currentDiagonal = Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY));
            // Labels shrink with the drawing but never below half size. With a full-size diagonal
            // of 360, a 180 px outline gives 0.5 and anything 360 px or larger gives 1.
            displayScale = Math.Clamp(currentDiagonal / ReportFullSizeDiagonal, ReportMinScale, 1);
            // Coordinates under polygon labels are hidden once the outline gets smaller than
            // ReportCoordinateMinDiagonal, even if ShowPointCoordinates is on.
            showPolygonCoordinates &= currentDiagonal >= ReportCoordinateMinDiagonal;
        }
        if (isPolygon)
        {
            var ring = new StreamGeometry();
            using (var sg = ring.Open())
            {
                for (var i = 0; i < polygonSpots.Count; i++)
                {
                    var p = ContentToScreen(polygonSpots[i].PixelX, polygonSpots[i].PixelY);
                    if (i == 0) sg.BeginFigure(p, true);
                    else sg.LineTo(p, true);
                }
                sg.EndFigure(true);
            }
            // The shadow pen is drawn first so the main pen stays on top. EndFigure(true) closes
            // the ring back to the first vertex.
            context.DrawGeometry(null, StakePolygonShadowPen, ring);
            context.DrawGeometry(null, StakePolygonPen, ring);
        }
        // The list starts with a 14 px square around each vertex so that labels avoid covering
        // markers. Each label placed below is appended, so later labels also avoid earlier ones.
        var labelRects = new List<Rect>();
        foreach (var ps in polygonSpots)
        {
            var screen = ContentToScreen(ps.PixelX, ps.PixelY);
            labelRects.Add(new Rect(screen.X - 7, screen.Y - 7, 14, 14));
        }
        if (isPolygon) DrawPolygonLabels(context, polygonSpots, displayScale, labelRects);

        for (var i = 0; i < spots.Count; i++)
        {
            var spot = spots[i];
            var p = ContentToScreen(spot.PixelX, spot.PixelY);
            if (!bounds.Contains(p)) continue;
            var isTarget = spot.Number == TargetNumber;
            var isPolygonMember = spot.InPolygon;
            // 타겟 빨강/다른 점 파랑, 폴리곤 안 일반점은 노란 점으로 그린다.
            var radius = isTarget ? 9.0 : isPolygonMember ? 4.0 : 5.0;
            if (isPolygonMember && !isTarget)
            {
                context.DrawEllipse(ReportYellowBrush, ReportLabelBorderPen, p, radius, radius);
            }
            else
            {
                context.DrawEllipse(isTarget ? TargetBrush : StakeBrush, null, p, radius, radius);
                context.DrawEllipse(null, isTarget ? TargetOutlinePen : StakeOutlinePen, p, radius, radius);
            }
            // The selection ring sits 7 px outside the marker.
            if (spot.Number == SelectedPointNumber)
                context.DrawEllipse(null, SelectedOutlinePen, p, radius + 7, radius + 7);

            var labelText = spot.Label;
            var coordText = spot.Coordinate;
            var blockWidth = Math.Max(labelText.Width, coordText.Width) + 10;
            var blockHeight = labelText.Height + coordText.Height + 6;
            // 다각형 안 점은 종합보고서 꼬리표를 그대로 받는다.
            if (isPolygonMember)
            {
                var centroid = new Point(stakeCentroidX, stakeCentroidY);
                var outward = new Vector(p.X - centroid.X, p.Y - centroid.Y);
                // If a spot lies within 1 px of the mean point, the label falls back to the
                // up-right diagonal, since negative Y points up on screen.
                outward = outward.Length < 1 ? new Vector(0.7071, -0.7071) : outward / outward.Length;
                var labelWidth = (showPolygonCoordinates ? blockWidth : labelText.Width + 10) * displayScale;
                var labelHeight = (showPolygonCoordinates ? blockHeight : labelText.Height + 6) * displayScale;
                var labelRect = PlaceVertexLabel(p, outward, labelWidth, labelHeight,
                    ReportLeaderLength * displayScale, w, h, labelRects);
                labelRects.Add(labelRect);
                // The anchor is the point on the label rectangle nearest the spot. The connector
                // starts just outside the marker: for p (100,100), anchor (130,140) and radius 4,
                // the delta has length 50 and the start is (103,104).
                var anchor = new Point(Math.Clamp(p.X, labelRect.Left, labelRect.Right),
                    Math.Clamp(p.Y, labelRect.Top, labelRect.Bottom));
                Vector connectorDelta = anchor - p;
                var connectorStart = connectorDelta.Length > 0
                    ? p + connectorDelta / connectorDelta.Length * (radius + 1)
                    : p;
                // Very short leaders are not drawn, since they would be hidden by the marker and
                // arrow head.
                if (Point.Distance(connectorStart, anchor) > 6)
                {
                    context.DrawLine(ReportLeaderPen, connectorStart, anchor);
                    DrawArrowHead(context, connectorStart, anchor);
                }
                DrawScaledReportLabel(context, labelRect, displayScale, 5, 3, labelText,
                    showPolygonCoordinates ? coordText : null);
            }
            else
            {
                // The side label starts just right of the marker and is widened for the coordinate
                // line when coordinates are shown.
                var blockRect = ShowPointCoordinates
                    ? new Rect(p.X + radius + 3, p.Y - labelText.Height / 2 - 2, blockWidth - 2, blockHeight - 2)
                    : new Rect(p.X + radius + 3, p.Y - labelText.Height / 2 - 2,
                        labelText.Width + 8, labelText.Height + 4);
                // 도면 오른쪽 가장자리에 붙은 점은 이름표가 화면 밖으로 잘렸다.
                if (blockRect.Right > w - LabelRightReserve)
                    blockRect = blockRect.WithX(p.X - radius - 3 - blockRect.Width);
                else if (blockRect.X < 0)
                    blockRect = blockRect.WithX(p.X + radius + 3);
                // The background is filled with 4 px rounded corners before the text. The text is
                // inset 4 px across and 2 px down, and the coordinate line sits directly under the
                // label.
                context.FillRectangle(StakeLabelBackBrush, blockRect, 4f);
                context.DrawText(labelText, new Point(blockRect.X + 4, blockRect.Y + 2));
                if (ShowPointCoordinates)
                    context.DrawText(coordText, new Point(blockRect.X + 4, blockRect.Y + 2 + labelText.Height));
            }
        }
    }

}
