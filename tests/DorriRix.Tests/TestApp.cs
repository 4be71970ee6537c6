using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(DorriRix.Tests.TestApp))]
// One app for the whole run: with a fresh app per test, a test that starts right after another failed now and then
// with PlatformNotSupportedException from Dispatcher.PushFrame (Avalonia.Headless.XUnit, AvaloniaUI/Avalonia#12588).
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
// One headless UI thread serves every [AvaloniaFact]; classes running at once on it interleave (failures, hangs).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorriRix.Tests;

/// <summary>
/// The app on Avalonia's headless platform for the view-model tests. The test run gets a user data
/// folder of its own, so settings, points, images and logs never land in the real user's folder.
/// </summary>
public static class TestApp
{
    [ModuleInitializer]
    internal static void UseOwnDataFolder()
    {
        var home = Directory.CreateTempSubdirectory("dorririx-tests-").FullName;
        var data = Path.Combine(home, ".local", "share");
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
    }

    /// <summary>The app's folder under the test run's LocalApplicationData.</summary>
    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dorririx");

    public static AppBuilder BuildAvaloniaApp() =>
        // Skia decodes pictures for real, so a file that is no picture fails as it does in the app.
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
