/*
 * Turns the GNSS link phase, the NTRIP client's counters and the derived NTRIP health into status
 * strings, brushes and lamp flags for the link status bar. UpdateNtripStatusText refreshes the
 * NTRIP health and text, then calls RefreshLinkDetail. That rebuilds whichever detail panel is
 * open, so a panel opened by ShowGnssDetail or ShowNtripDetail keeps up with later status updates.
 * NTRIP errors can arrive from any thread; they are posted to the UI thread, stop the client and
 * raise one error dialog. RefreshPorts enumerates serial ports and hands the result to
 * MergeDetectedPorts, which rebuilds AvailablePorts around the current selection and the replay
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorriRix.Abstractions.Ntrip;
using DorriRix.Abstractions.Platform;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Gnss;
using DorriRix.Core.Gnss.Ubx;
using DorriRix.Core.Ntrip;
using DorriRix.Core.Settings;
using DorriRix.Diagnostics;

namespace DorriRix.ViewModels;

public sealed partial class MainViewModel
{
    /// 관리 바에 보일 GNSS 연결 상태 글자.
    public string GnssLinkStatusText => IsReplaySelected && LinkPhase != GnssLinkPhase.Disconnected
        ? "모의 주행 — 실제 측위가 아닙니다"
        : LinkPhase switch
        {
            GnssLinkPhase.Receiving =>
                IsGnssReceivingNoFix
                    ? "GNSS 연결 — 데이터는 오지만 위치를 아직 못 잡았습니다 (하늘이 트인 곳에서 기다려 주세요)"
                    : _observedHz > 0
                        ? $"GNSS 연결 — 데이터 수신 중 ({_observedHz:F1}Hz · {DescribeSource(_fixSource)})"
                        : "GNSS 연결 — 데이터 수신 중",
            GnssLinkPhase.Opened => $"{SelectedPort} 열림 — 데이터 기다리는 중",
            GnssLinkPhase.Stalled => $"데이터가 {SecondsSinceData:F0}초째 들어오지 않습니다 — 케이블과 수신기 전원을 확인해 주세요",
            _ => "수신기 연결 안 됨",
        };

    /// <summary>
    /// A new brush is created on every read. The colours match NtripStatusBrush: green when
    /// receiving, orange when receiving without a fix, yellow when opened, red when stalled, and
    /// slate when off.
    /// </summary>
    public IBrush GnssLinkStatusBrush => LinkPhase switch
    {
        GnssLinkPhase.Receiving when IsGnssReceivingNoFix => new SolidColorBrush(Color.FromRgb(249, 115, 22)),
        GnssLinkPhase.Receiving => new SolidColorBrush(Color.FromRgb(34, 197, 94)),
        GnssLinkPhase.Opened => new SolidColorBrush(Color.FromRgb(234, 179, 8)),
        GnssLinkPhase.Stalled => new SolidColorBrush(Color.FromRgb(239, 68, 68)),
        _ => new SolidColorBrush(Color.FromRgb(100, 116, 139)),
    };

    /// 데이터는 들어오는데(Receiving) 측위 해가 아직 없는 상태. 주황으로 구분한다 —
    /// 노랑(열림)과도, 빨강(끊김)과도 달라야 한다.
    public bool IsGnssReceivingNoFix => LinkPhase == GnssLinkPhase.Receiving && !Fix.CanDisplay;

    /// 마지막 데이터가 들어온 뒤 지난 초. 아직 받은 적이 없으면 0.
    private double SecondsSinceData
    {
        get
        {
            var ticks = Interlocked.Read(ref _lastDataTicks);
            // A tick value of 0 means no data has ever arrived, so the result is 0 rather than the
            // time since year one. For example, 12.4 seconds of silence shows as "12" in the
            // Stalled text because of the F0 format.
            return ticks == 0 ? 0 : (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalSeconds;
        }
    }

    /// <summary>
    /// Each flag compares NtripHealth against a different value, so at most one lamp is lit at a
    /// time.
    /// </summary>
    public bool IsNtripLampOff => NtripHealth == NtripHealth.Off;
    public bool IsNtripLampRed => NtripHealth == NtripHealth.NotFlowing;
    public bool IsNtripLampYellow => NtripHealth == NtripHealth.Intermittent;
    public bool IsNtripLampGreen => NtripHealth == NtripHealth.Flowing;

    /// <summary>
    /// A new brush is built on every read, with the same RGB values the GNSS brush uses for the
    /// matching states.
    /// </summary>
    public IBrush NtripStatusBrush => NtripHealth switch
    {
        NtripHealth.Flowing => new SolidColorBrush(Color.FromRgb(34, 197, 94)),
        NtripHealth.Intermittent => new SolidColorBrush(Color.FromRgb(234, 179, 8)),
        NtripHealth.NotFlowing => new SolidColorBrush(Color.FromRgb(239, 68, 68)),
        _ => new SolidColorBrush(Color.FromRgb(100, 116, 139)),
    };

    private void RefreshNtripHealth()
    {
        var last = _ntripClient.LastRtcmTime;
        // A LastRtcmTime of DateTime.MinValue means nothing has been received yet, so the
        // evaluator gets null instead of a huge elapsed span.
        TimeSpan? since = last == DateTime.MinValue ? null : DateTime.UtcNow - last;
        NtripHealth = NtripHealthEvaluator.Evaluate(IsNtripActive, NtripState, since);
    }

    /// 보정정보가 실제로 내려오는지.
    private string DescribeNtripFlow()
    {
        var rate = _ntripClient.BytesPerSecond;
        // The rate is in bytes per second and shown in KB with two decimals, so 2560 B/s reads
        // "2.50 KB/s". Anything below 1 B/s counts as no flow.
        if (rate >= 1) return $"{rate / 1024:F2} KB/s";
        // VRS 는 GGA 를 받은 다음에야 보정정보를 보낸다. GGA 를 보내기 전이면
        // '멈춤' 이 아니라 '자리를 알리는 중' 이라 말해 준다.
        return _ntripClient.HasSentGga ? "멈춤 — 캐스터에서 들어오는 것이 없습니다" : "자리를 알리는 중 — VRS 는 «어디에 있는지» 를 들어야 보정정보를 내려보냅니다. 몇 초 안에 들어오지 않으면 계정이나 마운트포인트를 확인해 주세요.";
    }

    private void UpdateNtripStatusText()
    {
        // Health is evaluated first so the lamp agrees with the text built from the same moment.
        RefreshNtripHealth();
        // 받은 양은 델타가 아니라 총량 — 누적값을 그대로 적는다
        var kb = _ntripClient.BytesReceived / 1024.0;
        var rate = _ntripClient.BytesPerSecond;
        // Short form of DescribeNtripFlow for the one-line status: the rate, otherwise "stopped"
        // once GGA has been sent, otherwise "announcing position".
        var flow = rate >= 1 ? $" · {rate / 1024:F2} KB/s"
            : _ntripClient.HasSentGga ? " · 멈춤"
            : " · 자리 알리는 중";
        // The test position source is appended only when it is non-empty.
        var src = TestPositionSource.Length > 0 ? " · " + TestPositionSource : "";

        NtripStatusText = NtripState switch
        {
            NtripConnectionState.Streaming => $"NTRIP: 스트리밍 중 ({kb:N0} KB{flow}{src})",
            NtripConnectionState.Connecting => "NTRIP: 연결 시도 중...",
            NtripConnectionState.Connected => "NTRIP: 연결됨",
            NtripConnectionState.Reconnecting => "NTRIP: 재연결 대기...",
            NtripConnectionState.Failed => "NTRIP: 연결 실패" +
                (string.IsNullOrWhiteSpace(_ntripClient.LastError) ? "" : " — " + _ntripClient.LastError),
            _ => "NTRIP: 중지됨",
        };

        // This has no effect unless a detail panel is open; otherwise the open panel is rebuilt
        // with the new text.
        RefreshLinkDetail();
    }

    /// 전체 지도 다운로드가 끝나서 숨겼어도, 사용자가 아래를 누르면 상세를 다시 보여 준다.
    public bool ShowLinkStatusBar => !AllMapsDownloaded || ShowLinkDetail;

    /// <summary>
    /// The toolkit generates ShowGnssDetailCommand from this method. Pressing it again while the
    /// GNSS panel is open closes the panel.
    /// </summary>
    [RelayCommand]
    public void ShowGnssDetail() => ToggleLinkDetail(GnssDetailTitle, BuildGnssDetailText());

    /// GNSS 상태 영역을 누르면 펼쳐 보이는 글. 위성 수·정확도는 해가 선 다음에만 적는다.
    private string BuildGnssDetailText()
    {
        // The settings line shows the Unicore mode for Unicore profiles, and otherwise whether
        // switching the receiver to UBX is on.
        var text = GnssLinkStatusText
            + Environment.NewLine + "포트: " + SelectedPort
            + $"{Environment.NewLine}설정: 측위 {MeasurementRateHz}Hz · 통신 {SerialBaudRate:N0} bps"
            + (IsUnicoreProfile ? " · 수신기 Unicore " + (ReceiverProfile == ReceiverProfile.UnicoreBinary ? "바이너리" : "NMEA 최소") : " · UBX 전환 " + (SwitchReceiverToUbx ? "켬" : "끔"));
        if (Fix.CanDisplay)
        {
            text += $"{Environment.NewLine}측위: {FixBadgeText} · 위성 {Fix.SatellitesUsed}개 · {HorizontalAccuracyText}";
        }
        else if (IsConnected)
        {
            text += Environment.NewLine + "측위: 아직 유효한 좌표가 없습니다";
            // 데이터는 들어오는데 해가 없는 이유를 프레임이 말해 준다.
            var unicore = _activeParser?.Unicore;
            // The reject reason is shown only when BestNav frames arrived but none produced a fix
            // and a reason was recorded. A null parser or null Unicore state skips this line.
            if (unicore != null && unicore.BestNavFrames > 0 && unicore.BestNavFixes == 0 && unicore.LastRejectReason.Length > 0)
            {
                text += Environment.NewLine + "Unicore: " + unicore.LastRejectReason;
            }
        }
        // The WitMotion detail is appended last on every path, including when there is neither a
        // fix nor a connection.
        return text + BuildWitMotionDetail();
    }

    [RelayCommand]
    public void ShowNtripDetail() => ToggleLinkDetail(NtripDetailTitle, BuildNtripDetailText());

    private string BuildNtripDetailText()
    {
        var text = NtripStatusText;
        text += $"{Environment.NewLine}캐스터: {NtripHost}:{NtripPort}/{NtripMountPoint}";
        text += $"{Environment.NewLine}받은 보정정보: {_ntripClient.BytesReceived / 1024.0:N0} KB";
        text += Environment.NewLine + "지금 받는 속도: " + DescribeNtripFlow();
        // While NTRIP is inactive the panel gives a start hint; the two warnings below apply only
        // to an active session.
        if (!IsNtripActive)
        {
            text += Environment.NewLine + "NTRIP 버튼으로 시작합니다. 수신기를 먼저 연결해야 합니다.";
        }
        else
        {
            // An active session without a receiver is the receive-only test mode.
            if (!_ntripHasReceiver)
            {
                text += Environment.NewLine + "⚠ 수신기 없이 받기만 하는 시험 모드입니다. 받은 보정정보를 어디에도 넣지 않습니다.";
            }
            // Without a displayable fix there is no GGA to upload, which a VRS mount point needs
            // before it sends corrections.
            if (!Fix.CanDisplay)
            {
                text += Environment.NewLine + "⚠ 측위 해가 없어 캐스터에 GGA 를 올리지 못하고 있습니다. VRS 마운트포인트면 보정정보는 첫 측위 이후에 내려옵니다.";
            }
        }
        return text;
    }

    private void RefreshLinkDetail()
    {
        if (!ShowLinkDetail) return;
        // The open panel is matched by ordinal title comparison; any other title leaves
        // LinkDetailText unchanged.
        if (string.Equals(LinkDetailTitle, NtripDetailTitle, StringComparison.Ordinal))
            LinkDetailText = BuildNtripDetailText();
        else if (string.Equals(LinkDetailTitle, GnssDetailTitle, StringComparison.Ordinal))
            LinkDetailText = BuildGnssDetailText();
    }

    private void ToggleLinkDetail(string title, string body)
    {
        // A second press on the panel that is already open closes it. A press on the other panel
        // swaps the title and body and keeps the bar open.
        if (ShowLinkDetail && string.Equals(LinkDetailTitle, title, StringComparison.Ordinal))
        {
            ShowLinkDetail = false;
            return;
        }
        LinkDetailTitle = title;
        LinkDetailText = body;
        ShowLinkDetail = true;
    }

    /// 버튼 글자는 연결 상태를 그대로 드러낸다: NTRIP 은 켜져 있으면
    /// «NTRIP» 가 아니라 «중지» 로 보여 준다.
    public string ConnectionButtonText => IsConnected ? "연결 해제" : "수신기 연결";
    /// <summary>
    /// While NTRIP is active the button reads "stop" rather than "NTRIP".
    /// </summary>
    public string NtripButtonText => IsNtripActive ? "중지" : "NTRIP";

    /// <summary>
    /// Reporting is offered only when a problem reporter instance exists.
    /// </summary>
    public bool IsProblemReportingAvailable => _problemReporter != null;
    public string ProblemReportStatusText =>
        _problemReporter != null ? "좌표와 파일 경로를 지운 사본만 보냅니다" : "제품 키가 설정되지 않아 전송할 수 없습니다";
    public IPackageInstaller? PackageInstaller
    {
        // An instance-level installer overrides the app-wide default; PortEnumerator and
        // ScreenWake follow the same pattern.
        get => _packageInstaller ?? App.PackageInstaller;
        set => _packageInstaller = value;
    }

    [RelayCommand]
    public void CloseErrorDialog()
    {
        ShowErrorDialog = false;
    }

    [RelayCommand]
    public void OpenSettingsFromErrorDialog()
    {
        ShowErrorDialog = false;
        // The error dialog is closed before settings open, so the two overlays are not shown
        // together.
        ShowSettings = true;
    }

    public void NotifyNtripError(string title, string message)
    {
        // Posting lets background NTRIP code call this safely and keeps every change here on the
        // UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            // While a dialog is already showing, later errors are dropped entirely: the client is
            // not stopped again and the message is not replaced.
            if (ShowErrorDialog) return;
            _ntripClient.Stop();
            IsNtripActive = false;

            ErrorDialogTitle = title;
            ErrorDialogMessage = message;
            ShowErrorDialog = true;
            CustomStatusMessage = "[NTRIP 오류] " + message;
            NtripStatusText = "오류: " + message;
            AppLogger.Error("NTRIP", "[오류 팝업 표출] " + title + ": " + message);
        });
    }

    /// 연결된 포트를 다시 훑어 목록을 맞춘다.
    [RelayCommand]
    public void RefreshPorts()
    {
        string[] found;
        var enumerate = PortEnumerator;
        // With no enumerator the user gets a message and the port list is left untouched.
        if (enumerate == null) { CustomStatusMessage = "이 플랫폼에서는 포트를 다시 훑을 수 없습니다"; return; }
        // Enumeration runs on the calling thread. A thrown exception is logged and shown, and the
        // list is not merged.
        try { found = enumerate(); }
        catch (Exception ex)
        {
            AppLogger.Warn("GNSS", "포트 재탐색 실패: " + ex.Message);
            CustomStatusMessage = "포트 재탐색 실패: " + ex.Message;
            return;
        }
        // The merge is posted because it changes AvailablePorts and SelectedPort, which the UI
        // binds to.
        Dispatcher.UIThread.Post(() =>
        {
            var added = MergeDetectedPorts(found);
            // The message covers three cases: nothing was found, some ports are new, or the count
            // is unchanged.
            CustomStatusMessage = found.Length == 0
                ? "연결된 장치를 찾지 못했습니다 (OTG 케이블과 수신기 전원을 확인해 주세요)"
                : added > 0
                    ? $"장치 {added}개를 새로 찾았습니다: {string.Join(", ", found)}"
                    : $"장치 {found.Length}개 (변화 없음)";
            AppLogger.Info("GNSS", "포트 재탐색: " + (found.Length > 0 ? string.Join(", ", found) : "없음"));
        });
    }

    public Func<string[]>? PortEnumerator
    {
        get => _portEnumerator ?? App.SerialPortEnumerator;
        set => _portEnumerator = value;
    }

    public IScreenWake? ScreenWake
    {
        get => _screenWake ?? App.ScreenWake;
        set => _screenWake = value;
    }

    /// <summary>감지 결과(<paramref name="detected"/>)로 포트 목록을 다시 맞춘다.</summary>
    /// <returns>이번에 새로 확인된 포트 수.</returns>
    public int MergeDetectedPorts(IReadOnlyList<string> detected)
    {
        // A null list is treated as empty, which leaves only the selected port or the replay
        // entry.
        detected ??= Array.Empty<string>();
        var before = AvailablePorts.ToList();
        var ports = new List<string>(detected.Count + 2);
        // Duplicates are dropped and detection order is kept.
        foreach (var p in detected) if (!ports.Contains(p)) ports.Add(p);
        // A selected real port stays listed even when it is no longer detected. A replay selection
        // is not kept this way.
        if (!string.IsNullOrWhiteSpace(SelectedPort) && !IsReplayPortName(SelectedPort) && !ports.Contains(SelectedPort))
            ports.Add(SelectedPort);

        var hasRealDevice = ports.Count > 0;
        var replayIsSelectedAndOpen = IsReplayPortName(SelectedPort) && IsConnected;
        // The replay entry is added only when no real port is listed, or when replay is selected
        // and connected. For example, detecting "COM3" while nothing is selected yields only
        // "COM3".
        if (!hasRealDevice || replayIsSelectedAndOpen) ports.Add(ReplayPortName);

        // The bound collection is rewritten only when its contents or order actually differ.
        if (!ports.SequenceEqual(before, StringComparer.Ordinal))
        {
            AvailablePorts.Clear();
            foreach (var p in ports) AvailablePorts.Add(p);
        }

        // 고른 포트가 목록에 남아 있으면 그대로 두고, 없어졌을 때만 첫 포트로 넘어간다.
        if (AvailablePorts.Count == 0)
        {
            SelectedPort = "";
            return 0;
        }
        // The selection moves to the first port only when it is blank or has disappeared from the
        // list.
        if (string.IsNullOrWhiteSpace(SelectedPort) || !AvailablePorts.Contains(SelectedPort))
            SelectedPort = AvailablePorts[0];

        // Counts entries that were not listed before, including a newly added replay entry. Going
        // from [COM3] to [COM3, COM4] returns 1.
        return ports.Count(p => !before.Contains(p));
    }

    /// 고른 포트가 모의 주행인지. SelectedPort 를 직접 비교하지 않게 판단을 한 곳으로 모은다.
    public static bool IsReplayPortName(string? portName) =>
        portName?.StartsWith("Replay", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Replay is recognised by a case-insensitive "Replay" prefix, so any port name with that
    /// prefix counts.
    /// </summary>
    public bool IsReplaySelected => IsReplayPortName(SelectedPort);
}
