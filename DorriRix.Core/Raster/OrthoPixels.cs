/*
 * Marks no-data in BGRA buffers by setting alpha to 0. Pixels are 4 bytes with alpha at byte 3,
 * and rows are tightly packed at width × 4. MakeNoDataTransparent hides opaque pure-black pixels.
 * GrowNoData spreads from existing transparent areas into touching dark pixels, so on a fully
 * opaque buffer it has nothing to start from. ErodeEdges shaves opaque pixels that border
 * transparency, and HasTransparent reports whether any alpha is 0.
 */
using System.IO.Compression;

namespace DorriRix.Core.Raster;

/// <summary>
/// 오르토모자이크 BGRA 픽셀의 무자료 부분을 다루는 도구.
/// </summary>
public static class OrthoPixels
{
    private const int BytesPerPixel = 4;

    /// <summary>무자료로 보는 어두운 픽셀의 기본 채널 상한.</summary>
    public const int NoDataThreshold = 8;

    /// <summary>
    /// RGB가 모두 0인 불투명 픽셀을 투명하게 만든다.
    /// </summary>
    /// <returns>투명하게 만든 픽셀 수.</returns>
    public static int MakeNoDataTransparent(byte[] bgra)
    {
        if (bgra is null || bgra.Length < BytesPerPixel) {
            return 0;
        }

        int made = 0;
        // Trailing bytes that do not make up a whole pixel are ignored.
        for (int i = 0; i + BytesPerPixel <= bgra.Length; i += BytesPerPixel) {
            // Only exact (0,0,0) qualifies, and its colour bytes are left as they are.
            if (bgra[i] == 0 && bgra[i + 1] == 0 && bgra[i + 2] == 0 && bgra[i + 3] != 0) {
                bgra[i + 3] = 0;
                made++;
            }
        }
        return made;
    }

    /// <summary>
    /// 투명한 부분에 닿은 어두운 픽셀을 투명 영역에서부터 너비 우선으로 번져 가며 지운다.
    /// </summary>
    /// <returns>지운 픽셀 수.</returns>
    public static int GrowNoData(byte[] bgra, int width, int height, int threshold = NoDataThreshold)
    {
        if (bgra is null || width <= 0 || height <= 0 || threshold < 0) {
            return 0;
        }
        int pixelCount = width * height;
        // A buffer too small for width × height pixels is rejected whole rather than partly
        // processed.
        if (bgra.Length < pixelCount * BytesPerPixel) {
            return 0;
        }

        var queue = new Queue<int>();
        for (int y = 0; y < height; y++) {
            int rowStart = y * width;
            for (int x = 0; x < width; x++) {
                int index = rowStart + x;
                if (bgra[index * BytesPerPixel + 3] != 0) {
                    continue;
                }

                // Seeds are only transparent pixels that have an opaque 4-neighbour. Pixels deep
                // inside transparent areas cannot reach content, so they are not queued.
                bool bordersContent =
                    (x > 0 && bgra[(index - 1) * BytesPerPixel + 3] != 0) ||
                    (x < width - 1 && bgra[(index + 1) * BytesPerPixel + 3] != 0) ||
                    (y > 0 && bgra[(index - width) * BytesPerPixel + 3] != 0) ||
                    (y < height - 1 && bgra[(index + width) * BytesPerPixel + 3] != 0);
                if (bordersContent) {
                    queue.Enqueue(index);
                }
            }
        }

        int cleared = 0;
        // Breadth-first flood. TryClear queues each pixel it clears, so clearing spreads through
        // connected dark pixels. It ends because a pixel that is already transparent is never
        // cleared or queued again.
        while (queue.Count > 0) {
            int index = queue.Dequeue();
            int x = index % width;
            int y = index / width;

            if (x > 0) {
                TryClear(bgra, index - 1, threshold, queue, ref cleared);
            }
            if (x < width - 1) {
                TryClear(bgra, index + 1, threshold, queue, ref cleared);
            }
            if (y > 0) {
                TryClear(bgra, index - width, threshold, queue, ref cleared);
            }
            if (y < height - 1) {
                TryClear(bgra, index + width, threshold, queue, ref cleared);
            }
        }
        return cleared;
    }

