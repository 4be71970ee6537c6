using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using Avalonia.Threading;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Settings;
using DorriRix.Core.Gnss;
using DorriRix.Core.Maps;
using DorriRix.Diagnostics;
using DorriRix.Services;

namespace DorriRix.ViewModels;

public sealed partial class MainViewModel
{
    // ------------------------------------------------------------------ server map downloads

    /// <summary>Queues a single map from the catalogue for background download.</summary>
    private void QueueSelectedDownload(ServerMapViewModel row)
    {
        if (_mapDownloads is null)
        {
            return;
        }

        // Not connected (airplane mode, no APN): say so right away and undo the
        // tick, instead of starting a download that can only time out.
        var network = NetworkInfo?.Current ?? Abstractions.Platform.NetworkKind.Unmetered;
        // Programmatic unticks go through _isRevertingCheck so OnServerMapChecked ignores this
        // change instead of treating it as a user untick and cancelling or closing layers.
        if (network == Abstractions.Platform.NetworkKind.None)
        {
            _isRevertingCheck = true;
            row.IsChecked = false;
            _isRevertingCheck = false;
            _selectedForDownload.Remove(row.Entry);
            ServerMapStatusText = "통신에 연결되어 있지 않아 받을 수 없습니다";
            return;
        }

        // Off Wi-Fi the map waits for the user's permission before anything is fetched.
        if (network != Abstractions.Platform.NetworkKind.Unmetered && !_allowMeteredDownload)
        {
            // A map ticked twice while waiting for permission is listed once, so the count and
            // size in the prompt don't grow.
            if (!_pendingBackgroundEntries.Contains(row.Entry))
            {
                // The list is rebuilt as a new collection rather than changed in place.
                _pendingBackgroundEntries = [.. _pendingBackgroundEntries, row.Entry];
            }

            // The prompt covers every waiting map, not just this row. For example, three maps
            // totalling 157,286,400 bytes show as "약 150 MB". With an unknown size of 0 the size
            // part is left out.
            var bytes = _pendingBackgroundEntries.Sum(e => e.SizeBytes);
            var size = bytes > 0 ? $" (약 {bytes / 1024.0 / 1024.0:F0} MB)" : "";
            MeteredWarningMessage =
                $"Wi-Fi 가 아닙니다. 고른 지도 {_pendingBackgroundEntries.Count}개{size}를 받으려 합니다." +
                $"{Environment.NewLine}{Environment.NewLine}이동통신으로 받으면 요금이 나갈 수 있습니다. 지금 받을까요?";
            // This row stays ticked and in _selectedForDownload while the prompt is open. The
            // download starts only once the user agrees.
            ShowMeteredWarning = true;
            row.StatusText = "이동통신 — 허락을 기다립니다";
            return;
        }

        _mapDownloads.Start([row.Entry]);
        StartNetworkWatch();
        var inFlight = _mapDownloads.InFlight;
        // No transfer in flight, or this map is the one in flight, reads as downloading. Otherwise
        // the row names the map it waits behind.
        row.StatusText = inFlight is null || inFlight.Value.Equals(row.Entry)
            ? "받는 중"
            : $"{inFlight.Value.DisplayName} 다음에 받습니다";
    }

    /// <summary>Clears the cached listing so the dialog asks the server again.</summary>
    [RelayCommand]
    public async Task RefreshServerRoundAsync()
    {
        if (string.IsNullOrWhiteSpace(SelectedServerRound))
        {
            await LoadServerMapsAsync();
        }
        else
        {
            _roundCache.TryRemove(SelectedServerRound, out _);
            await ShowRoundAsync(SelectedServerRound);
        }
    }

