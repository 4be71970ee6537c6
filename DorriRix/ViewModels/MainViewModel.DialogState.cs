/*
 * Holds the dialog, update-progress, map and display state that the view binds to. The
 * CommunityToolkit generator turns each field into a public property that raises PropertyChanged
 * when its value changes. Fields marked NotifyPropertyChangedFor also raise change notices for the
 * named dependent properties, so bindings on those refresh too.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DorriRix.Abstractions.Geo;
using DorriRix.Core.Raster;
using DorriRix.Core.Settings;

namespace DorriRix.ViewModels;

public sealed partial class MainViewModel
{
    [ObservableProperty]
    private bool _showSettings;

    /// <summary>연결 실패 안내 창 표시.</summary>
    [ObservableProperty]
    private bool _showErrorDialog;

    /// <summary>일반 알림 창 표시.</summary>
    [ObservableProperty]
    private bool _showNoticeDialog;

    /// <summary>
    /// Notice title and message start as empty strings rather than null.
    /// </summary>
    [ObservableProperty]
    private string _noticeDialogTitle = string.Empty;

    [ObservableProperty]
    private string _noticeDialogMessage = string.Empty;

    [ObservableProperty]
    private string _errorDialogTitle = string.Empty;

    [ObservableProperty]
    private string _errorDialogMessage = string.Empty;

    /// <summary>갱신 안내 창을 연 상태.</summary>
    [ObservableProperty]
    private bool _showUpdateDialog;

    /// <summary>갱신 파일을 받는 중인지.</summary>
    [ObservableProperty]
    private bool _isUpdating;

    [ObservableProperty]
    private double _updateProgressPercent;

    [ObservableProperty]
    private string _updateProgressText = string.Empty;

    [ObservableProperty]
    private string _updateTitle = string.Empty;

    [ObservableProperty]
    private string _updateMessage = string.Empty;

    [ObservableProperty]
    private string _updateVersion = string.Empty;

    [ObservableProperty]
    private string _updateSizeText = string.Empty;

    /// <summary>지도를 자유롭게 움직이는 상태인지.</summary>
    [ObservableProperty]
    private bool _isFreeMap;

    /// <summary>
    /// GeoPoint.None until a device location is known.
    /// </summary>
    [ObservableProperty]
    private GeoPoint _phoneLocation = GeoPoint.None;

    [ObservableProperty]
    private double _phoneLocationAccuracyMeters;

    [ObservableProperty]
    private string _freeMapNotice = string.Empty;

    [ObservableProperty]
    private int _mosaicVersion;

    [ObservableProperty]
    private string _meteredWarningMessage = string.Empty;

    /// <summary>
    /// Changing this also raises a change notice for WholeRoundButtonText, so its binding re-reads
    /// the label when a download starts or stops.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WholeRoundButtonText))]
    private bool _isDownloadActive;

    [ObservableProperty]
    private bool _allMapsDownloaded;

    /// <summary>
    /// Nullable; it starts null until a view state is assigned.
    /// </summary>
    [ObservableProperty]
    private MapViewState? _initialMapView;

    /// <summary>
    /// Toggling full screen also re-notifies ShowChrome, ShowLinkStatusBarInView and
    /// ShowBasemapKindButton, so all three visibility values are re-read together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowChrome))]
    [NotifyPropertyChangedFor(nameof(ShowLinkStatusBarInView))]
    [NotifyPropertyChangedFor(nameof(ShowBasemapKindButton))]
    private bool _isFullScreen;

    [ObservableProperty]
    private bool _isRestoringImages;

    /// <summary>
    /// The filter starts at ImageFilterMode.None.
    /// </summary>
    [ObservableProperty]
    private ImageFilterMode _imageFilter = ImageFilterMode.None;

    /// <summary>
    /// Starts as Ublox; a change re-notifies IsUbloxProfile, IsUnicoreProfile and
    /// ReceiverProfileHint so dependent bindings follow the new profile.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUbloxProfile))]
    [NotifyPropertyChangedFor(nameof(IsUnicoreProfile))]
    [NotifyPropertyChangedFor(nameof(ReceiverProfileHint))]
    private ReceiverProfile _receiverProfile = ReceiverProfile.Ublox;

    /// <summary>
    /// The only flag in this part that starts true; every other bool here starts false.
    /// </summary>
    [ObservableProperty]
    private bool _showPointCoordinates = true;

    [ObservableProperty]
    private bool _showResetPrompt;

    [ObservableProperty]
    private bool _showReleaseNotes;

    [ObservableProperty]
    private bool _showHelpPrompt;

    [ObservableProperty]
    private bool _showStakePoints;
}
