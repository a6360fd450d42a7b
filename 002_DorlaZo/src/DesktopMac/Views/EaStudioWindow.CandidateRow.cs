/*
 * Builds one row of a candidate list as a three-column Grid: a status dot coloured from IsOk, the
 * candidate's Name, and a borderless ✕ button wired to a remove command. Build resolves bindings
 * and static brushes through the supplied service provider. The DynamicSetters_54 helpers then
 * apply those resolved values according to their runtime kind, by unsetting, binding or assigning
 * them. The remove button takes RemoveItemCommand from the nearest ListBox's EaStudioViewModel and
 * binds its CommandParameter to the row's own DataContext, so the command receives the
 * EaCandidateItem shown in that row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Media;
using System.Windows.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using DorlaZo.DesktopMac.ViewModels;
namespace DorlaZo.DesktopMac.Views
{
    public partial class EaStudioWindow : global::Avalonia.Controls.Window
    {
        /// <summary>
        /// Holds no state of its own: each Build call creates a fresh set of controls for one row,
        /// and the nested setters are pure helpers.
        /// </summary>
        private class XamlClosure_53
        {
            /// <summary>
            /// Returns the root Grid. The children assume an EaCandidateItem DataContext, since
            /// their binding accessors cast the source to that type.
            /// </summary>
            public static global::System.Object Build(global::System.IServiceProvider prov)
            {
                var obj = new global::Avalonia.Controls.Grid();
                obj.ColumnDefinitions.Capacity = 3;
                obj.ColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(10, global::Avalonia.Controls.GridUnitType.Pixel)));
                obj.ColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)));
                // The Auto column ignores its 0 value and sizes to the button's desired width. On
                // a 200-pixel row with a 20-pixel button, the Name column gets 200 - 10 - 20 =
                // 170.
                obj.ColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)));
                var childObjects = obj.Children;
                var obj1 = new global::Avalonia.Controls.TextBlock();
                childObjects.Add(obj1);
                {
                    var obj2 = obj1;
                    global::Avalonia.Controls.Grid.SetColumn(obj2, 0);
                    // The dot glyph is fixed; the OkDot converter turns the IsOk boolean into its
                    // foreground.
                    obj2.Text = "●";
                    obj2.FontSize = 9;
                    obj2.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                    /* SetterValue = "{Binding IsOk, Converter={x:Static ...}}" */
                    obj2.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder()
                            .Property(
                                new ClrPropertyInfo(
                                    "IsOk",
                                    static target => ((global::DorlaZo.DesktopMac.ViewModels.EaStudioViewModel.EaCandidateItem)target).IsOk,
                                    null,
                                    typeof(bool)),
                                PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                            .Build())
                    { Converter = global::DorlaZo.DesktopMac.ViewModels.EaStudioConverters.OkDot }.ProvideValue(prov));
                }
                var id2 = childObjects;
                var obj3 = new global::Avalonia.Controls.TextBlock();
                id2.Add(obj3);
                {
                    var obj4 = obj3;
                    global::Avalonia.Controls.Grid.SetColumn(obj4, 1);
                    var obj5 = obj3;
                    /* SetterValue = "{Binding Name}" */
                    obj5.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder()
                            .Property(
                                new ClrPropertyInfo(
                                    "Name",
                                    static target => ((global::DorlaZo.DesktopMac.ViewModels.EaStudioViewModel.EaCandidateItem)target).Name,
                                    null,
                                    typeof(string)),
                                PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                            .Build())
                    .ProvideValue(prov));
                    obj4.FontSize = 12;
                    obj4.Margin = new global::Avalonia.Thickness(4, 0, 4, 0);
                    // The brush is resolved by key through the provider and then applied by
                    // DynamicSetter_1, which accepts a brush, a binding, null or the unset marker.
                    var objx27 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("TextPrimaryBrush");
                    var update7 = objx27.ProvideValue(prov);
                    DynamicSetters_54.DynamicSetter_1(obj4, update7);
                    obj4.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                }
                var id4 = childObjects;
                // This button sits inside the row, whose DataContext is the item, which is why its
                // command has to be fetched from an ancestor.
                var obj6 = new global::Avalonia.Controls.Button();
                id4.Add(obj6);
                {
                    var obj7 = obj6;
                    global::Avalonia.Controls.Grid.SetColumn(obj7, 2);
                    obj7.Content = "✕";
                    obj7.FontSize = 9;
                    obj7.Padding = new global::Avalonia.Thickness(4, 0, 4, 0);
                    // 0xFFFFFF is read as ARGB with a zero alpha byte, giving a transparent
                    // background; with zero border as well, the ✕ appears as plain text.
                    obj7.Background = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFFFFF);
                    obj7.BorderThickness = new global::Avalonia.Thickness(0, 0, 0, 0);
                    // Button is a TemplatedControl, so its Foreground is set through
                    // DynamicSetter_2, which targets TemplatedControl.ForegroundProperty rather
                    // than the TextBlock property.
                    var objx28 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("TextMutedBrush");
                    var update9 = objx28.ProvideValue(prov);
                    DynamicSetters_54.DynamicSetter_2(obj7, update9);
                    // RemoveItemCommand lives on the view model, not on the item. The path
                    // therefore climbs to the nearest ListBox, reads its DataContext and casts it
                    // to EaStudioViewModel before reading the command, and it only resolves when
                    // that cast fits.
                    var obj8 = obj6;
                    /* SetterValue = "{Binding $parent[ListBox].((vm:EaStudioViewModel)DataContext).RemoveItemCommand}" */
                    obj8.Bind(global::Avalonia.Controls.Button.CommandProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder()
                            .Ancestor(
                                typeof(global::Avalonia.Controls.ListBox), 0)
                            .Property(
                                (IPropertyInfo)global::Avalonia.StyledElement.DataContextProperty,
                                PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                            .TypeCast<global::DorlaZo.DesktopMac.ViewModels.EaStudioViewModel>()
                            .Property(
                                new ClrPropertyInfo(
                                    "RemoveItemCommand",
                                    static target => ((global::DorlaZo.DesktopMac.ViewModels.EaStudioViewModel)target).RemoveItemCommand,
                                    null,
                                    typeof(ICommand)),
                                PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                            .Build())
                    .ProvideValue(prov));
                    // An extension with no path binds to the DataContext itself, so
                    // CommandParameter follows the row's candidate item and the remove command
                    // receives that item.
                    var objx29 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
                    var update11 = objx29.ProvideValue(prov);
                    DynamicSetters_54.DynamicSetter_3(obj7, update11);
                }
                return obj;
            }

            /// <summary>
            /// Applies values whose kind is only known once the resource or binding has resolved.
            /// Each setter checks the runtime type in a fixed order and reacts to the first match.
            /// </summary>
            private class DynamicSetters_54
            {
                /// <summary>
                /// Order matters. The unset marker is checked first and written as UnsetValue at
                /// LocalValue priority, which clears any local foreground. An IBinding is attached
                /// live, and a brush or null is assigned directly. Anything else throws
                /// InvalidCastException.
                /// </summary>
                public static void DynamicSetter_1(global::Avalonia.Controls.TextBlock target, object? value)
                {
                    if (value is global::Avalonia.UnsetValueType)
                    {
                        ((global::Avalonia.AvaloniaObject)target).SetValue((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.ForegroundProperty, global::Avalonia.AvaloniaProperty.UnsetValue, BindingPriority.LocalValue);
                        return;
                    }
                    if (value is IBinding binding)
                    {
                        target.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, binding);
                        return;
                    }
                    if (value is global::Avalonia.Media.IBrush || value == null)
                    {
                        target.Foreground = (global::Avalonia.Media.IBrush?)value;
                        return;
                    }
                    throw new global::System.InvalidCastException();
                }

                /// <summary>
                /// Uses the same dispatch as DynamicSetter_1, but on
                /// TemplatedControl.ForegroundProperty, so it serves any templated control such as
                /// the remove Button. A value that is neither brush, binding, null nor unset throws
                /// InvalidCastException.
                /// </summary>
                public static void DynamicSetter_2(global::Avalonia.Controls.Primitives.TemplatedControl target, object? value)
                {
                    if (value is global::Avalonia.UnsetValueType)
                    {
                        ((global::Avalonia.AvaloniaObject)target).SetValue((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, global::Avalonia.AvaloniaProperty.UnsetValue, BindingPriority.LocalValue);
                        return;
                    }
                    if (value is IBinding binding)
                    {
                        target.Bind(global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, binding);
                        return;
                    }
                    if (value is global::Avalonia.Media.IBrush || value == null)
                    {
                        target.Foreground = (global::Avalonia.Media.IBrush?)value;
                        return;
                    }
                    throw new global::System.InvalidCastException();
                }

                /// <summary>
                /// A non-null extension is bound to CommandParameter so that it follows the
                /// DataContext. A null argument assigns null instead, which leaves the button with
                /// no parameter.
                /// </summary>
                public static void DynamicSetter_3(global::Avalonia.Controls.Button target, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension? binding)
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
