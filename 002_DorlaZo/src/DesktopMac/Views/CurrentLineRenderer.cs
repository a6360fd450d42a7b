/*
 * Background renderer that tints the full width of the visible row or rows whose first document
 * line equals Line; a null Line or invalid visual lines draw nothing.
 */
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Avalonia.Media;

namespace DorlaZo.DesktopMac.Views;

internal sealed class CurrentLineRenderer : IBackgroundRenderer
{
    // Translucent yellow — readable in both Light and Dark themes
    private static readonly Avalonia.Media.IBrush Fill =
        new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#29FACC15"));

    public int? Line { get; set; }

    public KnownLayer Layer => KnownLayer.Selection;

    public void Draw(AvaloniaEdit.Rendering.TextView textView,
                     Avalonia.Media.DrawingContext drawingContext)
    {
        if (Line is not int line || !textView.VisualLinesValid) return;

        foreach (var vl in textView.VisualLines)
        {
            if (vl.FirstDocumentLine.LineNumber != line) continue;

            // A wrapped line yields several rectangles; each is stretched from x 0 to the view's
            // full width, so the tint covers the gutter-side padding and the trailing space.
            var rects = AvaloniaEdit.Rendering.BackgroundGeometryBuilder.GetRectsForSegment(
                textView, vl.FirstDocumentLine);
            foreach (var r in rects)
                drawingContext.FillRectangle(Fill,
                    new Avalonia.Rect(0, r.Top, textView.Bounds.Width, r.Height));
        }
    }
}
