/*
 * Splits one serial byte stream into position fixes and side results; the stream can mix WitMotion
 * AT replies, NMEA sentences, Unicore binary frames and UBX frames. Feed runs every byte through
 * four independent consumers in turn: a printable-line assembler for AT replies, an NMEA sentence
 * assembler, the Unicore frame parser, and the UBX state machine. One byte may therefore advance
 * several of them. Fixes return from each Feed call in arrival order, while AT replies, console
 * command replies and UBX acknowledgements collect in lists that the Drain methods hand out and
 * empty. Source priority lives in shared state: a recent Unicore fix silences GGA fixes, and an
 * active HPPOSLLH flow silences NAV-PVT fixes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Gnss;
using DorriRix.Core.Gnss.Unicore;
using DorriRix.Core.Gnss.WitMotion;

namespace DorriRix.Core.Gnss.Ubx;

/// <summary>
/// NMEA GGA + UBX + 유니코어 바이너리 통합 상태 머신
/// </summary>
public sealed class GnssStreamParser
{
    /// <summary>
    /// States of the UBX frame reader in the order a frame is read: two sync bytes, four header
    /// bytes (class, id, 16-bit length), the payload, then the two checksum bytes.
    /// </summary>
    private enum UbxState
    {
        HuntSync1,
        HuntSync2,
        ReadHeader,
        ReadPayload,
        ReadChecksumA,
        ReadChecksumB,
    }

    /// <summary>
    /// Largest allowed gap, in milliseconds of iTOW, between an HPPOSLLH message and the cached
    /// NAV-PVT it is merged with.
    /// </summary>
    private const uint MaxEpochSkewMilliseconds = 2000;
    /// <summary>
    /// Number of NAV-PVT messages that may arrive without an HPPOSLLH before NAV-PVT fixes are
    /// emitted again.
    /// </summary>
    private const int HpPosLlhMissTolerance = 3;

    private UbxState _ubxState;
    private byte _ubxClass;
    private byte _ubxId;
    private int _ubxPayloadLength;
    /// <summary>
    /// Counts the four header bytes first, then is reset to zero to count payload bytes.
    /// </summary>
    private int _ubxPayloadBytesRead;
    private byte _ubxCkA;
    private byte _ubxCkB;

    /// <summary>
    /// The most recent NAV-PVT fix and its iTOW, from which HPPOSLLH borrows every field it does
    /// not carry. The shown code never clears it, so a merge depends on the iTOW gap check.
    /// </summary>
    private GnssFix? _lastPvtFix;
    private uint _lastPvtITow;
    private bool _isHpPosLlhActive;
    private int _pvtCountSinceLastHpPosLlh;

    /// <summary>
    /// Both buffers grow when a longer frame arrives and never shrink; _checkBuffer lays out class,
    /// id, length and payload contiguously for the checksum.
    /// </summary>
    private byte[] _ubxPayloadBuffer = new byte[256];
    private byte[] _checkBuffer = new byte[260];
    private readonly StringBuilder _nmeaBuilder = new();
    private readonly List<UbxAckResult> _acks = [];

    /// <summary>
    /// Hands out a copy of the collected AT replies and empties the list, so each reply is returned
    /// once.
    /// </summary>
    public IReadOnlyList<string> DrainAtResponses()
    {
        if (_atResponses.Count == 0) return [];
        var result = _atResponses.ToArray();
        _atResponses.Clear();
        return result;
    }

    private readonly UnicoreBinaryParser _unicore = new();
    private readonly List<string> _commandResponses = [];

    public UnicoreBinaryParser Unicore => _unicore;
    /// <summary>
    /// Returns the "$command," replies gathered by Feed, at most 64 between drains, and clears
    /// them.
    /// </summary>
    public IReadOnlyList<string> DrainCommandResponses()
    {
        if (_commandResponses.Count == 0) return [];
        var result = _commandResponses.ToArray();
        _commandResponses.Clear();
        return result;
    }

    private readonly StringBuilder _lineBuilder = new();
    private readonly List<string> _atResponses = [];
    public string LastRawGga { get; private set; } = "";
    public UbxReceiverVersion? ReceiverVersion { get; private set; }
    public WtrtkStatus? LastWtrtk { get; private set; }
    public int WtrtkCount { get; private set; }

    /// <summary>
    /// 마지막으로 좌표를 낸 샘플이 어느 흐름의 것인가.
    /// </summary>
    public GnssFixSource LastFixSource { get; private set; }

    // 유니코어 BESTNAV 를 받은 뒤 이 시간 동안은 GGA 좌표를 내지 않는다.
    private static readonly TimeSpan UnicoreFixFreshness = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Stopwatch timestamp of the last Unicore fix; zero means none has arrived yet, which the GGA
    /// check treats as not fresh.
    /// </summary>
    private long _lastUnicoreFixTimestamp;

    /// <summary>
    /// Returns the collected UBX ACK/NAK results once each, then empties the list.
    /// </summary>
    public IReadOnlyList<UbxAckResult> DrainAcks()
    {
        if (_acks.Count == 0) return [];
        var result = _acks.ToArray();
        _acks.Clear();
        return result;
    }

    /// <summary>
    /// All assembler state persists between calls, so a chunk may end anywhere inside a frame or
    /// sentence. Returns the fixes completed within this chunk, or an empty list if none.
    /// </summary>
    public List<GnssFix> Feed(ReadOnlySpan<byte> data)
    {
        var fixes = new List<GnssFix>();

        for (int i = 0; i < data.Length; i++)
        {
            byte b = data[i];

            // A line feed closes the AT line. The line is kept only if it is non-empty after
            // trimming, fewer than 64 replies are waiting, and WitMotionProtocol recognises it.
            if (b == (byte)'\n')
            {
                var at = _lineBuilder.ToString().Trim();
                _lineBuilder.Clear();
                if (at.Length > 0 && _atResponses.Count < 64 && WitMotionProtocol.IsAtResponseLine(at))
                    _atResponses.Add(at);
            }
            else if (b is >= 0x20 and <= 0x7E)
            {
                // Printable bytes build the line up to 80 characters, and one more clears it. Any
                // other control byte except CR also clears it, so binary frame bytes break partial
                // lines.
                if (_lineBuilder.Length < 80) _lineBuilder.Append((char)b);
                else _lineBuilder.Clear();
            }
            else if (b != (byte)'\r')
            {
                _lineBuilder.Clear();
            }

            // '$' 를 만나면 조립기를 비운다 — 잡음으로 들어온 '$' 하나가 뒤따라오는 문장을 통째로 버리던 것을 막는다.
            if (b == (byte)'$')
            {
                _nmeaBuilder.Clear();
                _nmeaBuilder.Append('$');
            }
            else if (_nmeaBuilder.Length > 0)
            {
                // Only bytes after a '$' are collected. A line feed ends the sentence, which is
                // then offered to every matching handler below.
                if (b == (byte)'\n')
                {
                    string nmea = _nmeaBuilder.ToString().Trim();
                    _nmeaBuilder.Clear();

                    // 장치가 보낸 응답을 모아 둔다.
                    if (nmea.StartsWith("$command,", StringComparison.OrdinalIgnoreCase) && _commandResponses.Count < 64)
                        _commandResponses.Add(nmea);

                    // WTRTK — WitMotion 상태 문장.
                    if (nmea.StartsWith("$WTRTK,", StringComparison.Ordinal) && WitMotionProtocol.TryParseWtrtk(nmea, out var wt))
                    {
                        LastWtrtk = wt;
                        WtrtkCount++;
                    }

                    // This matches talker IDs that start with G, such as GP or GN, with GGA
                    // anywhere in the sentence.
                    if (nmea.StartsWith("$G", StringComparison.Ordinal) && nmea.Contains("GGA"))
                    {
                        // The raw GGA text is kept even when its fix is suppressed.
                        LastRawGga = nmea;
                        // BESTNAV 가 최근에 들어왔으면 이중 기록보다 BESTNAV 우선.
                        bool unicoreFresh = _lastUnicoreFixTimestamp != 0
                            && Stopwatch.GetElapsedTime(_lastUnicoreFixTimestamp) < UnicoreFixFreshness;
                        // Example: a BESTNAV fix 1.5 s ago leaves unicoreFresh true, so this GGA
                        // yields no fix; 2.5 s after the last one, GGA fixes flow again.
                        if (!unicoreFresh && NmeaGgaParser.TryParse(nmea.AsSpan(), out var fix))
                        {
                            LastFixSource = GnssFixSource.NmeaGga;
                            fixes.Add(fix);
                        }
                    }
                }
                else if (b != (byte)'\r' && _nmeaBuilder.Length < 120)
                {
                    // Sentences are capped at 120 characters. A byte past that clears the builder,
                    // dropping the sentence until the next '$'; a CR is neither stored nor
                    // counted.
                    _nmeaBuilder.Append((char)b);
                }
                else if (_nmeaBuilder.Length >= 120)
                {
                    _nmeaBuilder.Clear();
                }
            }

            // 유니코어 바이너리(BESTNAVB).
            if (_unicore.Feed(b, out var unicoreFix))
            {
                // A completed BESTNAV fix is timestamped so that GGA fixes are held back for
                // UnicoreFixFreshness.
                LastFixSource = GnssFixSource.UnicoreBestNav;
                _lastUnicoreFixTimestamp = Stopwatch.GetTimestamp();
                fixes.Add(unicoreFix);
            }

            // UBX 바이너리 상태 머신
            switch (_ubxState)
            {
                case UbxState.HuntSync1:
                    if (b == UbxPacketBuilder.Sync1) _ubxState = UbxState.HuntSync2;
                    break;
                case UbxState.HuntSync2:
                    if (b == UbxPacketBuilder.Sync2)
                    {
                        _ubxState = UbxState.ReadHeader;
                        _ubxPayloadBytesRead = 0;
                    }
                    else
                    {
                        // On a byte that is not the second sync byte, a repeated first sync byte
                        // keeps waiting for the second; anything else restarts the hunt.
                        _ubxState = b == UbxPacketBuilder.Sync1 ? UbxState.HuntSync2 : UbxState.HuntSync1;
                    }
                    break;
                case UbxState.ReadHeader:
                    // Here the counter indexes header bytes 0 to 3: class, id, then the
                    // little-endian length. Example: length bytes 0x2C, 0x01 give 0x2C | 0x0100 =
                    // 300.
                    if (_ubxPayloadBytesRead == 0) _ubxClass = b;
                    else if (_ubxPayloadBytesRead == 1) _ubxId = b;
                    else if (_ubxPayloadBytesRead == 2) _ubxPayloadLength = b;
                    else if (_ubxPayloadBytesRead == 3)
                    {
                        _ubxPayloadLength |= (b << 8);
                        // Lengths over 1024 drop the frame and hunt for sync again; this break
                        // leaves the switch.
                        if (_ubxPayloadLength < 0 || _ubxPayloadLength > 1024)
                        {
                            _ubxState = UbxState.HuntSync1;
                            break;
                        }
                        if (_ubxPayloadBuffer.Length < _ubxPayloadLength)
                            _ubxPayloadBuffer = new byte[_ubxPayloadLength];
                        _ubxPayloadBytesRead = 0;
                        // A zero-length frame skips the payload state and goes straight to the
                        // checksum.
                        _ubxState = _ubxPayloadLength > 0 ? UbxState.ReadPayload : UbxState.ReadChecksumA;
                        break;
                    }
                    _ubxPayloadBytesRead++;
                    break;
                case UbxState.ReadPayload:
                    _ubxPayloadBuffer[_ubxPayloadBytesRead++] = b;
                    if (_ubxPayloadBytesRead >= _ubxPayloadLength)
                        _ubxState = UbxState.ReadChecksumA;
                    break;
                case UbxState.ReadChecksumA:
                    _ubxCkA = b;
                    _ubxState = UbxState.ReadChecksumB;
                    break;
                case UbxState.ReadChecksumB:
                    _ubxCkB = b;
                    _ubxState = UbxState.HuntSync1;

                    // The checksum covers class, id, length and payload, so they are rebuilt
                    // contiguously in _checkBuffer before calculating.
                    int headerLen = 4;
                    int totalLen = headerLen + _ubxPayloadLength;
                    if (_checkBuffer.Length < totalLen)
                        _checkBuffer = new byte[totalLen];

                    _checkBuffer[0] = _ubxClass;
                    _checkBuffer[1] = _ubxId;
                    _checkBuffer[2] = (byte)(_ubxPayloadLength & 0xFF);
                    _checkBuffer[3] = (byte)((_ubxPayloadLength >> 8) & 0xFF);
                    _ubxPayloadBuffer.AsSpan(0, _ubxPayloadLength).CopyTo(_checkBuffer.AsSpan(4));

                    var (ckA, ckB) = UbxChecksum.Calculate(_checkBuffer.AsSpan(0, totalLen));
                    // Only frames whose checksum matches are dispatched; the rest are logged and
                    // dropped.
                    if (ckA == _ubxCkA && ckB == _ubxCkB)
                    {
                        HandleUbxMessage(_ubxClass, _ubxId, _ubxPayloadBuffer.AsSpan(0, _ubxPayloadLength), fixes);
                    }
                    else
                    {
                        AppLogger.Debug("UBX", $"체크섬 불일치 (Class 0x{_ubxClass:X2}, ID 0x{_ubxId:X2})");
                    }
                    break;
            }
        }

        return fixes;
    }

    // NAV-PVT, NAV-HPPOSLLH, MON-VER, ACK/NAK 처리
    private void HandleUbxMessage(byte messageClass, byte messageId, ReadOnlySpan<byte> payload, List<GnssFix> fixes)
    {
        if (messageClass == UbxNavPvtParser.MessageClass && messageId == UbxNavPvtParser.MessageId)
        {
            // An unparsable NAV-PVT leaves the cached fix and the miss counter untouched.
            if (!UbxNavPvtParser.TryParse(payload, out var pvtFix)) return;

            _lastPvtFix = pvtFix;
            // The iTOW is read from the first four payload bytes so it can be matched against
            // HPPOSLLH.
            _lastPvtITow = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(payload[..4]);
            _pvtCountSinceLastHpPosLlh++;

            // HPPOSLLH 가 흐르는 동안은 NAV-PVT 좌표를 내지 않는다.
            if (_isHpPosLlhActive && _pvtCountSinceLastHpPosLlh <= HpPosLlhMissTolerance) return;

            // Example: with HPPOSLLH active, the 1st to 3rd NAV-PVT after the last HPPOSLLH are
            // held back. The 4th is emitted and clears the active flag.
            if (_isHpPosLlhActive)
            {
                AppLogger.Info("UBX", "HPPOSLLH 가 끊겨 NAV-PVT 좌표로 되돌립니다 (수평 양자화 약 1cm).");
                _isHpPosLlhActive = false;
            }
            LastFixSource = GnssFixSource.UbxNavPvt;
            fixes.Add(pvtFix);
        }
        else if (messageClass == UbxHpPosLlhParser.MessageClass && messageId == UbxHpPosLlhParser.MessageId)
        {
            if (!UbxHpPosLlhParser.TryParse(payload, out var hp)) return;

            if (!_isHpPosLlhActive)
            {
                AppLogger.Info("UBX", "UBX-NAV-HPPOSLLH 수신 시작 — 고정밀 좌표와 수평 오차를 씁니다.");
                _isHpPosLlhActive = true;
            }

            // Any parsed HPPOSLLH resets the miss count, even if it is not merged below.
            _pvtCountSinceLastHpPosLlh = 0;

            // 직전 NAV-PVT 등급을 빌려 온다. 측위 시각이 너무 벌어지면 합치지 않는다.
            if (_lastPvtFix == null)
            {
                AppLogger.Debug("UBX", "HPPOSLLH 가 먼저 왔습니다 — 측위 품질을 알 수 없어 건너뜁니다.");
                return;
            }
            // HPPOSLLH carries its iTOW at payload offset 4, and the absolute difference is
            // compared. Example: NAV-PVT 100000 with HPPOSLLH 101500 differ by 1500 ms and merge;
            // 102500 would differ by 2500 and be skipped.
            uint hpITow = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(4, 4));
            uint diff = hpITow >= _lastPvtITow ? hpITow - _lastPvtITow : _lastPvtITow - hpITow;
            if (diff > MaxEpochSkewMilliseconds)
            {
                AppLogger.Debug("UBX", $"HPPOSLLH 와 NAV-PVT 의 측위 시각이 {diff}ms 벌어져 합치지 않습니다.");
                return;
            }

            LastFixSource = GnssFixSource.UbxNavHpPosLlh;
            // The merged fix keeps the NAV-PVT quality and other fields, taking only position,
            // altitude and horizontal accuracy from HPPOSLLH.
            fixes.Add(_lastPvtFix.Value with
            {
                Position = hp.Position,
                AltitudeMeters = hp.AltitudeMeters,
                HorizontalAccuracyMeters = hp.HorizontalAccuracyMeters
            });
        }
        else if (messageClass == UbxReceiverVersion.MessageClass && messageId == UbxReceiverVersion.MessageId)
        {
            // UBX-MON-VER — 수신기 펌웨어 버전.
            if (UbxReceiverVersion.TryParse(payload, out var ver)) ReceiverVersion = ver;
        }
        else if (messageClass == UbxAckResult.MessageClass)
        {
            // ACK-ACK and ACK-NAK both carry the acknowledged class and id in their first two
            // payload bytes; shorter payloads are ignored.
            if (messageId == UbxAckResult.IdAck || messageId == UbxAckResult.IdNak)
            {
                if (payload.Length >= 2)
                {
                    byte ackedClass = payload[0];
                    byte ackedId = payload[1];
                    bool isAck = messageId == UbxAckResult.IdAck;

                    _acks.Add(new UbxAckResult(ackedClass, ackedId, isAck));
                }
            }
        }
    }
}
