/*
 * Drives the app's MainViewModel on the headless UI thread through its commands and properties,
 * much as the views would. Fresh deletes the saved settings and points under the test run's data
 * folder before building a view model, Until polls a condition while the dispatcher keeps working,
 * and ConnectedToReplay combines both to reach a position the view can show from the replay
 * receiver. Each test disposes every view model it made; the settings test reads values back
 * through a second view model made only after the first is disposed.
 */
using Avalonia.Headless.XUnit;
using DorriRix.Abstractions.Geo;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Settings;
using DorriRix.Core.Staking;
using DorriRix.Tests.Core;
using DorriRix.ViewModels;

namespace DorriRix.Tests.ViewModels;

public class MainViewModelTests
{
    /// <summary>A view model as the app makes it, started from no saved settings and no points.</summary>
    internal static MainViewModel Fresh()
    {
        // The folder is created first because File.Delete throws DirectoryNotFoundException when
        // the folder is missing, while deleting a missing file in an existing folder is no error.
        Directory.CreateDirectory(TestApp.DataDirectory);
        File.Delete(Path.Combine(TestApp.DataDirectory, "settings.json"));
        File.Delete(Path.Combine(TestApp.DataDirectory, "points.json"));
        return App.CreateMainViewModel();
    }

    /// <summary>Lets the UI thread run until <paramref name="done"/> holds (the dispatcher works while this waits).</summary>
    internal static async Task Until(Func<bool> done, int timeoutMs = 15_000)
    {
        // The condition is checked before the deadline, so one that already holds passes even with
        // a zero timeout; with the default 15 000 ms and a 20 ms pause, about 750 polls run before
        // the assertion fails.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            // Awaiting the delay rather than blocking lets the headless dispatcher run the view
            // model's queued work between polls.
            await Task.Delay(20);
        }
    }

    internal static async Task<MainViewModel> ConnectedToReplay()
    {
        var vm = Fresh();
        // A fresh start must have the replay port selected, so the toggle below connects the
        // simulated receiver and no hardware.
        Assert.Equal(MainViewModel.ReplayPortName, vm.SelectedPort);
        await vm.ToggleConnectionCommand.ExecuteAsync(null);
        // Connecting returns before any position arrives, so the wait is for the first one the
        // view can display.
        await Until(() => vm.Fix.CanDisplay);
        return vm;
    }

    [AvaloniaFact]
    public async Task ReplayReceiverGivesFixWithBadge()
    {
        var vm = await ConnectedToReplay();

        Assert.True(vm.IsConnected);
        // The simulated receiver reports RTK float while no corrections reach it.
        Assert.Equal("RTK FLOAT", vm.FixBadgeText);
        Assert.Equal("모의 주행 — 실제 측위가 아닙니다", vm.GnssLinkStatusText);

        // A second toggle disconnects, after which no position is displayable and the badge shows
        // the detached text.
        await vm.ToggleConnectionCommand.ExecuteAsync(null);
        Assert.False(vm.Fix.CanDisplay);
        Assert.Equal("수신기 분리됨", vm.FixBadgeText);
        await vm.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task RecordedPointGuidesAndComesBackAfterUndoneRemoval()
    {
        var vm = await ConnectedToReplay();

        // A fresh start has no points, so after recording exactly one exists and Single yields the
        // number it was given.
        vm.RecordHereCommand.Execute(null);
        var number = Assert.Single(vm.StakePoints).Number;
        vm.SelectTargetCommand.Execute(number);
        Assert.True(vm.ShowGuidanceDistance);
        // The guidance text starts with the number padded to three digits, so number 1 gives P001.
        Assert.StartsWith($"P{number:D3}", vm.GuidanceText);

        // Removing the targeted point also clears the target, while keeping the removal available
        // for one undo.
        vm.RemoveStakePointCommand.Execute(number);
        Assert.Empty(vm.StakePoints);
        Assert.False(vm.HasTarget);
        Assert.True(vm.CanUndoRemove);

        // Undo brings back both the point under its old number and the target that pointed at it.
        vm.UndoRemoveStakePointCommand.Execute(null);
        Assert.Equal(number, Assert.Single(vm.StakePoints).Number);
        Assert.Equal(number, vm.TargetNumber);
        await vm.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task RecordingWithoutFixIsRefused()
    {
        // There is no connection here, so there is no position and recording is refused with a
        // status line.
        var vm = Fresh();
        vm.RecordHereCommand.Execute(null);
        Assert.Empty(vm.StakePoints);
        Assert.Equal("아직 유효한 좌표가 없습니다", vm.StatusLine);
        await vm.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task ChangedSettingIsReadBackAndResetRestoresDefaults()
    {
        // A new AppSettings supplies the default values that the reset is compared against.
        var defaults = new AppSettings();
        var vm = Fresh();
        vm.MeasurementRateHz = 10;
        vm.NtripHost = "caster.test";
        vm.TrailSeconds = 100_000;   // beyond the limit: clamped, not stored as typed
        // Disposed before the second view model is made, which then reads the stored settings.
        await vm.DisposeAsync();

        var again = App.CreateMainViewModel();
        Assert.Equal(10, again.MeasurementRateHz);
        Assert.Equal("caster.test", again.NtripHost);
        Assert.Equal(AppSettingsLimits.ClampTrailSeconds(100_000), again.TrailSeconds);

        // Reset restores the defaults in the view model and in storage, as the Load below
        // confirms.
        again.ResetSettingsCommand.Execute(null);
        Assert.Equal(defaults.MeasurementRateHz, again.MeasurementRateHz);
        Assert.Equal(defaults.NtripHost, again.NtripHost);
        Assert.Equal(defaults.MeasurementRateHz, AppSettingsStorage.Load().MeasurementRateHz);
        await again.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task OpenedGeoTiffBecomesLayerWithItsEpsgAndNonImageGivesError()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The GeoTIFF carries EPSG 5186, and the layer, the view model's projected EPSG and the
        // non-free map mode all follow it.
        var tiff = TiffOrthoReaderTests.WriteGeoTiff(Path.Combine(folder, "map.tif"), 5186);
        var vm = Fresh();

        await vm.LoadImagesAsync([tiff]);
        var layer = Assert.Single(vm.Layers);
        Assert.Equal(5186, layer.Info.ProjectedEpsg);
        Assert.Equal(5186, vm.ProjectedEpsg);
        Assert.False(vm.IsFreeMap);

        // A .jpg name holding plain text makes the decoder fail, so the layer count stays at one
        // and the status message names the file.
        var text = Path.Combine(folder, "notes.jpg");
        File.WriteAllText(text, "not a picture");
        await vm.LoadImagesAsync([text]);
        Assert.Single(vm.Layers);
        Assert.StartsWith("이미지를 열지 못했습니다 — notes.jpg", vm.CustomStatusMessage);
        await vm.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task SharedCoordinateBecomesStakePointAndCentresTheMap()
    {
        var vm = Fresh();
        var centred = new List<GeoPoint>();
        // Every centre request is collected so the test can check that exactly one came, at the
        // new point.
        vm.CenterRequested += (_, where) => centred.Add(where);

        // The coordinate is found inside surrounding text; the stored position must match it to
        // six decimal places.
        await vm.ReceiveSharedTextAsync("여기서 만나요 37.6148874, 128.7419226");

        var point = Assert.Single(vm.StakePoints);
        Assert.Equal(StakePointOrigin.Shared, point.Origin);
        Assert.Equal(37.6148874, point.Position.Latitude, 6);
        Assert.Equal(128.7419226, point.Position.Longitude, 6);
        Assert.Equal(point.Position, Assert.Single(centred));

        // Text without a coordinate adds no point and raises the notice dialog instead.
        await vm.ReceiveSharedTextAsync("좌표가 없는 글");
        Assert.Single(vm.StakePoints);
        Assert.True(vm.ShowNoticeDialog);
        await vm.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task LogsPanelShowsRecentAndNewLines()
    {
        var vm = Fresh();
        // Logged before the panel opens, so it can only appear through the recent lines loaded
        // when the panel is toggled on.
        AppLogger.Info("TEST", "로그 패널 전에 남긴 줄");

        vm.ToggleLogsCommand.Execute(null);
        Assert.Contains(vm.LogLines, line => line.Contains("로그 패널 전에 남긴 줄"));

        // Logged after the panel is open; the test waits for it to show up rather than asserting
        // at once.
        AppLogger.Warn("TEST", "패널을 연 뒤에 남긴 줄");
        await Until(() => vm.LogLines.Any(line => line.Contains("패널을 연 뒤에 남긴 줄")));

        vm.ClearLogsCommand.Execute(null);
        Assert.Empty(vm.LogLines);
        await vm.DisposeAsync();
    }
}
