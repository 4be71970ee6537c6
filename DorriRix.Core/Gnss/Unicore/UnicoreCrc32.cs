/*
 * Checksums Unicore frames byte by byte using a 256-entry lookup table built once when the type is
 * initialised.
 */
namespace DorriRix.Core.Gnss.Unicore;

// CRC-32(다항식 0xEDB88320, 반전 0).
public static class UnicoreCrc32
{
    /// <summary>
    /// Each entry is its byte value run through eight shift-right steps, XORing in the polynomial
    /// whenever the shifted-out bit is 1.
    /// </summary>
    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320u : c >> 1;
            table[i] = c;
        }
        return table;
    }

    private static readonly uint[] Table = BuildTable();

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        // Starts from zero and returns the register unchanged, so empty data yields 0 and the
        // result compares directly with the CRC stored in the frame.
        uint crc = 0;
        foreach (byte b in data)
            crc = (crc >> 8) ^ Table[(byte)(crc ^ b)];
        return crc;
    }
}
