/*
 * Tests problem-log reporting against a Python stub backend that stores each received report in
 * its own folder under a temporary directory, with its form fields in fields.json and any log file
 * beside them. ReportBackend also sets the endpoint and product key environment variables the app
 * reads while it lives and clears them on Dispose, so a view model made while a backend runs can
 * report. The tests cover a manual send with its redacted log, a failed send, an error entry
 * reported automatically after the collect window, the per-session cap, and reporting with no
 * product key.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using DorriRix.Core.Diagnostics;
using DorriRix.Diagnostics;
using static DorriRix.Tests.ViewModels.MainViewModelTests;

namespace DorriRix.Tests.ViewModels;

public class ProblemReportTests
{
    /// <summary>
    /// Prefix of the status message after a successful send; the report id follows it and a closing
    /// parenthesis ends it.
    /// </summary>
    private const string Sent = "문제 로그를 보냈습니다 (접수번호 ";

    [AvaloniaFact]
    public async Task SentReportIsStoredWithRedactedLogAndFailsWhenBackendIsDown()
    {
        using var backend = new ReportBackend();
        var vm = Fresh();
        // The view model is made after the backend set the environment, so reporting is available.
        Assert.True(vm.IsProblemReportingAvailable);
        // The line mixes a GGA sentence, a key=value coordinate and a path under a home folder,
        // all of which the sent log must redact.
        const string line = "보고 시험 $GPGGA,123519,3733.1234,N,12658.5678,E,4,12,0.9,35.0,M,,,,*47 위도=37.5521 /Users/kim/maps/a.tif";
        AppLogger.Info("TEST", line);
        // Waits until the logger has written the line to its current file, so the sent log can
        // contain it.
        await Until(() => File.ReadAllText(AppLogger.CurrentLogFilePath!).Contains(line));

        await vm.SendProblemReportCommand.ExecuteAsync(null);

        // Exactly one report is stored; its folder name is the id shown in the status message.
        var report = Assert.Single(backend.Reports());
        Assert.Equal($"{Sent}{report.Id})", vm.CustomStatusMessage);
        Assert.Equal("dorririx", report.Fields["product"]);
        Assert.Equal("사용자가 직접 보낸 진단 로그입니다.", report.Fields["message"]);
        Assert.StartsWith("# 이 사본은 서버 전송용", report.Log);
        // The whole GGA sentence becomes one coordinate token, the key=value coordinate keeps its
        // key followed by a colon and a token, and the user folder name in the path is replaced.
        Assert.Contains($"보고 시험 {LogRedactor.CoordinateToken} 위도: {LogRedactor.CoordinateToken} /Users/{LogRedactor.UserToken}/maps/a.tif", report.Log);
        Assert.DoesNotContain("$GPGGA", report.Log);

        // Disposing kills the backend process and clears its variables, so the next send fails and
        // the status reports it.
        backend.Dispose();
        await vm.SendProblemReportCommand.ExecuteAsync(null);
        Assert.StartsWith("문제 로그를 보내지 못했습니다: ", vm.CustomStatusMessage);
        await vm.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task ErrorEntryIsReportedAfterCollectWindowUntilSessionCap()
    {
        using var backend = new ReportBackend();
        var vm = Fresh();
        // Turns on automatic sending of error entries.
        vm.SendProblemReports = true;
        // Two sends by hand: the automatic one is then the session's last (the cap counts every send).
        await vm.SendProblemReportCommand.ExecuteAsync(null);
        await vm.SendProblemReportCommand.ExecuteAsync(null);
        // Kept so the wait below can tell the automatic send's status message from the manual one.
        var manual = vm.CustomStatusMessage;

        AppLogger.Error("TEST", "자동 보고될 오류 lat=37.5521");
        // The timeout is the collect window plus ten seconds, because the automatic report is sent
        // only after that window.
        await Until(() => vm.CustomStatusMessage != manual && vm.CustomStatusMessage.StartsWith(Sent),
            (int)(ProblemReporter.CollectWindow.TotalMilliseconds + 10_000));
        // The automatic report is the stored one whose id the new status message names.
        var automatic = backend.Reports().Single(r => vm.CustomStatusMessage == $"{Sent}{r.Id})");
        Assert.StartsWith("자동 전송", automatic.Fields["message"]);
        // The error entry travels in the message field, with its coordinate redacted.
        Assert.Contains($"[TEST] 자동 보고될 오류 lat: {LogRedactor.CoordinateToken}", automatic.Fields["message"]);

        // Past the cap an error is not collected any more: the next send does not carry it.
        // The view model subscribed first, so once this handler sees the entry the reporter has had it.
        var seen = new TaskCompletionSource();
        // Completes the task only for this entry; TrySetResult ignores any later call.
        Action<LogEntry> onLog = entry => { if (entry.Message == "상한 뒤 오류") seen.TrySetResult(); };
        AppLogger.LogEmitted += onLog;
        AppLogger.Error("TEST", "상한 뒤 오류");
        // Waits at most ten seconds for the entry to reach the handler.
        await seen.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Unsubscribed so later log entries in the run no longer reach this test's handler.
        AppLogger.LogEmitted -= onLog;
        await vm.SendProblemReportCommand.ExecuteAsync(null);
        var last = backend.Reports().Single(r => vm.CustomStatusMessage == $"{Sent}{r.Id})");
        // The send itself still succeeds, but its message lacks the error logged after the cap.
        Assert.DoesNotContain("상한 뒤 오류", last.Fields["message"]);
        await vm.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task WithoutProductKeyReportingIsOff()
    {
        // No backend runs here, so no product key is set, reporting is off, and sending only
        // reports that in the status message.
        var vm = Fresh();
        Assert.False(vm.IsProblemReportingAvailable);
        Assert.Equal("제품 키가 설정되지 않아 전송할 수 없습니다", vm.ProblemReportStatusText);

        await vm.SendProblemReportCommand.ExecuteAsync(null);
        Assert.Equal("제품 키가 설정되지 않아 로그를 보낼 수 없습니다", vm.CustomStatusMessage);
        await vm.DisposeAsync();
    }

    /// <summary>
    /// stubs/report-backend/report_backend.py on 127.0.0.1 at a free port, with the environment the app
    /// reads (endpoint and product key) pointing at it while it lives.
    /// </summary>
    private sealed class ReportBackend : IDisposable
    {
        private readonly ServerProcess _process;
        private readonly string _folder = Directory.CreateTempSubdirectory("dorririx-reports-").FullName;

        public ReportBackend()
        {
            var port = LocalHttpServer.FreePort();

            // ServerProcess returns only once the port answers, so the stub is ready before the
            // environment points the app at it.
            _process = new ServerProcess("python3", port,
                [ServerProcess.Stub("report-backend/report_backend.py"), "--port", port.ToString(), "--dir", _folder]);

            // Both variables stay set until Dispose and apply to every view model made meanwhile.
            Environment.SetEnvironmentVariable("DORRIRIX_REPORT_ENDPOINT", $"http://127.0.0.1:{port}/report-api/");
            Environment.SetEnvironmentVariable("XLAB_REPORT_PRODUCT_KEY", "test-key");
        }

        /// <summary>The stored reports: id (the folder name), form fields and the log file, if one came.</summary>
        public IEnumerable<(string Id, Dictionary<string, string> Fields, string? Log)> Reports() =>
            Directory.GetDirectories(_folder).Select(folder =>
            (
                Path.GetFileName(folder),
                JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(folder, "fields.json")))!,
                Directory.GetFiles(folder, "*.log").Select(File.ReadAllText).SingleOrDefault()
            )).ToList();

        public void Dispose()
        {
            // Cleared before the process is killed, so view models made afterwards find no backend
            // configured.
            Environment.SetEnvironmentVariable("DORRIRIX_REPORT_ENDPOINT", null);
            Environment.SetEnvironmentVariable("XLAB_REPORT_PRODUCT_KEY", null);
            _process.Dispose();
        }
    }
}
