using System.Net.Http.Json;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using XLab.Report.Client;
using System.IO.Compression;
using DorriRix.Abstractions.Gnss;
using DorriRix.Abstractions.Ntrip;
using DorriRix.Abstractions.Geo;
using DorriRix.Abstractions.Platform;
using DorriRix.Core.Geo;
using DorriRix.Core.Update;
using DorriRix.Core.Gnss.Nmea;
using DorriRix.Core.Gnss.Ubx;
using DorriRix.Core.Ntrip;
using DorriRix.Core.Positioning;
using DorriRix.Core.Raster;
using DorriRix.Core.Settings;
using DorriRix.Core.Maps;
using DorriRix.Core.Staking;
using DorriRix.Core.Tools;
using DorriRix.Core.Transform;
using DorriRix.Diagnostics;
using DorriRix.Services;

namespace DorriRix.ViewModels;

/// <summary>
/// 앱의 모든 상태와 동작을 묶는 루트 ViewModel (MVVM).
/// View(MainWindow.axaml)는 이 클래스에 바인딩만 합니다.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    private BasemapTileCache? _basemapTiles;
    /// <summary>
    /// Separate from _basemapTiles: this bound property is null while the basemap is off, but the
    /// cache object in _basemapTiles stays alive for reuse.
    /// </summary>
    [ObservableProperty] private BasemapTileCache? _basemapTileCache;
    [ObservableProperty]
    [NotifyPropertyChangedFor("ShowBasemapKindButton")]
    private bool _showBasemap;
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

    /// <summary>지도 층 서랍 패널을 보이는지 여부.</summary>
    [ObservableProperty] private bool _showLayers;

    private MapDownloadService? _mapDownloads;

    /// <summary>서버 회차 패널에서 고른 회차 이름.</summary>
    [ObservableProperty] private string? _selectedServerRound;

    /// <summary>연결·셀룰러 상태를 알려 주는 INetworkInfo(기본: App.NetworkInfo). 테스트에서 바꿔 끼운다.</summary>
    public DorriRix.Abstractions.Platform.INetworkInfo NetworkInfo { get => _networkInfo ?? App.NetworkInfo; set => _networkInfo = value; }
    private DorriRix.Abstractions.Platform.INetworkInfo? _networkInfo;

    /// <summary>이번 다운로드에서 셀룰러를 허용했는지.</summary>
    private bool _allowMeteredDownload = false;

    /// <summary>셀룰러 경고 패널 표시.</summary>
    [ObservableProperty] private bool _showMeteredWarning;

    /// <summary>NTRIP 마운트포인트 목록에서 고른 항목(null = 수동 입력/목록 미선택).</summary>
    [ObservableProperty] private NtripMountPoint? _selectedMountPoint;

    /// <summary>마운트포인트 목록을 받고 있는지.</summary>
    [ObservableProperty] private bool _isLoadingMountPoints;

    /// <summary>서버 지도 패널 표시.</summary>
    [ObservableProperty] private bool _showServerMaps;

    /// <summary>서버에서 내려받은 지도가 하나라도 있는지.</summary>
    [ObservableProperty] private bool _hasServerMaps;

    /// <summary>상황(로그) 패널 표시.</summary>
    [ObservableProperty] private bool _showLogs;

    [ObservableProperty] private Bitmap? _orthoBitmap;

    private string? _lastLoadedImagePath;
    [ObservableProperty] private int _projectedEpsg;

    /// <summary>측설 포인트 저장소.</summary>
    private DorriRix.Core.Staking.StakePointStore? _stakePoints;
    [ObservableProperty] private bool _showStakePoints;

    /// <summary>지도가 현재 위치를 따라갈지 여부.</summary>
    [ObservableProperty] private bool _isFollowMe;

    /// <summary>설정의 GNSS '연결'/'연결 해제' 버튼 상태.</summary>
    [ObservableProperty] private bool _isConnected;

    /// <summary>GNSS 연결 단계.</summary>
    [ObservableProperty] private GnssLinkPhase _linkPhase;

    /// <summary>마지막 데이터·유효해 수신 시각(ticks).</summary>
    private long _lastDataTicks;
    private long _lastFixTicks;

    /// <summary>오래된 유효해를 버렸는지.</summary>
    private bool _fixDroppedAsStale;

    /// <summary>실제로 관측된 수신 속도(Hz).</summary>
    private double _observedHz;

    /// <summary>지금 유효해의 출처.</summary>
    private GnssFixSource _fixSource = GnssFixSource.Receiver;

    /// <summary>연결 감시 타이머.</summary>
    private DispatcherTimer? _linkWatchTimer;

    /// <summary>연결 상세 패널 제목.</summary>
    private const string GnssDetailTitle = "GNSS 수신기";
    private const string NtripDetailTitle = "NTRIP 보정정보";
    private bool _ntripHasReceiver;

    /// <summary>NTRIP 연결 상태와 건강도.</summary>
    [ObservableProperty] private DorriRix.Abstractions.Ntrip.NtripConnectionState _ntripState;
    [ObservableProperty]
    [NotifyPropertyChangedFor("NtripStatusBrush", "IsNtripLampOff", "IsNtripLampRed", "IsNtripLampYellow", "IsNtripLampGreen")]
    private DorriRix.Core.Ntrip.NtripHealth _ntripHealth;

    /// <summary>GNSS/NTRIP 연결 상세 패널 표시.</summary>
    [ObservableProperty] private bool _showLinkDetail;

    [ObservableProperty] private bool _isNtripActive;

    /// <summary>NTRIP 상태 갱신 타이머.</summary>
    private DispatcherTimer? _ntripHealthTimer;

    private ProblemReporter? _problemReporter;

    private bool _isInitializing;
    [ObservableProperty] private bool _showSettings;

    /// <summary>연결 실패 안내 창 표시.</summary>
    [ObservableProperty] private bool _showErrorDialog;
    /// <summary>일반 알림 창 표시.</summary>
    [ObservableProperty] private bool _showNoticeDialog;

    /// <summary>설치를 맡기는 플랫폼 설치기.</summary>
    private IPackageInstaller? _packageInstaller;

    /// <summary>갱신 안내 창을 연 상태.</summary>
    [ObservableProperty] private bool _showUpdateDialog;
    /// <summary>갱신 파일을 받는 중인지.</summary>
    [ObservableProperty] private bool _isUpdating;
    [ObservableProperty] private double _updateProgressPercent;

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

    /// <summary>지도를 자유롭게 움직이는 상태인지.</summary>
    [ObservableProperty] private bool _isFreeMap;

    private bool _freeMapCenteredByReceiver;

    /// <summary>휴대폰 위치 읽기 취소 토큰.</summary>
    private CancellationTokenSource? _phoneLocationCts;

    /// <summary>유효해 반영이 예약되었는지.</summary>
    private int _fixFlushScheduled;

    /// <summary>뷰 준비 뒤 복원할 영상 경로.</summary>
    private List<string>? _pendingImageRestore;

    /// <summary>
    /// Overlay layers are shown coarser than the base by this factor.
    /// </summary>
    private const double OverlayCoarseFactor = 2.0;
    private int _seamGeneration;

    /// <summary>모자이크가 바뀔 때마다 오르는 번호.</summary>
    [ObservableProperty] private int _mosaicVersion;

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

    private bool _hasQueuedRounds;
    private CancellationTokenSource? _roundWatchCts;
    private DispatcherTimer? _networkWatch;
    [ObservableProperty]
    [NotifyPropertyChangedFor("WholeRoundButtonText")]
    private bool _isDownloadActive;
    private bool _isRevertingCheck;
    private bool _wasPausedByBackground;
    [ObservableProperty] private bool _allMapsDownloaded;

    [ObservableProperty] private MapViewState? _initialMapView;
    [ObservableProperty]
    [NotifyPropertyChangedFor("ShowChrome")]
    [NotifyPropertyChangedFor("ShowLinkStatusBarInView")]
    [NotifyPropertyChangedFor("ShowBasemapKindButton")]
    private bool _isFullScreen;
    [ObservableProperty] private bool _isRestoringImages;
    private MapViewState? _savedMapView;

    [ObservableProperty] private ImageFilterMode _imageFilter;
    [ObservableProperty]
    [NotifyPropertyChangedFor("IsUbloxProfile", "IsUnicoreProfile", "ReceiverProfileHint")]
    private ReceiverProfile _receiverProfile;

    [ObservableProperty] private bool _showResetPrompt;
    [ObservableProperty] private bool _showReleaseNotes;
    [ObservableProperty] private bool _showHelpPrompt;
    private bool _hasAskedAboutHelp;

    /// <summary>화면에 남기는 최대 로그 줄 수.</summary>
    private const int MaxLogLines = 300;

    /// <summary>동시에 열어 두는 최대 리더 수.</summary>
    private const int MaxOpenReaders = 3;

    /// <summary>측설 목표 포인트 번호.</summary>
    [ObservableProperty] private int _targetNumber;

    /// <summary>도착으로 보는 거리 허용치(m).</summary>
    public const double ArrivalToleranceMeters = 0.15;

    /// <summary>
    /// Holds the last removed point (point, index, flag) so it can be restored while the undo timer
    /// runs.
    /// </summary>
    private (StakePoint, int, bool)? _undoRemoved;
    private (int, DorriRix.Abstractions.Geo.GeoPoint)? _undoMoved;
    private DispatcherTimer? _undoTimer;
    [ObservableProperty] private bool _canUndoRemove;

    /// <summary>선택한(이동 중인) 포인트 번호(-1=없음).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("IsMovingPoint", "MovingPointTitle", "MovingPointDetail")]
    private int _selectedPointNumber = -1;
    private double _movedEast;
    private double _movedNorth;

    [ObservableProperty]
    [NotifyPropertyChangedFor("IsEditingCoordinate", "EditingCoordinateTitle")]
    private int _editingPointNumber;

    private const int LastDebugSignedVersionCode = 25;

    [ObservableProperty] private bool _needsManualInstall;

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
