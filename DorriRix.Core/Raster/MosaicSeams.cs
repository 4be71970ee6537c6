/*
 * Finds cells near the edge of one orthomosaic where another overlapping one covers the same
 * base-space spot much farther from its own edge, and then clears those cells' pixels.
 * ComputeYield inverts each layer's ToBase and keeps its base-space bounding box. For each shallow
 * cell it maps the cell centre to base space and then into each overlapping layer's overview, and
 * compares the two depths in meters. The resulting masks are laid out like DepthGrid.Cells, one
 * byte per cell. Apply and ApplyToPatch clear the masked pixels, and Restore writes back whatever
 * Apply saved in its YieldUndo.
 */
using DorriRix.Abstractions.Geo;

namespace DorriRix.Core.Raster;

/// <summary>
/// 겹치는 오르토모자이크에서 다른 장이 더 깊이 덮고 있는 가장자리 띠를 덜어 내는 계산.
/// </summary>
public static class MosaicSeams
{
    /// <summary>테두리에서 이 거리(미터) 안쪽의 칸만 덜어 낼 후보로 본다.</summary>
    public const double BandMeters = 30;

    /// <summary>다른 장의 깊이가 이만큼(미터) 더 깊어야 덜어 낸다.</summary>
    public const double MarginMeters = 3;

    /// <summary>
    /// 장마다 덜어 낼 칸의 마스크를 낸다. 덜어 낼 칸이 없으면 그 장의 항목은 null이다.
    /// </summary>
    public static byte[][] ComputeYield(IReadOnlyList<Layer> layers)
    {
        // Uses the default 30 m band and 3 m margin.
        return ComputeYield(layers, BandMeters, MarginMeters);
    }

    public static byte[][] ComputeYield(IReadOnlyList<Layer> layers, double bandMeters, double marginMeters)
    {
        ArgumentNullException.ThrowIfNull(layers);

        var result = new byte[layers.Count][];
        // With fewer than two layers nothing can overlap, so every entry stays null.
        if (layers.Count < 2) {
            return result;
        }

        var fromBase = new Affine2D?[layers.Count];
        var boxes = new (double X0, double Y0, double X1, double Y1)[layers.Count];
        Affine2D inv = default;
        for (int i = 0; i < layers.Count; i++) {
            // A layer whose ToBase cannot be inverted gets null here and is skipped both as the
            // layer being tested and as the other layer.
            fromBase[i] = layers[i].ToBase.TryInvert(out inv) ? inv : null;
            boxes[i] = BaseBox(layers[i]);
        }

        for (int layerIndex = 0; layerIndex < layers.Count; layerIndex++) {
            Layer layer = layers[layerIndex];
            DepthGrid depth = layer.Depth;
            // Each cell spans two overview pixels, so at 0.5 m per pixel a cell is 1 m. Depth
            // values count roughly in cells, so meters come from depth × metersPerCell.
            double metersPerCell = layer.MetersPerPixel * DepthGrid.PixelsPerCell;
            if (metersPerCell <= 0 || fromBase[layerIndex] is null) {
                continue;
            }
            // Example: at 0.2 m per pixel a cell is 0.4 m, so 30 / 0.4 = 75 cells. Because depth
            // tops out at 255, a band above 255 makes every cell a candidate.
            int band = (int)Math.Ceiling(bandMeters / metersPerCell);

            var overlapping = new List<int>();
            for (int otherIndex = 0; otherIndex < layers.Count; otherIndex++) {
                if (otherIndex == layerIndex || fromBase[otherIndex] is null) {
                    continue;
                }
                // Rough axis-aligned test on the boxes. Boxes that only share an edge count as not
                // overlapping.
                if (boxes[otherIndex].X0 >= boxes[layerIndex].X1 || boxes[layerIndex].X0 >= boxes[otherIndex].X1 ||
                    boxes[otherIndex].Y0 >= boxes[layerIndex].Y1 || boxes[layerIndex].Y0 >= boxes[otherIndex].Y1) {
                    continue;
                }
                overlapping.Add(otherIndex);
            }
            if (overlapping.Count == 0) {
                continue;
            }

            byte[]? killed = null;
            for (int cy = 0; cy < depth.Height; cy++) {
                for (int cx = 0; cx < depth.Width; cx++) {
                    int thisDepth = depth.Cells[cy * depth.Width + cx];
                    // Cells of depth 0 (invalid) also fall below the band, with myMeters = 0.
                    if (thisDepth >= band) {
                        continue;
                    }

                    // 내 칸의 가운데를 베이스로 옮긴 뒤 겹치는 장마다 그 자리의 깊이를 묻는다.
                    double overviewX = (cx + 0.5) * DepthGrid.PixelsPerCell;
                    double overviewY = (cy + 0.5) * DepthGrid.PixelsPerCell;
                    var (baseX, baseY) = layer.ToBase.Apply(overviewX, overviewY);
                    double myMeters = thisDepth * metersPerCell;
                    foreach (int otherIndex in overlapping) {
                        var (affine, other) = (fromBase[otherIndex]!.Value, layers[otherIndex]);
                        var (ox, oy) = affine.Apply(baseX, baseY);
                        // DepthAt returns 0 outside the other grid or on its invalid cells, and
                        // those are skipped.
                        int theirDepth = other.Depth.DepthAt(ox, oy);

                        if (theirDepth <= 0) {
                            continue;
                        }
                        double theirMeters = theirDepth * other.MetersPerPixel * DepthGrid.PixelsPerCell;
                        // Example: at 1 m per cell, my depth of 5 gives 5 m. Another layer with
                        // depth 9 gives 9 m, which is at least 5 + 3, so the cell is marked.
                        if (theirMeters < myMeters + marginMeters) {
                            continue;
                        }

                        // The mask is allocated only on the first mark, so a layer with nothing to
                        // give up keeps a null entry. One deeper layer is enough, so the loop
                        // stops there.
                        killed ??= new byte[depth.Cells.Length];
                        killed[cy * depth.Width + cx] = 1;
                        break;
                    }
                }
            }
            result[layerIndex] = killed;
        }
        return result;
    }

