using XLab.Report.Client;
using DorriRix.Core.Diagnostics;

namespace DorriRix.Diagnostics;

/// <summary>
/// Automatic error-log sender. Errors are collected during a short window and then
/// sent (redacted) together with the current log file — at most
/// <see cref="MaximumReportsPerSession"/> reports per session, to avoid log floods.
/// </summary>
/// <remarks>
/// Uploads go through <see cref="DorriRixReportApi.UploadRedactedLogAsync"/>, which
/// builds a separately redacted log copy for each send, so the log is captured at
/// send time and the local file is never modified.
/// </remarks>
public sealed class ProblemReporter : IDisposable
{
    /// <summary>How long errors are accumulated before a report is sent.</summary>
    public static readonly TimeSpan CollectWindow = TimeSpan.FromSeconds(20);

    /// <summary>Maximum number of automatic reports per application session.</summary>
    public const int MaximumReportsPerSession = 3;

    private readonly DorriRixReportApi _api;
    private readonly Func<bool> _isEnabled;
    private readonly Action<string> _notify;
    private readonly List<string> _pending = new();
    private readonly Lock _gate = new();

    private CancellationTokenSource? _pendingSend;
    private int _sentCount;
    private bool _disposed;

    public ProblemReporter(DorriRixReportApi api, Func<bool> isEnabled, Action<string> notify)
    {
        _api = api;
        _isEnabled = isEnabled;
        _notify = notify;
    }

    /// <summary>Reports already sent this session.</summary>
    public int SentCount
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _sentCount;
            }
        }
    }

    public void Report(LogEntry entry)
    {
        // Filtering runs before taking the lock, so entries below Error or arriving while disabled
        // never reach the pending list or start a window.
        if (_disposed || entry.Level < LogLevel.Error || !_isEnabled())
        {
            return;
        }

        bool startWindow;
        using (_gate.EnterScope())
        {
            // The cap counts every successful send, automatic or manual, so once three succeed no
            // more errors are queued this session.
            if (_sentCount >= MaximumReportsPerSession)
            {
                return; // Already sent the maximum number of reports this session.
            }

            _pending.Add(LogRedactor.RedactLine($"[{entry.Category}] {entry.Message}"));
            // Only the first error of a window creates the token source and starts the timer;
            // later errors just join the batch that timer will send.
            startWindow = _pendingSend is null;
            if (startWindow)
            {
                _pendingSend = new CancellationTokenSource();
            }
        }

        if (startWindow)
        {
            // Fire-and-forget: the caller is not blocked for the window, and the task catches
            // cancellation itself.
            _ = SendAfterWindowAsync();
        }
    }

    /// <summary>Sends a report immediately with the optional user message.</summary>
    public async Task<ProblemReportOutcome> SendNowAsync(string userMessage, CancellationToken cancellationToken)
    {
        string collected;
        using (_gate.EnterScope())
        {
            // Draining under the lock means errors arriving during the upload begin a new batch
            // rather than being lost or sent twice.
            collected = _pending.Count > 0 ? string.Join(Environment.NewLine, _pending) : string.Empty;
            _pending.Clear();
        }

        var body = string.IsNullOrWhiteSpace(collected)
            ? userMessage
            : $"{userMessage}{Environment.NewLine}{Environment.NewLine}최근 오류:{Environment.NewLine}{collected}";

        try
        {
            var result = await _api.UploadRedactedLogAsync(body, cancellationToken).ConfigureAwait(false);
            using (_gate.EnterScope())
            {
                // Incremented only after the upload returns, so a failed send does not use up one
                // of the session's reports.
                _sentCount++;
            }

            AppLogger.Info("REPORT", $"문제 로그 전송 완료 (접수번호 {result.ReportId})");
            return new ProblemReportOutcome(true, $"문제 로그를 보냈습니다 (접수번호 {result.ReportId})");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("REPORT", $"문제 로그 전송 중 오류: {ex.Message}");
            return new ProblemReportOutcome(false, $"문제 로그를 보내지 못했습니다: {ex.Message}");
        }
    }

    private async Task SendAfterWindowAsync()
    {
        CancellationTokenSource? cts;
        using (_gate.EnterScope())
        {
            // Snapshot the token source under the lock; Dispose may have cleared it before this
            // task first runs.
            cts = _pendingSend;
        }

        if (cts is null)
        {
            return;
        }

        try
        {
            await Task.Delay(CollectWindow, cts.Token).ConfigureAwait(false);
            // The same token covers the delay and the upload, so Dispose cancels either stage.
            var outcome = await SendNowAsync("자동 전송 — 앱에서 오류가 감지되었습니다.", cts.Token).ConfigureAwait(false);
            _notify(outcome.Message);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            bool again;
            using (_gate.EnterScope())
            {
                // Clearing the field lets the next error open a fresh window; errors that came in
                // during the upload open it now.
                _pendingSend?.Dispose();
                _pendingSend = null;
                again = !_disposed && _pending.Count > 0 && _sentCount < MaximumReportsPerSession;
                if (again)
                {
                    _pendingSend = new CancellationTokenSource();
                }
            }

            if (again)
            {
                _ = SendAfterWindowAsync();
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        using (_gate.EnterScope())
        {
            // Cancelling here stops a waiting window before the API client is disposed below.
            _pendingSend?.Cancel();
            _pendingSend?.Dispose();
            _pendingSend = null;
        }

        _api.Dispose();
    }
}
