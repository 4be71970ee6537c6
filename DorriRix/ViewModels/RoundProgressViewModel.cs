using CommunityToolkit.Mvvm.ComponentModel;
using DorriRix.Core.Maps;

namespace DorriRix.ViewModels;

/// <summary>회차별 진행 한 줄.</summary>
public sealed partial class RoundProgressViewModel : ObservableObject
{
    public RoundProgressViewModel(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        Folder = folder;
    }

    /// <summary>회차 폴더 키. 비교용 키라 번역하지 않는다.</summary>
    public string Folder { get; }

    /// <summary>사람에게 보일 이름.</summary>
    public string DisplayName => DorriRix.Core.Maps.MapCatalog.DescribeFolder(Folder);

    /// <summary>끝난 개수와 전체 개수.</summary>
    [ObservableProperty] private int _ready;
    /// <summary>
    /// CountText reads both Ready and Total, so a change to either one raises it.
    /// </summary>
    [ObservableProperty] private int _total;

    /// <summary>진행 비율(%).</summary>
    [ObservableProperty] private double _percent;

    partial void OnReadyChanged(int value) => OnPropertyChanged(nameof(CountText));

    partial void OnTotalChanged(int value) => OnPropertyChanged(nameof(CountText));

    /// <summary>개수 텍스트. 전체 개수가 아직 없으면 비운다.</summary>
    public string CountText => Total != 0 ? $"{Ready}/{Total}" : "";
}
