/*
 * Checks the commands that switch a u-blox receiver to UBX output. The requested rate is clamped
 * to 1–20 Hz and written as an interval of 1000 / Hz milliseconds.
 */
using System.Buffers.Binary;
using DorriRix.Core.Gnss.Ubx;

namespace DorriRix.Tests.Core;

public class UbxPacketBuilderTests
{
    [Theory]
    [InlineData(10, 100)]
    [InlineData(50, 50)]  // clamped to 20 Hz
    [InlineData(0, 1000)] // clamped to 1 Hz
    public void SwitchCommandsCarryTheClampedRate(int hz, int intervalMs)
    {
        var commands = UbxPacketBuilder.CreateSwitchToUbxCommands(hz);

        Assert.Equal(3, commands.Count);
        var valset = commands[0].Packet;
        Assert.Equal(new byte[] { 0xB5, 0x62, 0x06, 0x8A }, valset[..4]);
        // First key-value pair after the 4-byte VALSET header: CFG-RATE-MEAS (U2).
        Assert.Equal(0x30210001u, BinaryPrimitives.ReadUInt32LittleEndian(valset.AsSpan(10)));
        Assert.Equal(intervalMs, BinaryPrimitives.ReadUInt16LittleEndian(valset.AsSpan(14)));
        // The checksum covers class, id, length and payload, leaving out the sync bytes and the
        // checksum itself.
        var (a, b) = UbxChecksum.Calculate(valset.AsSpan(2, valset.Length - 4));
        Assert.Equal((a, b), (valset[^2], valset[^1]));
        var rate = commands[2].Packet;
        Assert.Equal(intervalMs, BinaryPrimitives.ReadUInt16LittleEndian(rate.AsSpan(6)));
    }
}
