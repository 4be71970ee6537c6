using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorriRix.Abstractions.Geo;
using DorriRix.Abstractions.Gnss;
using DorriRix.Abstractions.Ntrip;
using DorriRix.Abstractions.Raster;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Geo;
using DorriRix.Core.Gnss;
using DorriRix.Core.Raster;
using DorriRix.Core.Ntrip;
using DorriRix.Core.Staking;
using DorriRix.Storage;

namespace DorriRix.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Treats anything within 0.001 degrees of 0,0 on both axes as an unset position, for example a
    /// mount point that reports zero coordinates.
    /// </summary>
    private static bool IsNullIsland(double latitude, double longitude) =>
        Math.Abs(latitude) < 0.001 && Math.Abs(longitude) < 0.001;

    /// <summary>
    /// Returns null and sets failure when the file can't be read. Any file not ending in .tif or
    /// .tiff goes to LoadPhoto. A base layer keeps its TIFF reader open inside the returned layer,
    /// while an overlay's reader is disposed before returning.
    /// </summary>
    private static OrthoLayerViewModel? TryLoadLayer(string path, bool isBase, int baseEpsg, out string? failure)
    {
        failure = null;
        TiffOrthoReader? reader = null;
        WriteableBitmap? bitmap = null;
        WriteableBitmap? coarseBitmap = null;
        try
        {
            AppLogger.Info("IMG", $"이미지 파일 로드 시작: {path}");
            if (!path.EndsWith(".tif", StringComparison.OrdinalIgnoreCase) &&
                !path.EndsWith(".tiff", StringComparison.OrdinalIgnoreCase))
            {
                return LoadPhoto(path, baseEpsg);
            }

            reader = TiffOrthoReader.TryOpen(path);
            if (reader is null)
            {
                failure = "TIFF 를 열 수 없습니다";
                AppLogger.Error("IMG", $"TIFF 판독기 초기화 실패: {path}");
                return null;
            }

            // Base and overlay layers use different pixel caps, so the overview read below is
            // downsampled to at most maxDimension on its longer side.
            var maxDimension = isBase ? BaseLayerMaxDimension : OverlayLayerMaxDimension;

            var bgra = reader.ReadOverviewBgra(out var pw, out var ph, out var overviewReference, maxDimension);
            if (bgra is null || pw <= 0 || ph <= 0)
            {
                reader.Dispose();
                failure = "오버뷰 래스터를 읽을 수 없습니다";
                AppLogger.Error("IMG", $"오버뷰 래스터 버퍼 생성 실패: {path}");
                return null;
            }

            // The BGRA buffer is copied as one block into the bitmap, so its length must match the
            // locked surface.
            bitmap = new WriteableBitmap(new Avalonia.PixelSize(pw, ph), new Avalonia.Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            using (var locked = bitmap.Lock())
            {
                Marshal.Copy(bgra, 0, locked.Address, bgra.Length);
            }

            // GSD comes from the full-resolution reference, not the overview, so it is the native
            // meters per pixel. For example, ScaleX 0.25 and ScaleY -0.25 give 0.25.
            var gsd = GroundSampleDistance(reader.Info.Reference);
            // The layer's info describes the overview that was actually decoded, so its width,
            // height and reference match the bitmap rather than the source file.
            var overview = reader.Info with { Width = pw, Height = ph, Reference = overviewReference };
            AppLogger.Info("IMG", $"정사영상 비트맵 생성: {Path.GetFileName(path)} ({pw}×{ph}, {ProjectedCrs.Describe(overview.ProjectedEpsg)}, 원점 {overview.Reference.OriginX:F1},{overview.Reference.OriginY:F1})");
            // A second, smaller copy is made only when the overview exceeds
            // CoarseLayerMaxDimension in either direction. If that read fails, the layer simply
            // has no coarse bitmap.
            if (pw > CoarseLayerMaxDimension || ph > CoarseLayerMaxDimension)
            {
                var coarseBgra = reader.ReadOverviewBgra(out var cw, out var ch, out _, CoarseLayerMaxDimension);
                if (coarseBgra is not null && cw > 0 && ch > 0)
                {
                    coarseBitmap = new WriteableBitmap(new Avalonia.PixelSize(cw, ch), new Avalonia.Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
                    using (var locked = coarseBitmap.Lock())
                    {
                        Marshal.Copy(coarseBgra, 0, locked.Address, coarseBgra.Length);
                    }
                    AppLogger.Info("IMG", $"저해상도 사본 생성: {Path.GetFileName(path)} ({cw}×{ch})");
                }
            }

            // The depth grid is built from the overview pixels, so it shares the detail bitmap's
            // pixel grid. Pictures without a projected EPSG get no depth and take no part in seam
            // computation.
            var depth = overview.ProjectedEpsg != 0 ? DepthGrid.Build(bgra, pw, ph) : null;
            if (!isBase)
            {
                reader.Dispose();
                return new OrthoLayerViewModel(path, bitmap, overview, null, coarseBitmap, gsd)
                {
                    Depth = depth
                };
            }

            return new OrthoLayerViewModel(path, bitmap, overview, reader, coarseBitmap, gsd)
            {
                Depth = depth
            };
        }
        catch (Exception ex)
        {
            // Everything created so far is disposed here, because no layer took ownership of it.
            failure = ex.Message;
            AppLogger.Error("IMG", $"이미지 파일 로드 예외 발생: {path}", ex);
            reader?.Dispose();
            bitmap?.Dispose();
            coarseBitmap?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Re-derives the map's base state from Layers after any add or close. A reference photo that
    /// can be given a north-up frame is aligned like every other layer. Otherwise the first layer
    /// becomes the base and only the layers after it are aligned to the base's frame.
    /// </summary>
    private void RebuildLayers()
    {
        var baseLayer = BaseLayer;
        OrthoImageInfo baseInfo = baseLayer?.Info ?? default;
        var northUpInfo = baseInfo;
        var backgroundAligned = false;
        if (baseLayer is not null && baseLayer.IsReferencePhoto && NorthUpFrames.TryBuild(in baseInfo, out var northUp))
        {
            northUpInfo = northUp;
            backgroundAligned = true;
        }
        for (var index = 0; index < Layers.Count; index++)
        {
            var layer = Layers[index];
            if (index == 0 && !backgroundAligned)
            {
                Layers[0].MarkAsBase();
                continue;
            }

            layer.AlignTo(northUpInfo);
        }

        // When the background is aligned, OrthoBitmap is cleared, because that picture is then
        // drawn through the overlay list instead.
        OrthoBitmap = backgroundAligned ? null : baseLayer?.Bitmap;
        GeoRef = baseLayer is null ? GeoReference.None : northUpInfo.Reference;
        ProjectedEpsg = baseLayer is null ? 0 : northUpInfo.ProjectedEpsg;
        // With no layers at all the map falls back to the free map frame. Any loaded layer turns
        // free-map mode off.
        if (Layers.Count == 0)
        {
            RefreshFreeMapFrame(null);
        }
        else
        {
            IsFreeMap = false;
        }
        LoadedImagePath = baseLayer is null
            ? "(열린 이미지 없음)"
            : Layers.Count == 1
                ? baseLayer.Name
                : $"{baseLayer.Name} 외 {Layers.Count - 1}장";

        RefreshOverlays();
        OnPropertyChanged(nameof(HasLayers));
        OnPropertyChanged(nameof(LayerCountText));
        OnPropertyChanged(nameof(BaseLayer));
        SyncServerMapChecks();
        if (Layers.Count == 0)
        {
            ShowLayers = false;
        }
    }

    /// <summary>
    /// Returns NaN for an unknown reference, which callers treat as having no GSD.
    /// </summary>
    private static double GroundSampleDistance(in GeoReference reference)
    {
        return reference.IsKnown
            ? (Math.Abs(reference.ScaleX) + Math.Abs(reference.ScaleY)) / 2.0
            : double.NaN;
    }

    /// <summary>
    /// Groups a layer by how many times coarser than the finest layer it is, in powers of two. With
    /// finest 0.05 m and a layer at 0.4 m, the ratio is 8 and the key is 3. Ratios under 2 give 0.
    /// Layers without a GSD get int.MaxValue.
    /// </summary>
    private static int OverlayOrderKey(OrthoLayerViewModel layer, double finest)
    {
        if (!layer.HasGsd || !double.IsFinite(finest) || finest <= 0)
        {
            return int.MaxValue;
        }

        var ratio = layer.NativeMetersPerPixel / finest;
        if (ratio < 2.0)
        {
            return 0;
        }

        return (int)Math.Floor(Math.Log(ratio) / Math.Log(2));
    }

    /// <summary>
    /// Returns NaN when no layer in the list has a GSD, which makes every order key int.MaxValue.
    /// </summary>
    private static double FinestGsd(IReadOnlyList<OrthoLayerViewModel> layers)
    {
        var finest = double.NaN;
        foreach (var layer in layers)
        {
            if (layer.HasGsd && (!double.IsFinite(finest) || layer.NativeMetersPerPixel < finest))
            {
                finest = layer.NativeMetersPerPixel;
            }
        }
        return finest;
    }

    private void RefreshOverlays()
    {
        var ordered = new List<OrthoLayerViewModel>();
        // When Layers[0] was marked as base it is drawn as OrthoBitmap, so scanning starts at 1.
        // An aligned background is not marked as base, so it is scanned like any overlay.
        var startIndex = Layers.Count > 0 && !Layers[0].IsBase ? 0 : 1;
        for (var index = startIndex; index < Layers.Count; index++)
        {
            var layer = Layers[index];
            if (layer.IsVisible && layer.IsAligned)
            {
                ordered.Add(layer);
            }
        }

        var background = startIndex != 0 && Layers.Count > 0 ? Layers[0] : null;
        // The base joins the list only to take part in the GSD ranking, and only when there is at
        // least one overlay to rank against.
        if (background is not null && background.IsVisible && background.IsAligned && ordered.Count > 0)
        {
            ordered.Insert(0, background);
        }

        var finest = FinestGsd(ordered);
        // Sorting by descending key draws coarser pictures first and finer ones on top. Because
        // the sort is stable, ties keep their Layers order.
        var drawOrder = ordered.OrderByDescending(layer => OverlayOrderKey(layer, finest)).ToList();
        // If the base sorted to the bottom it is dropped again, since it is already drawn as
        // OrthoBitmap. If it sorted anywhere else it stays in the overlay list at that position.
        if (background is not null && drawOrder.Count > 0 && ReferenceEquals(drawOrder[0], background))
        {
            drawOrder.RemoveAt(0);
        }

        Overlays = drawOrder
            .Select(layer => new OrthoOverlay(layer.Bitmap, layer.CoarseBitmap, layer.ToBasePixels))
            .ToList();
        ScheduleMosaicSeams();
    }

    /// <summary>
    /// Sets — off the UI thread — how much of each overlapping picture's edge another picture may draw over, then has
    /// the map redrawn.
    /// </summary>
    private void ScheduleMosaicSeams()
    {
        // The generation number lets a run that started before a newer call see that it is stale
        // and do nothing.
        var generation = ++_seamGeneration;
        var participants = new List<OrthoLayerViewModel>();
        var all = new List<OrthoLayerViewModel>();
        foreach (var layer in Layers)
        {
            if (layer.Depth is { } depth)
            {
                // All layers with depth are collected, including hidden ones and reference photos,
                // so that a layer leaving the seam set gets its earlier yield given back.
                all.Add(layer);
                if (layer is { IsVisible: true, IsAligned: true, IsReferencePhoto: false })
                {
                    participants.Add(layer);
                }
            }
        }
        if (all.Count == 0)
        {
            return;
        }

        // Inputs are captured here on the calling thread, so the worker sees a fixed snapshot of
        // transforms and scales.
        var inputs = participants
            .Select(layer => new MosaicSeams.Layer(layer.Depth!, layer.ToBasePixels,
                Math.Abs(layer.Info.Reference.ScaleX)))
            .ToList();
        _ = RunMosaicSeamsAsync(generation, participants, inputs, all);
    }

    /// <summary>
    /// Runs on the file worker. Any exception is logged as a warning and never reaches the caller
    /// of ScheduleMosaicSeams.
    /// </summary>
    private async Task RunMosaicSeamsAsync(int generation, List<OrthoLayerViewModel> participants,
        List<MosaicSeams.Layer> inputs, List<OrthoLayerViewModel> all)
    {
        try
        {
            var stats = await _fileWorker.RunAsync(_ =>
            {
                // Superseded by a newer schedule, so nothing is rewritten and the map is not
                // redrawn.
                if (generation != Volatile.Read(ref _seamGeneration))
                {
                    return (yielded: false, count: 0, deductMs: 0L, rewriteMs: 0L);
                }
                var timer = Stopwatch.StartNew();
                var yields = MosaicSeams.ComputeYield(inputs);
                var deductMs = timer.ElapsedMilliseconds;
                timer.Restart();
                var yielded = false;
                var count = 0;
                foreach (var layer in all)
                {
                    var index = participants.IndexOf(layer);
                    // Yields are indexed like participants. A layer outside that list gets a null
                    // mask, which only restores what it gave up before.
                    var mask = index >= 0 && index < yields.Length ? yields[index] : null;
                    // Skips layers that neither yielded before nor yield now, so their bitmaps are
                    // not touched.
                    if (mask is null && layer.YieldMask is null)
                    {
                        continue;
                    }
                    try
                    {
                        layer.DetailYieldUndo = Rewrite(layer.Bitmap, layer.DetailYieldUndo, mask, layer.Depth!, 1.0);
                        if (layer.CoarseBitmap is { PixelSize.Width: > 0 } coarse)
                        {
                            // Converts the mask to coarse-bitmap pixels. For example, a 2048-wide
                            // detail bitmap and a 512-wide coarse copy give a factor of 4.0.
                            var detailPerCoarse = (double)layer.Bitmap.PixelSize.Width / coarse.PixelSize.Width;
                            layer.CoarseYieldUndo = Rewrite(coarse, layer.CoarseYieldUndo, mask, layer.Depth!, detailPerCoarse);
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // The layer was closed while this ran. Its mask stays unchanged and it
                        // does not count toward a redraw.
                        continue;
                    }
                    layer.YieldMask = mask;
                    yielded = true;
                    if (mask is not null)
                    {
                        count++;
                    }
                }
                return (yielded, count, deductMs, rewriteMs: timer.ElapsedMilliseconds);
            });
            if (stats.yielded)
            {
                // Bumping MosaicVersion is what asks the map to redraw with the rewritten bitmaps.
                MosaicVersion++;
                AppLogger.Info("SEAM", $"겹친 자리 고르기: {participants.Count}장 중 {stats.count}장이 가장자리를 양보 " +
                                      $"(계산 {stats.deductMs} ms, 반영 {stats.rewriteMs} ms)");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("SEAM", "겹친 자리 고르기를 하지 못했습니다: " + ex.Message);
        }
    }

    /// <summary>
    /// Copies the picture out of its pixel buffer, gives back what the previous pass took off it and takes off what
    /// <paramref name="mask"/> says now, and writes it back.
    /// </summary>
    private static YieldUndo Rewrite(Bitmap bitmap, YieldUndo previous, byte[]? mask, DepthGrid depth,
        double overviewPerPixel)
    {
        // Anything that isn't a WriteableBitmap can't be edited in place, so no undo is recorded
        // for it.
        if (bitmap is not WriteableBitmap writable)
        {
            return YieldUndo.Empty;
        }
        using var locked = writable.Lock();
        // The copy covers whole rows including any stride padding, so that RowBytes can be passed
        // to Apply and the buffer written back unchanged in layout.
        var byteCount = locked.RowBytes * locked.Size.Height;
        var pixels = new byte[byteCount];
        Marshal.Copy(locked.Address, pixels, 0, byteCount);
        // Restoring before applying keeps successive passes from stacking. Each pass starts from
        // the untouched picture.
        MosaicSeams.Restore(pixels, previous);
        var undo = mask is null
            ? YieldUndo.Empty
            : MosaicSeams.Apply(pixels, locked.Size.Width, locked.Size.Height, locked.RowBytes, mask, depth,
                overviewPerPixel);
        Marshal.Copy(pixels, 0, locked.Address, byteCount);
        return undo;
    }

    [RelayCommand]
    public void ToggleLayers()
    {
        ShowLayers = !ShowLayers;
    }

    [RelayCommand]
    public void ToggleLayerVisibility(OrthoLayerViewModel? layer)
    {
        if (layer is null)
        {
            return;
        }

        // A base layer's visibility only switches OrthoBitmap. Every other layer needs the overlay
        // list, and so the seams, rebuilt.
        layer.IsVisible = !layer.IsVisible;
        if (layer.IsBase)
        {
            OrthoBitmap = layer.IsVisible ? layer.Bitmap : null;
        }
        else
        {
            RefreshOverlays();
        }

        AppLogger.Info("IMG", $"레이어 {(layer.IsVisible ? "보이기" : "숨기기")}: {layer.Name}");
    }

    [RelayCommand]
    public void CloseLayer(OrthoLayerViewModel? layer)
    {
        if (layer is null || !Layers.Contains(layer))
        {
            return;
        }

        var closedBase = layer.IsBase;
        // The layer is removed and the map rebuilt before it is disposed, so OrthoBitmap and
        // Overlays no longer point at its bitmaps when they are released.
        Layers.Remove(layer);
        ForgetReader(layer);
        // If the closed file was the last loaded one, the last loaded path moves to the new base,
        // or to null when nothing is left.
        if (string.Equals(_lastLoadedImagePath, layer.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            _lastLoadedImagePath = BaseLayer?.FilePath;
        }
        RebuildLayers();
        layer.Dispose();
        // Settings are not saved while the view model is still initialising.
        if (!_isInitializing)
        {
            PersistSettings();
        }

        CustomStatusMessage = closedBase && Layers.Count > 0
            ? $"기준 이미지를 닫아 {BaseLayer?.Name} 을 기준으로 다시 맞췄습니다 (총 {Layers.Count}장)"
            : $"{layer.Name} 을 닫았습니다 (남은 {Layers.Count}장)";
        AppLogger.Info("IMG", $"레이어 닫기: {layer.Name} (남은 {Layers.Count}장)");
    }

    /// <summary>
    /// Closes every picture that is on this device (imported through the file dialog) from the map, without deleting any of
    /// the server-side backgrounds.
    /// </summary>
    public void CloseLocalImports()
    {
        // Every layer whose original file was imported (its path is under
        // LocalDirectory): the backgrounds put there from a project folder, and
        // anything picked through 불러오기 그림. Server backgrounds stay.
        foreach (var layer in Layers.Where(layer =>
                     layer.FilePath.StartsWith(PickedFileImporter.LocalDirectory, StringComparison.OrdinalIgnoreCase))
                 .ToList())
        {
            // The list was snapshotted above because CloseLayer removes from Layers while this
            // loop runs.
            CloseLayer(layer);
        }
    }

    /// <summary>Closes every picture on the map.</summary>
    public void CloseAllLayers()
    {
        // Layers are snapshotted and cleared, and the map rebuilt, before disposing, for the same
        // reason as in CloseLayer. Cached readers are dropped in one go here instead of per layer,
        // and settings are not saved.
        var layers = Layers.ToList();
        Layers.Clear();
        _recentReaders.Clear();
        _lastLoadedImagePath = null;
        RebuildLayers();
        foreach (var layer in layers)
        {
            layer.Dispose();
        }
    }

    /// <summary>
    /// Returns false when a session is already active or a setting is missing. Automatic starts
    /// report a missing setting quietly in the status line, while manual starts show an error
    /// dialog.
    /// </summary>
    private bool StartNtrip(bool automatic)
    {
        if (IsNtripActive)
        {
            return false;
        }

        // A replay port counts as no receiver, so corrections are only received and never
        // forwarded.
        var hasReceiver = _gnssLink?.IsOpen == true && !IsReplayPortName(SelectedPort);

        string? missing = null;
        if (string.IsNullOrWhiteSpace(NtripHost))
        {
            missing = "NTRIP 캐스터 주소(Host)가 입력되지 않았습니다.";
        }
        else if (string.IsNullOrWhiteSpace(NtripMountPoint))
        {
            missing = "NTRIP 마운트포인트가 입력되지 않았습니다.";
        }
        else if (string.IsNullOrWhiteSpace(NtripUsername) || string.IsNullOrWhiteSpace(NtripPassword))
        {
            missing = "NTRIP 아이디 또는 비밀번호가 입력되지 않았습니다.";
        }

        if (missing is not null)
        {
            if (automatic)
            {
                AppLogger.Info("NTRIP", "자동 시작을 건너뜁니다 — " + missing);
                CustomStatusMessage = "NTRIP 자동 시작 안 함 — " + missing;
            }
            else
            {
                NotifyNtripError("NTRIP 설정 누락", missing + "\n설정 창에서 확인해 주세요.");
            }
            return false;
        }

        AppLogger.Info("NTRIP", $"NTRIP 시작{(automatic ? "(자동)" : "")} -> {NtripHost}:{NtripPort}/{NtripMountPoint} (User: {NtripUsername})");
        CustomStatusMessage = $"NTRIP 연결 시도: {NtripHost}:{NtripPort}/{NtripMountPoint}";

        var config = new NtripConfig(NtripHost, NtripPort, NtripMountPoint, NtripUsername, NtripPassword);
        _ntripHasReceiver = hasReceiver;
        // The test position is set before the session begins, so the first GGA sent to the caster
        // can use it when there is no receiver.
        RefreshTestPosition();
        IsNtripActive = true;   // Label updates early to let users see responses immediately, actual TCP connection started after begin.
        BeginNtripSession(config, hasReceiver);
        StartLinkWatch();

        if (!hasReceiver && !automatic)
        {
            this.ShowNotice("수신기 없이 NTRIP 만 연결합니다",
                "수신기가 연결돼 있지 않아 보정정보를 어디에도 넣지 않고 받기만 합니다." + System.Environment.NewLine
                + System.Environment.NewLine + "캐스터 주소·계정·마운트포인트가 맞는지 확인하는 시험용입니다. 받은 양은 NTRIP 을 눌러 볼 수 있습니다."
                + System.Environment.NewLine + System.Environment.NewLine
                + "VRS 는 «어디에 있는지» 를 들어야 보정정보를 내려보냅니다. 수신기가 없으므로 «" + TestPositionSource + "» 를 캐스터에 알려 줍니다 — 받은 것은 어디에도 넣지 않고 버립니다."
                + System.Environment.NewLine + System.Environment.NewLine
                + "올릴 자리는 지도 한가운데 → 측설 점 → 마지막으로 잰 자리 → 기준국 자리 차례로 찾고, 아무것도 없으면 시험 기준점(안반데기)을 씁니다."
                + System.Environment.NewLine + System.Environment.NewLine
                + "⚠ 이 자리는 잰 값이 아닙니다. 보정정보가 내려오는지만 보는 용도입니다.");
            AppLogger.Info("NTRIP", "수신기 없이 NTRIP 시작 — 받기만 하는 시험 모드");
        }
        return true;
    }

    [RelayCommand]
    public void ApplyNtripSettings()
    {
        PersistSettings();
        // If the session is currently active, deactivate it once to re-establish a new session with the changed settings.
        if (IsNtripActive)
        {
            // ToggleNtrip is called only while a session is active, to stop it, so that StartNtrip
            // below doesn't return early and picks up the saved settings.
            ToggleNtrip();
        }
        ShowSettings = false;
        StartNtrip(false);
    }

    /// <summary>
    /// Chooses the GGA to report to the caster. A displayable live fix is formatted fresh. Without
    /// one, a raw GGA still within RawGgaFreshness is reused, and after that the test position is
    /// used. A replay port always uses the test position.
    /// </summary>
    private string? GetCurrentGga()
    {
        var isReplay = IsReplayPortName(SelectedPort);
        if (!isReplay)
        {
            var fix = Fix;
            if (!fix.CanDisplay)
            {
                if (!string.IsNullOrWhiteSpace(_lastRawGga) &&
                    DateTime.UtcNow - _lastRawGgaAt <= RawGgaFreshness)
                {
                    return _lastRawGga;
                }

                return TestGga();
            }

            // Maps fix quality to the NMEA GGA quality field: 4 RTK fixed, 5 RTK float, 2
            // differential, 1 single, 0 otherwise.
            var q = fix.Quality switch
            {
                FixQuality.RtkFixed => 4,
                FixQuality.RtkFloat => 5,
                FixQuality.Differential => 2,
                FixQuality.Single => 1,
                _ => 0
            };
            return BuildGga(fix.Position.Latitude, fix.Position.Longitude, q, fix.SatellitesUsed, fix.DilutionForCaster, fix.AltitudeMeters, fix.GeoidSeparationMeters, fix.UtcTimeOfDay ?? DateTime.UtcNow.TimeOfDay);
        }

        return TestGga();
    }

    /// <summary>
    /// Returns null when a receiver is attached or no test position has been set, so no GGA is
    /// built in those cases. Otherwise the sentence carries fixed values: quality 1, 8 satellites,
    /// HDOP 1, and zero altitude and geoid separation.
    /// </summary>
    private string? TestGga()
    {
        // If an external receiver is connected, do not create a test GGA.
        if (_ntripHasReceiver)
        {
            return null;
        }

        var test = _testPosition;
        return test is null
            ? null
            : BuildGga(test.Latitude, test.Longitude, 1, 8, 1, 0, 0, DateTime.UtcNow.TimeOfDay);
    }

    /// <summary>
    /// Picks the test position in priority order. That order is map centre, then the first stake
    /// point with a valid position, then the last known fix, then the selected mount point's own
    /// coordinates unless they are near 0,0, and finally the fallback constants.
    /// </summary>
    private void RefreshTestPosition()
    {
        if (_ntripHasReceiver)
        {
            _testPosition = null;
            return;
        }
        var geoPoint = ViewportCenterProvider?.Invoke() ?? GeoPoint.None;
        if (geoPoint.IsValid)
        {
            _testPosition = new TestPosition(geoPoint.Latitude, geoPoint.Longitude, "지도 한가운데");
            return;
        }

        // The first point in the survey list that has a position.
        foreach (var point in StakePoints)
        {
            var position = point.Position;
            if (position.IsValid)
            {
                this._testPosition = new TestPosition(position.Latitude, position.Longitude, "측설 점");
                return;
            }
        }

        // Without one, the last fix that actually came in.
        if (double.IsFinite(this._lastKnownLatitude) && double.IsFinite(this._lastKnownLongitude))
        {
            this._testPosition = new TestPosition(this._lastKnownLatitude, this._lastKnownLongitude,
                "마지막으로 잰 자리");
            return;
        }

        if (SelectedMountPoint is { } mountPoint &&
            mountPoint.HasPosition &&
            !IsNullIsland(mountPoint.Latitude, mountPoint.Longitude))
        {
            // The standing ground of a reference the caster itself names.
            this._testPosition = new TestPosition(mountPoint.Latitude, mountPoint.Longitude, "기준국 자리");
            return;
        }

        this._testPosition = new TestPosition(TestFallbackLatitude, TestFallbackLongitude, "시험 기준점");
    }

    /// <summary>
    /// Empty when no test position has been set, for example while a receiver is attached.
    /// </summary>
    public string TestPositionSource => _testPosition?.Source ?? "";

    /// <summary>
    /// Non-finite values become empty fields, which GGA allows for optional values.
    /// </summary>
    private static string FormatOptional(double value, string format) =>
        double.IsFinite(value) ? value.ToString(format, CultureInfo.InvariantCulture) : "";

    private static string BuildGga(
        double lat,
        double lon,
        int qualityCode,
        int satellites,
        double hdop,
        double altitudeMeters,
        double geoidSeparationMeters,
        TimeSpan time)
    {
        // Degrees and decimal minutes are built from the absolute value, and the sign goes into
        // the hemisphere letter. For example, 37.5 gives 37 and 30.0, written 3730.00000,N, and
        // -127.25 gives 12715.00000,W.
        var latDeg = (int)Math.Abs(lat);
        var latMin = (Math.Abs(lat) - latDeg) * 60;
        var latHem = lat >= 0 ? 'N' : 'S';
        var lonDeg = (int)Math.Abs(lon);
        var lonMin = (Math.Abs(lon) - lonDeg) * 60;
        var lonHem = lon >= 0 ? 'E' : 'W';
        // Seconds are truncated and written with a fixed .00 fraction. Latitude degrees are padded
        // to two digits and longitude degrees to three.
        var body = string.Format(CultureInfo.InvariantCulture,
            "GNGGA,{0:D2}{1:D2}{2:D2}.00,{3:D2}{4:00.00000},{5},{6:D3}{7:00.00000},{8},{9},{10:D2},{11},{12},M,{13},M,,",
            time.Hours, time.Minutes, time.Seconds,
            latDeg, latMin, latHem, lonDeg, lonMin, lonHem,
            qualityCode, satellites,
            FormatOptional(hdop, "F1"),
            FormatOptional(altitudeMeters, "F2"),
            FormatOptional(geoidSeparationMeters, "F2"));

        // The NMEA checksum is the XOR of every character between $ and *, written as two
        // uppercase hex digits.
        var checksum = 0;
        foreach (var ch in body)
        {
            unchecked { checksum ^= ch; }
        }
        return $"${body}*{checksum:X2}";
    }
}
