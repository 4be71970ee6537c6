using System;

namespace DorriRix.Core.Gnss.Usb;

/// <summary>
/// FTDI USB-시리얼 브리지의 SIO 벤더 요청 상수와 보율 계산.
/// 하드웨어와 무관한 순수 값 계산 — 테스트 가능.
/// </summary>
public static class FtdiProtocol
{
    /// <summary>FTDI Vendor ID.</summary>
    public const int VendorId = 0x0403;

    /// <summary>호스트→장치 벤더 요청 형식.</summary>
    public const int RequestTypeOut = 0x40;

    /// <summary>SIO_RESET_REQUEST.</summary>
    public const int RequestReset = 0;

    /// <summary>SIO_MODEM_CTRL_REQUEST.</summary>
    public const int RequestModemControl = 1;

    /// <summary>SIO_SET_FLOW_CTRL_REQUEST.</summary>
    public const int RequestSetFlowControl = 2;

    /// <summary>SIO_SET_BAUDRATE_REQUEST.</summary>
    public const int RequestSetBaudRate = 3;

    /// <summary>SIO_SET_DATA_REQUEST.</summary>
    public const int RequestSetData = 4;

    /// <summary>SIO_SET_LATENCY_TIMER_REQUEST.</summary>
    public const int RequestSetLatencyTimer = 9;

    /// <summary>SIO_RESET_SIO (전체 초기화).</summary>
    public const int ResetAll = 0;

    /// <summary>DTR·RTS 모두 켬 (값 비트 + 마스크 비트).</summary>
    public const int ModemControlDtrRtsOn = 0x0303;

    /// <summary>데이터 8비트·패리티 없음·정지 1비트.</summary>
    public const int Data8N1 = 8;

    /// <summary>수신 패킷마다 앞에 붙는 상태 바이트 수.</summary>
    public const int StatusBytesPerPacket = 2;

    /// <summary>
    /// Base clock times 8, so divisors are counted in eighths of a clock step.
    /// </summary>
    private const int ClockTimesEight = 24000000;   // 3 MHz base clock x 8

    /// <summary>
    /// 보율을 SIO_SET_BAUDRATE 요청의 (wValue, wIndex) 로 환산 — 3MHz 기준 클럭의 1/8 단위 분주비 사용.
    /// </summary>
    /// <returns>
    /// (값, 지표) — 범위를 벗어나거나 실제 보율이 요청과 3% 이상 어긋나면 null.
    /// </returns>
    /// <remarks>
    /// indexCarriesPort 이면 지표의 하위 바이트에 portIndex 를 싣는다.
    /// </remarks>
    public static (int Value, int Index)? ComputeBaudRate(
        int baudRate, int portIndex, bool indexCarriesPort, out int effectiveBaudRate)
    {
        effectiveBaudRate = 0;
        // Rates up to 3,500,000 are accepted. Rates of 2,500,000 and above map to 3,000,000
        // exactly, and rates from 1,750,000 map to 2,000,000.
        if (baudRate <= 0 || baudRate > 3_500_000) return null;

        int divisor;
        int eighths;
        if (baudRate >= 2_500_000) { divisor = 0; eighths = 0; effectiveBaudRate = 3_000_000; }
        else if (baudRate >= 1_750_000) { divisor = 1; eighths = 0; effectiveBaudRate = 2_000_000; }
        else
        {
            // Rounds 24 MHz / baud to the nearest eighth. For 9600, 48,000,000 / 9600 + 1 = 5001,
            // and shifting right by 1 gives 2500. That splits into divisor 312 and eighths 4.
            var scaled = 2L * ClockTimesEight / baudRate + 1 >> 1;   // 8x-scaled divisor, rounded
            eighths = (int)(scaled & 7);                             // fractional eighths
            divisor = (int)(scaled >> 3);
            // The integer divisor has 14 bits, so the maximum is 0x3FFF.
            if (divisor > 0x3FFF) return null;
            var scaledEff = 2L * ClockTimesEight / ((divisor << 3) + eighths);
            // Rate rounded from the divisor actually achieved. For 115200, 208 eighths gives
            // 115385, about 0.16 % high.
            effectiveBaudRate = (int)(scaledEff + 1 >> 1);
        }

        // Reject if the achievable rate is 3% or more off the request.
        if (Math.Abs(1.0 - (double)effectiveBaudRate / baudRate) >= 0.03) return null;

        int value = divisor;
        int index = 0;
        // The eighths are not encoded in order. Eighths 3, 5, 6 and 7 need the extra bit in the
        // index, combined with two bits in the value.
        switch (eighths)
        {
            case 4: value |= 1 << 14; break;   // sub-integer bits 14-15
            case 2: value |= 2 << 14; break;
            case 1: value |= 3 << 14; break;
            case 3: index |= 1; break;       // third sub-integer bit in index
            case 5: value |= 1 << 14; index |= 1; break;
            case 6: value |= 2 << 14; index |= 1; break;
            case 7: value |= 3 << 14; index |= 1; break;
            default: break;                  // eighths 0: no bits
        }
        // With a port, the sub-integer bit moves to the high byte of the index and the port takes
        // the low byte.
        if (indexCarriesPort) index = (index << 8) | (portIndex & 0xFF);
        return (value, index);
    }

    /// <summary>
    /// maxPacketSize 단위 패킷마다 앞의 상태 2바이트를 제거하고 데이터만 버퍼 앞으로 모음.
    /// </summary>
    /// <returns>남은 데이터 바이트 수.</returns>
    public static int StripStatusBytes(Span<byte> buffer, int maxPacketSize)
    {
        // A packet size that cannot hold data beyond the status bytes yields 0 and leaves the
        // buffer untouched.
        if (maxPacketSize <= StatusBytesPerPacket) return 0;
        var kept = 0;
        for (var offset = 0; offset < buffer.Length; offset += maxPacketSize)
        {
            var end = Math.Min(offset + maxPacketSize, buffer.Length);
            var dataOffset = offset + StatusBytesPerPacket;
            // A final partial packet of two bytes or fewer adds nothing.
            if (dataOffset >= end) continue;   // nothing but the status bytes in this packet
            var length = end - dataOffset;
            // Writes never pass the read position, since kept ≤ dataOffset, so compacting in place
            // is fine. With 130 bytes and 64-byte packets, 62 + 62 + 0 = 124 are kept.
            buffer.Slice(dataOffset, length).CopyTo(buffer.Slice(kept));
            kept += length;
        }
        return kept;
    }
}
