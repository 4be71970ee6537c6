/*
 * Holds one UBX acknowledgement: the class and id the receiver answered, and whether it accepted
 * the message (ACK) or refused it (NAK).
 */
namespace DorriRix.Core.Gnss.Ubx;

public readonly record struct UbxAckResult(byte AcknowledgedClass, byte AcknowledgedId, bool IsAccepted)
{
    public const byte MessageClass = 0x05;
    public const byte IdAck = 0x01;
    public const byte IdNak = 0x00;

    /// <summary>
    /// Readable label for logs: two known configuration commands get a name, and anything else is
    /// shown as its two bytes in hex.
    /// </summary>
    public string CommandName => AcknowledgedClass switch
    {
        UbxPacketBuilder.ClassCfg when AcknowledgedId == UbxPacketBuilder.IdCfgMsg => "UBX-CFG-MSG(구형)",
        UbxValSetBuilder.MessageClass when AcknowledgedId == UbxValSetBuilder.MessageId => "UBX-CFG-VALSET",
        _ => $"0x{AcknowledgedClass:X2} 0x{AcknowledgedId:X2}"
    };
}
