/*
 * Builds one quote row: a Border that carries a context menu, wrapping a four-column Grid of text
 * cells. Each cell's values come from bindings to the row's data item. Every element is pushed
 * onto the context's parent stack while its bindings and resources are provided, and popped before
 * its EndInit, so markup extensions can resolve against the element being built. Menu commands
 * come from the enclosing Window's MainViewModel, and each command parameter comes from the row
 * item.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;
using DorlaZo.DesktopMac.Localization;
using DorlaZo.DesktopMac.ViewModels;

namespace DorlaZo.DesktopMac.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_116
    {
        /// <summary>
        /// Returns the root Border. The MainWindow root object is only attached when the service
        /// provider supplies an IRootObjectProvider; a null provider leaves RootObject unset.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            var context = new XamlIlContext.Context<MainWindow>(serviceProvider, new object[] { CompiledAvaloniaXaml.oi.pd.Singleton }, "avares://ZigZagTrader/Views/MainWindow.axaml");
            if (serviceProvider?.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider rootObjectProvider)
            {
                context.RootObject = (MainWindow)rootObjectProvider.RootObject;
            }

            var border = new Border();
            // IntermediateRoot is set before any children exist, so extensions provided further
            // down can reach the row's root.
            context.IntermediateRoot = border;
            ((ISupportInitialize)border).BeginInit();
            context.PushParent(border);
            // A fully transparent brush, unlike no brush, makes the whole padded area
            // hit-testable, so a right-click anywhere on the row opens the menu.
            border.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            border.Padding = new Thickness(0, 0, 0, 0);

            var contextMenu = new ContextMenu();
            ((ISupportInitialize)contextMenu).BeginInit();
            // The menu is attached and pushed as parent before its items are built, so each item's
            // providers see the menu in the parent stack.
            border.ContextMenu = contextMenu;
            context.PushParent(contextMenu);
            // Call order is the visual order: one item, a separator, two items, a separator, then
            // one item.
            AddMenuItem(context, contextMenu, XamlIlHelpers.egl(), XamlIlHelpers.egn());
            AddSeparator(contextMenu);
            AddMenuItem(context, contextMenu, XamlIlHelpers.egs(), XamlIlHelpers.egu());
            AddMenuItem(context, contextMenu, XamlIlHelpers.egw(), XamlIlHelpers.egy());
            AddSeparator(contextMenu);
            AddMenuItem(context, contextMenu, XamlIlHelpers.eha(), XamlIlHelpers.ehc());
            context.PopParent();
            ((ISupportInitialize)contextMenu).EndInit();

            var grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            border.Child = grid;
            context.PushParent(grid);
            // The star column takes whatever width the three fixed columns leave. For example, a
            // 400 px row leaves 400 - 78 - 78 - 42 = 202 px for the label.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(78, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(78, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(42, GridUnitType.Pixel))
            };
            grid.Margin = new Thickness(0, 2, 0, 2);

            TextBlock labelText = BeginCell(context, grid, 0);
            // The label binds the same item property that every menu item sends as its command
            // parameter.
            Bind(labelText, TextBlock.TextProperty, Provide(context, ItemBinding(XamlIlHelpers.egq()), TextBlock.TextProperty));
            labelText.FontSize = 11;
            labelText.FontWeight = Avalonia.Media.FontWeight.Bold;
            DynamicSetters_117.DynamicSetter_3(labelText, ProvideResource(context, "TextPrimaryBrush", TextBlock.ForegroundProperty));
            labelText.Margin = new Thickness(8, 0, 0, 0);
            labelText.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            EndCell(context, labelText);

            AddPriceCell(context, grid, 1, XamlIlHelpers.ehf(), XamlIlHelpers.ehi(), "SellBrush");
            AddPriceCell(context, grid, 2, XamlIlHelpers.ehl(), XamlIlHelpers.eho(), "BuyBrush");

            TextBlock detailText = BeginCell(context, grid, 3);
            CompiledBindingExtension detailBinding = ItemBinding(XamlIlHelpers.ehr());
            // "F1" shows one decimal place, so 2.46 is displayed as "2.5".
            detailBinding.StringFormat = "F1";
            Bind(detailText, TextBlock.TextProperty, Provide(context, detailBinding, TextBlock.TextProperty));
            DynamicSetters_117.DynamicSetter_5(detailText, ProvideResource(context, "MonoFont", TextBlock.FontFamilyProperty));
            detailText.FontSize = 10;
            DynamicSetters_117.DynamicSetter_3(detailText, ProvideResource(context, "TextMutedBrush", TextBlock.ForegroundProperty));
            detailText.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
            detailText.Margin = new Thickness(0, 0, 6, 0);
            detailText.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            EndCell(context, detailText);

            // Pops happen in reverse push order, grid before border, so the parent stack is left
            // as Build found it.
            context.PopParent();
            ((ISupportInitialize)grid).EndInit();
            context.PopParent();
            ((ISupportInitialize)border).EndInit();
            return border;
        }

        /// <summary>
        /// Each item gets its header from Loc.Instance, its command from the window's view model,
        /// and its parameter from the row item. Push and pop bracket all three providers.
        /// </summary>
        private static void AddMenuItem(XamlIlContext.Context<MainWindow> context, ContextMenu menu, IPropertyInfo header, IPropertyInfo command)
        {
            var item = new MenuItem();
            ((ISupportInitialize)item).BeginInit();
            menu.Items.Add(item);
            context.PushParent(item);
            DynamicSetters_117.DynamicSetter_1(item, Provide(context, LocalizedBinding(header), HeaderedSelectingItemsControl.HeaderProperty));
            Bind(item, MenuItem.CommandProperty, Provide(context, WindowCommandBinding(command), MenuItem.CommandProperty));
            DynamicSetters_117.DynamicSetter_2(item, Provide(context, ItemBinding(XamlIlHelpers.egq()), MenuItem.CommandParameterProperty));
            context.PopParent();
            ((ISupportInitialize)item).EndInit();
        }

        /// <summary>
        /// A separator has no bindings, so it is added without being pushed as a parent.
        /// </summary>
        private static void AddSeparator(ContextMenu menu)
        {
            var separator = new Separator();
            ((ISupportInitialize)separator).BeginInit();
            menu.Items.Add(separator);
            ((ISupportInitialize)separator).EndInit();
        }

        /// <summary>
        /// Columns 1 and 2 differ only in their price and direction properties and the foreground
        /// resource key. "F5" formats 1.234567 as "1.23457".
        /// </summary>
        private static void AddPriceCell(XamlIlContext.Context<MainWindow> context, Grid grid, int column, IPropertyInfo price, IPropertyInfo direction, string brushKey)
        {
            TextBlock priceText = BeginCell(context, grid, column);
            CompiledBindingExtension priceBinding = ItemBinding(price);
            priceBinding.StringFormat = "F5";
            Bind(priceText, TextBlock.TextProperty, Provide(context, priceBinding, TextBlock.TextProperty));
            // Tag carries the raw direction value, while the two class bindings below turn the
            // same value into style classes.
            DynamicSetters_117.DynamicSetter_4(priceText, Provide(context, ItemBinding(direction), Control.TagProperty));
            DynamicSetters_117.DynamicSetter_5(priceText, ProvideResource(context, "MonoFont", TextBlock.FontFamilyProperty));
            priceText.FontSize = 11;
            priceText.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
            priceText.Margin = new Thickness(0, 0, 8, 0);
            priceText.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            // The resource is resolved once here, so later replacement of the resource does not
            // recolour the cell.
            DynamicSetters_117.DynamicSetter_3(priceText, ProvideResource(context, brushKey, TextBlock.ForegroundProperty));
            // Two separate class bindings read the same direction property. Each class is present
            // only while its own converter yields true, so the converters decide whether neither
            // class or one class is set.
            BindFlashClass(context, priceText, direction, global::Converters.IntEqOne, "flash-up");
            BindFlashClass(context, priceText, direction, global::Converters.IntEqMinusOne, "flash-down");
            EndCell(context, priceText);
        }

        /// <summary>
        /// Builds a fresh binding on each call because each class needs its own converter. The
        /// target is named "class:" plus the class name instead of an AvaloniaProperty.
        /// </summary>
        private static void BindFlashClass(XamlIlContext.Context<MainWindow> context, TextBlock text, IPropertyInfo direction, IValueConverter converter, string className)
        {
            CompiledBindingExtension binding = ItemBinding(direction);
            binding.Converter = converter;
            StyledElementExtensions.BindClass(text, className, Provide(context, binding, "class:" + className), null);
        }

        /// <summary>
        /// Must be paired with EndCell, which pops the parent and ends initialization. Every
        /// property setter and binding for the cell goes between the two calls.
        /// </summary>
        private static TextBlock BeginCell(XamlIlContext.Context<MainWindow> context, Grid grid, int column)
        {
            var text = new TextBlock();
            ((ISupportInitialize)text).BeginInit();
            grid.Children.Add(text);
            context.PushParent(text);
            Grid.SetColumn(text, column);
            return text;
        }

        private static void EndCell(XamlIlContext.Context<MainWindow> context, TextBlock text)
        {
            context.PopParent();
            ((ISupportInitialize)text).EndInit();
        }

        /// <summary>
        /// The path is relative to the element's DataContext, which is the row item. The INPC
        /// accessor lets the text refresh when the item raises PropertyChanged.
        /// </summary>
        private static CompiledBindingExtension ItemBinding(IPropertyInfo property)
        {
            return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
        }

        private static CompiledBindingExtension LocalizedBinding(IPropertyInfo property)
        {
            CompiledBindingExtension binding = ItemBinding(property);
            // Setting Source makes the header read from Loc.Instance instead of the row item.
            binding.Source = Loc.Instance;
            return binding;
        }

        /// <summary>
        /// Path: nearest Window ancestor (level 0), then its DataContext, cast to MainViewModel,
        /// then the command property. This lets a row inside a template reach window-level
        /// commands.
        /// </summary>
        private static CompiledBindingExtension WindowCommandBinding(IPropertyInfo command)
        {
            return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Ancestor(typeof(Window), 0)
                .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<MainViewModel>()
                .Property(command, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
        }

        private static CompiledBindingExtension Provide(XamlIlContext.Context<MainWindow> context, CompiledBindingExtension binding, object targetProperty)
        {
            // The target property is set only for the duration of ProvideValue and cleared
            // afterwards, so the next extension never sees a stale target.
            context.ProvideTargetProperty = targetProperty;
            CompiledBindingExtension value = binding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return value;
        }

        private static object ProvideResource(XamlIlContext.Context<MainWindow> context, string key, object targetProperty)
        {
            var resource = new StaticResourceExtension(key);
            context.ProvideTargetProperty = targetProperty;
            object value = resource.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return value;
        }

        private static void Bind(AvaloniaObject target, AvaloniaProperty property, IBinding binding)
        {
            // The null argument passes no anchor object to the binding.
            AvaloniaObjectExtensions.Bind(target, property, binding, null);
        }
    }
}
