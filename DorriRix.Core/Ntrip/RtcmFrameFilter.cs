namespace DorriRix.Core.Ntrip;

/// <summary>
/// RTCM 3 스트림을 프레임(0xD3, 10비트 길이, 본문, CRC-24Q) 단위로 잘라, 메시지 번호가
/// <see cref="AllowedTypes"/> 에 든 프레임만 넘긴다. 소켓 읽기 사이에 잘린 프레임은 다음
/// 읽기까지 모아 온전하게 만든다. 빈 집합이면 아무 프레임도 넘기지 않는다.
/// </summary>
public sealed class RtcmFrameFilter
{
    private const byte Preamble = 0xD3;
    private const int HeaderLength = 3;
    private const int CrcLength = 3;

    private readonly List<byte> _pending = new();
    private readonly HashSet<int> _droppedTypes = new();

    public RtcmFrameFilter(IReadOnlySet<int> allowed)
    {
        AllowedTypes = allowed ?? throw new ArgumentNullException(nameof(allowed));
    }

    public IReadOnlySet<int> AllowedTypes { get; }

    /// <summary>처음 걸러 낸 메시지 번호마다 한 번씩 불린다.</summary>
    public event Action<int>? NewTypeDropped;

    /// <summary>받은 조각을 더하고, 그사이 온전해진 프레임 가운데 통과하는 것만 돌려준다.</summary>
    public byte[] Filter(ReadOnlySpan<byte> data)
    {
        _pending.AddRange(data);
        var output = new List<byte>();
        var start = 0;
        while (true)
        {
            var sync = _pending.IndexOf(Preamble, start);
            if (sync < 0)
            {
                start = _pending.Count;
                break;
            }

            start = sync;
            if (_pending.Count - start < HeaderLength) break;
            if ((_pending[start + 1] & 0xFC) != 0)
            {
                // The six bits after the preamble are reserved as zero: not a frame start.
                start++;
                continue;
            }
            var length = ((_pending[start + 1] & 0x03) << 8) | _pending[start + 2];
            var frameLength = HeaderLength + length + CrcLength;
            if (_pending.Count - start < frameLength) break;

            var frame = _pending.GetRange(start, frameLength).ToArray();
            if (length < 2 || !CrcMatches(frame))
            {
                // 0xD3 이 본문 속 우연한 바이트였다: 한 바이트 넘겨 다시 맞춘다.
                start++;
                continue;
            }

            var type = (frame[3] << 4) | (frame[4] >> 4);
            if (AllowedTypes.Contains(type))
                output.AddRange(frame);
            else if (_droppedTypes.Add(type))
                NewTypeDropped?.Invoke(type);
            start += frameLength;
        }

        _pending.RemoveRange(0, start);
        return output.ToArray();
    }

    private static bool CrcMatches(byte[] frame)
    {
        var bodyLength = frame.Length - CrcLength;
        var expected = (frame[bodyLength] << 16) | (frame[bodyLength + 1] << 8) | frame[bodyLength + 2];
        return Crc24Q(frame.AsSpan(0, bodyLength)) == expected;
    }

    /// <summary>CRC-24Q (다항식 0x1864CFB, 초깃값 0).</summary>
    private static int Crc24Q(ReadOnlySpan<byte> data)
    {
        var crc = 0;
        foreach (var b in data)
        {
            crc ^= b << 16;
            for (var bit = 0; bit < 8; bit++)
            {
                crc <<= 1;
                if ((crc & 0x1000000) != 0) crc ^= 0x1864CFB;
            }
        }
        return crc & 0xFFFFFF;
    }
}
