using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using DorriRix.Core.Input;

namespace DorriRix.Views;

public sealed partial class MapCanvasControl
{
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var position = e.GetPosition(this);
        var properties = e.GetCurrentPoint(this).Properties;
        // Any touch of the map catches a running fling.
        StopFling();
        if (properties.IsRightButtonPressed)
        {
            // The right button opens the menu when it comes up (OnPointerReleased).
            e.Handled = true;
            return;
        }
        if (!properties.IsLeftButtonPressed)
        {
            return;
        }
        e.Handled = true;

        // The distance badge of an off-screen fix brings the fix back into view.
        if (_isOffScreenBadgeActive && _offScreenBadgeBounds.Contains(position) && CurrentFix.CanDisplay)
        {
            CenterOn(CurrentFix.Position);
            return;
        }

        e.Pointer.Capture(this);
        _gestureMoved = false;
        if (e.Pointer.Type == PointerType.Touch)
        {
            _touchContacts[e.Pointer.Id] = position;
            if (_touchContacts.Count >= 2)
            {
                // A second finger turns the gesture into a pinch; it is neither a tap nor a pan.
                _tapCandidate = false;
                _isPanning = false;
                CancelLongPress();
                BeginPinch();
                return;
            }
        }

        _isPanning = true;
        _lastPointerPosition = position;
        _tapCandidate = true;
        _tapPointerId = e.Pointer.Id;
        _tapStart = position;
        _flingTracker.Reset();
        _flingTracker.Add(FlingNow, position.X, position.Y, _zoom);
        StartLongPress(e.Pointer.Id, position);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var position = e.GetPosition(this);
        if (e.Pointer.Type == PointerType.Touch)
        {
            if (!_touchContacts.ContainsKey(e.Pointer.Id))
            {
                return;
            }
            _touchContacts[e.Pointer.Id] = position;
            if (_touchContacts.Count >= 2)
            {
                UpdatePinch();
                e.Handled = true;
                return;
            }
            // The finger left over from a pinch does not pan until it lifts.
            if (_pinchTailActive)
            {
                return;
            }
        }

        if (!_isPanning)
        {
            return;
        }
        if (_longPressPointerId == e.Pointer.Id && Point.Distance(_longPressStart, position) > LongPressSlop)
        {
            CancelLongPress();
        }
        if (!_gestureMoved)
        {
            // Within the slop the press can still be a tap, so the map stays still.
            if (Point.Distance(_tapStart, position) <= TapSlop)
            {
                return;
            }
            _gestureMoved = true;
            _tapCandidate = false;
        }