    /// <summary>
    /// Reacts to a row's tick changing. Ticked and on disk means draw it, ticked and missing means
    /// queue it, unticked means close its layer and stop any unfinished download.
    /// </summary>
    private void OnServerMapChecked(ServerMapViewModel row)
    {
        // Skipped while this class flips checkboxes itself, so a revert does not cancel or queue
        // anything.
        if (_mapDownloads is null || _isRevertingCheck)
        {
            return;
        }

        // The local path is the same for both branches. Unticking uses it to close the layer even
        // when the file is not ready.
        var path = _mapDownloads.GetLocalPath(row.Entry);

        if (!row.IsChecked)
        {
            CloseLayerByPath(path);
            _selectedForDownload.Remove(row.Entry);

            // Unchecking also stops the download itself — otherwise a slow server
            // with many maps ticked would keep queueing behind ones nobody wants.
            if (!_mapDownloads.IsReady(row.Entry))
            {
                _mapDownloads.Cancel(row.Entry);
                _pendingBackgroundEntries = [.. _pendingBackgroundEntries.Where(e => !e.Equals(row.Entry))];
            }

            UpdateServerMapStatus();
            return;
        }

        // The cap is enforced here rather than left to the view: a fully grey
        // checkbox still responds to a tap, and the map only holds so many copies.
        if (CountCheckedServerMaps() > MaxLayers)
        {
            // The guard keeps the revert from reaching the untick branch above.
            _isRevertingCheck = true;
            row.IsChecked = false;
            _isRevertingCheck = false;
            ShowNotice("더 고를 수 없습니다",
                $"한 번에 {MaxLayers}장까지 볼 수 있습니다.{Environment.NewLine}{Environment.NewLine}더 보려면 고른 것 가운데 하나를 먼저 해제하세요.");
            return;
        }

        if (_mapDownloads.IsReady(row.Entry))
        {
            ShowDownloadedMap(row, path);
        }
        else
        {
            _selectedForDownload.Add(row.Entry);
            QueueSelectedDownload(row);
        }

        UpdateServerMapStatus();
    }

    private int CountCheckedServerMaps()
    {
        var count = 0;
        foreach (var row in ServerMaps)
        {
            if (row.IsChecked)
            {
                count++;
            }
        }
        return count;
    }

    private void ShowDownloadedMap(ServerMapViewModel row, string path)
    {
        // Past the layer cap the map stays on disk but is not drawn.
        if (Layers.Count >= MaxLayers)
        {
            row.StatusText = $"받아 둠 — 화면에는 {MaxLayers}장까지만 겹칩니다";
            return;
        }

        AddImageFiles([path]);
        row.StatusText = "화면에 표시 중";
    }

    /// <summary>Ticks the unchecked maps in the listing, up to the layer cap.</summary>
    [RelayCommand]
    public void SelectAllServerMaps()
    {
        // Capped by what is left, not by the whole listing.
        var room = MaxLayers - CountCheckedServerMaps();
        if (room <= 0)
        {
            CustomStatusMessage = $"이미 {MaxLayers}장을 골랐습니다 — 먼저 해제하세요";
            return;
        }

        var added = 0;
        var held = 0;
        foreach (var row in ServerMaps)
        {
            if (row.IsChecked)
            {
                continue;
            }

            if (added >= room)
            {
                held++;
                continue;
            }

            // Rows are ticked in listing order. Rows past the room stay unticked and are only
            // counted for the message.
            row.IsChecked = true;
            added++;
        }

        if (held > 0)
        {
            CustomStatusMessage =
                $"{added}장을 골랐습니다 — {MaxLayers}장 한도라 {held}장은 남겨 두었습니다";
        }

        UpdateServerMapStatus();
    }

    /// <summary>The app went to the background: pause the downloads until it comes back.</summary>
    public void PauseMapDownloads()
    {
        // Returns when there is no downloader or it is already paused. A pause the user made is
        // then never marked as a background pause, so returning to the app does not resume it.
        if (_mapDownloads is not { IsPaused: false })
        {
            return;
        }

        _mapDownloads.Pause();
        _wasPausedByBackground = true;
        UpdateServerMapStatus();
        AppLogger.Info("MAPS", "앱이 뒤로 가 내려받기를 멈췄습니다.");
    }

    /// <summary>Back in front of the user — carry on where it left off.</summary>
    public void ResumeMapDownloads()
    {
        // Only a pause made by PauseMapDownloads is undone here.
        if (!_wasPausedByBackground || _mapDownloads is null)
        {
            return;
        }

        _wasPausedByBackground = false;
        _mapDownloads.Resume();
        UpdateServerMapStatus();
        AppLogger.Info("MAPS", "앱이 앞으로 돌아와 내려받기를 다시 잇습니다.");
    }

