using System.Buffers.Binary;

namespace DorriRix.Core.Gnss.Ubx;

/// <summary>
/// UBX-CFG-VALSET(클래스 0x06, ID 0x8A) 조각 만들기. 여러 설정 키-값 쌍을 한 통에 담는다.
/// </summary>
public static class UbxValSetBuilder
{
    /// <summary>
    /// CFG 클래스 번호.
    /// </summary>
    public const byte MessageClass = 0x06;

    /// <summary>
    /// CFG-VALSET 메시지 ID.
    /// </summary>
    public const byte MessageId = 0x8A;

    /// <summary>
    /// 한 통에 담을 수 있는 키-값 쌍의 최대 개수.
    /// </summary>
    public const int MaxKeyValuePairs = 64;

    /// <summary>
    /// 키의 28~30 비트에 적힌 크기 표시로 값의 바이트 수를 정한다.
    /// </summary>
    public static int GetValueSizeBytes(uint key)
    {
        // Bits 28 to 30 of the key give the value size; size 1 is a single bit but still takes a
        // whole byte.
        return ((key >> 28) & 0b111) switch
        {
            // 1비트
            1 => 1,
            // 1바이트
            2 => 1,
            // 2바이트
            3 => 2,
            // 4바이트
            4 => 4,
            // 8바이트
            5 => 8,
            _ => throw new ArgumentException(
                $"설정 항목 키 0x{key:X8} 의 값 크기 표시가 규격 밖입니다.", nameof(key)),
        };
    }

    /// <summary>
    /// 주어진 <paramref name="items"/>를 차례대로 담은 CFG-VALSET 조각을 만든다.
    /// 항목이 없거나 64개를 넘거나 값의 길이가 키와 맞지 않으면 ArgumentException을 던진다.
    /// </summary>
    public static byte[] Build(UbxConfigLayer layers, params UbxConfigValue[] items)
    {
        ArgumentNullException.ThrowIfNull(items);
        if (items.Length == 0)
            throw new ArgumentException("설정 항목이 하나도 없습니다.", nameof(items));
        if (items.Length > MaxKeyValuePairs)
            throw new ArgumentException(
                $"VALSET 한 통에 담을 수 있는 키-값 쌍은 {MaxKeyValuePairs}개입니다 (요청 {items.Length}개).",
                nameof(items));

        var itemBytes = 0;
        for (var i = 0; i < items.Length; i++)
        {
            // Sizes are checked before the buffer is allocated, so a bad item throws before
            // anything is built.
            var size = GetValueSizeBytes(items[i].Key);
            if (items[i].Bytes.Length != size)
                throw new ArgumentException(
                    $"설정 항목 0x{items[i].Key:X8} 의 값은 {size}바이트여야 합니다 (받은 값 {items[i].Bytes.Length}바이트).",
                    nameof(items));
            // Each item takes a 4-byte key plus its value.
            itemBytes += 4 + size;
        }

        var payload = new byte[4 + itemBytes];
        // The 4-byte header is version 0, then the layer mask, then two reserved bytes.
        payload[0] = 0;
        payload[1] = (byte)layers;
        payload[2] = 0;
        payload[3] = 0;

        var offset = 4;
        for (var i = 0; i < items.Length; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(offset, 4), items[i].Key);
            offset += 4;
            // Values are copied in the order given, right after their own key.
            items[i].Bytes.CopyTo(payload.AsSpan(offset));
            offset += items[i].Bytes.Length;
        }

        return UbxPacketBuilder.Build(MessageClass, MessageId, payload);
    }

    /// <summary>
    /// 모든 값이 1바이트인 항목들을 담는 <see cref="Build"/>의 간편판.
    /// </summary>
    public static byte[] BuildU1(UbxConfigLayer layers, params (uint Key, byte Value)[] items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var values = new UbxConfigValue[items.Length];
        for (var i = 0; i < items.Length; i++)
            values[i] = UbxConfigValue.U1(items[i].Key, items[i].Value);
        return Build(layers, values);
    }
}
