using System.Buffers.Binary;
using DorriRix.Abstractions.Geo;

namespace DorriRix.Core.Gnss.Ubx;

/// <summary>
/// UBX-NAV-PVT(클래스 0x01, ID 0x07·본문 92바이트) 해석기. 위치·측위 품질·위성 수·시각·
/// 정확도·PDOP를 한 번에 읽는다.
/// </summary>
public static class UbxNavPvtParser
{
    /// <summary>UBX 메시지 클래스 번호.</summary>
    public const byte MessageClass = 0x01;

    /// <summary>UBX-NAV-PVT 메시지 ID.</summary>
    public const byte MessageId = 0x07;

    /// <summary>본문의 고정 길이(바이트).</summary>
    public const int PayloadLength = 92;

    /// <summary>
    /// 본문을 풀어 한 번치 측위값을 만든다. 측위 품질은 gnssFixOK·carrSoln·diffSoln 비트와
    /// fixType으로 정한다. 위치가 올바르지 않으면 false를 돌려준다.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> payload, out GnssFix fix)
    {
        // The fix stays None on every false return.
        fix = GnssFix.None;
        if (payload.Length < PayloadLength) return false;

        // Byte offsets follow the fixed NAV-PVT layout; bytes past 92 are ignored.
        var fixType = payload[20];
        var flags = payload[21];
        var numSv = payload[23];
        var longitude = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(24, 4)) * 1e-7;
        var latitude = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(28, 4)) * 1e-7;
        var horizontalAccuracy = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(40, 4)) / 1000d;
        var pDop = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(76, 2));

        // Bits 6 and 7 of flags hold carrSoln: 1 means float, 2 means fixed, 0 means no carrier
        // solution.
        var carrierSolution = (flags >> 6) & 3;
        var differentialSolution = (flags & 0x02) != 0;
        var gnssFixOk = (flags & 0x01) != 0;

        // Without the gnssFixOK bit the quality stays Invalid, whatever fixType or carrSoln say.
        var quality = FixQuality.Invalid;
        if (gnssFixOk)
        {
            // A carrier solution ranks above a differential one; fixType is checked only when
            // neither is set, and values below 2 count as no fix.
            quality = carrierSolution switch
            {
                1 => FixQuality.RtkFloat,
                2 => FixQuality.RtkFixed,
                _ when differentialSolution => FixQuality.Differential,
                _ => fixType < 2 ? FixQuality.Invalid : FixQuality.Single,
            };
        }

        var position = new GeoPoint(latitude, longitude);
        // An invalid position rejects the message even when the quality bits report a fix.
        if (!position.IsValid) return false;

        // 평균 해수면 높이(mm → m).
        var height = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(36, 4)) / 1000d;

        TimeSpan? timeOfDay = null;
        // Out-of-range hour, minute or second fields leave the time null instead of making
        // TimeSpan throw.
        if (payload[8] < 24 && payload[9] < 60 && payload[10] < 60)
            timeOfDay = new TimeSpan(payload[8], payload[9], payload[10]);

        // A pDOP of 0 is treated as unknown and becomes NaN; otherwise 0.01 units, so 156 gives
        // 1.56.
        fix = new GnssFix(
            position,
            quality,
            numSv,
            double.NaN,
            height,
            0d,
            double.NaN,
            timeOfDay,
            horizontalAccuracy,
            pDop > 0 ? pDop * 0.01 : double.NaN);
        return true;
    }
}
