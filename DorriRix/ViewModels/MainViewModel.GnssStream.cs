using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorriRix.Abstractions.Gnss;
using DorriRix.Abstractions.Ntrip;
using DorriRix.Abstractions.Geo;
using DorriRix.Abstractions.Platform;
using DorriRix.Abstractions.Raster;
using DorriRix.Core.Gnss;
using DorriRix.Core.Gnss.Ubx;
using DorriRix.Core.Ntrip;
using DorriRix.Core.Geo;
using DorriRix.Core.Raster;
using DorriRix.Core.Diagnostics;
using Avalonia.Media.Imaging;
using Avalonia;
using System.Diagnostics;

namespace DorriRix.ViewModels;

public sealed partial class MainViewModel
{
    // ===== GNSS / NTRIP =====

    // ===== 폰 위치 — 지도를 내 동네에 펼침 (수신기·폰 위성 연결이 없어도 동작) =====

    /// <summary>
    /// 폰 위치를 단 한 번. 자유 지도 화면에서는 내 동네를 맞추고, 측설·도면 화면에서는 현 위치가 없을 때의
    /// «기다리는 동안 지도라도» 만 채운다 — 어느 화면에 있든 측설 흐름을 끊지 않고 HDOP·정확도 표시도
    /// 그대로 둔다: 폰 위치는 <c>Fix</c>를 절대 바꾸지 않고, 화면의 «현재 위치가 아닌 보기» 표식으로만 드러낸다.
    /// </summary>
    /// <param name="userRequested"><c>true</c> — «내 위치» 단추. 이미 현 위치가 있어도 폰 위치로 옮기고, 결과를 쪽지로 알린다.</param>
    public async Task LocatePhoneAsync(bool userRequested = false)
    {
        var provider = App.PhoneLocation;
        if (provider is null || !provider.IsSupported)
        {
            if (userRequested) CustomStatusMessage = "이 기기에서는 폰 위치를 쓸 수 없습니다 — 수신기를 연결하세요";
            if (IsFreeMap && !Fix.CanDisplay)
                FreeMapNotice = $"수신기를 연결하면 내 위치가 나옵니다. 지금은 {FreeMapWhere()} 근처를 보여 줍니다.";
            return;
        }

        // 자동 호출(설정 복원·영상 복원 끝)은 현 위치를 이미 표시 중이면 필요 없다 — «기다리는 동안 지도라도».
        if (Fix.CanDisplay && !userRequested) return;

        _phoneLocationCts?.Cancel();
        var cts = _phoneLocationCts = new CancellationTokenSource();
        PhoneLocationResult value;
        // A newer call cancels the older request first, so only the latest request may update
        // state; the token is also checked after the await because cancellation can land after the
        // provider has already returned.
        try { value = await provider.GetCurrentAsync(cts.Token).ConfigureAwait(true); }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { AppLogger.Warn("PHONELOC", $"폰 위치를 얻다 실패: {ex.Message}"); return; }
        // Cancelled after the result arrived: a newer request owns the outcome, so this one must
        // not write anything.
        if (cts.IsCancellationRequested) return;

        // Any status other than success, or an invalid position, leaves PhoneLocation and Fix
        // untouched; only a notice or status message is shown.
        if (value.Status != PhoneLocationStatus.Ok || !value.Position.IsValid)
        {
            AppLogger.Info("PHONELOC", $"폰 위치 없음: {value.Status} — {value.Detail}");
            var why = value.Status == PhoneLocationStatus.PermissionDenied
                ? "폰 위치 권한이 없어 내 위치를 못 찾았습니다 — «내 위치» 단추를 눌러 허용하세요."
                : $"폰 위치를 얻지 못했습니다 — {value.Detail}";
            if (IsFreeMap && !Fix.CanDisplay) FreeMapNotice = $"{why} 지금은 {FreeMapWhere()} 근처를 보여 줍니다.";
            if (userRequested) CustomStatusMessage = why;
            return;
        }

        // The phone position is stored apart from Fix and never written into it, so HDOP and
        // accuracy shown for the receiver stay the receiver's own.
        PhoneLocation = value.Position;
        PhoneLocationAccuracyMeters = value.AccuracyMeters;
        FreeMapNotice = "";
        // A non-finite accuracy (for example NaN when the provider gives none) adds no text, so
        // "오차 약 NaN m" never appears.
        var accuracy = double.IsFinite(value.AccuracyMeters) ? $" (오차 약 {value.AccuracyMeters:F0} m)" : "";
        AppLogger.Info("PHONELOC", $"폰 위치: {value.Position.Latitude:F5}°N, {value.Position.Longitude:F5}°E{accuracy}");

        // On the stake-out and drawing screens an automatic call only records the position; the
        // map moves only when the user pressed the button.
        if (!IsFreeMap)
        {
            if (userRequested)
            {
                CenterRequested?.Invoke(this, value.Position);
                CustomStatusMessage = $"폰 위치로 옮겼습니다{accuracy} — 대략적인 자리입니다";
            }
            return;   // 측설·도면 화면에서는 Fix 를 건드리지 않는다 — 수신기 대기 구간을 덮지 않는다
        }
        // 사용자가 지도를 옮긴 뒤 폰 위치가 늦게 도착해도 창을 튕기지 않는다(폰 위치는 참고용).
        if (userRequested || UserMovedMapProvider?.Invoke() != true)
            RefreshFreeMapFrame(value.Position);
        CustomStatusMessage = $"폰 위치로 지도를 열었습니다{accuracy} — 대략적인 자리입니다(측설은 수신기로)";
    }

