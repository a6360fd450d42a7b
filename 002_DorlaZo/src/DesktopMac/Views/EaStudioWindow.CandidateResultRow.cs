/*
 * Builds one clickable result row for a candidate list. The row is a borderless, full-width Button
 * whose content is a three-column Grid: a ✕ glyph coloured from DisplayResult, the ID shown as "L"
 * plus its value, and a wrapping Summary. Build uses the XAML service provider it is given for
 * every binding, static resource lookup and base URI, so it needs the provider of the template
 * being instantiated. The button's Command comes from the enclosing ListBox's EaStudioViewModel,
 * and its CommandParameter comes from the row's own data context, so a click hands that
 * EaCandidateItem to SelectItemCommand.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core;
using Avalonia.Media;
using System.Windows.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using DorlaZo.DesktopMac.ViewModels;
namespace DorlaZo.DesktopMac.Views
{
    public partial class EaStudioWindow : global::Avalonia.Controls.Window
    {
        private partial class XamlClosure_55
        {
            /// <summary>
            /// Returns the root Button of a single row. The row's DataContext is expected to be an
            /// EaCandidateItem, because every child binding casts its source to that type before
            /// reading DisplayResult, ID or Summary.
            /// </summary>
            public static global::System.Object Build(global::System.IServiceProvider prov)
            {
                var obj = new global::Avalonia.Controls.Button();
                // Stretching the button while left-aligning its content makes the whole row width
                // clickable, while the Grid starts at the left edge.
                obj.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch;
                obj.HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
                // The uint is read as ARGB, so 0xFFFFFF has a zero alpha byte and the brush is
                // fully transparent; with zero border thickness as well, the button shows no
                // chrome of its own.
                obj.Background = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFFFFF);
                obj.BorderThickness = new global::Avalonia.Thickness(0, 0, 0, 0);
                // Padding takes 8 horizontal pixels: on a 300-pixel row the Grid gets 292, and
                // after the fixed 18 + 54 columns the Summary column keeps 220.
                obj.Padding = new global::Avalonia.Thickness(4, 2, 4, 2);
                // The row's own DataContext is the candidate item, so the command is found by
                // walking up to the nearest ListBox and reading SelectItemCommand from its
                // DataContext. The path only reaches the command when that DataContext is an
                // EaStudioViewModel.
                obj.Bind(global::Avalonia.Controls.Button.CommandProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder()
                        .Ancestor(
                            typeof(global::Avalonia.Controls.ListBox), 0)
                        .Property(
                            (IPropertyInfo)global::Avalonia.StyledElement.DataContextProperty,
                            PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                        .TypeCast<global::DorlaZo.DesktopMac.ViewModels.EaStudioViewModel>()
                        .Property(
                            new ClrPropertyInfo(
                                "SelectItemCommand",
                                static target => ((global::DorlaZo.DesktopMac.ViewModels.EaStudioViewModel)target).SelectItemCommand,
                                null,
                                typeof(ICommand)),
                            PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build())
                .ProvideValue(prov));
                // A CompiledBindingExtension with no path binds to the current DataContext itself,
                // so CommandParameter tracks the row's item and the command receives the candidate
                // whose row was clicked.
                var objx41 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
                DynamicSetters_56.DynamicSetter_1(obj, objx41.ProvideValue(prov));
                var obj1 = new global::Avalonia.Controls.Grid();
                obj.Content = obj1;
                {
                    var parent = obj1;
                    // Sizing the collection for the three definitions added just below means it
                    // does not have to grow while they are added.
                    parent.ColumnDefinitions.Capacity = 3;
                    parent.ColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(18, global::Avalonia.Controls.GridUnitType.Pixel)));
                    parent.ColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(54, global::Avalonia.Controls.GridUnitType.Pixel)));
                    // The star column takes whatever width the two fixed columns leave, so the
                    // Summary is laid out in the remaining space rather than setting the row's
                    // width.
                    parent.ColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)));
                    var childObjects = parent.Children;
                    var obj2 = new global::Avalonia.Controls.TextBlock();
                    childObjects.Add(obj2);
                    {
                        var obj3 = obj2;
                        global::Avalonia.Controls.Grid.SetColumn(obj3, 0);
                        // The glyph is fixed; only its colour varies, through the Severity
                        // converter applied to the DisplayResult string.
                        obj3.Text = "✕";
                        obj3.FontSize = 10;
                        var obj4 = obj2;
                        /* SetterValue = "{Binding DisplayResult, Converter={x:Static ...}}" */
                        obj4.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder()
                                .Property(
                                    new ClrPropertyInfo(
                                        "DisplayResult",
                                        static target => ((global::DorlaZo.DesktopMac.ViewModels.EaStudioViewModel.EaCandidateItem)target).DisplayResult,
                                        null,
                                        typeof(string)),
                                    PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build())
                        { Converter = global::DorlaZo.DesktopMac.ViewModels.EaStudioConverters.Severity }.ProvideValue(prov));
                    }
                    var id3 = childObjects;
                    var obj5 = new global::Avalonia.Controls.TextBlock();
                    id3.Add(obj5);
                    {
                        var obj6 = obj5;
                        global::Avalonia.Controls.Grid.SetColumn(obj6, 1);
                        // The font string is a comma-separated list, so Consolas serves where
                        // Menlo is unavailable. The base URI comes from the provider's IUriContext
                        // and is null when the provider has none.
                        obj6.FontFamily = new global::Avalonia.Media.FontFamily((prov?.GetService(typeof(IUriContext)) as IUriContext)?.BaseUri, "Menlo,Consolas");
                        obj6.FontSize = 10;
                        // The muted brush is looked up by key through the provider, and the
                        // resolved value is passed, together with the TextBlock, to
                        // DynamicSetter_2.
                        var objx42 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("TextMutedBrush");
                        var update5 = objx42.ProvideValue(prov);
                        DynamicSetters_56.DynamicSetter_2(obj6, update5);
                        // StringFormat prefixes the ID: an ID of "42" displays as "L42".
                        var obj7 = obj5;
                        /* SetterValue = "{Binding ID, StringFormat='L{0}'}" */
                        obj7.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder()
                                .Property(
                                    new ClrPropertyInfo(
                                        "ID",
                                        static target => ((global::DorlaZo.DesktopMac.ViewModels.EaStudioViewModel.EaCandidateItem)target).ID,
                                        null,
                                        typeof(string)),
                                    PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build())
                        { StringFormat = "L{0}" }.ProvideValue(prov));
                    }
                    var id5 = childObjects;
                    var obj8 = new global::Avalonia.Controls.TextBlock();
                    id5.Add(obj8);
                    {
                        var obj9 = obj8;
                        global::Avalonia.Controls.Grid.SetColumn(obj9, 2);
                        // With wrapping on, a long summary breaks onto more lines and grows the
                        // row's height instead of running past the star column's width.
                        obj9.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
                        obj9.FontSize = 11;
                        var objx43 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("TextPrimaryBrush");
                        var update7 = objx43.ProvideValue(prov);
                        DynamicSetters_56.DynamicSetter_2(obj9, update7);
                        var obj10 = obj8;
                        /* SetterValue = "{Binding Summary}" */
                        obj10.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder()
                                .Property(
                                    new ClrPropertyInfo(
                                        "Summary",
                                        static target => ((global::DorlaZo.DesktopMac.ViewModels.EaStudioViewModel.EaCandidateItem)target).Summary,
                                        null,
                                        typeof(string)),
                                    PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build())
                        .ProvideValue(prov));
                    }
                }
                // The button is the row's root, so its padding, transparency and command apply to
                // the whole row.
                return obj;
            }
            private partial class DynamicSetters_56
            {
                /// <summary>
                /// A non-null extension becomes a live binding on CommandParameter. A null argument
                /// falls through and assigns null, which leaves the button with no parameter.
                /// </summary>
                public static void DynamicSetter_1(global::Avalonia.Controls.Button target, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension? binding)
                {
                    if (binding != null)
                    {
                        target.Bind(global::Avalonia.Controls.Button.CommandParameterProperty, binding);
                        return;
                    }
                    target.CommandParameter = binding;
                }
            }
        }
    }
}
