using System.Buffers;
using BitMiracle.LibTiff.Classic;
using SkiaSharp;
using DorriRix.Core.Diagnostics;

namespace DorriRix.Core.Raster;

/// <summary>
/// 타일의 압축된 JPEG을 네이티브로 받아 복호화해 픽셀 버퍼에 붙인다.
///
/// 타일을 `RawTileSize`만큼 날것으로 읽으면 압축된 JPEG이 그대로 나오고, 여기에 TIFF에 들어 있던
/// 공유 허프만·양자화 표를 앞에 붙이면 표준 JPEG 스트림이 된다. 이를 TIFF 라이브러리를 거치지 않고 바로 푼다.
///
/// 실패하면 호출자가 TIFF 라이브러리의 느린 경로로 다시 읽도록 거짓을 돌려준다.
/// </summary>
public static class JpegTileDecoder
{
    private const byte Marker = 0xFF;

    /// <summary>
    /// Returns false without throwing on any unsupported layout, bad tile or decode failure so the
    /// caller can fall back; cancellation still throws OperationCanceledException.
    /// </summary>
    public static bool TryDecode(
        Tiff tiff,
        int startCol, int startRow, int endCol, int endRow,
        int levelWidth, int levelHeight,
        byte[] bgra, int patchWidth,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tiff);
        ArgumentNullException.ThrowIfNull(bgra);

        // Any tag mismatch sends the whole patch to the slow path; nothing is written to bgra yet
        // at this point.
        if (!IsSupported(tiff, out byte[] tables, out int tileWidth, out int tileHeight)) {
            return false;
        }

        // 먼저 직렬로 다 읽은 다음 압축만 병렬로 푼다.
        var jobs = new List<(int X, int Y, byte[] Jpeg)>();
        // Tiles are walked by tile size from startCol/startRow, so those should be tile-aligned or
        // tile offsets will not match the patch grid.
        for (int y = startRow; y < endRow; y += tileHeight) {
            for (int x = startCol; x < endCol; x += tileWidth) {
                // Reading stays serial because the Tiff handle is shared; only the decode below
                // runs in parallel.
                cancellationToken.ThrowIfCancellationRequested();

                // A single unreadable tile abandons the patch before any pixels are written.
                byte[]? jpeg = ReadTileAsJpeg(tiff, x, y, tables);
                if (jpeg is null) {
                    return false;
                }
                jobs.Add((x, y, jpeg));
            }
        }