    /// <summary>베이스 좌표에서 본 장의 경계 상자.</summary>
    private static (double X0, double Y0, double X1, double Y1) BaseBox(Layer layer)
    {
        // Uses the grid's extent, cells × 2. This can reach one pixel past an odd-sized overview.
        double w = layer.Depth.Width * DepthGrid.PixelsPerCell;
        double h = layer.Depth.Height * DepthGrid.PixelsPerCell;
        var corners = new[] {
            layer.ToBase.Apply(0, 0), layer.ToBase.Apply(w, 0), layer.ToBase.Apply(0, h), layer.ToBase.Apply(w, h),
        };
        // For an affine map, the four transformed corners bound the whole rectangle.
        return (corners.Min(c => c.X), corners.Min(c => c.Y), corners.Max(c => c.X), corners.Max(c => c.Y));
    }

    /// <summary>
    /// 마스크가 가리키는 불투명 픽셀을 투명하게 지우고, 되돌릴 수 있도록 원래 값을 모아 둔다.
    /// </summary>
    /// <returns>되돌리기에 쓰는 정보.</returns>
    public static YieldUndo Apply(Span<byte> bgra, int width, int height, int stride, byte[] mask, DepthGrid grid, double overviewPerPixel)
    {
        ArgumentNullException.ThrowIfNull(mask);
        ArgumentNullException.ThrowIfNull(grid);

        var offsets = new List<int>();
        var originals = new List<uint>();
        for (int py = 0; py < height; py++) {
            // Maps a buffer pixel centre to an overview pixel and then to a cell. Example:
            // overviewPerPixel 4, py 3 → 3.5 × 4 / 2 = 7. Rows only move down the grid, so once cy
            // is past it, later rows are too.
            int cy = (int)((py + 0.5) * overviewPerPixel / DepthGrid.PixelsPerCell);
            if (cy >= grid.Height) {
                break;
            }
            // The stride lets rows carry padding. Offsets are absolute byte positions in this
            // buffer.
            int rowOffset = py * stride;
            for (int px = 0; px < width; px++) {
                int cx = (int)((px + 0.5) * overviewPerPixel / DepthGrid.PixelsPerCell);
                if (cx >= grid.Width || mask[cy * grid.Width + cx] == 0) {
                    continue;
                }

                int o = rowOffset + px * 4;
                // Already transparent pixels are left out, so the undo records only pixels this
                // call changed.
                if (bgra[o + 3] == 0) {
                    continue;
                }
                offsets.Add(o);
                // The value is saved as a native-endian uint, and Restore writes it back with the
                // same converter, so the bytes round-trip exactly.
                originals.Add(BitConverter.ToUInt32(bgra.Slice(o, 4)));
                bgra.Slice(o, 4).Clear();
            }
        }
        return new YieldUndo(offsets.ToArray(), originals.ToArray());
    }

