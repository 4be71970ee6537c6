using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;

namespace DorriRix.Views;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// A binding with no path hands the whole item to the converter.
    /// </summary>
    private static readonly IDataTemplate RoundNameTemplate = new FuncDataTemplate<object>((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding { Converter = RoundNameConverter.Instance }
    });

    /// <summary>
    /// A one-column UniformGrid gives every item equal height.
    /// </summary>
    private static readonly ITemplate<Panel?> SingleColumnPanelTemplate = new FuncTemplate<Panel?>(() => new UniformGrid
    {
        Columns = 1
    });

    /// <summary>
    /// Progress and ProgressTip bind by name on each item, and RangeBase coerces values into 0–100.
    /// The bottom margin leaves a 1-pixel gap between stacked bars.
    /// </summary>
    private static readonly IDataTemplate ProgressTemplate = new FuncDataTemplate<object>((_, _) => new ProgressBar
    {
        Minimum = 0,
        Maximum = 100,
        [!RangeBase.ValueProperty] = new Binding("Progress"),
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch,
        Background = new ImmutableSolidColorBrush(0xFF1E293B),
        Foreground = new ImmutableSolidColorBrush(0xFF7C3AED),
        BorderThickness = new Thickness(0),
        CornerRadius = new CornerRadius(0),
        Margin = new Thickness(0, 0, 0, 1),
        [!ToolTip.TipProperty] = new Binding("ProgressTip")
    });

    public MainView()
    {
        InitializeComponent();
    }
}
