using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorriRix.Abstractions.Gnss;
using DorriRix.Abstractions.Ntrip;
using DorriRix.Core.Diagnostics;

namespace DorriRix.Core.Ntrip;

/// <summary>
/// NTRIP 1.0/2.0 클라이언트. 캐스터에 GET 요청, RTCM 스트림을 GNSS 링크로 전달하고 GGA를 주기적으로 올림.
/// </summary>
public sealed class NtripClient : IAsyncDisposable
{
    private TcpClient? _tcpClient;
    private NetworkStream? _stream;
    private CancellationTokenSource? _cts;
    private Task? _workerTask;
    /// <summary>Start 마다 하나 늘어난다. 멈춘 뒤 아직 정리 중인 이전 작업이 새 세션의 상태를 덮지 않게 한다.</summary>
    private int _sessionNumber;
    private bool _disposed;
    private NtripConnectionState _state = NtripConnectionState.Disconnected;
    private long _bytesReceived;

    /// <summary>
    /// Caps the reconnect wait; ComputeBackoff also caps the exponent at 10, so 2^10 = 1024 s never
    /// reaches past this 30 s limit.
    /// </summary>
    private const double MaxBackoffSeconds = 30;

    /// <summary>
    /// Volatile because the setter runs on the caller's thread while the receive loop reads it on
    /// the worker; the loop compares the set by reference, so assign a new set instead of mutating
    /// one in place.
    /// </summary>
    private volatile IReadOnlySet<int>? _receiverRtcmTypes;

    /// <summary>이 시간 동안 캐스터에서 한 바이트도 오지 않으면 연결이 끊긴 것으로 본다.</summary>
    public TimeSpan StallTimeout
    {
        get;
        set;
    } = TimeSpan.FromSeconds(30);

    public TimeSpan HandshakeTimeout
    {
        get;
        set;
    } = TimeSpan.FromSeconds(15);

    public NtripConnectionState State
    {
        get => _state;
        private set
        {
            if (_state != value)
            {
                _state = value;
                StateChanged?.Invoke(this, value);
            }
        }
    }

    /// <summary>
    /// Read through Interlocked because the worker adds with Interlocked.Add while other threads
    /// poll this 64-bit counter.
    /// </summary>
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    /// <summary>지금 이 순간 흘러오는 바이트 속도(B/s).</summary>
    public double BytesPerSecond => _rate.BytesPerSecond(DateTime.UtcNow);

    public bool HasSentGga { get; private set; }

    private readonly DorriRix.Core.Ntrip.ByteRateMeter _rate = new DorriRix.Core.Ntrip.ByteRateMeter();

    private void AccumulateRate(int bytes) => _rate.Add(DateTime.UtcNow, bytes);
    private void ResetRate() => _rate.Reset();

