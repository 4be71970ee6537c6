/*
 * Checks that the RTCM filter passes only frames of allowed message numbers, whole and in order,
 * when reads cut through frames. It also checks that noise and frames with a bad CRC are skipped.
 */
using DorriRix.Core.Ntrip;

namespace DorriRix.Tests.Core;

public class RtcmFrameFilterTests
{
    /// <summary>An RTCM 3 frame of the given message number with a valid CRC-24Q.</summary>
    internal static byte[] Frame(int type, int payloadLength = 12)
    {
        var frame = new byte[3 + payloadLength + 3];
        frame[0] = 0xD3;
        // Byte 1 holds the top two bits of the 10-bit payload length and byte 2 the low eight; 12
        // payload bytes give an 18-byte frame.
        frame[1] = (byte)(payloadLength >> 8);
        frame[2] = (byte)payloadLength;
        // The 12-bit message number fills byte 3 and the high nibble of byte 4: for 1005, 1005 >>
        // 4 = 62 and (1005 & 0xF) << 4 = 0xD0.
        frame[3] = (byte)(type >> 4);
        frame[4] = (byte)((type & 0xF) << 4);
        for (int i = 5; i < 3 + payloadLength; i++) frame[i] = (byte)(i * 7);
        int crc = 0;
        for (int i = 0; i < 3 + payloadLength; i++)
        {
            crc ^= frame[i] << 16;
            for (int bit = 0; bit < 8; bit++)
            {
                crc <<= 1;
                // Bit-wise CRC-24Q over preamble, length and payload; the 24-bit result is stored
                // big-endian in the last three bytes.
                if ((crc & 0x1000000) != 0) crc ^= 0x1864CFB;
            }
        }
        frame[^3] = (byte)(crc >> 16);
        frame[^2] = (byte)(crc >> 8);
        frame[^1] = (byte)crc;
        return frame;
    }

    [Fact]
    public void KeepsAllowedFramesWholeAcrossSplitReads()
    {
        var filter = new RtcmFrameFilter(new HashSet<int> { 1005, 1077 });
        var dropped = new List<int>();
        filter.NewTypeDropped += dropped.Add;
        var stream = Frame(1005).Concat(Frame(1230)).Concat(Frame(1077, 40)).Concat(Frame(1230)).ToArray();

        var output = new List<byte>();
        foreach (var chunk in stream.Chunk(7))
            output.AddRange(filter.Filter(chunk));

        Assert.Equal(Frame(1005).Concat(Frame(1077, 40)), output);
        // 1230 is dropped twice but reported once.
        Assert.Equal(new[] { 1230 }, dropped);
    }

    [Fact]
    public void SkipsNoiseAndBrokenFramesAndHoldsAllWhenEmpty()
    {
        var broken = Frame(1005);
        broken[^1] ^= 0xFF;
        // A zero byte and a lone 0xD3 that starts no valid frame, then a frame with its last CRC
        // byte flipped, ahead of one good frame.
        var stream = new byte[] { 0x00, 0xD3, 0x55 }.Concat(broken).Concat(Frame(1005)).ToArray();

        Assert.Equal(Frame(1005), new RtcmFrameFilter(new HashSet<int> { 1005 }).Filter(stream));
        // An empty allowed set lets nothing through.
        Assert.Empty(new RtcmFrameFilter(new HashSet<int>()).Filter(Frame(1005)));
    }
}
