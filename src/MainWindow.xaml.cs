/*
 * Drives the main DeskTwin window, which lists each stored twin as a card and keeps every card's
 * running or closed state current. A 3-second timer and the action handlers all funnel into
 * RefreshStatus. RefreshStatus scans processes off the UI thread, stores the result in _scan, and
 * repaints through ApplyStatus. Cards are built in code by Row, and ApplyStatus finds them again
 * through the Twin in each card's Tag and the string tags on its status parts. Actions that launch
 * or create twins first check the install kind, then the license, and the list is rebuilt after
 * anything that changes the store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DeskTwin.Core;

namespace DeskTwin
{
public partial class MainWindow : Window
{
    /// <summary>
    /// Owns the store of twins and the detected install; every action in the window goes through
    /// this one instance.
    /// </summary>
    private readonly TwinManager _mgr = new TwinManager();
    /// <summary>
    /// Fires on the UI thread every 3 seconds to rescan processes, so card states can lag by up to
    /// that long.
    /// </summary>
    private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Set while a scan is in flight so timer ticks and action refreshes never overlap; a call that
    /// finds it set simply returns.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// Latest scan result, shared by ApplyStatus and EditTwin; it starts empty, so the first paint
    /// shows everything as closed.
    /// </summary>
    private List<ClaudeProc> _scan = new List<ClaudeProc>();

    public MainWindow(bool openLicense = false)
    {
        InitializeComponent();
        // Direction is set before the list is built so the cards are created under the right flow
        // direction.
        ApplyDirection();
        BuildList();
        UpdateLicenseButton();
        ShowInstallBanner();

        _timer.Tick += async (s, e) => await RefreshStatus();
        _timer.Start();
        // The first scan and the license work wait for Loaded, so the license dialog can take this
        // window as its owner.
        Loaded += async (s, e) =>
        {
            await RefreshStatus();
            // When the caller asks for the license dialog, it opens right away and the background
            // server check is skipped.
            if (openLicense) OpenLicense();
            else await BackgroundLicenseRefresh();
        };
    }

    private void ApplyDirection()
    {
        FlowDirection = L.I.IsArabic ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
    }

    private void ShowInstallBanner()
    {
        string text = null;
        // Only these three install kinds produce a message; any other kind leaves text null and
        // collapses the banner.
        switch (_mgr.Install.Kind)
        {
            case InstallKind.None: text = L.T("err.claude"); break;
            case InstallKind.StoreOnly: text = L.T("err.store"); break;
            case InstallKind.StoreAlias: text = L.T("note.storeAlias"); break;
        }
        Banner.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        BannerText.Text = text ?? "";
    }

    /// <summary>
    /// Verify with the server in the background after opening.
    /// </summary>
    private async Task BackgroundLicenseRefresh()
    {
        LicenseState st = License.Check();
        // The server refresh, and the button update after it, happen only when the local check
        // reports NeedsOnline.
        if (st.NeedsOnline || (st.Valid && st.NeedsOnline))
        {
            await License.Refresh(6);
            UpdateLicenseButton();
        }
    }

    private void UpdateLicenseButton()
    {
        var st = License.Check();
        // A valid license shows its type label plus the key hint, for example "····" followed by
        // KeyHint; otherwise the button shows the plain license caption.
        LicenseBtn.Content = st.Valid
            ? (st.Type == "promo" ? L.T("lic.promo") : L.T("lic.active")) + "  ····" + st.KeyHint
            : L.T("btn.license");
        LicenseBtn.Style = (Style)FindResource(st.Valid ? "Btn" : "Primary");
    }

    /// <summary>
    /// Require a valid license before working.
    /// </summary>
    private bool RequireLicense()
    {
        // The dialog is opened only when the license is not valid, and validity is checked again
        // after it closes, so activating there lets the action go on.
        if (License.Check().Valid) return true;
        OpenLicense();
        return License.Check().Valid;
    }

    private void OpenLicense()
    {
        new LicenseWindow { Owner = this }.ShowDialog();
        UpdateLicenseButton();
    }

    // ---------- List ----------

    private void BuildList()
    {
        // Cards are rebuilt from scratch in Number order, then repainted with the last scan so
        // they do not stay blank until the next tick.
        TwinList.Children.Clear();
        foreach (var t in _mgr.Store.Twins.OrderBy(x => x.Number))
            TwinList.Children.Add(Row(t));
        EmptyText.Text = L.T("twins.empty");
        EmptyText.Visibility = _mgr.Store.Twins.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyStatus();
    }

    private static Brush BrushOf(string hex)
    {
        // A color that cannot be parsed, whether from bad text or any other conversion error,
        // falls back to RoyalBlue instead of failing the whole card.
        try { return (Brush)new BrushConverter().ConvertFromString(hex); }
        catch { return Brushes.RoyalBlue; }
    }

    private UIElement Row(Twin t)
    {
        // Tag holds the Twin; ApplyStatus casts every Border child of TwinList back to Twin
        // through this Tag.
        var border = new Border
        {
            Background = Brushes.White,
            BorderBrush = (Brush)FindResource("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 12, 12),
            Margin = new Thickness(0, 0, 0, 8),
            Tag = t
        };

        // The dock order matters: the badge docks left by default and the actions dock right, so
        // the info panel, added last, fills the remaining width.
        var dock = new DockPanel();

        var badge = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(8),
            Background = BrushOf(t.Color),
            Margin = new Thickness(0, 0, 14, 0)
        };
        badge.Child = new TextBlock
        {
            Text = t.Number.ToString(), Foreground = Brushes.White,
            FontWeight = FontWeights.Bold, FontSize = 17,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        dock.Children.Add(badge);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(actions, Dock.Right);

        // Persistent status (green/red) + elapsed time beside it
        var statusStack = new StackPanel
        {
            Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 14, 0), MinWidth = 82
        };
        // The tags "dot", "status" and "stop" are the only markers FindTagged looks for, so
        // renaming one breaks status painting.
        statusStack.Children.Add(new Ellipse
        {
            Width = 8, Height = 8, Margin = new Thickness(0, 0, 6, 0),
            Tag = "dot"
        });
        statusStack.Children.Add(new TextBlock
        {
            Foreground = (Brush)FindResource("Muted"), Tag = "status"
        });
        actions.Children.Add(statusStack);

        var openBtn = Btn(L.T("btn.open"), "Primary");
        openBtn.Click += (s, e) => OpenTwin(t);
        var stopBtn = Btn(L.T("btn.close"), "Btn");
        // Tagged so ApplyStatus shows the stop button only while the twin's data folder has a
        // running process.
        stopBtn.Tag = "stop";
        stopBtn.Click += async (s, e) => await StopTwin(t);
        var editBtn = Btn(L.T("btn.edit"), "Btn");
        editBtn.Click += (s, e) => EditTwin(t);
        var deleteBtn = Btn(L.T("btn.delete"), "Btn");
        deleteBtn.Foreground = (Brush)FindResource("Danger");
        deleteBtn.Click += async (s, e) => await DeleteTwin(t);

        foreach (var b in new[] { openBtn, stopBtn, editBtn, deleteBtn })
        {
            b.Margin = new Thickness(6, 0, 0, 0);
            actions.Children.Add(b);
        }
        dock.Children.Add(actions);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock
        {
            Text = t.Name, FontFamily = (FontFamily)FindResource("HeadFont"),
            FontSize = 17, TextTrimming = TextTrimming.CharacterEllipsis
        });
        string modeText = L.T(t.ModeValue == TwinMode.Shared ? "mode.shared" : "mode.isolated");
        if (!string.IsNullOrWhiteSpace(t.Note)) modeText += "  ·  " + t.Note;
        info.Children.Add(new TextBlock
        {
            Text = modeText, Foreground = (Brush)FindResource("Muted"),
            FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis
        });
        dock.Children.Add(info);

        border.Child = dock;
        return border;
    }

    private Button Btn(string text, string style)
    {
        return new Button
        {
            Content = text,
            Style = (Style)FindResource(style),
            Padding = new Thickness(12, 6, 12, 6)
        };
    }

    // ---------- Status + Actions ----------

    private async Task RefreshStatus()
    {
        // A call made while another scan runs is dropped, not queued, so that cycle repaints
        // nothing new.
        if (_scanning) return;
        _scanning = true;
        try
        {
            // Scanning runs on a worker thread, and the await resumes on the dispatcher, so _scan
            // and the UI are written only on the UI thread.
            var procs = await Task.Run(() => ProcessScanner.Scan());
            _scan = procs;
            ApplyStatus();
        }
        finally { _scanning = false; }
    }

    private void ApplyStatus()
    {
        var green = (Brush)FindResource("Run");
        var grey = (Brush)FindResource("Line");

        // The main status line is painted from the same scan as the cards, so both always agree.
        bool mainRunning = ProcessScanner.MainRunning(_scan);
        MainDot.Fill = mainRunning ? green : grey;
        MainStatus.Text = L.T(mainRunning ? "status.running" : "status.closed");

        foreach (Border row in TwinList.Children.OfType<Border>())
        {
            var t = (Twin)row.Tag;
            // A twin counts as running when the scanner matches its DataDir in the latest scan.
            bool running = ProcessScanner.IsRunning(t.DataDir, _scan);

            foreach (FrameworkElement el in FindTagged(row))
            {
                if (el is Ellipse dot) dot.Fill = running ? green : grey;
                else if (el is TextBlock tb) tb.Text = L.T(running ? "status.running" : "status.closed");
                else if (el is Button btn) btn.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    private static IEnumerable<FrameworkElement> FindTagged(DependencyObject root)
    {
        // Walks the logical tree depth-first and yields each tagged element before searching its
        // children; the element count and the indexed child are both re-read from
        // LogicalTreeHelper on every step.
        for (int i = 0; i < LogicalChildCount(root); i++)
        {
            var child = LogicalChild(root, i);
            if (child is FrameworkElement fe && fe.Tag is string tag && (tag == "dot" || tag == "status" || tag == "stop"))
                yield return fe;
            if (child != null) foreach (var x in FindTagged(child)) yield return x;
        }
    }

    private static int LogicalChildCount(DependencyObject d)
    {
        return LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>().Count();
    }

    private static DependencyObject LogicalChild(DependencyObject d, int i)
    {
        return LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>().ElementAt(i);
    }

    // ---------- Twin actions ----------

    private void OpenTwin(Twin t)
    {
        // When nothing can be launched, a Store-only install gets the Store message and every
        // other kind gets the generic Claude message.
        if (!_mgr.Install.CanLaunch)
        {
            Warn(L.T(_mgr.Install.Kind == InstallKind.StoreOnly ? "err.store" : "err.claude"));
            return;
        }
        if (!RequireLicense()) return;
        // A failed launch is reported, but the delayed refresh still runs.
        try { _mgr.Launch(t); }
        catch (Exception e) { Warn(e.Message); }
        // The task is deliberately not awaited; 2.5 seconds later it rescans so a process that has
        // just started shows as running.
        _ = DelayedRefresh();
    }

    private async Task DelayedRefresh()
    {
        await Task.Delay(2500);
        await RefreshStatus();
    }

    private async Task StopTwin(Twin t)
    {
        // The whole window stays disabled while the stop runs on a worker thread, and is
        // re-enabled even if the stop throws.
        IsEnabled = false;
        try { await Task.Run(() => ProcessScanner.Stop(t.DataDir)); }
        catch (Exception e) { Warn(e.Message); }
        finally { IsEnabled = true; }
        await RefreshStatus();
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        if (!_mgr.Install.CanLaunch)
        {
            Warn(L.T(_mgr.Install.Kind == InstallKind.StoreOnly ? "err.store" : "err.claude"));
            return;
        }
        if (!RequireLicense()) return;
        // A null twin and a null root make the dialog create a new twin; Import passes a picked
        // folder as the third argument instead.
        var dlg = new TwinDialog(_mgr, null, null) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            BuildList();
            Info(L.F("shortcut.made", System.IO.Path.GetFileName(dlg.Result.ShortcutPath)));
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        if (!_mgr.Install.CanLaunch)
        {
            Warn(L.T(_mgr.Install.Kind == InstallKind.StoreOnly ? "err.store" : "err.claude"));
            return;
        }
        if (!RequireLicense()) return;
        string root = FolderPicker.Pick(this, L.T("f.import.hint"));
        // A cancelled folder picker returns null and ends the import quietly.
        if (root == null) return;
        var dlg = new TwinDialog(_mgr, null, root) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            BuildList();
            Info(L.F("shortcut.made", System.IO.Path.GetFileName(dlg.Result.ShortcutPath)));
        }
    }

    private void EditTwin(Twin t)
    {
        // The mode is captured before the dialog because the dialog edits the same Twin object in
        // place.
        var priorMode = t.ModeValue;
        var dlg = new TwinDialog(_mgr, t, null) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            BuildList();
            // The note appears only when the mode changed and the twin was running as of the last
            // cached scan; no fresh scan is made here.
            if (priorMode != t.ModeValue && ProcessScanner.IsRunning(t.DataDir, _scan))
                Info(L.T("note.modeChange"));
        }
    }

    private async Task DeleteTwin(Twin t)
    {
        // Imported twins get their own confirmation text, and the twin's name is filled into
        // either message.
        string msg = L.F(t.Imported ? "confirm.deleteImported" : "confirm.delete", t.Name);
        if (MessageBox.Show(this, msg, "DeskTwin", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;
        IsEnabled = false;
        try { await Task.Run(() => _mgr.Delete(t, true)); }
        catch (Exception e) { Warn(e.Message); }
        finally { IsEnabled = true; }
        BuildList();
    }

    private async void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, L.T("confirm.undo"), "DeskTwin", MessageBoxButton.OKCancel, MessageBoxImage.Warning)
            != MessageBoxResult.OK) return;
        IsEnabled = false;
        // The count is taken before undoing so the result can be reported; for example, with 5
        // twins and 2 "fail:" entries, the message reports 3.
        int before = _mgr.Store.Twins.Count;
        List<string> log;
        // A failed undo is shown as a warning; the window is re-enabled and the list rebuilt either way.
        try { log = await Task.Run(() => _mgr.UndoAll()); }
        catch (Exception ex) { log = null; Warn(ex.Message); }
        finally { IsEnabled = true; }
        BuildList();
        // A null log means the undo threw and the warning has already been shown, so no summary
        // follows.
        if (log == null) return;

        // Only log lines that begin with "fail:" count as problems, and they are listed in full
        // under the summary.
        var problems = log.Where(l => l.StartsWith("fail:")).ToList();
        Info(L.F("done.undo", before - problems.Count) +
             (problems.Count > 0 ? "\n\n" + string.Join("\n", problems) : ""));
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireLicense()) return;
        new SessionsWindow(_mgr) { Owner = this }.ShowDialog();
    }

    private void License_Click(object sender, RoutedEventArgs e) => OpenLicense();

    private void Lang_Click(object sender, RoutedEventArgs e)
    {
        // The language toggles between Arabic and English; any other current language switches to
        // Arabic.
        string next = L.I.IsArabic ? "en" : "ar";
        L.I.Set(next);
        var s = AppSettings.Load();
        // L.I.Lang is read back after Set instead of reusing next, so the saved value is whatever
        // language was actually applied.
        s.Lang = L.I.Lang;
        s.Save();
        ApplyDirection();
        // Every text baked in from code (cards, license button, banner) is rebuilt, because those
        // strings were fixed when they were created.
        BuildList();
        UpdateLicenseButton();
        ShowInstallBanner();
    }

    private void Feedback_Click(object sender, RoutedEventArgs e)
    {
        // Feedback anchor on the website.
        OpenUrl(License.ApiBase + (L.I.IsArabic ? "/ar/#feedback" : "/#feedback"));
    }

    public static void OpenUrl(string url)
    {
        // UseShellExecute hands the URL to the shell's default handler; any failure to open it is
        // ignored without a message.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Both helpers show a modal box owned by this window under the fixed title "DeskTwin".
    /// </summary>
    private void Warn(string m) => MessageBox.Show(this, m, "DeskTwin", MessageBoxButton.OK, MessageBoxImage.Warning);
    private void Info(string m) => MessageBox.Show(this, m, "DeskTwin", MessageBoxButton.OK, MessageBoxImage.Information);
}
}
