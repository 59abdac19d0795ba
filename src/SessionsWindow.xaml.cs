/*
 * Lets the user pick a source and a target among the main host and every twin, lists the source's
 * non-archived sessions beside those already at the target, and copies the selected ones into one
 * of the target's account folders. Refresh rebuilds both lists whenever a host choice changes and
 * sets _canCopy. UpdateButton combines _canCopy with the selection count and _busy. CopySelected
 * launches one flying card per selected row, and each card's completion performs that row's copy
 * on the UI thread, then lands a row in the target list. _busy blocks re-entry and suppresses
 * Refresh while copying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DeskTwin.Core;

namespace DeskTwin {
    public partial class SessionsWindow : Window {
        /// <summary>
        /// Index 0 is always the main host, followed by the twins in Number order; this order
        /// matches the items in both combo boxes, so From and To can use SelectedIndex directly as
        /// an index here.
        /// </summary>
        readonly List<SessionHost> _hosts = new List<SessionHost>();
        /// <summary>
        /// _ready stays false until the constructor has filled and preselected both boxes, so
        /// selection events raised during setup do not run Refresh against half-filled boxes.
        /// _canCopy is decided only by Refresh.
        /// </summary>
        bool _ready, _busy, _canCopy;

        public SessionsWindow(TwinManager mgr) {
            InitializeComponent();
            FlowDirection = L.I.IsArabic ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
            var main = SessionCopier.MainHost();
            main.Label = L.T("main.title");
            _hosts.Add(main);
            foreach(Twin t in mgr.Store.Twins.OrderBy(x => x.Number)) {
                var h = SessionCopier.HostOf(t);
                h.Label = t.Name;
                _hosts.Add(h);
            }
            foreach(var h in _hosts) { FromBox.Items.Add(h.Label); ToBox.Items.Add(h.Label); }
            FromBox.SelectedIndex = 0;
            // With no twins both boxes point at the main host, and Refresh then shows the
            // same-location notice instead of allowing a copy.
            ToBox.SelectedIndex = _hosts.Count > 1 ? 1 : 0;
            _ready = true;
            Refresh();
        }

        /// <summary>
        /// Null when the box has no selection; every caller checks for null before using the host.
        /// </summary>
        SessionHost From { get { return FromBox.SelectedIndex < 0 ? null : _hosts[FromBox.SelectedIndex]; } }
        SessionHost To { get { return ToBox.SelectedIndex < 0 ? null : _hosts[ToBox.SelectedIndex]; } }

        /// <summary>
        /// Rebuilding is skipped before construction finishes and while a copy is running.
        /// Selection changes in the chat list only need the button refreshed.
        /// </summary>
        void Changed(object sender, SelectionChangedEventArgs e) { if(_ready && !_busy) Refresh(); }
        void SelectionChanged(object sender, SelectionChangedEventArgs e) { UpdateButton(); }

        void Note(string text) {
            // A null text hides the notice panel; any other text, even an empty one, shows it.
            Notice.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
            NoticeText.Text = text ?? "";
        }

        // --- List contents -------------------------------------------------------------------

        void Refresh() {
            // Everything is reset first, so each early return below leaves no stale rows or
            // account choices and leaves copying disabled.
            ResultText.Text = "";
            SessionList.Items.Clear();
            AccountBox.Items.Clear();
            AccountBlock.Visibility = Visibility.Collapsed;
            _canCopy = false;

            var from = From;
            var to = To;
            if(from == null || to == null) return;
            RuleText.Text = L.F("copy.notMove", from.Label, to.Label);
            PickHint.Text = L.T("copy.pickHint");
            TargetHint.Text = L.F("copy.targetHint", to.Label);

            // Archived sessions are left out here and in FillTarget alike.
            var list = SessionCopier.List(from).Where(i => !i.Archived).ToList();
            EmptyText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach(var it in list) {
                SessionList.Items.Add(new ListBoxItem { Content = SourceRow(it), Tag = it, Padding = new Thickness(0), Margin = new Thickness(2) });
            }

            FillTarget(to);

            // Checks run in order: same host or same data directory, then whether sharing is
            // possible, then whether the target has any account folder. Each failure shows a
            // notice and returns with _canCopy still false, but the source list stays visible.
            if(from == to || Paths.Same(from.DataDir, to.DataDir)) { Note(L.T("copy.same")); UpdateButton(); return; }
            if(!SessionCopier.CanShare(from, to)) { Note(L.T("copy.needShared")); UpdateButton(); return; }

            var folders = SessionCopier.AccountFolders(to);
            if(folders.Count == 0) { Note(L.F("copy.noAccount", to.Label)); UpdateButton(); return; }
            // The account picker appears only when there are several folders; with exactly one,
            // CopySelected uses it without asking.
            if(folders.Count > 1) {
                AccountBlock.Visibility = Visibility.Visible;
                foreach(var f in folders) AccountBox.Items.Add(new ComboBoxItem { Content = Short(f), Tag = f });
                AccountBox.SelectedIndex = 0;
            }
            Note(null);
            // Copying is allowed only when the source actually lists at least one session.
            _canCopy = list.Count > 0;
            UpdateButton();
        }

        void FillTarget(SessionHost to) {
            TargetList.Children.Clear();
            var here = SessionCopier.List(to).Where(i => !i.Archived).ToList();
            foreach(var it in here) TargetList.Children.Add(TargetRow(it.Title, it.Cwd, null));
            TargetEmpty.Visibility = here.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        void UpdateButton() {
            int n = SessionList.SelectedItems.Count;
            // Enabled only when Refresh allowed copying, at least one chat is selected, and no
            // copy is running; with nothing selected the label becomes a prompt instead of a
            // count.
            CopyBtn.IsEnabled = _canCopy && n > 0 && !_busy;
            CopyBtn.Content = n == 0 ? L.T("copy.pickFirst") : L.F("copy.btn", L.Chats(n), To?.Label ?? "");
        }

        // --- Rows ----------------------------------------------------------------------------

        UIElement SourceRow(SessionItem it) {
            var p = new StackPanel { Margin = new Thickness(10, 7, 10, 7) };
            p.Children.Add(new TextBlock { Text = it.Title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            // LastActivity is read as Unix milliseconds; zero or less gives an empty time, so the
            // line starts with the three spaces and then the path.
            string when = it.LastActivity > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(it.LastActivity).LocalDateTime.ToString("yyyy-MM-dd HH:mm") : "";
            // The path stays left-to-right even when the window is right-to-left for Arabic, so it
            // reads in its natural order.
            p.Children.Add(new TextBlock { Text = when + "   " + it.Cwd, Foreground = (Brush)FindResource("Muted"), FontSize = 12, FlowDirection = System.Windows.FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Left, TextTrimming = TextTrimming.CharacterEllipsis });
            return p;
        }

        /// <summary>
        /// A null chip gives no badge; "new" gives a Clay badge with white text; any other value
        /// gives a Surface badge with muted text and the already-there label.
        /// </summary>
        Border TargetRow(string title, string cwd, string chip) {
            var b = new Border {
                Background = Brushes.White, BorderBrush = (Brush)FindResource("Line"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(2, 2, 2, 4)
            };
            var dock = new DockPanel();
            if(chip != null) {
                var c = new Border {
                    CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    Background = (Brush)FindResource(chip == "new" ? "Clay" : "Surface"),
                    Child = new TextBlock {
                        Text = L.T(chip == "new" ? "copy.chipNew" : "copy.chipThere"), FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = chip == "new" ? Brushes.White : (Brush)FindResource("Muted")
                    }
                };
                DockPanel.SetDock(c, Dock.Right);
                dock.Children.Add(c);
            }
            var p = new StackPanel();
            p.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            if(!string.IsNullOrEmpty(cwd)) p.Children.Add(new TextBlock { Text = cwd, Foreground = (Brush)FindResource("Muted"), FontSize = 12, FlowDirection = System.Windows.FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Left, TextTrimming = TextTrimming.CharacterEllipsis });
            dock.Children.Add(p);
            b.Child = dock;
            return b;
        }

        static string Short(string accountFolder) {
            string file = Path.GetFileName(accountFolder);
            string device = Path.GetFileName(Path.GetDirectoryName(accountFolder));
            // Takes the folder name and its parent's name and keeps at most 8 characters of each,
            // e.g. parent "abcdef0123" and folder "xyz" give "abcdef01… / xyz…"; the ellipsis is
            // added whether or not anything was cut.
            return device.Substring(0, Math.Min(8, device.Length)) + "… / " + file.Substring(0, Math.Min(8, file.Length)) + "…";
        }

        // --- Copy + flight -------------------------------------------------------------------

        void Copy_Click(object sender, RoutedEventArgs e) { CopySelected(); }

        /// <summary>
        /// Selects every listed chat and refreshes the button label and state at once.
        /// </summary>
        public void SelectAllChats() { SessionList.SelectAll(); UpdateButton(); }

        public async Task CopySelected() {
            // Guards against a second run while cards are still flying.
            if(_busy) return;
            var to = To;
            var from = From;
            var rows = SessionList.SelectedItems.OfType<ListBoxItem>().ToList();
            if(rows.Count == 0 || to == null) return;
            // Nothing is changed while a process is using the target's data directory; the user is
            // asked to close it first.
            if(ProcessScanner.IsRunning(to.DataDir, null)) { Note(L.F("copy.mustClose", to.Label)); return; }

            var folders = SessionCopier.AccountFolders(to);
            // Folders are read again at click time; with several, the Tag of the chosen AccountBox
            // item holds the full folder path.
            string target = folders.Count > 1 ? (string)((ComboBoxItem)AccountBox.SelectedItem).Tag : folders.FirstOrDefault();
            if(target == null) { Note(L.F("copy.noAccount", to.Label)); return; }

            _busy = true;
            // CopyBtn is not re-enabled directly at the end; UpdateButton decides its state from
            // _canCopy and the selection.
            FromBox.IsEnabled = ToBox.IsEnabled = SessionList.IsEnabled = CopyBtn.IsEnabled = CloseBtn.IsEnabled = false;
            ResultText.Text = "";
            // Landed rows will now fill the target list, so the empty hint is hidden.
            TargetEmpty.Visibility = Visibility.Collapsed;

            int copied = 0, skipped = 0;
            var errors = new List<string>();
            // Follows the system animation setting; when it is off, FlyCard completes at once and
            // all delays are skipped.
            bool animate = SystemParameters.ClientAreaAnimation;

            var flights = new List<Task>();
            foreach(var row in rows) {
                var item = (SessionItem)row.Tag;
                var flight = FlyCard(row, item.Title, animate);
                // Each session is copied on its own SessionCopier.Copy call once its card arrives.
                // The continuation may run off the UI thread, so the body is marshalled back with
                // Dispatcher.Invoke, and the counters, the error list and the controls are only
                // touched on the UI thread.
                flights.Add(flight.ContinueWith(_ => Dispatcher.Invoke(() => {
                    string chip;
                    try {
                        var r = SessionCopier.Copy(new [] { item }, to, target);
                        // Copied gives a "new" chip; reported errors give no row; a call that
                        // neither copied nor failed is counted as skipped and gets the "there"
                        // chip. Exceptions are gathered as error messages instead of stopping the
                        // loop.
                        if(r.Copied > 0) { copied++; chip = "new"; }
                        else if(r.Errors.Count > 0) { errors.AddRange(r.Errors); chip = null; }
                        else { skipped++; chip = "there"; }
                    } catch(Exception ex) { errors.Add(ex.Message); chip = null; }
                    if(chip != null) Land(item, chip, animate);
                    row.IsSelected = false;
                })));
                // The 240 ms stagger launches cards one after another; since each flight lasts 820
                // ms, several are in the air together.
                if(animate) await Task.Delay(240);
            }
            await Task.WhenAll(flights);
            // The extra pause lets the last card's 160 ms fade and its landing settle before the
            // summary appears.
            if(animate) await Task.Delay(250);

            // E.g. 3 copied and 1 skipped gives the done message followed by the skipped note; 0
            // copied and 2 skipped gives only the skipped note; with nothing copied or skipped the
            // text stays empty.
            ResultText.Text = copied > 0
                ? L.F("copy.doneMsg", L.Chats(copied), to.Label, from.Label) + (skipped > 0 ? "  " + L.F("copy.skipped", skipped) : "")
                : (skipped > 0 ? L.F("copy.skipped", skipped) : "");
            // Each error message goes on its own line of the notice.
            if(errors.Count > 0) Note(string.Join("\n", errors));
            _busy = false;
            FromBox.IsEnabled = ToBox.IsEnabled = SessionList.IsEnabled = CloseBtn.IsEnabled = true;
            UpdateButton();
        }

        /// <summary>
        /// The returned task completes when the horizontal slide ends, not after the fade, so the
        /// copy runs while the card is disappearing. When animation is off, or either point cannot
        /// be mapped into Overlay, it completes immediately.
        /// </summary>
        Task FlyCard(ListBoxItem row, string title, bool animate) {
            var tcs = new TaskCompletionSource<bool>();
            if(!animate) { tcs.SetResult(true); return tcs.Task; }
            Point start, end;
            try {
                start = row.TransformToVisual(Overlay).Transform(new Point(0, 0));
                // The card aims 6 px right and 4 px down from the target area's top-left corner.
                end = TargetScroll.TransformToVisual(Overlay).Transform(new Point(6, 4));
            } catch { tcs.SetResult(true); return tcs.Task; }

            // The width is capped so the card fits inside the target area with 12 px to spare.
            double w = Math.Min(row.ActualWidth, TargetScroll.ActualWidth - 12);
            var card = new Border {
                Width = w,
                Background = Brushes.White, CornerRadius = new CornerRadius(10),
                BorderBrush = (Brush)FindResource("Clay"), BorderThickness = new Thickness(1.5),
                Padding = new Thickness(10, 8, 10, 8),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 6, Opacity = 0.22, Color = Color.FromRgb(90, 45, 25) },
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            var dock = new DockPanel();
            var stamp = new Border {
                Width = 18, Height = 22, CornerRadius = new CornerRadius(3),
                Background = (Brush)FindResource("ClaySoft"), BorderBrush = (Brush)FindResource("Clay"), BorderThickness = new Thickness(1),
                Margin = new Thickness(8, 0, 0, 0)
            };
            DockPanel.SetDock(stamp, Dock.Right);
            dock.Children.Add(stamp);
            dock.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            card.Child = dock;

            var slide = new TranslateTransform();
            var tilt = new RotateTransform();
            var bump = new ScaleTransform(1, 1);
            var group = new TransformGroup();
            // Scale and tilt are applied about the card's centre before the translation, so the
            // slide distance in Overlay coordinates is not distorted by them.
            group.Children.Add(bump); group.Children.Add(tilt); group.Children.Add(slide);
            card.RenderTransform = group;
            // The card is placed on Overlay at the row's position, and all movement comes from the
            // translate transform.
            Canvas.SetLeft(card, start.X);
            Canvas.SetTop(card, start.Y);
            Overlay.Children.Add(card);

            var dur = TimeSpan.FromMilliseconds(820);
            double dx = end.X - start.X, dy = end.Y - start.Y;
            var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };

            var ax = new DoubleAnimation(0, dx, dur) { EasingFunction = ease };
            var ay = new DoubleAnimationUsingKeyFrames { Duration = dur };
            ay.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            // At 45% of the flight the card sits 46 px above the higher of its start and end, e.g.
            // dy = 120 gives -46, then it falls to 120; dy = -30 gives -76, then -30.
            ay.KeyFrames.Add(new EasingDoubleKeyFrame(Math.Min(dy, 0) - 46, KeyTime.FromPercent(0.45), new SineEase { EasingMode = EasingMode.EaseOut })); // up first
            ay.KeyFrames.Add(new EasingDoubleKeyFrame(dy, KeyTime.FromPercent(1), new SineEase { EasingMode = EasingMode.EaseIn }));                         // then down into the box
            var ar = new DoubleAnimationUsingKeyFrames { Duration = dur };
            ar.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            // A slight swing of -7 then 3 degrees before it settles level.
            ar.KeyFrames.Add(new EasingDoubleKeyFrame(-7, KeyTime.FromPercent(0.4)));
            ar.KeyFrames.Add(new EasingDoubleKeyFrame(3, KeyTime.FromPercent(0.8)));
            ar.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromPercent(1)));
            var pulse = new DoubleAnimationUsingKeyFrames { Duration = dur };
            pulse.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromPercent(0)));
            // The card grows 6% on lift-off and ends 4% smaller, as if dropping into the box.
            pulse.KeyFrames.Add(new EasingDoubleKeyFrame(1.06, KeyTime.FromPercent(0.35)));
            pulse.KeyFrames.Add(new EasingDoubleKeyFrame(0.96, KeyTime.FromPercent(1)));

            // All five animations share the 820 ms duration, so the end of ax marks the end of the
            // flight; the card then fades and is removed from Overlay. TrySetResult is used
            // because completion may already have been signalled.
            ax.Completed += (_, __) => {
                var land = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(160));
                land.Completed += (___, ____) => Overlay.Children.Remove(card);
                card.BeginAnimation(OpacityProperty, land);
                tcs.TrySetResult(true);
            };
            slide.BeginAnimation(TranslateTransform.XProperty, ax);
            slide.BeginAnimation(TranslateTransform.YProperty, ay);
            tilt.BeginAnimation(RotateTransform.AngleProperty, ar);
            bump.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            bump.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
            return tcs.Task;
        }

        void Land(SessionItem item, string chip, bool animate) {
            var row = TargetRow(item.Title, item.Cwd, chip);
            // New rows go to the top of the target list, and the view scrolls there so the newest
            // arrival is visible.
            TargetList.Children.Insert(0, row);
            TargetScroll.ScrollToTop();
            if(!animate) return;
            // A fresh brush is built from the resource colour, so the flash changes only this row
            // and not the shared resource brush.
            var flash = new SolidColorBrush(((SolidColorBrush)FindResource("ClaySoft")).Color);
            row.Background = flash;
            // The flash holds for 250 ms, then fades to white over 900 ms.
            flash.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(Colors.White, TimeSpan.FromMilliseconds(900)) { BeginTime = TimeSpan.FromMilliseconds(250) });
            var sc = new ScaleTransform(0.94, 0.94);
            row.RenderTransformOrigin = new Point(0.5, 0.5);
            row.RenderTransform = sc;
            // The row pops from 94% to full size with a slight overshoot from the back ease.
            var pop = new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = new BackEase { Amplitude = 0.5, EasingMode = EasingMode.EaseOut } };
            sc.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            sc.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
        }
    }
}
