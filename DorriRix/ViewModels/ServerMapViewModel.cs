/*
 * Holds one row of a server map download list, pairing a catalog entry with its checkbox, download
 * state, status text, percent and speed. Apply copies a progress report into these properties, and
 * each state change also raises notifications for the derived Is* flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DorriRix.Core.Maps;
using DorriRix.Services;

namespace DorriRix.ViewModels;

public sealed partial class ServerMapViewModel : ObservableObject
{
    public MapCatalogEntry Entry { get; }

    [ObservableProperty] private bool _isChecked;
    [ObservableProperty] private MapDownloadState _state;
    [ObservableProperty] private string _statusText;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private string _speed = "";
    [ObservableProperty] private bool _isDeleteArmed;

    /// <summary>체크 표시가 바뀔 때를 시트에 알림.</summary>
    public Action<ServerMapViewModel>? CheckedChanged { get; set; }

    partial void OnIsCheckedChanged(bool value) => CheckedChanged?.Invoke(this);

    /// <summary>상태가 바뀌면 상태에서 나오는 속성들도 알린다.</summary>
    partial void OnStateChanged(MapDownloadState value)
    {
        OnPropertyChanged(nameof(IsReady));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(IsDownloading));
        OnPropertyChanged(nameof(IsQueued));
        OnPropertyChanged(nameof(IsFailed));
    }

    public ServerMapViewModel(MapCatalogEntry entry, bool alreadyOnDevice)
    {
        Entry = entry;
        // Writes the backing fields directly, so building the row raises no change notifications
        // and OnStateChanged does not run.
        _state = alreadyOnDevice ? MapDownloadState.Ready : MapDownloadState.NotDownloaded;
        _statusText = alreadyOnDevice ? "받아 둠" : entry.SizeText;
    }

    public string DisplayName => Entry.DisplayName;
    public string SizeText => Entry.SizeText;

    public bool IsReady => State == MapDownloadState.Ready;
    public bool IsBusy => State is MapDownloadState.Queued or MapDownloadState.Downloading;
    public bool IsDownloading => State == MapDownloadState.Downloading;
    public bool IsQueued => State == MapDownloadState.Queued;
    public bool IsFailed => State == MapDownloadState.Failed;

    public void Apply(MapDownloadProgress progress)
    {
        State = progress.State;
        Speed = progress.SpeedText;
        // Shows megabytes only while downloading with a known total: 52,428,800 of 104,857,600
        // bytes gives "50 / 100 MB". Otherwise the report's message is shown.
        StatusText = progress.TotalBytes > 0 && progress.State == MapDownloadState.Downloading
            ? $"{progress.ReceivedBytes / 1_048_576.0:F0} / {progress.TotalBytes / 1_048_576.0:F0} MB" + (Speed.Length == 0 ? "" : " · " + Speed)
            : progress.Message;
        // A total of zero or less gives 0. Otherwise the ratio is clamped to 0–100, so the same
        // numbers give 50.
        ProgressPercent = progress.TotalBytes > 0
            ? Math.Clamp(progress.ReceivedBytes * 100.0 / progress.TotalBytes, 0, 100) : 0;
    }
}
