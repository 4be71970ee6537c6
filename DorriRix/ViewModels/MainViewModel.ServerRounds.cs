/*
 * Keeps the on-screen map catalog in step with an FTP server and drives map downloads and GNSS
 * receiver setup. LoadServerMapsAsync lists round folders and merges new ones into ServerRounds
 * and RoundProgress in sorted order on the UI thread. ReadRoundAsync then lists each round's map
 * files once, caching them in _roundCache behind _listGate. Downloads go through a lazily created
 * MapDownloadService, and TryStartBackgroundDownload, CheckNetworkChange and the allow/deny
 * commands share _pendingBackgroundEntries and _allowMeteredDownload to hold, pause or resume work
 * on metered or lost networks. The last part asks a u-blox receiver for its version to narrow the
 * RTCM types passed on from NTRIP, and sends Unicore output commands, later checking that binary
 * fixes arrive and falling back to GGA.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorriRix.Abstractions.Gnss;
using DorriRix.Abstractions.Platform;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Ftp;
using DorriRix.Core.Gnss.Ubx;
using DorriRix.Core.Gnss.Unicore;
using DorriRix.Core.Maps;
using DorriRix.Core.Ntrip;
using DorriRix.Core.Settings;
using DorriRix.Services;
using DorriRix.Storage;

namespace DorriRix.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>서버 차수 목록을 다시 읽는다.</summary>
    [RelayCommand]
    public async Task RefreshServerRoundsAsync() => await LoadServerMapsAsync();

    /// <summary>서버 지도 시트를 열 때마다 차수 목록을 새로 읽는다.</summary>
    partial void OnShowServerMapsChanged(bool value)
    {
        // Only opening the sheet reloads; closing it does nothing. The task is discarded so the
        // setter returns at once, and failures are logged inside LoadServerMapsAsync.
        if (value)
        {
            _ = LoadServerMapsAsync();
        }
    }

    void StartRoundWatch()
    {
        // A non-null token source marks a running watch, so repeated calls start only one loop.
        if (_roundWatchCts != null) return;
        var cts = new CancellationTokenSource();
        _roundWatchCts = cts;
        // The loop runs off the UI thread; LoadServerMapsAsync marshals its own collection changes
        // back to the dispatcher.
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(RoundWatchInterval);
            try
            {
                // Cancelling cts makes WaitForNextTickAsync throw OperationCanceledException,
                // which the first catch swallows to end the loop quietly.
                while (await timer.WaitForNextTickAsync(cts.Token).ConfigureAwait(false))
                {
                    // Ticks while in the background or offline are skipped, not queued. A null
                    // NetworkInfo does not block the reload.
                    if (!_isForeground || NetworkInfo is { Current: NetworkKind.None })
                    {
                        continue;
                    }
                    await LoadServerMapsAsync().ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other exception ends the loop for good, and because _roundWatchCts stays
                // set, StartRoundWatch will not start another.
                AppLogger.Warn("MAPS", "새 차수 살피기가 멈췄습니다: " + ex.Message);
            }
        });
    }

    async Task LoadServerMapsAsync()
    {
        IReadOnlyList<FtpEntry> folders;
        try
        {
            // A fresh connection per listing, disposed as soon as the root listing has been read.
            await using var ftp = new FtpClient(MapCatalog.DefaultConfig);
            folders = await ftp.ListAsync(MapCatalog.DefaultRoot).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("MAPS", "서버 차수 목록을 받지 못했습니다: " + ex.Message);
            // On failure only the status changes; rounds already shown stay and no round is read.
            await Dispatcher.UIThread.InvokeAsync(
                () => ServerMapStatusText = "서버에 닿지 못했습니다 — " + ex.Message);
            return;
        }

        // Sorted with MapCatalog.CompareRounds, the same comparison used below for insertion, so
        // the lists stay in one order.
        var rounds = folders.Where(MapCatalog.IsRoundFolder)
            .Select(f => f.Name)
            .OrderBy(n => n, Comparer<string>.Create(MapCatalog.CompareRounds))
            .ToList();
        // Filled inside the UI callback and read after that await completes, so it holds exactly
        // the names inserted.
        List<string> added = new();
        // 컬렉션은 뷰가 훑는 스레드에서만 — 백그라운드에서 추가하면 카탈로그가 갈라진다
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // The service is created on the first successful listing; commands that return when
            // _mapDownloads is null do nothing until then.
            _mapDownloads ??= new MapDownloadService(PickedFileImporter.ImageDirectory,
                MapCatalog.DefaultConfig, MapCatalog.DefaultRoot, OnMapDownloadProgress);
            // Taken before any insertion, so the first successful listing is recognised even
            // though it adds every round.
            var isFirstListing = ServerRounds.Count == 0;
            foreach (var round in rounds)
            {
                // Rounds already shown are skipped, so polls only add names; folders that vanish
                // from the server stay listed.
                if (ServerRounds.Contains(round))
                {
                    continue;
                }
                // 새 차수는 정렬 제자리에 끼운다
                var at = 0;
                // Linear scan to the first shown round not less than the new one, e.g. shown [A,
                // C] and new B with A < B < C gives at = 1. RoundProgress is inserted at the same
                // index so both lists stay aligned.
                while (at < ServerRounds.Count && MapCatalog.CompareRounds(ServerRounds[at], round) < 0)
                {
                    at++;
                }
                ServerRounds.Insert(at, round);
                RoundProgress.Insert(at, new RoundProgressViewModel(round));
                added.Add(round);
            }
            // Reached only when the server has no round folders and none were shown before.
            if (ServerRounds.Count == 0)
            {
                ServerMapStatusText = "서버에 차수 폴더가 없습니다";
                return;
            }
            if (added.Count > 0)
            {
                AppLogger.Info("MAPS",
                    $"서버 차수 {added.Count}개를 더했습니다: {string.Join(", ", added)}");
            }
            // The first listing picks a starting round; ServerRounds is non-empty here because the
            // empty case returned above.
            if (isFirstListing)
            {
                ServerMapStatusText = $"차수 {ServerRounds.Count}개 — 볼 차수를 고르세요";
                // 저장해 둔 차수가 있으면 그것을, 없으면 첫 차수를 고른다
                SelectedServerRound = ChooseStartingRound();
            }
            else if (added.Count > 0)
            {
                // One new round is named, several are counted. A later poll that adds nothing
                // leaves the status as it was.
                ServerMapStatusText = added.Count == 1
                    ? MapCatalog.DescribeFolder(added[0]) + " 가 새로 올라왔습니다"
                    : $"새 차수 {added.Count}개가 올라왔습니다";
            }
        });
        // 차수별 파일·크기를 훑는다 — 차수 폴더마다 목록 요청 하나다
        await ReadAllRoundsAsync(added.Count > 0 || _hasReadAllRounds ? added : rounds);
        // Set after the read above, so later polls read only newly added rounds. The full list is
        // used only when nothing was added and no pass has finished yet; on the first listing
        // added already holds every round.
        _hasReadAllRounds = true;
    }

    async Task ReadAllRoundsAsync(IReadOnlyList<string> rounds)
    {
        // Rounds are read one at a time, and each read also queues on _listGate.
        foreach (var round in rounds)
        {
            await ReadRoundAsync(round).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 차수 폴더 하나의 지도 목록 + 기기에 있는 것을 센다. 표에 행으로 펼치지는 않는다 — 숫자만.
    /// 같은 차수를 동시에 두 번 읽지 않도록 목록 요청을 줄 세운다.
    /// </summary>
    async Task<IReadOnlyList<MapCatalogEntry>> ReadRoundAsync(string folder)
    {
        // A cache hit skips the gate entirely; an entry stays cached for the life of the view
        // model.
        if (_roundCache.TryGetValue(folder, out var cached))
        {
            return cached;
        }
        // One listing runs at a time across all rounds, so a second call for the same round waits
        // here and then finds the cache filled.
        await _listGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_roundCache.TryGetValue(folder, out cached))   // 기다리는 동안 다른 쪽이 채웠을 수 있다
            {
                return cached;
            }
            // Each round folder is listed on its own connection under the default root.
            await using var ftp = new FtpClient(MapCatalog.DefaultConfig);
            var files = await ftp.ListAsync(MapCatalog.DefaultRoot + "/" + folder).ConfigureAwait(false);
            // Only map files are kept, ordered by ordinal name so the table order is stable
            // between reads.
            var entries = files.Where(MapCatalog.IsMapFile)
                .OrderBy(f => f.Name, StringComparer.Ordinal)
                .Select(f => new MapCatalogEntry(folder, f.Name, f.SizeBytes)).ToList();
            // Stored before the UI update, so ShowRoundAsync and DeleteServerMapAsync see it as
            // soon as counts change.
            _roundCache[folder] = entries;
            AppLogger.Info("MAPS", $"{MapCatalog.DescribeFolder(folder)} 파일 {entries.Count}개 확인");
            // Counts and round progress are bound state, so they are updated on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                CountReady(folder, entries);
                UpdateRoundProgress(0, null);
            });
            return entries;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("MAPS", folder + " 목록을 읽지 못했습니다: " + ex.Message);
            // Failures are not cached, so the next call lists again; ShowRoundAsync treats this
            // empty result as a failed read.
            return Array.Empty<MapCatalogEntry>();
        }
        finally
        {
            // Released on every path, including the early return from the cache check inside the
            // try.
            _listGate.Release();
        }
    }

    /// <summary>남은 지도를 뒤에서 받는다. Wi-Fi 가 아니면(이동통신 허락 전) 먼저 묻고, 고른 것은 대기로 둔다.</summary>
    void TryStartBackgroundDownload(IReadOnlyList<MapCatalogEntry> entries)
    {
        // Nothing happens before the service exists or for an empty list.
        if (_mapDownloads == null || entries.Count == 0)
        {
            return;
        }
        // Counts entries not yet on the device, e.g. 10 entries with 7 ready gives 3; with none
        // missing nothing starts.
        var missing = entries.Count(e => !_mapDownloads.IsReady(e));
        if (missing == 0)
        {
            return;
        }
        // Without network info the link is treated as unmetered, so downloads start directly.
        var network = NetworkInfo?.Current ?? NetworkKind.Unmetered;
        // Metered links download only after AllowMeteredDownload has set the flag.
        if (network == NetworkKind.Unmetered || _allowMeteredDownload)
        {
            _mapDownloads.Start(entries);
            StartNetworkWatch();
            AppLogger.Info("MAPS", $"뒤에서 받기 시작: 남은 {missing}개");
            return;
        }
        if (network == NetworkKind.None)
        {
            ServerMapStatusText = "통신에 연결되어 있지 않습니다";
            return;
        }
        // Union keeps earlier held entries and drops duplicates, so asking twice does not queue a
        // map twice.
        _pendingBackgroundEntries = _pendingBackgroundEntries.Union(entries).ToList();
        MeteredWarningMessage = $"Wi-Fi 가 아닙니다. 아직 받지 않은 지도가 {missing}개 있습니다.{Environment.NewLine}{Environment.NewLine}" +
            "이동통신으로 받으면 요금이 나갈 수 있습니다. 지금 받을까요?";
        // The answer comes back through AllowMeteredDownload or DenyMeteredDownload.
        ShowMeteredWarning = true;
    }

    void StartNetworkWatch()
    {
        // At most one watch runs, and without network info there is nothing to compare.
        if (_networkWatch != null || NetworkInfo == null)
        {
            return;
        }
        // The baseline is taken now, so the first tick reacts only to a real change.
        _lastNetworkKind = NetworkInfo.Current;
        // A dispatcher timer runs CheckNetworkChange on the UI thread every 5 seconds, so it can
        // set bound properties directly.
        _networkWatch = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(5) };
        _networkWatch.Tick += (_, _) => CheckNetworkChange();
        _networkWatch.Start();
    }

    /// <summary>망이 바뀌면 받기를 잇거나 멈춘다 — Wi-Fi 에서 이동통신으로 넘어가면 허락 전까지 멈추고 묻는다.</summary>
    void CheckNetworkChange()
    {
        if (_mapDownloads == null || NetworkInfo == null)
        {
            return;
        }
        var current = NetworkInfo.Current;
        // Staying on the same kind of link leaves downloads alone.
        if (current == _lastNetworkKind)
        {
            return;
        }
        AppLogger.Info("NET", $"망이 바뀌었습니다: {_lastNetworkKind} ➔ {current}");
        _lastNetworkKind = current;
        if (current == NetworkKind.Unmetered)
        {
            if (_pendingBackgroundEntries.Count > 0)
            {
                // Held entries start first and a paused service then resumes; both can happen on
                // one switch to Wi-Fi.
                _mapDownloads.Start(_pendingBackgroundEntries);
                _pendingBackgroundEntries = Array.Empty<MapCatalogEntry>();
                ServerMapStatusText = "Wi-Fi 에 연결됐습니다 — 고른 지도를 받기 시작합니다";
            }
            if (_mapDownloads.IsPaused)
            {
                _mapDownloads.Resume();
                ServerMapStatusText = "Wi-Fi 에 연결됐습니다 — 받기를 다시 잇습니다";
            }
            return;
        }
        if (current == NetworkKind.None)
        {
            // Losing the link pauses without asking; a later switch to Wi-Fi or allowed mobile
            // data resumes.
            _mapDownloads.Pause();
            ServerMapStatusText = "통신이 끊겼습니다 — 다시 연결되면 이어받습니다";
            return;
        }
        // Downloads keep running on mobile data if the user already allowed it (resuming after a
        // lost network) or nothing is left to fetch. Otherwise they pause and the user is asked.
        if (_allowMeteredDownload || _mapDownloads.PendingCount == 0)
        {
            if (_allowMeteredDownload && _mapDownloads.IsPaused)
            {
                _mapDownloads.Resume();
                ServerMapStatusText = "이동통신에 연결됐습니다 — 받기를 다시 잇습니다";
            }
            return;
        }
        // Downloads pause before the question, so nothing is fetched on mobile data while the
        // dialog is open.
        _mapDownloads.Pause();
        MeteredWarningMessage = $"Wi-Fi 가 끊겨 이동통신으로 넘어갔습니다. 받기를 멈췄습니다.{Environment.NewLine}{Environment.NewLine}" +
            $"남은 {_mapDownloads.PendingCount}개를 이동통신으로 계속 받을까요? 받은 만큼은 지워지지 않고 이어받습니다.";
        ShowMeteredWarning = true;
    }

    [RelayCommand]
    public void AllowMeteredDownload()
    {
        // None of the methods here clear this flag, so later moves onto mobile data keep
        // downloading without asking.
        _allowMeteredDownload = true;
        ShowMeteredWarning = false;
        AppLogger.Info("MAPS", "사용자가 이동통신 내려받기를 허락했습니다.");
        if (_pendingBackgroundEntries.Count > 0)
        {
            _mapDownloads?.Start(_pendingBackgroundEntries);
            _pendingBackgroundEntries = Array.Empty<MapCatalogEntry>();
        }
        // Resume also covers a service that CheckNetworkChange paused earlier.
        _mapDownloads?.Resume();
        StartNetworkWatch();
    }

    [RelayCommand]
    public void DenyMeteredDownload()
    {
        // Held entries stay in _pendingBackgroundEntries; the network watch starts them once an
        // unmetered link appears.
        ShowMeteredWarning = false;
        ServerMapStatusText = "Wi-Fi 에 연결되면 고른 지도를 받습니다";
        AppLogger.Info("MAPS", "사용자가 이동통신 내려받기를 거절했습니다. Wi-Fi 를 기다립니다.");
        StartNetworkWatch();
    }

    string ChooseStartingRound()
    {
        // Falls back to the first round when nothing was saved or the saved round is not listed;
        // callers ensure ServerRounds is non-empty.
        if (string.IsNullOrWhiteSpace(_savedServerRound) || !ServerRounds.Contains(_savedServerRound))
        {
            return ServerRounds[0];
        }
        return _savedServerRound;
    }

    /// <summary>차수 하나의 지도를 표에 펼친다 — 고른 것·받는 중·대기 중인 것을 표시한다.</summary>
    async Task ShowRoundAsync(string folder)
    {
        if (_mapDownloads == null)
        {
            return;
        }
        // The reading hint shows only when a network listing is needed.
        if (!_roundCache.ContainsKey(folder))
        {
            ServerMapStatusText = MapCatalog.DescribeFolder(folder) + " 목록을 읽는 중...";
        }
        // ConfigureAwait(true) resumes on the calling context, where ServerMaps and bound
        // properties are changed below.
        var entries = await ReadRoundAsync(folder).ConfigureAwait(true);
        if (entries.Count == 0)
        {
            ServerMapStatusText = MapCatalog.DescribeFolder(folder) + " 목록을 읽지 못했습니다";
            return;
        }
        // The table is rebuilt from scratch for every round shown.
        ServerMaps.Clear();
        foreach (var entry in entries)
        {
            ServerMaps.Add(new ServerMapViewModel(entry, _mapDownloads.IsReady(entry))
            {
                CheckedChanged = OnServerMapChecked,
            });
        }
        HasServerMaps = ServerMaps.Count > 0;

        // The flag brackets the check changes made in code below and is lowered before
        // SyncServerMapChecks runs.
        _isRevertingCheck = true;
        var inFlight = _mapDownloads.InFlight;
        foreach (var row in ServerMaps)
        {
            if (!row.IsReady && _selectedForDownload.Contains(row.Entry))
            {
                row.IsChecked = true;
            }
            // The row now downloading is marked and skips the queued test, since
            // IsQueuedOrInFlight would also match it.
            if (!row.IsReady && inFlight.HasValue && inFlight.Value.Equals(row.Entry))
            {
                row.State = MapDownloadState.Downloading;
                row.StatusText = "받는 중";
                continue;
            }
            if (!row.IsReady && _mapDownloads.IsQueuedOrInFlight(row.Entry))
            {
                row.State = MapDownloadState.Queued;
                row.StatusText = "받을 차례를 기다립니다";
            }
        }
        _isRevertingCheck = false;
        SyncServerMapChecks();
        UpdateServerMapStatus();
        // The checkbox hint shows only when no download text is active and some row is not on the
        // device.
        if (_activeDownloadText.Length == 0 && ServerMaps.Any(m => !m.IsReady))
        {
            ServerMapStatusText = "체크한 파일만 받습니다";
        }
    }

    #region 받기 — 마우스로 고른 지도, 확인창이 골라 둔 차수

    /// <summary>
    /// '이 차수 전부 받기'. 받는 중이면 모두 멈추고, 아니면 고른 차수의 남은 지도를 받는다(이동통신이면 먼저 묻는다).
    /// </summary>
    [RelayCommand]
    public void DownloadWholeRound()
    {
        // The same button stops everything while a download is active.
        if (IsDownloadActive)
        {
            StopAllDownloads();
            return;
        }
        // Works from cached lists only; a round not read yet only gets a message.
        if (string.IsNullOrWhiteSpace(SelectedServerRound)
            || !_roundCache.TryGetValue(SelectedServerRound, out var entries)
            || entries.Count == 0)
        {
            ServerMapStatusText = "이 차수의 목록이 아직 없습니다";
            return;
        }
        AppLogger.Info("MAPS", MapCatalog.DescribeFolder(SelectedServerRound) + " 전부 받기를 눌렀습니다.");
        TryStartBackgroundDownload(entries);
    }

    public string WholeRoundButtonText => IsDownloadActive ? "받기 모두 멈춤" : "이 차수 전부 받기";

    /// <summary>'받기 모두 멈춤' — 예약·대기 창을 비우고 체크도 내린다.</summary>
    void StopAllDownloads()
    {
        // Stops the service and drops held entries and saved selections, so a later network change
        // starts nothing.
        _mapDownloads?.StopAll();
        _pendingBackgroundEntries = Array.Empty<MapCatalogEntry>();
        _selectedForDownload.Clear();
        ShowMeteredWarning = false;

        _isRevertingCheck = true;
        foreach (var m in ServerMaps)
        {
            // Only checked maps that are not ready are unticked, and ready rows keep their
            // state.
            if (m.IsChecked && !m.IsReady)
            {
                m.IsChecked = false;
            }
        }
        // Only after the loop can check changes be handled normally again.
        _isRevertingCheck = false;
        IsDownloadActive = false;
        ServerMapStatusText = "받기를 모두 멈췄습니다 — 받은 만큼은 남아 다시 받으면 이어받습니다";
    }

    /// <summary>
    /// 표의 '지우기'. 4초 안에 두 번 눌러야 기기에서 지운다.
    /// </summary>
    [RelayCommand]
    public async Task DeleteServerMapAsync(ServerMapViewModel? row)
    {
        // Only rows already on the device can be deleted.
        if (row == null || _mapDownloads == null || !row.IsReady)
        {
            return;
        }
        // The first press arms the row and a 4-second delay disarms it on the UI thread; only a
        // second press before then deletes. A press after disarming arms again.
        if (!row.IsDeleteArmed)
        {
            row.IsDeleteArmed = true;
            ServerMapStatusText = row.DisplayName + " — 한 번 더 누르면 기기에서 지웁니다 (" + row.SizeText + ")";
            _ = Task.Delay(TimeSpan.FromSeconds(4)).ContinueWith(_ =>
                Dispatcher.UIThread.Post(() => row.IsDeleteArmed = false), TaskScheduler.Default);
            return;
        }
        row.IsDeleteArmed = false;
        var path = _mapDownloads.GetLocalPath(row.Entry);
        if (row.IsChecked)
        {
            row.IsChecked = false;
        }
        CloseLayerByPath(path);   // 붙여 둔 채로 지우면 화면에 남은 조각이 사라진 파일을 물고 늘어진다
        _selectedForDownload.Remove(row.Entry);
        // Removed from held entries so a later switch to Wi-Fi does not fetch it again.
        _pendingBackgroundEntries = _pendingBackgroundEntries.Where(e => !e.Equals(row.Entry)).ToList();
        // Copied to locals so the background delete does not read the row or field.
        var service = _mapDownloads;
        var entry = row.Entry;
        var error = "";
        // The delete runs off the UI thread and resumes on it to update the row.
        var ok = await Task.Run(() => service.TryDelete(entry, out error)).ConfigureAwait(true);
        if (!ok)
        {
            ServerMapStatusText = row.DisplayName + " 을 지우지 못했습니다 — " + error;
            return;
        }
        row.State = MapDownloadState.NotDownloaded;
        row.StatusText = row.SizeText;
        row.ProgressPercent = 0;
        // The round's ready count is recounted from the cached list after the file is gone.
        if (_roundCache.TryGetValue(entry.Folder, out var cached))
        {
            CountReady(entry.Folder, cached);
        }
        UpdateRoundProgress(0, null);
        UpdateServerMapStatus();
        ServerMapStatusText = row.DisplayName + " 을 지웠습니다 — 다시 받으려면 체크하세요";
    }

    #endregion

    /// <summary>수신기 판(MON-VER)을 묻고 M8 세대면 보정정보를 거르도록 맞춘다. 판을 모르거나 M9 이후면 안 거른다.</summary>
    async Task<UbxReceiverVersion?> IdentifyUbloxReceiverAsync()
    {
        // The link is read once, so a disconnect during the method does not swap it.
        var link = _gnssLink;
        if (link == null)
        {
            // 수신기 없이 NTRIP 만 받을 때에도 옛 판독이 거르지 않게 푼다
            _ntripClient.ReceiverRtcmTypes = null;
            return null;
        }
        try
        {
            // The MON-VER poll is written from a background thread.
            await Task.Run(async () => await link
                .WriteAsync(UbxReceiverVersion.CreatePoll(), CancellationToken.None));
        }
        catch (Exception ex)
        {
            AppLogger.Warn("GNSS", "수신기 판(MON-VER) 질의를 보내지 못했습니다: " + ex.Message);
            _ntripClient.ReceiverRtcmTypes = null;
            return null;
        }
        // Polls the parser every 50 ms until a version appears, MonVerTimeout passes or the
        // receiver disconnects.
        var deadline = DateTime.UtcNow + MonVerTimeout;
        UbxReceiverVersion? version = null;
        while (DateTime.UtcNow < deadline && IsConnected)
        {
            version = _activeParser?.ReceiverVersion;
            if (version != null)
            {
                break;
            }
            await Task.Delay(50);
        }
        if (version == null)
        {
            // 대답이 없다고 M10 이라 단정할 수 없다(옛 판독은 말할 줄 몰랐다) — 모르면 거르지 않는다
            AppLogger.Info("GNSS", "수신기가 판(MON-VER)에 답하지 않았습니다 — 세대를 모르므로 보정정보를 거르지 않습니다.");
            _ntripClient.ReceiverRtcmTypes = null;
            return null;
        }
        AppLogger.Info("GNSS", $"수신기 판: {version.Summary} ({version.Software})");
        // Only M8-generation receivers get the narrowed RTCM list; newer or unknown ones get no
        // filter.
        if (version.IsM8OrOlder)
        {
            _ntripClient.ReceiverRtcmTypes = UbxReceiverVersion.M8RtcmInputTypes;
            AppLogger.Info("GNSS", "M8 세대 수신기 — 보정정보는 이 수신기가 받는 RTCM(GPS·GLONASS·BeiDou 관측, 기준국 위치, 1230)만 넘깁니다.");
        }
        else
        {
            _ntripClient.ReceiverRtcmTypes = null;
        }
        return version;
    }

    /// <summary>Unicore 수신기에 출력 설정 명령을 보낸다 — 수신기에 저장하지 않는다.
    /// 잠시 뒤 <see cref="VerifyUnicoreOutputAsync"/> 로 해가 실제로 오는지 확인한다.</summary>
    async Task SendUnicoreCommandsAsync()
    {
        var link = _gnssLink;
        if (link == null)
        {
            return;
        }
        // Binary mode asks for BESTNAVB fixes, otherwise plain GPGGA, both at MeasurementRateHz.
        var binary = ReceiverProfile == ReceiverProfile.UnicoreBinary;
        var fixMessage = binary ? "BESTNAVB" : "GPGGA";
        // ①판 확인 ②모두 끔 ③측위 해 ④GGA 1Hz 안전망(바이너리일 때만).
        var commands = new List<(string Name, byte[] Data)>
        {
            ("version", UnicoreCommands.ReadVersion()),
            ("unlog", UnicoreCommands.StopAllLogs()),
            (fixMessage, binary
                ? UnicoreCommands.LogBinary(fixMessage, MeasurementRateHz)
                : UnicoreCommands.LogNmea(fixMessage, MeasurementRateHz)),
        };
        // In binary mode a 1 Hz GGA is added alongside the binary fix log.
        if (binary)
        {
            commands.Add(("GPGGA 1Hz(안전망)", UnicoreCommands.LogNmea("GPGGA", 1)));
        }
        // 명령 쓰기는 네이티브 write() 가 블로킹이라 백그라운드에, 상태는 바른 스레드에서.
        var sent = await Task.Run(async () =>
        {
            // Commands go in order with 120 ms gaps; the first failure stops the rest and returns
            // false.
            foreach (var (name, data) in commands)
            {
                try
                {
                    await link.WriteAsync(data, CancellationToken.None);
                    AppLogger.Info("GNSS", $"Unicore 명령 전송: {name} ({data.Length}바이트)");
                    await Task.Delay(120);
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("GNSS", "Unicore 명령 " + name + " 전송 실패: " + ex.Message);
                    return false;
                }
            }
            return true;
        }).ConfigureAwait(true);
        if (!sent)
        {
            CustomStatusMessage = "수신기 연결됨 — Unicore 설정 명령을 보내지 못했습니다";
            return;
        }
        // The status tells the user the settings are not saved on the receiver.
        CustomStatusMessage = binary
            ? $"수신기 연결됨 — Unicore 바이너리 {MeasurementRateHz}Hz + GGA 1Hz(안전망) 로 바꿨습니다 " +
              "(나머지 NMEA 끔, 수신기에 저장하지 않음)"
            : $"수신기 연결됨 — Unicore GGA {MeasurementRateHz}Hz 만 켰습니다 " +
              "(NMEA 나머지 끔, 수신기에 저장하지 않음)";
        // BESTNAV 가 실제로 오는지 잠시 보고, 오지 않으면 GGA 한 가지로 바꾼다.
        DispatcherTimer.RunOnce(() => _ = VerifyUnicoreOutputAsync(binary), UnicoreBinaryDeadline);
    }

    /// <summary>
    /// Unicore 출력 확인 — 바이너리 BESTNAV 프레임이 오지 않았으면 까닭을 로그에 남기고 GGA 한 가지로 바꾼다.
    /// </summary>
    async Task VerifyUnicoreOutputAsync(bool binary)
    {
        var parser = _activeParser;
        var link = _gnssLink;
        // Skipped if the connection or parser went away during the wait.
        if (!IsConnected || parser == null || link == null)
        {
            return;
        }
        var unicore = parser.Unicore;
        AppLogger.Info("GNSS",
            $"Unicore 출력 확인: 프레임 {unicore.FramesOk}개 · BESTNAV 해 {unicore.BestNavFixes}개 · 거절 {unicore.Rejected}개 · CRC 실패 {unicore.CrcFailures}개" +
            $" · BESTNAV 프레임 {unicore.BestNavFrames}개 · 마지막 메시지 번호 {unicore.LastMessageId} · 마지막 위치 종류 {unicore.LastPositionType} · 출처 {DescribeSource(parser.LastFixSource)}");
        // No fallback in NMEA mode or when BESTNAV frames arrive; only the missing-fix reason is
        // logged.
        if (!binary || unicore.BestNavFrames > 0)
        {
            // BESTNAV 는 오지만 해로 쓰지 못함 — 까닭을 로그에 남긴다.
            if (binary && unicore.BestNavFixes == 0)
            {
                if (unicore.FirstRejectedFrameHex is not null
                    && unicore.FirstRejectedFrameHex.Length > 0)
                {
                    AppLogger.Warn("GNSS",
                        $"Unicore 해로 못 쓴 첫 프레임(원시): {unicore.FirstRejectedFrameHex}");
                }
                AppLogger.Info("GNSS",
                    "Unicore 바이너리는 오고 있지만 아직 측위 해가 없습니다 — " +
                    (string.IsNullOrEmpty(unicore.LastRejectReason)
                        ? "위성을 잡는 중일 수 있습니다"
                        : unicore.LastRejectReason) + ".");
            }
            return;
        }

        // The reason is chosen from counters, e.g. FramesOk 0 and CrcFailures 3 gives the CRC
        // text; FramesOk above 0 names the last message number.
        var why = unicore.FramesOk == 0
            ? (unicore.CrcFailures > 0
                ? "CRC 가 맞는 프레임이 없음(통신 속도·형식 확인)"
                : "바이너리 프레임이 아예 오지 않음(명령이 안 먹었거나 통신 속도 불일치)")
            : $"BESTNAV 가 아닌 메시지만 옴(번호 {unicore.LastMessageId})";
        AppLogger.Warn("GNSS",
            $"Unicore BESTNAV 프레임이 {UnicoreBinaryDeadline.TotalSeconds:0}초 안에 오지 않았습니다 — {why}. GGA 한 가지로 바꿉니다.");
        try
        {
            // All logs are stopped first, so the binary log ends, and then GGA alone is logged.
            await Task.Run(async () =>
            {
                // Stopping all logs first, then waiting 120 ms, ends the binary log before GGA is
                // turned on alone.
                await link.WriteAsync(UnicoreCommands.StopAllLogs(), CancellationToken.None);
                await Task.Delay(120);
                await link.WriteAsync(UnicoreCommands.LogNmea("GPGGA", MeasurementRateHz), CancellationToken.None);
            });
            CustomStatusMessage = "Unicore 바이너리 해가 오지 않아 GGA 한 가지로 바꿨습니다 — 까닭은 로그(GNSS)에 있습니다";
        }
        catch (Exception ex)
        {
            AppLogger.Warn("GNSS", "GGA 로 바꾸는 명령을 보내지 못했습니다: " + ex.Message);
        }
    }
}