    [RelayCommand]
    public async Task ToggleConnectionAsync()
    {
        if (IsConnected)
        {
            await DisconnectGnssAsync();
            return;
        }
        await ConnectAsync();
    }

    /// <summary>
    /// 열린 수신기가 실제로 말하는 통신 속도를 찾아 맞춘다(Unicore).
    /// 먼저 현재 속도로 응답을 기다리고, 안 들리면 후보 속도로 옮겨 가며 다시 열어 응답을 확인한다.
    /// 어느 쪽으로도 듣지 못하면 원래 속도로 다시 열어 둔 채로 돌려준다.
    /// </summary>
    private async Task<(IGnssLink Link, int BaudRate)> DetectUnicoreBaudAsync(
        IGnssLink link, string port, int current, bool active)
    {
        // The first probe runs on the speed the link was already opened with, so a receiver that
        // answers costs no reopen.
        if (await ProbeUnicoreAsync(link, active))
            return (link, current);

        AppLogger.Info("GNSS", $"{current}bps 에서 응답이 없어 다른 통신 속도를 찾습니다.");
        // Each candidate needs a fresh link because the speed is fixed when the link is opened;
        // the previous link is disposed before its replacement is created.
        foreach (var baud in UnicoreBaudCandidates.Where(b => b != current))
        {
            await link.DisposeAsync();
            var next = GnssLinkFactory!(port);
            var opened = await next.OpenAsync(new GnssLinkOptions(port, baud), CancellationToken.None);
            if (opened.IsOpen && await ProbeUnicoreAsync(next, active))
                return (next, baud);
            // Keeping the last link, even one that failed to open, lets the next loop pass or the
            // final fallback dispose it.
            link = next;
        }

        // When no speed answers, the port is reopened at the original speed, so the caller always
        // gets back an open-attempted link and never a disposed one.
        await link.DisposeAsync();
        var original = GnssLinkFactory!(port);
        await original.OpenAsync(new GnssLinkOptions(port, current), CancellationToken.None);
        AppLogger.Warn("GNSS", "어느 통신 속도에서도 응답이 없습니다 — 배선·전원·포트를 확인하세요.");
        return (original, current);
    }

