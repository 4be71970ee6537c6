/*
 * Connects the main screen's map canvas, buttons, settings panel and log list to whatever
 * MainViewModel is the current DataContext. Map taps, settled views and notices go to the view
 * model, and its requests (open a URL, report the viewport center, toggle full screen, center on a
 * position) come back to the UI. The constructor does the wiring once, and DataContext changes
 * re-bind the view-model-facing handlers, which remove the previous view model's subscriptions
 * first. Picked images are copied locally through PickedFileImporter before their paths reach the
 * view model. Control bars dim when the pointer is idle, and external map buttons open the current
 * view center in Naver Map or Google satellite view.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Styling;
using System.Text.Json.Nodes;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Geo;
using DorriRix.Core.Gnss;
using DorriRix.ViewModels;
using DorriRix.Views.Panels;
using DorriRix.Abstractions.Geo;
using DorriRix.Storage;

namespace DorriRix.Views;

public sealed partial class MainView : UserControl
{
    private MapCanvasControl? _mapCanvas;
    private SettingsPanel? _settingsPanel;
    private CancellationTokenSource? _highResCts;

    // ------------------------------------------------------------------
    // Control-bar fade
    //
    // After the pointer has been idle for ControlBarIdle the control bars
    // go translucent so the map underneath is readable; any pointer
    // activity restores them. Only Opacity is animated.
    // ------------------------------------------------------------------
    private readonly List<(Border Bar, DoubleTransition Transition)> _fadingBars =
        new List<(Border, DoubleTransition)>();
    /// <summary>
    /// Opacity the bars fade to once the idle timer fires; pointer activity brings them back to 1.
    /// </summary>
    private const double ControlBarDimOpacity = 0.35;
    /// <summary>
    /// Stays null when none of the named bars is found, and then no pointer handlers are registered
    /// either.
    /// </summary>
    private DispatcherTimer? _controlBarIdleTimer;

    /// <summary>
    /// Window state to restore on leaving full screen. FullScreen itself is never stored here, so
    /// leaving full screen cannot land back in full screen.
    /// </summary>
    private WindowState _windowStateBeforeFullScreen;
    /// <summary>
    /// The view model whose PropertyChanged and CenterRequested are currently subscribed, kept so
    /// the next DataContext change can unsubscribe exactly that instance.
    /// </summary>
    private MainViewModel? _watchedViewModel;

    public MainView()
    {
        InitializeComponent();
        AddHandler(DragDrop.DropEvent, OnFileDrop);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        SetUpControlBarFade();
        // handledEventsToo lets the list's context-menu handler run even when an item inside the
        // list has already marked the request handled.
        if (this.FindControl<ItemsControl>("StakePointList")
                is { } stakeList)
            stakeList.AddHandler(
                ContextRequestedEvent,
                OnStakePointContextRequested,
                Avalonia.Interactivity.RoutingStrategies.Bubble,
                handledEventsToo: true);

        _mapCanvas = this.FindControl<MapCanvasControl>("MapCanvas");
        if (this.FindControl<Border>("MovePointPanel") is { } movePanel &&
            _mapCanvas is { } canvas)
        {
            movePanel.SizeChanged += (_, e) =>
            {
                // Only a non-zero height updates the cover, so a panel that collapses to zero
                // height leaves the last BottomCover in place. For example, a panel 120 high gives
                // a BottomCover of 168.
                if (e.NewSize.Height > 0)
                {
                    // 포인트 넘버가 이 패널에 가려지지 않도록 패널 높이 + 48px 만큼 아래를 가림 영역으로 둔다
                    canvas.BottomCover = e.NewSize.Height + 48;
                    // After the cover grows, the selected point may sit under the panel, so the
                    // canvas is asked to bring it back into view.
                    canvas.EnsureSelectedPointVisible();
                }
            };
        }

        // Called now as well as on each change, so a DataContext that is already set when the view
        // is built still gets its callbacks.
        WireViewModelCallbacks();
        // WireViewModelCallbacks runs once now and again on every DataContext change, so it has to
        // be safe to call repeatedly.
        DataContextChanged += (_, _) => WireViewModelCallbacks();

        if (this.FindControl<Border>("MapControlBar") is { } mapControlBar
            && _mapCanvas is { } labelCanvas)
        {
            // 라벨이 MapControlBar 뒤에 가려지지 않도록 바 폭 + 16px 만큼 오른쪽 여백을 둔다
            mapControlBar.SizeChanged += (_, e) =>
            {
                // For example, a bar 200 wide reserves 216 on the right. The redraw moves labels
                // out from under the bar at once.
                labelCanvas.LabelRightReserve = e.NewSize.Width + 16;
                labelCanvas.InvalidateVisual();
            };
        }

        if (_mapCanvas is { } mapCanvas)
        {
            mapCanvas.HighResPatchRequested += OnMapCanvasHighResPatchRequested;
            // DataContext is read when the event fires, so the view is stored in whichever view
            // model is current then.
            mapCanvas.ViewSettled += (_, view) =>
                (DataContext as MainViewModel)?.RememberMapView(view);
            mapCanvas.TargetRequested += (_, geo) =>
            {
                if (DataContext is MainViewModel vm)
                    vm.AddTargetFromImage(geo);
            };
            mapCanvas.PointTapped += (_, number) =>
            {
                // Taps that report a number of 0 or below are passed on only while a point is
                // being moved. Otherwise they are ignored.
                if (DataContext is MainViewModel vm &&
                    (number > 0 || vm.IsMovingPoint))
                    vm.SelectPointForMove(number);
            };
            mapCanvas.PointRequested += (_, geo) =>
            {
                if (DataContext is MainViewModel vm)
                    vm.AddPointFromImage(geo);
            };
            // Canvas notices replace the view model's status line text.
            mapCanvas.NoticeRaised += (_, message) =>
            {
                if (DataContext is MainViewModel vm)
                    vm.CustomStatusMessage = message;
            };
        }

        if (this.FindControl<Button>("BtnCenterLocation") is { } btnCenter)
            btnCenter.Click += (_, _) =>
            {
                if (DataContext is MainViewModel vm)
                {
                    // With no displayable fix and a supported phone location service, the button
                    // asks for the phone location instead of centering. In every other case,
                    // including no view model, it centers the map.
                    if (!vm.Fix.CanDisplay
                        && App.PhoneLocation is { IsSupported: true })
                    {
                        // The task is discarded, so the click handler returns without waiting for
                        // the location.
                        _ = vm.LocatePhoneAsync(userRequested: true);
                        return;
                    }
                }
                _mapCanvas?.CenterOnCurrentLocation(true);
            };
        if (this.FindControl<Button>("BtnFit") is { } btnFit)
            btnFit.Click += (_, _) => _mapCanvas?.FitToScreen();
        if (this.FindControl<Button>("BtnZoomIn") is { } btnIn)
            btnIn.Click += (_, _) => _mapCanvas?.ZoomIn();
        if (this.FindControl<Button>("BtnZoomOut") is { } btnOut)
            btnOut.Click += (_, _) => _mapCanvas?.ZoomOut();

        if (this.FindControl<Button>("BtnOpenFile") is { } btnOpenFile)
            btnOpenFile.Click += async (_, _) => await OpenFilePickerAsync();

        _settingsPanel = this.FindControl<SettingsPanel>("SettingsPanelView");
        if (_settingsPanel is not null)
        {
            _settingsPanel.BrowseRequested += async (_, _) => await OpenFilePickerAsync();
            // A newly opened image from the settings panel is fitted to the screen at once.
            _settingsPanel.ImageOpened += (_, _) => _mapCanvas?.FitToScreen();
        }

        if (this.FindControl<Button>("BtnNaverMap") is { } btnNaver)
            btnNaver.Click += async (_, _) => await OpenExternalMapAsync(isNaver: true);
        
        if (this.FindControl<Button>("BtnGoogleMap") is { } btnGoogle)
            btnGoogle.Click += async (_, _) => await OpenExternalMapAsync(isNaver: false);

        var logListBox = this.FindControl<ListBox>("LogListBox");
        // This handler runs on every DataContext change; the previous view model's
        // LogLines.CollectionChanged subscription is removed first, so only one is ever held.
        MainViewModel? logSource = null;
        NotifyCollectionChangedEventHandler? scrollToNewest = null;
        DataContextChanged += (_, _) =>
        {
            if (logSource is not null) logSource.LogLines.CollectionChanged -= scrollToNewest;
            // Reset before re-subscribing, so a DataContext that is not a MainViewModel leaves no
            // log subscription behind.
            logSource = null;
            if (DataContext is MainViewModel vm)
            {
                // 뷰모델은 브라우저를 직접 띄우지 못하므로 UI 쪽 Launcher에 위임한다
                vm.OpenUrlRequested = async url =>
                {
                    // Any exception from building the Uri or launching it, for example a malformed
                    // address, is logged and shown in the status line instead of escaping the
                    // async delegate.
                    try
                    {
                        var topLevel = TopLevel.GetTopLevel(this);
                        if (topLevel?.Launcher is null)
                        {
                            vm.CustomStatusMessage = "브라우저를 열 수 없습니다 — " + url;
                            return;
                        }
                        var opened = await topLevel.Launcher.LaunchUriAsync(new Uri(url));
                        // LaunchUriAsync reports false when nothing handled the address; that case
                        // gets its own status text.
                        if (!opened)
                        {
                            vm.CustomStatusMessage = "브라우저가 열리지 않았습니다 — " + url;
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn("APP", "주소를 열지 못했습니다: " + ex.Message);
                        vm.CustomStatusMessage = "브라우저를 열 수 없습니다 — " + url;
                    }
                };
                // 화면 중심 좌표를 VM에 넘김
                vm.ViewportCenterProvider = () =>
                {
                    // Converts the canvas's middle to a geo point, for example (400, 300) on an
                    // 800×600 canvas. It returns GeoPoint.None when the canvas is missing, not yet
                    // laid out, the conversion fails or the result is invalid.
                    if (_mapCanvas != null && _mapCanvas.Bounds.Width > 0 && _mapCanvas.Bounds.Height > 0
                        && _mapCanvas.TryScreenToGeoPoint(new Avalonia.Point(_mapCanvas.Bounds.Width / 2, _mapCanvas.Bounds.Height / 2), out var center)
                        && center.IsValid)
                    {
                        return center;
                    }
                    return GeoPoint.None;
                };
                if (logListBox is not null)
                {
                    // 로그가 추가되면 목록을 항상 맨 아래(최신 줄)로 스크롤 → 가장 최근 로그가 보인다.
                    scrollToNewest = (_, e) =>
                    {
                        // Only additions scroll the list. Removals and resets leave the scroll
                        // position alone.
                        if (e.Action == NotifyCollectionChangedAction.Add && vm.LogLines.Count > 0)
                        {
                            // Posted so the scroll runs after the ListBox has handled the new
                            // item.
                            Dispatcher.UIThread.Post(
                                () =>
                                {
                                    try { logListBox.ScrollIntoView(vm.LogLines[vm.LogLines.Count - 1]); }
                                    catch { /* 레이아웃 전이어도 무해 */ }
                                });
                        }
                    };
                    vm.LogLines.CollectionChanged += scrollToNewest;
                    logSource = vm;
                }
            }
        };
        return;
    }

    /// <summary>
    /// Gives each found bar its own opacity transition and keeps the pair, so FadeControlBars can
    /// change the duration before each fade. Without any bars there is no timer and no pointer
    /// handling.
    /// </summary>
    private void SetUpControlBarFade()
    {
        foreach (var name in new[] { "MapControlBar", "BasemapKindBar", "FullScreenBar" })
        {
            if (this.FindControl<Border>(name) is not { } bar)
                continue;

            var transition = new DoubleTransition
            {
                Property = OpacityProperty,
                Duration = ControlBarFadeIn,
            };
            // Assigning a new Transitions collection replaces any transitions the bar already had.
            bar.Transitions = new Transitions { transition };
            _fadingBars.Add((bar, transition));
        }

        if (_fadingBars.Count == 0)
            return;

        _controlBarIdleTimer = new DispatcherTimer { Interval = ControlBarIdle };
        _controlBarIdleTimer.Tick += (_, _) =>
        {
            // Stopping in Tick makes the timer one-shot: the bars dim once per idle period until
            // pointer activity restarts it.
            _controlBarIdleTimer?.Stop();
            FadeControlBars(ControlBarDimOpacity, ControlBarFadeOut);
        };

        // Tunnel routing with handledEventsToo means this view sees every press, move and wheel,
        // even those that child controls such as the map canvas handle themselves.
        AddHandler(PointerPressedEvent, OnAnyPointerActivity, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerMovedEvent, OnAnyPointerActivity, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerWheelChangedEvent, OnAnyPointerActivity, RoutingStrategies.Tunnel, handledEventsToo: true);
        _controlBarIdleTimer.Start();
    }

    private void OnAnyPointerActivity(object? sender, RoutedEventArgs e)
    {
        if (_controlBarIdleTimer is null)
            return;

        // Fades back in only when some bar is below full opacity, which also catches bars in the
        // middle of dimming. This avoids restarting the transition on every pointer move.
        if (_fadingBars.Exists(item => item.Bar.Opacity < 1))
            FadeControlBars(1, ControlBarFadeIn);

        // Stop then Start restarts the full idle interval from this moment.
        _controlBarIdleTimer.Stop();
        _controlBarIdleTimer.Start();
    }

    private void FadeControlBars(double opacity, TimeSpan duration)
    {
        foreach (var (bar, transition) in _fadingBars)
        {
            // The duration is set before the opacity changes, so this change animates at the new
            // speed. Fade-in and fade-out share one transition object per bar.
            transition.Duration = duration;
            bar.Opacity = opacity;
        }
    }

    /// <summary>
    /// In a desktop Window this switches between full screen and the saved state. On any other top
    /// level it only makes the system bars visible if they are hidden, whatever the value of
    /// fullScreen.
    /// </summary>
    private void ApplyFullScreen(bool fullScreen)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is Window window)
        {
            if (fullScreen)
            {
                // If the window is somehow already full screen, Normal is saved so that leaving
                // still changes the state.
                _windowStateBeforeFullScreen = window.WindowState == WindowState.FullScreen
                    ? WindowState.Normal
                    : window.WindowState;
                window.WindowState = WindowState.FullScreen;
                return;
            }
            window.WindowState = _windowStateBeforeFullScreen;
            return;
        }

        if (topLevel?.InsetsManager is { } insets && insets.IsSystemBarVisible != true)
            insets.IsSystemBarVisible = true;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsFullScreen changes are acted on here. Other properties reach the view through
        // bindings.
        if (e.PropertyName == nameof(MainViewModel.IsFullScreen) && sender is MainViewModel vm)
            ApplyFullScreen(vm.IsFullScreen);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unsubscribing the previous view model first keeps a replaced view model from still
        // toggling full screen or centering this view.
        if (_watchedViewModel is not null)
        {
            _watchedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _watchedViewModel.CenterRequested -= OnCenterRequested;
        }

        _watchedViewModel = DataContext as MainViewModel;
        if (_watchedViewModel is not null)
        {
            _watchedViewModel.PropertyChanged += OnViewModelPropertyChanged;
            _watchedViewModel.CenterRequested += OnCenterRequested;
        }
    }

    private void OnCenterRequested(object? sender, GeoPoint position)
    {
        // A missing canvas or a false result from CenterOn appends a hint to the current status,
        // so "X" becomes "X — …" rather than being replaced.
        if (_mapCanvas?.CenterOn(position) != true && DataContext is MainViewModel vm)
            vm.CustomStatusMessage += " — 좌표가 있는 지도를 열면 그 자리가 보입니다";
    }

    private async Task OpenFilePickerAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
            return;

        AppLogger.Info("UI", "파일 선택기 다이얼로그 호출");
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = "이미지 선택 (여러 장 선택 가능)",
                AllowMultiple = true,
                FileTypeFilter =
                [
                    new FilePickerFileType("이미지 파일 (*.tif, *.jpg, *.png)")
                    {
                        // "*.*" lets any file be picked, and PickedFileImporter reports the files
                        // it cannot take as failures.
                        Patterns = ["*.tif", "*.tiff", "*.jpg", "*.jpeg", "*.png", "*.*"],
                    },
                ],
            });

        // A cancelled picker returns no files, and then nothing is closed or cleared.
        if (files.Count == 0)
        {
            AppLogger.Info("UI", "파일 선택 취소됨");
            return;
        }

        var viewModel = DataContext as MainViewModel;
        AppLogger.Info("UI", $"파일 선택 완료 {files.Count}장");

        // 새로 고를 때 이전에 가져온 지도는 화면에서 빼고, 이전에 받아 둔 파일은 정리한다.
        viewModel?.CloseLocalImports();
        // Earlier imports are cleared before the new files are copied, so a pick where every file
        // fails still leaves no previous map open; files of layers still on screen are kept.
        PickedFileImporter.ClearPreviousImports(viewModel?.Layers.Select(layer => layer.FilePath).ToList() ?? []);

        // Files are imported one after another. Successes collect local paths, and failures
        // collect "name: reason" strings for the log and status line.
        var paths = new List<string>(files.Count);
        var failures = new List<string>();
        for (var i = 0; i < files.Count; i++)
        {
            var file = files[i];
            if (viewModel is not null)
                viewModel.CustomStatusMessage = files.Count > 1
                    ? $"이미지 가져오는 중 ({i + 1}/{files.Count}): {file.Name}"
                    : "이미지 가져오는 중: " + file.Name;

            // Progress posts its callback to the context it was created on. A ratio of 0 is
            // skipped so the "(i/n)" message stays until real progress arrives, and 0.456 shows as
            // 46%.
            var progress = new Progress<double>(ratio =>
            {
                if (viewModel is not null && ratio > 0)
                    viewModel.CustomStatusMessage = $"이미지 가져오는 중: {file.Name} ({ratio * 100:F0}%)";
            });

            var result = await PickedFileImporter.ImportAsync(file, progress);
            if (result.IsImported)
                paths.Add(result.LocalPath);
            else
                failures.Add(result.Name + ": " + result.Failure);
        }

        if (failures.Count > 0)
            AppLogger.Warn("UI", "가져오지 못한 파일: " + string.Join(" / ", failures));

        // 가져오지 못했다고 해서 문제 리스트를 화면에서 덮지 않는다
        // (지금 열려 있는 지도·측위 상황을 숨기지 않도록, 상태 바에만 알림).
        if (paths.Count == 0)
        {
            if (viewModel is not null)
                viewModel.CustomStatusMessage = "이미지를 가져오지 못했습니다 — " + string.Join(" / ", failures);
            return;
        }

        // The settings panel shows the first successfully imported path, even when several were
        // added.
        if (_settingsPanel is not null)
            _settingsPanel.PathText = paths[0];

        if (viewModel is not null)
        {
            viewModel.AddImageFiles(paths);
            _mapCanvas?.FitToScreen();
            // Failures are appended to whatever status AddImageFiles left, so a partial import
            // reports both outcomes.
            if (failures.Count > 0)
                viewModel.CustomStatusMessage += " — 못 가져온 것: " + string.Join(" / ", failures);
        }
    }

    // -------------------------------------------------------------------------
    // External Navigation Maps (Naver Map, Google Map Satellite)
    // -------------------------------------------------------------------------
    private async Task OpenExternalMapAsync(bool isNaver)
    {
        double lat, lon;
        // Stays 0 when the position comes from the fix rather than the map view, and that 0 is
        // passed on to the zoom and URL helpers.
        double scale = 0;

        // The map's view center and scale take precedence. The GNSS fix is used only when the
        // canvas cannot report a center.
        if (_mapCanvas is not null && _mapCanvas.TryGetViewCenter(out var center, out var viewScale))
        {
            lat = center.Latitude;
            lon = center.Longitude;
            scale = viewScale;
        }
        // 지도 중심을 알 수 없으면 측위를 받은 현재 위치에서 연다
        else if (DataContext is MainViewModel vm && vm.Fix.CanDisplay)
        {
            lat = vm.Fix.Position.Latitude;
            lon = vm.Fix.Position.Longitude;
        }
        else
        {
            if (DataContext is MainViewModel statusVm)
                statusVm.CustomStatusMessage = "열 자리를 모릅니다 — 지오참조가 있는 이미지를 열거나 측위를 받으세요";
            AppLogger.Warn("UI", "외부 지도를 열 자리를 알 수 없습니다.");
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        // Without a launcher the method returns without any status message.
        if (topLevel?.Launcher is null)
            return;

        // The zoom level is logged with at most one decimal, so 15 shows as "15z" and 16.5 as
        // "16.5z".
        AppLogger.Info("UI", (string.Concat("외부 지도 열기: ", isNaver ? "네이버 지도" : "구글 위성지도", " · ", ExternalMapUrls.GetZoomLevel(lat, scale).ToString("0.#"), "z")));
        if (isNaver)
        {
            // 앱이 있으면 앱으로, 없으면 브라우저로 → 그래도 안 되면 상태 줄에 알린다
            if (!await ExternalMapLauncher.OpenNaverAsync(topLevel.Launcher, lat, lon, scale))
                ReportExternalMapFailure("네이버 지도");
        }
        else
        {
            // Google satellite view is opened by URL only. A false launch result goes to the same
            // status report as Naver.
            var url = ExternalMapUrls.GetGoogleMapSatelliteUrl(lat, lon, scale);
            if (!await topLevel.Launcher.LaunchUriAsync(new Uri(url)))
                ReportExternalMapFailure("구글 위성지도");
        }
    }

    private void ReportExternalMapFailure(string what)
    {
        if (DataContext is MainViewModel vm)
            vm.CustomStatusMessage = what + "를 열 브라우저를 찾지 못했습니다";
    }

    /// <summary>
    /// The hide is posted at Background priority, so the menu item's own click finishes before the
    /// flyout closes.
    /// </summary>
    private void OnMoreItemClick(object? sender, RoutedEventArgs e)
    {
        // More 버튼의 Flyout을 닫는다
        Dispatcher.UIThread.Post(() =>
        {
            if (this.FindControl<Button>("BtnMore")?.Flyout is { } flyout)
            {
                flyout.Hide();
            }
        }, DispatcherPriority.Background);
    }
}
