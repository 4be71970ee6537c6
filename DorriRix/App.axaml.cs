using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using DorriRix.Abstractions.Gnss;
using DorriRix.Abstractions.Platform;
using DorriRix.ViewModels;
using DorriRix.Views;

namespace DorriRix;

/// <summary>
/// 앱 본체. 플랫폼 쪽(데스크톱 Program 등)이 켜기 전에 채워 두는 기기 연결 지점을 정적 속성으로 들고,
/// 화면 모델(<see cref="MainViewModel"/>)과 주 창을 만들고, 앱이 닫힐 때 화면 모델을 정리한다.
/// </summary>
public partial class App : Application
{
    /// <summary>연결할 수 있는 직렬 포트를 다시 훑는 함수. 없으면 다시 찾기를 할 수 없다.</summary>
    public static Func<string[]>? SerialPortEnumerator { get; set; }

    /// <summary>켤 때 찾은 직렬 포트. 화면 모델이 처음 포트 목록으로 쓴다.</summary>
    public static string[] DetectedSerialPorts { get; set; } = [];

    /// <summary>화면 배치 밀도(휴대폰 모양 창은 넉넉하게).</summary>
    public static DensityProfile Density { get; set; }

    /// <summary>포트 이름으로 수신기 연결을 만든다. 없으면 모의 주행만 쓸 수 있다.</summary>
    public static Func<string, IGnssLink>? GnssLinkFactory { get; set; }

    /// <summary>새 판을 설치하는 플랫폼 설치기.</summary>
    public static IPackageInstaller? PackageInstaller { get; set; }

    /// <summary>측설 중 화면 꺼짐 막기. 없으면 지원하지 않는 플랫폼이다.</summary>
    public static IScreenWake? ScreenWake { get; set; }

    /// <summary>폰 위치. 없으면 «내 위치» 를 쓸 수 없다.</summary>
    public static IPhoneLocationProvider? PhoneLocation { get; set; }

    /// <summary>지금 망의 종류(Wi-Fi·이동통신). 없으면 Wi-Fi 로 본다.</summary>
    public static INetworkInfo? NetworkInfo { get; set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // 글자·단추 크기 한 벌을 붙인다. 화면이 만들어지기 전이어야 처음부터 맞는 크기로 그린다.
        var densityKey = Density == DensityProfile.Comfortable ? "DensityComfortable" : "DensityCompact";
        if (Resources.TryGetResource(densityKey, null, out var density) && density is IResourceProvider densityResources)
            Resources.MergedDictionaries.Add(densityResources);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var viewModel = CreateMainViewModel();
            // 창은 여기서 만든다: 데스크톱 Program 의 AfterSetup(아이콘·휴대폰 크기·업데이트 알림)은
            // OnFrameworkInitializationCompleted 보다 먼저 돌아서, 그때 창이 있어야 한다.
            desktop.MainWindow = new MainWindow { DataContext = viewModel };
            // 닫을 때 수신기·NTRIP·받기를 멈추고 파일을 놓는다. 정리하는 동안에도 UI 스레드의 일이 돌도록
            // 디스패처를 정리가 끝날 때까지 더 돌린다.
            desktop.Exit += (_, _) =>
            {
                using var done = new CancellationTokenSource();
                viewModel.DisposeAsync().AsTask().ContinueWith(_ => done.Cancel(), TaskScheduler.Default);
                Dispatcher.UIThread.MainLoop(done.Token);
            };
        }
    }

    /// <summary>
    /// 앱이 쓰는 화면 모델을 만든다: 저장된 설정과 측설 점을 읽고(생성자), 서버 회차·새 판 살피기를
    /// 시작하고 지난번에 열어 둔 영상을 되살린다.
    /// </summary>
    public static MainViewModel CreateMainViewModel()
    {
        var viewModel = new MainViewModel();
        viewModel.Start();
        return viewModel;
    }
}
