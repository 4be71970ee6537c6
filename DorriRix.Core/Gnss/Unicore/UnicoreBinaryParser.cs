/*
 * Rebuilds Unicore binary frames one byte at a time and turns BESTNAV frames into GnssFix values.
 * Feed walks the sync, header, body and CRC states, copying every byte into one reusable frame
 * buffer. Once the declared length is reached, it calls Complete. Complete checks the CRC, reads
 * the message id at header offset 4 and, for BESTNAV only, passes the body to TryReadPosition,
 * whose status, position-type and range checks decide whether Feed returns true. The public
 * counters and last-seen values are diagnostics updated along the way.
 */
using System.Buffers.Binary;
using DorriRix.Abstractions.Geo;
using DorriRix.Core.Gnss.Ubx;

namespace DorriRix.Core.Gnss.Unicore;

/// <summary>
/// Byte-at-a-time frame assembler for Unicore binary messages: a 24-byte header that starts with
/// three sync bytes and holds the body length at offset 6, the body, then a 4-byte CRC.
/// </summary>
public sealed class UnicoreBinaryParser
{
    public const byte Sync1 = 0xAA;
    public const byte Sync2 = 0x44;
    public const byte Sync3 = 0xB5;

    public const int HeaderLength = 24;

    public const ushort BestNavMessageId = 2118;

    // BESTNAVB 본문 앞 72바이트 — 위치 부분.
    private const int PositionPartLength = 72;

    /// <summary>
    /// Largest body length accepted. The frame buffer is sized for it plus the header and the
    /// 4-byte CRC, so an accepted length always fits.
    /// </summary>
    private const int MaxMessageLength = 4096;

    private readonly byte[] _frame = new byte[HeaderLength + MaxMessageLength + 4];

    private enum State
    {
        Sync1,
        Sync2,
        Sync3,
        Header,
        Body,
        Crc,
    }

    private State _state = State.Sync1;
    /// <summary>
    /// _filled is the next write index into _frame; _expectedTotal is header plus body plus CRC for
    /// the frame in progress.
    /// </summary>
    private int _filled;
    private int _expectedTotal;

    public int FramesOk { get; private set; }
    public int CrcFailures { get; private set; }
    public int BestNavFrames { get; private set; }
    public int BestNavFixes { get; private set; }

    // BESTNAVB 인데 값이 말이 안 됐던 프레임 수.
    public int Rejected { get; private set; }

    public string FirstRejectedFrameHex { get; private set; } = "";

    public string LastRejectReason { get; private set; } = "";

    public ushort LastMessageId { get; private set; }

    /// <summary>
    /// Holds the most recent position type that QualityOf does not list but that was still accepted
    /// as a single-point fix.
    /// </summary>
    public uint UnknownPositionTypeSeen { get; private set; }

    public uint LastPositionType { get; private set; }

    /// <summary>
    /// Returns true with a usable fix only on the byte that completes an accepted BESTNAV frame; on
    /// every other byte the fix is default.
    /// </summary>
    public bool Feed(byte b, out GnssFix fix)
    {
        switch (_state)
        {
            case State.Sync1:
                if (b == Sync1) { _frame[0] = b; _filled = 1; _state = State.Sync2; }
                fix = default;
                return false;
            case State.Sync2:
                if (b == Sync2) { _frame[_filled++] = b; _state = State.Sync3; }
                else Restart(b);
                fix = default;
                return false;
            case State.Sync3:
                if (b == Sync3) { _frame[_filled++] = b; _state = State.Header; }
                else Restart(b);
                fix = default;
                return false;
            case State.Header:
                _frame[_filled++] = b;
                if (_filled < HeaderLength) { fix = default; return false; }
                int bodyLength = BinaryPrimitives.ReadUInt16LittleEndian(_frame.AsSpan(6, 2));
                // Bodies longer than MaxMessageLength drop the frame, and this byte is not
                // rechecked as a new sync.
                if (bodyLength > MaxMessageLength) { _state = State.Sync1; fix = default; return false; }
                // Example: a body length of 72 gives _expectedTotal 24 + 72 + 4 = 100.
                _expectedTotal = HeaderLength + bodyLength + 4;
                _state = bodyLength == 0 ? State.Crc : State.Body;
                fix = default;
                return false;
            // Body and CRC bytes are stored the same way, differing only in name; a zero-length
            // body goes straight to Crc.
            case State.Body:
            case State.Crc:
                _frame[_filled++] = b;
                if (_filled < _expectedTotal) { fix = default; return false; }
                _state = State.Sync1;
                return Complete(out fix);
            default:
                fix = default;
                return false;
        }
    }

    // 불일치인데 그 바이트가 새 시작일 수 있다 — 그대로 동기 찾기로 보낸다.
    private void Restart(byte b)
    {
        _state = State.Sync1;
        if (b == Sync1) { _frame[0] = b; _filled = 1; _state = State.Sync2; }
    }

