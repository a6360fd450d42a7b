/*
 * A narrow gutter beside an AvaloniaEdit text view that shows breakpoints and the current
 * execution line. It reads both from host-supplied callbacks on every render and keeps no copy of
 * its own. It subscribes to the text view's visual-line and scroll events, so layout or scroll
 * changes repaint it. Rendering walks the visible lines and draws a filled circle for a plain
 * breakpoint, an outlined diamond for one with a condition, and a filled arrow on the current
 * line. A pointer press maps the click's Y position back to a document line and passes it to the
 * toggle or condition-edit callback, depending on the button.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using EaModels  = DorlaZo.Desktop.Models;

namespace DorlaZo.DesktopMac.Views;

/// <summary>
/// A small left-hand gutter for EaStudioWindow showing breakpoints in red
/// and the current-line arrow in yellow.
/// Left-click toggles a breakpoint; right-click opens the condition dialog.
/// </summary>
internal sealed class BreakpointMargin : AbstractMargin
{
    /// <summary>
    /// Plain breakpoints are filled with this red, conditional ones are outlined with the amber
    /// CondPen at thickness 1.5, and the current-line arrow is filled yellow.
    /// </summary>
    private static readonly IBrush BpBrush   = new SolidColorBrush(Color.Parse("#EF4444"));
    private static readonly IPen   CondPen   = new Pen(new SolidColorBrush(Color.Parse("#F59E0B"), 1.0), 1.5);
    private static readonly IBrush CurBrush  = new SolidColorBrush(Color.Parse("#FACC15"));

    /// <summary>
    /// State owned by the host is read lazily: the breakpoint list and current line are fetched
    /// inside each Render call, and clicks are forwarded as 1-based document line numbers.
    /// </summary>
    private readonly System.Func<IEnumerable<EaModels.Breakpoint>> _breakpoints;
    private readonly System.Func<int?>                              _currentLine;
    private readonly System.Action<int>                             _toggle;
    private readonly System.Action<int>                             _editCondition;

    private const double GutterWidth = 16.0;

    public BreakpointMargin(
        System.Func<IEnumerable<EaModels.Breakpoint>> breakpoints,
        System.Func<int?>                             currentLine,
        System.Action<int>                            toggle,
        System.Action<int>                            editCondition)
    {
        _breakpoints  = breakpoints;
        _currentLine  = currentLine;
        _toggle       = toggle;
        _editCondition = editCondition;

        // Hand cursor in the gutter signals that it is clickable
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    /// <summary>
    /// Moves the subscriptions from the old view to the new one, so a detached view no longer
    /// repaints this margin, then invalidates so the gutter redraws against the new view.
    /// </summary>
    protected override void OnTextViewChanged(TextView oldTextView, TextView newTextView)
    {
        if (oldTextView != null)
        {
            oldTextView.VisualLinesChanged -= OnRedraw;
            oldTextView.ScrollOffsetChanged -= OnRedraw;
        }
        if (newTextView != null)
        {
            newTextView.VisualLinesChanged += OnRedraw;
            newTextView.ScrollOffsetChanged += OnRedraw;
        }
        base.OnTextViewChanged(oldTextView, newTextView);
        InvalidateVisual();
    }

    private void OnRedraw(object? sender, System.EventArgs e) => InvalidateVisual();

    /// <summary>
    /// Asks for a fixed 16-unit width and no height of its own.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new Size(GutterWidth, 0);

    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);
        // A transparent fill makes the whole gutter hit-testable, so clicks on rows without a
        // marker reach OnPointerPressed.
        ctx.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        var tv = TextView;
        // Draws no markers while visual lines are invalid, because their VisualTop and Height
        // cannot be used then.
        if (tv == null || !tv.VisualLinesValid) return;

        var bpsByLine = _breakpoints()
            .GroupBy(b => b.Line)
            .ToDictionary(g => g.Key, g => g.First());

        int? curLine = _currentLine();

        double cx = GutterWidth / 2.0;
        foreach (var vl in tv.VisualLines)
        {
            // A visual line that covers several document lines is keyed by its first document line
            // only.
            int docLine = vl.FirstDocumentLine.LineNumber;
            // Centre of the row in margin coordinates: VisualTop is in document space, so the
            // scroll offset is subtracted; e.g. VisualTop 300, offset 280, height 20 gives y = 30.
            double y = vl.VisualTop - tv.VerticalOffset + vl.Height / 2.0;

            if (bpsByLine.TryGetValue(docLine, out var bp))
            {
                if (!string.IsNullOrEmpty(bp.Condition))
                {
                    // Diamond for conditional breakpoint — drawn as a StreamGeometry
                    var geo = new StreamGeometry();
                    using (var gc = geo.Open())
                    {
                        // Diamond points lie 5 units above, right of, below and left of the
                        // centre; the figure is unfilled and closed, so only the pen draws it.
                        double dx = cx, dy = y, r = 5;
                        gc.BeginFigure(new Point(dx,       dy - r), false);
                        gc.LineTo(new Point(dx + r, dy));
                        gc.LineTo(new Point(dx,     dy + r));
                        gc.LineTo(new Point(dx - r, dy));
                        gc.EndFigure(true);
                    }
                    ctx.DrawGeometry(null, CondPen, geo);
                }
                else
                {
                    ctx.DrawEllipse(BpBrush, null, new Point(cx, y), 5, 5);
                }
            }

            // Checked separately from breakpoints, so the arrow is drawn over a breakpoint marker
            // on the same line.
            if (curLine.HasValue && curLine.Value == docLine)
            {
                // Play-arrow for current execution line
                var geo = new StreamGeometry();
                using (var gc = geo.Open())
                {
                    // Triangle in an 8x8 box centred on (cx, y): the left edge runs from y-4 to
                    // y+4 at cx-4, and the tip is at (cx+4, y); the figure is filled.
                    double x0 = cx - 4, y0 = y - 4;
                    gc.BeginFigure(new Point(x0,     y0), true);
                    gc.LineTo(new Point(x0 + 8, y));
                    gc.LineTo(new Point(x0,     y0 + 8));
                    gc.EndFigure(true);
                }
                ctx.DrawGeometry(CurBrush, null, geo);
            }
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var tv = TextView;
        if (tv == null || !tv.VisualLinesValid) return;

        var pt = e.GetCurrentPoint(this);
        // The button is read from the pointer properties at the moment of the press.
        bool rightClick = pt.Properties.IsRightButtonPressed;

        double y = e.GetPosition(this).Y;
        foreach (var vl in tv.VisualLines)
        {
            // Uses the same top-minus-scroll mapping as Render; the half-open range puts a Y on a
            // boundary in the lower row, and a click below the last visible line matches nothing
            // and leaves the event unhandled.
            double top = vl.VisualTop - tv.VerticalOffset;
            if (y < top || y >= top + vl.Height) continue;

            int docLine = vl.FirstDocumentLine.LineNumber;

            // Right-click always opens the condition dialog (existing or new)
            if (rightClick)
            {
                _editCondition(docLine);
            }
            else
            {
                _toggle(docLine);
            }
            // Marks the press handled so routed handlers that skip handled events do not act on it
            // too.
            e.Handled = true;
            return;
        }
    }
}
