/*
 * Adds orthoimage layers from file paths and opens a GNSS receiver link, then starts reading,
 * NTRIP and receiver setup. LoadImagesAsync loads each path on the file worker. It checks the
 * layer cap and duplicates both before and after the await, then wires callbacks on the layers it
 * keeps and ends with one rebuild and one status message. ConnectAsync picks a link, opens it off
 * the UI thread, and on failure disposes it and reports why. On success it resets the freshness
 * fields, starts the read loop on a shared parser and adjusts NTRIP. It then sends setup in one of
 * three ways: Unicore commands, a UBX switch, or u-blox identification only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using DorriRix.Abstractions.Geo;
using DorriRix.Abstractions.Gnss;
using DorriRix.Abstractions.Ntrip;
using DorriRix.Abstractions.Raster;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Geo;
using DorriRix.Core.Gnss;
using DorriRix.Core.Gnss.Ubx;
using DorriRix.Core.Raster;
using DorriRix.Core.Staking;

namespace DorriRix.ViewModels;

public sealed partial class MainViewModel
{
    // ─── 로딩 ───
    /// <summary>이미지 추가; 합계 <see cref="MaxLayers"/> 상한 (첫 층이 기준층).</summary>
    public async Task LoadImagesAsync(IReadOnlyList<string> paths)
    {
        // A null list throws. An empty list adds nothing and ends with the "no images" message.
        ArgumentNullException.ThrowIfNull(paths);
        int added = 0;
        // Only the first failure is kept, because every assignment uses ??=.
        string? firstError = null;
        foreach (string path in paths)
        {
            // Uses break rather than continue, so once the cap is hit the remaining paths are
            // skipped without being named.
            if (Layers.Count >= MaxLayers)
            {
                firstError ??= $"{Path.GetFileName(path)}: 한 번에 {MaxLayers}장까지만 열 수 있습니다";
                break;
            }

            if (Layers.Any(layer => string.Equals(layer.FilePath, path, StringComparison.OrdinalIgnoreCase)))
            {
                firstError ??= $"{Path.GetFileName(path)}: 이미 열려 있습니다";
                continue;
            }

            // 첫 층 = 기준층. 파일마다, await 전에 확인 — 한 장도 못 여는 묶음이 만들지도 않은 0번 층을 자처하면 안 됩니다.
            bool isBase = Layers.Count == 0;
            if (!_isInitializing)
            {
                CustomStatusMessage = $"{Path.GetFileName(path)} 여는 중...";
            }

            // Read on the UI thread before the worker runs. It is 0 when there is no base layer
            // yet.
            int baseEpsg = BaseLayer?.Info.ProjectedEpsg ?? 0;
            // ConfigureAwait(true) resumes on the captured context, so the Layers checks and Add
            // below stay off the worker thread.
            var result = await _fileWorker.RunAsync(_ =>
            {
                OrthoLayerViewModel? loaded = TryLoadLayer(path, isBase, baseEpsg, out string? error);
                return (Layer: loaded, Error: error);
            }).ConfigureAwait(true);

            if (result.Layer is null)
            {
                firstError ??= $"{Path.GetFileName(path)}: {result.Error}";
                continue;
            }

            // await 중 다른 로드가 끝날 수 있습니다 → 중복분이나 상한 초과분을 폐기합니다.
            if (Layers.Count >= MaxLayers || Layers.Any(l => string.Equals(l.FilePath, path, StringComparison.OrdinalIgnoreCase)))
            {
                // The discarded layer is disposed because nothing else holds it.
                result.Layer.Dispose();
                continue;
            }

            // Callbacks are attached only to layers that are kept.
            result.Layer.VisibilityToggleRequested = ToggleLayerVisibility;
            result.Layer.CloseRequested = CloseLayer;
            Layers.Add(result.Layer);
            added++;
            _lastLoadedImagePath = path;
        }

        // Runs even when nothing was added, after any number of failures.
        RebuildLayers();
        if (added > 0 && !_isInitializing)
        {
            PersistSettings();
        }
        // Example: three paths where two open and one is already open gives "이미지 2장 추가 (총 N장) — 못
        // 연 것: name: 이미 열려 있습니다".
        CustomStatusMessage = added > 0
            ? firstError is null
                ? $"이미지 {added}장 추가 (총 {Layers.Count}장)"
                : $"이미지 {added}장 추가 (총 {Layers.Count}장) — 못 연 것: {firstError}"
            : firstError is null ? "열 이미지가 없습니다." : $"이미지를 열지 못했습니다 — {firstError}";
        if (firstError is not null)
        {
            AppLogger.Warn("IMG", $"열지 못한 이미지: {firstError}");
        }
    }

    // ─── 수신기 연결 ───
    /// <summary>선택한 수신기 포트(또는 모의 주행 수신기)를 열고 수신과 NTRIP 을 시작합니다.</summary>
    private async Task ConnectAsync()
    {
        AppLogger.Info("GNSS", $"수신기 연결 시도: {SelectedPort}");
        // The replay start point is chosen in order: viewport center, then the base layer's center
        // pixel, then the built-in default.
        if (IsReplayPortName(SelectedPort))
        {
            double latitude = ReplayGnssLink.DefaultCenterLat;
            double longitude = ReplayGnssLink.DefaultCenterLon;
            GeoPoint center = ViewportCenterProvider?.Invoke() ?? GeoPoint.None;
            if (center.IsValid)
            {
                latitude = center.Latitude;
                longitude = center.Longitude;
            }
            else if (BaseLayer is { } baseLayer)
            {
                OrthoImageInfo info = baseLayer.Info;
                // The center is half the image size. A 4000×3000 image is located at pixel (2000,
                // 1500).
                GeoPoint located = PixelGeoLocator.Locate(ref info, info.Width / 2d, info.Height / 2d);
                if (located.IsValid)
                {
                    latitude = located.Latitude;
                    longitude = located.Longitude;
                }
            }

            _gnssLink = new ReplayGnssLink(latitude, longitude);
        }
        else if (GnssLinkFactory != null)
        {
            _gnssLink = GnssLinkFactory(SelectedPort);
        }
        else
        {
            // Without a factory, even a real port name gets a replay link at the default center.
            _gnssLink = new ReplayGnssLink(ReplayGnssLink.DefaultCenterLat, ReplayGnssLink.DefaultCenterLon);
        }

        IGnssLink link = _gnssLink;
        var options = new GnssLinkOptions(SelectedPort, SerialBaudRate);
        // Opening runs on the thread pool with no cancellation token, so it cannot be cancelled
        // from here.
        GnssLinkOpenResult openResult = await Task.Run(async () => await link.OpenAsync(options, CancellationToken.None));
        if (!openResult.IsOpen)
        {
            if (openResult.Status == GnssLinkStatus.PermissionPending)
            {
                AppLogger.Warn("GNSS", $"수신기 포트 열기 대기: {SelectedPort} ({openResult.Detail})");
            }
            else
            {
                AppLogger.Error("GNSS", $"수신기 포트 열기 실패: {SelectedPort} ({openResult.Detail})", null);
            }

            // Disposing and clearing _gnssLink leaves no half-open link behind after a failed
            // open.
            await link.DisposeAsync();
            _gnssLink = null;
            CustomStatusMessage = openResult.Status == GnssLinkStatus.PermissionPending
                ? $"{openResult.Detail} 승인한 뒤 연결을 다시 눌러 주세요."
                : $"포트 열기 실패: {openResult.Detail}";
            if (openResult.Status == GnssLinkStatus.DeviceNotFound)
            {
                string nl = Environment.NewLine;
                ShowNotice("수신기를 찾지 못했습니다",
                    "앱 문제보다 연결 쪽인 경우가 많습니다. 차례로 확인해 주세요." + nl + nl
                    + "1. 수신기 전원이 켜져 있는지 (불빛)" + nl
                    + "2. 데이터가 통하는 선인지 — 충전만 되는 USB-C 선은 장치가 보이지 않습니다. 다른 선으로 바꿔 보세요." + nl
                    + "3. 젠더(OTG)를 쓰면 양쪽이 끝까지 꽂혔는지" + nl
                    + "4. 다시 꽂은 뒤 ⋯ › 수신기 옆 ↻(다시 찾기)를 누르고 연결" + nl + nl
                    + "자세한 까닭: " + openResult.Detail);
            }

            return;
        }

        // Baud detection runs only for real ports with a factory, and only under the Unicore
        // profile or for COM-named ports. It may return a different link object, which replaces
        // both link and _gnssLink.
        if (!IsReplayPortName(SelectedPort) && GnssLinkFactory != null
            && (IsUnicoreProfile || SelectedPort.StartsWith("COM", StringComparison.OrdinalIgnoreCase)))
        {
            (IGnssLink detectedLink, int detectedBaud) = await Task.Run(
                () => DetectUnicoreBaudAsync(link, SelectedPort, SerialBaudRate, IsUnicoreProfile));
            link = detectedLink;
            _gnssLink = link;
            if (detectedBaud != SerialBaudRate)
            {
                AppLogger.Info("GNSS", $"통신 속도를 {detectedBaud} 로 찾았습니다(설정은 {SerialBaudRate}).");
                // A baud that differs from the setting is saved, so the next connect starts from
                // it.
                SerialBaudRate = detectedBaud;
                PersistSettings();
            }
        }

        CustomStatusMessage = "";
        AppLogger.Info("GNSS", $"수신기 포트 연결 성공: {SelectedPort}");
        IsConnected = true;
        LinkPhase = GnssLinkPhase.Opened;
        // Zeroing the tick counters makes the link watch treat data and fixes as not yet received.
        Interlocked.Exchange(ref _lastDataTicks, 0L);
        Interlocked.Exchange(ref _lastFixTicks, 0L);
        _fixDroppedAsStale = false;
        _observedHz = 0d;
        _fixSource = GnssFixSource.None;
        StartLinkWatch();
        if (ScreenWake is { IsSupported: true } screenWake)
        {
            screenWake.SetKeepAwake(true);
        }
        else
        {
            AppLogger.Info("GNSS", "이 플랫폼은 화면 켜짐 유지를 지원하지 않습니다 — 화면이 꺼지면 수신이 멈출 수 있습니다.");
        }

        // This token is the one that stops the read loop. The parser is also kept in _activeParser
        // so other code reads the same instance.
        _readCts = new CancellationTokenSource();
        CancellationToken token = _readCts.Token;
        var parser = new GnssStreamParser();
        _activeParser = parser;
        ResetWitMotionState();
        // The link is captured in a local so the loop keeps its own reference even if _gnssLink is
        // later cleared.
        IGnssLink readLink = _gnssLink;
        _readTask = Task.Run(() => ReadLoopAsync(readLink, parser, token), token);

        if (!IsReplayPortName(SelectedPort) && !IsUnicoreProfile)
        {
            _ntripClient.ReceiverRtcmTypes = UbxReceiverVersion.HoldAllRtcmTypes;
        }

        // An NTRIP session that was running without a receiver is restarted with _gnssLink, so
        // corrections go to the receiver.
        if (IsNtripActive && !_ntripHasReceiver)
        {
            var config = new NtripConfig(NtripHost, NtripPort, NtripMountPoint, NtripUsername, NtripPassword);
            _ntripClient.Start(config, _gnssLink, GetCurrentGga);
            _ntripHasReceiver = true;
            AppLogger.Info("NTRIP", "수신기가 연결되어 NTRIP 을 수신기 주입 모드로 다시 시작합니다.");
        }
        else if (AutoStartNtrip && !IsNtripActive)
        {
            if (IsReplayPortName(SelectedPort))
            {
                AppLogger.Info("NTRIP", "모의 주행이라 NTRIP 자동 시작을 건너뜁니다.");
            }
            else
            {
                StartNtrip(true);
            }
        }

        // Replay returns before any receiver command is sent.
        if (IsReplayPortName(SelectedPort))
        {
            CustomStatusMessage = "모의 주행 수신기 연결됨";
            return;
        }

        // Only one setup path runs: Unicore first, then the UBX switch, and otherwise
        // identification alone.
        if (IsUnicoreProfile)
        {
            await SendUnicoreCommandsAsync();
            return;
        }

        if (SwitchReceiverToUbx)
        {
            await SwitchReceiverToUbxAsync();
            return;
        }

        await IdentifyUbloxReceiverAsync();
        CustomStatusMessage = "수신기 연결됨 — 설정을 건드리지 않고 지금 나오는 형식을 그대로 읽습니다";
        AppLogger.Info("GNSS", "설정에서 UBX 전환이 꺼져 있어 수신기 설정을 보내지 않습니다.");
    }
}
