using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace DorriRix.Views;

public sealed partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds one section entry that binds to its DataContext's Title and Description; the item's
    /// DataContext must expose both properties.
    /// </summary>
    private static Control BuildSectionItem()
    {
        var panel = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 0, 0, 10)
        };

        var title = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFF1F5F9))
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // Font size follows the FontSizeCaption resource observable, so it tracks later resource
        // changes instead of being fixed at build time.
        title.Bind(TextBlock.FontSizeProperty, title.GetResourceObservable("FontSizeCaption"));
        panel.Children.Add(title);

        var description = new WordWrapTextBlock
        {
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF94A3B8)),
            TextWrapping = TextWrapping.Wrap
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Bind(TextBlock.FontSizeProperty, description.GetResourceObservable("FontSizeMeta"));
        panel.Children.Add(description);

        return panel;
    }

    /// <summary>
    /// Builds one line entry that displays the DataContext itself as its text.
    /// </summary>
    private static Control BuildLineItem()
    {
        var line = new WordWrapTextBlock
        {
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFE2E8F0)),
            TextWrapping = TextWrapping.Wrap
        };
        // An empty Binding has no path, so the text is bound to the whole DataContext.
        line.Bind(TextBlock.TextProperty, new Binding());
        line.Bind(TextBlock.FontSizeProperty, line.GetResourceObservable("FontSizeCaption"));
        return line;
    }
}
