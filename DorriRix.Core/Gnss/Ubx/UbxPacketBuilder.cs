using System.Buffers.Binary;
using DorriRix.Core.Settings;

namespace DorriRix.Core.Gnss.Ubx;

/// <summary>
/// 받는 기계에 보낼 UBX 명령 조각 만들기.
/// </summary>
public static class UbxPacketBuilder
{
    /// <summary>
    /// 조각의 첫 동기 바이트.
    /// </summary>
    public const byte Sync1 = 0xB5;

    /// <summary>
    /// 조각의 둘째 동기 바이트.
    /// </summary>
    public const byte Sync2 = 0x62;

    /// <summary>
    /// NAV 클래스 번호.
    /// </summary>
    public const byte ClassNav = 0x01;

    /// <summary>
    /// CFG 클래스 번호.
    /// </summary>
    public const byte ClassCfg = 0x06;

    /// <summary>
    /// NAV-PVT 메시지 ID.
    /// </summary>
    public const byte IdNavPvt = 0x07;

    /// <summary>
    /// CFG-PRT 메시지 ID.
    /// </summary>
    public const byte IdCfgPrt = 0x00;

    /// <summary>
    /// CFG-MSG 메시지 ID.
    /// </summary>
    public const byte IdCfgMsg = 0x01;

    /// <summary>
    /// CFG-RATE 메시지 ID.
    /// </summary>
    public const byte IdCfgRate = 0x08;

    /// <summary>
    /// 측정 몇 번마다 풀이를 한 번 내보낼지(=1).
    /// </summary>
    public const ushort NavigationRatio = 1;

    // CFG-VALSET 키: 측정 간격·풀이 비율.
    private const uint RateMeasKey = 0x30210001;
    /// <summary>
    /// Keys whose top bits give size 3 carry 2-byte values, so they must go through U2 or VALSET
    /// rejects them.
    /// </summary>
    private const uint RateNavKey = 0x30210002;

    // CFG-VALSET 키: UBX 메시지 출력.
    private const uint NavHpPosLlhUsbKey = 0x20910036;
    /// <summary>
    /// Each output-rate key is paired by port, USB and UART1, and both ports are set the same way.
    /// </summary>
    private const uint NavHpPosLlhUart1Key = 0x20910034;
    private const uint NavPvtUsbKey = 0x20910009;
    private const uint NavPvtUart1Key = 0x20910007;

    // CFG-VALSET 키: NMEA 메시지 출력.
    private const uint NmeaGgaUsbKey = 0x209100BD;
    private const uint NmeaGgaUart1Key = 0x209100BB;
    private const uint NmeaGllUsbKey = 0x209100CC;
    private const uint NmeaGllUart1Key = 0x209100CA;
    private const uint NmeaGsaUsbKey = 0x209100C2;
    private const uint NmeaGsaUart1Key = 0x209100C0;
    private const uint NmeaGsvUsbKey = 0x209100C7;
    private const uint NmeaGsvUart1Key = 0x209100C5;
    private const uint NmeaRmcUsbKey = 0x209100AE;
    private const uint NmeaRmcUart1Key = 0x209100AC;
    private const uint NmeaVtgUsbKey = 0x209100B3;
    private const uint NmeaVtgUart1Key = 0x209100B1;

    /// <summary>
    /// 조각 하나를 만든다. 틀은 두 바이트의 동기표·1바이트의 클래스·1바이트의 ID·두 바이트의
    /// 본문 길이(리틀 엔디언)·본문·두 바이트의 체크섬(클래스부터 본문 끝까지)이다.
    /// </summary>
    public static byte[] Build(byte msgClass, byte msgId, ReadOnlySpan<byte> payload)
    {
        var length = payload.Length;
        // Six header bytes plus two checksum bytes; an empty payload gives an 8-byte packet.
        var packet = new byte[6 + length + 2];

        packet[0] = Sync1;
        packet[1] = Sync2;
        packet[2] = msgClass;
        packet[3] = msgId;
        // Lengths above 65535 wrap in the ushort cast, so payloads must stay within that.
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(4, 2), (ushort)length);
        if (length > 0) payload.CopyTo(packet.AsSpan(6, length));