    private static async Task<bool> ProbeUnicoreAsync(IGnssLink link, bool active)
    {
        try
        {
            // A passive probe only listens and gets its own window, separate from the active probe
            // that first sends a version request.
            using var window = new CancellationTokenSource(
                active ? UnicoreProbeWindow : PassiveProbeWindow);
            var parser = new GnssStreamParser();
            var buffer = new byte[1024];

            if (active)
                await link.WriteAsync(DorriRix.Core.Gnss.Unicore.UnicoreCommands.ReadVersion(), window.Token);

            while (!window.IsCancellationRequested)
            {
                var count = await link.ReadAsync(buffer, window.Token);
                if (count <= 0) continue;
                parser.Feed(buffer.AsSpan(0, count));
                // Any one sign of life is enough: a command response, a good Unicore frame or a
                // raw GGA sentence. For example a receiver that sends only NMEA still passes
                // through the GGA check.
                if (parser.DrainCommandResponses().Count > 0 ||
                    parser.Unicore.FramesOk > 0 || parser.LastRawGga.Length > 0)
                    return true;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLogger.Warn("GNSS", $"Unicore 속도 확인 중 오류: {ex.Message}"); }
        return false;
    }

    /// <summary>
    /// 연결을 끊습니다. 수신기를 통해 흐르던 NTRIP 보정정보는 함께 멈춥니다. NTRIP 계정(주소·포트·계정·비밀번호)은
    /// 지우지 않으니 다음에 연결하면 다시 묻지 않고 이어집니다.
    /// </summary>
    private async Task DisconnectGnssAsync()
    {
        AppLogger.Info("GNSS", $"수신기 연결 해제 요청");
        // Clearing the receiver RTCM types and parser first stops further work for the receiver
        // being released.
        _ntripClient.ReceiverRtcmTypes = null;
        _activeParser = null;
        ResetWitMotionState();
        // NTRIP is stopped only when it was feeding this receiver; a session started without a
        // receiver keeps running.
        if (IsNtripActive && _ntripHasReceiver)
        {
            _ntripClient.Stop();
            IsNtripActive = false;
            _ntripHasReceiver = false;
            AppLogger.Info("NTRIP", "수신기 해제에 따라 NTRIP 도 멈춥니다.");
        }

        if (_readCts is not null)
        {
            // Cancel before awaiting the loop so the pending read ends; the link is disposed only
            // after the loop has finished with it.
            _readCts.Cancel();
            _readCts.Dispose();
            _readCts = null;
        }
        if (_readTask is not null)
        {
            // The read loop's own exception or cancellation must not stop the rest of the
            // teardown.
            try { await _readTask; }
            catch { }
            _readTask = null;
        }
        if (_gnssLink is not null)
        {
            await _gnssLink.DisposeAsync();
            _gnssLink = null;
        }
        // IsConnected is set false before Fix is cleared; posted UI updates check it, so late data
        // cannot bring back a position.
        IsConnected = false;
        LinkPhase = GnssLinkPhase.Disconnected;
        // An NTRIP session started without the receiver keeps the watch for its status.
        if (!IsNtripActive) StopLinkWatch();
        Fix = GnssFix.None;
        var screenWake = ScreenWake;
        if (screenWake is not null && screenWake.IsSupported)
            screenWake.SetKeepAwake(false);
        Trail.Clear();
        CustomStatusMessage = "수신기 연결 해제됨 (NTRIP 도 함께 멈춤)";
        AppLogger.Info("GNSS", "수신기 연결 해제 완료");
    }

    /// <summary>수신 루프: 바이트 → 측위. 임계 영역은 래치 스왑·이벤트 발행만(백압 금지).</summary>
    private async Task ReadLoopAsync(IGnssLink link, GnssStreamParser parser, CancellationToken token)
    {
        var buffer = new byte[2048];
        var lastLoggedQuality = DorriRix.Core.Gnss.FixQuality.Invalid;
        var fixCount = 0;
        long byteCount = 0;
        var statsSince = DateTime.UtcNow;
        AppLogger.Info("GNSS", "GNSS 스트림 수신 루프 시작 (NMEA / UBX / Unicore 바이너리 자동 감지 및 파싱)");

        while (!token.IsCancellationRequested && link.IsOpen)
        {
            var count = await link.ReadAsync(buffer, token);
            // A zero or negative count is treated as end of stream and ends the loop, unlike the
            // probe, which keeps waiting.
            if (count <= 0)
                break;

            byteCount += count;
            // Stored as ticks through Interlocked because the link watch timer reads it on the UI
            // thread while this loop runs elsewhere.
            Interlocked.Exchange(ref _lastDataTicks, DateTime.UtcNow.Ticks);
            // «열림 ≠ 동작» — 포트가 열린 것만으로는 수신 중이 아니다. 첫 데이터가 들어와야 «수신 중» 으로 넘어간다.
            if (LinkPhase != GnssLinkPhase.Receiving)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // 그동안 연결을 해제했다면 — 되살리지 않습니다(좀비 상태 방지)
                    if (!IsConnected) return;
                    LinkPhase = GnssLinkPhase.Receiving;
                    CustomStatusMessage = "GNSS 연결 — 데이터 수신 시작";
                });
                AppLogger.Info("GNSS", $"GNSS 연결 — 첫 데이터 수신 ({count}바이트)");
            }
            var reports = parser.Feed(buffer.AsSpan(0, count));
            // Reference comparison spots a new GGA string without comparing text; a repeated
            // string of the same content from a new sentence still counts because it is a new
            // object.
            if (!string.IsNullOrEmpty(parser.LastRawGga) && !ReferenceEquals(parser.LastRawGga, _lastRawGga))
            {
                _lastRawGga = parser.LastRawGga;
                _lastRawGgaAt = DateTime.UtcNow;
                ObserveGga(parser.LastRawGga);
            }
            ObserveWitMotion(parser);