    private long _lastRtcmTicks;
    /// <summary>
    /// Zero ticks means nothing has arrived since Start, and that is reported as DateTime.MinValue,
    /// not as year one in UTC.
    /// </summary>
    public DateTime LastRtcmTime
    {
        get
        {
            var ticks = Interlocked.Read(ref _lastRtcmTicks);
            return ticks == 0 ? DateTime.MinValue : new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    public string? LastError { get; private set; }

    public event EventHandler<NtripConnectionState>? StateChanged;
    public event EventHandler<string>? ErrorOccurred;

    /// <summary>
    /// 이 수신기가 실제로 읽는 RTCM 메시지 번호. 주어지지 않으면 한 줄도 거르지 않는다.
    /// 받을 수 없는 메시지는 수신기로 넘기기 전에 여기서 거른다.
    /// </summary>
    public IReadOnlySet<int>? ReceiverRtcmTypes
    {
        get => _receiverRtcmTypes;
        set => _receiverRtcmTypes = value;
    }

    /// <summary>
    /// NTRIP 서버에 연결을 시작합니다.
    /// </summary>
    public void Start(NtripConfig config, IGnssLink? gnssLink, Func<string?> getLatestGga)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // 이미 실행 중이면 종료
        Stop();

        LastError = null;
        const string cat = "NTRIP";
        var userDesc = string.IsNullOrEmpty(config.Username) ? "(익명)" : config.Username;
        AppLogger.Info(cat, $"NTRIP 클라이언트 시작: {config.Host}:{config.Port} (Mount: {config.MountPoint}, User: {userDesc})");

        // Cleared so that health checks don't read the previous session's timestamp as fresh data.
        Interlocked.Exchange(ref _lastRtcmTicks, 0);

        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var session = Interlocked.Increment(ref _sessionNumber);
        _workerTask = Task.Run(() => RunLoopAsync(config, gnssLink, getLatestGga, session, token), token);
    }

    /// <summary>
    /// NTRIP 연결 및 백그라운드 작업을 중지합니다.
    /// </summary>
    public void Stop()
    {
        // Stop is also called from Start and DisposeAsync, so it must work when nothing is
        // running; _cts is null in that case.
        ResetRate();
        HasSentGga = false;
        if (_cts != null)
        {
            try
            {
                _cts.Cancel();
                _cts.Dispose();
            }
            catch { /* ignore */ }
            _cts = null;
        }

        CleanupSocket();

        // The worker may still be unwinding and can set State after this line; RunLoopAsync only
        // keeps Failed and otherwise ends at Disconnected, unless a newer Start has begun a session.
        State = NtripConnectionState.Disconnected;
        const string cat = "NTRIP";
        AppLogger.Info(cat, "NTRIP 클라이언트 중지됨");
    }

    // ──────────────────────── Worker Loop ────────────────────────

    private async Task RunLoopAsync(
        NtripConfig config,
        IGnssLink? gnssLink,
        Func<string?> getLatestGga,
        int session,
        CancellationToken cancellationToken)
    {
        const string cat = "NTRIP";
        var hasEverStreamed = false;  // 한 번이라도 스트리밍에 성공했는지
        var reconnectAttempt = 0;
        // This worker's own socket: after Stop, a new Start may already hold _tcpClient, which this
        // worker must not close while it unwinds.
        TcpClient? socket = null;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Reconnecting rather than Connecting once any session has streamed, so the UI can
                // tell a first attempt from a recovery.
                State = hasEverStreamed ? NtripConnectionState.Reconnecting : NtripConnectionState.Connecting;

                AppLogger.Info(cat, $"캐스터 접속 시도 중: {config.Host}:{config.Port}...");

                var client = new TcpClient();
                // 취소되면 소켓을 닫아 진행 중인 작업을 그 자리에서 깬다.
                using var connectGuard = cancellationToken.Register(() => client.Close());
                try
                {
                    await WithTimeoutAsync(
                        async ct => { await client.ConnectAsync(config.Host, config.Port, ct).ConfigureAwait(false); return true; },
                        HandshakeTimeout, cancellationToken, "캐스터 접속").ConfigureAwait(false);
                }
                catch
                {
                    // On a failed or timed-out connect the client was never stored in socket, so
                    // ReleaseSocket would not free it; it is freed here.
                    client.Dispose();
                    throw;
                }
                var stream = client.GetStream();
                _tcpClient = client;
                _stream = stream;
                socket = client;

                // ── HTTP GET 요청 조립 전송 ──
                string mount = config.MountPoint.TrimStart('/');
                var reqBytes = BuildRequest(config, mount);
                await stream.WriteAsync(reqBytes, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);

                // ── 응답 헤더 수신 및 파싱 ──
                var headerResponse = await WithTimeoutAsync(
                    ct => ReadHeaderAsync(stream, ct), HandshakeTimeout, cancellationToken, "캐스터 응답 헤더").ConfigureAwait(false);
                // Stop closes the socket, which ends the header read early with whatever had arrived.
                cancellationToken.ThrowIfCancellationRequested();
                // 진단 로그에는 첫 줄만 남긴다 — SOURCETABLE처럼 수십 줄짜리 본문은 헤더 너머에 있고,
                // 로그에 통째로 넣으면 어느 줄이 진짜 응답인지 이어 붙은 글자 더미에 묻혀 보이지 않는다.
                var statusLine = headerResponse.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
                              ?? headerResponse.Trim();
                AppLogger.Info(cat, "캐스터 응답 수신: " + statusLine);

                // Success is either an NTRIP 1.0 "ICY 200" or an HTTP "200 OK" that is not a
                // source table; a 200 carrying SOURCETABLE means the mount point was not found.
                var responseUpper = headerResponse.ToUpperInvariant();
                if (!responseUpper.StartsWith("ICY 200") && !(headerResponse.Contains("200 OK", StringComparison.OrdinalIgnoreCase) && !responseUpper.Contains("SOURCETABLE")))
                {
                    string error;
                    // 혼잡·서버 오류·빈 응답은 잠시 뒤 다시 붙으면 풀릴 수 있다.
                    var retryable = false;
                    if (responseUpper.Contains("SOURCETABLE") || responseUpper.Contains("404 NOT FOUND"))
                    {
                        error = $"마운트포인트 '{mount}'를 찾을 수 없습니다 (SOURCETABLE 수신)";
                    }
                    else if (responseUpper.Contains("401") || responseUpper.Contains("403") || responseUpper.Contains("UNAUTHORIZED"))
                    {
                        // 재시도해도 같다 — 사람이 고쳐야 하는 것을 알려준다. 계정을 넣지 않고 붙는 캐스터도 있으니(공개 캐스터) 익명의 경우도 말해 준다.
                        var who = string.IsNullOrWhiteSpace(config.Username) ? "(익명)" : config.Username.Trim();
                        error = $"NTRIP 아이디 또는 비밀번호가 맞지 않습니다 (캐스터가 '{who}' 계정을 거절했습니다)";
                    }
                    else if (responseUpper.Contains("503") || responseUpper.Contains("BUSY"))
                    {
                        error = "캐스터가 접속을 거부했습니다 (동시 접속 수 초과 또는 서버 혼잡)";
                        retryable = true;
                    }
                    else
                    {
                        error = "NTRIP 캐스터 오류: " + statusLine;
                        retryable = true;
                    }

                    if (retryable && hasEverStreamed)
                    {
                        // 재접속 중이면 아래 catch 가 다른 통신 오류처럼 기다렸다가 다시 붙는다.
                        throw new IOException(error);
                    }

                    LastError = error;
                    AppLogger.Error(cat, error);
                    ErrorOccurred?.Invoke(this, error);
                    State = NtripConnectionState.Failed;
                    ReleaseSocket(socket);
                    // Leaves the loop with State still Failed, so the final line of RunLoopAsync
                    // does not overwrite it with Disconnected.
                    break; // 인증/존재 오류와 첫 접속의 거절은 재시도하지 않는다
                }

                // 청크 전송 여부는 상태 줄이 아니라 헤더에 나온다.
                var chunked = HttpChunkedDecoder.IsChunked(headerResponse);
                if (chunked)
                {
                    AppLogger.Info(cat, "캐스터가 청크 전송(Transfer-Encoding: chunked)으로 보냅니다 — 청크 머리를 벗겨 본문만 수신기로 넘깁니다.");
                }

                State = NtripConnectionState.Streaming;
                ResetRate();
                // 이 연결에서 GGA를 실제로 올렸는지는 아직 모른다.
                HasSentGga = false;
                hasEverStreamed = true;
                // Marks the counter at the start of this session so the finally block can tell
                // whether this session delivered any data.
                var sessionStartBytes = BytesReceived;

                AppLogger.Info(cat, "RTCM 보정정보 스트리밍 연결 수립 완료 (마운트: " + mount + ")");

                // ─── GGA 주기 송출 태스크 ───
                using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var ggaTask = Task.Run(() => UploadGgaLoopAsync(stream, getLatestGga, sessionCts.Token), sessionCts.Token);
                Exception? ggaFault = null;
                // Runs only when GGA upload faults. It cancels the session so the RTCM read stops
                // instead of waiting on a socket whose writes fail. ggaFault is set before that
                // cancel, which the catch filter below depends on.
                _ = ggaTask.ContinueWith(
                    task =>
                    {
                        ggaFault = task.Exception;
                        try
                        {
                            // The continuation can run after the using block has disposed
                            // sessionCts.
                            sessionCts.Cancel();
                        }
                        catch (ObjectDisposedException) { /* 이미 끝난 세션이다. */ }
                    },
                    System.Threading.CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);

                // ─── RTCM 보정 메시지 연속 수신 루프 ───
                try
                {
                    try
                    {
                        await ReceiveRtcmLoopAsync(stream, gnssLink, chunked, sessionCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && ggaFault != null)
                    {
                        // GGA 송출이 죽은 것이지 사용자가 끊은 것이 아니다.
                        throw new IOException("GGA 를 캐스터로 올리지 못했습니다: " + ggaFault.GetBaseException().Message, ggaFault);
                    }
                }
                finally
                {
                    // 이 세션에서 보정을 한 바이트라도 받았을 때만 재시도 횟수를 되돌린다.
                    if (BytesReceived > sessionStartBytes)
                    {
                        reconnectAttempt = 0;
                    }

                    sessionCts.Cancel();
                    try
                    {
                        // Waits for the upload task to end before the socket is cleaned up, so it
                        // never writes to a disposed stream.
                        await ggaTask.ConfigureAwait(false);
                    }
                    catch { /* 송출 태스크는 세션과 운명을 같이한다. */ }
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException || cancellationToken.IsCancellationRequested)
            {
                // After Stop, the closed socket fails reads with other exceptions too; none of
                // them is an error to report.
                break; // 정상 종료
            }
            catch (Exception ex)
            {
                // 서버 주소 오류(DNS 해석 실패)는 구체적인 안내로 치환합니다.
                var isDnsError = ex is SocketException se && (
                    se.SocketErrorCode == SocketError.HostNotFound ||
                    se.SocketErrorCode == SocketError.TryAgain ||
                    se.SocketErrorCode == SocketError.NoData);

                var errorMsg = isDnsError
                    ? $"NTRIP 서버 주소를 찾지 못했습니다. 주소 오타이거나 인터넷(LTE)이 연결되지 않았습니다. ({ex.Message})"
                    : $"NTRIP 통신 오류: {ex.Message}";

                LastError = errorMsg;

                // A failure before the first stream (bad host, timeout, refused) is treated as a
                // settings problem and is not retried; after any streaming, errors lead to a
                // reconnect.
                if (!hasEverStreamed)
                {
                    // 연결조차 한 번도 못 맺음 — 끝낸다.
                    AppLogger.Error(cat, errorMsg, ex);
                    ErrorOccurred?.Invoke(this, errorMsg);
                    State = NtripConnectionState.Failed;
                    ReleaseSocket(socket);
                    return;
                }

                AppLogger.Warn(cat, errorMsg + " — 재접속을 시도합니다.");
            }

            ReleaseSocket(socket);

            if (cancellationToken.IsCancellationRequested) break;

            // ── 재접속 대기 (Exponential Backoff) ──
            reconnectAttempt++;

            var delay = ComputeBackoff(reconnectAttempt);
            State = NtripConnectionState.Reconnecting;
            AppLogger.Info(cat, $"{delay.TotalSeconds:F0}초 후 재접속합니다 (시도 {reconnectAttempt}회).");

            try
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        ReleaseSocket(socket);
        if (State != NtripConnectionState.Failed && session == Volatile.Read(ref _sessionNumber))
        {
            State = NtripConnectionState.Disconnected;
        }
    }

    /// <summary>지수 백오프 — 1 → 2 → 4 → ... 최대 30초.</summary>
    private static TimeSpan ComputeBackoff(int attempt)
    {
        // Examples: attempt 1 gives 2^0 = 1 s, attempt 3 gives 4 s, attempt 6 gives min(30, 32) =
        // 30 s. Later attempts stay at 30 s.
        return TimeSpan.FromSeconds(Math.Min(MaxBackoffSeconds, Math.Pow(2, Math.Min(attempt - 1, 10))));
    }

    private static readonly TimeSpan NoFixRetryPeriod = TimeSpan.FromSeconds(1);

    /// <summary>
    /// 측위 해가 없어 GGA를 한 번도 올리지 못한 채 이만큼 지나면 경고를 남긴다.
    /// </summary>
    private static readonly TimeSpan MissingFixWarnAfter = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan GgaUploadPeriod = TimeSpan.FromSeconds(5);

    /// <summary>
    /// 최신 GGA를 주기적으로 캐스터로 전송합니다.
    /// </summary>
    private async Task UploadGgaLoopAsync(NetworkStream stream, Func<string?> getLatestGga, CancellationToken token)
    {
        const string cat = "NTRIP";
        var hasSentOnce = false;
        var waitingSince = DateTime.UtcNow;
        var hasWarnedAboutMissingFix = false;
        while (!token.IsCancellationRequested)
        {
            // getLatestGga is called on the upload thread every 1 to 5 s, so it must be safe to
            // call from there.
            var gga = getLatestGga();
            if (string.IsNullOrWhiteSpace(gga))
            {
                // 측위가 잡히기 전에는 GGA를 만들 수 없다.
                if (!hasSentOnce
                    && !hasWarnedAboutMissingFix
                    && DateTime.UtcNow - waitingSince >= MissingFixWarnAfter)
                {
                    hasWarnedAboutMissingFix = true;
                    AppLogger.Warn(cat, "측위 해가 없어 캐스터에 GGA 를 올리지 못하고 있습니다 — RTK 보정은 GGA 이후에 시작됩니다.");
                }

                await Task.Delay(NoFixRetryPeriod, token).ConfigureAwait(false);
                continue;
            }

            // NMEA sentences end in CRLF; the caster reads one line per GGA.
            var line = gga + "\r\n";
            var bytes = Encoding.ASCII.GetBytes(line);
            await stream.WriteAsync(bytes, token).ConfigureAwait(false);
            await stream.FlushAsync(token).ConfigureAwait(false);

            if (!hasSentOnce)
            {
                hasSentOnce = true;
                // Read by the receive loop's stall check, which only treats silence as a dead link
                // once a position has been sent.
                HasSentGga = true;
                AppLogger.Info(cat, "첫 GGA 를 캐스터로 올렸습니다: " + gga.Trim());
            }
            else
            {
                AppLogger.Debug(cat, "GGA 갱신 전송: " + gga.Trim());
            }

            await Task.Delay(GgaUploadPeriod, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// RTCM 보정 바이너리 데이터를 수신하여 GNSS 수신기로 릴레이합니다.
    /// </summary>
    private async Task ReceiveRtcmLoopAsync(NetworkStream stream, IGnssLink? gnssLink, bool chunked, CancellationToken token)
    {
        const string cat = "NTRIP";
        // buffer: 캐스터가 보내는 대로 받는 곳(청크 머리가 섞여 들어온다).
        // body: 청크 머리를 벗겨 낸 본문 — 수신기는 이쪽만 받는다.
        var buffer = new byte[4096];
        var body = new byte[4096];
        var decoder = chunked ? new HttpChunkedDecoder() : null;
        long sessionBytes = 0;
        // 아직 한 바이트도 받지 않았다.
        var receivedAny = false;

        // 수신기가 읽지 못하는 RTCM 은 수신기로 넘기기 전에 거른다.
        RtcmFrameFilter? filter = null;

        // 읽기에 시간을 걸어 StallTimeout 동안 아무것도 오지 않으면 이 연결은 죽은 것으로 보고 재접속으로 보낸다.
        Task<int>? pendingRead = null;

        while (!token.IsCancellationRequested)
        {
            if (pendingRead is null)
            {
                // A read that outlasts the stall wait is not cancelled; it is reused on the next
                // pass, because cancelling a socket read can leave the stream unusable.
                pendingRead = stream.ReadAsync(buffer.AsMemory(), token).AsTask();
                // 버려진 읽기의 실패가 관찰되지 않은 예외로 남지 않게 한다.
                _ = pendingRead.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
            }

            using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            var stallTask = Task.Delay(StallTimeout, waitCts.Token);
            var completed = await Task.WhenAny(pendingRead, stallTask).ConfigureAwait(false);
            // Stops the delay timer of this pass so one timer does not pile up each time a read
            // completes.
            waitCts.Cancel();

            if (!ReferenceEquals(completed, pendingRead))
            {
                token.ThrowIfCancellationRequested();

                // GGA 를 올렸거나 한 바이트라도 받은 연결이 조용해졌으면 끊긴 것으로 본다.
                if (HasSentGga || receivedAny)
                {
                    throw new IOException($"보정정보가 {StallTimeout.TotalSeconds:0}초째 오지 않습니다 — 연결이 끊긴 것으로 보고 다시 붙습니다.");
                }

                continue;
            }

            var bytesRead = await pendingRead.ConfigureAwait(false);
            pendingRead = null;

            receivedAny |= bytesRead > 0;

            if (bytesRead == 0)
            {
                AppLogger.Warn(cat, "캐스터와의 통신 스트림이 종료되었습니다(EOF).");
                break;
            }

            Interlocked.Add(ref _bytesReceived, bytesRead);
            AccumulateRate(bytesRead);
            sessionBytes += bytesRead;
            Interlocked.Exchange(ref _lastRtcmTicks, DateTime.UtcNow.Ticks);

            // Logs about once per 100 KB received, counted per session, while the figure shown is
            // the running total.
            if (sessionBytes >= 102400)
            {
                AppLogger.Info(cat, $"RTCM 보정정보 누적 수신: {BytesReceived / 1024:N0} KB");
                sessionBytes = 0;
            }

            var toWrite = bytesRead;
            if (decoder is not null)
            {
                // With chunked transfer, only the body bytes go to the receiver; a read holding
                // only chunk headers gives 0 and nothing is written.
                toWrite = decoder.Feed(buffer.AsSpan(0, bytesRead), body);
                if (decoder.IsFinished)
                {
                    // 캐스터가 스트림을 끝냈다 — 재접속한다.
                    AppLogger.Warn(cat, "캐스터가 마지막 청크를 보내 스트림을 마쳤습니다.");
                    break;
                }
            }

            if (toWrite > 0 && gnssLink is not null && gnssLink.IsOpen)
            {
                System.ReadOnlyMemory<byte> payload = (decoder is not null ? body : buffer).AsMemory(0, toWrite);
                var allowed = this._receiverRtcmTypes;
                if (allowed is null)
                {
                    filter = null;
                }
                else
                {
                    // 처음 보는 걸러진 번호를 로그에 한 번 남긴다.
                    if (filter is null || !ReferenceEquals(filter.AllowedTypes, allowed))
                    {
                        filter = new RtcmFrameFilter(allowed);
                        filter.NewTypeDropped += type => AppLogger.Info(cat, $"수신기가 쓰지 못하는 RTCM {type} 을 걸러 넘기지 않습니다.");
                        AppLogger.Info(cat, "수신기가 받는 RTCM 만 골라 넘깁니다(M8 세대).");
                    }

                    payload = filter.Filter(payload.Span);
                }

                if (payload.Length > 0)
                {
                    await gnssLink.WriteAsync(payload, token).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// 캐스터에 보낼 GET 요청. 마운트포인트 스트림과 소스테이블(빈 경로)이 같은 머리를 쓴다.
    /// </summary>
    internal static byte[] BuildRequest(NtripConfig config, string path)
    {
        var sb = new StringBuilder();
        sb.Append($"GET /{path} HTTP/1.1\r\n");
        sb.Append($"Host: {config.Host}:{config.Port}\r\n");
        sb.Append($"Ntrip-Version: Ntrip/2.0\r\n");
        sb.Append($"User-Agent: NTRIP DorriRix/1.0\r\n");

        // Basic 인증
        if (!string.IsNullOrWhiteSpace(config.Username))
        {
            var authStr = config.Username.Trim() + ":" + config.Password;
            var authBytes = Encoding.UTF8.GetBytes(authStr);
            var base64 = Convert.ToBase64String(authBytes);
            sb.Append($"Authorization: Basic {base64}\r\n");
        }

        // Connection: close asks the caster not to keep the socket alive; every reconnect
        // opens a fresh TcpClient.
        sb.Append("Connection: close\r\n\r\n");

        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>
    /// TCPClient 연결 핸드셰이크 및 캐스터 응답 대기를 Timeout 지연 시간 제한과 묶어 무한 지연을 방지합니다.
    /// </summary>
    internal static async Task<T> WithTimeoutAsync<T>(Func<CancellationToken, Task<T>> operation, TimeSpan timeout, CancellationToken token, string what)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        linked.CancelAfter(timeout);
        try
        {
            // The linked token ends both on the caller's cancel and on the timeout; the filter
            // below turns only the timeout into a TimeoutException.
            return await operation(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException($"{what}: {timeout.TotalSeconds:0}초 안에 답이 없습니다.");
        }
    }

    /// <summary>
    /// 헤더 전체(\r\n\r\n)를 한 번에 읽어내는 방식은 본문이 이미 버퍼링됐을 때
    /// 첫 청크를 헤더 버퍼에 직접 삼켜버립니다.
    /// 헤더 경계(\r\n\r\n, NTRIP 1.0 의 "ICY 200 OK" 는 그 한 줄)를 찾으면 즉시 루프를 종료해
    /// 이후 본문 데이터가 스트림에 남아 있게 합니다.
    /// </summary>
    internal static async Task<string> ReadHeaderAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var sb = new StringBuilder();
        var buf = new byte[1];

        while (!cancellationToken.IsCancellationRequested)
        {
            // Reads one byte at a time so it never consumes past the header's end; the RTCM bytes
            // after it stay in the stream for the receive loop.
            var read = await stream.ReadAsync(buf, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;

            sb.Append((char)buf[0]);

            // 헤더 종료 감지: \r\n\r\n 또는 \n\n, NTRIP 1.0 은 "ICY 200" 줄 하나
            var current = sb.ToString();
            // Also accepts bare LF endings from casters that don't send CRLF.
            if (current.EndsWith("\r\n\r\n", StringComparison.Ordinal) ||
                current.EndsWith("\n\n", StringComparison.Ordinal) ||
                // NTRIP 1.0: "ICY 200 OK" 와 CRLF 한 번이 헤더 전부 — 빈 줄 없이 곧바로 RTCM 이 온다.
                (current.EndsWith('\n') && current.StartsWith("ICY 200", StringComparison.OrdinalIgnoreCase)))
            {
                break;
            }

            // 헤더가 2048바이트를 넘으면 더 읽지 않는다.
            if (sb.Length > 2048) break;
        }

        return sb.ToString();
    }

    private void CleanupSocket()
    {
        try
        {
            _stream?.Dispose();
            _stream = null;
            // Runs after disposing the stream; each step is null-checked, so calling this twice or
            // with no socket is harmless.
            _tcpClient?.Close();
            _tcpClient?.Dispose();
            _tcpClient = null;
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// 작업 하나가 연 소켓을 닫는다. 필드는 아직 그 소켓을 가리킬 때만 비운다 — 다시 시작한 새 세션의 소켓은 그대로 둔다.
    /// </summary>
    private void ReleaseSocket(TcpClient? client)
    {
        if (client is null)
        {
            return;
        }

        if (Interlocked.CompareExchange(ref _tcpClient, null, client) == client)
        {
            _stream = null;
        }

        // Disposing the client also disposes its stream.
        client.Dispose();
    }

    // ──────────────────────── IAsyncDisposable ────────────────────────

    public async ValueTask DisposeAsync()
    {
        // The flag makes a second call a no-op; Start throws after it is set.
        if (_disposed) return;
        _disposed = true;

        Stop();

        if (_workerTask != null)
        {
            try
            {
                await _workerTask.ConfigureAwait(false);
            }
            catch { /* ignore */ }
        }
    }
}
