using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorriRix.Core.Geo;
using DorriRix.Core.Settings;
using DorriRix.Tests.Core;
using DorriRix.ViewModels;
using DorriRix.Views;
using DorriRix.Views.Panels;

using static DorriRix.Tests.ViewModels.MainViewModelTests;

namespace DorriRix.Tests.Views;

/// <summary>The main window as App builds it, driven through its buttons.</summary>
public class MainViewTests
{
    private static (Window Window, MainView View, MainViewModel Vm) Shown()
    {
        Directory.CreateDirectory(TestApp.DataDirectory);
        File.Delete(Path.Combine(TestApp.DataDirectory, "settings.json"));
        File.Delete(Path.Combine(TestApp.DataDirectory, "points.json"));
        var vm = App.CreateMainViewModel();
        NoBasemap(vm);
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, (MainView)window.Content!, vm);
    }

    /// <summary>
    /// The map would fetch basemap tiles from the internet; their late answers reach the dispatcher
    /// after the test has ended and the next test's dispatcher is being set up.
    /// </summary>
    private static void NoBasemap(MainViewModel vm) => vm.ShowBasemap = false;


    /// <summary>
    /// Closes the window and the view model, then waits for the start-up server listing to answer:
    /// it answers from a worker thread through the UI dispatcher, which must not happen while the
    /// next test's dispatcher is being set up.
    /// </summary>
    private static async Task Finish(Window window, MainViewModel vm)
    {
        window.Close();
        await vm.DisposeAsync();
        await Until(() => vm.ServerMapStatusText.Length > 0);
    }

    /// <summary>Presses a button the way a user does: click event and command.</summary>
    private static void Press(Button button) =>
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();

    private static Button VisibleButton(Visual root, string text) =>
        root.GetVisualDescendants().OfType<Button>().Single(b => b.IsEffectivelyVisible && Equals(b.Content, text));

    [AvaloniaFact]
    public async Task AppBuildsMainWindowWithMainViewBoundWithoutBindingErrors()
    {
        var errors = new BindingErrors();
        var oldSink = Logger.Sink;
        Logger.Sink = errors;
        // A second App with a desktop lifetime starts as the desktop program does; its window is
        // styled by the running test App, which loaded the same App.axaml. The lifetime watches
        // every window, so closing windows in later tests must not shut it down.
        var lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        new App { ApplicationLifetime = lifetime }.Initialize();

        var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
        // Binding the settings panel's basemap list writes no source back, so start-up announces no change.
        Assert.DoesNotContain("배경지도를", ((MainViewModel)window.DataContext!).CustomStatusMessage);
        NoBasemap((MainViewModel)window.DataContext!);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        Logger.Sink = oldSink;

        var vm = Assert.IsType<MainViewModel>(window.DataContext);
        var view = Assert.IsType<MainView>(window.Content);
        Assert.NotNull(view.FindControl<MapCanvasControl>("MapCanvas"));
        Assert.NotNull(view.FindControl<SettingsPanel>("SettingsPanelView"));
        Assert.NotNull(view.FindControl<ItemsControl>("StakePointList"));
        Assert.Empty(errors.Messages);
        await Finish(window, vm);
    }

    [AvaloniaFact]
    public async Task TypedPathInSettingsOpensImage()
    {
        var (window, view, vm) = Shown();
        var tiff = TiffOrthoReaderTests.WriteGeoTiff(Path.Combine(Directory.CreateTempSubdirectory().FullName, "map.tif"));
        vm.ShowSettings = true;
        Dispatcher.UIThread.RunJobs();

        var settings = view.FindControl<SettingsPanel>("SettingsPanelView")!;
        settings.PathText = tiff;
        Press(settings.FindControl<Button>("BtnLoadImage")!);

        await Until(() => vm.Layers.Count == 1);
        Assert.Equal(tiff, vm.Layers[0].FilePath);

        // The first image on a basemap-only view is fitted: the canvas's corners lie on or outside it.
        Dispatcher.UIThread.RunJobs();
        var canvas = view.FindControl<MapCanvasControl>("MapCanvas")!;
        Assert.True(ProjectedCrs.TryGet(vm.ProjectedEpsg, out var projection));
        var topLeft = MapCanvasControlTests.ContentAt(canvas, vm.GeoRef, projection, 0, 0);
        var bottomRight = MapCanvasControlTests.ContentAt(canvas, vm.GeoRef, projection, canvas.Bounds.Width, canvas.Bounds.Height);
        var size = vm.OrthoBitmap!.PixelSize;
        Assert.True(topLeft.X < 0.5 && topLeft.Y < 0.5 && bottomRight.X > size.Width - 0.5 && bottomRight.Y > size.Height - 0.5,
            $"{topLeft} {bottomRight} {size}");
        await Finish(window, vm);
    }

    [AvaloniaFact]
    public async Task DroppedFileOpensImage()
    {
        var (window, _, vm) = Shown();
        var tiff = TiffOrthoReaderTests.WriteGeoTiff(Path.Combine(Directory.CreateTempSubdirectory().FullName, "dropped.tif"));
        var file = await window.StorageProvider.TryGetFileFromPathAsync(new Uri(tiff));
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile(file!));

        window.DragDrop(new Point(300, 300), RawDragEventType.DragEnter, data, DragDropEffects.Copy, RawInputModifiers.None);
        window.DragDrop(new Point(300, 300), RawDragEventType.Drop, data, DragDropEffects.Copy, RawInputModifiers.None);

        await Until(() => vm.Layers.Count == 1);
        Assert.Equal(tiff, vm.Layers[0].FilePath);
        await Finish(window, vm);
    }

    [AvaloniaFact]
    public async Task MoreItemRunsItsCommandAndClosesTheFlyout()
    {
        var (window, view, vm) = Shown();
        var more = view.FindControl<Button>("BtnMore")!;
        Press(more);
        Dispatcher.UIThread.RunJobs();
        var flyout = Assert.IsType<Flyout>(more.Flyout);
        Assert.True(flyout.IsOpen);

        var settingsItem = ((Panel)flyout.Content!).Children.OfType<Button>().Single(b => Equals(b.Content, "설정"));
        Press(settingsItem);
        Dispatcher.UIThread.RunJobs();

        Assert.True(vm.ShowSettings);
        Assert.False(flyout.IsOpen);

        // A sheet opened from the settings panel is drawn above it: a tap on its close button hits that button.
        vm.ShowHelpPrompt = false;
        var panel = view.FindControl<SettingsPanel>("SettingsPanelView")!;
        foreach (var (opener, toggle) in new[] { ("로그 보기", vm.ToggleLogsCommand), ("바뀐 점", vm.ToggleReleaseNotesCommand) })
        {
            Press(VisibleButton(panel, opener));
            // Hit tests read the rendered scene.
            MapCanvasControlTests.Frame(window);
            var close = view.GetVisualDescendants().OfType<Button>()
                .Single(b => b.IsEffectivelyVisible && Equals(b.Content, "닫기") && b.Command == toggle);
            var centre = close.TranslatePoint(close.Bounds.Center - close.Bounds.Position, window)!.Value;
            Assert.Same(close, (window.InputHitTest(centre) as Visual)?.FindAncestorOfType<Button>(includeSelf: true));
            Press(close);
            Dispatcher.UIThread.RunJobs();
        }
        await Finish(window, vm);
    }

    [AvaloniaFact]
    public async Task ResetPromptConfirmResetsSettings()
    {
        var (window, view, vm) = Shown();
        vm.ShowHelpPrompt = false;
        vm.NtripHost = "caster.test";
        vm.AskResetSettingsCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        Press(VisibleButton(view, "되돌리기"));

        Assert.False(vm.ShowResetPrompt);
        Assert.Equal(new AppSettings().NtripHost, vm.NtripHost);
        await Finish(window, vm);
    }

    /// <summary>Collects what Avalonia logs about bindings (a path the view model lacks, a wrong type).</summary>
    private sealed class BindingErrors : ILogSink
    {
        public List<string> Messages { get; } = [];

        public bool IsEnabled(LogEventLevel level, string area) =>
            level >= LogEventLevel.Warning && area == LogArea.Binding;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, []);

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            if (IsEnabled(level, area))
                Messages.Add($"{source}: {messageTemplate} {string.Join(", ", propertyValues)}");
        }
    }
}