    /// <summary>
    /// Needs the same buffer and layout that Apply worked on, since the offsets are raw byte
    /// positions.
    /// </summary>
    public static void Restore(Span<byte> bgra, YieldUndo undo)
    {
        for (int i = 0; i < undo.Offsets.Length; i++) {
            BitConverter.TryWriteBytes(bgra.Slice(undo.Offsets[i], 4), undo.Originals[i]);
        }
    }

    /// <summary>
    /// 오버뷰의 한 구역을 담은 패치에서 마스크가 가리키는 불투명 픽셀을 투명하게 지운다.
    /// </summary>
    /// <returns>지운 픽셀 수.</returns>
    public static int ApplyToPatch(byte[] bgra, int width, int height, double contentX, double contentY, double contentWidth, double contentHeight, byte[] mask, DepthGrid grid)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        ArgumentNullException.ThrowIfNull(mask);
        ArgumentNullException.ThrowIfNull(grid);
        if (width <= 0 || height <= 0 || contentWidth <= 0 || contentHeight <= 0) {
            return 0;
        }

        // X and Y scales are separate, so a patch may stretch its region unevenly.
        double overviewPerPixelX = contentWidth / width;
        double overviewPerPixelY = contentHeight / height;
        int killed = 0;
        for (int py = 0; py < height; py++) {
            double overviewY = contentY + (py + 0.5) * overviewPerPixelY;
            int cy = (int)(overviewY / DepthGrid.PixelsPerCell);
            // Uses continue rather than break because contentY can be negative, which puts early
            // rows before the grid.
            if (overviewY < 0 || cy >= grid.Height) {
                continue;
            }
            for (int px = 0; px < width; px++) {
                double overviewX = contentX + (px + 0.5) * overviewPerPixelX;
                int cx = (int)(overviewX / DepthGrid.PixelsPerCell);
                if (overviewX < 0 || cx >= grid.Width || mask[cy * grid.Width + cx] == 0) {
                    continue;
                }

                // The patch is tightly packed at width × 4 bytes per row. Nothing is saved, so
                // this clearing cannot be undone.
                int o = (py * width + px) * 4;
                if (bgra[o + 3] == 0) {
                    continue;
                }
                bgra[o] = bgra[o + 1] = bgra[o + 2] = bgra[o + 3] = 0;
                killed++;
            }
        }
        return killed;
    }

    /// <summary>
    /// 장 하나. <paramref name="ToBase"/>는 오버뷰 픽셀 좌표를 공통 베이스 좌표로 옮기는 변환이다.
    /// </summary>
    public readonly record struct Layer(DepthGrid Depth, Affine2D ToBase, double MetersPerPixel);
}

/// <summary>
/// 지운 픽셀을 되돌리기 위한 정보.
/// </summary>
/// <param name="Offsets">지운 픽셀의 바이트 위치.</param>
/// <param name="Originals">지우기 전 픽셀 값.</param>
public sealed record YieldUndo(int[] Offsets, uint[] Originals)
{
    /// <summary>
    /// Shared instance with empty arrays. Restore does nothing with it.
    /// </summary>
    public static YieldUndo Empty { get; } = new([], []);
}
