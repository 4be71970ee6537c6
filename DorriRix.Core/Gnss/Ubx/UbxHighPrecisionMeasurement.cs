using System.Buffers.Binary;
using DorriRix.Abstractions.Geo;

namespace DorriRix.Core.Gnss.Ubx;

/// <summary>
/// 고정밀(HP) 측위값 한 번치. 위도·경도·높이는 기본 값에 자리수 아래 값을 더한 것이다.
/// </summary>
/// <param name="Position">기본 값과 자리수 아래의 값을 더한 위치</param>
/// <param name="AltitudeMeters">평균 해수면 높이(미터)</param>
/// <param name="HorizontalAccuracyMeters">수평 정확도 추정값(미터)</param>
/// <param name="VerticalAccuracyMeters">수직 정확도 추정값(미터)</param>
public readonly record struct HighPrecisionPosition(
    GeoPoint Position,
    double AltitudeMeters,
    double HorizontalAccuracyMeters,
    double VerticalAccuracyMeters);

/// <summary>
/// UBX-NAV-HPPOSLLH(0x01 0x14, 본문 36바이트) 해석기.
/// </summary>
public static class UbxHpPosLlhParser
{
    /// <summary>UBX 메시지 클래스 번호.</summary>
    public const byte MessageClass = 0x01;

    /// <summary>UBX-NAV-HPPOSLLH 메시지 ID.</summary>
    public const byte MessageId = 0x14;

    /// <summary>본문 길이(바이트).</summary>
    public const int PayloadLength = 36;

    /// <summary>
    /// 본문을 풀어 고정밀 값 한 번치를 만든다. 위도·경도는 1e-7도 단위 값에 1e-9도 단위의
    /// 자리수 아래 값을 더하고, 높이는 mm 값에 0.1 mm 단위 값을 더한다.
    /// 정확도 어림값은 모두 0.1 mm 단위로 담긴다.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> payload, out HighPrecisionPosition position)
    {
        // Position stays default on every false return, so callers must check the result before
        // reading it.
        position = default;
        if (payload.Length < PayloadLength) return false;

        // Offsets follow the fixed NAV-HPPOSLLH layout; a payload longer than 36 bytes is accepted
        // and the extra bytes are ignored.
        var lon = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(8, 4));
        var lat = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(12, 4));
        var heightMslMm = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(20, 4));
        // The high-precision parts are signed bytes, so they can lower the base value as well as
        // raise it.
        var lonHp = (sbyte)payload[24];
        var latHp = (sbyte)payload[25];
        var heightMslHp = (sbyte)payload[27];
        var hAccuracy = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(28, 4));
        var vAccuracy = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(32, 4));

        // lonHp is in 1e-9 degrees, so scaling by 0.01 puts it in 1e-7 units before the shared
        // scale; lon 1270000000 with lonHp -50 gives 126.9999999950 degrees.
        var longitude = (lon + lonHp * 0.01) * 1e-7;
        var latitude = (lat + latHp * 0.01) * 1e-7;
        var geo = new GeoPoint(latitude, longitude);
        // Coordinates outside the GeoPoint range reject the whole message, including height and
        // accuracy.
        if (!geo.IsValid) return false;

        // mm 값과 0.1 mm 값을 더해 미터로.
        var heightMeters = (heightMslMm + heightMslHp * 0.1) / 1000d;
        // Accuracy is in 0.1 mm units, so 0.0001 converts it to metres; 152 becomes 0.0152 m.
        position = new HighPrecisionPosition(
            geo,
            heightMeters,
            hAccuracy * 0.0001,
            vAccuracy * 0.0001);
        return true;
    }
}
