namespace DorriRix.Core.Raster;

/// <summary>
/// 오르토모자이크 한 장의 테두리까지의 거리를 낮은 해상도로 적은 그림.
/// </summary>
/// <remarks>
/// 칸 하나는 실제 픽셀 2×2를 덮는다. 칸 값에 이를 곱하면 테두리까지의 대략적인 픽셀 거리다.
/// </remarks>
public sealed class DepthGrid
{
    /// <summary>
    /// 칸 하나가 가로·세로로 덮는 픽셀 수.
    /// </summary>
    public const int PixelsPerCell = 2;

    /// <summary>
    /// 유효하지 않은 부분으로 보는 어두운 픽셀의 기본 채널 상한.
    /// </summary>
    public const int DarkLimit = 20;

    private DepthGrid(int width, int height, byte[] cells)
    {
        Width = width;
        Height = height;
        Cells = cells;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// 칸마다 깊이. 0은 유효하지 않은 부분이며, 값이 클수록 테두리에서 멀다(최대 255).
    /// </summary>
    public byte[] Cells { get; }

    /// <summary>
    /// 오버뷰 BGRA 픽셀에서 기본 어둠 상한으로 만든다.
    /// </summary>
    public static DepthGrid Build(ReadOnlySpan<byte> bgra, int width, int height)
    {
        return Build(bgra, width, height, DarkLimit);
    }

    /// <summary>
    /// 오버뷰 BGRA 픽셀에서 만든다.
    /// </summary>
    /// <param name="darkLimit">세 채널이 모두 이 값 이하인 픽셀은 유효하지 않은 부분으로 본다.</param>
    public static DepthGrid Build(ReadOnlySpan<byte> bgra, int width, int height, int darkLimit)
    {
        if (width <= 0 || height <= 0 || bgra.Length < width * height * 4) {
            throw new ArgumentException("오버뷰 크기가 맞지 않습니다.", nameof(bgra));
        }

        // Round up so a trailing odd pixel row or column still gets a cell; e.g. width 5 gives 3
        // cells.
        int w = (width + PixelsPerCell - 1) / PixelsPerCell;
        int h = (height + PixelsPerCell - 1) / PixelsPerCell;
        var dist = new int[w * h];

        // 안쪽이면 큰 값, 바깥이면 0.
        const int Far = (1 << 29) - 1;
        for (int cy = 0; cy < h; cy++) {
            for (int cx = 0; cx < w; cx++) {
                // A cell counts as inside only when all four of its pixels are opaque and not
                // dark, so one bad pixel marks the whole cell outside.
                bool inside = true;
                for (int dy = 0; dy < PixelsPerCell && inside; dy++) {
                    for (int dx = 0; dx < PixelsPerCell && inside; dx++) {
                        int x = cx * PixelsPerCell + dx;
                        int y = cy * PixelsPerCell + dy;
                        // Partial cells on the right or bottom edge are always treated as outside.
                        if (x >= width || y >= height) {
                            inside = false;
                            break;
                        }
                        int i = (y * width + x) * 4;
                        inside &= bgra[i + 3] != 0 &&
                                  (bgra[i] > darkLimit || bgra[i + 1] > darkLimit || bgra[i + 2] > darkLimit);
                    }
                }
                dist[cy * w + cx] = inside ? Far : 0;
            }
        }

        // 3-4 챔퍼 거리를 앞뒤로 두 번 훑어 구한다. 그림 밖은 0으로 본다.
        for (int cy = 0; cy < h; cy++) {
            for (int cx = 0; cx < w; cx++) {
                int i = cy * w + cx;
                if (dist[i] == 0) {
                    continue;
                }
                int d = dist[i];
                // Neighbours off the grid read as 0, so the image border acts as an edge even
                // where pixels are valid.
                d = Math.Min(d, (cx > 0 ? dist[i - 1] : 0) + 3);
                d = Math.Min(d, (cy > 0 ? dist[i - w] : 0) + 3);
                d = Math.Min(d, (cx > 0 && cy > 0 ? dist[i - w - 1] : 0) + 4);
                d = Math.Min(d, (cx < w - 1 && cy > 0 ? dist[i - w + 1] : 0) + 4);
                dist[i] = d;
            }
        }
        // The backward pass takes the opposite four neighbours; only both passes together give a
        // full 8-neighbour distance.
        for (int cy = h - 1; cy >= 0; cy--) {
            for (int cx = w - 1; cx >= 0; cx--) {
                int i = cy * w + cx;
                if (dist[i] == 0) {
                    continue;
                }
                int d = dist[i];
                d = Math.Min(d, (cx < w - 1 ? dist[i + 1] : 0) + 3);
                d = Math.Min(d, (cy < h - 1 ? dist[i + w] : 0) + 3);
                d = Math.Min(d, (cx < w - 1 && cy < h - 1 ? dist[i + w + 1] : 0) + 4);
                d = Math.Min(d, (cx > 0 && cy < h - 1 ? dist[i + w - 1] : 0) + 4);
                dist[i] = d;
            }
        }

        var cells = new byte[w * h];
        for (int i = 0; i < cells.Length; i++) {
            // Divides by the straight step of 3 and rounds up; e.g. 7 gives 3 cells. Clamped to
            // 255 for the byte array.
            cells[i] = (byte)Math.Min(255, (dist[i] + 2) / 3);
        }
        return new DepthGrid(w, height: h, cells);
    }

    /// <summary>
    /// 오버뷰 픽셀 좌표에서의 깊이. 범위 밖이거나 좌표가 유한하지 않으면 0.
    /// </summary>
    public int DepthAt(double overviewX, double overviewY)
    {
        if (!double.IsFinite(overviewX) || !double.IsFinite(overviewY) || overviewX < 0 || overviewY < 0) {
            return 0;
        }

        // The truncating cast is safe here because negative values were already rejected.
        int cx = (int)(overviewX / PixelsPerCell);
        int cy = (int)(overviewY / PixelsPerCell);
        return cx >= Width || cy >= Height ? 0 : Cells[cy * Width + cx];
    }
}
