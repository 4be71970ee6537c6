using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace DorriRix.Views;

public sealed partial class MainView : UserControl
{
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Only the outgoing view model is detached, so a replaced view model stops scrolling this
        // list; the new one is not attached here.
        if (change.Property == DataContextProperty && change.OldValue is global::DorriRix.ViewModels.MainViewModel oldVm)
        {
            oldVm.ScrollSelectedIntoViewRequested -= OnScrollSelectedIntoViewRequested;
        }
    }

    /// <summary>
    /// Subscribes only when the DataContext is already a MainViewModel at load time; a DataContext
    /// that arrives later is never subscribed here, while OnPropertyChanged still unsubscribes the
    /// old one.
    /// </summary>
    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not global::DorriRix.ViewModels.MainViewModel vm) return;
        vm.ScrollSelectedIntoViewRequested += OnScrollSelectedIntoViewRequested;

        await vm.InitialiseHomeAsync();
    }

    private void OnScrollSelectedIntoViewRequested(object? sender, global::DorriRix.Core.Model.Layer selected)
    {
        if (DataContext is not global::DorriRix.ViewModels.MainViewModel vm) return;
        // IndexOf returns -1 for a layer not in Layers, and the ItemCount check skips a list that
        // has not yet produced that many items, so ScrollIntoView never gets an out-of-range
        // index.
        var idx = vm.Layers.IndexOf(selected);
        if (idx >= 0 &&
            this.FindControl<Avalonia.Controls.ListBox>("LayerListBox") is { } lb &&
            lb.ItemCount > idx)
        {
            lb.ScrollIntoView(idx);
        }
    }

    public MainView()
    {
        InitializeComponent();
        AddHandler(DragDrop.DropEvent, OnFileDrop);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        // Tunnel routing lets this handler see keys before focused children such as the list box
        // or text inputs, so Up/Down, Delete and Escape reach the layer commands first; marking
        // Handled then stops the child from also acting on them.
        AddHandler(Avalonia.Input.InputElement.KeyDownEvent, OnViewKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        Loaded += OnLoaded;
    }

    private void OnViewKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not global::DorriRix.ViewModels.MainViewModel vm) return;

        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        switch (e.Key)
        {
            case Key.S when ctrl && !shift:
                vm.SaveCommand.Execute(null);
                e.Handled = true;
                break;
            // Order matters: Ctrl+Z and Ctrl+Shift+Z share Key.Z and are told apart only by the
            // shift guard, and plain Shift+Z is a third meaning further down.
            case Key.Z when ctrl && !shift:
                vm.UndoCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Z when ctrl && shift:
            case Key.Y when ctrl && !shift:
                vm.RedoCommand.Execute(null);
                e.Handled = true;
                break;
            // Shift+Z without Ctrl applies only when the selected layer is a VimeoSimple layer;
            // for any other layer the key is left unhandled and passes through.
            case Key.Z when !ctrl && shift && vm.SelectedLayer?.Kind == DorriRix.Core.Model.LayerKind.VimeoSimple:
                vm.RaiseZCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.P when ctrl && !shift:
                vm.TogglePreviewCommand.Execute(null);
                e.Handled = true;
                break;
            // F5 has three meanings by modifier: plain toggles preview (same as Ctrl+P), Shift
            // toggles upload, Ctrl toggles the crawler; Ctrl+Shift+F5 matches none and is not
            // handled.
            case Key.F5 when !shift && !ctrl:
                vm.TogglePreviewCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F5 when shift && !ctrl:
                vm.ToggleUploadCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F5 when ctrl && !shift:
                vm.ToggleCrawlerCommand.Execute(null);
                e.Handled = true;
                break;
            // Layer keys act only with a selection; without one the key is left unhandled so the
            // focused control still receives it.
            case Key.Delete when vm.SelectedLayer is not null:
                vm.DeleteLayerCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F8 when vm.SelectedLayer is not null:
                vm.DuplicateLayerCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Escape when vm.SelectedLayer is not null:
                vm.SelectNoneCommand.Execute(null);
                e.Handled = true;
                break;
            // The !ctrl guard keeps plain arrows as single-step moves; Ctrl+arrow jumps to the top
            // or bottom in the cases below.
            case Key.Up when !ctrl && vm.SelectedLayer is not null:
                vm.RaiseLayerCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Down when !ctrl && vm.SelectedLayer is not null:
                vm.LowerLayerCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Up when ctrl && vm.SelectedLayer is not null:
                vm.RaiseLayerTopCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Down when ctrl && vm.SelectedLayer is not null:
                vm.LowerLayerBottomCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Drops are refused until a project is open, matching the same check in OnFileDrop.
    /// </summary>
    private void OnDragOver(object? sender, DragEventArgs e)
    {
        if (DataContext is not global::DorriRix.ViewModels.MainViewModel vm || vm.CurrentProject is null)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }
        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private void OnFileDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not global::DorriRix.ViewModels.MainViewModel vm || vm.CurrentProject is null) return;

        var paths = EnumerateDroppedPaths(e);
        // An empty result leaves the event unhandled so nothing is added for drops of non-file
        // data.
        if (paths.Length > 0)
        {
            vm.Drive.AddPaths(paths);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns an empty array rather than null when there is no transfer data or no file items, so
    /// callers only test Length.
    /// </summary>
    private static string[] EnumerateDroppedPaths(DragEventArgs e)
    {
        if (e.DataTransfer is not { } data) return Array.Empty<string>();

        var items = data.TryGetItems(DataFormat.File);
        if (items is null) return Array.Empty<string>();
        var result = new System.Collections.Generic.List<string>();
        foreach (var item in items)
        {
            // Keeps only items whose raw value is a string path that currently exists as a file or
            // folder; anything else is silently dropped.
            if (item.TryGetRaw(DataFormat.File) is string s &&
                (File.Exists(s) || Directory.Exists(s)))
            {
                result.Add(s);
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// The card's bindings (Title, Subtitle, Description, IsVisible, the commands) all resolve
    /// against the card's inherited DataContext, so it must be placed where that context is the
    /// video item.
    /// </summary>
    private Control BuildVideoCard()
    {
        var card = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF1E293Bu),
            BorderBrush = new ImmutableSolidColorBrush(0xFF334155u),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 0, 0, 4),
        };
        // The corner radius is applied only if the resource exists and is a CornerRadius;
        // otherwise the border keeps its default square corners.
        if (this.FindResource("RadiusCard") is CornerRadius radius)
        {
            card.CornerRadius = radius;
        }

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
        };
        card.Child = grid;

        var info = new StackPanel { Spacing = 1 };
        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFFF1F5F9u),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.FontSizeProperty, title.GetResourceObservable("FontSizeCaption"));
        info.Children.Add(title);

        var subtitle = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF94A3B8u),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Bind(TextBlock.FontSizeProperty, subtitle.GetResourceObservable("FontSizeMeta"));
        info.Children.Add(subtitle);

        var description = new WordWrapTextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF94A3B8u),
            TextWrapping = TextWrapping.Wrap,
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Bind(TextBlock.FontSizeProperty, description.GetResourceObservable("FontSizeMeta"));
        info.Children.Add(description);

        var visibilityButton = new Button
        {
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4, 0, 2, 0),
        };
        visibilityButton.Classes.Add("neutral");
        Grid.SetColumn(visibilityButton, 1);
        visibilityButton.Bind(ToolTip.TipProperty, new Binding("VisibilityToolTip"));
        visibilityButton.Bind(Button.CommandProperty, new Binding("ToggleVisibilityCommand"));
        visibilityButton.Bind(Layoutable.WidthProperty, visibilityButton.GetResourceObservable("MinTouchTarget"));
        visibilityButton.Bind(Layoutable.HeightProperty, visibilityButton.GetResourceObservable("MinTouchTarget"));
        grid.Children.Add(visibilityButton);

        var iconPanel = new Panel();
        visibilityButton.Content = iconPanel;

        var eyeIcon = new LineIcon();
        // Icon geometry is looked up once at build time, unlike the sizes, which follow resource
        // changes through GetResourceObservable.
        eyeIcon.SetValue(LineIcon.DataProperty, this.FindResource("IconEye"));
        eyeIcon.Bind(LineIcon.SizeProperty, eyeIcon.GetResourceObservable("ToolbarIconSize"));
        // The two icons bind to IsVisible and its negation so exactly one shows at a time inside
        // the shared panel.
        eyeIcon.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
        iconPanel.Children.Add(eyeIcon);

        var eyeOffIcon = new LineIcon();
        eyeOffIcon.SetValue(LineIcon.DataProperty, this.FindResource("IconEyeOff"));
        eyeOffIcon.Bind(LineIcon.SizeProperty, eyeOffIcon.GetResourceObservable("ToolbarIconSize"));
        eyeOffIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsVisible"));
        iconPanel.Children.Add(eyeOffIcon);

        var closeButton = new Button
        {
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFFu),
        };
        closeButton.Classes.Add("neutral");
        Grid.SetColumn(closeButton, 2);
        ToolTip.SetTip(closeButton, "이 영상 닫기");
        closeButton.Bind(Button.CommandProperty, new Binding("CloseCommand"));
        closeButton.Bind(Layoutable.WidthProperty, closeButton.GetResourceObservable("MinTouchTarget"));
        closeButton.Bind(Layoutable.HeightProperty, closeButton.GetResourceObservable("MinTouchTarget"));
        grid.Children.Add(closeButton);

        var closeIcon = new LineIcon();
        closeIcon.SetValue(LineIcon.DataProperty, this.FindResource("IconClose"));
        closeIcon.Bind(LineIcon.SizeProperty, closeIcon.GetResourceObservable("ToolbarIconSize"));
        closeButton.Content = closeIcon;

        return card;
    }
}