    /// <param name="pending">지운 픽셀을 넣어 그 이웃을 이어서 살피게 하는 대기열.</param>
    private static void TryClear(byte[] bgra, int index, int threshold, Queue<int> pending, ref int cleared)
    {
        int o = index * BytesPerPixel;
        if (bgra[o + 3] == 0) {
            return;
        }
        // The threshold is inclusive. With 8, (8,5,3) is cleared and (9,0,0) is kept.
        if (bgra[o] > threshold || bgra[o + 1] > threshold || bgra[o + 2] > threshold) {
            return;
        }

        // Colour is zeroed too, not just alpha.
        bgra[o] = 0;
        bgra[o + 1] = 0;
        bgra[o + 2] = 0;
        bgra[o + 3] = 0;
        cleared++;
        pending.Enqueue(index);
    }

    /// <summary>
    /// 알파가 0인 픽셀이 하나라도 있는지 본다.
    /// </summary>
    public static bool HasTransparent(ReadOnlySpan<byte> bgra)
    {
        // 빅 엔디언에서는 바이트마다 알파를 본다.
        if (!BitConverter.IsLittleEndian) {
            for (int i = 3; i < bgra.Length; i += BytesPerPixel) {
                if (bgra[i] == 0) {
                    return true;
                }
            }
            return false;
        }
        // Trims to whole pixels so the uint view has no partial element.
        var words = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(bgra[..(bgra.Length - bgra.Length % BytesPerPixel)]);
        // 리틀 엔디언에서 알파는 상위 바이트다.
        for (int i = 0; i < words.Length; i++) {
            // On little-endian the fourth byte, alpha, is the high byte of the word.
            if ((words[i] & 0xFF000000) == 0) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 투명한 부분에 닿은 가장자리 픽셀을 <paramref name="passes"/>번 깎아 낸다. 그림 맨 바깥 줄은 건드리지 않는다.
    /// </summary>
    public static int ErodeEdges(byte[] bgra, int width, int height, int passes = 1)
    {
        // Each side needs at least three pixels, because the outer ring is never changed and there
        // must be something inside it.
        if (bgra is null || width <= 2 || height <= 2 || passes <= 0) {
            return 0;
        }
        if (bgra.Length < width * height * BytesPerPixel) {
            return 0;
        }

        int cleared = 0;
        var doomed = new List<int>();
        // All first-pass candidates are collected before any clearing, so a pass removes exactly
        // one layer of pixels and does not chain into pixels it exposes.
        for (int y = 1; y < height - 1; y++) {
            for (int x = 1; x < width - 1; x++) {
                if (IsDoomed(bgra, width, x, y)) {
                    doomed.Add(y * width + x);
                }
            }
        }

        for (int pass = 0; pass < passes && doomed.Count > 0; pass++) {
            foreach (int index in doomed) {
                int o = index * BytesPerPixel;
                bgra[o] = bgra[o + 1] = bgra[o + 2] = bgra[o + 3] = 0;
                cleared++;
            }
            // Skips finding the next set after the final pass.
            if (pass == passes - 1) {
                break;
            }

            // 방금 지운 픽셀의 이웃 중 새로 가장자리가 된 것만 다음에 깎는다.
            var next = new List<int>();
            var queued = new HashSet<int>();
            foreach (int index in doomed) {
                int x = index % width;
                int y = index / width;
                // Neighbours are checked against the buffer as it is after this pass's clearing.
                // Pixels just cleared now have alpha 0 and fail IsDoomed, and the HashSet stops
                // duplicates, so cleared counts each pixel once.
                TryAddDoomed(bgra, width, height, x - 1, y, next, queued);
                TryAddDoomed(bgra, width, height, x + 1, y, next, queued);
                TryAddDoomed(bgra, width, height, x, y - 1, next, queued);
                TryAddDoomed(bgra, width, height, x, y + 1, next, queued);
            }
            doomed = next;
        }
        return cleared;
    }

    private static bool IsDoomed(byte[] bgra, int width, int x, int y)
    {
        int i = y * width + x;
        return bgra[i * BytesPerPixel + 3] != 0 &&
               (IsTransparent(bgra, (i - 1) * BytesPerPixel) ||
                IsTransparent(bgra, (i + 1) * BytesPerPixel) ||
                IsTransparent(bgra, (i - width) * BytesPerPixel) ||
                IsTransparent(bgra, (i + width) * BytesPerPixel));
    }

    private static void TryAddDoomed(byte[] bgra, int width, int height, int x, int y, List<int> next, HashSet<int> seen)
    {
        // Staying off the outer ring keeps IsDoomed's four neighbour reads inside the buffer.
        if (x < 1 || y < 1 || x >= width - 1 || y >= height - 1) {
            return;
        }
        if (IsDoomed(bgra, width, x, y) && seen.Add(y * width + x)) {
            next.Add(y * width + x);
        }
    }

    private static bool IsTransparent(byte[] bgra, int index)
    {
        return bgra[index + 3] == 0;
    }
}
