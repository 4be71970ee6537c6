/*
 * Declares the terrain canvas's bindable properties, events and drawing state, and draws the
 * web-map basemap underneath the orthophoto. DrawBasemap turns the four screen corners into a
 * latitude/longitude box, picks a tile zoom level, and lists the tiles that cover that box. For
 * each tile, TryTileRect projects three of its corners into orthophoto pixel space through the
 * transverse Mercator projection and GeoRef, and caches the result per GeoRef. Loaded tiles go to
 * DrawTileInQuarters. Missing tiles go to DrawMissingTileFallback, which borrows a cropped
 * ancestor or loaded descendants and asks the cache for a coarse ancestor. Each tile bitmap ends
 * up in DrawTileQuad, which stretches a source rectangle onto the tile's quad with one transform.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using DorriRix.Abstractions.Geo;
using DorriRix.Core.Geo;
using DorriRix.Core.Gnss;
using DorriRix.Core.Input;
using DorriRix.Core.Maps;
using DorriRix.Core.Raster;
using DorriRix.Core.Staking;
using DorriRix.Services;
using DorriRix.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Threading;

namespace DorriRix.Views;

/// <summary>
/// The terrain canvas: renders the projected orthophoto, basemap tiles, orientation grid,
/// and stake points as pannable/zoomable vector markers.
/// </summary>
public sealed partial class MapCanvasControl : Control
{
    public static readonly StyledProperty<int> ProjectedEpsgProperty =
        AvaloniaProperty.Register<MapCanvasControl, int>(nameof(ProjectedEpsg), 32637);

    public static readonly StyledProperty<IReadOnlyList<StakePoint>?> StakePointsProperty =
        AvaloniaProperty.Register<MapCanvasControl, IReadOnlyList<StakePoint>?>(nameof(StakePoints));

    public static readonly StyledProperty<int> TargetNumberProperty =
        AvaloniaProperty.Register<MapCanvasControl, int>(nameof(TargetNumber));

    public static readonly StyledProperty<bool> IsFreeMapProperty =
        AvaloniaProperty.Register<MapCanvasControl, bool>(nameof(IsFreeMap));

    public static readonly StyledProperty<GeoPoint> PhoneLocationProperty =
        AvaloniaProperty.Register<MapCanvasControl, GeoPoint>(nameof(PhoneLocation));

    public static readonly StyledProperty<double> PhoneAccuracyMetersProperty =
        AvaloniaProperty.Register<MapCanvasControl, double>(nameof(PhoneAccuracyMeters));

    public static readonly StyledProperty<string?> FreeMapNoticeProperty =
        AvaloniaProperty.Register<MapCanvasControl, string?>(nameof(FreeMapNotice), "OZODLIK XARITASI");

    /// <summary>
    /// Exposed read-only through UserHasMovedView.
    /// </summary>
    private bool _userMoved;
    private bool _placeFreeMapWhenSized;
    private const double FreeMapInitialZoom = 1.0;

    public static readonly StyledProperty<bool> ShowPointCoordinatesProperty =
        AvaloniaProperty.Register<MapCanvasControl, bool>(nameof(ShowPointCoordinates));

    /// <summary>
    /// The default is -1 rather than 0.
    /// </summary>
    public static readonly StyledProperty<int> SelectedPointNumberProperty =
        AvaloniaProperty.Register<MapCanvasControl, int>(nameof(SelectedPointNumber), -1);

    /// <summary>
    /// Raised with an int argument.
    /// </summary>
    public event EventHandler<int>? PointTapped;

    /// <summary>
    /// The default of 0 makes DrawBasemap return before drawing. Tiles stay invisible until this is
    /// set above zero, even while ShowBasemap is true. DrawBasemap clamps the value to 0..1, so 1.7
    /// draws fully opaque.
    /// </summary>
    public static readonly StyledProperty<double> BasemapOpacityProperty =
        AvaloniaProperty.Register<MapCanvasControl, double>(nameof(BasemapOpacity), 0);

    public static readonly StyledProperty<bool> ShowBasemapProperty =
        AvaloniaProperty.Register<MapCanvasControl, bool>(nameof(ShowBasemap), true);

    /// <summary>
    /// When null, DrawBasemap draws nothing.
    /// </summary>
    public static readonly StyledProperty<BasemapTileCache?> BasemapTilesProperty =
        AvaloniaProperty.Register<MapCanvasControl, BasemapTileCache?>(nameof(BasemapTiles));

    /// <summary>
    /// The user's own GPS track. Null (the default) draws nothing.
    /// </summary>
    public static readonly StyledProperty<GnssTrail?> TrailProperty =
        AvaloniaProperty.Register<MapCanvasControl, GnssTrail?>(nameof(Trail));

    public GnssTrail? Trail
    {
        get => GetValue(TrailProperty);
        set => SetValue(TrailProperty, value);
    }

    public static readonly StyledProperty<IReadOnlyList<OrthoOverlay>?> OverlaysProperty =
        AvaloniaProperty.Register<MapCanvasControl, IReadOnlyList<OrthoOverlay>?>(nameof(Overlays));

    public static readonly StyledProperty<Bitmap?> OrthoBitmapProperty =
        AvaloniaProperty.Register<MapCanvasControl, Bitmap?>(nameof(OrthoBitmap));

    public static readonly StyledProperty<GeoReference> GeoRefProperty =
        AvaloniaProperty.Register<MapCanvasControl, GeoReference>(nameof(GeoRef));

    public static readonly StyledProperty<GnssFix> CurrentFixProperty =
        AvaloniaProperty.Register<MapCanvasControl, GnssFix>(nameof(CurrentFix));

    public static readonly StyledProperty<bool> IsFollowMeProperty =
        AvaloniaProperty.Register<MapCanvasControl, bool>(nameof(IsFollowMe));

    public static readonly StyledProperty<bool> IsNorthLockedProperty =
        AvaloniaProperty.Register<MapCanvasControl, bool>(nameof(IsNorthLocked));

    public GnssFix CurrentFix
    {
        get => GetValue(CurrentFixProperty);
        set => SetValue(CurrentFixProperty, value);
    }

    public bool IsFollowMe
    {
        get => GetValue(IsFollowMeProperty);
        set => SetValue(IsFollowMeProperty, value);
    }

    public bool IsNorthLocked
    {
        get => GetValue(IsNorthLockedProperty);
        set => SetValue(IsNorthLockedProperty, value);
    }

    /// <summary>
    /// A read-only direct property whose getter converts the radian field _rotation.
    /// </summary>
    public static readonly DirectProperty<MapCanvasControl, double> RotationDegreesProperty =
        AvaloniaProperty.RegisterDirect<MapCanvasControl, double>(
            nameof(RotationDegrees), o => o.RotationDegrees);

    public static readonly StyledProperty<ImageFilterMode> ImageFilterProperty =
        AvaloniaProperty.Register<MapCanvasControl, ImageFilterMode>(nameof(ImageFilter), ImageFilterMode.None);

    private bool _filterThisFrame;

    public ImageFilterMode ImageFilter
    {
        get => GetValue(ImageFilterProperty);
        set => SetValue(ImageFilterProperty, value);
    }

    public static readonly StyledProperty<Bitmap?> HighResPatchProperty =
        AvaloniaProperty.Register<MapCanvasControl, Bitmap?>(nameof(HighResPatch));

    public static readonly StyledProperty<Rect> HighResPatchBoundsProperty =
        AvaloniaProperty.Register<MapCanvasControl, Rect>(nameof(HighResPatchBounds));

    /// <summary>
    /// Positive or negative radians. RotationDegrees converts this on every read.
    /// </summary>
    private double _rotation; // radians, 0 = north up.

    /// <summary>
    /// Current canvas rotation in degrees.
    /// </summary>
    public double RotationDegrees => _rotation * (180.0 / System.Math.PI);

    public Bitmap? HighResPatch
    {
        get => GetValue(HighResPatchProperty);
        set => SetValue(HighResPatchProperty, value);
    }

    public Rect HighResPatchBounds
    {
        get => GetValue(HighResPatchBoundsProperty);
        set => SetValue(HighResPatchBoundsProperty, value);
    }

    private Point _lastPointerPosition;
    private bool _isPanning;
    /// <summary>
    /// Null when no previous two-finger contact pair is stored. Otherwise it holds the last pair of
    /// contact points.
    /// </summary>
    private (Point A, Point B)? _lastPinchContacts;

    internal static readonly TimeSpan LongPressDelay;
    internal const double LongPressSlop = 10;
    private const double TapSlop = 10;
    /// <summary>
    /// Touch gets a wider hit radius (28) than the mouse (12).
    /// </summary>
    private const double TouchPickRadius = 28;
    private const double MousePickRadius = 12;
    private bool _tapCandidate;
    private int _tapPointerId;
    private Point _tapStart;
    private DispatcherTimer? _longPressTimer;
    private int? _longPressPointerId;
    private Point _longPressStart;

    private static readonly Stopwatch FlingClock;
    private FlingVelocity _flingVelocity;
    private Point _flingFocus;
    private bool _flingRunning;
    private TimeSpan? _flingLastFrame;
    private bool _gestureMoved;
    private bool _pinchTailActive;

    private readonly DispatcherTimer _highResTimer;
    /// <summary>
    /// Two debounce lengths in milliseconds: 120 while idle and 300 while moving.
    /// </summary>
    private const int HighResDebounceIdleMs = 120;
    private const int HighResDebounceMovingMs = 300;
    private readonly DispatcherTimer _trailFadeTimer;
    private static readonly TimeSpan TrailFadeMoving;
    private static readonly TimeSpan TrailFadeStill;
    private const double TrailMovingScreenPixels = 8;
    /// <summary>
    /// A count limit on cached patches.
    /// </summary>
    private const int MaxCachedPatches = 6;
    private Rect _offScreenBadgeBounds;
    private bool _isOffScreenBadgeActive;

    private static readonly IBrush BackgroundBrush;
    private static readonly IBrush GridLineBrush;
    private static readonly IBrush EmptyTitleBrush;
    private static readonly IBrush EmptyHintBrush;
    private const double MinimumOverlayScreenSize = 4;
    /// <summary>
    /// Two margins, 1.25 normally and 3 while interacting. The name and values suggest a wider band
    /// while the view is moving.
    /// </summary>
    private const double CoarseSwitchMargin = 1.25;
    private const double CoarseSwitchMarginInteracting = 3;
    /// <summary>
    /// InterpolationFor drops to low-quality sampling once magnification exceeds this 1.2.
    /// </summary>
    private const double MagnifyQualityLimit = 1.2;
    private const double TrailLineThickness = 3;
    private const double TrailDotRadius = 2.5;
    private static readonly Color FixColor;
    private static readonly Color FloatColor;
    private static readonly Color InvalidColor;

    public static readonly StyledProperty<bool> IsCoveredProperty;
    private RenderTargetBitmap? _coverSnapshot;
    private bool _renderingCoverSnapshot;
    private BasemapTileCache? _watchedTiles;
    private DispatcherTimer? _tileRedrawTimer;
    private Bitmap? _patchSource;
    private double _lastPatchZoom;
    private long _zoomStepTimestamp;
    private static readonly TimeSpan ZoomStepActiveWindow;
    private DispatcherTimer? _zoomSettleTimer;

    /// <summary>
    /// Public limits: at most 2000 meters per pixel and a zoom of at most 100.
    /// </summary>
    public const double MaxMetersPerPixel = 2000;
    private const double UnknownScaleMinimumZoom = 0.005;
    public const double MaximumZoom = 100;
    private int _lastOverlayCount;
    private const double ClipMarginPixels = 2;
    private static readonly double[] GridStepsMeters;
    private const double PreferredGridStepMeters = 100;
    private const double MinimumGridPixels = 44;
    /// <summary>
    /// DrawBasemap skips tiles outside this rectangle, but only when it has a positive width and
    /// height.
    /// </summary>
    private Rect _visibleRect;

    public static readonly StyledProperty<int> MosaicVersionProperty;
    public static readonly StyledProperty<MapViewState?> InitialViewProperty;
    public static readonly StyledProperty<bool> SuppressAutoFitProperty;
    private bool _initialViewApplied;
    private DispatcherTimer? _viewSettleTimer;
    private static readonly TimeSpan ViewSettleDelay;

    private int _filterFrames;
    private double _filterFrameSum;
    private double _filterFrameMax;

    private double _currentGridStepMeters;
    private static readonly IPen GridLinePen;
    private static readonly IBrush GridLabelBrush;
    private static readonly IBrush GridLabelBackBrush;
    private static readonly IPen GridLabelBorderPen;
    private FormattedText? _gridLabelText;
    private string? _gridLabel;

    private static readonly Dictionary<Color, CrosshairTools> CrosshairToolsByColor;
    private static readonly IPen CrosshairHaloPen;
    private static readonly Dictionary<string, FormattedText> CrosshairTags;
    private static readonly StreamGeometry OffScreenArrowGeometry;
    private static readonly ImmutableSolidColorBrush OffScreenBadgeBackground;
    private static readonly Dictionary<Color, (ImmutableSolidColorBrush, IPen)> OffScreenToolsByColor;
    private static readonly Dictionary<string, FormattedText> OffScreenDistanceTexts;

    private static readonly IBrush TargetBrush;
    private static readonly IBrush StakeBrush;
    private static readonly IPen TargetOutlinePen;
    private static readonly IPen StakeOutlinePen;
    private static readonly IBrush StakeLabelBackBrush;
    private const int PolygonMinPoints = 3;
    private const double DefaultLabelRightReserve = 64;
    private static readonly ImmutableSolidColorBrush ReportYellowBrush;
    private static readonly IPen StakePolygonShadowPen;
    private static readonly IPen StakePolygonPen;
    private static readonly IPen ReportLeaderPen;
    private static readonly IBrush ReportLabelBackBrush;
    private static readonly IPen ReportLabelBorderPen;
    private static readonly IBrush ReportTextBrush;
    private const double ReportLeaderLength = 34;
    private const double ReportFullSizeDiagonal = 360;
    private const double ReportMinScale = 0.5;
    private const double ReportCoordinateMinDiagonal = 150;
    /// <summary>
    /// Cached formatted texts for edge labels and the area label.
    /// </summary>
    private FormattedText[]? _edgeLabels;
    private FormattedText? _areaLabel;
    private static readonly IBrush StakeCoordinateBrush;
    /// <summary>
    /// Two cached lists of StakeSpot entries.
    /// </summary>
    private List<StakeSpot>? _stakeSpots;
    private List<StakeSpot>? _polygonSpots;
    /// <summary>
    /// Holds the stake collection as INotifyCollectionChanged. It is null when none is stored.
    /// </summary>
    private INotifyCollectionChanged? _watchedStakePoints;
    private static readonly IPen SelectedOutlinePen;
    private static readonly IBrush WarningTextBrush;
    private static readonly (double, double)[] CandidateRotations;
    private static readonly double[] CandidateLengths;
    private static readonly int CandidateCount;

    public bool IsFreeMap
    {
        get => GetValue(IsFreeMapProperty);
        set => SetValue(IsFreeMapProperty, value);
    }

    public GeoPoint PhoneLocation
    {
        get => GetValue(PhoneLocationProperty);
        set => SetValue(PhoneLocationProperty, value);
    }

    public double PhoneAccuracyMeters
    {
        get => GetValue(PhoneAccuracyMetersProperty);
        set => SetValue(PhoneAccuracyMetersProperty, value);
    }

    public string? FreeMapNotice
    {
        get => GetValue(FreeMapNoticeProperty);
        set => SetValue(FreeMapNoticeProperty, value);
    }

    public bool UserHasMovedView => _userMoved;

    public bool ShowPointCoordinates
    {
        get => GetValue(ShowPointCoordinatesProperty);
        set => SetValue(ShowPointCoordinatesProperty, value);
    }

    public int SelectedPointNumber
    {
        get => GetValue(SelectedPointNumberProperty);
        set => SetValue(SelectedPointNumberProperty, value);
    }

    public IReadOnlyList<StakePoint>? StakePoints
    {
        get => GetValue(StakePointsProperty);
        set => SetValue(StakePointsProperty, value);
    }

    public int TargetNumber
    {
        get => GetValue(TargetNumberProperty);
        set => SetValue(TargetNumberProperty, value);
    }

    public double BasemapOpacity
    {
        get => GetValue(BasemapOpacityProperty);
        set => SetValue(BasemapOpacityProperty, value);
    }

    public bool ShowBasemap
    {
        get => GetValue(ShowBasemapProperty);
        set => SetValue(ShowBasemapProperty, value);
    }

    public BasemapTileCache? BasemapTiles
    {
        get => GetValue(BasemapTilesProperty);
        set => SetValue(BasemapTilesProperty, value);
    }

    public int ProjectedEpsg
    {
        get => GetValue(ProjectedEpsgProperty);
        set => SetValue(ProjectedEpsgProperty, value);
    }

    public IReadOnlyList<OrthoOverlay>? Overlays
    {
        get => GetValue(OverlaysProperty);
        set => SetValue(OverlaysProperty, value);
    }

    public Bitmap? OrthoBitmap
    {
        get => GetValue(OrthoBitmapProperty);
        set => SetValue(OrthoBitmapProperty, value);
    }

    public GeoReference GeoRef
    {
        get => GetValue(GeoRefProperty);
        set => SetValue(GeoRefProperty, value);
    }

    public bool IsCovered
    {
        get => GetValue(IsCoveredProperty);
        set => SetValue(IsCoveredProperty, value);
    }

    public event EventHandler? FitViewRequested;
    public event EventHandler<HighResPatchRequestArgs>? HighResPatchRequested;
    public event EventHandler<GeoPoint>? TargetRequested;
    public event EventHandler<GeoPoint>? PointRequested;
    public event EventHandler<string>? NoticeRaised;

    /// <summary>
    /// Seconds since the shared static Stopwatch started. This gives fling timing a monotonic clock
    /// in seconds.
    /// </summary>
    private static double FlingNow => FlingClock.Elapsed.TotalSeconds;

    /// <summary>
    /// Uses low-quality sampling while the user is interacting or when a bitmap is enlarged beyond
    /// 1.2×. For example, 1.5× magnification or any active gesture gives LowQuality, and 1.0× while
    /// idle gives HighQuality.
    /// </summary>
    private BitmapInterpolationMode InterpolationFor(double magnification)
    {
        if (IsInteracting || magnification > MagnifyQualityLimit)
            return BitmapInterpolationMode.LowQuality;
        return BitmapInterpolationMode.HighQuality;
    }

    private void DrawBasemap(DrawingContext context, double w, double h)
    {
        BasemapTileCache? tiles = BasemapTiles;
        double opacity = Math.Clamp(BasemapOpacity, 0, 1);
        // Drawing is skipped when the basemap is hidden, its opacity is not positive, no tile
        // cache is bound, the zoom is not positive, or no projection is available.
        if (!ShowBasemap || opacity <= 0 || tiles == null || _zoom <= 0
            || !TryGetProjection(out TransverseMercatorProjection projection))
        {
            return;
        }

        // All four corners are converted, not just two, because a rotated view makes the screen
        // rectangle a tilted shape in latitude/longitude. If any corner cannot be converted,
        // nothing is drawn.
        if (!TryScreenToGeoPoint(new Point(0, 0), out GeoPoint topLeft)
            || !TryScreenToGeoPoint(new Point(w, h), out GeoPoint bottomRight)
            || !TryScreenToGeoPoint(new Point(w, 0), out GeoPoint topRight)
            || !TryScreenToGeoPoint(new Point(0, h), out GeoPoint bottomLeft))
        {
            return;
        }

        // The box takes the minimum and maximum over all four corners. Its arguments are west and
        // south (smallest longitude and latitude), then east and north (largest).
        var bounds = new GeoBounds(
            Math.Min(Math.Min(topLeft.Longitude, bottomRight.Longitude), Math.Min(topRight.Longitude, bottomLeft.Longitude)),
            Math.Min(Math.Min(topLeft.Latitude, bottomRight.Latitude), Math.Min(topRight.Latitude, bottomLeft.Latitude)),
            Math.Max(Math.Max(topLeft.Longitude, bottomRight.Longitude), Math.Max(topRight.Longitude, bottomLeft.Longitude)),
            Math.Max(Math.Max(topLeft.Latitude, bottomRight.Latitude), Math.Max(topRight.Latitude, bottomLeft.Latitude)));

        // Takes the larger absolute GeoRef scale and divides it by the canvas zoom to get ground
        // units per screen pixel. For example, a scale of 0.05 at zoom 0.5 gives 0.1.
        double metersPerPixel = Math.Max(Math.Abs(GeoRef.ScaleX), Math.Abs(GeoRef.ScaleY)) / _zoom;
        // The zoom level is chosen at the box's middle latitude and capped at the source's
        // MaxZoom.
        int tileZoom = WebMercator.ChooseZoom((bounds.North + bounds.South) / 2, metersPerPixel, tiles.Source.MaxZoom);
        // If the cover at the chosen level comes back empty, this steps to coarser levels one at a
        // time. It stops at the first non-empty cover or at level 0.
        IReadOnlyList<TileIndex> cover = WebMercator.CoverBounds(bounds, tileZoom, 64);
        while (cover.Count == 0 && tileZoom > 0)
        {
            tileZoom--;
            cover = WebMercator.CoverBounds(bounds, tileZoom, 64);
        }

        // A single opacity layer wraps every tile, fallback crops included, so they all share the
        // same transparency.
        using (context.PushOpacity(opacity))
        {
            foreach (TileIndex tile in cover)
            {
                // Tiles whose corners cannot be projected are skipped. TryTileRect caches that
                // failure.
                if (!TryTileRect(tile, projection, out TileQuad quad))
                    continue;

                if (_visibleRect.Width > 0 && _visibleRect.Height > 0 && !quad.Bounds.Intersects(_visibleRect))
                    continue;

                // Asks with true here. The fallback paths ask with false.
                Bitmap? bitmap = tiles.GetOrFetch(tile, true);
                if (bitmap is not null)
                    DrawTileInQuarters(context, bitmap, tile, projection, quad);
                else
                    DrawMissingTileFallback(context, tiles, tile, projection, quad);
            }
        }
    }

    /// <summary>
    /// Each TileQuad comes from three corners and is stretched with one affine transform. Splitting
    /// a large tile into four child quads gives each quarter its own projected corners, so the
    /// stretched image stays closer to the projected tile corners.
    /// </summary>
    private void DrawTileInQuarters(DrawingContext context, Bitmap bitmap, TileIndex tile, TransverseMercatorProjection projection, TileQuad whole)
    {
        var fullSource = new Rect(0, 0, bitmap.PixelSize.Width, bitmap.PixelSize.Height);
        // The whole tile is drawn in one piece while interacting, when the quad is under 192
        // screen pixels wide, or from level 21 up. For example, a quad 300 orthophoto pixels wide
        // at zoom 0.5 spans 150 screen pixels, so it is not split.
        if (IsInteracting || whole.Bounds.Width * _zoom < 192 || tile.Z >= 21)
        {
            DrawTileQuad(context, bitmap, fullSource, whole);
            return;
        }

        double halfWidth = bitmap.PixelSize.Width / 2.0;
        double halfHeight = bitmap.PixelSize.Height / 2.0;
        // The children of (z, x, y) are (z+1, 2x+col, 2y+row). Each child takes one half-size
        // quadrant of the parent bitmap. For a 256-pixel tile, col 1 and row 0 use the source
        // rectangle (128, 0, 128, 128).
        var firstChild = new TileIndex(tile.Z + 1, tile.X * 2, tile.Y * 2);
        for (int row = 0; row < 2; row++)
        {
            for (int col = 0; col < 2; col++)
            {
                var child = new TileIndex(firstChild.Z, firstChild.X + col, firstChild.Y + row);
                // If any child's corners fail to project, the whole tile is drawn over its full
                // quad and the loop stops.
                if (!TryTileRect(child, projection, out TileQuad childQuad))
                {
                    DrawTileQuad(context, bitmap, fullSource, whole);
                    return;
                }

                var source = new Rect(col * halfWidth, row * halfHeight, halfWidth, halfHeight);
                DrawTileQuad(context, bitmap, source, childQuad);
            }
        }
    }

    /// <summary>
    /// The parent crop is drawn first and any loaded descendants after it, so finer imagery is
    /// drawn over the coarse crop. When neither draws and Z is at least 3, the ancestor three
    /// levels up is requested. For example, (10, 600, 400) asks for (7, 75, 50), which later frames
    /// can borrow.
    /// </summary>
    private void DrawMissingTileFallback(DrawingContext context, BasemapTileCache tiles, TileIndex tile, TransverseMercatorProjection projection, TileQuad quad)
    {
        bool drewParent = DrawParentTile(context, tiles, tile, quad);
        bool drewChildren = DrawChildTiles(context, tiles, tile, projection, 2);
        if (!drewParent && !drewChildren && tile.Z >= 3)
        {
            const int levelsUp = 3;
            tiles.GetOrFetch(new TileIndex(tile.Z - levelsUp, tile.X >> levelsUp, tile.Y >> levelsUp), true);
        }
    }

    /// <summary>
    /// Looks up loaded children with false, going down to the given depth. DrawMissingTileFallback
    /// passes 2, so up to 4 children and 16 grandchildren are checked. A loaded child goes through
    /// DrawTileInQuarters. An unloaded one recurses one level deeper. Recursion stops at the
    /// source's MaxZoom. The method returns true if anything was drawn.
    /// </summary>
    private bool DrawChildTiles(DrawingContext context, BasemapTileCache tiles, TileIndex tile, TransverseMercatorProjection projection, int depth)
    {
        if (depth <= 0 || tile.Z >= tiles.Source.MaxZoom)
            return false;

        bool drewAny = false;
        for (int row = 0; row < 2; row++)
        {
            for (int col = 0; col < 2; col++)
            {
                var child = new TileIndex(tile.Z + 1, tile.X * 2 + col, tile.Y * 2 + row);
                Bitmap? bitmap = tiles.GetOrFetch(child, false);
                if (bitmap is not null)
                {
                    if (TryTileRect(child, projection, out TileQuad childQuad))
                    {
                        DrawTileInQuarters(context, bitmap, child, projection, childQuad);
                        drewAny = true;
                    }
                }
                else if (DrawChildTiles(context, tiles, child, projection, depth - 1))
                {
                    drewAny = true;
                }
            }
        }
        return drewAny;
    }

    /// <summary>
    /// Walks up to five levels upward and crops the first loaded ancestor down to this tile's
    /// share. For example, tile (12, 13, 6) at level 10 has ancestor (3, 1), factor 4 and offset
    /// (1, 2). With a 256-pixel ancestor the crop is (64, 128, 64, 64). The method returns false
    /// when no ancestor within five levels is loaded.
    /// </summary>
    private static bool DrawParentTile(DrawingContext context, BasemapTileCache tiles, TileIndex tile, TileQuad quad)
    {
        int parentX = tile.X;
        int parentY = tile.Y;
        for (int level = tile.Z - 1; level >= 0 && level >= tile.Z - 5; level--)
        {
            parentX /= 2;
            parentY /= 2;
            Bitmap? bitmap = tiles.GetOrFetch(new TileIndex(level, parentX, parentY), false);
            if (bitmap is null)
                continue;

            int factor = 1 << (tile.Z - level);
            int offsetX = tile.X - parentX * factor;
            int offsetY = tile.Y - parentY * factor;
            double cellWidth = (double)bitmap.PixelSize.Width / factor;
            double cellHeight = (double)bitmap.PixelSize.Height / factor;
            var source = new Rect(offsetX * cellWidth, offsetY * cellHeight, cellWidth, cellHeight);
            DrawTileQuad(context, bitmap, source, quad);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The quad cache is cleared whenever GeoRef differs from the one it was built for, because
    /// quads are in that georeference's pixel space. A cache hit returns the stored quad and
    /// reports IsKnown. Failures are stored as TileQuad.None, so a bad tile costs one lookup on
    /// later frames.
    /// </summary>
    private bool TryTileRect(TileIndex tile, TransverseMercatorProjection projection, out TileQuad quad)
    {
        if (!_tileRectGeoRef.Equals(GeoRef))
        {
            _tileRects.Clear();
            _tileRectGeoRef = GeoRef;
        }
        else if (_tileRects.TryGetValue(tile, out quad))
        {
            return quad.IsKnown;
        }

        quad = TileQuad.None;
        GeoBounds bounds = WebMercator.ToBounds(tile);
        // Three corners are enough because the quad is a parallelogram defined by its top-left,
        // top-right and bottom-left points. The fourth corner is not projected.
        if (!TryGeoToPixel(bounds.North, bounds.West, projection, out double topLeftX, out double topLeftY)
            || !TryGeoToPixel(bounds.North, bounds.East, projection, out double topRightX, out double topRightY)
            || !TryGeoToPixel(bounds.South, bounds.West, projection, out double bottomLeftX, out double bottomLeftY))
        {
            _tileRects[tile] = TileQuad.None;
            return false;
        }

        // Non-finite coordinates are also cached as failures. This keeps NaN and infinity out of
        // the draw transforms.
        if (!double.IsFinite(topLeftX) || !double.IsFinite(topLeftY)
            || !double.IsFinite(topRightX) || !double.IsFinite(topRightY)
            || !double.IsFinite(bottomLeftX) || !double.IsFinite(bottomLeftY))
        {
            _tileRects[tile] = TileQuad.None;
            return false;
        }

        quad = new TileQuad(
            new Point(topLeftX, topLeftY),
            new Point(topRightX, topRightY),
            new Point(bottomLeftX, bottomLeftY));
        // Also rejects quads whose own IsKnown check fails.
        if (!quad.IsKnown)
        {
            _tileRects[tile] = TileQuad.None;
            return false;
        }

        // Once more than 512 entries are held, the first 256 keys in the dictionary's enumeration
        // are dropped. This keeps memory bounded while the user pans across many tiles.
        if (_tileRects.Count > 512)
        {
            foreach (TileIndex stale in _tileRects.Keys.Take(256).ToList())
                _tileRects.Remove(stale);
        }

        _tileRects[tile] = quad;
        return true;
    }

    /// <summary>
    /// Draws the source rectangle into the unit square, and the pushed quad.ToQuad transform
    /// carries that square onto the tile's quad.
    /// </summary>
    private static void DrawTileQuad(DrawingContext context, Bitmap bitmap, Rect source, TileQuad quad)
    {
        using (context.PushTransform(quad.ToQuad))
        {
            context.DrawImage(bitmap, source, new Rect(0, 0, 1, 1));
        }
    }

    /// <summary>
    /// Converts latitude/longitude to the projection plane, then to orthophoto pixels through
    /// GeoRef. It returns false, with both outputs at zero, when the plane point is invalid.
    /// </summary>
    private bool TryGeoToPixel(double latitude, double longitude, TransverseMercatorProjection projection, out double pixelX, out double pixelY)
    {
        pixelX = 0;
        pixelY = 0;
        TmPlanePoint plane = projection.ToPlane(new GeoPoint(latitude, longitude));
        if (!plane.IsValid)
            return false;
        return GeoRef.TryToPixel(plane, out pixelX, out pixelY);
    }
}