    private bool Complete(out GnssFix fix)
    {
        fix = default;
        // The CRC sits little-endian in the last four bytes and covers the whole header and body;
        // a mismatch only counts a failure.
        uint declared = BinaryPrimitives.ReadUInt32LittleEndian(_frame.AsSpan(_expectedTotal - 4, 4));
        uint computed = UnicoreCrc32.Compute(_frame.AsSpan(0, _expectedTotal - 4));
        if (declared != computed) { CrcFailures++; return false; }
        FramesOk++;

        var messageId = BinaryPrimitives.ReadUInt16LittleEndian(_frame.AsSpan(4, 2));
        LastMessageId = messageId;
        // Other message ids count as good frames but give no fix.
        if (messageId != BestNavMessageId) return false;

        BestNavFrames++;
        int bodyLength = _expectedTotal - HeaderLength - 4;
        // BESTNAV bodies shorter than the position part are rejected before any field is read,
        // since TryReadPosition reads as far as byte 65.
        if (bodyLength < PositionPartLength
            || !TryReadPosition(_frame.AsSpan(HeaderLength, bodyLength), out fix))
        {
            Rejected++;
            // Only the first rejected frame is kept, as hex of at most 96 bytes, so later
            // rejections do not replace it.
            if (FirstRejectedFrameHex.Length == 0)
                FirstRejectedFrameHex = Convert.ToHexString(_frame.AsSpan(0, Math.Min(_expectedTotal, 96)));
            return false;
        }
        BestNavFixes++;
        return true;
    }

    private bool TryReadPosition(ReadOnlySpan<byte> body, out GnssFix fix)
    {
        fix = default;
        // Every field is little-endian at a fixed body offset; bytes 36 to 39, 48 to 55 and 60 to
        // 64 are not read.
        uint solStatus = BinaryPrimitives.ReadUInt32LittleEndian(body[0..4]);
        uint positionType = BinaryPrimitives.ReadUInt32LittleEndian(body[4..8]);
        double latitude = BinaryPrimitives.ReadDoubleLittleEndian(body[8..16]);
        double longitude = BinaryPrimitives.ReadDoubleLittleEndian(body[16..24]);
        double height = BinaryPrimitives.ReadDoubleLittleEndian(body[24..32]);
        float geoid = BinaryPrimitives.ReadSingleLittleEndian(body[32..36]);
        float stdLatitude = BinaryPrimitives.ReadSingleLittleEndian(body[40..44]);
        float stdLongitude = BinaryPrimitives.ReadSingleLittleEndian(body[44..48]);
        float differentialAge = BinaryPrimitives.ReadSingleLittleEndian(body[56..60]);
        int satsInSolution = body[65];

        LastPositionType = positionType;
        // Cleared for each BESTNAV read so it describes only the latest rejection and stays empty
        // after an accepted one.
        LastRejectReason = "";

        if (solStatus != 0)
        {
            LastRejectReason = $"해 상태 {solStatus} (0 이 아님)";
            return false;
        }
        var quality = QualityOf(positionType);
        if (quality == FixQuality.Invalid)
        {
            // 0·1 은 측위 해가 아니다. 그 밖의 모르는 종류는 단독 측위로 본다.
            if (positionType <= 1)
            {
                LastRejectReason = $"위치 종류 {positionType} 는 측위 해가 아님";
                return false;
            }
            quality = FixQuality.Single;
            UnknownPositionTypeSeen = positionType;
        }
        // Rejects non-finite or out-of-range coordinates, an exact 0,0 position, and standard
        // deviations that are non-finite, negative or above 1000.
        if (!double.IsFinite(latitude) || !double.IsFinite(longitude) || !double.IsFinite(height)
            || latitude is < -90 or > 90 || longitude is < -180 or > 180
            || latitude == 0 && longitude == 0
            || !float.IsFinite(stdLatitude) || !float.IsFinite(stdLongitude)
            || stdLatitude is < 0 or > 1000 || stdLongitude is < 0 or > 1000)
        {
            LastRejectReason = $"값 범위 밖 (위도 {latitude:0.######}, 경도 {longitude:0.######}, 표준편차 {stdLatitude:0.###}/{stdLongitude:0.###})";
            return false;
        }

        // Horizontal error is the root sum square of the two standard deviations. Example: 0.03
        // and 0.04 give 0.05.
        double horizontal = Math.Sqrt((double)stdLatitude * stdLatitude + (double)stdLongitude * stdLongitude);
        // Fields BESTNAV does not supply are NaN or null. A non-finite geoid, or a differential
        // age that is non-finite or negative, also becomes NaN.
        fix = new GnssFix(
            new GeoPoint(latitude, longitude),
            quality,
            satsInSolution,
            double.NaN,
            height,
            float.IsFinite(geoid) ? geoid : double.NaN,
            float.IsFinite(differentialAge) && differentialAge >= 0 ? differentialAge : double.NaN,
            null,
            horizontal,
            double.NaN);
        return true;
    }

    /// <summary>
    /// Maps position-type codes to fix quality. Any code not listed returns Invalid, which
    /// TryReadPosition then rejects for 0 and 1 and downgrades to Single otherwise.
    /// </summary>
    public static FixQuality QualityOf(uint type) => type switch
    {
        16 => FixQuality.Single,
        17 or 18 => FixQuality.Differential,
        32 or 33 or 34 or 40 => FixQuality.RtkFloat,
        48 or 49 or 50 => FixQuality.RtkFixed,
        _ => FixQuality.Invalid,
    };
}
