namespace DorriRix.Core.Ntrip;

/// <summary>
/// 실제로 들어온 바이트 수로 NTRIP 수신량을 잽니다.
///
/// 창 안의 첫 도착부터 마지막 도착까지의 평균입니다. 첫 도착은 기준점일 뿐
/// 합산에서 제외합니다. 도착이 하나뿐이면 그 도착부터 지금까지로 잽니다.
/// </summary>
public sealed class ByteRateMeter
{
    private readonly object _gate = new();
    private readonly Queue<(long Ticks, long Bytes)> _arrivals = new();

    /// <summary>이 창 밖의 도착은 관측값으로 보지 않고 버립니다.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(5);

    /// <summary>도착이 하나뿐일 때 잡는 최소 기간입니다.</summary>
    private static readonly TimeSpan MinimumSpan = TimeSpan.FromSeconds(1);

    /// <summary>바이트가 실제로 도착한 시점·세기를 기록합니다. 0 이하로 들어온 값은 무시됩니다.</summary>
    public void Add(DateTime nowUtc, long bytes)
    {
        // Zero and negative counts never enter the window, so they cannot become the baseline.
        if (bytes <= 0) return;

        lock (_gate)
        {
            _arrivals.Enqueue((nowUtc.Ticks, bytes));
            Trim(nowUtc.Ticks);
        }
    }

    /// <summary>
    /// 최근 <see cref="Window"/> 동안의 평균 수신량(바이트/초).
    /// 창 안에 도착이 하나뿐이면 도착부터 nowUtc까지를 잡되, 최소 MinimumSpan으로 잡습니다.
    /// </summary>
    public double BytesPerSecond(DateTime nowUtc)
    {
        lock (_gate)
        {
            // Trimming here too means an idle stream decays to 0 once every arrival is older than
            // Window.
            Trim(nowUtc.Ticks);
            if (_arrivals.Count == 0) return 0;

            long windowStart = 0;
            long windowEnd = 0;
            long totalBytes = 0;
            long baseBytes = 0; // 맨 앞 메시지는 기준점(합산에서 제외)
            bool first = true;
            foreach (var (ticks, b) in _arrivals)
            {
                // The first arrival's bytes arrived before the measured span begins, so they are
                // subtracted; 100 B at t=0 and 200 B at t=2 give 200 / 2 = 100 B/s.
                if (first) { windowStart = ticks; baseBytes = b; first = false; }
                windowEnd = ticks;
                totalBytes += b;
            }

            // 도착이 하나뿐이면 관측할 기간이 없습니다.
            // 그럴 때는 그 도착부터 지금까지의 기간으로 잽니다.
            if (_arrivals.Count == 1)
            {
                // With one arrival, its bytes are counted over at least one second; 500 B arriving
                // 0.2 s ago gives 500 B/s, not 2500.
                var spanSeconds = Math.Max(
                    MinimumSpan.TotalSeconds,
                    (nowUtc.Ticks - windowStart) / (double)TimeSpan.TicksPerSecond);
                return totalBytes / spanSeconds;
            }

            var seconds = (windowEnd - windowStart) / (double)TimeSpan.TicksPerSecond;
            // Several arrivals with the same tick give a zero span and report 0.
            return seconds <= 0
                ? 0
                : (totalBytes - baseBytes) / seconds;
        }
    }

    /// <summary>기록된 도착을 모두 지워 지표를 초기화합니다.</summary>
    public void Reset()
    {
        lock (_gate) _arrivals.Clear();
    }

    private void Trim(long nowTicks)
    {
        long cutoff = nowTicks - Window.Ticks;
        // Arrivals must be added in non-decreasing time order; an older one behind a newer one is
        // not trimmed until the ones ahead of it are.
        while (_arrivals.Count > 0 && _arrivals.Peek().Ticks < cutoff)
            _arrivals.Dequeue();
    }
}
