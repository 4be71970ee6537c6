/*
 * Manages stake points: it records the current GNSS position or a picked image position as a
 * numbered point, lets one point be the navigation target, and computes distance and direction
 * guidance to it. Points live in a StakePointStore created on first use. After each change,
 * RefreshStakePoints copies the store into the bound StakePoints collection, and UpdateGuidance
 * recomputes Guidance, which NotifyGuidanceChanged pushes to every guidance-derived property.
 * Removing a point or hand-editing its coordinates fills a single undo slot that a DispatcherTimer
 * clears after UndoWindow. Nudging and editing both go through Store.Move and then
 * AfterPointMoved.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorriRix.Abstractions.Geo;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Geo;
using DorriRix.Core.Gnss;
using DorriRix.Core.Staking;
using DorriRix.Storage;

namespace DorriRix.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Without a receiver-reported horizontal accuracy it falls back to HDOP. Accuracy under 1 m is
    /// shown in centimetres, so 0.023 becomes "2.3cm" and 1.234 becomes "1.23m".
    /// </summary>
    public string HorizontalAccuracyText
    {
        get
        {
            if (!Fix.HasHorizontalAccuracy)
            {
                // HDOP is shown only when it is finite and positive, so NaN or 0 gives the plain
                // "not provided" text.
                return double.IsFinite(Fix.Hdop) && Fix.Hdop > 0
                    ? $"수평오차 미제공 (HDOP {Fix.Hdop:F1})"
                    : "수평오차 미제공";
            }
            var accuracy = Fix.HorizontalAccuracyMeters < 1.0
                ? $"{Fix.HorizontalAccuracyMeters * 100.0:F1}cm"
                : $"{Fix.HorizontalAccuracyMeters:F2}m";
            return Fix.Quality switch
            {
                // Float는 보정으로 좁혀진 오차라 FIX보다 믿을 수 없다 — 있는 그대로 '고정됨'으로 보여주지 않아요.
                FixQuality.RtkFloat => $"수평오차 {accuracy}(Float 추정 — 실제는 수십 cm 일 수 있음)",
                _ => $"수평오차 {accuracy}",
            };
        }
    }

    /// <summary>재생 포트가 아닐 때 마지막 자리를 기억하고, 일정 간격마다 설정에 저장합니다.</summary>
    private void RememberLastKnownPosition(in GnssFix fix)
    {
        // Replay-port positions are never remembered, and fixes that cannot be displayed are
        // ignored.
        if (!fix.CanDisplay || IsReplayPortName(SelectedPort))
        {
            return;
        }
        // The in-memory coordinates update on every accepted fix, but PersistSettings runs only
        // once LastKnownSavePeriod has passed since the previous save.
        _lastKnownLatitude = fix.Position.Latitude;
        _lastKnownLongitude = fix.Position.Longitude;
        var now = DateTime.UtcNow;
        if (now - _lastKnownSavedAt < LastKnownSavePeriod)
        {
            return;
        }
        _lastKnownSavedAt = now;
        PersistSettings();
    }

    /// <summary>기준 화소 위치에 실제 데이터가 있는 가장 위의 레이어를 찾습니다.</summary>
    private OrthoLayerViewModel? FindLayerCovering(double baseX, double baseY)
    {
        // Layers are scanned from the end of the list backward, so the layer at the highest index
        // with data wins. Hidden, unaligned and reference-photo layers are skipped.
        for (int i = Layers.Count - 1; i >= 0; i--)
        {
            var layer = Layers[i];
            if (!layer.IsVisible || !layer.IsAligned || layer.IsReferencePhoto)
            {
                continue;
            }
            // ToBasePixels maps layer pixels to base pixels, so its inverse takes the base
            // position back into this layer's pixels. A transform that cannot be inverted skips
            // the layer.
            if (!layer.ToBasePixels.TryInvert(out var inverse))
            {
                continue;
            }
            var (x, y) = inverse.Apply(baseX, baseY);
            if (HasDataAt(layer.Bitmap, x, y))
            {
                return layer;
            }
        }

        // When no overlay has data there, the base layer is the answer, unless it is absent or is
        // a reference photo.
        var baseLayer = BaseLayer;
        return baseLayer is null || baseLayer.IsReferencePhoto ? null : baseLayer;
    }

    /// <summary>
    /// Out-of-range or non-finite coordinates mean no data. A bitmap that is not a WriteableBitmap
    /// counts as covered everywhere, because its pixels are not read.
    /// </summary>
    private static bool HasDataAt(Bitmap bitmap, double x, double y)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y) || x < 0 || y < 0
            || x >= bitmap.PixelSize.Width || y >= bitmap.PixelSize.Height)
        {
            return false;
        }
        if (bitmap is not WriteableBitmap writeable)
        {
            return true;
        }
        try
        {
            using var frame = writeable.Lock();
            // This assumes 4 bytes per pixel and reads the fourth byte, which is alpha in
            // RGBA/BGRA layouts. Coordinates are truncated, so (10.7, 3.2) reads byte 3*RowBytes +
            // 40 + 3, and a zero there means a transparent, empty pixel.
            int offset = (int)y * frame.RowBytes + (int)x * 4 + 3;
            return Marshal.ReadByte(frame.Address, offset) != 0;
        }
        catch (ObjectDisposedException)
        {
            // A bitmap disposed while being read counts as having no data rather than throwing.
            return false;
        }
    }

    /// <summary>최근에 읽은 레이어만 리더를 열어 두고, 오래된 것은 닫습니다.</summary>
    private void TrackOpenReader(OrthoLayerViewModel layer)
    {
        // The list is kept most-recent-first. Removing the layer before inserting it keeps each
        // layer in the list only once.
        _recentReaders.Remove(layer);
        _recentReaders.Insert(0, layer);
        // At most MaxOpenReaders readers stay open; the one read longest ago is dropped from the list and
        // its reader released.
        while (_recentReaders.Count > MaxOpenReaders)
        {
            var oldest = _recentReaders[_recentReaders.Count - 1];
            _recentReaders.RemoveAt(_recentReaders.Count - 1);
            oldest.ReleaseReader();
        }
    }

    public bool HasTarget => TargetNumber > 0;

    /// <summary>
    /// With no target the state is always NotArrived. Otherwise StakeGuidance2D.Assess weighs the
    /// guidance against ArrivalToleranceMeters and the fix quality.
    /// </summary>
    private ArrivalState Arrival => HasTarget
        ? StakeGuidance2D.Assess(Guidance, ArrivalToleranceMeters, Fix.Quality)
        : ArrivalState.NotArrived;

    public bool HasArrived => Arrival == ArrivalState.Arrived;

    public bool IsNearButNotFixed => Arrival == ArrivalState.NearButNotFixed;

    public string GuidanceDistanceText => HasTarget ? Guidance.DistanceText : "";

    public bool ShowGuidanceDistance => HasTarget && Guidance.IsKnown;

    /// <summary>
    /// The order of checks matters: an unknown position wins over arrival, arrival over
    /// near-but-not-fixed, and a missing direction means the target is too close to point at. D3
    /// pads the number, so 7 shows as "P007".
    /// </summary>
    public string GuidanceText
    {
        get
        {
            if (!HasTarget)
            {
                return "";
            }
            if (!Guidance.IsKnown)
            {
                return $"P{TargetNumber:D3} — 지금 자리를 몰라 안내할 수 없습니다";
            }
            if (HasArrived)
            {
                return $"P{TargetNumber:D3} 도착";
            }
            if (IsNearButNotFixed)
            {
                return $"P{TargetNumber:D3} 근접 — RTK FIX 아님, 위치 믿지 말 것";
            }
            if (!Guidance.HasDirection)
            {
                return $"P{TargetNumber:D3} — 거의 다 왔습니다";
            }
            return $"P{TargetNumber:D3} 까지";
        }
    }

    /// <summary>
    /// A new brush is built on every read, with one colour each for arrived, near-but-not-fixed and
    /// everything else.
    /// </summary>
    public IBrush GuidanceBackground => Arrival switch
    {
        ArrivalState.Arrived => new SolidColorBrush(Color.FromRgb(22, 101, 52)),
        ArrivalState.NearButNotFixed => new SolidColorBrush(Color.FromRgb(146, 64, 14)),
        _ => new SolidColorBrush(Color.FromRgb(15, 23, 42)),
    };

    /// <summary>
    /// Without a direction the angle is 0, and ShowGuidanceArrow hides the arrow in that case.
    /// </summary>
    public double GuidanceAngle => Guidance.HasDirection ? Guidance.ScreenAngleDegrees : 0.0;

    public bool ShowGuidanceArrow => HasTarget && Guidance.HasDirection && !HasArrived;

    private StakePointStore Store => _stakePoints ??= CreateStore();

    private StakePointStore CreateStore()
    {
        // points.json sits in the parent of the image directory. SaveFailed is marshalled to the
        // UI thread before the status message is set, whichever thread raises it.
        var store = new StakePointStore(Path.Combine(PickedFileImporter.ImageDirectory, "..", "points.json"));
        store.SaveFailed += reason => Dispatcher.UIThread.Post(() =>
            CustomStatusMessage = $"⚠ 점을 저장하지 못했습니다 — 앱을 닫으면 사라집니다 ({reason})");
        return store;
    }

    /// <summary>
    /// Any exception from the initial load is logged and swallowed. RefreshStakePoints itself does
    /// not catch.
    /// </summary>
    private void LoadStakePoints()
    {
        try
        {
            RefreshStakePoints();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("STAKE", $"측설 점을 불러오지 못했습니다: {ex.Message}");
        }
    }

    private void RefreshStakePoints()
    {
        // The bound collection is rebuilt in full from the store on every refresh.
        StakePoints.Clear();
        foreach (var point in Store.Points)
        {
            StakePoints.Add(point);
        }
        OnPropertyChanged(nameof(StakePointCountText));
        OnPropertyChanged(nameof(HasStakePoints));
        // If the point being moved no longer exists in the store, the move selection is cleared.
        if (SelectedPointNumber > 0 && !Store.TryGet(SelectedPointNumber, out _))
        {
            SelectedPointNumber = 0;
        }
        OnPropertyChanged(nameof(StakePoints));
    }

    public bool HasStakePoints => StakePoints.Count > 0;

    public string StakePointCountText => StakePoints.Count.ToString();

    public void AddTargetFromImage(GeoPoint position)
    {
        if (!position.IsValid)
        {
            CustomStatusMessage = "그 자리의 좌표를 알 수 없습니다";
            return;
        }
        // Image points are refused while the base layer is a reference photo. AddPointFromImage
        // has the same rule but does not log it.
        if (BaseLayer is { IsReferencePhoto: true })
        {
            CustomStatusMessage = "참고용 사진 위에서는 목표점을 만들지 않습니다 — 정사영상을 여세요";
            AppLogger.Info("STAKE", "참고용 사진 위에서 목표점을 만들려 해 막았습니다.");
            return;
        }

        // Store.Add hands the number it assigns to the factory. This method then makes the new
        // point the target, which AddPointFromImage does not.
        var point = Store.Add(n => CreateImagePoint(n, position));
        RefreshStakePoints();
        SetTarget(point.Number);
        CustomStatusMessage = $"{point.DisplayName} 을 목표로 잡았습니다";
        AppLogger.Info("STAKE", $"영상에서 목표점 {point.DisplayName} 을 만들었습니다.");
    }

    public void AddPointFromImage(GeoPoint position)
    {
        if (!position.IsValid)
        {
            CustomStatusMessage = "그 자리의 좌표를 알 수 없습니다";
            return;
        }
        if (BaseLayer is { IsReferencePhoto: true })
        {
            CustomStatusMessage = "참고용 사진 위에서는 점을 찍지 않습니다 — 정사영상을 여세요";
            return;
        }

        var point = Store.Add(n => CreateImagePoint(n, position));
        RefreshStakePoints();
        CustomStatusMessage = $"{point.DisplayName} 을 찍었습니다 (모두 {Store.Points.Count}개)";
        AppLogger.Info("STAKE", $"영상에서 점 {point.DisplayName} 을 찍었습니다.");
    }

    /// <summary>
    /// Image points carry no altitude or accuracy (NaN) and Invalid quality, and they are marked
    /// FromImage.
    /// </summary>
    private static StakePoint CreateImagePoint(int number, GeoPoint position) => new StakePoint(
        number, position,
        double.NaN,
        FixQuality.Invalid,
        double.NaN,
        DateTime.UtcNow,
        StakePointOrigin.FromImage,
        "");

    public event EventHandler<GeoPoint>? CenterRequested;

    [RelayCommand]
    public void RecordHere()
    {
        if (!Fix.CanDisplay)
        {
            // _fixDroppedAsStale decides whether the user hears that data stopped or that no valid
            // fix has arrived yet.
            CustomStatusMessage = _fixDroppedAsStale
                ? "수신기 데이터가 끊겨 지금 위치를 모릅니다 — 오래된 좌표는 기록하지 않습니다"
                : "아직 유효한 좌표가 없습니다";
            return;
        }
        // Interlocked.Read gives an atomic 64-bit read of the tick count. Zero means no fix time
        // has been recorded, so null is passed to the staleness check.
        var lastFixTicks = Interlocked.Read(ref _lastFixTicks);
        if (GnssFixFreshness.IsStale(
            lastFixTicks == 0 ? null : new DateTime(lastFixTicks, DateTimeKind.Utc),
            DateTime.UtcNow,
            GnssFixFreshness.DefaultMaxAge))
        {
            CustomStatusMessage = "수신기 데이터가 끊겨 지금 위치를 모릅니다 — 오래된 좌표는 기록하지 않습니다";
            return;
        }

        // The fix's reported accuracy is stored only when it exists; otherwise NaN is stored.
        var point = Store.Add(n => new StakePoint(
            n, Fix.Position,
            Fix.AltitudeMeters,
            Fix.Quality,
            Fix.HasHorizontalAccuracy ? Fix.HorizontalAccuracyMeters : double.NaN,
            DateTime.UtcNow,
            StakePointOrigin.Measured,
            ""));
        RefreshStakePoints();
        CustomStatusMessage = $"{point.DisplayName} 기록 — {point.QualityText}";
        AppLogger.Info("STAKE", $"현재 자리를 {point.DisplayName} 로 남겼습니다 ({point.QualityText}).");
    }

    /// <summary>
    /// The number is not checked here. UpdateGuidance falls back to StakeGuidance.None if the store
    /// has no such point.
    /// </summary>
    public void SetTarget(int number)
    {
        TargetNumber = number;
        UpdateGuidance();
    }

    [RelayCommand]
    public void ClearTarget()
    {
        // Zero is the "no target" value that HasTarget tests.
        TargetNumber = 0;
        Guidance = StakeGuidance.None;
        NotifyGuidanceChanged();
    }

    [RelayCommand]
    public void SelectTarget(int number) => SetTarget(number);

    [RelayCommand]
    public void RemoveStakePoint(int number)
    {
        // The point's position in Store.Points is captured so that undo can restore it at the same
        // index.
        int index = -1;
        for (int i = 0; i < Store.Points.Count; i++)
        {
            if (Store.Points[i].Number == number) { index = i; break; }
        }
        if (index < 0 || !Store.TryGet(number, out var removed))
        {
            return;
        }

        if (!Store.Remove(number))
        {
            return;
        }
        // Whether the removed point was the target is remembered so that undo can re-target it.
        bool wasTarget = TargetNumber == number;

        // 지운 목표를 그대로 잡고 있으면 엉뚱한 번호를 안내해요.
        if (wasTarget)
        {
            ClearTarget();
        }

        RefreshStakePoints();
        CustomStatusMessage = $"P{number:D3} 을 지웠습니다";
        // There is one undo slot: recording a removal drops any pending coordinate-edit undo, and
        // SaveEditedCoordinate does the reverse.
        _undoMoved = null;
        _undoRemoved = (removed, index, wasTarget);
        UndoRemoveText = $"P{number:D3} 을 지웠습니다";
        CanUndoRemove = true;

        RestartUndoTimer();
    }

    /// <summary>
    /// The timer is created once and reused. Stopping and then starting it restarts the full
    /// UndoWindow, and each Tick empties both undo slots and hides the undo prompt.
    /// </summary>
    private void RestartUndoTimer()
    {
        if (_undoTimer is null)
        {
            _undoTimer = new DispatcherTimer { Interval = UndoWindow };
            _undoTimer.Tick += (_, _) =>
            {
                _undoTimer.Stop();
                _undoRemoved = null;
                _undoMoved = null;
                CanUndoRemove = false;
            };
        }
        _undoTimer.Stop();
        _undoTimer.Start();
    }

    [RelayCommand]
    public void UndoRemoveStakePoint()
    {
        _undoTimer?.Stop();
        CanUndoRemove = false;

        // A pending coordinate-edit undo is handled first; only one of the two slots is ever
        // filled at a time.
        if (_undoMoved is { } moved)
        {
            _undoMoved = null;
            // before is read ahead of the Move, so the log shows the coordinates being discarded
            // as well as the restored ones.
            if (Store.TryGet(moved.Number, out var before) && Store.Move(moved.Number, moved.Before))
            {
                AfterPointMoved();
                CustomStatusMessage = $"{before.DisplayName} 좌표를 고치기 전으로 되돌렸습니다";
                AppLogger.Info("STAKE", $"{before.DisplayName} 좌표 고치기를 되돌렸습니다: {before.CoordinateLine} → {moved.Before.Latitude:F7}, {moved.Before.Longitude:F7}");
            }
            return;
        }

        if (_undoRemoved is not { } removed) return;
        _undoRemoved = null;
        // If Restore fails, nothing is refreshed and the target is not re-set.
        if (!Store.Restore(removed.Point, removed.Index))
        {
            return;
        }

        RefreshStakePoints();
        if (removed.WasTarget) SetTarget(removed.Point.Number);
        CustomStatusMessage = $"P{removed.Point.Number:D3} 을 되돌렸습니다";
    }

    [RelayCommand]
    public void ToggleStakePoints()
    {
        // The list is refreshed only when the points are being shown.
        ShowStakePoints = !ShowStakePoints;
        if (ShowStakePoints)
        {
            RefreshStakePoints();
        }
    }

    private void UpdateGuidance()
    {
        // A missing target, an undisplayable fix, an unknown point or an unresolved ProjectedEpsg
        // all give StakeGuidance.None. Otherwise both positions are projected to the plane and
        // guidance runs from the fix to the target.
        if (!HasTarget || !Fix.CanDisplay || !Store.TryGet(TargetNumber, out var target))
        {
            Guidance = StakeGuidance.None;
            NotifyGuidanceChanged();
            return;
        }
        if (!ProjectedCrs.TryGet(ProjectedEpsg, out var projection))
        {
            Guidance = StakeGuidance.None;
            NotifyGuidanceChanged();
            return;
        }
        Guidance = StakeGuidance2D.Compute(projection.ToPlane(Fix.Position), projection.ToPlane(target.Position));
        NotifyGuidanceChanged();
    }

    /// <summary>
    /// All of these are computed properties, so this must follow every change to Guidance or
    /// TargetNumber.
    /// </summary>
    private void NotifyGuidanceChanged()
    {
        OnPropertyChanged(nameof(HasTarget));
        OnPropertyChanged(nameof(HasArrived));
        OnPropertyChanged(nameof(IsNearButNotFixed));
        OnPropertyChanged(nameof(GuidanceText));
        OnPropertyChanged(nameof(GuidanceDistanceText));
        OnPropertyChanged(nameof(ShowGuidanceDistance));
        OnPropertyChanged(nameof(GuidanceBackground));
        OnPropertyChanged(nameof(GuidanceAngle));
        OnPropertyChanged(nameof(ShowGuidanceArrow));
    }

    public bool IsMovingPoint => SelectedPointNumber > 0;

    public string MovingPointTitle => IsMovingPoint ? $"P{SelectedPointNumber:D3} 옮기기" : "";

    public string MovingPointDetail
    {
        get
        {
            if (!IsMovingPoint)
            {
                return "";
            }
            // Offsets under 0.5 mm on both axes count as unmoved. For example, _movedEast -0.3 and
            // _movedNorth 1.2 give "서 0.30 m · 북 1.20 m".
            if (Math.Abs(_movedEast) < 0.0005 && Math.Abs(_movedNorth) < 0.0005)
            {
                return "화살표를 누르면 그쪽으로 밉니다";
            }
            var inv = CultureInfo.InvariantCulture;
            var eastWest = _movedEast >= 0
                ? string.Create(inv, $"동 {_movedEast:F2} m")
                : string.Create(inv, $"서 {-_movedEast:F2} m");
            var northSouth = _movedNorth >= 0
                ? string.Create(inv, $"북 {_movedNorth:F2} m")
                : string.Create(inv, $"남 {-_movedNorth:F2} m");
            return $"처음 자리에서 {eastWest} · {northSouth}";
        }
    }

    /// <summary>
    /// Steps of 1 m or more show in metres and smaller steps in centimetres: 2.5 gives "2.5 m", 1
    /// gives "1 m" and 0.05 gives "5 cm".
    /// </summary>
    public string NudgeStepText => NudgeStepMeters >= 1.0
        ? string.Create(CultureInfo.InvariantCulture, $"{NudgeStepMeters:0.#} m")
        : string.Create(CultureInfo.InvariantCulture, $"{NudgeStepMeters * 100.0:0} cm");

    /// <summary>
    /// Choosing a point records its starting position and zeroes the running offsets that
    /// MovingPointDetail and ResetMovedPoint rely on. Points whose CanMove is false are refused.
    /// </summary>
    public void SelectPointForMove(int number)
    {
        if (number <= 0 || !Store.TryGet(number, out var point))
        {
            SelectedPointNumber = 0;
            return;
        }
        if (!point.CanMove)
        {
            SelectedPointNumber = 0;
            CustomStatusMessage = $"{point.DisplayName} 는 {point.QualityText} 기록이라 옮기지 않습니다";
            return;
        }

        _moveOrigin = point.Position;
        _movedEast = 0;
        _movedNorth = 0;
        SelectedPointNumber = number;
        OnPropertyChanged(nameof(MovingPointDetail));
        CustomStatusMessage = $"{point.DisplayName} 을 골랐습니다 — 화살표로 조금씩 옮깁니다";
    }

    [RelayCommand]
    private void NudgePoint(string direction)
    {
        // An unknown direction string maps to a zero step and the next check makes it a no-op.
        var (east, north) = direction switch
        {
            "N" => (0.0, NudgeStepMeters),
            "S" => (0.0, -NudgeStepMeters),
            "E" => (NudgeStepMeters, 0.0),
            "W" => (-NudgeStepMeters, 0.0),
            _ => (0.0, 0.0),
        };
        if ((east == 0 && north == 0) || !Store.TryGet(SelectedPointNumber, out var point))
        {
            return;
        }

        // Each step is applied to the point's current position, so steps add up. The running
        // totals change only after Store.Move succeeds, and nudges never enter the undo slot.
        var moved = PolygonMeasure.Offset(point.Position, east, north);
        if (!Store.Move(point.Number, moved))
        {
            CustomStatusMessage = $"{point.DisplayName} 을 옮기지 못했습니다";
            return;
        }
        _movedEast += east;
        _movedNorth += north;
        AfterPointMoved();
    }

    [RelayCommand]
    private void CycleNudgeStep()
    {
        // IndexOf uses exact equality. A value not in NudgeSteps gives -1, which wraps to index 0,
        // and the last step wraps back to the first.
        int index = Array.IndexOf(NudgeSteps, NudgeStepMeters);
        NudgeStepMeters = NudgeSteps[(index + 1) % NudgeSteps.Length];
    }

    [RelayCommand]
    private void ResetMovedPoint()
    {
        // The point goes back to the position captured in SelectPointForMove, not to any earlier
        // one.
        if (!IsMovingPoint || !_moveOrigin.IsValid || !Store.Move(SelectedPointNumber, _moveOrigin))
        {
            return;
        }
        _movedEast = 0;
        _movedNorth = 0;
        AfterPointMoved();
        CustomStatusMessage = $"P{SelectedPointNumber:D3} 을 처음 자리로 되돌렸습니다";
    }

    [RelayCommand]
    private void EndMovePoint()
    {
        if (IsMovingPoint && Store.TryGet(SelectedPointNumber, out var point))
        {
            AppLogger.Info("STAKE", $"{point.DisplayName} 옮기기 끝: {point.CoordinateLine}");
        }
        // The selection ends even when the point has already disappeared from the store.
        SelectedPointNumber = 0;
    }

    /// <summary>
    /// The target may be the moved point, so guidance is recomputed as well as the list and the
    /// offset text.
    /// </summary>
    private void AfterPointMoved()
    {
        RefreshStakePoints();
        UpdateGuidance();
        OnPropertyChanged(nameof(MovingPointDetail));
    }

    public bool IsEditingCoordinate => EditingPointNumber > 0;

    public string EditingCoordinateTitle => IsEditingCoordinate ? $"P{EditingPointNumber:D3} 좌표 고치기" : "";

    [RelayCommand]
    private void BeginEditCoordinate(int number)
    {
        if (!Store.TryGet(number, out var point))
        {
            return;
        }
        if (!point.CanMove)
        {
            EditingPointNumber = 0;
            CustomStatusMessage = $"{point.DisplayName} 는 {point.QualityText} 기록이라 좌표를 고치지 않습니다";
            return;
        }

        var inv = CultureInfo.InvariantCulture;
        // Seven decimals in invariant culture keep a '.' separator whatever the system locale is.
        EditLatitudeText = point.Position.Latitude.ToString("F7", inv);
        EditLongitudeText = point.Position.Longitude.ToString("F7", inv);
        EditCoordinateError = "";
        EditingPointNumber = number;
    }

    [RelayCommand]
    private void SaveEditedCoordinate()
    {
        if (!Store.TryGet(EditingPointNumber, out var point))
        {
            EditingPointNumber = 0;
            return;
        }
        // The range limits are passed to TryReadDegrees, and the first failing field stops the
        // save with its own message.
        if (!TryReadDegrees(EditLatitudeText, -90, 90, out var latitude))
        {
            EditCoordinateError = "위도는 -90 ~ 90 사이의 숫자여야 합니다 (예: 37.6148874)";
            return;
        }
        if (!TryReadDegrees(EditLongitudeText, -180, 180, out var longitude))
        {
            EditCoordinateError = "경도는 -180 ~ 180 사이의 숫자여야 합니다 (예: 128.7419226)";
            return;
        }

        var edited = new GeoPoint(latitude, longitude);
        // The distance is measured from the old position before the Move, for the status message.
        var distance = PolygonMeasure.DistanceMeters(point.Position, edited);
        if (!Store.Move(point.Number, edited))
        {
            EditCoordinateError = "저장하지 못했습니다";
            return;
        }

        // A move selection on this point ends, since its recorded origin and offsets predate the
        // edit.
        if (SelectedPointNumber == point.Number)
        {
            SelectedPointNumber = 0;
        }
        EditingPointNumber = 0;
        EditCoordinateError = "";
        AfterPointMoved();

        _undoRemoved = null;
        // Undo keeps only the number and the old position. Any pending removal undo is dropped.
        _undoMoved = (point.Number, point.Position);
        UndoRemoveText = $"{point.DisplayName} 좌표를 고쳤습니다";
        CanUndoRemove = true;
        RestartUndoTimer();

        var inv = CultureInfo.InvariantCulture;
        // Moves of 1000 m or more are shown in kilometres with a prompt to check them, so 1530 m
        // reads as "1.53 km".
        CustomStatusMessage = distance >= 1000
            ? string.Create(inv, $"{point.DisplayName} 좌표를 고쳤습니다 — {distance / 1000:F2} km 옮겨졌습니다. 맞는지 확인하세요")
            : string.Create(inv, $"{point.DisplayName} 좌표를 고쳤습니다 ({distance:F2} m 옮김)");
        AppLogger.Info("STAKE", $"{point.DisplayName} 좌표를 손으로 고침: {point.CoordinateLine} → {latitude:F7}, {longitude:F7}");
    }

    [RelayCommand]
    private void CancelEditCoordinate()
    {
        // Cancelling leaves the store untouched and discards the typed text on the next
        // BeginEditCoordinate.
        EditingPointNumber = 0;
        EditCoordinateError = "";
    }
}