        _pan += ScreenDeltaToUnrotated(position - _lastPointerPosition);
        _lastPointerPosition = position;
        _userMoved = true;
        if (IsFollowMe)
        {
            SetCurrentValue(IsFollowMeProperty, false);
        }
        _flingTracker.Add(FlingNow, position.X, position.Y, _zoom);
        InvalidateVisual();
        ScheduleHighResUpdate();
        e.Handled = true;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (e.Delta.Y == 0)
        {
            return;
        }
        // One notch is 1.25×; the point under the cursor stays under it.
        ZoomAbout(e.GetPosition(this), Math.Pow(WheelZoomFactor, e.Delta.Y));
        e.Handled = true;
    }

    /// <summary>두 손가락의 지금 자리를 기준으로 삼는다. 손가락이 더해지거나 빠질 때마다 다시 잡는다.</summary>
    private void BeginPinch()
    {
        var contacts = _touchContacts.Values.Take(2).ToArray();
        _lastPinchContacts = (contacts[0], contacts[1]);
        StopFling();
        _flingTracker.Reset();
    }

    private void UpdatePinch()
    {
        if (_lastPinchContacts is not { } last)
        {
            BeginPinch();
            return;
        }

        var contacts = _touchContacts.Values.Take(2).ToArray();
        var current = (A: contacts[0], B: contacts[1]);
        _lastPinchContacts = current;
        var view = new ViewportTransform(_zoom, _pan.X, _pan.Y);
        ViewportTransform updated;
        if (IsNorthLocked)
        {
            // North-locked maps are never turned, so screen and unrotated points are the same.
            if (!PinchGesture.TryApply(view, ToViewPoint(last.A), ToViewPoint(last.B),
                    ToViewPoint(current.A), ToViewPoint(current.B), MinimumZoom, MaximumZoom, out updated))
            {
                return;
            }
        }
        else
        {
            if (!PinchGesture.TryApplyRotating(view, _rotation, ToViewPoint(ViewCenter), ToViewPoint(last.A),
                    ToViewPoint(last.B), ToViewPoint(current.A), ToViewPoint(current.B), MinimumZoom, MaximumZoom,
                    out updated, out var rotation))
            {
                return;
            }
            SetRotation(rotation);
        }

        _zoom = updated.Zoom;
        _pan = new Vector(updated.PanX, updated.PanY);
        _gestureMoved = true;
        _userMoved = true;
        if (IsFollowMe)
        {
            SetCurrentValue(IsFollowMeProperty, false);
        }
        // The tracker follows the pinch centre and the zoom, which the lift turns into zoom momentum.
        _flingTracker.Add(FlingNow, (current.A.X + current.B.X) / 2, (current.A.Y + current.B.Y) / 2, _zoom);
        InvalidateVisual();
        ScheduleHighResUpdate();
    }

    private static ViewPoint ToViewPoint(Point point) => new(point.X, point.Y);

    /// <summary>누른 채 LongPressDelay 동안 LongPressSlop 안에 머물면 그 자리에서 지도 메뉴를 연다.</summary>
    private void StartLongPress(int pointerId, Point position)
    {
        _longPressPointerId = pointerId;
        _longPressStart = position;
        if (_longPressTimer is null)
        {
            _longPressTimer = new DispatcherTimer { Interval = LongPressDelay };
            _longPressTimer.Tick += (_, _) =>
            {
                var start = _longPressStart;
                CancelLongPress();
                // The press became the menu: its release is neither a tap nor a pan.
                _tapCandidate = false;
                _isPanning = false;
                ShowContextMenuAt(start);
            };
        }
        _longPressTimer.Stop();
        _longPressTimer.Start();
    }

    private void CancelLongPress()
    {
        _longPressTimer?.Stop();
        _longPressPointerId = null;
    }

    /// <summary>
    /// Retires one touch contact after a release or lost capture, then decides what the remaining
    /// fingers do: resume a pinch with two or more, carry zoom momentum from a pinch down to one,
    /// or pan or fling from the last one.
    /// </summary>
    private void ReleaseTouchContact(int pointerId)
    {
        // The long press is cancelled before the contact lookup, so it stops even when the pointer
        // was never recorded as a touch contact.
        if (_longPressPointerId == pointerId)
        {
            CancelLongPress();
        }

        // Unknown pointers return here; a capture-lost event followed by a release for the same
        // finger lands here the second time and changes nothing.
        if (!_touchContacts.Remove(pointerId))
        {
            return;
        }

        if (_touchContacts.Count >= 2)
        {
            // Two or more fingers still down restart the pinch from their current positions, so
            // the baseline never includes the finger that lifted.
            BeginPinch();
            return;
        }
        else if (_touchContacts.Count == 1 && _lastPinchContacts is { } lastContacts)
        {
            // 두 손가락 중 하나를 뗐다. 두 손가락의 마지막 좌표로 중심을 구하고,
            // 확대 관성만 남겨 던진다.
            // Only LogZoom from this sample is used below; any pan velocity the pinch produced is
            // dropped, because the tracker followed the pinch centre, not the remaining finger.
            var pinchVelocity = _flingTracker.VelocityAt(FlingNow);
            var center = new Point(
                (lastContacts.A.X + lastContacts.B.X) / 2,
                (lastContacts.A.Y + lastContacts.B.Y) / 2);
            _lastPinchContacts = null;
            // 남은 한 손가락이 다시 닿거나 완전히 떼어질 때까지 이동을 잠시 막아 둔다.
            _pinchTailActive = true;
            // 기록은 두 손가락이 가리키던 중심이었으니 팬으로 이어 쓰지 않는다.
            _isPanning = false;
            // With zero pan velocity the fling only zooms about the old pinch centre; if it is too
            // slow to launch, the high-resolution refresh runs straight away instead.
            if (!TryStartFling(new FlingVelocity(0, 0, pinchVelocity.LogZoom), center))
            {
                ScheduleHighResUpdate();
            }
            return;
        }
        else
        {
            // Cleared on every other path, so a later single-finger lift can never use the
            // positions of an older pinch.
            _lastPinchContacts = null;
        }

        if (_touchContacts.Count == 0 && _pinchTailActive)
        {
            // 확대 뒤 남은 손가락까지 떼어졌다. 이동한 것은 확대였으니 팬으로 던지지 않는다.
            _pinchTailActive = false;
            // Clearing the pan flag here keeps the final lift after a pinch from turning into a
            // pan fling.
            _isPanning = false;
            if (!_flingRunning)
            {
                // A zoom fling still running from the pinch requests its own refresh when it
                // stops, so this only covers the case with no fling.
                ScheduleHighResUpdate();
            }
        }
        else if (_touchContacts.Count == 1)
        {
            // 한 손가락이 남았다 — 그 손가락의 자리에서 팬으로 바꾼다.
            _lastPointerPosition = _touchContacts.Values.First();
            _isPanning = true;
            _flingTracker.Reset();
            // The tracker restarts at the remaining finger, so the first pan velocity does not
            // span the jump from the pinch centre to this finger.
            _flingTracker.Add(FlingNow, _lastPointerPosition.X, _lastPointerPosition.Y, _zoom);
        }
        else
        {
            // A tap that never moved keeps its pan flag but must not fling; it only triggers a
            // refresh.
            bool wasPanning = _isPanning && _gestureMoved;
            _isPanning = false;
            if (!wasPanning || !TryStartFling(ReleaseVelocity(), _lastPointerPosition))
            {
                ScheduleHighResUpdate();
            }
        }
    }

    /// <summary>
    /// 캡처를 잃으면 Released 가 오지 않을 수 있다. 여기서 접점을 풀지 않으면
    /// _touchContacts 에 떼어진 손가락이 남는다.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Runs the same cleanup as a release, so pinch and pan state stay consistent when the
        // platform takes the pointer away.
        ReleaseTouchContact(e.Pointer.Id);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        // This is computed before _tapCandidate is cleared below. A right-button release is
        // excluded because it opens the menu further down, and the TapSlop limit lets a slightly
        // shaky tap still count.
        bool isTap = _tapCandidate
                     && e.Pointer.Id == _tapPointerId
                     && Point.Distance(_tapStart, e.GetPosition(this)) <= TapSlop
                     && e.GetCurrentPoint(this).Properties.PointerUpdateKind != PointerUpdateKind.RightButtonReleased;

        if (e.Pointer.Id == _tapPointerId)
        {
            _tapCandidate = false;
        }

        // A lift before the delay is no long press, whatever kind of pointer it was.
        if (_longPressPointerId == e.Pointer.Id)
        {
            CancelLongPress();
        }

        if (isTap)
        {
            double pickRadius = e.Pointer.Type == PointerType.Touch ? TouchPickRadius : MousePickRadius;
            // Touch uses the larger pick radius because a finger covers more of the screen than a
            // cursor.
            PointTapped?.Invoke(this, FindStakePointAt(_tapStart, pickRadius));
        }

        if (e.Pointer.Type == PointerType.Touch)
        {
            // Touch releases go through the contact bookkeeping; the mouse branch at the end of
            // this method handles pointers of other types.
            ReleaseTouchContact(e.Pointer.Id);
        }

        var point = e.GetCurrentPoint(this);
        if (point.Properties.PointerUpdateKind == PointerUpdateKind.RightButtonReleased)
        {
            Point releasePos = e.GetPosition(this);
            // Uses the release position, not the press position, so the menu opens where the
            // button came up.
            ShowContextMenuAt(releasePos);
            e.Handled = true;
            return;
        }

        if (_isPanning && e.Pointer.Type != PointerType.Touch)
        {
            _isPanning = false;
            // Releases the mouse capture that was taken when panning began.
            e.Pointer.Capture(null);

            // A click that did not move is not thrown, even if the tracker reports some leftover
            // speed.
            if (!_gestureMoved || !TryStartFling(_flingTracker.VelocityAt(FlingNow), e.GetPosition(this)))
            {
                ScheduleHighResUpdate();
            }
        }
    }

    private FlingVelocity ReleaseVelocity() => _flingTracker.VelocityAt(FlingNow);

    private bool TryStartFling(FlingVelocity released, Point focus)
    {
        // Launch turns the release velocity into the starting motion; a result that already counts
        // as stopped starts no animation and returns false, so the caller can refresh instead.
        var launched = FlingMotion.Launch(released);
        if (FlingMotion.IsStopped(launched))
        {
            return false;
        }

        var root = TopLevel.GetTopLevel(this);
        if (root is null)
        {
            // Without a top level there is no frame callback to drive the animation, so the caller
            // treats this as no fling.
            return false;
        }

        _flingVelocity = launched;
        _flingFocus = focus;
        // Null marks the first frame, which OnFlingFrame steps by a nominal 1/60 s.
        _flingLastFrame = null;
        _flingRunning = true;

        // 관성으로 움직이는 동안은 기기를 따라가지 않는다.
        if (IsFollowMe && launched.Speed > 0)
        {
            // Only a fling with pan speed turns follow mode off; a pure zoom fling leaves it on.
            SetCurrentValue(IsFollowMeProperty, false);
        }
        // 화면 프레임마다 관성을 한 걸음씩 진행한다.
        root.RequestAnimationFrame(OnFlingFrame);
        return true;
    }

    private void StopFling()
    {
        if (!_flingRunning)
        {
            return;
        }
        _flingRunning = false;
        // The velocity is zeroed along with the flag, so a late frame callback has nothing to
        // apply.
        _flingVelocity = FlingVelocity.Zero;
        InvalidateVisual();
        // 멈춘 배율에 맞는 고해상도 패치를 다시 요청한다.
        ScheduleHighResUpdate();
    }

    private void OnFlingFrame(TimeSpan frameTime)
    {
        if (!_flingRunning)
        {
            return;
        }

        // 첫 프레임은 한 프레임(1/60 s)만큼 움직이고, 오래 끊긴 뒤의 프레임이 멀리 뛰지 않도록 0.05 s로 제한한다.
        double dt = _flingLastFrame is { } lastFrame ? (frameTime - lastFrame).TotalSeconds : 1.0 / 60;
        _flingLastFrame = frameTime;
        // Clamping to 0 also absorbs a frame time earlier than the previous one, so the step never
        // runs backwards.
        dt = Math.Clamp(dt, 0, 0.05);

        _flingVelocity = FlingMotion.Step(_flingVelocity, dt, out double panX, out double panY, out double zoomStep);
        _pan += ScreenDeltaToUnrotated(new Vector(panX, panY));
        // The focus moves with the pan, so the zoom below stays anchored to the same map content.
        _flingFocus += new Vector(panX, panY);

        if (zoomStep != 0)
        {
            // Zoom is applied in log space: zoomStep 0.1 multiplies by e^0.1 ≈ 1.105, and the
            // result is held between MinimumZoom and MaximumZoom.
            double z = Math.Clamp(_zoom * Math.Exp(zoomStep), MinimumZoom, MaximumZoom);
            double factor = z / _zoom;
            var f = ScreenToUnrotated(_flingFocus);
            // Scales the pan about the focus so the map point under the focus keeps its place:
            // with f.X 400, pan 100 and factor 2, pan becomes 400 − 300·2 = −200.
            _pan = new Vector(f.X - (f.X - _pan.X) * factor, f.Y - (f.Y - _pan.Y) * factor);
            _zoom = z;

            // 확대 한계에 닿으면 확대 관성을 멈춘다.
            if (z <= MinimumZoom || z >= MaximumZoom)
            {
                // Only the zoom part stops at a limit; any pan momentum keeps running.
                _flingVelocity = _flingVelocity with { LogZoom = 0 };
            }
        }

        InvalidateVisual();

        if (FlingMotion.IsStopped(_flingVelocity))
        {
            _flingRunning = false;
            // 멈춘 위치를 정수 픽셀로 맞춘다.
            _pan = new Vector(Math.Round(_pan.X), Math.Round(_pan.Y));
            InvalidateVisual();
            ScheduleHighResUpdate();
            return;
        }

        // Each frame asks for the next, so the animation ends as soon as the control leaves its
        // top level.
        TopLevel.GetTopLevel(this)?.RequestAnimationFrame(OnFlingFrame);
    }

    private bool TryGetProjection(out Core.Geo.TransverseMercatorProjection projection)
    {
        projection = null!;
        // It fails when the georeference is unknown or ProjectedEpsg has no registered projection;
        // the out value is only meaningful when true is returned.
        return GeoRef.IsKnown && Core.Geo.ProjectedCrs.TryGet(ProjectedEpsg, out projection!);
    }

    /// <summary>
    /// 화면 한 점 → 지리 좌표 (지도의 기준 CRS 기준).
    /// 회전을 먼저 풀기 때문에 회전된 지도에서도 같은 좌표가 나온다.
    /// </summary>
    public bool TryScreenToGeoPoint(Point screenPt, out DorriRix.Abstractions.Geo.GeoPoint geoPoint)
    {
        geoPoint = DorriRix.Abstractions.Geo.GeoPoint.None;
        // A zoom of zero or less cannot be divided by, so those views have no coordinate.
        if (_zoom <= 0)
        {
            return false;
        }
        if (!TryGetProjection(out var projection))
        {
            return false;
        }

        var unrotated = ScreenToUnrotated(screenPt);
        // Screen to file pixels: subtract the pan, then divide by the zoom; for example, unrotated
        // 500 with pan 100 and zoom 2 gives 200.
        double tmX = (unrotated.X - _pan.X) / _zoom;
        double tmY = (unrotated.Y - _pan.Y) / _zoom;
        var tm = GeoRef.ToModel(tmX, tmY);
        if (!tm.IsValid)
        {
            return false;
        }

        geoPoint = projection.ToGeographic(tm);
        return geoPoint.IsValid;
    }

    /// <summary>
    /// 보이는 지도의 중앙 지리 좌표 + 화면 1 px 가 뜻하는 미터 (현재 확대 기준).
    /// 좌표·보정을 모르면 false.
    /// </summary>
    public bool TryGetViewCenter(out DorriRix.Abstractions.Geo.GeoPoint center, out double metersPerPixel)
    {
        center = DorriRix.Abstractions.Geo.GeoPoint.None;
        metersPerPixel = 0;
        if (Bounds.Width <= 0 || Bounds.Height <= 0 || _zoom <= 0)
        {
            return false;
        }

        var centerScreen = new Point(Bounds.Width / 2, Bounds.Height / 2);
        if (!TryScreenToGeoPoint(centerScreen, out center))
        {
            return false;
        }

        // ScaleX = 파일 단위 픽셀당 TM 미터, _zoom = 파일 단위 픽셀당 화면 px.
        double modelMetersPerPixel = Math.Max(Math.Abs(GeoRef.ScaleX), Math.Abs(GeoRef.ScaleY));
        if (modelMetersPerPixel <= 0)
        {
            return false;
        }
        // Example: 0.05 m per file pixel at zoom 2 gives 0.025 m per screen pixel.
        metersPerPixel = modelMetersPerPixel / _zoom;
        return true;
    }

    /// <summary>
    /// 외부 앱/URI 실행이 실패해도 컨트롤 밖으로 예외가 새지 않게 하고 실패 사실을 즉시 알린다.
    /// </summary>
    private async Task LaunchExternalAsync(string what, Func<Task<bool>> launch)
    {
        try
        {
            // A false result means no browser accepted the request, which gets a different message
            // from a thrown exception.
            if (!await launch())
            {
                NoticeRaised?.Invoke(this, $"{what}을(를) 열 브라우저를 찾지 못했습니다");
            }
        }
        catch (Exception ex)
        {
            NoticeRaised?.Invoke(this, $"{what}을(를) 열지 못했습니다");
            Core.Diagnostics.AppLogger.Warn("MAP", $"{what} 실행 실패: {ex.Message}");
        }
    }

    /// <summary>좌표 문자열을 시스템 클립보드에 넣어 어느 앱에든 붙여넣을 수 있게 한다.</summary>
    private async Task CopyToClipboardAsync(string text, string doneMessage)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            NoticeRaised?.Invoke(this, "이 기기에서는 클립보드를 쓸 수 없습니다");
            return;
        }

        try
        {
            await clipboard.SetTextAsync(text);
            NoticeRaised?.Invoke(this, doneMessage);
            // Line breaks are shown as " / " so a multi-line copy stays on one log line.
            Core.Diagnostics.AppLogger.Info("MAP", $"클립보드로 복사: {text.Replace(Environment.NewLine, " / ")}");
        }
        catch (Exception ex)
        {
            NoticeRaised?.Invoke(this, "클립보드에 넣지 못했습니다");
            Core.Diagnostics.AppLogger.Warn("MAP", $"클립보드 복사 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// 지리 좌표를 화면 중앙에 놓고 기기 위치 따라가기를 끈다.
    /// 화면 크기가 아직 없거나 화면 좌표로 풀 수 없으면 false.
    /// </summary>
    public bool CenterOn(DorriRix.Abstractions.Geo.GeoPoint position)
    {
        // Any running fling is stopped first, so it cannot drift away from the new centre.
        StopFling();
        if (Bounds.Width <= 0 || !TryGetScreenPoint(position, out var screen))
        {
            return false;
        }

        // The correction is measured on screen and then unrotated, so centring is also right on a
        // rotated map.
        _pan += ScreenDeltaToUnrotated(new Vector(
            Bounds.Width / 2 - screen.X,
            Bounds.Height / 2 - screen.Y));
        if (IsFollowMe)
        {
            SetCurrentValue(IsFollowMeProperty, false);
        }

        InvalidateVisual();
        ScheduleHighResUpdate();
        return true;
    }

    private void ShowContextMenuAt(Point screenPos)
    {
        if (!TryScreenToGeoPoint(screenPos, out var geo))
        {
            Core.Diagnostics.AppLogger.Debug("MAP", $"화면 좌표 ({screenPos.X:F0}, {screenPos.Y:F0}) 역변환 불가");
            // Separates a map with a georeference but no usable coordinate system from a map with
            // no georeference at all.
            NoticeRaised?.Invoke(this, GeoRef.IsKnown
                ? "이 지도의 좌표계를 몰라 이 자리의 좌표를 구할 수 없습니다"
                : "좌표가 있는 지도를 연 뒤에 길게 눌러 자리를 고를 수 있습니다");
            return;
        }
        // The menu's copy and open-elsewhere items read the point the menu was opened at.
        _menuPoint = geo;
        Core.Diagnostics.AppLogger.Info("MAP", $"지도 메뉴 지점: {geo.Latitude:F7}°N, {geo.Longitude:F7}°E (Screen: {screenPos.X:F0},{screenPos.Y:F0}, Zoom: {_zoom:F2}x)");

        var topLevel = TopLevel.GetTopLevel(this);

        var root = new ContextMenu();

        // 좌표 표시
        var header = new MenuItem
        {
            Header = $"이 자리: {geo.Latitude:F6}°, {geo.Longitude:F6}°",
            IsEnabled = false,
            FontWeight = FontWeight.Bold
        };

        // 이 자리를 목표점으로 (지도를 탭한 자리의 값만 채운다)
        var targetItem = new MenuItem { Header = "이 자리를 목표점으로" };
        // Each handler captures geo from when the menu opened, so it stays fixed even if the map
        // moves before the click.
        targetItem.Click += (_, _) => TargetRequested?.Invoke(this, geo);
        var addPointItem = new MenuItem { Header = "이 자리에 점 추가" };
        addPointItem.Click += (_, _) => PointRequested?.Invoke(this, geo);

        // Only valid points are counted, matching the filter used when copying, so the count in
        // the menu label matches the number of copied lines.
        int pointCount = StakePoints?.Count(p => p.IsValid) ?? 0;

        var copyAllPointsItem = new MenuItem { Header = pointCount > 0 ? $"점 좌표 모두 복사 ({pointCount}개)" : "점 좌표 모두 복사 (점 없음)", IsEnabled = pointCount > 0 };
        copyAllPointsItem.Click += (_, _) => _ = CopyToClipboardAsync(
            string.Join(Environment.NewLine, (StakePoints ?? []).Where(p => p.IsValid).Select(p =>
                $"{p.DisplayName}\t{p.Position.Latitude:F7}\t{p.Position.Longitude:F7}")),
            "모든 점 좌표를 복사했습니다");

        // 점 표를 CSV로 복사한다 — 품질과 오차가 같은 줄에 있어 엑셀에 붙인 뒤에도 가를 수 있다.
        var copyPointTableItem = new MenuItem { Header = pointCount > 0 ? $"점 표(CSV) 복사 — 품질·오차 포함 ({pointCount}개)" : "점 표(CSV) 복사 (점 없음)", IsEnabled = pointCount > 0 };
        copyPointTableItem.Click += OnCopyPointTableClick;

        var copyGeoItem = new MenuItem { Header = "이 자리 좌표 복사" };
        copyGeoItem.Click += OnCopyCoordinateClick;

        // 외부 지도로 열기
        var openNaverMapItem = new MenuItem { Header = "네이버 지도에서 열기 (Naver Map)" };
        openNaverMapItem.Click += OnOpenNaverMapClick;

        var openGoogleMapItem = new MenuItem { Header = "구글 위성지도에서 열기 (Google Map)" };
        openGoogleMapItem.Click += OnOpenGoogleSatelliteMapClick;

        var openKakaoMapItem = new MenuItem { Header = "카카오 지도에서 열기 (Kakao Map)" };
        openKakaoMapItem.Click += OnOpenKakaoMapClick;

        root.Items.Add(header);
        root.Items.Add(new Separator());
        // 점 추가 / 목표점으로 지정 — 기본 조작이라 메뉴의 첫 자리
        root.Items.Add(addPointItem);
        root.Items.Add(targetItem);
        root.Items.Add(new Separator());

        // 탭·우클릭한 자리에 점이 있으면 그 점의 좌표 복사를 넣는다.
        var nearPoint = FindStakePointAt(screenPos, TouchPickRadius);
        // A result of 0 or less means no point was found within the radius.
        if (nearPoint > 0)
        {
            var near = (StakePoints ?? []).FirstOrDefault(p => p.Number == nearPoint);
            // FirstOrDefault can return a default value when no point matches, and IsValid keeps
            // that value out of the menu.
            if (near.IsValid)
            {
                var copyNearItem = new MenuItem { Header = $"{near.DisplayName} 좌표 복사" };
                copyNearItem.Click += (_, _) => _ = CopyToClipboardAsync(
                    $"{near.Position.Latitude:F7}, {near.Position.Longitude:F7}",
                    $"{near.DisplayName} 좌표를 복사했습니다");
                root.Items.Add(copyNearItem);
            }
        }
        root.Items.Add(copyAllPointsItem);
        root.Items.Add(copyPointTableItem);
        root.Items.Add(copyGeoItem);
        root.Items.Add(new Separator());
        root.Items.Add(openNaverMapItem);
        root.Items.Add(openGoogleMapItem);
        root.Items.Add(openKakaoMapItem);

        root.Open(this);
    }

    /// <summary>
    /// 지금 화면을 비트맵 한 장으로 뜬다. 덮인 동안에는 이 한 장을 그린다.
    /// 뜨지 못하면 기록만 남기고 평소처럼 그린다.
    /// </summary>
    private void TakeCoverSnapshot()
    {
        // Any previous snapshot is released first, so at most one bitmap is held at a time.
        DropCoverSnapshot();
        var width = Bounds.Width;
        var height = Bounds.Height;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        double scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
        // The size is in device pixels and at least 1×1: 100.5 dip at scaling 1.5 gives 151 px.
        var pixels = new PixelSize(
            Math.Max(1, (int)Math.Ceiling(width * scaling)),
            Math.Max(1, (int)Math.Ceiling(height * scaling)));
        RenderTargetBitmap? snapshot = null;
        try
        {
            snapshot = new RenderTargetBitmap(pixels, new Vector(96 * scaling, 96 * scaling));
            // This flag makes Render draw the live map into the snapshot instead of drawing the
            // stale snapshot into itself.
            _renderingCoverSnapshot = true;
            snapshot.Render(this);
            _coverSnapshot = snapshot;
        }
        catch (Exception ex)
        {
            Core.Diagnostics.AppLogger.Warn("MAP", $"덮인 지도를 한 장으로 뜨지 못했습니다: {ex.Message}");
            snapshot?.Dispose();
        }
        finally
        {
            // The flag is reset in finally even when rendering throws, or Render would keep
            // ignoring the snapshot.
            _renderingCoverSnapshot = false;
        }
        InvalidateVisual();
    }

    private void DropCoverSnapshot()
    {
        if (_coverSnapshot is null)
        {
            return;
        }

        _coverSnapshot.Dispose();
        _coverSnapshot = null;
        InvalidateVisual();
    }
}
