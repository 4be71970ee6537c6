#pragma warning disable 1591
#nullable enable annotations

using System;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Metadata;
using DorriRix.Views;

#nullable disable

namespace DorriRix.Views
{
    public sealed partial class MainView :
        global::Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_4
        {
            public static global::System.Object Build_6(global::System.IServiceProvider serviceProvider)
            {
                var __context = CreateContext(serviceProvider);
                __context.IntermediateRoot = new global::Avalonia.Controls.Border();
                var @____Bridge = __context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)@____Bridge).BeginInit();
                var @__that__six = (global::Avalonia.Controls.Border)@____Bridge;
                // Each PushParent must be matched by a PopParent before its parent is closed.
                // Resource and binding lookups done through the context walk this stack, so an
                // unbalanced push or pop makes later StaticResource and DynamicResource lookups
                // resolve against the wrong element.
                __context.PushParent(@__that__six);
                @__that__six.Background = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4280166715);
                @__that__six.BorderBrush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281549141);
                @__that__six.BorderThickness = new global::Avalonia.Thickness(1, 1, 1, 1);
                {
                    // ProvideTargetProperty is set only for the duration of a single ProvideValue
                    // call and is cleared right after. Leaving it set would let the next extension
                    // see a stale target property.
                    __context.ProvideTargetProperty = global::Avalonia.Controls.Border.CornerRadiusProperty;
                    // StaticResource is resolved once, at build time. A missing RadiusCard key
                    // fails while the row is being built, not later when the theme changes.
                    var @__value__seven = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("RadiusCard").ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    CompiledAvaloniaXaml.XamlDynamicSetters.bmm(@__that__six, @__value__seven);
                };
                @__that__six.Padding = new global::Avalonia.Thickness(8, 6, 8, 6);
                @__that__six.Margin = new global::Avalonia.Thickness(0, 0, 0, 4);
                var @__that__eight = @__that__six;
                var @__that__nine = new global::Avalonia.Controls.Grid();
                var @____Bridge__ack = @__that__nine;
                @____Bridge__ack.BeginInit();
                // The Grid becomes the Border's child before its own init finishes. The Border
                // therefore holds a single element, and all row content lives inside this Grid.
                @__that__eight.Child = @__that__nine;
                var @__that__ten = @____Bridge__ack;
                var @__that__eleven = @__that__ten;
                __context.PushParent(@__that__eleven);
                var @__that__fifteen = @__that__eleven;
                var @__that__sixteen = @__that__eleven;
                // There are three columns. Column 0 takes the remaining width with a star size and
                // holds the text stack. Columns 1 and 2 size to their content and hold the two
                // square action buttons, so long text wraps or trims instead of pushing the
                // buttons out of view.
                var @__that__seventeen = new global::Avalonia.Controls.ColumnDefinitions();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)@__that__seventeen).Capacity = 3;
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)@__that__seventeen).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)));
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)@__that__seventeen).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)));
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)@__that__seventeen).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)));
                @__that__sixteen.ColumnDefinitions = @__that__seventeen;
                var @__that__twentyone = ((global::Avalonia.Controls.Panel)@__that__fifteen).Children;
                var @__that__twentytwo = new global::Avalonia.Controls.StackPanel();
                var @____Bridge__h = @__that__twentytwo;
                @____Bridge__h.BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)@__that__twentyone).Add(@__that__twentytwo);
                var @__that__twentythree = @____Bridge__h;
                var @__that__twentyfour = @__that__twentythree;
                __context.PushParent(@__that__twentyfour);
                global::Avalonia.Controls.Grid.SetColumn(@__that__twentyfour, 0);
                // The spacing of 1 keeps the name, the coordinate line and the detail line
                // visually grouped.
                @__that__twentyfour.Spacing = 1;
                var @__that__twentyfive = @__that__twentyfour;
                var @__that__twentysix = @__that__twentyfour;
                var @__that__twentyeight = ((global::Avalonia.Controls.Panel)@__that__twentyfour).Children;
                var @__that__twentynine = new global::Avalonia.Controls.TextBlock();
                var @____Bridge__m = @__that__twentynine;
                @____Bridge__m.BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)@__that__twentyeight).Add(@__that__twentynine);
                var @__that__thirty = @____Bridge__m;
                var @__that__thirtyone = @__that__thirty;
                __context.PushParent(@__that__thirtyone);
                var @__that__thirtytwo = @__that__thirtyone;
                var @__that__thirtythree = @__that__thirtyone;
                {
                    __context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                    var @__value__thirtyfive = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bci(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    @__that__thirtythree.Bind(global::Avalonia.Controls.TextBlock.TextProperty, @__value__thirtyfive);
                };
                @__that__thirtytwo.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
                var @__that__thirtysix = @__that__thirtytwo;
                var @__that__thirtyseven = @__that__thirtysix;
                {
                    __context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.FontSizeProperty;
                    // DynamicResource re-resolves when the resource changes, so the caption size
                    // follows theme or scale updates without rebuilding the row.
                    var @__value__thirtynine = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FontSizeCaption").ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    @__that__thirtyseven.Bind(global::Avalonia.Controls.TextBlock.FontSizeProperty, @__value__thirtynine);
                };
                @__that__thirtysix.Foreground = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294047225);
                __context.PopParent();
                @____Bridge__m.EndInit();
                var @__that__children__p = ((global::Avalonia.Controls.Panel)@__that__twentyfive).Children;
                var @__that__button__p = new global::Avalonia.Controls.Button();
                var @____Bridge__p = @__that__button__p;
                @____Bridge__p.BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)@__that__children__p).Add(@__that__button__p);
                var @__that__button__s = @____Bridge__p;
                __context.PushParent(@__that__button__s);
                var @__that__button__bob = @__that__button__s;
                {
                    __context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
                    // The command is taken from the nearest ItemsControl's DataContext cast to
                    // MainViewModel, not from this row's own item. If the list is hosted without
                    // an ItemsControl ancestor whose DataContext is a MainViewModel, the binding
                    // yields no command and the coordinate button does nothing.
                    var @__value__command = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.ItemsControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)global::Avalonia.StyledElement.DataContextProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<global::DorriRix.ViewModels.MainViewModel>().Property(CompiledAvaloniaXaml.XamlIlHelpers.bck(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    @__that__button__bob.Bind(global::Avalonia.Controls.Button.CommandProperty, @__value__command);
                };
                {
                    __context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandParameterProperty;
                    // The parameter binds to a property of the row item itself, so the command
                    // receives the tapped point. The same path is used for all three buttons in
                    // the row, so each command acts on the point shown in that row.
                    var @__value__parameter = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bcn(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    CompiledAvaloniaXaml.XamlDynamicSetters.bms(@__that__button__bob, @__value__parameter);
                };
                // The tooltip hints that tapping the coordinate line opens its correction.
                global::Avalonia.Controls.ToolTip.SetTip(@__that__button__bob, "눌러서 좌표 고치기");
                // This brush together with zero border thickness makes the button read as plain
                // underlined text while it stays clickable across the full stretched width.
                @__that__button__bob.Background = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215);
                @__that__button__bob.BorderThickness = new global::Avalonia.Thickness(0, 0, 0, 0);
                @__that__button__bob.Padding = new global::Avalonia.Thickness(0, 2, 0, 2);
                @__that__button__bob.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch;
                @__that__button__bob.HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
                var @__that__thirtyeight = @__that__button__bob;
                // Content is a WordWrapTextBlock, not a plain TextBlock. It is bound to the same
                // TextProperty slot and given TextWrapping.Wrap, so long coordinate strings break
                // across lines inside the button.
                var @__that__thirtynine = new global::DorriRix.Views.WordWrapTextBlock();
                var @____Bridge__w = @__that__thirtynine;
                @____Bridge__w.BeginInit();
                @__that__thirtyeight.Content = @__that__thirtynine;
                var @__that__forty = @____Bridge__w;
                var @__that__fortyone = @__that__forty;
                __context.PushParent(@__that__fortyone);
                var @__that__fortytwo = @__that__fortyone;
                var @__that__fortythree = @__that__fortyone;
                {
                    __context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                    var @__value__fortyfive = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bcp(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    @__that__fortythree.Bind(global::Avalonia.Controls.TextBlock.TextProperty, @__value__fortyfive);
                };
                var @__that__fortysix = @__that__fortytwo;
                var @__that__fortyseven = @__that__fortysix;
                {
                    __context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.FontSizeProperty;
                    var @__value__fortynine = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FontSizeMeta").ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    @__that__fortyseven.Bind(global::Avalonia.Controls.TextBlock.FontSizeProperty, @__value__fortynine);
                };
                @__that__fortysix.Foreground = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4293060848);
                // The underline is the only visual cue that the coordinate line is tappable.
                @__that__fortysix.TextDecorations = global::Avalonia.Media.TextDecorations.Underline;
                @__that__fortysix.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
                __context.PopParent();
                @____Bridge__w.EndInit();
                __context.PopParent();
                @____Bridge__p.EndInit();
                var @__that__fiftyone = ((global::Avalonia.Controls.Panel)@__that__twentyfive).Children;
                var @__that__fiftytwo = new global::Avalonia.Controls.TextBlock();
                var @____Bridge__y = @__that__fiftytwo;
                @____Bridge__y.BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)@__that__fiftyone).Add(@__that__fiftytwo);
                var @__that__fiftythree = @____Bridge__y;
                // This reuses the local variable for the detail TextBlock. The earlier name
                // TextBlock is already popped and ended, so nothing still refers to it.
                @__that__thirtyone = @__that__fiftythree;
                __context.PushParent(@__that__thirtyone);
                var @__that__fiftyfour = @__that__thirtyone;
                var @__that__fiftyfive = @__that__thirtyone;
                {
                    __context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                    var @__value__fiftyseven = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bcr(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    @__that__fiftyfive.Bind(global::Avalonia.Controls.TextBlock.TextProperty, @__value__fiftyseven);
                };
                var @__that__fiftyeight = @__that__fiftyfour;
                var @__that__fiftynine = @__that__fiftyeight;
                {
                    __context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.FontSizeProperty;
                    var @__value__sixtyone = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FontSizeMeta").ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    @__that__fiftynine.Bind(global::Avalonia.Controls.TextBlock.FontSizeProperty, @__value__sixtyone);
                };
                @__that__fiftyeight.Foreground = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4287931320);
                // The detail line is trimmed with an ellipsis rather than wrapped. Only the
                // coordinate line grows vertically.
                @__that__fiftyeight.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
                __context.PopParent();
                @____Bridge__y.EndInit();
                __context.PopParent();
                @____Bridge__h.EndInit();
                var @__that__sixtytwo = ((global::Avalonia.Controls.Panel)@__that__fifteen).Children;
                var @__that__sixtythree = new global::Avalonia.Controls.Button();
                var @____Bridge__as = @__that__sixtythree;
                @____Bridge__as.BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)@__that__sixtytwo).Add(@__that__sixtythree);
                var @__that__sixtyfour = @____Bridge__as;
                // Reuse of the button variable is safe because the coordinate button's EndInit has
                // already run.
                @__that__button__s = @__that__sixtyfour;
                __context.PushParent(@__that__button__s);
                var @__that__sixtyfive = @__that__button__s;
                var @__that__sixtysix = @__that__button__s;
                ((global::Avalonia.StyledElement)@__that__sixtysix).Classes.Add("primary");
                global::Avalonia.Controls.Grid.SetColumn(@__that__sixtysix, 1);
                // The tooltip names the navigate action.
                global::Avalonia.Controls.ToolTip.SetTip(@__that__sixtysix, "이 점으로 안내");
                var @__that__sixtyseven = @__that__sixtysix;
                var @__that__sixtyeight = @__that__sixtysix;
                {
                    __context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
                    // Like the coordinate button, this resolves its command through the
                    // ItemsControl ancestor and the MainViewModel cast. The row template keeps no
                    // reference to the view model of its own.
                    var @__value__sixtyone = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.ItemsControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)global::Avalonia.StyledElement.DataContextProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<global::DorriRix.ViewModels.MainViewModel>().Property(CompiledAvaloniaXaml.XamlIlHelpers.bct(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    @__that__sixtyeight.Bind(global::Avalonia.Controls.Button.CommandProperty, @__value__sixtyone);
                };
                {
                    __context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandParameterProperty;
                    var @__value__seventy = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bcn(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    CompiledAvaloniaXaml.XamlDynamicSetters.bms(@__that__sixtyseven, @__value__seventy);
                };
                {
                    __context.ProvideTargetProperty = global::Avalonia.Layout.Layoutable.WidthProperty;
                    // Width and height both come from MinTouchTarget, so each action button stays
                    // a square of at least that size and updates with the resource.
                    var @__value__seventy = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MinTouchTarget").ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    @__that__sixtyseven.Bind(global::Avalonia.Layout.Layoutable.WidthProperty, @__value__seventy);
                };
                {
                    __context.ProvideTargetProperty = global::Avalonia.Layout.Layoutable.HeightProperty;
                    var @__value__seventy = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MinTouchTarget").ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    @__that__sixtyseven.Bind(global::Avalonia.Layout.Layoutable.HeightProperty, @__value__seventy);
                };
                @__that__sixtyfive.Padding = new global::Avalonia.Thickness(0, 0, 0, 0);
                @__that__sixtyfive.HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
                @__that__sixtyfive.VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                @__that__sixtyfive.Foreground = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295);
                // The asymmetric margin puts more space between the text column and the navigate
                // button than between the two action buttons.
                @__that__sixtyfive.Margin = new global::Avalonia.Thickness(4, 0, 2, 0);
                var @__that__seventytwo = @__that__sixtyfive;
                // A LineIcon is the only content of this button. Its geometry comes from a static
                // resource and its size from a dynamic one.
                var @__that__seventythree = new global::DorriRix.Views.LineIcon();
                var @____Bridge__ct = @__that__seventythree;
                @____Bridge__ct.BeginInit();
                @__that__seventytwo.Content = @__that__seventythree;
                var @__that__seventyfour = @____Bridge__ct;
                var @__that__seventyfive = @__that__seventyfour;
                __context.PushParent(@__that__seventyfive);
                var @__that__seventysix = @__that__seventyfive;
                var @__that__seventyseven = @__that__seventyfive;
                {
                    __context.ProvideTargetProperty = global::DorriRix.Views.LineIcon.DataProperty;
                    // IconGo is resolved statically, so a missing key fails while the row is being
                    // built.
                    var @__value__seventynine = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("IconGo").ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    CompiledAvaloniaXaml.XamlDynamicSetters.bmo(@__that__seventyseven, @__value__seventynine);
                };
                {
                    __context.ProvideTargetProperty = global::DorriRix.Views.LineIcon.SizeProperty;
                    // ToolbarIconSize is dynamic, so the icon size follows resource changes.
                    var @__value__eighty = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ToolbarIconSize").ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    @__that__seventysix.Bind(global::DorriRix.Views.LineIcon.SizeProperty, @__value__eighty);
                };
                __context.PopParent();
                @____Bridge__ct.EndInit();
                __context.PopParent();
                @____Bridge__as.EndInit();
                var @__that__eightyone = ((global::Avalonia.Controls.Panel)@__that__fifteen).Children;
                var @__that__eightytwo = new global::Avalonia.Controls.Button();
                var @____Bridge__do = @__that__eightytwo;
                @____Bridge__do.BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)@__that__eightyone).Add(@__that__eightytwo);
                var @__that__eightythree = @____Bridge__do;
                @__that__button__s = @__that__eightythree;
                __context.PushParent(@__that__button__s);
                var @__that__eightyfour = @__that__button__s;
                var @__that__eightyfive = @__that__button__s;
                ((global::Avalonia.StyledElement)@__that__eightyfive).Classes.Add("danger");
                global::Avalonia.Controls.Grid.SetColumn(@__that__eightyfive, 2);
                // The tooltip names the delete action.
                global::Avalonia.Controls.ToolTip.SetTip(@__that__eightyfive, "이 점 지우기");
                var @__that__eightysix = @__that__eightyfive;
                var @__that__eightyseven = @__that__eightyfive;
                {
                    __context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
                    // This is the third command on the same MainViewModel. Its parameter, bound
                    // below, is the row item, which is the point to remove.
                    var @__value__eightynine = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.ItemsControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)global::Avalonia.StyledElement.DataContextProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<global::DorriRix.ViewModels.MainViewModel>().Property(CompiledAvaloniaXaml.XamlIlHelpers.bcv(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    @__that__eightyseven.Bind(global::Avalonia.Controls.Button.CommandProperty, @__value__eightynine);
                };
                {
                    __context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandParameterProperty;
                    var @__value__ninety = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bcn(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    CompiledAvaloniaXaml.XamlDynamicSetters.bms(@__that__eightysix, @__value__ninety);
                };
                {
                    __context.ProvideTargetProperty = global::Avalonia.Layout.Layoutable.WidthProperty;
                    var @__value__ninety = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MinTouchTarget").ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    @__that__eightysix.Bind(global::Avalonia.Layout.Layoutable.WidthProperty, @__value__ninety);
                };
                {
                    __context.ProvideTargetProperty = global::Avalonia.Layout.Layoutable.HeightProperty;
                    var @__value__ninety = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MinTouchTarget").ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    @__that__eightysix.Bind(global::Avalonia.Layout.Layoutable.HeightProperty, @__value__ninety);
                };
                @__that__eightyfour.Padding = new global::Avalonia.Thickness(0, 0, 0, 0);
                @__that__eightyfour.HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
                @__that__eightyfour.VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                @__that__eightyfour.Foreground = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295);
                var @__that__ninetytwo = @__that__eightyfour;
                var @__that__ninetythree = new global::DorriRix.Views.LineIcon();
                var @____Bridge__ex = @__that__ninetythree;
                @____Bridge__ex.BeginInit();
                @__that__ninetytwo.Content = @__that__ninetythree;
                var @__that__ninetyfour = @____Bridge__ex;
                // This reuses the icon variable. The navigate icon was already ended above.
                @__that__seventyfour = @__that__ninetyfour;
                __context.PushParent(@__that__seventyfour);
                var @__that__ninetyfive = @__that__seventyfour;
                var @__that__ninetysix = @__that__seventyfour;
                {
                    __context.ProvideTargetProperty = global::DorriRix.Views.LineIcon.DataProperty;
                    // IconClose is the glyph shown on the delete button.
                    var @__value__ninetyeight = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("IconClose").ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    CompiledAvaloniaXaml.XamlDynamicSetters.bmo(@__that__ninetysix, @__value__ninetyeight);
                };
                {
                    __context.ProvideTargetProperty = global::DorriRix.Views.LineIcon.SizeProperty;
                    var @__value__ninetynine = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ToolbarIconSize").ProvideValue(__context);
                    __context.ProvideTargetProperty = null;
                    @__that__ninetyfive.Bind(global::DorriRix.Views.LineIcon.SizeProperty, @__value__ninetynine);
                };
                __context.PopParent();
                @____Bridge__ex.EndInit();
                __context.PopParent();
                @____Bridge__do.EndInit();
                // This pops the Grid. Only the root Border stays pushed until the final PopParent.
                __context.PopParent();
                @____Bridge__ack.EndInit();
                __context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)@____Bridge).EndInit();
                // The Border is returned as the root of one templated row, and a new tree is built
                // on each call.
                return (object)@__that__six;
            }
        }
    }
}
