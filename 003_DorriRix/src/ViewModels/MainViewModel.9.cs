using System;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using DorriRix.Abstractions.Geo;
using DorriRix.Abstractions.Ntrip;
using DorriRix.Core.Gnss;
using DorriRix.Core.Ntrip;

namespace DorriRix.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    [ObservableProperty]
    private bool _showServerMaps = false;

    [ObservableProperty]
    private string _serverMapStatusText = string.Empty;

    [ObservableProperty]
    private bool _hasServerMaps = false;

    [ObservableProperty]
    private bool _showLogs = false;

    /// <summary>
    /// Title, the port, link detail and NTRIP settings have no initializer, so they stay null until
    /// assigned despite being non-nullable strings.
    /// </summary>
    [ObservableProperty]
    private string _title;

    // ---- GnssFix ownership -------------------------------------------------
    [ObservableProperty]
    private GnssFix _fix = new();

    // Decoded ortho image.
    [ObservableProperty]
    private Bitmap? _orthoBitmap;

    [ObservableProperty]
    private GeoReference? _geoRef;

    /// <summary>
    /// Zero means no projected coordinate system has been chosen yet.
    /// </summary>
    [ObservableProperty]
    private int _projectedEpsg = 0;

    [ObservableProperty]
    private bool _isFollowMe = false;

    // ---- Serial-port connection ---------------------------------------------
    [ObservableProperty]
    private string _selectedPort;

    [ObservableProperty]
    private bool _isConnected = false;

    /// <summary>
    /// Starts at Idle; IsConnected is kept as a separate flag, so the two can disagree unless both
    /// are set together.
    /// </summary>
    [ObservableProperty]
    private GnssLinkPhase _linkPhase = GnssLinkPhase.Idle;

    // ---- NTRIP client ------------------------------------------------------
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
    private NtripHealth _ntripHealth = NtripHealth.Offline;

    [ObservableProperty]
    private bool _showLinkDetail = false;

    [ObservableProperty]
    private string _linkDetailTitle;

    [ObservableProperty]
    private string _linkDetailText;

    [ObservableProperty]
    private bool _isNtripActive = false;

    /// <summary>
    /// Shown before any NTRIP attempt; starts in step with the Disconnected state and Offline
    /// health.
    /// </summary>
    [ObservableProperty]
    private string _ntripStatusText = "not connected";

    [ObservableProperty]
    private string _ntripHost;

    /// <summary>
    /// Defaults to zero, which is not a usable TCP port until settings load.
    /// </summary>
    [ObservableProperty]
    private int _ntripPort;

    [ObservableProperty]
    private string _ntripMountPoint;

    [ObservableProperty]
    private string _ntripUsername;

    [ObservableProperty]
    private string _ntripPassword;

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
    private string _loadedImagePath;

    [ObservableProperty]
    private string _customStatusMessage;
}
