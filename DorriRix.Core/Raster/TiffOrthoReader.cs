/*
 * Opens a GeoTIFF and serves decoded pixels from whichever of its image directories suits a
 * request. TryOpen counts the directories and records each usable one with its downsample from the
 * base. It reads the georeference and projected EPSG from directory 0 and leaves the handle there.
 * ReadHighResPatch and ReadOverviewBgra pick a level and pass a rectangle to ReadLevelBgra. That
 * method switches the single Tiff handle to the level's directory, decodes to BGRA and switches
 * back to directory 0, so every read moves the handle's current directory.
 */
using DorriRix.Abstractions.Raster;
using DorriRix.Abstractions.Geo;
using BitMiracle.LibTiff.Classic;
using System.Buffers;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Geo;

namespace DorriRix.Core.Raster;

// 대용량 GeoTIFF 영상(오버뷰 포함)을 읽고 디코딩하는 핵심 엔진입니다.
public sealed class TiffOrthoReader : IOrthoRasterReader
{
    /// <summary>
    /// Single LibTiff handle used by every read; reads change its current directory and restore it
    /// to 0. It is null after Dispose.
    /// </summary>
    private Tiff? _tiff;
    private readonly string _filePath;
    private readonly OrthoImageInfo _info;
    /// <summary>
    /// Holds only directories with positive size, in file order; directory 0 is the base, with
    /// downsample 1.
    /// </summary>
    private readonly List<TiffLevelInfo> _levels;
    private bool _disposed;

    /// <summary>
    /// Levels up to 1.8 base pixels per level pixel are accepted even when the view asks for finer,
    /// so a close zoom does not force the base image.
    /// </summary>
    private const double NativeDownsampleLimit = 1.8;
    /// <summary>
    /// The patch budget is three times the visible CSS pixel area, clamped between 1024² and 4096²
    /// pixels.
    /// </summary>
    private const double PatchPixelBudgetFactor = 3.0;
    private const long MaxPatchPixels = 4096L * 4096L;
    private const long MinPatchPixels = 1024L * 1024L;

    public OrthoImageInfo Info => _info;
    public string FilePath => _filePath;
    public IReadOnlyList<TiffLevelInfo> Levels => _levels;

    private TiffOrthoReader(string filePath, Tiff tiff, OrthoImageInfo info, List<TiffLevelInfo> levels)
    {
        _filePath = filePath;
        _tiff = tiff;
        _info = info;
        _levels = levels;
    }