    [RelayCommand]
    public void ClearServerMapSelection()
    {
        foreach (var row in ServerMaps)
        {
            row.IsChecked = false;
        }
        UpdateServerMapStatus();
    }

    private void OnMapDownloadProgress(MapDownloadProgress progress)
    {
        // Downloads finish on a background thread; everything they touch is
        // state that has to move on the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            if (progress.State == MapDownloadState.Ready)
            {
                // Counts Ready events per round folder. UpdateRoundProgress caps this at the
                // round's size, and CountReady replaces it with a count from disk.
                _readyPerRound[progress.Entry.Folder] =
                    _readyPerRound.TryGetValue(progress.Entry.Folder, out var ready) ? ready + 1 : 1;
            }

            // Round rows only move map by map; the fraction of the map in flight
            // keeps a large download visibly moving.
            UpdateRoundProgress(
                progress.TotalBytes > 0
                    ? Math.Clamp((double)progress.ReceivedBytes / progress.TotalBytes, 0, 1)
                    : 0,
                progress.State == MapDownloadState.Downloading ? progress.Entry.Folder : null);

            if (progress.State == MapDownloadState.Downloading)
            {
                var amount = progress.TotalBytes > 0
                    ? $"{progress.ReceivedBytes / 1024.0 / 1024.0:F0}/{progress.TotalBytes / 1024.0 / 1024.0:F0} MB" +
                      (progress.Message == "이어받는 중" ? " (이어받기)" : "")
                    : progress.Message;

                // The speed lets the user judge whether a large map is worth the
                // wait on the current network.
                var speed = progress.SpeedText;
                _activeDownloadText = speed.Length > 0
                    ? $"{progress.Entry.DisplayName} {amount} · {speed}"
                    : $"{progress.Entry.DisplayName} {amount}";
            }
            else if (_activeDownloadText.StartsWith(progress.Entry.DisplayName, StringComparison.Ordinal))
            {
                _activeDownloadText = progress.State == MapDownloadState.Failed
                    ? $"{progress.Entry.DisplayName} {progress.Message}"
                    : "";
            }
            // Updated before the row lookup so the status line is current even when the row is
            // gone.
            UpdateServerMapStatus();

            var row = ServerMaps.FirstOrDefault(m => m.Entry.Equals(progress.Entry));
            if (row is null)
            {
                // The row can disappear while a transfer is still running, when a
                // newer listing replaces the catalogue.
                return;
            }

            row.Apply(progress);

            // The map came in while its row is ticked: draw it now.
            if (progress.State == MapDownloadState.Ready && row.IsChecked && _mapDownloads is not null)
            {
                var path = _mapDownloads.GetLocalPath(row.Entry);
                // Paths are compared ignoring case, so a map that is already a layer is not added
                // a second time.
                if (!Layers.Any(layer => string.Equals(layer.FilePath, path, StringComparison.OrdinalIgnoreCase)))
                {
                    ShowDownloadedMap(row, path);
                }
            }

            // Runs again after the row and layers changed, because the first call ran before them.
            UpdateServerMapStatus();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// What the server map status line says: the active download, or how many
    /// maps are ticked.
    /// </summary>
    private void UpdateServerMapStatus()
    {
        // Anything in flight, queued or waiting for permission counts as active.
        IsDownloadActive = _mapDownloads is not null
            && (_mapDownloads.InFlight is not null
                || _mapDownloads.PendingCount > 0
                || _pendingBackgroundEntries.Count > 0);

        // With no listing there are no ticks to count. An empty download text leaves the last
        // message in place.
        if (ServerMaps.Count == 0)
        {
            // No listing: only the download text can be shown.
            if (_activeDownloadText.Length > 0)
            {
                ServerMapStatusText = _activeDownloadText;
            }
            return;
        }

        if (_activeDownloadText.Length > 0)
        {
            ServerMapStatusText = _mapDownloads is not null && _mapDownloads.IsPaused
                ? _activeDownloadText + " · 멈춤"
                : _activeDownloadText;
            return;
        }

        var checkedCount = 0;
        foreach (var row in ServerMaps)
        {
            if (row.IsChecked)
            {
                checkedCount++;
            }
        }

        var selected = checkedCount > 0 ? $"고른 것 {checkedCount}개" : "";

        if (_mapDownloads is not null && _mapDownloads.IsPaused)
        {
            ServerMapStatusText = selected.Length == 0 ? "멈춤" : selected + " · 멈춤";
            return;
        }

        if (selected.Length > 0)
        {
            ServerMapStatusText = selected;
        }
        // Otherwise keep whatever the last download / failure message said.
    }

    /// <summary>
    /// Mirrors the download state into the round progress rows, using the ready
    /// counts kept per round.
    /// </summary>
    private void UpdateRoundProgress(double inFlightFraction, string? inFlightFolder)
    {
        // Starts true only when there are rows and nothing is in flight. Any round without a
        // listing or with missing maps clears it.
        var allReady = RoundProgress.Count > 0 && inFlightFolder is null;

        foreach (var row in RoundProgress)
        {
            // A round with no cached listing shows 0/0 and 0%.
            if (!_roundCache.TryGetValue(row.Folder, out var entries) || entries.Count == 0)
            {
                row.Total = 0;
                row.Ready = 0;
                row.Percent = 0;
                allReady = false;
                continue;
            }

            var ready = _readyPerRound.TryGetValue(row.Folder, out var count) ? count : 0;
            row.Total = entries.Count;
            row.Ready = Math.Min(ready, entries.Count);

            // The map in flight adds its fraction so a large download visibly moves.
            var done = row.Ready + (row.Folder == inFlightFolder ? inFlightFraction : 0);
            // For example, a round of 8 with 3 ready and half of the fourth received gives 3.5 ×
            // 100 / 8 = 43.75%. The clamp holds it between 0 and 100.
            row.Percent = Math.Clamp(done * 100 / entries.Count, 0, 100);
            if (row.Ready < row.Total)
            {
                allReady = false;
            }
        }

        AllMapsDownloaded = allReady;
    }

    /// <summary>Counts what is already on disk for a round.</summary>
    private void CountReady(string folder, IReadOnlyList<MapCatalogEntry> entries)
    {
        if (_mapDownloads is null)
        {
            return;
        }

        // Overwrites the event-based count with what is actually on disk.
        _readyPerRound[folder] = entries.Count(_mapDownloads.IsReady);
    }

    /// <summary>
    /// Ticks catalogue rows whose local file is open as a layer, and unticks ready
    /// rows whose layer is no longer open.
    /// </summary>
    private void SyncServerMapChecks()
    {
        if (ServerMaps.Count == 0 || _mapDownloads is null)
        {
            return;
        }

        var openPaths = Layers.Select(layer => layer.FilePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // One flag covers the whole loop, so none of these changes cancels, queues or closes
        // anything.
        _isRevertingCheck = true;
        foreach (var row in ServerMaps)
        {
            var open = openPaths.Contains(_mapDownloads.GetLocalPath(row.Entry));
            if (open && !row.IsChecked)
            {
                row.IsChecked = true;
                row.StatusText = "화면에 표시 중";
            }
            else if (!open && row.IsChecked && row.IsReady)
            {
                row.IsChecked = false;
            }
        }
        _isRevertingCheck = false;
    }

    private void InitializeProblemReporter()
    {
        // The ZalnoRel report service is the only consumer of the key: without it the
        // automatic report has nowhere to send anything to.
        var key = ReportProductKey.Resolve();
        // Without a key _problemReporter stays null, and SendProblemReportAsync tells the user the
        // log cannot be sent.
        if (string.IsNullOrWhiteSpace(key))
        {
            AppLogger.Info("REPORT", "제품 키가 없어 문제 로그 전송을 끕니다.");
            return;
        }

        try
        {
            var api = new DorriRixReportApi(key, () => AppLogger.CurrentLogFilePath ?? "");
            // The setting is read through a delegate on each use, so turning reporting on or off
            // takes effect without rebuilding the reporter.
            _problemReporter = new ProblemReporter(
                api,
                () => SendProblemReports,
                message => Dispatcher.UIThread.Post(() => CustomStatusMessage = message));
            AppLogger.Info("REPORT", "문제 로그 전송 준비됨 (좌표·경로 삭제 후 전송)");
        }
        catch (Exception ex)
        {
            // A report problem is never a reason to not start the app.
            AppLogger.Warn("REPORT", $"문제 로그 전송을 준비하지 못했습니다: {ex.Message}");
        }
    }

    /// <summary>Sends the diagnostic log right away.</summary>
    [RelayCommand]
    public async Task SendProblemReportAsync()
    {
        if (_problemReporter is null)
        {
            CustomStatusMessage = "제품 키가 설정되지 않아 로그를 보낼 수 없습니다";
            return;
        }

        CustomStatusMessage = "로그를 보내는 중...";
        var result = await _problemReporter.SendNowAsync("사용자가 직접 보낸 진단 로그입니다.", CancellationToken.None);
        CustomStatusMessage = result.Message;
    }

    private void PersistNtripSetting(string what)
    {
        // Values loaded at startup assign these properties too. Saving then would rewrite the file
        // with a half-loaded state.
        if (_isInitializing)
        {
            return;
        }

        PersistSettings();
        CustomStatusMessage = IsNtripActive
            ? $"{what} 저장했습니다 — NTRIP 을 멈췄다 다시 시작해야 적용됩니다"
            : $"{what} 저장했습니다";
    }

    // ------------------------------------------------------------------ full screen / map view

    public bool ShowChrome => !IsFullScreen;

    public bool ShowLinkStatusBarInView => ShowLinkStatusBar && !IsFullScreen;

    public bool ShowBasemapKindButton => ShowBasemap && !IsFullScreen;

    [RelayCommand]
    public void ToggleFullScreen()
    {
        IsFullScreen = !IsFullScreen;
        AppLogger.Info("UI", IsFullScreen ? "전체 화면" : "전체 화면 끝");
    }

    /// <summary>
    /// Keeps the map view where the user left it so the next launch can restore it.
    /// Only a valid view (<see cref="MapViewState.IsValid"/>) is persisted.
    /// </summary>
    public void RememberMapView(MapViewState view)
    {
        // Returning on an unchanged view keeps repeated map view events from rewriting the
        // settings file.
        if (!view.IsValid || view == _savedMapView)
        {
            return;
        }

        _savedMapView = view;
        PersistSettings();
    }

    // ------------------------------------------------------------------ settings actions

    public bool IsUbloxProfile => ReceiverProfile == ReceiverProfile.Ublox;
    public bool IsUnicoreProfile => ReceiverProfiles.IsUnicore(ReceiverProfile);

    public string ReceiverProfileHint => ReceiverProfile switch
    {
        ReceiverProfile.UnicoreBinary =>
            "연결할 때 이 포트의 NMEA 를 모두 끄고 바이너리(BESTNAVB)와 안전망 GGA 한 줄(1Hz)만 받습니다. 바이너리 해를 못 읽어도 GGA 로 좌표가 나옵니다. 수신기에는 저장하지 않아 전원을 끊으면 원래대로 돌아갑니다.",
        ReceiverProfile.UnicoreNmea =>
            "연결할 때 이 포트의 NMEA 를 모두 끄고 GGA 한 가지만 받습니다. 수신기에는 저장하지 않아 전원을 끊으면 원래대로 돌아갑니다.",
        _ =>
            "UBX 전환이 켜져 있으면 연결할 때 UBX 출력으로 바꿉니다(수신기에 저장하지 않음).",
    };

    [RelayCommand]
    private void TogglePointCoordinates() => ShowPointCoordinates = !ShowPointCoordinates;

    private void PersistSettings()
    {
        var settings = new AppSettings
        {
            NtripHost = NtripHost,
            NtripPort = NtripPort,
            NtripMountPoint = NtripMountPoint,
            NtripUsername = NtripUsername,
            NtripPassword = NtripPassword,
            LastImagePath = _lastLoadedImagePath ?? "",
            LastServerRound = _savedServerRound,
            ViewEasting = _savedMapView?.Easting,
            ViewNorthing = _savedMapView?.Northing,
            ViewMetersPerPixel = _savedMapView?.MetersPerPixel,
            ImageFilter = ImageFilter,
            ShowPointCoordinates = ShowPointCoordinates,
            ReceiverProfile = ReceiverProfile,

            // Every open layer, in order. The pending list from startup wins while it
            // is still set, so closing during the restore cannot lose the stack.
            OpenImagePaths = _pendingImageRestore?.ToList()
                ?? Layers.Select(layer => layer.FilePath).ToList(),
            MeasurementRateHz = MeasurementRateHz,
            TrailSeconds = TrailSeconds,
            SwitchReceiverToUbx = SwitchReceiverToUbx,
            SerialBaudRate = SerialBaudRate,
            SendProblemReports = SendProblemReports,
            AutoStartNtrip = AutoStartNtrip,
            AutoSelectMountPoint = AutoSelectMountPoint,
            BasemapSourceId = BasemapSourceId,
            // The help prompt is asked only once.
            HasAskedAboutHelp = _hasAskedAboutHelp,
            // Survive the next launch even with no receiver attached (indoors).
            LastLatitude = double.IsFinite(_lastKnownLatitude) ? _lastKnownLatitude : null,
            LastLongitude = double.IsFinite(_lastKnownLongitude) ? _lastKnownLongitude : null,
            ShowBasemap = ShowBasemap,
            // Any write counts as "user already chose", even when the value is OFF.
            BasemapDefaultApplied = true,

            // Written unconditionally like BasemapDefaultApplied.
            BasemapOpacity = BasemapCustomOpacity,
            BasemapOpacityChosen = true,
        };

        AppSettingsStorage.Save(settings);
    }

    [RelayCommand]
    public void ToggleSettings()
    {
        ShowSettings = !ShowSettings;
    }

    /// <summary>Asks for confirmation before the settings are reset.</summary>
    [RelayCommand]
    public void AskResetSettings() => ShowResetPrompt = true;

    [RelayCommand]
    public void DismissResetPrompt() => ShowResetPrompt = false;

    /// <summary>설정 창에서 고치는 값들. 켤 때의 복원(ApplySettings)과 기본값 되돌리기가 함께 쓴다.</summary>
    private void ApplyUserSettings(AppSettings settings)
    {
        NtripHost = settings.NtripHost;
        NtripPort = settings.NtripPort;
        NtripMountPoint = settings.NtripMountPoint;
        NtripUsername = settings.NtripUsername;
        NtripPassword = settings.NtripPassword;
        MeasurementRateHz = settings.MeasurementRateHz;
        TrailSeconds = settings.TrailSeconds;
        SwitchReceiverToUbx = settings.SwitchReceiverToUbx;
        ReceiverProfile = settings.ReceiverProfile;
        SerialBaudRate = settings.SerialBaudRate;
        SendProblemReports = settings.SendProblemReports;
        AutoStartNtrip = settings.AutoStartNtrip;
        AutoSelectMountPoint = settings.AutoSelectMountPoint;
        // An unknown stored id falls back to the default source.
        BasemapSourceId = BasemapSources.Get(settings.BasemapSourceId).Id;
    }

    [RelayCommand]
    public void ResetSettings()
    {
        // NTRIP is stopped before the host and mount point change, so the running session does not
        // keep the old ones.
        ShowResetPrompt = false;

        // The running session would otherwise keep using the old host/mount point
        // until reconnected by hand.
        if (IsNtripActive)
        {
            ToggleNtrip();
        }

        ApplyUserSettings(new AppSettings());
        // Saved once, after all fields hold their defaults.
        PersistSettings();

        // Says that the downloaded maps and the survey points are untouched.
        CustomStatusMessage = "설정을 기본값으로 되돌렸습니다 — 받아 둔 지도와 측점은 그대로입니다";
        AppLogger.Info("APP", "설정을 기본값으로 되돌렸습니다.");
    }

    // ------------------------------------------------------------------ release notes / help / logs

    public string CurrentVersionText =>
        typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "?";

    [RelayCommand]
    public void ToggleReleaseNotes()
    {
        ShowReleaseNotes = !ShowReleaseNotes;
        // Notes are read once. After a failed read the list stays empty, so the next open tries
        // again.
        if (!ShowReleaseNotes || ReleaseNotes.Count > 0)
        {
            return;
        }

        // The recent entries only.
        try
        {
            using var stream = Avalonia.Platform.AssetLoader.Open(
                new Uri("avares://DorriRix/Assets/CHANGELOG.md"));
            using var reader = new System.IO.StreamReader(stream);
            // Only the 20 most recent entries are parsed.
            foreach (var entry in ChangelogParser.Parse(reader.ReadToEnd(), 20))
            {
                ReleaseNotes.Add(entry);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("APP", $"변경 이력을 읽지 못했습니다: {ex.Message}");
            CustomStatusMessage = "변경 이력을 읽지 못했습니다";
        }
    }

    public string HelpUrl => "https://help.example/dorririx/help.html";

    [RelayCommand]
    public void OpenHelp()
    {
        ShowHelpPrompt = false;
        MarkHelpAsked();

        // With no handler attached the URL is shown in the status line instead.
        if (OpenUrlRequested is null)
        {
            CustomStatusMessage = $"브라우저에서 {HelpUrl} 을 열어 주세요";
            return;
        }

        OpenUrlRequested(HelpUrl);
        AppLogger.Info("APP", "도움말을 열었습니다.");
    }

    [RelayCommand]
    public void DismissHelpPrompt()
    {
        ShowHelpPrompt = false;
        MarkHelpAsked();
        CustomStatusMessage = "도움말은 설정에서 언제든 볼 수 있습니다";
    }

    private void MarkHelpAsked()
    {
        // The file is written only the first time either help button is used.
        if (_hasAskedAboutHelp)
        {
            return;
        }

        _hasAskedAboutHelp = true;
        PersistSettings();
    }

    [RelayCommand]
    public void ToggleLogs()
    {
        ShowLogs = !ShowLogs;
        if (!ShowLogs)
        {
            return;
        }

        // The view is refilled from the logger each time it opens, with at most MaxLogLines of the
        // newest entries.
        LogLines.Clear();
        foreach (var entry in AppLogger.GetRecentLogs().TakeLast(MaxLogLines))
        {
            LogLines.Add(entry.ToString());
        }
    }

    [RelayCommand]
    public void ClearLogs()
    {
        LogLines.Clear();
        AppLogger.Info("LOG", "인앱 로그 화면 초기화됨");
    }

    [RelayCommand]
    public void OpenLogFolder()
    {
        try
        {
            var dir = AppLogger.LogDirectory;
            // A missing folder is left without any message or log line.
            if (System.IO.Directory.Exists(dir))
            {
                // UseShellExecute lets the platform's file manager open the folder. Without it,
                // starting a directory as a process fails.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = dir,
                    UseShellExecute = true,
                });
                AppLogger.Info("LOG", "로그 폴더 열기: " + dir);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("LOG", "로그 폴더 열기 실패: " + ex.Message);
        }
    }

    public string FixBadgeText => Fix.Quality switch
    {
        FixQuality.RtkFixed => "RTK FIX",
        FixQuality.RtkFloat => "RTK FLOAT",
        FixQuality.Differential => "DGPS",
        FixQuality.Single => "SINGLE",
        _ => IsConnected ? "측위 대기 중" : "수신기 분리됨",
    };

    /// <summary>
    /// A new brush is created on each read.
    /// </summary>
    public IBrush FixBadgeBackground => Fix.Quality switch
    {
        FixQuality.RtkFixed => new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)),
        FixQuality.RtkFloat => new SolidColorBrush(Color.FromRgb(0xEA, 0xB3, 0x08)),
        FixQuality.Single or FixQuality.Differential => new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)),
        _ => new SolidColorBrush(Color.FromRgb(0x4B, 0x55, 0x63)),
    };

    public string StatusLine
    {
        get
        {
            // A custom message takes over the whole line, including the position.
            if (!string.IsNullOrEmpty(CustomStatusMessage))
            {
                return CustomStatusMessage;
            }

            if (!Fix.CanDisplay)
            {
                return IsConnected
                    ? "위성 신호 수신 중 (유효 좌표 대기)..."
                    : "수신기 연결 안 됨";
            }

            return $"{Fix.Position.Latitude:F7}°N  " +
                   $"{Fix.Position.Longitude:F7}°E  ·  위성 {Fix.SatellitesUsed}개  ·  {HorizontalAccuracyText}";
        }
    }
}
