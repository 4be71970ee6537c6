using System;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using DorriRix.Abstractions.Geo;
using DorriRix.Abstractions.Ntrip;
using DorriRix.Core.Gnss;
using DorriRix.Core.Ntrip;

namespace DorriRix.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>서버 지도 패널 표시.</summary>
    [ObservableProperty]
    private bool _showServerMaps = false;

    [ObservableProperty]
    private string _serverMapStatusText = string.Empty;

    /// <summary>서버에서 내려받은 지도가 하나라도 있는지.</summary>
    [ObservableProperty]
    private bool _hasServerMaps = false;

    /// <summary>상황(로그) 패널 표시.</summary>
    [ObservableProperty]
    private bool _showLogs = false;

    /// <summary>
    /// Title, the port, link detail and NTRIP settings start empty until assigned.
    /// </summary>
    [ObservableProperty]
    private string _title = "";

    // ---- GnssFix ownership -------------------------------------------------
    [ObservableProperty]
    private GnssFix _fix = GnssFix.None;

    // Decoded ortho image.
    [ObservableProperty]
    private Bitmap? _orthoBitmap;

    [ObservableProperty]
    private GeoReference _geoRef = GeoReference.None;

    /// <summary>
    /// Zero means no projected coordinate system has been chosen yet.
    /// </summary>
    [ObservableProperty]
    private int _projectedEpsg = 0;

    /// <summary>지도가 현재 위치를 따라갈지 여부.</summary>
    [ObservableProperty]
    private bool _isFollowMe = false;

    // ---- Serial-port connection ---------------------------------------------
    [ObservableProperty]
    private string _selectedPort = "";

    /// <summary>설정의 GNSS '연결'/'연결 해제' 버튼 상태.</summary>
    [ObservableProperty]
    private bool _isConnected = false;

    /// <summary>
    /// GNSS 연결 단계. Starts at Disconnected; IsConnected is kept as a separate flag, so the two
    /// can disagree unless both are set together.
    /// </summary>
    [ObservableProperty]
    private GnssLinkPhase _linkPhase = GnssLinkPhase.Disconnected;

    // ---- NTRIP client ------------------------------------------------------
    /// <summary>NTRIP 연결 상태와 건강도.</summary>
    [ObservableProperty]
    private NtripConnectionState _ntripState = NtripConnectionState.Disconnected;

    /// <summary>
    /// Changing NtripHealth also raises change notifications for the status brush and the four lamp
    /// flags, so each lamp binding refreshes without its own setter.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NtripStatusBrush))]
    [NotifyPropertyChangedFor(nameof(IsNtripLampOff))]
    [NotifyPropertyChangedFor(nameof(IsNtripLampRed))]
    [NotifyPropertyChangedFor(nameof(IsNtripLampYellow))]
    [NotifyPropertyChangedFor(nameof(IsNtripLampGreen))]
    private NtripHealth _ntripHealth = NtripHealth.Off;

    [ObservableProperty]
    private bool _showLinkDetail = false;

    [ObservableProperty]
    private string _linkDetailTitle = "";

    [ObservableProperty]
    private string _linkDetailText = "";

    [ObservableProperty]
    private bool _isNtripActive = false;

    /// <summary>
    /// Shown before any NTRIP attempt; starts in step with the Disconnected state and Off
    /// health.
    /// </summary>
    [ObservableProperty]
    private string _ntripStatusText = "NTRIP: 중지됨";

    [ObservableProperty]
    private string _ntripHost = "";

    /// <summary>
    /// Defaults to zero, which is not a usable TCP port until settings load.
    /// </summary>
    [ObservableProperty]
    private int _ntripPort;

    [ObservableProperty]
    private string _ntripMountPoint = "";

    [ObservableProperty]
    private string _ntripUsername = "";

    [ObservableProperty]
    private string _ntripPassword = "";

    // ---- Receiver settings ---------------------------------------
    [ObservableProperty]
    private int _measurementRateHz;

    [ObservableProperty]
    private int _trailSeconds;

    [ObservableProperty]
    private bool _switchReceiverToUbx;

    [ObservableProperty]
    private int _serialBaudRate;

    [ObservableProperty]
    private bool _sendProblemReports;

    [ObservableProperty]
    private bool _autoStartNtrip;

    [ObservableProperty]
    private string _loadedImagePath = "";

    [ObservableProperty]
    private string _customStatusMessage = "";
}
