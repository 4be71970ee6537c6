namespace DorriRix.Core.Diagnostics;

/// <summary>로그 한 줄. <see cref="ToString"/> 은 로그 파일에 쓰이는 형식입니다.</summary>
public readonly record struct LogEntry(DateTime Timestamp, LogLevel Level, string Category, string Message)
{
    public override string ToString() =>
        $"[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level,-5}] [{Category}] {Message}";
}
