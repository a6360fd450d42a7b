using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using DorlaZo.DesktopMac.Localization;

namespace DorlaZo.DesktopMac.Views {
    public partial class MainWindow : Window {
        private static ITemplate<Panel?> CreateChartGridPanelTemplate() {
            return new FuncTemplate<Panel?>(() => {
                var grid = new UniformGrid();
                grid.Bind(UniformGrid.ColumnsProperty, new Binding("ChartColumns"));
                return grid;
            });
        }

        private static IDataTemplate CreateChartTileTemplate() {
            return new FuncDataTemplate<object>((item, scope) => {
                var tile = new Border { Margin = new Thickness(1, 1, 1, 1) };
                tile.Classes.Add("chart-tile");
                tile.BindClass("active", new Binding("IsActive"), null);
                tile.Child = new ChartPanel();
                return tile;
            });
        }

        private IDataTemplate CreatePositionInfoTemplate() {
            return new FuncDataTemplate<object>((item, scope) => {
                var panel = new StackPanel {
                    Orientation = Orientation.Vertical,
                    Margin = new Thickness(0, 2, 0, 2)
                };

                var status = new TextBlock();
                status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
                panel.Children.Add(status);

                var info = new TextBlock { FontSize = 10 };
                info.Bind(TextBlock.TextProperty, new Binding("ConfigInfoText"));
                info.Bind(Visual.IsVisibleProperty, new Binding("HasConfigInfo"));
                if (this.TryFindResource("TextMutedBrush", out var muted) && muted is IBrush mutedBrush)
                    info.Foreground = mutedBrush;
                ToolTip.SetTip(info, "Partial close of parent position");
                panel.Children.Add(info);

                return panel;
            });
        }

        private IDataTemplate CreatePositionActionsTemplate() {
            return new FuncDataTemplate<object>((item, scope) => {
                var panel = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Margin = new Thickness(0, 2, 0, 2)
                };

                panel.Children.Add(CreatePositionActionButton("Modify", "ModifyPositionCommand"));

                var close = CreatePositionActionButton("Close", "ClosePositionCommand");
                if (this.TryFindResource("SellBrush", out var sell) && sell is IBrush sellBrush) {
                    close.Foreground = sellBrush;
                    close.BorderBrush = sellBrush;
                }
                panel.Children.Add(close);

                return panel;
            });
        }

        private static Button CreatePositionActionButton(string textKey, string commandName) {
            var button = new Button {
                FontSize = 10,
                Padding = new Thickness(5, 1, 5, 1)
            };
            button.Bind(ContentControl.ContentProperty, new Binding(textKey) { Source = Loc.Instance });
            button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName) {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
            });
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }
    }
}
