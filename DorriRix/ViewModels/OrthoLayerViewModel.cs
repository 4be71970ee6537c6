using System.IO;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorriRix.Abstractions.Geo;
using DorriRix.Abstractions.Raster;
using DorriRix.Core.Geo;
using DorriRix.Core.Raster;

namespace DorriRix.ViewModels;

/// <summary>지도 한 묶음의 오버레이 한 장. 화면에는 <see cref="Bitmap"/>만 보이지만,
/// 기준 이미지 좌표로 옮기는 <see cref="ToBasePixels"/>이 함께 있다.</summary>
public sealed partial class OrthoLayerViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Latches after one failed open so EnsureReader never retries the file; only a non-null reader
    /// is cleared by ReleaseReader, so the latch survives a release.
    /// </summary>
    bool _readerFailed;

    public string FilePath { get; }
    public string Name { get; }
    public Bitmap Bitmap { get; }
    /// <summary>해상도 단계가 있을 때 낮은 단계 비트맵 — 멀리 볼 때 쓴다.</summary>
    public Bitmap? CoarseBitmap { get; }

    /// <summary>영상의 헤더 정보.</summary>
    public OrthoImageInfo Info { get; }

    /// <summary>GeoTIFF 리더. 열지 못했거나 TIFF 파일이 아니면 <c>null</c>.</summary>
    public TiffOrthoReader? Reader { get; private set; }

    /// <summary>리더가 없으면 한 번만 열어 본다. 실패하면 다시 시도하지 않는다.</summary>
    public TiffOrthoReader? EnsureReader()
    {
        // A cached reader or a recorded failure short-circuits here, so repeated calls cost
        // nothing and never reopen a file that already failed.
        if (Reader is not null || _readerFailed) return Reader;
        // TIFF 확장자가 아닌 파일은 리더로 열지 않는다.
        bool isTiffish = FilePath.EndsWith(".tif", StringComparison.OrdinalIgnoreCase) || FilePath.EndsWith(".tiff", StringComparison.OrdinalIgnoreCase);
        Reader = isTiffish ? TiffOrthoReader.TryOpen(FilePath) : null;
        // Both a non-TIFF extension and a failed TryOpen set the latch, so either one permanently
        // leaves Reader null.
        if (Reader is null) _readerFailed = true;
        return Reader;
    }

    /// <summary>리더를 닫는다.</summary>
    public void ReleaseReader()
    {
        // After a release Reader is null and the failure latch is unset, so the next EnsureReader
        // opens the file again.
        Reader?.Dispose();
        Reader = null;
    }

    /// <summary>깊이 격자.</summary>
    public DepthGrid? Depth { get; set; }
    public byte[]? YieldMask { get; set; }

    /// <summary>지나간 닦기 한 번분 — 낮은 단계.</summary>
    internal YieldUndo CoarseYieldUndo { get; set; } = YieldUndo.Empty;

    /// <summary>지나간 닦기 한 번분 — 세부 단계.</summary>
    internal YieldUndo DetailYieldUndo { get; set; } = YieldUndo.Empty;

    /// <summary>이 영상의 표시 여부.</summary>
    [ObservableProperty]
    private bool _isVisible = true;

    /// <summary>켜고 끄는 손잡이 도움말 — 지금 상태에 맞는 말을 고른다.</summary>
    public string VisibilityTip => IsVisible ? "이 영상 숨기기" : "이 영상 보이기";

    /// <summary>
    /// VisibilityTip is computed from IsVisible, so the binding only re-reads it when this change
    /// is raised by hand.
    /// </summary>
    partial void OnIsVisibleChanged(bool value) => OnPropertyChanged(nameof(VisibilityTip));

    /// <summary>기준 이미지 좌표(화면에 올라간 Bitmap 픽셀)로 옮기는 변환. 기준 이미지 자신은 항등.</summary>
    public Affine2D ToBasePixels { get; private set; } = Affine2D.Identity;

    /// <summary>기준 이미지 위에 정렬됐는지.</summary>
    public bool IsAligned { get; private set; } = true;

    [ObservableProperty]
    private string _alignmentNote = "";

    public bool IsBase { get; private set; }

    /// <summary>표시 토글이 눌렸을 때 묶음 창에 알린다.</summary>
    public Action<OrthoLayerViewModel>? VisibilityToggleRequested { get; set; }

    /// <summary>목록의 ✕가 눌렸을 때 묶음 창이 자기 목록에서 이 영상을 빼게 한다.</summary>
    public Action<OrthoLayerViewModel>? CloseRequested { get; set; }

    [RelayCommand]
    private void ToggleVisibility() => VisibilityToggleRequested?.Invoke(this);

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this);

    public OrthoLayerViewModel(string filePath, Bitmap bitmap, OrthoImageInfo info,
        TiffOrthoReader? reader, Bitmap? coarseBitmap = null, double nativeMetersPerPixel = double.NaN,
        DjiPhotoMetadata? photo = null)
    {
        // Photo is set before anything reads it, because IsReferencePhoto and DetailText depend on
        // it to pick the photo layout.
        Photo = photo;
        FilePath = filePath;
        Name = Path.GetFileName(filePath);
        Bitmap = bitmap;
        Info = info;
        Reader = reader;
        CoarseBitmap = coarseBitmap;
        NativeMetersPerPixel = nativeMetersPerPixel;
    }

    /// <summary>파일 안의 원래 해상도에서 픽셀 한 칸의 땅 크기(m).</summary>
    public double NativeMetersPerPixel { get; }

    /// <summary>드론 사진의 메타데이터 — 정사영상이 아니라 참고용 사진일 때만 있다.</summary>
    public DjiPhotoMetadata? Photo { get; }

    /// <summary>참고용 사진이면 <c>true</c>.</summary>
    public bool IsReferencePhoto => Photo is not null;

    /// <summary>픽셀 한 칸의 땅 크기를 알고 있는지.</summary>
    public bool HasGsd => double.IsFinite(NativeMetersPerPixel) && NativeMetersPerPixel > 0;
    public string CrsText => ProjectedCrs.Describe(Info.ProjectedEpsg);
    public string SizeText => $"{Info.Width}×{Info.Height}";
    /// <summary>
    /// NativeMetersPerPixel is in metres, so multiplying by 100 gives centimetres, e.g. 0.0234 m/px
    /// shows as "2.3cm/px"; when the value is unknown the text stays empty.
    /// </summary>
    public string GsdText => HasGsd ? $"{NativeMetersPerPixel * 100:F1}cm/px" : "";
    /// <summary>목록에 보일 세부정보. 정사영상은 크기·픽셀 크기·좌표계를, 참고 사진은
    /// 모델명·RTK 여부·픽셀 크기·좌표계를 보인다.</summary>
    public string DetailText
    {
        get
        {
            var size = IsBase ? "기준 · " + SizeText : SizeText;
            if (Photo is { } photo)
            {
                var rtkText = photo.IsRtk ? "RTK" : "비RTK";
                return $"참고용 사진 · {photo.Model} {rtkText} · {GsdText} · {CrsText}";
            }
            // An empty GsdText drops its segment here so the text never shows a doubled separator;
            // the photo branch above keeps the segment even when it is empty.
            return GsdText.Length > 0 ? $"{size} · {GsdText} · {CrsText}" : $"{size} · {CrsText}";
        }
    }

    /// <summary>이 영상이 기준 좌표계다.</summary>
    public void MarkAsBase()
    {
        IsBase = true;
        // The base counts as aligned only when its georeference is known; otherwise it is still
        // drawn as a picture with no coordinates.
        IsAligned = Info.Reference.IsKnown;
        ToBasePixels = Affine2D.Identity;
        AlignmentNote = IsAligned
            ? $"기준 이미지입니다 ({CrsText})."
            : "지오참조가 없어 좌표를 낼 수 없습니다 — 그림으로만 보입니다.";
        // DetailText depends on IsBase, which raises no change notice by itself, so the binding is
        // told here.
        OnPropertyChanged(nameof(DetailText));
    }

    /// <summary>기준 이미지 위에 올릴 수 있는지를 가늠한다.</summary>
    public void AlignTo(in OrthoImageInfo baseInfo)
    {
        // IsBase is cleared so that a layer which was the base and is realigned no longer shows
        // the base prefix.
        IsBase = false;
        var alignment = OrthoLayerAligner.Align(baseInfo, Info);
        IsAligned = alignment.IsAligned;
        ToBasePixels = alignment.Transform;
        AlignmentNote = alignment.Reason;
        OnPropertyChanged(nameof(DetailText));
    }

    public void Dispose()
    {
        // The reader is disposed without being cleared, so the layer must not be used after
        // Dispose.
        Reader?.Dispose();
        Bitmap.Dispose();
        CoarseBitmap?.Dispose();
    }
}