            foreach (var ack in parser.DrainAcks())
                HandleUbxAck(ack);

            foreach (var response in parser.DrainCommandResponses())
                AppLogger.Info("GNSS", $"수신기 응답: {response}");

            foreach (var fix in reports)
            {
                QueueFixForDisplay(fix, DateTime.UtcNow);
                fixCount++;

                if (fix.Quality != lastLoggedQuality)
                {
                    AppLogger.Info("GNSS", $"측위 품질 변경: {lastLoggedQuality} ➔ {fix.Quality} (위도: {fix.Position.Latitude:F7}, 경도: {fix.Position.Longitude:F7}, 위성: {fix.SatellitesUsed}개, HDOP: {fix.Hdop:F1})");
                    lastLoggedQuality = fix.Quality;
                }
            }

            // ── 실제 수신 주기(Hz) 계측 (UBX 펌웨어 속도가 유지되고 있는지 모니터링) ──
            var now = DateTime.UtcNow;
            // The rate covers the whole window. For example 50 fixes over 5 s log as 10.0 Hz;
            // counters restart after each log line.
            if (now - statsSince >= StatsLogPeriod)
            {
                var elapsed = (now - statsSince).TotalSeconds;
                var hz = fixCount / elapsed;
                var accStr = Fix.HasHorizontalAccuracy ? $"{Fix.HorizontalAccuracyMeters * 100.0:F1}cm" : "미제공";
                AppLogger.Info("GNSS", $"실측 {hz:F1}Hz · 출처 {DescribeSource(parser.LastFixSource)} · 품질 {Fix.Quality} · 수평오차 {accStr} · {byteCount / 1024.0:F1}KB 수신");
                
                // UI 표시용 속도 및 수신 소스 업데이트
                var capturedHz = hz;
                var capturedSource = parser.LastFixSource;
                Dispatcher.UIThread.Post(() => 
                {
                    _observedHz = capturedHz;
                    _fixSource = capturedSource;
                    OnPropertyChanged(nameof(GnssLinkStatusText));
                });

                fixCount = 0;
                statsSince = DateTime.UtcNow;
            }
        }

        AppLogger.Info("GNSS", $"GNSS 스트림 수신 루프 종료 (총 {byteCount:N0}바이트 수신)");
    }

    /// <summary>
    /// 화면 표시용 측위를 한 번에 모아 올립니다. 일부 USB/BLE GNSS 스택은 수십 Hz로
    /// 측위를 연속 전송하는데, 매번 바인딩·렌더링하면 UI 스레드가 밀릴 수 있습니다.
    /// 로그 계측은 모든 측위에 대해 유지하고, UI 속성 반영만 코얼레싱합니다.
    /// </summary>
    private void QueueFixForDisplay(GnssFix fix, DateTime receivedAt)
    {
        _pendingFixes.Enqueue((fix, receivedAt));
        // Only the first fix in a burst posts a flush; later fixes just queue until the flag is
        // cleared.
        if (Interlocked.CompareExchange(ref _fixFlushScheduled, 1, 0) != 0) return;
        Dispatcher.UIThread.Post(FlushPendingFixes, DispatcherPriority.Background);
    }

    private void FlushPendingFixes()
    {
        // The flag is cleared before draining, so a fix queued during the drain schedules another
        // flush and is not lost.
        Interlocked.Exchange(ref _fixFlushScheduled, 0);
        GnssFix? latest = null;
        while (_pendingFixes.TryDequeue(out var item))
        {
            // 연결을 해제했으면 그동안 들어온 측위로 현재 위치를 되살리지 않는다(좀비 상태 방지).
            if (!IsConnected) continue;
            latest = item.Item1;
            // Every queued fix goes into the trail, while only the latest becomes Fix.
            if (TrailSeconds > 0)
                Trail.Add(item.Item1, item.Item2);
        }
        if (latest is not { } displayFix) return;

        Interlocked.Exchange(ref _lastFixTicks, DateTime.UtcNow.Ticks);
        if (_fixDroppedAsStale)
        {
            _fixDroppedAsStale = false;
            AppLogger.Info("GNSS", "측위 해가 다시 들어옵니다 — 위치 표시를 되살립니다.");
            CustomStatusMessage = "수신기 데이터가 다시 들어옵니다";
        }
        Fix = displayFix;
        OnFixForFreeMap(displayFix);
        UpdateGuidance();
    }

    /// <summary>
    /// 연결 상태를 눈에 보이게 돌리는 감시기. 1초마다 «마지막 데이터가 들어온 지 몇 초» 로 상태를 다시 쓰고,
    /// 데이터가 막히면 운영 로그에 남긴다.
    /// </summary>
    private void StartLinkWatch()
    {
        // Stopping any existing timer first keeps at most one watch timer ticking.
        StopLinkWatch();
        _linkWatchTimer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _linkWatchTimer.Tick += (_, _) => UpdateLinkPhaseFromClock();
        _linkWatchTimer.Start();
    }

    private void StopLinkWatch()
    {
        if (_linkWatchTimer is null) return;
        _linkWatchTimer.Stop();
        _linkWatchTimer = null;
    }

    /// <summary>측위 해(<see cref="Fix"/>)가 오래되면 비웁니다. 연결은 유지합니다.</summary>
    private void DropStaleFix()
    {
        if (!Fix.CanDisplay) return;
        var ticks = Interlocked.Read(ref _lastFixTicks);
        // Zero ticks means no fix was ever displayed; that is passed as null to the freshness
        // check.
        DateTime? last = ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
        if (!GnssFixFreshness.IsStale(last, DateTime.UtcNow, GnssFixFreshness.DefaultMaxAge)) return;

        AppLogger.Warn("GNSS", $"측위 해가 {GnssFixFreshness.DefaultMaxAge.TotalSeconds:0}초 넘게 오지 않아 현재 위치를 비웁니다(오래된 좌표를 쓰지 않음).");
        _fixDroppedAsStale = true;
        Fix = GnssFix.None;
        Trail.Clear();
        UpdateGuidance();
    }

    private void UpdateLinkPhaseFromClock()
    {
        if (IsNtripActive)
        {
            UpdateNtripStatusText();
            CheckWitMotionCorrection();
            RefreshTestPosition();
        }
        RefreshLinkDetail();
        // The timer keeps running while disconnected only as long as NTRIP is active, because the
        // NTRIP status text still needs updating.
        if (!IsConnected) { if (!IsNtripActive) StopLinkWatch(); return; }
        DropStaleFix();
        // Zero ticks means no byte has arrived yet, so the port is only opened, not receiving.
        if (Interlocked.Read(ref _lastDataTicks) == 0)
        {
            LinkPhase = GnssLinkPhase.Opened;
            return;
        }
        if (SecondsSinceData > DataStallAfter.TotalSeconds)
        {
            if (LinkPhase != GnssLinkPhase.Stalled)
                AppLogger.Warn("GNSS", $"데이터가 {SecondsSinceData:F0}초째 들어오지 않습니다.");
            LinkPhase = GnssLinkPhase.Stalled;
            OnPropertyChanged(nameof(GnssLinkStatusText));
        }
        else
        {
            // 끊겼다가 돌아온 경우도 이 한 곳에서 복귀한다
            LinkPhase = GnssLinkPhase.Receiving;
        }
    }

    private static string DescribeSource(GnssFixSource source) => source switch
    {
        GnssFixSource.UbxNavHpPosLlh => "UBX-HPPOSLLH(고정밀)",
        GnssFixSource.UbxNavPvt => "UBX-NAV-PVT",
        GnssFixSource.NmeaGga => "NMEA GGA",
        GnssFixSource.UnicoreBestNav => "Unicore BESTNAVB(바이너리)",
        _ => "없음",
    };
    private async Task RestoreOpenImagesAsync()
    {
        var paths = _pendingImageRestore;
        // With nothing to restore, the free map opens right away and the phone lookup runs without
        // being awaited.
        if (paths is null || paths.Count == 0)
        {
            _pendingImageRestore = null;
            // 어느 보기에서 시작해도: 그리던 것이 없으면 — 내 동네에서 연다. 비동기.
            RefreshFreeMapFrame();
            _ = LocatePhoneAsync();
            return;
        }
        AppLogger.Info("IMG", $"지난번 영상 {paths.Count}장을 되살립니다.");
        IsRestoringImages = true;
        try
        {
            var sw = Stopwatch.StartNew();
            // The first image loads alone so the base image appears quickly; the rest follow in
            // batches of four, for example 9 paths give 1, then 4, then 4.
            await LoadImagesAsync(paths.Take(1).ToList()).ConfigureAwait(true);
            AppLogger.Info("IMG", $"첫 그림: 기준 영상을 {sw.ElapsedMilliseconds} ms 만에 올렸습니다.");
            for (var i = 1; i < paths.Count; i += 4)
                await LoadImagesAsync(paths.Skip(i).Take(4).ToList()).ConfigureAwait(true);
            AppLogger.Info("IMG", $"지난번 영상 {Layers.Count}장을 {sw.ElapsedMilliseconds} ms 만에 모두 되살렸습니다.");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("IMG", $"지난번 영상을 되살리지 못했습니다: {ex.Message}");
        }
        finally
        {
            IsRestoringImages = false;
            // The pending list is cleared in every case, so a failed restore is not retried from
            // the same list.
            _pendingImageRestore = null;
            // 그려진 게 없으면(파일이 사라졌거나 되살리지 못함) — 어느 보기이든 내 동네에서 연다(비동기).
            if (Layers.Count == 0)
            {
                RefreshFreeMapFrame();
                _ = LocatePhoneAsync();
            }
            PersistSettings();
        }
    }

    // ===== GIS 중첩 엔진: 드론 원본 영상(RGB) 집어넣기 =====

    /// <summary>이전 레이어를 닫고 새 드론 영상을 올립니다.</summary>
    public void LoadImageFile(string path)
    {
        CloseAllLayers();
        AddImageFiles([path]);
    }

    /// <summary>드론 영상을 배경지도 위에 겹쳐 올립니다(이전 영상은 유지).</summary>
    public void AddImageFiles(IReadOnlyList<string> paths) => _ = LoadImagesAsync(paths);

    private static OrthoLayerViewModel LoadPhoto(string path, int baseEpsg)
    {
        Bitmap bitmap;
        using (var stream = File.OpenRead(path))
        {
            bitmap = Bitmap.DecodeToWidth(stream, BaseLayerMaxDimension, BitmapInterpolationMode.HighQuality);
        }
        var pixelWidth = bitmap.PixelSize.Width;
        var pixelHeight = bitmap.PixelSize.Height;

        if (DjiPhotoReader.IsPhotoFile(path) && DjiPhotoReader.TryRead(path, out var djiMetadata))
        {
            // The scale compares decoded width with the JPEG's own width. For example 8000 px
            // decoded to 2000 px gives 0.25; if the width cannot be read, 1.0 is assumed.
            var scale = DjiPhotoReader.TryReadPixelWidth(path, out var jpegPixelWidth) && jpegPixelWidth > 0
                ? (double)pixelWidth / jpegPixelWidth
                : 1.0;

            // 불러오는 시점의 디코드 축척(scale)을 원본의 초점 거리/광심(px)에도 곱해
            // 측정 크기(cm)가 틀어지지 않도록 합니다.
            if (scale > 0 && Math.Abs(scale - 1.0) > 1e-9)
            {
                djiMetadata = djiMetadata with
                {
                    FocalLengthPixels = djiMetadata.FocalLengthPixels * scale,
                    OpticalCenterX = djiMetadata.OpticalCenterX * scale,
                    OpticalCenterY = djiMetadata.OpticalCenterY * scale,
                };
            }

            // A supported base CRS is used so the photo lines up with the drawing; otherwise a
            // belt is chosen from the photo longitude.
            var crs = ProjectedCrs.IsSupported(baseEpsg) ? baseEpsg : DjiPhotoGeoreferencer.ChooseKoreanBelt(djiMetadata.Longitude);
            if (DjiPhotoGeoreferencer.TryBuild(
                djiMetadata,
                pixelWidth,
                pixelHeight,
                crs,
                out var transform))
            {
                var info = new OrthoImageInfo(pixelWidth, pixelHeight, 1, transform, crs);
                AppLogger.Info("PHOTO", $"{djiMetadata.Model} 사진을 땅에 얹었습니다: {Path.GetFileName(path)} " +
                    $"({pixelWidth}×{pixelHeight}, {djiMetadata.GroundSampleDistanceMeters * 100:F2}cm/px, " +
                    $"고도 {djiMetadata.RelativeAltitudeMeters:F1}m, 방위 {djiMetadata.GimbalYawDegrees:F1}°, {(djiMetadata.IsRtk ? "RTK" : "비RTK")})");
                return new OrthoLayerViewModel(path, bitmap, info, null, null, djiMetadata.GroundSampleDistanceMeters, djiMetadata);
            }

            AppLogger.Warn("PHOTO", $"{djiMetadata.Model} 사진이지만 땅에 얹을 수 없습니다(수직 촬영이 아니거나 좌표계를 모름): {Path.GetFileName(path)}");
        }

        // Photos that cannot be placed and plain images still load, with no georeference, CRS 0
        // and NaN ground sample distance.
        var regularInfo = new OrthoImageInfo(pixelWidth, pixelHeight, 1, GeoReference.None, 0);
        AppLogger.Info("IMG", "일반 이미지 로드 완료(지오참조 없음): " + path);
        return new OrthoLayerViewModel(path, bitmap, regularInfo, null, null, double.NaN);
    }

    [RelayCommand]
    public void ToggleNtrip()
    {
        if (IsNtripActive)
        {
            AppLogger.Info("NTRIP", $"NTRIP 중지 요청");
            // A manual stop also clears the receiver flag, so a later disconnect does not stop
            // NTRIP a second time.
            _ntripClient.Stop();
            IsNtripActive = false;
            _ntripHasReceiver = false;
            CustomStatusMessage = "NTRIP 보정정보 수신 중지됨";
            return;
        }
        StartNtrip(automatic: false);
    }
}
