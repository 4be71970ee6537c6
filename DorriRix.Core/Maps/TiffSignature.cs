namespace DorriRix.Core.Maps;

/// <summary>
/// Recognizes TIFF headers in either byte order, and JPEG headers.
/// </summary>
public static class TiffSignature
{
    /// <summary>
    /// Four bytes cover both TIFF byte-order headers. The JPEG check needs only three.
    /// </summary>
    public const int RequiredBytes = 4;

    public static bool IsSupportedImage(ReadOnlySpan<byte> head)
        => IsTiff(head) || IsJpeg(head);

    /// <summary>
    /// A head shorter than three bytes returns false instead of throwing.
    /// </summary>
    public static bool IsJpeg(ReadOnlySpan<byte> head)
        => head.Length >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF;

    public static bool IsTiff(ReadOnlySpan<byte> head)
    {
        if (head.Length < RequiredBytes)
        {
            return false;
        }

        // Little-endian: "II", 42, 0 (0x002A). Big-endian: "MM", 0, 42 (0x002B is BigTIFF).
        if (head[0] == 0x49 && head[1] == 0x49)
        {
            // Both 42 and 43 are accepted in either byte order.
            return head[2] == 0x2A && head[3] == 0x00 || head[2] == 0x2B && head[3] == 0x00;
        }
        return head[0] == 0x4D && head[1] == 0x4D
            && (head[2] == 0x00 && head[3] == 0x2A || head[2] == 0x00 && head[3] == 0x2B);
    }
}
