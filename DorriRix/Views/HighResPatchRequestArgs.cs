using Avalonia;
using Avalonia.Media.Imaging;

namespace DorriRix.Views;

/// <summary>원본 1:1에 가까운 뷰에서 보이는 영역만 따로 디코드해 달라는 요청.</summary>
public sealed class HighResPatchRequestArgs : EventArgs
{
    /// <summary>
    /// Content coordinates are in the source bitmap's space; Viewport size is the on-screen area
    /// the patch must fill.
    /// </summary>
    public required double ContentX { get; init; }
    public required double ContentY { get; init; }
    public required double ContentWidth { get; init; }
    public required double ContentHeight { get; init; }
    public required double ViewportWidth { get; init; }
    public required double ViewportHeight { get; init; }
    public required Bitmap Source { get; init; }
}

/// <summary>화면에 발라질 조각(타일 또는 원본 일부).</summary>
public sealed class DecodedPatch(Bitmap bitmap, Rect bounds, int levelIndex, Bitmap? source = null)
{
    public Bitmap Bitmap { get; } = bitmap;
    public Rect Bounds { get; } = bounds;
    public int LevelIndex { get; } = levelIndex;

    /// <summary>이 조각을 잘라 낸 원본. 선 수준 배율이 기준보다 크면 원본 조각 요청 기준으로 삼는다.</summary>
    public Bitmap? Source { get; } = source;
}
