using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace DorriRix.Core.Diagnostics;

/// <summary>
/// 전역 로그 파사드. 앱 최초 접근 시 로그 폴더가 보장되고,
/// 각 로그가 <c>%LocalAppData%\dorririx\logs\dorririx_YYYYMMDD.log</c> 로 기록됩니다.
/// </summary>
public static class AppLogger
{
    // 최근 로그를 보관하는 큐 (UI 등에서 참조용)
    private static readonly ConcurrentQueue<LogEntry> _recentLogs = new();
    private const int MaxRecentEntries = 500;

    /// <summary>
    /// 로그가 하나 기록될 때마다 불립니다. UI 로그창의 실행 중 실시간 갱신용으로,
    /// <b>백그라운드 스레드에서 호출</b>되므로 구독자는 UI 스레드로 넘겨야 합니다.
    /// </summary>
    public static event Action<LogEntry>? LogEmitted;

    // 로그 파일 저장 경로
    private static string? _logFilePath;

    /// <summary>로그 폴더 경로. 폴더는 정적 초기화 시점에 이미 생성되어 있습니다.</summary>
    public static string LogDirectory { get; }

    /// <summary>
    /// Null when the log folder or file name could not be made in the static constructor; callers
    /// must then rely on the console and the recent-log queue.
    /// </summary>
    public static string? CurrentLogFilePath => _logFilePath;

    static AppLogger()
    {
        LogDirectory = ResolveLogDirectory();
        try
        {
            Directory.CreateDirectory(LogDirectory);
            _logFilePath = Path.Combine(LogDirectory, $"dorririx_{DateTime.Now:yyyyMMdd}.log");
        }
        catch
        {
            // 로그 폴더와 파일이 만들어지지 않아도 작업 앱이 끊기지 않게 한다
            // (읽기 전용 폴더·디스크 오류). 이때는 콘솔과 메모리 큐에만 남는다.
        }
        // 로깅의 기록 소비자. 의도적으로 끝나지 않는 오래 사는 루프이며 아무도 await 하지 않습니다.
        _ = Task.Run(DrainAsync);
    }

