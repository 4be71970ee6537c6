using XLab.Report.Client;
using System.Reflection;
using DorriRix.Core.Diagnostics;

namespace DorriRix.Diagnostics;

internal static class ReportProductKey
{
    private const string EnvironmentName = "XLAB_REPORT_PRODUCT_KEY";
    private const string MetadataName = "XLabReportProductKey";

    /// <summary>
    /// The environment variable takes precedence over assembly metadata; blank values are skipped
    /// and null is returned when neither has a key.
    /// </summary>
    internal static string? Resolve()
    {
        var environment = Environment.GetEnvironmentVariable(EnvironmentName);
        if (!string.IsNullOrWhiteSpace(environment))
        {
            return environment.Trim();
        }

        foreach (var metadata in typeof(ReportProductKey).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (string.Equals(metadata.Key, MetadataName, StringComparison.Ordinal) &&
                !string.IsNullOrWhiteSpace(metadata.Value))
            {
                return metadata.Value.Trim();
            }
        }

        return null;
    }
}

/// <summary>
/// Reusable DorriRix client for the XLab report backend.
/// </summary>
public sealed class DorriRixReportApi : IDisposable
{
    /// <summary>
    /// One endpoint for all sends; only the product key and version vary between builds. The
    /// environment variable DORRIRIX_REPORT_ENDPOINT points it elsewhere (the local stand-in backend).
    /// </summary>
    private static Uri Endpoint => new(
        Environment.GetEnvironmentVariable("DORRIRIX_REPORT_ENDPOINT") is { Length: > 0 } endpoint
            ? endpoint
            : "https://report-host.example/report-api/");

    private readonly ReportClient _client;
    private readonly Func<string> _currentLogPath;

    public DorriRixReportApi(string productKey, Func<string> currentLogPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(productKey);
        ArgumentNullException.ThrowIfNull(currentLogPath);
        _currentLogPath = currentLogPath;
        _client = new ReportClient(new ReportClientOptions
        {
            Endpoint = Endpoint,
            Product = "dorririx",
            Version = ReadVersion(),
            ProductKey = productKey
        });
    }

    /// <summary>
    /// Builds a separately redacted log copy (<c>dorririx-YYYYMMDD-HHmmss-redacted.log</c>)
    /// when a log file exists — no flag needed. Raw log files never leave the machine.
    /// </summary>
    public async Task<ReportResult> UploadRedactedLogAsync(
        string userMessage,
        CancellationToken cancellationToken)
    {
        var logPath = _currentLogPath();
        // With no current log file the report is still sent, carrying only the message.
        if (string.IsNullOrWhiteSpace(logPath) || !File.Exists(logPath))
        {
            return await _client
                .SendAsync(userMessage, null, cancellationToken)
                .ConfigureAwait(false);
        }

        // Second-resolution UTC stamp: each send gets its own temp folder, so two sends within the
        // same second don't share one copy.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        var fileName = $"dorririx-{stamp}-redacted.log";
        var folder = Directory.CreateTempSubdirectory("dorririx-report-").FullName;
        var redacted = Path.Combine(folder, fileName);
        try
        {
            // The copy holds at most 2000 redacted lines; the original log is only read.
            var lineCount = LogRedactor.RedactFile(logPath, redacted, 2000);
            AppLogger.Info("REPORT", $"전송용 로그 사본 생성: {lineCount}줄 (좌표·경로 삭제)");

            return await _client
                .SendAsync(userMessage, redacted, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Deletion runs whether or not the upload succeeds, so the redacted copy does not stay
            // in the temp folder; a delete failure is ignored so it cannot replace the send result
            // or exception.
            try
            {
                File.Delete(redacted);
                Directory.Delete(folder);
            }
            catch
            {
                // Best effort.
            }
        }
    }

    public void Dispose() => _client.Dispose();

    /// <summary>
    /// Three-part version, for example 1.4.2; "0.0.0" when the assembly has no version.
    /// </summary>
    private static string ReadVersion()
        => typeof(DorriRixReportApi).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
