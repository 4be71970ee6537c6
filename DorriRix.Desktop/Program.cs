using Avalonia;
using System;
using DorriRix.Core.Diagnostics;
using DorriRix.Desktop.Gnss;
using System.IO.Ports;
using System.Linq;
using Avalonia.Controls.ApplicationLifetimes;
using DorriRix.Desktop.Platform;

namespace DorriRix.Desktop;

/// <summary>
/// Avalonia Desktop 앱 진입점이다.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Windows에 연결된 실제 직렬 포트(COM)를 열거한다.
    /// </summary>
    private static string[] EnumerateSerialPorts()
    {
        // GetPortNames can list the same name twice, so duplicates are dropped and the result is
        // sorted with the default string comparer to give a stable order for the port list; an
        // empty array means no ports were found.
        return SerialPort.GetPortNames()
            .Distinct()
            .OrderBy(p => p)
            .ToArray();
    }

    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack must run first, before any logging or UI, because install and update hooks may
        // act and exit the process here.
        Velopack.VelopackApp.Build().Run();

        // `--phone` 인수가 있으면 Windows 전체 크기를 모바일 기기(412x915)처럼 보이게 조정한다.
        bool phoneMode = args.Any(a => string.Equals(a, "--phone", StringComparison.OrdinalIgnoreCase));

        const string category = "STARTUP";
        AppLogger.Info(category,
            $"dorririx Windows 데스크톱 {typeof(Program).Assembly.GetName().Version?.ToString(3)} 시작 (OS: {Environment.OSVersion}, .NET: {Environment.Version})");
        AppLogger.Info(category, $"로그 파일 저장 위치: {AppLogger.CurrentLogFilePath ?? AppLogger.LogDirectory}");

        // The enumerator is handed over rather than a fixed list, so the app can rescan ports
        // later instead of relying on the startup snapshot.
        App.SerialPortEnumerator = EnumerateSerialPorts;

        // 시작 시 장비에 잡힌 포트를 한 번 찍어 두면, 포트를 못 찾는 문제가 장치 문제인지 환경 문제인지 로그만으로 갈린다.
        try
        {
            string[] detected = EnumerateSerialPorts();
            App.DetectedSerialPorts = detected;
            AppLogger.Info(category, "감지된 Windows 직렬 포트: "
                + (detected.Length > 0 ? string.Join(", ", detected) : "없음"));
        }
        catch (Exception ex)
        {
            // A failed scan is only logged; startup goes on and DetectedSerialPorts keeps whatever
            // value it had before.
            AppLogger.Warn(category, $"직렬 포트 열거 중 오류: {ex.Message}");
        }

        App.Density = phoneMode ? DensityProfile.Comfortable : DensityProfile.Compact;

        // The port name is ignored here; each call gets a fresh link, and the port is chosen later
        // through the options passed to OpenAsync.
        App.GnssLinkFactory = (portName) => new WindowsSerialGnssLink();
        App.PackageInstaller = new WindowsPackageInstaller();

        var appBuilder = BuildAvaloniaApp();

        // Velopack 으로 Windows 자동 업데이트를 확인한다.
        var updater = new VelopackAutoUpdater();

        // The main window exists only after setup, so the icon, the status hook and the updater
        // start are all attached in AfterSetup.
        appBuilder.AfterSetup(builder =>
        {
            if (builder.Instance?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                var mainWindow = lifetime.MainWindow;

                if (mainWindow is not null)
                {
                    try
                    {
                        // A missing or unreadable icon asset must not stop startup, so a failure
                        // is only logged.
                        mainWindow.Icon = new Avalonia.Controls.WindowIcon(
                            Avalonia.Platform.AssetLoader.Open(
                                new Uri("avares://DorriRix.Desktop/Assets/dortebex.ico")));
                    }
                    catch (Exception iconEx)
                    {
                        AppLogger.Warn(category, $"창 아이콘을 읽지 못했습니다: {iconEx.Message}");
                    }

                    // 업데이트 상태를 하단 상태표에 그린다. 피드가 없으면 이 줄은 조용하다.
                    updater.Notify = message =>
                    {
                        // The data context is checked on every message because it may be unset or
                        // of another type when the message arrives.
                        if (mainWindow.DataContext is DorriRix.ViewModels.MainViewModel vm)
                        {
                            vm.CustomStatusMessage = message;
                        }
                    };
                }

                // The exit hook is registered before Start, so an update that finishes downloading
                // while the app is running is still scheduled when it closes.
                lifetime.Exit += (_, _) => updater.ApplyPendingOnExit();
                updater.Start();
            }
        });

        if (phoneMode)
        {
            // This second AfterSetup is registered after the first, so the phone size and title
            // are set after the icon and updater are wired.
            appBuilder.AfterSetup(builder =>
            {
                if (builder.Instance?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime && lifetime.MainWindow is not null)
                {
                    // iPhone 16 Pro의 논리 해상도(393x852)보다 약간 더 넉넉한 412x915 기기 크기를 윈도우 크기로 잡는다.
                    lifetime.MainWindow.Width = 412;
                    lifetime.MainWindow.Height = 915;
                    lifetime.MainWindow.Title = "dorririx [Phone 412x915 Comfortable Mode]";
                }
            });
        }

        try
        {
            appBuilder.StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // The crash file is written next to the executable, so a start that fails before
            // logging works still leaves a trace; the exception is then rethrown.
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(AppContext.BaseDirectory, "startup_crash.log"),
                ex.ToString());
            Console.Error.WriteLine(ex);
            throw;
        }
    }

    // Avalonia 디자인타임 도구도 쓸 수 있게 AppBuilder 생성을 분리한다
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
