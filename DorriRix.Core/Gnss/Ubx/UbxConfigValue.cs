using System.Buffers.Binary;

namespace DorriRix.Core.Gnss.Ubx;

/// <summary>CFG-VALSET 에 담을 설정 키 하나와 그 값(리틀 엔디언 바이트).</summary>
public readonly record struct UbxConfigValue(uint Key, byte[] Bytes)
{
    public static UbxConfigValue U1(uint key, byte value) => new(key, [value]);

    public static UbxConfigValue U2(uint key, ushort value)
    {
        var bytes = new byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
        return new(key, bytes);
    }
}
