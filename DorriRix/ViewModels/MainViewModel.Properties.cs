/*
 * Holds the main view model's observable state for stake-out guidance, point moving and coordinate
 * editing, and reacts to property changes through generated partial hooks. Most hooks raise change
 * notifications for the computed display properties that depend on the changed value. Unless
 * settings are still being loaded (_isInitializing), they then save settings and set
 * CustomStatusMessage. Hooks that clamp a value assign the corrected value back to the property,
 * which runs the same hook again, and that second pass does the saving. OnShowBasemapChanged and
 * ToggleBasemap share _basemapStep, so a change from either side takes the same path.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorriRix.Abstractions.Ntrip;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Gnss;
using DorriRix.Core.Maps;
using DorriRix.Core.Ntrip;
using DorriRix.Core.Raster;
using DorriRix.Core.Settings;
using DorriRix.Core.Staking;

namespace DorriRix.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>측설 목표 포인트 번호(0=없음).</summary>
    [ObservableProperty]
    public partial int TargetNumber { get; set; }

    [ObservableProperty]
    public partial StakeGuidance Guidance { get; set; } = StakeGuidance.None;

    [ObservableProperty]
    public partial bool CanUndoRemove { get; set; }

    [ObservableProperty]
    public partial string UndoRemoveText { get; set; } = "";

    /// <summary>선택한(이동 중인) 포인트 번호(0=없음).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMovingPoint))]
    [NotifyPropertyChangedFor(nameof(MovingPointTitle))]
    [NotifyPropertyChangedFor(nameof(MovingPointDetail))]
    public partial int SelectedPointNumber { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NudgeStepText))]
    public partial double NudgeStepMeters { get; set; } = MapNudge.FallbackStepMeters;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditingCoordinate))]
    [NotifyPropertyChangedFor(nameof(EditingCoordinateTitle))]
    public partial int EditingPointNumber { get; set; }

    [ObservableProperty]
    public partial string EditLatitudeText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string EditLongitudeText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string EditCoordinateError { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool NeedsManualInstall { get; set; }

    partial void OnBasemapOpacityChanged(double value)
    {
        OnPropertyChanged(nameof(BasemapButtonText));
    }

    /// <summary>
    /// 설정의 "배경지도 깔기" 칸이 ShowBasemap 을 바로 바꾸면 지도 단추와 같은 길로 켜고 끈다(켜면 기본 30 %).
    /// ToggleBasemap 이 바꾼 것은 단계와 맞으므로 그냥 지나간다.
    /// </summary>
    partial void OnShowBasemapChanged(bool value)
    {
        // If the checkbox already agrees with whether the step is Off, the change came from
        // ToggleBasemap or changes nothing, so the hook returns; without this, ToggleBasemap would
        // run again.
        if (value == (_basemapStep != BasemapStep.Off))
            return;
        // Sets the step to the opposite of the requested state, so the ToggleBasemap call that
        // follows moves from that step: from Off when turning on, and from Full when turning off.
        _basemapStep = value ? BasemapStep.Off : BasemapStep.Full;
        ToggleBasemap();
    }

    partial void OnBasemapCustomOpacityChanged(double value)
    {
        OnPropertyChanged(nameof(BasemapCustomPercent));
        OnPropertyChanged(nameof(BasemapCustomText));
    }

    partial void OnBasemapSourceIdChanged(string value)
    {
        // A source id restored while loading is not applied to the tiles, saved or announced here.
        if (_isInitializing)
            return;

        var source = BasemapSources.Get(value);
        // With no tile layer yet (_basemapTiles is null), the new source is still saved and
        // announced; only the tile switch is skipped.
        _basemapTiles?.SetSource(source);
        OnPropertyChanged(nameof(BasemapAttribution));
        OnPropertyChanged(nameof(BasemapCacheSizeText));
        OnPropertyChanged(nameof(BasemapKindText));
        PersistSettings();
        CustomStatusMessage = "배경지도를 " + source.DisplayName + " 으로 바꿨습니다";
    }

    // 리포트 드롭다운 선택 바뀜 → 현황표 전체 재구성 (현장에서 과거 차수를 고르는 경로)
    partial void OnSelectedServerRoundChanged(string? value)
    {
        // A null or blank selection is ignored, so _savedServerRound keeps the last real round.
        if (string.IsNullOrWhiteSpace(value))
            return;
        _savedServerRound = value;
        PersistSettings();
        // Not awaited: the table is rebuilt in the background after the hook returns.
        _ = ShowRoundAsync(value);
    }

    partial void OnSelectedMountPointChanged(NtripMountPoint? value)
    {
        // Only a non-null item with a non-blank name is copied; the assignment runs
        // OnNtripMountPointChanged, which saves it.
        if (value is { } mountPoint && !string.IsNullOrWhiteSpace(mountPoint.MountPoint))
        {
            NtripMountPoint = mountPoint.MountPoint;
        }
    }

    partial void OnAutoSelectMountPointChanged(bool value)
    {
        // 저장값을 읽는 도중(_isInitializing)의 대입은 무시 — 복원 시 설정을 덮어쓰지 않는다
        if (_isInitializing)
            return;

        PersistSettings();
        ApplyMountPointChoice(false);
    }

    /// <summary>
    /// 설정 창을 열 때마다 받아 둔 타일 크기를 다시 세고, 캐스터의 마운트포인트 목록을 새로 받는다(캐스터 주소가 있을 때).
    /// </summary>
    partial void OnShowSettingsChanged(bool value)
    {
        // Opening the settings pane refreshes these; closing it does nothing.
        if (value)
        {
            OnPropertyChanged(nameof(BasemapCacheSizeText));
            _ = LoadMountPointsAsync();
        }
    }

    partial void OnFixChanged(GnssFix value)
    {
        // Stores the position before the badge and status texts below are re-read.
        RememberLastKnownPosition(in value);
        OnPropertyChanged(nameof(FixBadgeText));
        OnPropertyChanged(nameof(FixBadgeBackground));
        OnPropertyChanged(nameof(IsGnssReceivingNoFix));
        OnPropertyChanged(nameof(GnssLinkStatusBrush));
        OnPropertyChanged(nameof(GnssLinkStatusText));
        OnPropertyChanged(nameof(GnssDotBlink));
        OnPropertyChanged(nameof(HorizontalAccuracyText));
        OnPropertyChanged(nameof(StatusLine));
    }

    partial void OnSelectedPortChanged(string value)
    {
        OnPropertyChanged(nameof(IsReplaySelected));
        OnPropertyChanged(nameof(GnssLinkStatusText));

        // The notices below appear only when the user picks the replay port; restoring it at
        // startup still raises the two notifications above.
        if (_isInitializing || !IsReplayPortName(value))
            return;

        ShowNotice("모의 주행을 골랐습니다",
            "이것은 실제 GNSS 수신기가 아니라 테스트용 모의 주행입니다." + Environment.NewLine + Environment.NewLine +
            "화면에 나오는 위치는 앱이 만들어 낸 값이고 실제 측위가 아닙니다. 이 상태의 좌표로 말뚝을 박거나 타점하지 마십시오." + Environment.NewLine + Environment.NewLine +
            "실제 수신기를 쓰려면 USB 로 연결한 뒤 «수신기 연결» 왼쪽의 다시 찾기 버튼으로 장치를 찾아 목록에서 고르세요.");
        AppLogger.Warn("GNSS", "모의 주행 선택됨 — 화면의 위치는 실제 측위가 아니다.");
    }

    partial void OnIsConnectedChanged(bool value)
    {
        OnPropertyChanged(nameof(ConnectionButtonText));
        OnPropertyChanged(nameof(StatusLine));
        OnPropertyChanged(nameof(FixBadgeText));
    }

    partial void OnLinkPhaseChanged(GnssLinkPhase value)
    {
        OnPropertyChanged(nameof(GnssLinkStatusText));
        OnPropertyChanged(nameof(GnssLinkStatusBrush));
        OnPropertyChanged(nameof(IsGnssReceivingNoFix));
        OnPropertyChanged(nameof(GnssDotBlink));
    }

    partial void OnNtripStateChanged(NtripConnectionState value)
    {
        UpdateNtripStatusText();
    }

    partial void OnShowLinkDetailChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowLinkStatusBar));
        OnPropertyChanged(nameof(ShowLinkStatusBarInView));
    }

    partial void OnIsNtripActiveChanged(bool value)
    {
        OnPropertyChanged(nameof(NtripButtonText));

        if (value)
        {
            // Created on first activation and reused afterwards; it ticks on the Avalonia
            // dispatcher once per second.
            _ntripHealthTimer ??= new Avalonia.Threading.DispatcherTimer(TimeSpan.FromSeconds(1), Avalonia.Threading.DispatcherPriority.Normal,
                (_, _) => RefreshNtripHealth());
            _ntripHealthTimer.Start();
        }
        else
        {
            _ntripHealthTimer?.Stop();
        }
        // Runs right away so the display updates without waiting for the first tick, and it also
        // runs after the timer stops.
        RefreshNtripHealth();
    }

    /// <summary>
    /// Every NTRIP field change is saved through PersistNtripSetting; the username and password
    /// hooks leave the value out of the message text.
    /// </summary>
    partial void OnNtripHostChanged(string value) => PersistNtripSetting("캐스터 주소를 " + value + " 로");

    partial void OnNtripPortChanged(int value) => PersistNtripSetting($"포트를 {value} 로");

    partial void OnNtripMountPointChanged(string value) => PersistNtripSetting("마운트포인트를 " + value + " 로");

    partial void OnNtripUsernameChanged(string value) => PersistNtripSetting("아이디를");

    partial void OnNtripPasswordChanged(string value) => PersistNtripSetting("비밀번호를");

    partial void OnMeasurementRateHzChanged(int value)
    {
        var clamped = AppSettingsLimits.ClampMeasurementRateHz(value);
        // When the clamp changes the value, assigning it back runs this hook again with the
        // clamped value, and that pass saves it. Returning here keeps the first pass from saving
        // too.
        if (clamped != value)
        {
            // 손으로 바꾼 값을 허용 범위로 되돌림 — 값을 고칠 때 이 훅이 한 번 더 돌아 저장·안내까지 처리한다
            MeasurementRateHz = clamped;
            return;
        }

        // Clamping above still runs during loading, so an out-of-range saved value is corrected;
        // only saving and the message are skipped.
        if (_isInitializing)
            return;

        PersistSettings();
        AppLogger.Info("SETTINGS", $"측위 주기 설정: {value}Hz (측정 간격 {AppSettingsLimits.MeasurementIntervalMilliseconds(value)}ms)");
        // A new rate is only saved, so a connected receiver keeps its current rate until it
        // reconnects; the message says so.
        CustomStatusMessage = IsConnected
            ? $"측위 주기를 {value}Hz 로 저장했습니다 — 수신기에는 다시 연결할 때 적용됩니다"
            : $"측위 주기를 {value}Hz 로 저장했습니다";
    }

    partial void OnTrailSecondsChanged(int value)
    {
        var clamped = AppSettingsLimits.ClampTrailSeconds(value);
        if (clamped != value)
        {
            TrailSeconds = clamped;
            return;
        }

        // Zero, after clamping, clears the trail instead of setting a zero window. Positive values
        // set the window length, for example 30 gives 30 seconds. This also runs during loading,
        // so a restored value takes effect.
        if (value <= 0)
            Trail.Clear();
        else
            Trail.Window = TimeSpan.FromSeconds(value);

        if (_isInitializing)
            return;

        PersistSettings();
        CustomStatusMessage = value <= 0 ? "이동 궤적을 표시하지 않습니다" : $"이동 궤적을 {value}초간 남깁니다";
    }

    partial void OnSwitchReceiverToUbxChanged(bool value)
    {
        if (_isInitializing)
            return;

        PersistSettings();
        CustomStatusMessage = value
            ? "연결할 때 수신기를 UBX 출력으로 전환합니다 (수신기에 저장하지 않음)"
            : "수신기 설정을 건드리지 않고 지금 나오는 형식을 그대로 읽습니다";
    }

    partial void OnSerialBaudRateChanged(int value)
    {
        // A non-positive rate, for example 0, is replaced by 230400; the reassignment runs this
        // hook again, and that pass saves it.
        if (value <= 0)
        {
            SerialBaudRate = 230400;
            return;
        }

        if (_isInitializing)
            return;

        PersistSettings();
        CustomStatusMessage = IsConnected
            ? $"통신 속도를 {value:N0} bps 로 저장했습니다 — 다시 연결할 때 적용됩니다"
            : $"통신 속도를 {value:N0} bps 로 저장했습니다";
    }

    partial void OnSendProblemReportsChanged(bool value)
    {
        if (_isInitializing)
            return;

        PersistSettings();
        CustomStatusMessage = value ? "오류가 나면 로그를 자동으로 보냅니다 (좌표·경로 삭제본)" : "로그를 자동으로 보내지 않습니다";
    }

    partial void OnAutoStartNtripChanged(bool value)
    {
        if (_isInitializing)
            return;

        PersistSettings();
        CustomStatusMessage = value ? "수신기가 연결되면 NTRIP 을 자동으로 시작합니다" : "NTRIP 은 직접 눌러 시작합니다";
    }

    partial void OnCustomStatusMessageChanged(string value)
    {
        OnPropertyChanged(nameof(StatusLine));
    }

    partial void OnAllMapsDownloadedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowLinkStatusBar));
        OnPropertyChanged(nameof(ShowLinkStatusBarInView));
    }

    partial void OnImageFilterChanged(ImageFilterMode value)
    {
        if (_isInitializing)
            return;

        PersistSettings();
        // The display name comes from the matching choice; if none matches, the enum name is
        // shown.
        var choice = ImageFilterChoices.FirstOrDefault(choice => choice.Mode == value);
        CustomStatusMessage = "영상 필터: " + (choice?.DisplayName ?? value.ToString());
    }

    partial void OnReceiverProfileChanged(ReceiverProfile value)
    {
        if (_isInitializing)
            return;

        PersistSettings();
        // Any profile other than the two Unicore ones is reported as u-blox.
        CustomStatusMessage = value switch
        {
            ReceiverProfile.UnicoreBinary => "수신기 종류: Unicore UM960·UM980·UM982 바이너리 — 다시 연결할 때 적용됩니다",
            ReceiverProfile.UnicoreNmea => "수신기 종류: Unicore UM960·UM980·UM982 NMEA 최소 — 다시 연결할 때 적용됩니다",
            _ => "수신기 종류: u-blox — 다시 연결할 때 적용됩니다"
        };
    }

    partial void OnShowPointCoordinatesChanged(bool value)
    {
        if (_isInitializing)
            return;

        PersistSettings();
        CustomStatusMessage = value ? "점 좌표를 지도에 적습니다" : "점 좌표를 숨기고 이름만 적습니다";
    }
}
