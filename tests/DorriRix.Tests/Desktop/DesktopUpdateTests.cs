/*
 * Checks that a desktop build not run from an install skips self-update and logs it. The update
 * check command must then report how the Windows build updates.
 */
using Avalonia.Headless.XUnit;
using DorriRix.Core.Diagnostics;
using DorriRix.Desktop.Platform;
using static DorriRix.Tests.ViewModels.MainViewModelTests;

namespace DorriRix.Tests.Desktop;

public class DesktopUpdateTests
{
    [AvaloniaFact]
    public async Task NotInstalledBuildSkipsSelfUpdateAndCheckSaysSo()
    {
        // As Program.Main does first; outside an install it only sets up Velopack's locator.
        Velopack.VelopackApp.Build().Run();
        var temp = Directory.CreateTempSubdirectory("dorririx-feed-").FullName;
        // Points the feed at an empty temporary folder; finally clears it so later tests do not
        // see it.
        Environment.SetEnvironmentVariable("DORRIRIX_UPDATE_FEED", temp);
        try
        {
            new VelopackAutoUpdater().Start();
            await Until(() => AppLogger.GetRecentLogs().Any(e => e.Message == "설치본이 아니라 자동 업데이트를 건너뜁니다."));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DORRIRIX_UPDATE_FEED", null);
        }

        var vm = Fresh();
        // The Windows installer is set, so the check must end with this exact status text.
        vm.PackageInstaller = new WindowsPackageInstaller();
        await vm.CheckUpdateCommand.ExecuteAsync(null);
        await Until(() => vm.CustomStatusMessage == "Windows 판은 켤 때 스스로 새 판을 받아, 닫을 때 적용합니다");
        await vm.DisposeAsync();
    }
}
