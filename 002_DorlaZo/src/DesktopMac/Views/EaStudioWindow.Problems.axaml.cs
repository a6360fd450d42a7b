/*
 * Builds, in code, the control that shows one message entry, for use inside an item template. Its
 * bindings resolve against the entry's data context: Summary, HasDetails and Details. Brushes come
 * from the window's resources through FindBrush.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace DorlaZo.DesktopMac.Views
{
    public partial class EaStudioWindow : Window
    {
        // One message entry: a plain summary line when there are no details,
        // otherwise an expander with the summary as header and the detail lines below.
        private Control BuildMessageEntry()
        {
            // The panel holds both layouts, and the opposite HasDetails bindings keep only one of
            // them visible at a time.
            var panel = new StackPanel();

            var summaryText = new TextBlock
            {
                FontFamily = new FontFamily(MonoFont),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = FindBrush("TextPrimaryBrush")
            };
            // "!HasDetails" negates the bound boolean, so this line shows exactly when the
            // expander is hidden.
            summaryText.Bind(Visual.IsVisibleProperty, new Binding("!HasDetails"));
            summaryText.Bind(TextBlock.TextProperty, new Binding("Summary"));
            panel.Children.Add(summaryText);

            // Zeroed padding and margin keep the expander aligned with the plain summary line.
            var expander = new Expander
            {
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 0)
            };
            expander.Bind(Visual.IsVisibleProperty, new Binding("HasDetails"));
            panel.Children.Add(expander);

            var headerText = new TextBlock
            {
                FontFamily = new FontFamily(MonoFont),
                FontSize = 11,
                Foreground = FindBrush("TextPrimaryBrush")
            };
            // Summary is bound again here because the plain summary line is hidden whenever the
            // expander shows.
            headerText.Bind(TextBlock.TextProperty, new Binding("Summary"));
            expander.Header = headerText;

            var detailList = new ItemsControl
            {
                Margin = new Thickness(16, 0, 0, 0),
                ItemTemplate = new FuncDataTemplate<string>((_, _) =>
                {
                    var lineText = new TextBlock
                    {
                        FontFamily = new FontFamily(MonoFont),
                        FontSize = 10,
                        Foreground = FindBrush("TextSecondaryBrush")
                    };
                    // An empty Binding binds to the item itself, which is the detail string.
                    lineText.Bind(TextBlock.TextProperty, new Binding());
                    return lineText;
                })
            };
            // The 16-unit left margin indents the detail lines under the expander header.
            detailList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Details"));
            expander.Content = detailList;

            return panel;
        }

        /// <summary>
        /// The `as` cast yields null when the found resource is not an IBrush.
        /// </summary>
        private IBrush FindBrush(string key) => this.FindResource(key) as IBrush;
    }
}
