/*
 * Computes the two-byte UBX Fletcher-style checksum. CkA sums the bytes and CkB sums the running
 * CkA values, both wrapping modulo 256.
 */
using System;

namespace DorriRix.Core.Gnss.Ubx;

public static class UbxChecksum
{
    public static (byte CkA, byte CkB) Calculate(ReadOnlySpan<byte> data)
    {
        byte ckA = 0;
        byte ckB = 0;
        for (int i = 0; i < data.Length; i++)
        {
            // Example: bytes 0x01, 0x02 give CkA 1 then 3, and CkB 1 then 4.
            ckA += data[i];
            ckB += ckA;
        }
        return (ckA, ckB);
    }

    public static bool Validate(ReadOnlySpan<byte> data, byte expectedCkA, byte expectedCkB)
    {
        var (ckA, ckB) = Calculate(data);
        return ckA == expectedCkA && ckB == expectedCkB;
    }
}
