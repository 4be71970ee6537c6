/*
 * Feeds one byte stream into the stream parser and checks that each receiver's message yields a
 * fix, even when a read ends mid-frame. The stream mixes an NMEA GGA sentence, a u-blox NAV-PVT
 * frame and a Unicore BESTNAV binary frame. Broken GGA sentences must yield none. Each helper
 * builds its frame with a correct checksum, so only the intended content is under test.
 */
using System.Buffers.Binary;
using System.Text;
using DorriRix.Core.Gnss;
using DorriRix.Core.Gnss.Ubx;
using DorriRix.Core.Gnss.Unicore;

namespace DorriRix.Tests.Core;

public class GnssStreamParserTests
{
    /// <summary>
    /// NMEA checksum: XOR of every character between '$' and '*', as two uppercase hex digits,
    /// followed by CRLF.
    /// </summary>
    internal static string Gga(string body)
    {
        int sum = 0;
        foreach (var ch in body) sum ^= ch;
        return $"${body}*{sum:X2}\r\n";
    }

    private static byte[] NavPvt(double lat, double lon)
    {
        var payload = new byte[UbxNavPvtParser.PayloadLength];
        payload[20] = 3;          // 3D fix
        payload[21] = 0x01 | 0x80; // gnssFixOK, carrSoln = fixed
        // Number of satellites used.
        payload[23] = 18;
        // Longitude, then latitude, as signed degrees times 1e7.
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(24), (int)Math.Round(lon * 1e7));
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(28), (int)Math.Round(lat * 1e7));
        return UbxPacketBuilder.Build(UbxNavPvtParser.MessageClass, UbxNavPvtParser.MessageId, payload);
    }

    private static byte[] BestNavB(double lat, double lon, uint positionType)
    {
        // Header, a 72-byte body and a 4-byte CRC; fields not set below stay zero.
        var frame = new byte[UnicoreBinaryParser.HeaderLength + 72 + 4];
        frame[0] = UnicoreBinaryParser.Sync1; frame[1] = UnicoreBinaryParser.Sync2; frame[2] = UnicoreBinaryParser.Sync3;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4), UnicoreBinaryParser.BestNavMessageId);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(6), 72);
        var body = frame.AsSpan(UnicoreBinaryParser.HeaderLength, 72);
        // Position type from the caller, then latitude, longitude and height as doubles.
        BinaryPrimitives.WriteUInt32LittleEndian(body[4..], positionType);
        BinaryPrimitives.WriteDoubleLittleEndian(body[8..], lat);
        BinaryPrimitives.WriteDoubleLittleEndian(body[16..], lon);
        BinaryPrimitives.WriteDoubleLittleEndian(body[24..], 812.5);
        BinaryPrimitives.WriteSingleLittleEndian(body[40..], 0.01f);
        BinaryPrimitives.WriteSingleLittleEndian(body[44..], 0.01f);
        body[65] = 30;
        // CRC-32 over header and body, stored little-endian in the last four bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(frame.Length - 4), UnicoreCrc32.Compute(frame.AsSpan(0, frame.Length - 4)));
        return frame;
    }

    [Fact]
    public void MixedStreamGivesEachReceiverFix()
    {
        var parser = new GnssStreamParser();
        var stream = Encoding.ASCII.GetBytes(Gga("GNGGA,012345.00,3737.10574,N,12844.94720,E,4,21,0.6,812.3,M,24.1,M,1.0,0000"))
            .Concat(NavPvt(37.5, 128.5))
            .Concat(BestNavB(37.7, 128.7, 50))
            .ToArray();

        // Fed in two reads split in the middle of the UBX frame.
        var fixes = parser.Feed(stream.AsSpan(0, 90));
        fixes.AddRange(parser.Feed(stream.AsSpan(90)));

        // Fixes come out in stream order: GGA, then NAV-PVT, then BESTNAV, which is therefore the
        // last source.
        Assert.Equal(3, fixes.Count);
        Assert.Equal(FixQuality.RtkFixed, fixes[0].Quality);
        // 3737.10574 is ddmm.mmmmm: 37 + 37.10574 / 60 = 37.618429; likewise 12844.94720 gives 128
        // + 44.9472 / 60 = 128.74912.
        Assert.Equal(37.618429, fixes[0].Position.Latitude, 6);
        Assert.Equal(128.74912, fixes[0].Position.Longitude, 5);
        Assert.Equal(21, fixes[0].SatellitesUsed);
        Assert.Equal(37.5, fixes[1].Position.Latitude, 6);
        Assert.Equal(128.7, fixes[2].Position.Longitude, 6);
        Assert.Equal(GnssFixSource.UnicoreBestNav, parser.LastFixSource);
    }

    [Theory]
    [InlineData("$GNGGA,012345.00,3737.10574,N,12844.94720,E,4,21,0.6,812.3,M,24.1,M,1.0,0000*00")] // bad checksum
    [InlineData("$GNGGA,012345.00,9137.10574,N,12844.94720,E,4,21,0.6,812.3,M,24.1,M,1.0,0000")]    // latitude past 90
    [InlineData("$GNGGA,012345.00,3737.10574,N,12844.94720")]                                       // too few fields
    public void BrokenGgaGivesNoFix(string sentence)
    {
        // Sentences that already hold '*' keep their given checksum; the others get a correct one,
        // so only the named fault remains.
        var text = sentence.Contains('*') ? sentence + "\r\n" : Gga(sentence[1..]);
        Assert.Empty(new GnssStreamParser().Feed(Encoding.ASCII.GetBytes(text)));
    }
}
