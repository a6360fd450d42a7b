using System;
using System.Text;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Document;
using static DorlaZo.DesktopMac.Shared.Mql4Intellisense;

namespace DorlaZo.DesktopMac.Shared
{
    /// <inheritdoc/>
    public sealed class Mql4CompletionData : ICompletionData
    {
        private readonly ItemKind _kind;
        private readonly string? _snippetBody;
        private readonly Action? _onFunctionInserted;

        #region API Impl

        /// <summary> Completion list icon </summary>
        public IImage? Image => null;

        /// <summary> The text to insert when the item is selected </summary>
        public string Text { get; }

        /// <summary> Used in sorting the completion list </summary>
        public double Priority { get; }

        /// <summary> The description to show in the tooltip </summary>
        public object Description { get; }

        /// <summary> The item to show in the completion list </summary>
        public object Content
        {
            get
            {
                // A new panel is built on each access, so nothing is shared between list rows.
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };

                panel.Children.Add(new TextBlock
                {
                    Text = Text,
                    Foreground = new SolidColorBrush(Color.Parse(KindColor)),
                    FontFamily = new FontFamily("Menlo,Consolas,monospace")
                });

                panel.Children.Add(new TextBlock
                {
                    Text = KindTag,
                    Foreground = new SolidColorBrush(Color.Parse("#64748B")), // muted
                    FontSize = 10,
                    VerticalAlignment = VerticalAlignment.Center
                });

                return panel;
            }
        }

        /// <summary>
        /// Kinds without a case get an empty tag.
        /// </summary>
        private string KindTag => _kind switch
        {
            ItemKind.Function => "fn",
            ItemKind.Variable => "var",
            ItemKind.Keyword => "kw",
            ItemKind.Type => "type",
            ItemKind.Constant => "const",
            ItemKind.UserSymbol => "local",
            ItemKind.Snippet => "snippet",
            _ => ""
        };

        /// <summary>
        /// UserSymbol has no case here, so it falls back to the light default. Keyword and Type
        /// share the same blue.
        /// </summary>
        private string KindColor => _kind switch
        {
            ItemKind.Function => "#22C55E", // green
            ItemKind.Variable => "#E879F9", // pink
            ItemKind.Keyword => "#60A5FA", // blue
            ItemKind.Type => "#60A5FA", // blue
            ItemKind.Constant => "#F97316", // orange
            ItemKind.Snippet => "#FBBF24" , // amber
            _ => "#E2E8F0" // light
        };

        /// <summary>
        /// Implementation of interface for inserting the actual completion, whether directly OR with a code snippet.
        /// </summary>
        /// <param name="textArea">The text area in which up-typing was occurring</param>
        /// <param name="completionSegment">The position in which the item should be inserted</param>
        /// <param name="insertionRequestEventArgs">The specific event args corresponding to the insertion request.</param>
        public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
        {
            var doc = textArea.Document;
            var offset = completionSegment.Offset;

            // A snippet item with a null body falls through to the plain insertion below.
            if (_kind == ItemKind.Snippet && _snippetBody is not null)
            {
                // Determine current line's leading whitespace to indent snippet body.
                var currentLine = doc.GetLineByOffset(offset);
                var leading = new StringBuilder();
                // Collects only the spaces and tabs at the start of the line, stopping at the
                // first other character. For example, "  x = ab" gives "  " as the indent even
                // though the completion starts after "x = ".
                for (var i = currentLine.Offset; i < offset; i++)
                {
                    var c = doc.GetCharAt(i);
                    if (c != ' ' && c != '\t') break;
                    leading.Append(c);
                }

                // The snippet body is indented to match the current line, and the cursor position
                // is returned relative to the start of the expanded text.
                var (expanded, cursorOffset) = Mql4Intellisense.ExpandSnippet(_snippetBody, leading.ToString());
                doc.Replace(offset, completionSegment.Length, expanded);
                // Adding the segment offset turns the snippet-relative cursor position into a
                // document offset.
                textArea.Caret.Offset = offset + cursorOffset;
                return;
            }

            if (_kind == ItemKind.Function)
            {
                var replacement = Text + "()";
                doc.Replace(offset, completionSegment.Length, replacement);
                // The +1 places the caret between the parentheses. For example, "Print" becomes
                // "Print()" and the caret lands at offset + 6.
                textArea.Caret.Offset = offset + Text.Length + 1;
                // A typed '(' that asked for this insertion is already written by the pair above.
                if (insertionRequestEventArgs is Avalonia.Input.TextInputEventArgs { Text: "(" } typed) typed.Handled = true;
                // Runs only after the text and caret are in place, and only for function items.
                _onFunctionInserted?.Invoke();
                return;
            }

            // Plain insertion for keywords, types, constants, variables.
            doc.Replace(offset, completionSegment.Length, Text);
            // The caret goes right after the inserted text.
            textArea.Caret.Offset = offset + Text.Length;
        }
        #endregion

        public Mql4CompletionData(string text, ItemKind kind, string description, string snippetBody,
            Action onFunctionInserted, double priority)
        {
            Text = text;
            _kind = kind;
            Description = description;
            _snippetBody = snippetBody;
            _onFunctionInserted = onFunctionInserted;
            Priority = priority;
        }
    }
}
