using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DorriRix.Core.Gnss.WitMotion;

/// <summary>
/// WitMotion 모듈의 AT 응답 라인 수신 채널.
/// 수신 루프가 Post() 로 라인을 넣고, 명령 송신 측이 WaitAsync() 로 조건에 맞는 라인을 기다립니다.
/// </summary>
/// <remarks>
/// Post() 는 수신 루프 스레드에서 호출 — 락 안에서 큐 삽입만 수행하며 최대 64 라인을 유지.<br/>
/// WaitAsync() 는 명령 송신 측 — 20ms 간격으로 큐를 확인.<br/>
/// </remarks>
public sealed class AtResponseChannel
{
    /// <summary>
    /// Guards _lines for both the receiver thread (Post) and the waiting sender (WaitAsync).
    /// </summary>
    private readonly object _gate = new();
    private readonly List<string> _lines = new();

    /// <summary>
    /// 수신 스레드 전용 — 큐에 삽입. 락만 획득 후 바로 복귀.
    /// 64 라인에 도달하면 가장 오래된 라인을 폐기.
    /// </summary>
    public void Post(string line)
    {
        lock (_gate)
        {
            // Keeps the most recent 64 lines. A reply buried under more than 64 later lines is
            // lost.
            if (_lines.Count >= 64) _lines.RemoveAt(0);
            _lines.Add(line);
        }
    }

    /// <summary>
    /// 다음 명령 송신 직전 호출 — 이전에 쌓인 라인 제거.
    /// </summary>
    public void Clear() { lock (_gate) _lines.Clear(); }

    /// <summary>
    /// 큐에서 조건 일치 라인을 찾을 때까지 대기. 시간 초과 시 null.
    /// 20ms 간격으로 다시 확인.
    /// </summary>
    public async Task<string?> WaitAsync(Func<string, bool> match, TimeSpan timeout, CancellationToken token)
    {
        // The queue is scanned before the deadline check, so a line already queued is found even
        // with a zero timeout.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            lock (_gate)
                for (int i = 0; i < _lines.Count; i++)
                    if (match(_lines[i]))
                    {
                        var found = _lines[i];
                        // Unmatched older lines before the hit are dropped too. A later WaitAsync
                        // cannot see a line that arrived before an earlier match.
                        _lines.RemoveRange(0, i + 1); // 찾은 항목까지 폐기 — FIFO 처리
                        return found;
                    }
            if (DateTime.UtcNow >= deadline) return null;
            // Cancellation surfaces here as OperationCanceledException, not as a null result.
            await Task.Delay(20, token).ConfigureAwait(false);
        }
    }
}
