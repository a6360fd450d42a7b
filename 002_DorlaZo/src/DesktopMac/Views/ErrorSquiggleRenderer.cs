/*
 * Background renderer that draws a red zigzag under each (line, column) pair in Errors. A column
 * of 1 or more marks the identifier run starting there, and a column of 0 or less marks the whole
 * line. Lines outside the document are skipped. An empty range is widened to one character where
 * the line allows it. Each range is converted to view rectangles, and a wavy stroke runs along the
 * bottom of each.
 */
using System.Collections.Generic;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Avalonia;
using Avalonia.Media;

namespace DorlaZo.DesktopMac.Views;

/// <summary>
/// Underlines compile diagnostics with a red squiggle (purely visual — never
/// touches the document).
/// Lines are 1-based, matching the compilers' <c>Diagnostic.Line</c> and
/// TextDocument.GetLineByNumber.
/// </summary>
internal sealed class ErrorSquiggleRenderer : IBackgroundRenderer
{
    private static readonly IPen WavyPen = new Pen(
        new SolidColorBrush(Color.Parse("#EF4444"), 1.0), 1.0);

    /// <summary>Set by the host: (1-based line, 1-based column); col 0 = whole line.</summary>
    public IReadOnlyList<(int Line, int Col)> Errors { get; set; }
        = System.Array.Empty<(int, int)>();

    public KnownLayer Layer => KnownLayer.Selection;

    public void Draw(TextView textView, DrawingContext ctx)
    {
        if (Errors.Count == 0 || !textView.VisualLinesValid) return;
        var doc = textView.Document;
        if (doc == null) return;

        foreach (var (line, col) in Errors)
        {
            // Diagnostics for lines that no longer exist, such as after an edit, are ignored.
            if (line < 1 || line > doc.LineCount) continue;
            var dl = doc.GetLineByNumber(line);

            int start, end;
            if (col >= 1)
            {
                // Converts the column to an offset clamped to the line end; e.g. Offset 40 and col
                // 5 give start 44, and a column past the end gives EndOffset.
                start = System.Math.Min(dl.Offset + (col - 1), dl.EndOffset);
                end   = WordEnd(doc, start, dl.EndOffset);
            }
            else
            {
                start = dl.Offset;
                end   = dl.EndOffset;
            }
            // When the column sits on a non-word character such as a space or '(', one character
            // is underlined; on an empty line or at the line end, end stays at start and the error
            // is skipped.
            if (end <= start) end = System.Math.Min(start + 1, dl.EndOffset);
            if (end <= start) continue;

            var seg = new TextSegment { StartOffset = start, Length = end - start };
            foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, seg))
                DrawWavy(ctx, rect);
        }
    }

    private static int WordEnd(TextDocument doc, int start, int lineEnd)
    {
        // Word characters are letters, digits and underscore; start is returned when none follow.
        int i = start;
        while (i < lineEnd && (char.IsLetterOrDigit(doc.GetCharAt(i)) || doc.GetCharAt(i) == '_')) i++;
        return i <= start ? start : i;
    }

    private static void DrawWavy(DrawingContext ctx, Rect rect)
    {
        // The baseline sits 1 unit above the bottom of the rectangle so the wave stays inside the
        // line box.
        double baseY = rect.Bottom - 1;
        var geo = new StreamGeometry();
        using (var gc = geo.Open())
        {
            gc.BeginFigure(new Point(rect.Left, baseY), false);
            bool up = false;
            // Steps of 3 alternate between a peak 2.2 above the baseline and the baseline, with
            // the last point clamped to the right edge; a width of 9 gives up at +3, down at +6
            // and up at +9.
            for (double x = rect.Left; x < rect.Right; x += 3)
            {
                up = !up;
                gc.LineTo(new Point(System.Math.Min(x + 3, rect.Right), up ? baseY - 2.2 : baseY));
            }
        }
        ctx.DrawGeometry(null, WavyPen, geo);
    }
}