        // Leaves one core free and caps at four workers; a single-core machine still gets one
        // worker.
        var options = new ParallelOptions {
            CancellationToken = cancellationToken,
            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount - 1, 1, 4),
        };

        int patchHeight = endRow - startRow;
        int failed = 0;
        // Each job writes only its own rectangle of bgra, so workers never touch the same bytes.
        Parallel.ForEach(jobs, options, job => {
            bool ok = DecodeInto(
                job.Jpeg, tileWidth, tileHeight,
                bgra, patchWidth, patchHeight,
                offsetX: job.X - startCol, offsetY: job.Y - startRow,
                validWidth: Math.Min(tileWidth, levelWidth - job.X),
                validHeight: Math.Min(tileHeight, levelHeight - job.Y));

            if (!ok) {
                Interlocked.Increment(ref failed);
            }
        });

        if (failed > 0) {
            // Some tiles may already be written, so the buffer is wiped before the slow path reads
            // into it again.
            Array.Clear(bgra);
            AppLogger.Warn("TIFF", $"타일 {failed}장을 네이티브로 풀지 못해 느린 길로 다시 읽습니다.");
            return false;
        }
        return true;
    }

    // 타일 구조, JPEG 압축, YCbCr 3채널 8비트, 픽셀 단위 배치, 공유 JPEG 표가 있어야 한다.
    // 하나라도 어긋나면 기존 경로로 넘긴다 — 빠르지만 넓지 않은 경로다.
    private static bool IsSupported(Tiff tiff, out byte[] tables, out int tileWidth, out int tileHeight)
    {
        tables = [];
        tileWidth = ReadInt(tiff, TiffTag.TILEWIDTH);
        tileHeight = ReadInt(tiff, TiffTag.TILELENGTH);

        bool unsupported =
            tileWidth <= 0 || tileHeight <= 0 ||
            ReadInt(tiff, TiffTag.COMPRESSION) != (int)Compression.JPEG ||
            ReadInt(tiff, TiffTag.PHOTOMETRIC) != (int)Photometric.YCBCR ||
            ReadInt(tiff, TiffTag.SAMPLESPERPIXEL) != 3 ||
            ReadInt(tiff, TiffTag.BITSPERSAMPLE) != 8 ||
            ReadInt(tiff, TiffTag.PLANARCONFIG) != (int)PlanarConfig.CONTIG &&
            ReadInt(tiff, TiffTag.PLANARCONFIG) != 0;
        if (unsupported) {
            return false;
        }

        // JPEGTABLES comes back as a count plus the byte array, which is why index 1 is read.
        FieldValue[] jpegTables = tiff.GetField(TiffTag.JPEGTABLES);
        if (jpegTables is null || jpegTables.Length < 2) {
            return false;
        }

        var value = jpegTables[1].Value as byte[];
        // The tables must be a complete SOI…EOI stream, because the next step cuts the last two
        // bytes and keeps the SOI.
        if (value is null || value.Length < 4 ||
            value[0] != Marker || value[1] != 0xD8 ||
            value[^2] != Marker || value[^1] != 0xD9) {
            return false;
        }

        tables = value;
        return true;
    }

    /// <summary>
    /// 타일 하나를 압축된 채로 읽어 공유 표를 앞에 붙인 표준 JPEG 스트림으로 만든다.
    /// 표 끝의 FFD9와 타일 앞의 FFD8은 떼어 낸다.
    /// </summary>
    private static byte[]? ReadTileAsJpeg(Tiff tiff, int x, int y, byte[] tables)
    {
        int tile = tiff.ComputeTile(x, y, 0, 0);
        long rawSize = tiff.RawTileSize(tile);
        // Under four bytes cannot hold SOI plus data; the upper limit keeps the int cast and the
        // combined array size in range.
        if (rawSize is < 4 or > int.MaxValue / 2) {
            return null;
        }

        // Rent may return a larger array, so only the first `read` bytes are used below.
        byte[] raw = ArrayPool<byte>.Shared.Rent((int)rawSize);
        try {
            int read = tiff.ReadRawTile(tile, raw, 0, (int)rawSize);
            if (read < 4 || raw[0] != Marker || raw[1] != 0xD8) {
                return null;
            }

            // Tables without their EOI, then the tile without its SOI: e.g. a 300-byte table and a
            // 5000-byte tile give 298 + 4998 = 5296 bytes.
            var jpeg = new byte[(tables.Length - 2) + (read - 2)];
            Buffer.BlockCopy(tables, 0, jpeg, 0, tables.Length - 2);
            Buffer.BlockCopy(raw, 2, jpeg, tables.Length - 2, read - 2);
            return jpeg;
        }
        finally {
            ArrayPool<byte>.Shared.Return(raw);
        }
    }

    /// <summary>
    /// 복호화한 타일의 유효 부분만 패치의 정해진 칸에 옮긴다. 가장자리 타일의 유효하지 않은 부분은
    /// 내용이 정해지지 않았으므로 유효한 부분만 옮긴다.
    /// </summary>
    private static bool DecodeInto(
        byte[] jpeg, int tileWidth, int tileHeight,
        byte[] bgra, int patchWidth, int patchHeight,
        int offsetX, int offsetY, int validWidth, int validHeight)
    {
        // Clipped against the patch as well as the level, because the last tile can run past
        // endCol/endRow.
        int copyWidth = Math.Min(validWidth, patchWidth - offsetX);
        int copyHeight = Math.Min(validHeight, patchHeight - offsetY);
        if (copyWidth <= 0 || copyHeight <= 0) {
            return true;
        }

        int tileStride = tileWidth * 4;
        // Rented buffers can be bigger than asked; rows are read using tileStride, never the array
        // length.
        byte[] decoded = ArrayPool<byte>.Shared.Rent(tileStride * tileHeight);
        try {
            using var data = SKData.CreateCopy(jpeg);
            using SKCodec codec = SKCodec.Create(data);
            if (codec is null || codec.Info.Width != tileWidth || codec.Info.Height != tileHeight) {
                return false;
            }

            var info = new SKImageInfo(tileWidth, tileHeight, SKColorType.Bgra8888, SKAlphaType.Opaque);
            SKCodecResult result = codec.GetPixels(info, decoded);
            // IncompleteInput is accepted; those pixels stay whatever the rented buffer held.
            if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput)) {
                return false;
            }

            for (int row = 0; row < copyHeight; row++) {
                int srcAt = row * tileStride;
                int dstAt = ((offsetY + row) * patchWidth + offsetX) * 4;
                Buffer.BlockCopy(decoded, srcAt, bgra, dstAt, copyWidth * 4);
            }
            return true;
        }
        finally {
            ArrayPool<byte>.Shared.Return(decoded);
        }
    }

    private static int ReadInt(Tiff tiff, TiffTag tag)
    {
        FieldValue[] value = tiff.GetField(tag);
        // An absent tag reads as 0, and every check in IsSupported treats 0 as unsupported, except
        // planar config.
        return value is { Length: > 0 } ? value[0].ToInt() : 0;
    }
}
