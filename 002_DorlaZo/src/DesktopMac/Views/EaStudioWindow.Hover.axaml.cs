/*
 * Supports hover tooltips in the code editor: WordAt finds the identifier at a document offset,
 * ShowHover shows text in one popup built on first use and placed by the pointer, and HideHover
 * closes it and advances a sequence counter. The popup and its text block are shared fields
 * created together, so once the popup exists the text block does too.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;

namespace DorlaZo.DesktopMac.Views;

public partial class EaStudioWindow : Window
{
    // ── Hover action helpers ──────────────────────────────────────────────────

    private static string WordAt(TextDocument doc, int offset)
    {
        int len = doc.TextLength;
        // Offset may equal the length, the position after the last character; the scans then only
        // move left.
        if (offset < 0 || offset > len) return "";
        int s = offset, e = offset;
        while (s > 0 && IsIdentPart(doc.GetCharAt(s - 1))) s--;
        while (e < len && IsIdentPart(doc.GetCharAt(e))) e++;
        // Both scans stop at once when no identifier character touches the offset, as between two
        // spaces.
        if (e <= s) return "";
        string w = doc.GetText(s, e - s);
        // Example: in "foo_1 bar", offset 3 widens to 0..5 and gives "foo_1"; a run such as "42x"
        // starts with a digit and gives an empty string.
        return char.IsDigit(w[0]) ? "" : w;
    }

    private static bool IsIdentPart(char c) => char.IsLetterOrDigit(c) || c == '_';

    private void ShowHover(string text)
    {
        if (_hoverPopup == null)
        {
            _hoverText = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.Parse("#E2E8F0")),
                FontFamily = new FontFamily("Menlo,Consolas,monospace"),
                FontSize   = 12,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth   = 360,
            };
            _hoverPopup = new Popup
            {
                PlacementTarget = Editor,
                Placement       = PlacementMode.Pointer,
                // Below the pointer: a popup under it takes the pointer from the editor, whose
                // hover-stopped handler would close the popup at once.
                VerticalOffset  = 16,
                IsLightDismissEnabled = false,
                Child = new Border
                {
                    Background      = new SolidColorBrush(Color.Parse("#0A0F1E")),
                    BorderBrush     = new SolidColorBrush(Color.Parse("#1E3A5F")),
                    BorderThickness = new Thickness(1),
                    CornerRadius    = new CornerRadius(4),
                    Padding         = new Thickness(8, 5),
                    Child           = _hoverText,
                },
            };
            // If Content is not a Panel, the popup is built but not added to it.
            if (Content is Panel panel) panel.Children.Add(_hoverPopup);
        }
        _hoverText!.Text = text;
        // Closing first makes the popup open anew, so it is placed against the current pointer
        // rather than where it last opened.
        _hoverPopup.IsOpen = false;
        _hoverPopup.IsOpen = true;
    }

    private void HideHover()
    {
        // Any value of _hoverSeq read before this call no longer matches it afterwards.
        _hoverSeq++;
        if (_hoverPopup != null) _hoverPopup.IsOpen = false;
    }
}