    public static TiffOrthoReader? TryOpen(string filePath)
    {
        if (!File.Exists(filePath))
        {
            AppLogger.Warn("TIFF", "이 경로에 파일이 없습니다(앱이 열 수 있는 경로가 맞는지 확인): " + filePath);
            return null;
        }

        Tiff? tiff = null;
        try
        {
            var fi = new FileInfo(filePath);
            AppLogger.Info("TIFF", $"파일 열기 시도: {filePath} ({fi.Length / (1024 * 1024):N0} MB)");

            // LibTiff.NET을 통해 읽기 전용 모드로 GeoTIFF 엽니다.
            tiff = Tiff.Open(filePath, "r");
            if (tiff == null)
            {
                AppLogger.Error("TIFF", "LibTiff.Open 실패 (파일 손상 또는 지원하지 않는 형식): " + filePath);
                return null;
            }

            // 기본(Directory 0)의 이미지 크기 가져오기
            var widthField = tiff.GetField(TiffTag.IMAGEWIDTH);
            var heightField = tiff.GetField(TiffTag.IMAGELENGTH);
            // A missing size tag reads as 0, which the check below rejects.
            int width = widthField?[0].ToInt() ?? 0;
            int height = heightField?[0].ToInt() ?? 0;

            if (width <= 0 || height <= 0)
            {
                AppLogger.Error("TIFF", $"유효하지 않은 이미지 크기: {width}×{height}");
                tiff.Dispose();
                return null;
            }

            // 오버뷰(단계) 캐싱 및 매핑
            int levelCount = 1;
            // ReadDirectory advances one directory per call; counting starts at 1 for directory 0,
            // so a base plus three overviews gives 4.
            while (tiff.ReadDirectory())
            {
                levelCount++;
            }

            var levels = new List<TiffLevelInfo>();
            // levelCount can exceed the number of listed levels, because a directory that fails to
            // load or has zero size is counted but not added.
            for (int i = 0; i < levelCount; i++)
            {
                if (tiff.SetDirectory((short)i))
                {
                    var wf = tiff.GetField(TiffTag.IMAGEWIDTH);
                    var hf = tiff.GetField(TiffTag.IMAGELENGTH);
                    int w = wf?[0].ToInt() ?? 0;
                    int h = hf?[0].ToInt() ?? 0;

                    bool isTiled = tiff.IsTiled();
                    // Missing tile tags default to 256. Stripped directories use the full width as
                    // tile width and rows-per-strip (default 16) as tile height, which
                    // ReadLevelBgra relies on.
                    int tw = isTiled ? (tiff.GetField(TiffTag.TILEWIDTH)?[0].ToInt() ?? 256) : w;
                    int th = isTiled ? (tiff.GetField(TiffTag.TILELENGTH)?[0].ToInt() ?? 256) : (tiff.GetField(TiffTag.ROWSPERSTRIP)?[0].ToInt() ?? 16);

                    if (w > 0 && h > 0)
                    {
                        // Downsample is the base width over the level width, e.g. 40000 / 10000 =
                        // 4.
                        levels.Add(new TiffLevelInfo(
                            DirectoryIndex: i,
                            Width: w,
                            Height: h,
                            IsTiled: isTiled,
                            TileWidth: tw,
                            TileHeight: th,
                            Downsample: (double)width / w
                        ));
                    }
                }
            }
            // Returning to directory 0 makes the geo tags below come from the base image.
            tiff.SetDirectory(0);

            var geo = ExtractGeoReference(tiff);
            var epsg = ExtractProjectedEpsg(tiff);
            // A missing georeference or unsupported EPSG is only logged; the reader still opens,
            // so pixels can be shown without a position.
            if (!geo.IsKnown)
            {
                AppLogger.Error("TIFF", "지오참조 태그(33550/33922)가 없어 좌표를 낼 수 없습니다: " + filePath);
            }
            else if (!ProjectedCrs.IsSupported(epsg))
            {
                AppLogger.Error("TIFF", "좌표계를 확정할 수 없습니다 — " + ProjectedCrs.Describe(epsg)
                    + ". 위치를 그리지 않습니다.");
            }

            AppLogger.Info("TIFF", $"헤더 파싱 성공: {width}×{height}, 오버뷰 단계: {levelCount}개, {ProjectedCrs.Describe(epsg)}"
                + $", GeoRef: {geo.OriginX:F1},{geo.OriginY:F1} (Scale: {geo.ScaleX:F4},{geo.ScaleY:F4})");

            var info = new OrthoImageInfo(width, height, levelCount, geo, epsg);
            return new TiffOrthoReader(filePath, tiff, info, levels);
        }
        catch (Exception ex)
        {
            // Errors after the existence check are logged, the handle is disposed if it was
            // opened, and null is returned.
            AppLogger.Error("TIFF", "파일 열기 중 예외 발생: " + filePath, ex);
            tiff?.Dispose();
            return null;
        }
    }