    /// <summary>
    /// 로그 폴더 경로 결정.
    /// Windows: %LocalAppData%\dorririx\logs, Android: 앱 전용 저장소/dorririx/logs
    /// </summary>
    private static string ResolveLogDirectory()
    {
        // Environment.SpecialFolder.LocalApplicationData returns platform-specific appdata
        // Windows: C:\Users\<user>\AppData\Local
        // Android: /data/data/<package>/files (or similar sandbox)
        // We use LocalApplicationData and create dorririx/logs under it
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

        if (string.IsNullOrWhiteSpace(appDataPath))
        {
            // Fallback to default appdata
            appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        if (string.IsNullOrWhiteSpace(appDataPath))
        {
            // Final fallback: relative to application base directory
            appDataPath = AppContext.BaseDirectory;
        }

        return Path.Combine(appDataPath, "dorririx", "logs");
    }

    /// <summary>
    /// 최근 로그 엔트리를 반환합니다 (최대 500개).
    /// </summary>
    public static IReadOnlyCollection<LogEntry> GetRecentLogs()
    {
        return _recentLogs.ToArray();
    }

    public static void Debug(string category, string message) => Log(LogLevel.Debug, category, message);
    public static void Info(string category, string message) => Log(LogLevel.Info, category, message);
    public static void Warn(string category, string message) => Log(LogLevel.Warn, category, message);
    public static void Error(string category, string message, System.Exception? ex = null)
    {
        var fullMsg = ex != null
            ? $"{message} (Exception: {ex.GetType().Name} - {ex.Message})"
            : message;
        Log(LogLevel.Error, category, fullMsg);
    }

    // ---- 기록은 큐에 넣고 일어난다. 파일·콘솔 IO는 DrainAsync 한 곳에서만 ----
    //
    // 로그는 어느 스레드에서나 쓰이므로, IO 가 느려져도 호출한 스레드가 멈추지 않게 큐에만 넣습니다.
    private static readonly ConcurrentQueue<LogEntry> _pending = new();
    private static readonly SemaphoreSlim _wake = new(0);
    private static int _droppedEntries;

    // 밀리더라도 메모리는 늘지 않게 합니다.
    // 넘긴 줄 수는 조용히 버리지 않고 다음 묶음에 한 줄로 남겨, 나중에 로그가 비었을 때
    // 버린 것인지 구분할 수 있게 합니다.
    private const int MaxPendingEntries = 4096;
    private const int MaxBatchEntries = 256;

    private static void Log(LogLevel level, string category, string message)
    {
        var entry = new LogEntry(DateTime.Now, level, category, message);

        // UI용 최근 로그 버퍼는 기록 측에서 유지합니다.
        _recentLogs.Enqueue(entry);
        // Trimming is not atomic with the enqueue, so under concurrent callers the buffer can
        // briefly hold a few more than 500 entries.
        while (_recentLogs.Count > MaxRecentEntries && _recentLogs.TryDequeue(out _)) { }

        // The count check and the enqueue are separate steps, so concurrent callers can push the
        // pending queue slightly past 4096; the cap bounds memory, not an exact size.
        if (_pending.Count >= MaxPendingEntries)
        {
            Interlocked.Increment(ref _droppedEntries);
            return;
        }

        _pending.Enqueue(entry);
        // One semaphore release per queued entry; the drain loop pays these back one wait per
        // dequeued entry.
        _wake.Release();
    }

    private static async Task DrainAsync()
    {
        // Sized for a whole batch of lines so most batches avoid regrowing the builder.
        var batch = new StringBuilder(MaxPendingEntries);
        var entries = new List<LogEntry>(64);
        for (;;)
        {
            await _wake.WaitAsync().ConfigureAwait(false);

            batch.Clear();
            entries.Clear();
            while (_pending.TryDequeue(out var entry))
            {
                entries.Add(entry);
                batch.Append(entry.ToString()).Append(Environment.NewLine);
                // Caps one write at 256 lines; the remaining entries keep their signals and are
                // drained on the next pass.
                if (entries.Count >= MaxBatchEntries) break;
            }
            // A signal can outlive its entry when an earlier batch took the entry before its
            // release arrived.
            if (entries.Count == 0) continue; // 꺼낼 줄 없이 신호만 받았을 때: 다시 기다린다

            // 묶음으로 함께 꺼낸 나머지 항목마다 쌓인 신호를 소진한다.
            for (int i = 1; i < entries.Count; i++)
                await _wake.WaitAsync().ConfigureAwait(false);

            // 버린 줄 수는 단일 소비자 루프 안에서 Exchange 로 읽고 초기화한다.
            int dropped = Interlocked.Exchange(ref _droppedEntries, 0);
            if (dropped > 0)
                batch.Append($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [Warn ] [LOG] 밀려서 {dropped}줄을 버렸습니다")
                     .Append(Environment.NewLine);

            // Console and file are written before LogEmitted fires, so subscribers never see a
            // line that is missing from disk.
            WriteBatch(batch.ToString());
            foreach (var entry in entries)
            {
                // A failing subscriber must not end the drain loop, because nothing restarts it.
                try { LogEmitted?.Invoke(entry); } catch { }
            }
        }
    }

    private static void WriteBatch(string text)
    {
        try
        {
            Console.Write(text);
        }
        catch
        {
            // 콘솔이 없는 환경은 파일로만 남긴다.
        }

        // The file path is fixed at startup, so a session running past midnight keeps writing to
        // the first day's file.
        if (_logFilePath == null) return;
        try
        {
            File.AppendAllText(_logFilePath, text, Encoding.UTF8);
        }
        catch
        {
            // 읽기 전용 폴더·디스크 오류 — 진단 로그 한 줄 때문에 작업 앱이 멈추면 안 된다.
        }
    }
}
