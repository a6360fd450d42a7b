/*
 * Supplies a single-entry parameter hint for a user-defined function to the AvaloniaEdit overload
 * window. The header is built from the parsed signature and the active parameter index, and the
 * content is the function's description, when one is given. Callers update the active parameter
 * through SetActive as the caret moves, which raises change notifications for both the header and
 * the content.
 */
using System;
using System.ComponentModel;
using AvaloniaEdit.CodeCompletion;
using Avalonia.Media;
using Avalonia.Controls;

namespace DorlaZo.DesktopMac.Shared
{
    /// Parameter hint for a user-defined function (AvaloniaEdit). Shows the
    /// function's signature with the current parameter highlighted, plus the
    /// function's own description underneath.
    public sealed class Mql4OverloadProvider : IOverloadProvider, INotifyPropertyChanged
    {
        private readonly Mql4Intellisense.ParsedSignature _parsed;
        private readonly string _description;
        private int _active;
        public string FunctionName { get; }

        public Mql4OverloadProvider(string name, Mql4Intellisense.ParsedSignature parsed,
                                    int active, string description)
        {
            FunctionName = name; _parsed = parsed; _description = description;
            _active = Clamp(active);
        }

        /// <summary>
        /// Keeps the index inside the parameter list. With three parameters, 5 becomes 2 and -1
        /// becomes 0; with no parameters, the result is 0.
        /// </summary>
        private int Clamp(int p)
            => Math.Max(0, Math.Min(p, _parsed.Params.Count - 1));

        /// <summary>Live param tracking as the caret moves (per keystroke).</summary>
        public void SetActive(int p)
        {
            int a = Clamp(p);
            // Only a real change notifies, so keystrokes within the same argument don't rebuild
            // the header.
            if (a == _active) return;
            _active = a;
            Raise(nameof(CurrentHeader)); Raise(nameof(CurrentContent));
        }

        // Single overload: pinned to 1/1, arrows do nothing.
        public int SelectedIndex { get => 0; set { } }
        public int Count => 1;
        public string CurrentIndexText => "";
        public object CurrentHeader => Mql4Intellisense.BuildSignatureHeader(_parsed, _active);
        public object CurrentContent =>
            string.IsNullOrEmpty(_description) ? null
            : new TextBlock { Text = _description,
                Foreground = new SolidColorBrush(Color.Parse("#94A3B8")),
                FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 460 };

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