        // The checksum covers class, ID, length and payload, but not the sync bytes.
        var (ck1, ck2) = UbxChecksum.Calculate(packet.AsSpan(2, 4 + length));
        packet[packet.Length - 2] = ck1;
        packet[packet.Length - 1] = ck2;
        return packet;
    }

    /// <summary>
    /// UBX-CFG-MSG로 NAV-PVT를 UART1과 USB에 주어진 비율로 켠다.
    /// </summary>
    public static byte[] CreateEnableNavPvt(byte rate = 1)
    {
        // CFG-MSG rate bytes are per port; only indexes 1 and 3 are set, and all other ports are
        // written as 0.
        var payload = new byte[] { ClassNav, IdNavPvt, 0, rate, 0, rate, 0, 0 };
        return Build(ClassCfg, IdCfgMsg, payload);
    }

    /// <summary>
    /// UBX-CFG-MSG로 NAV-HPPOSLLH를 UART1과 USB에 주어진 비율로 켠다.
    /// </summary>
    public static byte[] CreateEnableNavHpPosLlh(byte rate = 1)
    {
        var payload = new byte[] { ClassNav, UbxHpPosLlhParser.MessageId, 0, rate, 0, rate, 0, 0 };
        return Build(ClassCfg, IdCfgMsg, payload);
    }

    /// <summary>
    /// UBX-CFG-MSG로 NMEA 표준 메시지(GGA, GLL, GSA, GSV, RMC, VTG)를 모든 포트에서 끈다.
    /// </summary>
    public static IEnumerable<byte[]> CreateDisableNmeaMessages()
    {
        // NMEA standard messages use class 0xF0, and IDs 0 to 5 here match the six messages listed
        // in the summary.
        var ids = new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05 };
        foreach (var id in ids)
        {
            // All six port rates are zero, which turns the message off on every port.
            var payload = new byte[] { 0xF0, id, 0, 0, 0, 0, 0, 0 };
            yield return Build(ClassCfg, IdCfgMsg, payload);
        }
    }

    /// <summary>
    /// 받는 기계를 UBX 출력으로 바꾸는 명령들. 먼저 CFG-VALSET(RAM)을 보내고, 구형 기계를 위해
    /// CFG-MSG 묶음과 CFG-RATE를 뒤따라 보낸다.
    /// </summary>
    public static IReadOnlyList<UbxConfigCommand> CreateSwitchToUbxCommands(int measurementRateHz = 5)
    {
        // The order matters: VALSET goes first, and the CFG-MSG and CFG-RATE fallbacks follow for
        // receivers that do not accept it.
        return
        [
            new UbxConfigCommand(
                $"UBX-CFG-VALSET (RAM, {AppSettingsLimits.ClampMeasurementRateHz(measurementRateHz)}Hz)",
                UbxValSetBuilder.Build(
                    UbxConfigLayer.Ram,
                    UbxConfigValue.U2(RateMeasKey, AppSettingsLimits.MeasurementIntervalMilliseconds(measurementRateHz)),
                    UbxConfigValue.U2(RateNavKey, NavigationRatio),
                    UbxConfigValue.U1(NavHpPosLlhUsbKey, 1),
                    UbxConfigValue.U1(NavHpPosLlhUart1Key, 1),
                    UbxConfigValue.U1(NavPvtUsbKey, 1),
                    UbxConfigValue.U1(NavPvtUart1Key, 1),
                    UbxConfigValue.U1(NmeaGgaUsbKey, 0),
                    UbxConfigValue.U1(NmeaGgaUart1Key, 0),
                    UbxConfigValue.U1(NmeaGllUsbKey, 0),
                    UbxConfigValue.U1(NmeaGllUart1Key, 0),
                    UbxConfigValue.U1(NmeaGsaUsbKey, 0),
                    UbxConfigValue.U1(NmeaGsaUart1Key, 0),
                    UbxConfigValue.U1(NmeaGsvUsbKey, 0),
                    UbxConfigValue.U1(NmeaGsvUart1Key, 0),
                    UbxConfigValue.U1(NmeaRmcUsbKey, 0),
                    UbxConfigValue.U1(NmeaRmcUart1Key, 0),
                    UbxConfigValue.U1(NmeaVtgUsbKey, 0),
                    UbxConfigValue.U1(NmeaVtgUart1Key, 0)),
                ClassCfg, UbxValSetBuilder.MessageId),
            new UbxConfigCommand(
                "UBX-CFG-MSG (구형 폴백)",
                CreateSwitchToUbxConfigurationSequence(),
                ClassCfg, IdCfgMsg),
            new UbxConfigCommand(
                "UBX-CFG-RATE (구형 폴백)",
                CreateLegacyRate(measurementRateHz),
                ClassCfg, IdCfgRate),
        ];
    }

    /// <summary>
    /// UBX-CFG-RATE: 측정 간격, 풀이 비율, 시각 기준(1)을 담는다.
    /// </summary>
    private static byte[] CreateLegacyRate(int measurementRateHz)
    {
        // CFG-RATE has a 6-byte payload: measurement interval in ms, navigation ratio, and time
        // reference.
        var payload = new byte[6];
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(0, 2), AppSettingsLimits.MeasurementIntervalMilliseconds(measurementRateHz));
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2, 2), NavigationRatio);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(4, 2), 1);
        return Build(ClassCfg, IdCfgRate, payload);
    }

    /// <summary>
    /// NAV-PVT·NAV-HPPOSLLH 켜기와 NMEA 끄기 조각들을 하나로 이어 붙인다.
    /// </summary>
    public static byte[] CreateSwitchToUbxConfigurationSequence()
    {
        // The enable packets come before the disable packets, so UBX output is switched on before
        // NMEA output is cut.
        var parts = new List<byte[]> { CreateEnableNavPvt(), CreateEnableNavHpPosLlh() };
        foreach (var packet in CreateDisableNmeaMessages()) parts.Add(packet);

        // Packets are joined back to back into one buffer, so the receiver gets several frames in
        // one write.
        var combined = new byte[parts.Sum(p => p.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            Buffer.BlockCopy(part, 0, combined, offset, part.Length);
            offset += part.Length;
        }
        return combined;
    }
}
