using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorriRix.Abstractions.Gnss;
using DorriRix.Abstractions.Ntrip;
using DorriRix.Abstractions.Geo;
using DorriRix.Abstractions.Platform;
using DorriRix.Abstractions.Raster;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Geo;
using DorriRix.Core.Gnss;
using DorriRix.Core.Gnss.WitMotion;
using DorriRix.Core.Update;
using DorriRix.Core.Gnss.Ubx;
using DorriRix.Core.Ntrip;
using DorriRix.Core.Raster;
using DorriRix.Core.Settings;
using DorriRix.Core.Maps;
using DorriRix.Core.Staking;
using DorriRix.Diagnostics;
using DorriRix.Services;

namespace DorriRix.ViewModels;

/// <summary>
/// 앱의 모든 상태와 동작을 묶는 루트 ViewModel (MVVM).
/// View(MainWindow.axaml)는 이 클래스에 바인딩만 합니다.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>NTRIP 보정정보 수신기(캐스터 연결).</summary>
    private readonly NtripClient _ntripClient = new();

    /// <summary>영상 파일 읽기를 UI 밖 한 줄로 세우는 일꾼.</summary>
    private readonly SerialFileWorker _fileWorker = new("dorririx-files");

    private readonly AppUpdateService _updateService = new();

    /// <summary>WitMotion 모듈의 AT 응답을 기다리는 통로.</summary>
    private readonly AtResponseChannel _atChannel = new();

    /// <summary>수신 루프가 넣고 UI 스레드가 꺼내는 측위.</summary>
    private readonly ConcurrentQueue<(GnssFix, DateTime)> _pendingFixes = new();

    /// <summary>UBX 전환 뒤 아직 답(ACK)을 기다리는 (클래스, ID). 수신 스레드와 함께 쓰므로 잠그고 만진다.</summary>
    private readonly List<(byte, byte)> _pendingUbxAcks = new();
    private bool _ubxNakSeen;

    /// <summary>리더를 연 층, 최근에 읽은 것이 앞.</summary>
    private readonly List<OrthoLayerViewModel> _recentReaders = new();

    // ---- 서버 지도 ----
    private IReadOnlyList<MapCatalogEntry> _pendingBackgroundEntries = Array.Empty<MapCatalogEntry>();
    private readonly HashSet<MapCatalogEntry> _selectedForDownload = new();
    /// <summary>회차 폴더별 목록. 백그라운드 스레드에서도 채우므로 동시 사전.</summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<MapCatalogEntry>> _roundCache = new();
    private readonly Dictionary<string, int> _readyPerRound = new();
    private readonly SemaphoreSlim _listGate = new(1, 1);
    private string _activeDownloadText = "";
    private string? _savedServerRound;
    private NetworkKind _lastNetworkKind;
    /// <summary>앱이 앞에 떠 있는지. 뒤로 가면 살피기를 쉰다.</summary>
    private volatile bool _isForeground = true;
    private string? _notifiedVersion;

    // ---- WitMotion WTRTK 진단 ----
    private string _witRoverState = "시도 전";
    private int _witPositionStatus = -1;
    private int _lastGgaQuality = -1;
    private string _lastDiffAge = "";
    private string _lastStationId = "";

    private DateTime _lastRawGgaAt;
    private double _lastKnownLatitude = double.NaN;
    private double _lastKnownLongitude = double.NaN;
    private DateTime _lastKnownSavedAt;
    private GeoPoint _moveOrigin = GeoPoint.None;

    /// <summary>자유 지도가 보여 주는 곳의 이름(«… 근처를 보여 줍니다»).</summary>
    private string _freeMapWhere = MapCatalog.DefaultPlace;

    /// <summary>영상이 없을 때 쓰는 좌표계: 한반도 전체를 한 판에 담는 UTM-K.</summary>
    private const int FreeMapEpsg = 5179;

    /// <summary>자유 지도 한 화소의 땅 크기(m).</summary>
    private const double FreeMapMetersPerPixel = 1.0;

    /// <summary>열린 지도 층. 0번이 기준층.</summary>
    public ObservableCollection<OrthoLayerViewModel> Layers { get; } = new();

    /// <summary>측설 점 목록(저장소의 거울).</summary>
    public ObservableCollection<StakePoint> StakePoints { get; } = new();

    /// <summary>고른 서버 회차의 지도 줄.</summary>
    public ObservableCollection<ServerMapViewModel> ServerMaps { get; } = new();

    /// <summary>서버 회차 폴더 이름, 회차 순으로.</summary>
    public ObservableCollection<string> ServerRounds { get; } = new();

    /// <summary>회차별 받은 정도. <see cref="ServerRounds"/> 와 같은 순서.</summary>
    public ObservableCollection<RoundProgressViewModel> RoundProgress { get; } = new();

    /// <summary>연결할 수 있는 포트 이름(없으면 모의 주행).</summary>
    public ObservableCollection<string> AvailablePorts { get; } = new();

    /// <summary>상황(로그) 패널의 줄.</summary>
    public ObservableCollection<string> LogLines { get; } = new();

    /// <summary>변경 이력(새 판 소식).</summary>
    public ObservableCollection<ChangelogEntry> ReleaseNotes { get; } = new();

    /// <summary>캐스터가 소스테이블로 알려 준 마운트포인트(설정 창에서 고른다).</summary>
    public ObservableCollection<NtripMountPoint> MountPoints { get; } = new();

    /// <summary>지나온 자리의 궤적.</summary>
    public GnssTrail Trail { get; } = new();

    /// <summary>영상 필터 고르기 목록.</summary>
    public IReadOnlyList<ImageFilterChoice> ImageFilterChoices { get; } =
    [
        new(ImageFilterMode.None, "원본"),
        new(ImageFilterMode.Smooth, "부드럽게"),
        new(ImageFilterMode.Sharpen, "선명하게"),
        new(ImageFilterMode.SmoothSharpen, "부드럽게 + 선명하게"),
    ];

    /// <summary>수신기 종류 고르기 목록.</summary>
    public IReadOnlyList<ReceiverProfileChoice> ReceiverProfileChoices { get; } =
    [
        new(ReceiverProfile.Ublox, "u-blox"),
        new(ReceiverProfile.UnicoreBinary, "Unicore (바이너리)"),
        new(ReceiverProfile.UnicoreNmea, "Unicore (NMEA)"),
    ];

    /// <summary>포트 이름으로 수신기 연결을 만든다(기본: App.GnssLinkFactory). 테스트에서 바꿔 끼운다.</summary>
    public Func<string, IGnssLink>? GnssLinkFactory
    {
        get => _gnssLinkFactory ?? App.GnssLinkFactory;
        set => _gnssLinkFactory = value;
    }

    /// <summary>지도 한가운데의 자리. 뷰가 채우며, 모르면 GeoPoint.None.</summary>
    public Func<GeoPoint>? ViewportCenterProvider { get; set; }

    /// <summary>사용자가 지도를 손으로 옮겼는지. 뷰가 채운다.</summary>
    public Func<bool>? UserMovedMapProvider { get; set; }

    /// <summary>연결 점이 깜박일 때: 포트는 열렸는데 아직 자리를 못 잡았다.</summary>
    public bool GnssDotBlink => LinkPhase == GnssLinkPhase.Opened || IsGnssReceivingNoFix;

    /// <summary>
    /// 저장된 설정을 읽어 화면 상태를 맞추고, NTRIP·로그 알림을 받기 시작하고, 측설 점과 켤 때 찾은 포트를 싣는다.
    /// 복원 중의 대입은 설정을 다시 쓰지 않는다(<c>_isInitializing</c>).
    /// </summary>
    public MainViewModel()
    {
        _isInitializing = true;
        try
        {
            ApplySettings(AppSettingsStorage.Load());
            MergeDetectedPorts(App.DetectedSerialPorts);
        }
        finally
        {
            _isInitializing = false;
        }
        // Restoring the basemap writes its own status line; at start the line shows the link state.
        CustomStatusMessage = "";
        ShowHelpPrompt = !_hasAskedAboutHelp;

        _ntripClient.StateChanged += OnNtripClientStateChanged;
        _ntripClient.ErrorOccurred += OnNtripClientError;
        AppLogger.LogEmitted += OnLogEmitted;
        InitializeProblemReporter();
        LoadStakePoints();
    }

    /// <summary>뒤에서 도는 일을 시작한다: 서버 회차 살피기(첫 목록 포함), 새 판 살피기, 지난번 영상 되살리기.</summary>
    public void Start()
    {
        StartRoundWatch();
        _ = LoadServerMapsAsync();
        StartUpdateWatch();
        _ = RestoreOpenImagesAsync();
    }

    private void ApplySettings(AppSettings settings)
    {
        ApplyUserSettings(settings);
        ImageFilter = settings.ImageFilter;
        ShowPointCoordinates = settings.ShowPointCoordinates;
        BasemapCustomOpacity = AppSettingsLimits.ClampBasemapOpacity(settings.BasemapOpacity);
        // First run (nothing chosen yet) opens with the basemap at its default step.
        if (settings.ShowBasemap || !settings.BasemapDefaultApplied)
        {
            ToggleBasemap();
        }

        _hasAskedAboutHelp = settings.HasAskedAboutHelp;
        _lastKnownLatitude = settings.LastLatitude ?? double.NaN;
        _lastKnownLongitude = settings.LastLongitude ?? double.NaN;
        _savedServerRound = settings.LastServerRound;
        _lastLoadedImagePath = string.IsNullOrWhiteSpace(settings.LastImagePath) ? null : settings.LastImagePath;
        _pendingImageRestore = settings.OpenImagePaths?.ToList();
        if (settings.ViewEasting is { } easting && settings.ViewNorthing is { } northing
            && settings.ViewMetersPerPixel is { } metersPerPixel
            && new MapViewState(easting, northing, metersPerPixel) is { IsValid: true } view)
        {
            _savedMapView = view;
            InitialMapView = view;
        }
    }

    /// <summary>NTRIP 상태는 클라이언트 스레드에서 오므로 UI 스레드로 넘긴다.</summary>
    private void OnNtripClientStateChanged(object? sender, NtripConnectionState state) =>
        Dispatcher.UIThread.Post(() => NtripState = state);

    private void OnNtripClientError(object? sender, string message) => NotifyNtripError("NTRIP 연결 실패", message);

    /// <summary>로그 한 줄: 자동 문제 보고에 넘기고, 로그 패널이 열려 있으면 줄을 더한다.</summary>
    private void OnLogEmitted(LogEntry entry)
    {
        _problemReporter?.Report(entry);
        if (!ShowLogs)
        {
            return;
        }
        var line = entry.ToString();
        Dispatcher.UIThread.Post(() =>
        {
            if (!ShowLogs)
            {
                return;
            }
            LogLines.Add(line);
            while (LogLines.Count > MaxLogLines)
            {
                LogLines.RemoveAt(0);
            }
        });
    }

    /// <summary>알림 창을 띄운다.</summary>
    public void ShowNotice(string title, string message)
    {
        NoticeDialogTitle = title;
        NoticeDialogMessage = message;
        ShowNoticeDialog = true;
    }

    [RelayCommand]
    public void CloseNoticeDialog() => ShowNoticeDialog = false;

    /// <summary>
    /// 영상이 하나도 없을 때 <paramref name="center"/>(없으면 마지막으로 잰 자리, 그것도 없으면 시험 기준점)를
    /// 가운데에 둔 빈 지도 틀을 만든다 — 영상 없이도 좌표계가 있어 점을 찍고 안내할 수 있다.
    /// </summary>
    private void RefreshFreeMapFrame(GeoPoint? center = null)
    {
        if (Layers.Count > 0 || !ProjectedCrs.TryGet(FreeMapEpsg, out var projection))
        {
            return;
        }
        GeoPoint where;
        if (center is { IsValid: true } given)
        {
            where = given;
            _freeMapWhere = "내 위치";
        }
        else if (double.IsFinite(_lastKnownLatitude) && double.IsFinite(_lastKnownLongitude))
        {
            where = new GeoPoint(_lastKnownLatitude, _lastKnownLongitude);
            _freeMapWhere = "마지막으로 잰 자리";
        }
        else
        {
            where = new GeoPoint(TestFallbackLatitude, TestFallbackLongitude);
            _freeMapWhere = MapCatalog.DefaultPlace;
        }
        var plane = projection.ToPlane(where);
        // Pixel (0, 0) is the centre; y grows southwards like an image.
        GeoRef = new GeoReference(plane.Easting, plane.Northing, FreeMapMetersPerPixel, -FreeMapMetersPerPixel, 0, 0);
        ProjectedEpsg = FreeMapEpsg;
        IsFreeMap = true;
        UpdateGuidance();
    }

    /// <summary>자유 지도에서 수신기의 첫 측위가 오면 한 번 그 자리로 틀을 옮긴다.</summary>
    private void OnFixForFreeMap(GnssFix fix)
    {
        if (!IsFreeMap || _freeMapCenteredByReceiver || !fix.CanDisplay)
        {
            return;
        }
        _freeMapCenteredByReceiver = true;
        FreeMapNotice = "";
        RefreshFreeMapFrame(fix.Position);
    }

    /// <summary>자유 지도가 보여 주는 곳의 이름.</summary>
    private string FreeMapWhere() => _freeMapWhere;

    /// <summary>UBX 명령을 차례로 보낸다. 실제로 나간 명령의 ACK (클래스, ID) 만 돌려준다.</summary>
    private static async Task<List<(byte, byte)>> SendUbxCommandsAsync(IGnssLink link, IReadOnlyList<UbxConfigCommand> commands)
    {
        var sent = new List<(byte, byte)>();
        foreach (var command in commands)
        {
            try
            {
                await link.WriteAsync(command.Packet, CancellationToken.None).ConfigureAwait(false);
                sent.Add((command.AckClass, command.AckId));
                AppLogger.Info("GNSS", $"UBX 명령 전송: {command.Name} ({command.Packet.Length}바이트)");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("GNSS", $"UBX 명령 {command.Name} 전송 실패: {ex.Message}");
                break;
            }
        }
        return sent;
    }

    /// <summary>수신 스레드에서 부른다: 기다리던 ACK/NAK 를 지우고, 다 받았으면 알린다.</summary>
    private void HandleUbxAck(UbxAckResult ack)
    {
        bool allAnswered;
        lock (_pendingUbxAcks)
        {
            if (!_pendingUbxAcks.Remove((ack.AcknowledgedClass, ack.AcknowledgedId)))
            {
                return;
            }
            _ubxNakSeen |= !ack.IsAccepted;
            allAnswered = _pendingUbxAcks.Count == 0;
        }
        if (!ack.IsAccepted)
        {
            AppLogger.Warn("GNSS", $"수신기가 {ack.CommandName} 을 거절했습니다(NAK).");
            Dispatcher.UIThread.Post(() => CustomStatusMessage = "수신기가 UBX 전환 명령 일부를 거절했습니다 — 로그(GNSS)를 확인하세요");
        }
        else if (allAnswered && !_ubxNakSeen)
        {
            AppLogger.Info("GNSS", "수신기가 UBX 전환 명령을 모두 받아들였습니다(ACK).");
            Dispatcher.UIThread.Post(() => CustomStatusMessage = "수신기 연결됨 — UBX 출력으로 바꿨습니다 (수신기에 저장하지 않음)");
        }
    }

    /// <summary>ACK 를 기다린 시간이 지났다: 같은 연결인데 답이 덜 왔으면 알린다.</summary>
    private void OnUbxAckTimeout(IGnssLink link)
    {
        int missing;
        lock (_pendingUbxAcks)
        {
            missing = _pendingUbxAcks.Count;
            _pendingUbxAcks.Clear();
        }
        if (!ReferenceEquals(link, _gnssLink) || missing == 0)
        {
            return;
        }
        AppLogger.Warn("GNSS", $"UBX 전환 명령 {missing}개에 {UbxAckTimeout.TotalSeconds:0}초 안에 답이 없었습니다.");
        CustomStatusMessage = $"수신기가 UBX 전환 명령 {missing}개에 답하지 않았습니다 — 지금 나오는 형식을 그대로 읽습니다";
    }

    /// <summary>파일 일꾼에서 돈다: 층의 리더로 고해상 조각을 읽고, 겹친 자리를 양보한 만큼 지운다.</summary>
    private static HighResPatchData? ReadLayerPatch(OrthoLayerViewModel layer, double x, double y, double w, double h,
        int overviewW, int overviewH, double screenW, double screenH, CancellationToken token)
    {
        var patch = layer.EnsureReader()?.ReadHighResPatch(x, y, w, h, overviewW, overviewH, screenW, screenH, token);
        if (patch is { } data && layer.YieldMask is { } mask && layer.Depth is { } depth)
        {
            MosaicSeams.ApplyToPatch(data.Bgra, data.PixelWidth, data.PixelHeight,
                data.ContentX, data.ContentY, data.ContentWidth, data.ContentHeight, mask, depth);
        }
        return patch;
    }

    private void ForgetReader(OrthoLayerViewModel layer) => _recentReaders.Remove(layer);

    /// <summary>파일 경로(대소문자 무시)로 층을 찾아 닫는다.</summary>
    private void CloseLayerByPath(string path)
    {
        var layer = Layers.FirstOrDefault(l => string.Equals(l.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (layer is not null)
        {
            CloseLayer(layer);
        }
    }

    /// <summary>
    /// 마운트포인트 고르기를 다시 맞춘다. 자동 고르기가 켜져 있으면 받아 둔 목록에서 지금 자리에 가장 가까운
    /// 기준국을 고르고, 목록이나 자리가 없으면 입력한 마운트포인트를 그대로 쓴다고 알린다.
    /// </summary>
    private void ApplyMountPointChoice(bool announce)
    {
        if (!AutoSelectMountPoint)
        {
            MountPointStatusText = MountPoints.Count > 0
                ? $"마운트포인트 {MountPoints.Count}개 가운데서 고르거나 직접 입력합니다"
                : "마운트포인트를 직접 입력합니다";
        }
        else if (MountPoints.Count == 0)
        {
            MountPointStatusText = "마운트포인트 목록이 없어 자동으로 고르지 못합니다 — 입력한 " + NtripMountPoint + " 를 씁니다";
        }
        else if (NtripSourceTable.Nearest(MountPoints, MountPointChoicePosition()) is { } nearest)
        {
            SelectedMountPoint = nearest;
            MountPointStatusText = "지금 자리에서 가장 가까운 기준국 " + nearest.DisplayName + " 를 골랐습니다";
        }
        else
        {
            MountPointStatusText = "지금 자리나 기준국 자리를 몰라 자동으로 고르지 못합니다 — 입력한 " + NtripMountPoint + " 를 씁니다";
        }

        if (announce)
        {
            CustomStatusMessage = MountPointStatusText;
        }
    }

    /// <summary>마운트포인트를 고를 때의 지금 자리: 수신기 자리 → 마지막으로 잰 자리 → 지도 한가운데.</summary>
    private GeoPoint MountPointChoicePosition()
    {
        if (Fix.CanDisplay)
        {
            return Fix.Position;
        }

        if (double.IsFinite(_lastKnownLatitude) && double.IsFinite(_lastKnownLongitude))
        {
            return new GeoPoint(_lastKnownLatitude, _lastKnownLongitude);
        }

        return ViewportCenterProvider?.Invoke() ?? GeoPoint.None;
    }

    /// <summary>캐스터에 마운트포인트 목록(sourcetable, GET /)을 청해 <see cref="MountPoints"/> 를 채우고 고르기를 다시 맞춘다.</summary>
    [RelayCommand]
    private async Task LoadMountPointsAsync()
    {
        if (IsLoadingMountPoints || string.IsNullOrWhiteSpace(NtripHost))
        {
            return;
        }

        IsLoadingMountPoints = true;
        MountPointStatusText = "마운트포인트 목록을 받는 중…";
        try
        {
            var config = new NtripConfig(NtripHost, NtripPort, "", NtripUsername, NtripPassword);
            var mountPoints = await NtripSourceTable.FetchAsync(config, CancellationToken.None);
            MountPoints.Clear();
            foreach (var mountPoint in mountPoints)
            {
                MountPoints.Add(mountPoint);
            }

            // The typed mount point stays chosen when the caster lists it.
            SelectedMountPoint = MountPoints.Where(m => m.MountPoint == NtripMountPoint)
                .Select(m => (NtripMountPoint?)m).FirstOrDefault();
            AppLogger.Info("NTRIP", $"마운트포인트 목록 {MountPoints.Count}개를 받았습니다 ({NtripHost}:{NtripPort})");
            ApplyMountPointChoice(true);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("NTRIP", "마운트포인트 목록을 받지 못했습니다: " + ex.Message);
            MountPointStatusText = "마운트포인트 목록을 받지 못했습니다 — " + ex.Message;
        }
        finally
        {
            IsLoadingMountPoints = false;
        }
    }

    /// <summary>다른 앱에서 받은 자리로 만든 점: 높이·품질·정확도는 모른다.</summary>
    private static StakePoint CreateSharedStakePoint(int number, GeoPoint position) =>
        CreateImagePoint(number, position) with { Origin = StakePointOrigin.Shared };

    /// <summary>수신기·NTRIP·살피기·받기를 멈추고, 층과 파일·로그 구독을 놓는다.</summary>
    public async ValueTask DisposeAsync()
    {
        AppLogger.LogEmitted -= OnLogEmitted;
        _roundWatchCts?.Cancel();
        _updateWatchCts?.Cancel();
        _phoneLocationCts?.Cancel();
        _ntripHealthTimer?.Stop();
        _networkWatch?.Stop();
        _undoTimer?.Stop();
        _mapDownloads?.StopAll();

        await DisconnectGnssAsync();
        _ntripClient.StateChanged -= OnNtripClientStateChanged;
        _ntripClient.ErrorOccurred -= OnNtripClientError;
        await _ntripClient.DisposeAsync();

        _basemapTiles?.Dispose();
        CloseAllLayers();
        _fileWorker.Dispose();
        _problemReporter?.Dispose();
    }
    private BasemapTileCache? _basemapTiles;
    /// <summary>
    /// Current position in the basemap on/opacity cycle. It drives BasemapOpacity.
    /// </summary>
    private BasemapStep _basemapStep;

    private IGnssLink? _gnssLink;
    private CancellationTokenSource? _readCts;
    private Task? _readTask;
    private string? _lastRawGga;

    /// <summary>쌓을 수 있는 최대 층 수(0=바닥).</summary>
    public const int MaxLayers = 22;

    /// <summary>타일 여러 장을 모자이크할 때의 최대 변 길이(px).</summary>
    private const int BaseLayerMaxDimension = 2560;

    /// <summary>덧씌우는 층 모자이크의 최대 변 길이(px).</summary>
    private const int OverlayLayerMaxDimension = 1024;

    /// <summary>가늠용 아래 층 영상의 최대 변 길이(px).</summary>
    private const int CoarseLayerMaxDimension = 512;

    private MapDownloadService? _mapDownloads;

    /// <summary>연결·셀룰러 상태를 알려 주는 INetworkInfo(기본: App.NetworkInfo). 테스트에서 바꿔 끼운다.</summary>
    public DorriRix.Abstractions.Platform.INetworkInfo? NetworkInfo { get => _networkInfo ?? App.NetworkInfo; set => _networkInfo = value; }
    private DorriRix.Abstractions.Platform.INetworkInfo? _networkInfo;

    /// <summary>이번 다운로드에서 셀룰러를 허용했는지.</summary>
    private bool _allowMeteredDownload = false;

    private string? _lastLoadedImagePath;

    /// <summary>측설 포인트 저장소.</summary>
    private DorriRix.Core.Staking.StakePointStore? _stakePoints;

    /// <summary>마지막 데이터·유효해 수신 시각(ticks).</summary>
    private long _lastDataTicks;
    private long _lastFixTicks;

    /// <summary>오래된 유효해를 버렸는지.</summary>
    private bool _fixDroppedAsStale;

    /// <summary>실제로 관측된 수신 속도(Hz).</summary>
    private double _observedHz;

    /// <summary>지금 유효해의 출처.</summary>
    private GnssFixSource _fixSource = GnssFixSource.None;

    /// <summary>연결 감시 타이머.</summary>
    private DispatcherTimer? _linkWatchTimer;

    /// <summary>연결 상세 패널 제목.</summary>
    private const string GnssDetailTitle = "GNSS 수신기";
    private const string NtripDetailTitle = "NTRIP 보정정보";
    private bool _ntripHasReceiver;

    /// <summary>NTRIP 상태 갱신 타이머.</summary>
    private DispatcherTimer? _ntripHealthTimer;

    private ProblemReporter? _problemReporter;

    private bool _isInitializing;

    /// <summary>설치를 맡기는 플랫폼 설치기.</summary>
    private IPackageInstaller? _packageInstaller;

    /// <summary>마지막 갱신 확인 결과.</summary>
    private UpdateCheckResult? _lastUpdateResult;

    /// <summary>모의 주행 포트 이름.</summary>
    public const string ReplayPortName = "Replay (모의 주행)";

    /// <summary>연결할 수 있는 포트 목록을 만든다.</summary>
    private Func<string[]>? _portEnumerator;

    /// <summary>측설 중 화면 꺼짐을 막는다.</summary>
    private IScreenWake? _screenWake;

    /// <summary>GNSS 연결을 만든다.</summary>
    private Func<string, IGnssLink>? _gnssLinkFactory;

    private bool _freeMapCenteredByReceiver;

    /// <summary>휴대폰 위치 읽기 취소 토큰.</summary>
    private CancellationTokenSource? _phoneLocationCts;

    /// <summary>유효해 반영이 예약되었는지.</summary>
    private int _fixFlushScheduled;

    /// <summary>뷰 준비 뒤 복원할 영상 경로.</summary>
    private List<string>? _pendingImageRestore;

    private int _seamGeneration;

    /// <summary>
    /// Fallback coordinates used when a test position has no fix of its own.
    /// </summary>
    private const double TestFallbackLatitude = 37.629;
    private const double TestFallbackLongitude = 128.746;
    /// <summary>
    /// Volatile because it is read off the UI thread.
    /// </summary>
    private volatile TestPosition? _testPosition;

    private GnssStreamParser? _activeParser;

    private bool _hasReadAllRounds;
    private CancellationTokenSource? _roundWatchCts;
    private DispatcherTimer? _networkWatch;
    private bool _isRevertingCheck;
    private bool _wasPausedByBackground;

    private MapViewState? _savedMapView;

    private bool _hasAskedAboutHelp;

    /// <summary>화면에 남기는 최대 로그 줄 수.</summary>
    private const int MaxLogLines = 300;

    /// <summary>동시에 열어 두는 최대 리더 수.</summary>
    private const int MaxOpenReaders = 3;

    /// <summary>도착으로 보는 거리 허용치(m).</summary>
    public const double ArrivalToleranceMeters = 0.15;

    /// <summary>
    /// Holds the last removed point (point, index, flag) so it can be restored while the undo timer
    /// runs.
    /// </summary>
    private (StakePoint Point, int Index, bool WasTarget)? _undoRemoved;
    private (int Number, DorriRix.Abstractions.Geo.GeoPoint Before)? _undoMoved;
    private DispatcherTimer? _undoTimer;
    private double _movedEast;
    private double _movedNorth;

    private const int LastDebugSignedVersionCode = 25;

    private CancellationTokenSource? _updateWatchCts;

    /// <summary>WitMotion 수신기인지.</summary>
    private volatile bool _isWitMotion;

    private bool _witRoverEnabled;

    private DateTime _witRtcmStartedUtc;
    private bool _witVerdictShown;

    private DateTime _witLastLogUtc = DateTime.MinValue;
    private long _witLastLogBytes;

    public double BasemapCustomPercent
    {
        // Shown as a whole percent: 0.35 opacity reads as 35.
        get => Math.Round(BasemapCustomOpacity * 100);
        set
        {
            // The slider gives a percent, e.g. 35 → 0.35. The value is clamped to the allowed
            // basemap range before use.
            var opacity = AppSettingsLimits.ClampBasemapOpacity(value / 100);
            // Changes under 0.1 percent are ignored, so slider jitter doesn't rewrite settings.
            if (Math.Abs(opacity - BasemapCustomOpacity) < 0.001) return;
            BasemapCustomOpacity = opacity;
            // Live opacity follows the slider only in the Custom step. In Default or Full, only
            // the stored custom value changes.
            if (_basemapStep == BasemapStep.Custom) BasemapOpacity = opacity;
            if (!_isInitializing) PersistSettings();
        }
    }

    public string BasemapCustomText => $"{BasemapCustomPercent:F0}%";
    /// <summary>
    /// These bounds (5–80%) are the slider range and match the 0.80 Full step.
    /// </summary>
    public double BasemapOpacityMinPercent => 5;
    public double BasemapOpacityMaxPercent => 80;
    /// <summary>
    /// Text for the fixed Default step, which uses 0.30 opacity.
    /// </summary>
    public string BasemapDefaultText => $"{30.0:F0}%";
    public IReadOnlyList<BasemapSource> BasemapChoices => BasemapSources.All;
    public string BasemapButtonText => ShowBasemap ? $"배경지도 {BasemapOpacity * 100:F0}%" : "배경지도";
    /// <summary>
    /// Any source other than the roadmap counts as satellite imagery.
    /// </summary>
    public string BasemapKindText => string.Equals(BasemapSourceId, "google-roadmap", StringComparison.Ordinal) ? "지도" : "위성";

    [RelayCommand]
    public void ToggleBasemapKind() { BasemapSourceId = string.Equals(BasemapSourceId, "google-roadmap", StringComparison.Ordinal) ? "google-hybrid" : "google-roadmap"; OnPropertyChanged(nameof(BasemapKindText)); }

    public string BasemapAttribution => ShowBasemap ? BasemapSources.Get(BasemapSourceId).Attribution : "";

    [RelayCommand]
    public void ToggleBasemap()
    {
        // Steps cycle Off → Default → Custom → Full → Off. Any unexpected value falls back to Off,
        // so a bad stored step can't leave the basemap stuck.
        _basemapStep = _basemapStep switch { BasemapStep.Off => BasemapStep.Default, BasemapStep.Default => BasemapStep.Custom, BasemapStep.Custom => BasemapStep.Full, _ => BasemapStep.Off };
        // When the user's custom opacity already equals the full 0.80, the Full step would look
        // the same as Custom, so the cycle skips straight to Off. The 0.001 tolerance absorbs
        // rounding from the percent conversion.
        if (_basemapStep == BasemapStep.Full && Math.Abs(BasemapCustomOpacity - 0.80) < 0.001) _basemapStep = BasemapStep.Off;
        if (_basemapStep == BasemapStep.Off)
        {
            // Turning off resets opacity to the 0.30 default and drops in-memory tiles. Clearing
            // BasemapTileCache also tells the bound view to stop drawing tiles. Tiles on disk are
            // kept.
            ShowBasemap = false; BasemapOpacity = 0.30; _basemapTiles?.ClearMemory(); BasemapTileCache = null; CustomStatusMessage = "배경지도 숨김";
        }
        else
        {
            // Opacity per step: Custom uses the user's value, Full uses 0.80, and Default uses
            // 0.30.
            ShowBasemap = true; BasemapOpacity = _basemapStep == BasemapStep.Custom ? BasemapCustomOpacity : _basemapStep == BasemapStep.Full ? 0.80 : 0.30;
            // The cache is created once and reused across on/off cycles. Its callback raises a
            // change for BasemapTileCache, so the view repaints when tiles arrive.
            _basemapTiles ??= new BasemapTileCache(() => OnPropertyChanged(nameof(BasemapTileCache)));
            // The source is set again each time the basemap turns on, so a kind change made while
            // it was off takes effect. BasemapTileCache is assigned after SetSource so the view
            // never sees the old source.
            _basemapTiles.SetSource(BasemapSources.Get(BasemapSourceId)); BasemapTileCache = _basemapTiles;
            var source = BasemapSources.Get(BasemapSourceId); var step = _basemapStep == BasemapStep.Custom ? "설정값" : _basemapStep == BasemapStep.Full ? "진하게" : "기본";
            // Unofficial sources get an extra note that the basemap is only for rough orientation
            // and the orthophoto is the staking reference.
            CustomStatusMessage = source.IsUnofficial ? $"배경지도 {BasemapOpacity * 100:F0}% ({step}) — {source.DisplayName} (자리를 가늠하는 배경입니다. 측설 근거는 정사영상)" : $"배경지도 {BasemapOpacity * 100:F0}% ({step}) — {source.DisplayName}";
        }
        // These computed texts depend on ShowBasemap and the opacity but have no notify
        // attributes, so they are raised by hand. Settings are not written while initialization is
        // applying stored values.
        OnPropertyChanged(nameof(BasemapButtonText)); OnPropertyChanged(nameof(BasemapAttribution)); if (!_isInitializing) PersistSettings();
    }

    [RelayCommand]
    public void ClearBasemapCache() { _basemapTiles?.ClearMemory(); var removed = BasemapTileCache.ClearDiskCache(); CustomStatusMessage = removed > 0 ? $"배경지도 캐시를 비웠습니다 ({removed / 1048576.0:F1} MB)" : "비울 배경지도 캐시가 없습니다"; OnPropertyChanged(nameof(BasemapCacheSizeText)); }

    /// <summary>배경지도 타일 캐시 크기를 보이는 문구.</summary>
    public string BasemapCacheSizeText { get { var size = BasemapTileCache.GetDiskCacheSize(); return size > 0 ? $"받아 둔 타일 {size / 1048576.0:F1} MB" : "받아 둔 타일 없음"; } }

    /// <summary>맨 아래 층(없으면 null).</summary>
    public OrthoLayerViewModel? BaseLayer => Layers.Count > 0 ? Layers[0] : null;

    /// <summary>열린 층이 있는지.</summary>
    public bool HasLayers => Layers.Count > 0;

    /// <summary>열린 층 수 문구.</summary>
    public string LayerCountText => Layers.Count.ToString();
}