    // GeoTIFF 지리 정보 태깅 파싱기.
    private static GeoReference ExtractGeoReference(Tiff tiff)
    {
        try
        {
            var pixelScaleField = tiff.GetField((TiffTag)33550); // ModelPixelScaleTag
            var tiepointField = tiff.GetField((TiffTag)33922);   // ModelTiepointTag

            // Both tags are required; if either is missing the method falls through to
            // GeoReference.None.
            if (pixelScaleField != null && tiepointField != null)
            {
                // Element 1 of each field holds the array values, taken as raw bytes and
                // reinterpreted as doubles.
                var pixelScaleBytes = pixelScaleField[1].GetBytes();
                var tiepointBytes = tiepointField[1].GetBytes();

                var scale = ToDoubles(pixelScaleBytes);
                var tie = ToDoubles(tiepointBytes);

                if (scale.Length >= 2 && tie.Length >= 6)
                {
                    double scaleX = scale[0];
                    double scaleY = -scale[1]; // Y축 하향 보정

                    // The tie point maps raster (tie[0], tie[1]) to model (tie[3], tie[4]), and
                    // the origin is the model point at raster (0,0). Example: tie (100, 50) →
                    // (200000, 500000) with scale 0.5 gives originX 199950 and originY 500025.
                    double originX = tie[3] - tie[0] * scaleX;
                    double originY = tie[4] - tie[1] * scaleY;

                    // No rotation is read, so both skew terms are zero.
                    return new GeoReference(originX, originY, scaleX, scaleY, 0.0, 0.0);
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("TIFF", "지오참조 태그 읽기 실패: " + ex.Message);
        }

        // 지오참조를 읽지 못하면 "알 수 없음"을 돌려줍니다.
        return GeoReference.None;
    }

    // GeoKeys(태그 34735)에서 투영좌표 EPSG를 꺼냅니다. 0이면 "적힌 것이 없다"입니다.
    private static int ExtractProjectedEpsg(Tiff tiff)
    {
        try
        {
            var geoKeysField = tiff.GetField((TiffTag)34735);
            // With fewer than two field elements, null is passed, and TryReadProjectedEpsg
            // supplies the diagnosis logged below.
            byte[]? directory = geoKeysField != null && geoKeysField.Length >= 2 ? geoKeysField[1].GetBytes() : null;
            if (GeoKeyDirectory.TryReadProjectedEpsg(directory, out var epsg, out var diagnosis))
            {
                return epsg;
            }
            AppLogger.Warn("TIFF", "좌표계 코드를 읽지 못했습니다 — " + diagnosis);
            return 0;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("TIFF", "GeoKeyDirectory 읽기 실패: " + ex.Message);
            return 0;
        }
    }

    private static double[] ToDoubles(byte[] bytes)
    {
        // Trailing bytes short of a full eight are ignored; values are read in the machine's byte
        // order.
        int count = bytes.Length / 8;
        var result = new double[count];
        for (int i = 0; i < count; i++)
        {
            result[i] = BitConverter.ToDouble(bytes, i * 8);
        }
        return result;
    }

    public ValueTask<byte[]> ReadRegionAsync(int level, int x, int y, int width, int height, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Non-positive sizes and every failure below return an empty array; only a disposed reader
        // throws.
        if (_tiff == null || width <= 0 || height <= 0)
        {
            return ValueTask.FromResult(Array.Empty<byte>());
        }

        try
        {
            // LibTiff.NET의 ReadRGBAImageOriented로 현재 단계의 픽셀을 RGBA 메모리로 조립합니다.
            int pixelsCount = width * height;
            var rgbaBuffer = new int[pixelsCount];
            bool success = _tiff.ReadRGBAImageOriented(width, height, rgbaBuffer, Orientation.TOPLEFT, false);

            if (!success)
            {
                return ValueTask.FromResult(Array.Empty<byte>());
            }

            var result = new byte[pixelsCount * 4];
            // Copies each packed int's four bytes in machine order, giving four bytes per pixel.
            Buffer.BlockCopy(rgbaBuffer, 0, result, 0, result.Length);
            return ValueTask.FromResult(result);
        }
        catch
        {
            return ValueTask.FromResult(Array.Empty<byte>());
        }
    }

    /// <summary>
    /// 보이는 캔버스의 CSS 크기로 패치 픽셀 예산을 고른다.
    /// </summary>
    public static long ChoosePixelBudget(double screenW, double screenH)
    {
        // Unusable sizes fall back to the minimum budget of 1,048,576 pixels.
        if (!double.IsFinite(screenW) || !double.IsFinite(screenH) || screenW <= 0 || screenH <= 0)
        {
            return MinPatchPixels;
        }

        long visibleCssPixels = (long)Math.Ceiling(screenW) * (long)Math.Ceiling(screenH);
        // Example: 1920×1080 gives 2,073,600 × 3 = 6,220,800 pixels, inside the clamp; 400×300
        // gives 1,080,000 × 3 = 3,240,000 pixels, which is also inside the clamp.
        return Math.Clamp((long)(visibleCssPixels * PatchPixelBudgetFactor), MinPatchPixels, MaxPatchPixels);
    }

    public void Dispose()
    {
        // Repeat calls do nothing; later reads throw ObjectDisposedException.
        if (!_disposed)
        {
            _disposed = true;
            _tiff?.Dispose();
            _tiff = null;
        }
    }

    /// <summary>
    /// Tried in order: a 10% margin on every side first, then the bare view if the margin pushes
    /// the patch over budget.
    /// </summary>
    private static readonly double[] PatchMargins = { 0.1, 0.0 };

    /// <summary>
    /// 오버뷰 비트맵 픽셀로 주어진 보기 영역에 맞춰, 화면 해상도를 채우는 가장 거친 단계에서 BGRA 패치를
    /// 풀어 돌려준다. 패치의 Content 사각형도 오버뷰 픽셀 단위다. 예산을 넘거나 읽지 못하면 null.
    /// </summary>
    public HighResPatchData? ReadHighResPatch(
        double viewContentX, double viewContentY,
        double viewContentW, double viewContentH,
        int overviewWidth, int overviewHeight,
        double screenW, double screenH,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_tiff is null || _levels.Count == 0 || overviewWidth <= 0 || overviewHeight <= 0
            || viewContentW <= 0 || viewContentH <= 0 || screenW <= 0 || screenH <= 0)
        {
            return null;
        }

        // Overview pixels → base pixels.
        double toBaseX = (double)_info.Width / overviewWidth;
        double toBaseY = (double)_info.Height / overviewHeight;
        // Base pixels per screen pixel on each axis, and the finer of the two wins. Example: a
        // 2000-wide overview of a 40000 base gives toBaseX 20, and 100 overview pixels on 1000
        // screen pixels need 2.
        double needed = Math.Min(viewContentW * toBaseX / screenW, viewContentH * toBaseY / screenH);
        double allowed = Math.Max(needed, NativeDownsampleLimit);
        var ordered = _levels.OrderBy(l => l.Downsample).ToList();
        // Picks the coarsest level whose downsample is at most allowed; if none qualifies,
        // FindLastIndex gives -1 and the finest level is used.
        int first = Math.Max(0, ordered.FindLastIndex(l => l.Downsample <= allowed));
        long budget = ChoosePixelBudget(screenW, screenH);

        // When both margins are over budget, the next coarser level is tried; after the last level
        // the warning below is logged.
        for (int li = first; li < ordered.Count; li++)
        {
            var level = ordered[li];
            foreach (var margin in PatchMargins)
            {
                // Converts the view edges from overview pixels to this level's pixels. Example: x
                // 500, width 100, margin 0.1, toBaseX 20, downsample 2 → left 4900, right 6100.
                double left = (viewContentX - viewContentW * margin) * toBaseX / level.Downsample;
                double top = (viewContentY - viewContentH * margin) * toBaseY / level.Downsample;
                double right = (viewContentX + viewContentW * (1 + margin)) * toBaseX / level.Downsample;
                double bottom = (viewContentY + viewContentH * (1 + margin)) * toBaseY / level.Downsample;
                int x0 = Math.Clamp((int)Math.Floor(left), 0, level.Width);
                int y0 = Math.Clamp((int)Math.Floor(top), 0, level.Height);
                int x1 = Math.Clamp((int)Math.Ceiling(right), 0, level.Width);
                int y1 = Math.Clamp((int)Math.Ceiling(bottom), 0, level.Height);
                // Only the start moves, e.g. x0 4900 with 256-pixel tiles becomes 4864; x1 stays
                // unsnapped, so the patch grows.
                if (level.IsTiled)
                {
                    // The native JPEG path walks whole tiles, so the start snaps to the tile grid.
                    x0 -= x0 % level.TileWidth;
                    y0 -= y0 % level.TileHeight;
                }
                // An empty intersection means the view lies outside the image; null is returned
                // without trying other levels.
                if (x1 <= x0 || y1 <= y0)
                {
                    return null;
                }
                if ((long)(x1 - x0) * (y1 - y0) > budget)
                {
                    continue;
                }

                int w = x1 - x0, h = y1 - y0;
                var bgra = ReadLevelBgra(level, x0, y0, w, h, cancellationToken);
                if (bgra is null)
                {
                    return null;
                }

                // Maps level pixels back to overview pixels: downsample 2 over toBaseX 20 gives
                // 0.1, so x0 4864 lands at 486.4.
                double toOverviewX = level.Downsample / toBaseX;
                double toOverviewY = level.Downsample / toBaseY;
                return new HighResPatchData(bgra, w, h,
                    x0 * toOverviewX, y0 * toOverviewY, w * toOverviewX, h * toOverviewY,
                    level.DirectoryIndex);
            }
        }

        AppLogger.Warn("TIFF", $"고해상도 패치가 픽셀 예산({budget:N0})을 넘어 만들지 않습니다.");
        return null;
    }

    /// <summary>
    /// 긴 변이 <paramref name="maxDimension"/> 이하인 가장 큰 단계를 BGRA 로 풀어 돌려준다. 그런 단계가 없으면
    /// 가장 작은 단계를 줄여 맞춘다. 무자료(검정)는 투명이며, 지오참조는 돌려준 크기에 맞춘다.
    /// </summary>
    public byte[]? ReadOverviewBgra(out int width, out int height, out GeoReference overviewReference, int maxDimension)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        width = height = 0;
        overviewReference = GeoReference.None;
        if (_tiff is null || _levels.Count == 0 || maxDimension <= 0)
        {
            return null;
        }

        // Takes the widest level whose longer side fits, and the narrowest level if none fits.
        // With levels 40000 and 10000 wide and maxDimension 2048, none fits, so the 10000 level is
        // read and shrunk below.
        var level = _levels.Where(l => Math.Max(l.Width, l.Height) <= maxDimension).MaxBy(l => l.Width)
            ?? _levels.MinBy(l => l.Width)!;
        var bgra = ReadLevelBgra(level, 0, 0, level.Width, level.Height, CancellationToken.None);
        if (bgra is null)
        {
            return null;
        }

        width = level.Width;
        height = level.Height;
        // Example: 10000 wide with maxDimension 2048 gives fit 0.2048 and a 2048-pixel result; a
        // level that already fits keeps fit 1.
        double fit = Math.Min(1.0, (double)maxDimension / Math.Max(width, height));
        if (fit < 1.0)
        {
            // Nearest-neighbour shrink for images that have no small enough overview.
            int w = Math.Max(1, (int)(width * fit)), h = Math.Max(1, (int)(height * fit));
            var small = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                // long arithmetic keeps y × height from overflowing int on large levels.
                int sy = (int)((long)y * height / h);
                for (int x = 0; x < w; x++)
                {
                    int sx = (int)((long)x * width / w);
                    Buffer.BlockCopy(bgra, (sy * width + sx) * 4, small, (y * w + x) * 4, 4);
                }
            }
            bgra = small;
            width = w;
            height = h;
        }

