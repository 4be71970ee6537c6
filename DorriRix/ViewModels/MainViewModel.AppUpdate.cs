/*
 * Backs the update, map-layer, mount-point and GNSS diagnostic parts of the main view model.
 * Update checks run from two places: the command, which reports every outcome, and a background
 * timer loop, which checks only when ShouldCheckForUpdateNow allows and announces each new version
 * once. A found update is stored in _lastUpdateResult, and StartUpdateAsync later downloads,
 * verifies and hands it to the package installer. For a module that sends $WTRTK sentences,
 * ObserveWitMotion and ObserveGga record state from the receiver stream. BeginNtripSession enables
 * rover correction input before starting NTRIP, and CheckWitMotionCorrection periodically logs
 * whether corrections take effect.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorriRix.Abstractions.Gnss;
using DorriRix.Abstractions.Ntrip;
using DorriRix.Abstractions.Platform;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Gnss.Ubx;
using DorriRix.Core.Gnss.WitMotion;
using DorriRix.Core.Ntrip;
using DorriRix.Core.Staking;
using DorriRix.Core.Update;
using DorriRix.Services;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.IO;

namespace DorriRix.ViewModels;

public sealed partial class MainViewModel
{
    [ObservableProperty]
    private BasemapTileCache? _basemapTileCache;

    /// <summary>
    /// Changing this also raises a change notification for ShowBasemapKindButton, so bindings on
    /// that computed property refresh together with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBasemapKindButton))]
    private bool _showBasemap;

    [ObservableProperty]
    private double _basemapOpacity;

    [ObservableProperty]
    private double _basemapCustomOpacity;

    [ObservableProperty]
    private string _basemapSourceId = "google-hybrid";

    /// <summary>지도 층 서랍 패널을 보이는지 여부.</summary>
    [ObservableProperty]
    private bool _showLayers;

    /// <summary>
    /// Starts as an empty list rather than null, so bindings can enumerate it before any overlay is
    /// loaded.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<OrthoOverlay> _overlays = [];

    /// <summary>서버 회차 패널에서 고른 회차 이름.</summary>
    [ObservableProperty]
    private string? _selectedServerRound;

    /// <summary>셀룰러 경고 패널 표시.</summary>
    [ObservableProperty]
    private bool _showMeteredWarning;

    /// <summary>NTRIP 마운트포인트 목록에서 고른 항목(null = 수동 입력/목록 미선택).</summary>
    [ObservableProperty]
    private NtripMountPoint? _selectedMountPoint;

    [ObservableProperty]
    private bool _autoSelectMountPoint;

    [ObservableProperty]
    private string _mountPointStatusText = "";

    /// <summary>마운트포인트 목록을 받고 있는지.</summary>
    [ObservableProperty]
    private bool _isLoadingMountPoints;

    /// <summary>
    /// Accepts a comma as the decimal separator and parses with the invariant culture, so "127,5"
    /// and "127.5" both give 127.5. Null text counts as empty and fails. NaN and infinities are
    /// rejected, and both bounds are inclusive.
    /// </summary>
    private static bool TryReadDegrees(string text, double min, double max, out double value)
    {
        return double.TryParse((text ?? "").Trim().Replace(',', '.'),
                                 System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out value) && double.IsFinite(value)
               && value >= min && value <= max;
    }

    /// <summary>번호에 해당하는 점의 좌표 줄 전체. 점이 없으면 null.</summary>
    public string? CoordinateLineOf(int number)
    {
        // Gives null both for an unknown number and for no match in Store, so callers cannot tell
        // the two apart.
        return Store.TryGet(number, out StakePoint point) ? point.CoordinateLine : null;
    }

    // ---- 업데이트 ----
    /// <summary>저장소의 최신 버전을 확인합니다. 자동으로 받지는 않습니다.</summary>
    [RelayCommand]
    public async Task CheckUpdateAsync()
    {
        // A non-silent check writes a status message for every outcome: no update, failure, or
        // exception.
        await CheckForUpdateInternalAsync(silent: false);
    }

    /// <summary>받는 곳 주소를 뷰에서 열게 하는 요청.</summary>
    public Action<string>? OpenUrlRequested { get; set; }

    [RelayCommand]
    public void OpenDownloadPage()
    {
        // With no handler attached by the view, the address is shown in the status line so the
        // user can open it by hand.
        if (OpenUrlRequested == null)
            CustomStatusMessage = "브라우저에서 " + ManualInstallUrl + " 을 열어 주세요";
        else
        {
            OpenUrlRequested(ManualInstallUrl);
            AppLogger.Info("UPDATE", "받는 곳을 열었습니다.");
        }
    }

    /// <summary>자동 설치가 되지 않는 판에서 안내할 받는 곳.</summary>
    public string ManualInstallUrl => "https://updates.example/dorririx/";

    [RelayCommand]
    public async Task StartUpdateAsync()
    {
        // Needs a prior successful check: without a stored result that reports an update, the
        // command does nothing.
        if (_lastUpdateResult == null || !_lastUpdateResult.IsUpdateAvailable) return;

        // 덮어 설치가 되지 않는 판에는 받지 않고 안내만 한다.
        IPackageInstaller? installerCheck = PackageInstaller ?? App.PackageInstaller;
        // If no installer is available, the lifted comparison with null is false, so this
        // manual-install branch is skipped and the download proceeds.
        if (installerCheck?.CurrentVersionCode <= LastDebugSignedVersionCode)
        {
            NeedsManualInstall = true;
            UpdateTitle = $"v{_lastUpdateResult.LatestVersion} — 지우고 다시 깔아야 합니다";
            UpdateMessage = "쓰고 계신 판은 서명 키가 달라 덮어 설치가 되지 않습니다." + Environment.NewLine + Environment.NewLine
                + "1. 이 앱을 지웁니다 (받아 둔 지도와 설정도 함께 사라집니다)" + Environment.NewLine
                + "2. 아래 주소에서 새로 받아 설치합니다" + Environment.NewLine + Environment.NewLine
                + ManualInstallUrl + Environment.NewLine + Environment.NewLine
                + "이번 한 번만 이렇게 하면 됩니다. 다음부터는 덮어 설치가 계속 됩니다.";
            AppLogger.Info("UPDATE", "덮어 설치가 되지 않는 판이라 내려받지 않고 안내만 합니다.");
            return;
        }

        // Setting IsUpdating here also makes ShouldCheckForUpdateNow skip background checks until
        // the finally block clears it.
        IsUpdating = true;
        UpdateProgressPercent = 0;
        UpdateProgressText = "다운로드 준비 중...";
        try
        {
            // A fixed folder under the temp path, so repeated attempts target the same file path.
            string tempDir = Path.Combine(Path.GetTempPath(), "dorririx_update");
            // LocalPath drops any query string, so a URL ending in "/pkg/app.apk?x=1" gives
            // "app.apk". A URL ending in "/" gives an empty name and falls back to a version-based
            // name.
            string fileName = Path.GetFileName(new Uri(_lastUpdateResult.FileUrl).LocalPath);
            if (string.IsNullOrEmpty(fileName)) fileName = $"dorririx-{_lastUpdateResult.LatestVersion}.apk";

            string targetPath = Path.Combine(tempDir, fileName);

            if (File.Exists(targetPath)) UpdateProgressText = "이미 받아 둔 설치 파일 확인 중...";

            // Reports are fractions of the download. A report of 0.456 becomes 45.6 percent and is
            // shown as "46%". Out-of-range values are clamped to 0–100, and each update is posted
            // to the UI thread.
            var progress = new Progress<double>(p =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    UpdateProgressPercent = Math.Clamp(p * 100.0, 0, 100);
                    UpdateProgressText = $"다운로드 중: {UpdateProgressPercent:F0}%";
                });
            });

            // The expected SHA-256 from the manifest is passed in. Any exception from download or
            // verification goes to the catch block, so installation is never reached.
            await _updateService.DownloadAndVerifyPackageAsync(_lastUpdateResult.FileUrl, targetPath, _lastUpdateResult.ExpectedSha256, progress);

            UpdateProgressText = "설치 관리자로 전환 중...";
            IPackageInstaller? installer = PackageInstaller ?? App.PackageInstaller;
            if (installer != null && installer.SupportsPackageInstall)
            {
                // False means the installer did not start, such as when permission is missing or
                // the user cancels. This is only reported, not retried.
                bool installStarted = await installer.InstallPackageAsync(targetPath);
                if (!installStarted)
                {
                    UpdateProgressText = "설치 권한 허용이 필요하거나 설치 요청이 취소되었습니다.";
                }
            }
            else
            {
                UpdateProgressText = "이 기기는 인앱 패키지 자동 설치를 지원하지 않습니다.";
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("UPDATE", "업데이트 진행 오류: " + ex.Message);
            UpdateProgressText = "업데이트 실패: " + ex.Message;
        }
        finally
        {
            // Runs on success, failure and early installer refusal alike, so the progress UI is
            // never left stuck in the updating state.
            IsUpdating = false;
        }
    }

    [RelayCommand]
    public void DismissUpdate()
    {
        ShowUpdateDialog = false;
    }

    public void StartUpdateWatch()
    {
        // Makes repeated calls harmless: only the first call starts a loop while _updateWatchCts
        // is set.
        if (_updateWatchCts != null)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _updateWatchCts = cts;
        // The loop is not awaited. It captures the local token source's token, so it keeps its own
        // token whatever later happens to the field.
        _ = Task.Run(() => RunUpdateWatchAsync(cts.Token));
    }

    public void PauseUpdateWatch()
    {
        // Only flips a flag: the timer keeps ticking, and ticks are skipped until
        // ResumeUpdateWatch sets it back.
        _isForeground = false;
    }

    public void ResumeUpdateWatch()
    {
        _isForeground = true;
    }

    private async Task RunUpdateWatchAsync(CancellationToken token)
    {
        // PeriodicTimer completes its first tick only after one full interval, so the first
        // background check comes one interval after start, not at start.
        using var timer = new PeriodicTimer(UpdateWatchInterval);

        try
        {
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                // 앱이 떠 있는 동안, 측량을 막지 않을 때만.
                if (ShouldCheckForUpdateNow())
                {
                    // ConfigureAwait(false) keeps the loop off the UI thread.
                    // CheckForUpdateInternalAsync posts its UI changes through the dispatcher for
                    // this reason.
                    await CheckForUpdateInternalAsync(silent: true).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // 취소되면 살피기를 그친다
        }
        catch (Exception ex)
        {
            // 그 밖의 오류는 남기고 살피기를 그친다.
            AppLogger.Warn("UPDATE", "새 판 살피기가 멈췄습니다: " + ex.Message);
        }
    }

    /// <summary>
    /// Checks in order: app in the foreground, no update dialog, download or manual-install notice
    /// active, no map download still running, no mount-point list loading, and a network present.
    /// Any one failing skips this tick.
    /// </summary>
    private bool ShouldCheckForUpdateNow()
    {
        if (!_isForeground)
        {
            return false;
        }

        if (ShowUpdateDialog || IsUpdating || NeedsManualInstall)
        {
            return false;
        }

        // Copied to a local once so the null test and the two reads use the same instance. A
        // paused download queue does not block the check.
        MapDownloadService? mapDownloads = _mapDownloads;
        if (mapDownloads != null && !mapDownloads.IsPaused && mapDownloads.PendingCount > 0)
        {
            return false;
        }

        // 마운트 포인트 목록을 받는 동안에는 미룬다.
        if (IsLoadingMountPoints)
        {
            return false;
        }

        INetworkInfo? network = NetworkInfo;
        // An unknown network, meaning no NetworkInfo, counts as connected. Only an explicit None
        // blocks the check.
        if (network != null && network.Current == NetworkKind.None)
        {
            return false;
        }

        return true;
    }

    public async Task CheckForUpdateInternalAsync(bool silent)
    {
        try
        {
            IPackageInstaller? installer = PackageInstaller ?? App.PackageInstaller;
            // An installer that exists but cannot install packages ends the check here. A missing
            // installer does not, and the check continues.
            if (installer != null && !installer.SupportsPackageInstall)
            {
                if (!silent)
                {
                    Dispatcher.UIThread.Post(() => CustomStatusMessage = "Windows 판은 켤 때 스스로 새 판을 받아, 닫을 때 적용합니다");
                }
                return;
            }

            const string manifestUrl = "https://updates.example/dorririx/latest.json";

            // Uses three parts, major.minor.build, of the assembly version. The literal is used
            // only when the assembly has no version.
            string currentVersion = typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.1.1";
            // With no installer the version code is 0, so the service compares against zero.
            int currentVersionCode = (PackageInstaller ?? App.PackageInstaller)?.CurrentVersionCode ?? 0;

            UpdateCheckResult result = await _updateService.CheckForUpdateAsync(manifestUrl, currentVersion, currentVersionCode);
            // Stored even when no update is found, so StartUpdateAsync's guard sees the latest
            // answer.
            _lastUpdateResult = result;

            if (result.IsUpdateAvailable)
            {
                // 자동 살피기는 같은 판을 거듭 알리지 않고, 직접 누른 확인은 매번 알린다.
                if (silent && string.Equals(_notifiedVersion, result.LatestVersion, StringComparison.Ordinal))
                {
                    return;
                }

                _notifiedVersion = result.LatestVersion;
                Dispatcher.UIThread.Post(() =>
                {
                    UpdateVersion = result.LatestVersion;
                    // Converts bytes to mebibytes with two decimals: 52428800 bytes shows as
                    // "50.00 MB".
                    UpdateSizeText = $"{result.Size / 1048576.0:F2} MB";
                    UpdateTitle = $"신규 버전 v{result.LatestVersion} 출시";
                    // Reads UpdateSizeText, which was set earlier in this same posted action.
                    UpdateMessage = $"새로운 버전 v{result.LatestVersion}이 출시되었습니다 ({UpdateSizeText}).\n지금 다운로드하여 업데이트하시겠습니까?";
                    UpdateProgressPercent = 0;
                    UpdateProgressText = "";
                    ShowUpdateDialog = true;
                });
            }
            else if (!silent)
            {
                Dispatcher.UIThread.Post(() => CustomStatusMessage = result.IsSuccess ? "현재 최신 버전을 사용 중입니다." : "업데이트 확인 실패: " + result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("UPDATE", "업데이트 확인 예외: " + ex.Message);
            if (!silent)
            {
                Dispatcher.UIThread.Post(() => CustomStatusMessage = "업데이트 확인 오류: " + ex.Message);
            }
        }
    }

    // ── WitMotion WTRTK 진단 ────────────────────────────────────────────────
    private void ResetWitMotionState()
    {
        // Restores every diagnostic field to its "not yet known" value. -1 marks an unknown GGA
        // quality and position status, and default times mark no RTCM session.
        _isWitMotion = false;
        _witRoverEnabled = false;
        _witRoverState = "시도 전";
        _witPositionStatus = -1;
        _lastGgaQuality = -1;
        _lastDiffAge = "";
        _lastStationId = "";
        _witRtcmStartedUtc = default;
        _witVerdictShown = false;
        _witLastLogUtc = default;
        _witLastLogBytes = 0;
        _atChannel.Clear();
    }

    /// <summary>파서가 모은 AT 응답을 넘기고, $WTRTK 문장이 보이면 WitMotion 모듈로 보고 위치상태를 담는다.</summary>
    private void ObserveWitMotion(GnssStreamParser parser)
    {
        // Forwards every collected AT reply into _atChannel, where the rover enabler waits for its
        // responses. Without this, EnableAsync would see no replies.
        foreach (string response in parser.DrainAtResponses())
        {
            _atChannel.Post(response);
            AppLogger.Info("GNSS", $"모듈 응답: {response}");
        }

        if (parser.WtrtkCount > 0)
        {
            if (!_isWitMotion)
            {
                _isWitMotion = true;
                AppLogger.Info("GNSS", "$WTRTK 문장이 보입니다 — WitMotion WTRTK 모듈로 봅니다(USB 는 MCU 경유, 보정정보는 AT+OPEN ROVER 로 켭니다).");
            }
            // Updated only when the parser holds a last $WTRTK sentence. Otherwise the previous
            // status is kept.
            if (parser.LastWtrtk is { } wtrtk)
                _witPositionStatus = wtrtk.PositionStatus;
        }
    }

    /// <summary>수신기에서 온 GGA에서 보정 상태만 뽑는다.</summary>
    private void ObserveGga(string rawGga)
    {
        // On a GGA that fails to parse, the previous quality, age and station are kept rather than
        // cleared.
        if (GgaCorrectionInfo.TryParse(rawGga, out GgaCorrectionInfo info))
        {
            _lastGgaQuality = info.Quality;
            _lastDiffAge = info.DiffAgeText;
            _lastStationId = info.StationId;
        }
    }

    /// <summary>NTRIP 시작. WitMotion 모듈이면 보정 수신을 켜는 AT+OPEN ROVER를 마친 뒤에 — 안 켜면 보정정보가 들어가도 GGA는 미터급에서 변하지 않는다.</summary>
    private void BeginNtripSession(NtripConfig config, bool hasReceiver)
    {
        IGnssLink? link = hasReceiver ? _gnssLink : null;
        // Only the first start after detection goes through setup. Once _witRoverEnabled is true,
        // later sessions start NTRIP directly.
        if (link != null && _isWitMotion && !_witRoverEnabled)
        {
            // Not awaited. The method returns at once and NTRIP starts, if still wanted, when
            // setup finishes.
            _ = StartNtripAfterWitMotionSetupAsync(config, link);
            return;
        }

        _ntripClient.Start(config, link, GetCurrentGga);
        MarkWitRtcmStart();
    }

    private async Task StartNtripAfterWitMotionSetupAsync(NtripConfig config, IGnssLink link)
    {
        CustomStatusMessage = "WitMotion 모듈이 보정정보를 받도록 설정하는 중…";
        AppLogger.Info("GNSS", "WitMotion: NTRIP 시작 전에 AT+CFG → AT+OPEN ROVER → AT+EXIT 를 보냅니다.");
        bool enabled = false;
        try
        {
            // Commands go out through the link's writer, and replies come back through _atChannel,
            // which ObserveWitMotion fills from the parser.
            var enabler = new DorriRix.Core.Gnss.WitMotion.WitMotionRoverEnabler(
                (bytes, token) => link.WriteAsync(bytes, token),
                _atChannel);
            // Runs on the thread pool. ConfigureAwait(true) resumes on the captured context before
            // the fields and status message below are set. A thrown exception leaves enabled
            // false.
            enabled = await Task.Run(() => enabler.EnableAsync(CancellationToken.None)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("GNSS", $"WitMotion 설정 중 오류: {ex.Message}");
        }

        _witRoverEnabled = enabled;
        _witRoverState = enabled ? "켬 (ROVER OPEN OK)" : "응답 없음 또는 실패";

        // Setup takes time, so a stop or a closed device during it cancels the start. The rover
        // state above is still recorded for the detail text.
        if (!IsNtripActive || !link.IsOpen)
        {
            // 그동안 사용자가 중지를 눌렀거나 장치가 닫혔다.
            return;
        }

        CustomStatusMessage = enabled
            ? "WitMotion 보정 수신을 켰습니다 — NTRIP 연결 중"
            : "WitMotion 보정 수신 켜기에 응답이 없었습니다 — 그래도 보정정보를 보냅니다(로그 확인)";
        // Starts even when enabling got no answer, so corrections are still sent and the
        // diagnostics can judge the result.
        _ntripClient.Start(config, link, GetCurrentGga);
        MarkWitRtcmStart();
    }

    private void MarkWitRtcmStart()
    {
        // Resets the baseline for rate logging and allows one new verdict for this session.
        _witRtcmStartedUtc = DateTime.UtcNow;
        _witVerdictShown = false;
        _witLastLogUtc = _witRtcmStartedUtc;
        _witLastLogBytes = 0;
    }

    /// <summary>NTRIP이 도는 동안 주기 점검. WitMotion 모듈이 USB로 받은 보정정보를 쓰지 않는 것으로 보이면 한 번 알린다.</summary>
    private void CheckWitMotionCorrection()
    {
        // Runs only for a detected module, after a session start, and while the client is
        // streaming.
        if (!_isWitMotion || _witRtcmStartedUtc == default || NtripState != NtripConnectionState.Streaming)
        {
            return;
        }

        DateTime now = DateTime.UtcNow;
        long bytes = _ntripClient.BytesReceived;

        if (now - _witLastLogUtc >= WitDiagnosticLogEvery)
        {
            double seconds = (now - _witLastLogUtc).TotalSeconds;
            // The rate is measured since the last log line. For example, 30000 new bytes over 15 s
            // gives 2000 B/s. The divisor never drops below 1 s.
            double bytesPerSecond = (bytes - _witLastLogBytes) / Math.Max(seconds, 1.0);
            string age = _lastDiffAge.Length > 0 ? _lastDiffAge : "(빈 칸)";
            AppLogger.Info("GNSS", $"WitMotion 보정 진단: RTCM {bytesPerSecond:F0} B/s · GGA 품질 {_lastGgaQuality} · 보정 나이 {age} · 기준국 {(_lastStationId.Length > 0 ? _lastStationId : "(빈 칸)")} · $WTRTK 위치상태 {_witPositionStatus}");
            _witLastLogUtc = now;
            _witLastLogBytes = bytes;
        }

        // No verdict until WitCorrectionVerdictAfter has passed since the start, some RTCM bytes
        // have arrived, and GGA quality is at least 1. After that, the verdict is shown at most
        // once per session.
        if (_witVerdictShown || now - _witRtcmStartedUtc < WitCorrectionVerdictAfter || bytes <= 0 || _lastGgaQuality < 1)
        {
            // 아직 판정할 때가 아니거나, RTCM이 안 들어왔거나, GGA가 아직 위치를 풀지 못했다.
        }
        else if (_lastDiffAge.Length == 0)
        {
            _witVerdictShown = true;
            AppLogger.Warn("GNSS", "WitMotion: RTCM 을 30초 넘게 보냈는데 GGA 보정 나이가 계속 비어 있습니다 — USB 로는 보정이 들어가지 않는 것으로 봅니다.");
            CustomStatusMessage = "이 모듈은 USB로 보정이 들어가지 않습니다 — 8핀 커넥터 RX2(TTL, 230400) 연결 필요";
            ShowNotice("이 모듈은 USB로 보정이 들어가지 않습니다", "보정정보를 30초 넘게 보냈지만 수신기 GGA 의 보정 나이가 계속 비어 있습니다." + Environment.NewLine + Environment.NewLine
                + "8핀 커넥터의 RX2(RTK 포트, TTL 230400)로 RTCM 을 넣어야 합니다. RX1(MCU 포트)로 넣으려면 AT+GETROVER? 가 1 이어야 합니다 (WitMotion WTRTK-960RC 설명서: «Type-C 만 연결하면 기준국에 접속할 수 없고 미터급 위치만 나온다»).");
        }
    }

    /// <summary>WitMotion 진단 상세(WitMotion 장치가 아니면 빈 문자열).</summary>
    private string BuildWitMotionDetail()
    {
        // An empty result lets callers append this text unconditionally.
        if (!_isWitMotion)
        {
            return "";
        }

        string newline = Environment.NewLine;
        // The detail starts with a line break, so it can be appended directly after other status
        // text.
        string age = _lastDiffAge.Length > 0 ? $"{_lastDiffAge}초" : "비어 있음";
        string station = _lastStationId.Length > 0 ? _lastStationId : "비어 있음";
        // A status below zero means no $WTRTK status has been seen yet. Otherwise the text comes
        // from WtrtkStatus.
        string positionStatus = _witPositionStatus < 0 ? "아직 모름" : new DorriRix.Core.Gnss.WitMotion.WtrtkStatus(_witPositionStatus, 0).PositionStatusText;
        return $"{newline}모듈: WitMotion WTRTK (USB 는 MCU 경유)" + newline
               + $"GGA 품질 {(_lastGgaQuality >= 0 ? _lastGgaQuality.ToString() : "?")} · 보정 나이 {age} · 기준국 ID {station}" + newline
               + $"$WTRTK 위치상태: {positionStatus}" + newline
               + $"보정 수신 켜기(AT+OPEN ROVER): {_witRoverState}";
    }
}
