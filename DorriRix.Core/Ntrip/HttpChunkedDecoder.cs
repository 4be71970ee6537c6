/*
 * Decodes a chunked HTTP body incrementally. Feed walks the input byte by byte through a state
 * machine, and its fields persist between calls, so a size line or chunk body split across reads
 * resumes where it stopped. Size digits build up in _sizeValue, and the size line's LF moves that
 * value into _remaining. Data then copies body bytes straight to output, and the CRLF after each
 * chunk resets the size fields for the next chunk. A zero-size chunk leaves the decoder in
 * Trailer, which IsFinished reports. IsChunked is a separate header check for deciding whether the
 * decoder is needed at all.
 */
using System.Text;

namespace DorriRix.Core.Ntrip;

/// <summary>
/// HTTP/1.1 chunked Transfer-Encoding의 본문 디코더 — 스트리밍 상태기.
/// 입력이 어디서 조각나 들어와도 상태를 기억해 청크 본문만 꺼낸다.
/// </summary>
public sealed class HttpChunkedDecoder
{
    /// <summary>
    /// Each state names the byte expected next; Data is the only state that can consume several
    /// bytes in one loop step.
    /// </summary>
    private enum State
    {
        Size,            // 16진수 크기 줄
        SizeLineFeed,    // 크기 줄의 LF
        Data,            // 청크 본문
        DataCarriageReturn,
        DataLineFeed,
        Trailer,         // 크기 0 청크 뒤
    }

    // 한 청크 크기가 비정상적으로 크면 거부한다.
    private const long MaxChunkSize = 1024 * 1024;

    /// <summary>
    /// Starts at Size because a chunked body begins with a size line.
    /// </summary>
    private State _state = State.Size;
    /// <summary>
    /// Body bytes still owed by the current chunk; it is set from _sizeValue once the size line's
    /// LF arrives.
    /// </summary>
    private long _remaining;
    private long _sizeValue;
    /// <summary>
    /// Counts hex digits including leading zeros, which lets an empty size line be told apart from
    /// "0".
    /// </summary>
    private int _sizeDigits;
    /// <summary>
    /// Set by ';' and kept until CR, so chunk-extension bytes are skipped even when they span Feed
    /// calls.
    /// </summary>
    private bool _inExtension;

    public bool IsFinished => _state == State.Trailer;

    /// <summary>
    /// 헤더에 "Transfer-Encoding: chunked"가 있는지 봅니다.
    /// </summary>
    public static bool IsChunked(string header)
    {
        // Splitting on LF and trimming drops the CR of CRLF line ends. The match ignores case and
        // accepts "chunked" anywhere on the line, so "transfer-encoding: gzip, chunked" returns
        // true.
        foreach (var rawLine in header.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.StartsWith("Transfer-Encoding:", StringComparison.OrdinalIgnoreCase) &&
                line.Contains("chunked", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 입력을 먹이며 청크 본문을 output에 쓰고 쓴 바이트 수를 돌려준다.
    /// 마지막 청크에 닿은 뒤의 입력은 소모하지 않는다.
    /// </summary>
    public int Feed(ReadOnlySpan<byte> input, Span<byte> output)
    {
        // written indexes output and index indexes input; they drift apart because framing bytes
        // are consumed without producing output.
        var written = 0;
        var index = 0;
        while (index < input.Length)
        {
            var b = input[index];
            switch (_state)
            {
                case State.Size:
                    index++;
                    // CR is checked before the extension flag, so an extension also ends at CR.
                    if (b == (byte)'\r')
                    {
                        if (_sizeDigits == 0)
                        {
                            throw new InvalidDataException("청크 크기가 비어 있습니다.");
                        }
                        _state = State.SizeLineFeed;
                    }
                    else if (b == (byte)';' || _inExtension)
                    {
                        // chunk-ext — 줄 끝까지 무시한다
                        _inExtension = true;
                    }
                    else if (TryHex(b, out var digit))
                    {
                        // Each hex digit shifts the value left by four bits: "1F" gives 1, then
                        // 0x1F = 31.
                        _sizeValue = (_sizeValue << 4) | (uint)digit;
                        _sizeDigits++;
                        // Leading zeros count toward the eight-digit limit, and the value may not
                        // pass 1 MiB (0x100000), so "100001" throws.
                        if (_sizeDigits > 8 || _sizeValue > MaxChunkSize)
                        {
                            throw new InvalidDataException("청크 크기가 비정상적으로 큽니다.");
                        }
                    }
                    else if (b != (byte)' ')
                    {
                        // Spaces are tolerated anywhere in the size line; any other non-hex byte
                        // is rejected.
                        throw new InvalidDataException("청크 크기 줄에 16진수가 아닌 글자가 있습니다.");
                    }
                    break;

                case State.SizeLineFeed:
                    index++;
                    if (b != (byte)'\n')
                    {
                        throw new InvalidDataException("청크 크기 줄이 줄바꿈으로 끝나지 않습니다.");
                    }
                    _remaining = _sizeValue;
                    // Size 0 marks the last chunk; no CRLF is read after it, and the decoder
                    // simply stops in Trailer.
                    _state = _remaining == 0 ? State.Trailer : State.Data;
                    break;

                case State.Data:
                {
                    // Copies as much of the chunk as this input holds; output must have room for
                    // every body byte in input, or CopyTo throws.
                    var take = (int)Math.Min(_remaining, input.Length - index);
                    input.Slice(index, take).CopyTo(output.Slice(written));
                    written += take;
                    index += take;
                    _remaining -= take;
                    if (_remaining == 0)
                    {
                        _state = State.DataCarriageReturn;
                    }
                    break;
                }

                case State.DataCarriageReturn:
                    index++;
                    if (b != (byte)'\r')
                    {
                        throw new InvalidDataException("청크 데이터 뒤에 줄바꿈이 없습니다.");
                    }
                    _state = State.DataLineFeed;
                    break;

                case State.DataLineFeed:
                    index++;
                    if (b != (byte)'\n')
                    {
                        throw new InvalidDataException("청크 데이터 뒤 줄바꿈이 어긋났습니다.");
                    }
                    // Clears the size, digit count and extension flag; without this the next size
                    // line would append to the previous value.
                    _sizeValue = 0;
                    _sizeDigits = 0;
                    _inExtension = false;
                    _state = State.Size;
                    break;

                // Returns without advancing index, so the trailer and everything after it stay in
                // the input.
                default:
                    // Trailer — 이어지는 바이트는 소모하지 않는다.
                    return written;
            }
        }
        return written;
    }

    private static bool TryHex(byte b, out int digit)
    {
        // -1 marks a non-hex byte; both letter cases are accepted.
        digit = b switch
        {
            >= (byte)'0' and <= (byte)'9' => b - (byte)'0',
            >= (byte)'a' and <= (byte)'f' => b - (byte)'a' + 10,
            >= (byte)'A' and <= (byte)'F' => b - (byte)'A' + 10,
            _ => -1,
        };
        return digit >= 0;
    }
}