        var r = _info.Reference;
        // Ground units per returned pixel scale by base size over returned size. The origin stays
        // because the top-left corner is unchanged, and each skew term takes the other axis's
        // factor.
        double sx0 = (double)_info.Width / width, sy0 = (double)_info.Height / height;
        overviewReference = r.IsKnown
            ? new GeoReference(r.OriginX, r.OriginY, r.ScaleX * sx0, r.ScaleY * sy0, r.SkewX * sy0, r.SkewY * sx0)
            : r;
        return bgra;
    }

    /// <summary>
    /// 한 단계의 사각형을 BGRA 로 푼다. 타일 JPEG 은 빠른 길(JpegTileDecoder)로, 그 밖은 LibTiff 의 RGBA
    /// 타일·스트립 읽기로 읽는다. 읽지 못하면 null.
    /// </summary>
    private byte[]? ReadLevelBgra(TiffLevelInfo level, int x0, int y0, int width, int height, CancellationToken cancellationToken)
    {
        // Callers have already checked _tiff for null.
        var tiff = _tiff!;
        if (!tiff.SetDirectory((short)level.DirectoryIndex))
        {
            return null;
        }

        try
        {
            var bgra = new byte[width * height * 4];
            // The fast path covers tiled levels only; when it declines, the LibTiff loop below
            // refills the same buffer.
            if (level.IsTiled && JpegTileDecoder.TryDecode(tiff, x0, y0, x0 + width, y0 + height,
                    level.Width, level.Height, bgra, width, cancellationToken))
            {
                OrthoPixels.MakeNoDataTransparent(bgra);
                return bgra;
            }

            // Stripped levels use full-width strips, so tx stays 0 and TileHeight holds the rows
            // per strip.
            int tw = level.IsTiled ? level.TileWidth : level.Width;
            int th = level.TileHeight;
            var raster = new int[tw * th];
            // Starts at the tile or strip holding the rectangle's corner and steps whole tiles
            // until the rectangle is covered.
            for (int ty = y0 - y0 % th; ty < y0 + height; ty += th)
            {
                for (int tx = x0 - x0 % tw; tx < x0 + width; tx += tw)
                {
                    // Cancellation throws; the finally block still restores directory 0.
                    cancellationToken.ThrowIfCancellationRequested();
                    // A single failed tile or strip turns the whole read into null.
                    bool ok = level.IsTiled ? tiff.ReadRGBATile(tx, ty, raster) : tiff.ReadRGBAStrip(ty, raster);
                    if (!ok)
                    {
                        return null;
                    }
                    // RGBA rasters are bottom-up: a full tile keeps its rows at the bottom of the
                    // buffer, a strip holds only the rows it has.
                    int rows = level.IsTiled ? th : Math.Min(th, level.Height - ty);
                    for (int row = 0; row < rows; row++)
                    {
                        int y = ty + row;
                        // Skips rows outside the request or past the image edge, where edge tiles
                        // are padded.
                        if (y < y0 || y >= y0 + height || y >= level.Height) continue;
                        // Flips bottom-up raster rows: for a 16-row strip cut to 8 rows at the
                        // image bottom, row 0 is read from raster row 7.
                        int src = (rows - 1 - row) * tw;
                        for (int col = 0; col < tw; col++)
                        {
                            int x = tx + col;
                            if (x < x0 || x >= x0 + width || x >= level.Width) continue;
                            // The packed pixel has red in the low byte and alpha in the high byte;
                            // it is rewritten as B, G, R, A.
                            int abgr = raster[src + col];
                            int o = ((y - y0) * width + (x - x0)) * 4;
                            bgra[o] = (byte)(abgr >> 16);
                            bgra[o + 1] = (byte)(abgr >> 8);
                            bgra[o + 2] = (byte)abgr;
                            bgra[o + 3] = (byte)(abgr >> 24);
                        }
                    }
                }
            }
            OrthoPixels.MakeNoDataTransparent(bgra);
            return bgra;
        }
        finally
        {
            // Region reads expect directory 0 to stay current.
            tiff.SetDirectory(0);
        }
    }
}
