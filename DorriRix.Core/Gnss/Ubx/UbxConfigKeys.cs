/*
 * Holds UBX configuration key IDs as uint constants. They cover the output rates of NAV-PVT,
 * NAV-HPPOSLLH and the NMEA GGA, GLL, GSA, GSV, RMC and VTG messages on the UART1 and USB ports,
 * plus the measurement period and navigation ratio.
 */
namespace DorriRix.Core.Gnss.Ubx;

/// <summary>
/// UBX CFG-VAL* 설정 키. 메시지 출력 비율(UART1/USB)과 측정·항법 주기.
/// </summary>
public static class UbxConfigKeys
{
    /// <summary>
    /// Each USB key is its UART1 counterpart plus 2, for example 0x20910007 and 0x20910009 for
    /// NAV-PVT.
    /// </summary>
    public const uint MsgOutUbxNavPvtUart1 = 0x20910007;
    public const uint MsgOutUbxNavPvtUsb = 0x20910009;
    public const uint MsgOutUbxNavHpPosLlhUart1 = 0x20910034;
    public const uint MsgOutUbxNavHpPosLlhUsb = 0x20910036;
    public const uint MsgOutNmeaGgaUart1 = 0x209100BB;
    public const uint MsgOutNmeaGgaUsb = 0x209100BD;
    public const uint MsgOutNmeaGllUart1 = 0x209100CA;
    public const uint MsgOutNmeaGllUsb = 0x209100CC;
    public const uint MsgOutNmeaGsaUart1 = 0x209100C0;
    public const uint MsgOutNmeaGsaUsb = 0x209100C2;
    public const uint MsgOutNmeaGsvUart1 = 0x209100C5;
    public const uint MsgOutNmeaGsvUsb = 0x209100C7;
    public const uint MsgOutNmeaRmcUart1 = 0x209100AC;
    public const uint MsgOutNmeaRmcUsb = 0x209100AE;
    public const uint MsgOutNmeaVtgUart1 = 0x209100B1;
    public const uint MsgOutNmeaVtgUsb = 0x209100B3;
    public const uint RateMeasurementMilliseconds = 0x30210001;
    public const uint RateNavigationRatio = 0x30210002;
}
