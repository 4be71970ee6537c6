using System;
using System.Threading;
using System.Threading.Tasks;
using DorriRix.Core.Diagnostics;

namespace DorriRix.Core.Gnss.WitMotion;

/// <summary>
/// WT901BLE_RTK rover(RTCM 보정) 입력 활성화 — AT 명령 대화로 rover 입력을 연다.
/// </summary>
/// <remarks>
/// └─ EnableAsync
///    ├─ ① CFG 진입 → ② GETROVER? 확인 → ③ OPEN ROVER(필요 시) → ④ 항상 EXIT 복귀.
///    ├─ 각 응답 대기는 개별 타임아웃.
///    ├─ GETROVER? 응답은 짧은 선택 타임아웃으로 대기.
///    └─ 취소는 로그 없이 false, 그 밖의 예외는 경고 로그 후 false.
/// </remarks>
public sealed class WitMotionRoverEnabler
{
    private static readonly TimeSpan DefaultStepTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan OptionalReplyTimeout = TimeSpan.FromMilliseconds(500);

    private readonly Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> _write;
    private readonly AtResponseChannel _channel;
    private readonly TimeSpan _stepTimeout;
    private readonly TimeSpan _optionalTimeout;

    /// <summary>write(bytes, ct) — 모듈로 명령 바이트를 보내는 함수.</summary>
    public WitMotionRoverEnabler(Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> write,
                                 AtResponseChannel channel,
                                 TimeSpan? stepTimeout = null)
    {
        _write = write;
        _channel = channel;
        _stepTimeout = stepTimeout ?? DefaultStepTimeout;
        // The optional wait is the shorter of the step timeout and 500 ms. A 200 ms step timeout
        // gives 200 ms here.
        _optionalTimeout = _stepTimeout < OptionalReplyTimeout ? _stepTimeout : OptionalReplyTimeout;
    }

    /// <summary>
    /// CFG 진입 → rover 확인 → 필요 시 OPEN → 항상 AT+EXIT.
    /// rover 입력이 이미 열려 있거나 열기에 성공하면 true.
    /// </summary>
    public async Task<bool> EnableAsync(CancellationToken token)
    {
        try
        {
            // Stale lines are dropped first so that an old +CFG cannot satisfy the wait below.
            _channel.Clear();
            await _write(WitMotionProtocol.EnterConfig(), token).ConfigureAwait(false);
            var cfg = await _channel.WaitAsync(l => l.StartsWith("+CFG", StringComparison.Ordinal), _stepTimeout, token).ConfigureAwait(false);
            AppLogger.Info("GNSS", "WitMotion AT+CFG 응답: " + (cfg ?? "(없음)"));
            // Without a +CFG reply, no further command is sent. ExitAsync still runs in finally.
            if (cfg is null)
            {
                AppLogger.Warn("GNSS", "WitMotion 설정 모드에 들어가지 못했습니다 — AT+OPEN ROVER 는 보내지 않습니다.");
                return false;
            }

            await _write(WitMotionProtocol.QueryRover(), token).ConfigureAwait(false);
            var rover = await _channel.WaitAsync(l => l.StartsWith("+GETROVER=", StringComparison.Ordinal), _optionalTimeout, token).ConfigureAwait(false);
            AppLogger.Info("GNSS", "WitMotion AT+GETROVER? 응답: " + (rover ?? "(없음)"));
            // Only an exact "+GETROVER=1" skips the open. A missing reply or any other value falls
            // through to AT+OPEN ROVER.
            if (rover == "+GETROVER=1")
                return true;

            await _write(WitMotionProtocol.OpenRover(), token).ConfigureAwait(false);
            // Matches by substring, so the ack is accepted even with a prefix on the line.
            var open = await _channel.WaitAsync(l => l.Contains("ROVER OPEN OK", StringComparison.Ordinal), _stepTimeout, token).ConfigureAwait(false);
            AppLogger.Info("GNSS", "WitMotion AT+OPEN ROVER 응답: " + (open ?? "(없음)"));

            return open is not null;
        }
        catch (OperationCanceledException)
        {
            return false; // 취소 — 호출부가 처리
        }
        catch (Exception ex)
        {
            AppLogger.Warn("GNSS", "WitMotion 설정 중 오류: " + ex.Message);
            return false;
        }
        finally
        {
            // Runs after every outcome, including cancellation, so the module is never left in
            // configuration mode by this method.
            await ExitAsync().ConfigureAwait(false);
        }
    }

    private async Task ExitAsync()
    {
        try
        {
            // Uses its own token because the caller's token may already be cancelled. The limit is
            // twice the step timeout, 4 s by default.
            using var cts = new CancellationTokenSource(_stepTimeout + _stepTimeout);
            await _write(WitMotionProtocol.ExitConfig(), cts.Token).ConfigureAwait(false);
            // +EXIT 응답이 오지 않을 수 있으므로 짧은 타임아웃으로만 기다린다.
            var exit = await _channel.WaitAsync(l => l.StartsWith("+EXIT", StringComparison.Ordinal), _optionalTimeout, cts.Token).ConfigureAwait(false);
            AppLogger.Info("GNSS", "WitMotion AT+EXIT 응답: " + (exit ?? "(없음 — 이 펌웨어는 +EXIT 를 보내지 않는다. 출력이 다시 나오는지로 확인)"));
        }
        catch (Exception ex)
        {
            AppLogger.Warn("GNSS", "WitMotion AT+EXIT 전송 실패: " + ex.Message);
        }
    }
}
