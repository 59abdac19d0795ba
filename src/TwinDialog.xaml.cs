/*
 * A WPF dialog that creates a twin, imports an existing folder as one, or edits one, chosen by
 * which of twin and folder the constructor gets, with twin taking precedence. The constructor
 * fills the fields from the twin or from a fresh Twin numbered by the store, adds one swatch per
 * colour and marks the current colour through Pick, which also keeps it in _color. Ok_Click checks
 * the input against the other twins, then calls Update, Import or Create on the TwinManager and
 * closes with DialogResult true; any refusal goes to ErrorText and the dialog stays open.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DeskTwin.Core;

namespace DeskTwin
{
    /// <summary>New twin (no twin, no folder), add an existing folder (folder) or edit (twin).</summary>
    public partial class TwinDialog : Window
    {
        static readonly string[] Palette = { "#C96442", "#3B6FD4", "#2E9E5B", "#8E5BC9", "#D4A017", "#5F6B7A" };

        readonly TwinManager _mgr;
        readonly Twin? _twin;
        readonly string? _folder;
        /// <summary>
        /// The chosen colour as a hex string, set only by Pick; the constructor calls Pick, so it
        /// holds the twin's colour before any click.
        /// </summary>
        string _color;

        /// <summary>The twin made or edited, once DialogResult is true.</summary>
        public Twin Result { get; private set; }

        public TwinDialog(TwinManager mgr, Twin? twin, string? folder)
        {
            InitializeComponent();
            FlowDirection = L.I.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            _mgr = mgr; _twin = twin; _folder = folder;
            Title = L.T(twin != null ? "dlg.edit" : folder != null ? "dlg.import" : "dlg.new");
            OkBtn.Content = L.T(twin != null ? "btn.save" : "btn.create");

            // A new twin starts from Twin's defaults; an imported one is named after its folder.
            var t = twin ?? new Twin { Name = folder == null ? "" : Path.GetFileName(folder.TrimEnd('\\', '/')), Number = mgr.Store.NextNumber() };
            NameBox.Text = t.Name;
            NumberBox.Text = t.Number.ToString();
            NoteBox.Text = t.Note;
            (t.ModeValue == TwinMode.Shared ? SharedBtn : IsolatedBtn).IsChecked = true;
            if (folder != null) { FolderPanel.Visibility = Visibility.Visible; FolderBox.Text = folder; }
            // A colour picked outside the swatches is kept as the first one.
            var colors = Palette.Contains(t.Color, StringComparer.OrdinalIgnoreCase) ? Palette : new[] { t.Color }.Concat(Palette);
            foreach (var c in colors) Swatches.Children.Add(Swatch(c));
            Pick(t.Color);
            Loaded += (_, _) => NameBox.Focus();
        }

        Border Swatch(string color)
        {
            var b = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 6, 0),
                Background = (Brush)new BrushConverter().ConvertFromString(color), BorderBrush = Brushes.Black,
                Tag = color, Cursor = Cursors.Hand
            };
            b.MouseLeftButtonUp += (_, _) => Pick(color);
            return b;
        }

        void Pick(string color)
        {
            _color = color;
            // Only swatches whose Tag equals the colour, ignoring case, get a 3-pixel black
            // border; the rest get none.
            foreach (Border b in Swatches.Children)
                b.BorderThickness = new Thickness(string.Equals((string)b.Tag, color, StringComparison.OrdinalIgnoreCase) ? 3 : 0);
        }

        void Ok_Click(object sender, RoutedEventArgs e)
        {
            string name = NameBox.Text.Trim();
            int number = 0;
            // The edited twin is left out by reference, so saving it with its own name and number
            // is allowed; for a new or imported twin _twin is null and every twin counts.
            var others = _mgr.Store.Twins.Where(x => x != _twin).ToList();
            string? err = null;
            // Only the first failing check is shown: empty name, then a number that isn't an
            // integer from 1 to 99 (0, 100 and 7a all fail), then a number in use, then a name in
            // use ignoring case.
            if (name.Length == 0) err = L.T("err.name");
            else if (!int.TryParse(NumberBox.Text.Trim(), out number) || number < 1 || number > 99) err = L.T("err.number");
            else if (others.Any(x => x.Number == number)) err = L.F("err.numberTaken", number);
            else if (others.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) err = L.T("err.nameTaken");
            else
            {
                var mode = SharedBtn.IsChecked == true ? TwinMode.Shared : TwinMode.Isolated;
                try
                {
                    // Update changes the existing object, so Result is the same instance the
                    // caller passed in.
                    if (_twin != null) { _mgr.Update(_twin, name, number, _color, mode, NoteBox.Text); Result = _twin; }
                    else if (_folder != null) Result = _mgr.Import(_folder, name, number, _color, mode, NoteBox.Text);
                    else Result = _mgr.Create(name, number, _color, mode, NoteBox.Text);
                    DialogResult = true;
                    return;
                }
                // Import refuses with "already" for a folder that is a twin, else Guard refused it.
                catch (InvalidOperationException ex) when (_folder != null) { err = L.T(ex.Message == "already" ? "err.already" : "err.folder"); }
                catch (Exception ex) { err = ex.Message; }
            }
            ErrorText.Text = err;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
