using Avalonia.Data;
using Avalonia.Data.Converters;
using DorriRix.Core.Maps;

namespace DorriRix.Views;

/// <summary>폴더 키를 표시용으로 고쳐 준다. 화면 코드는 원본 키를 그대로 받아 보기만 한다.</summary>
public sealed class RoundNameConverter : IValueConverter
{
    /// <summary>
    /// One shared instance for XAML bindings; the converter keeps no state.
    /// </summary>
    public static RoundNameConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => MapCatalog.DescribeFolder(value as string ?? "");

    /// <summary>
    /// One-way display only, so binding back to the key is refused.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException("보여 주기만 한다.");
}
