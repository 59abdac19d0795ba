/*
 * Shows license status and lets the user activate, deactivate or buy a license. Every refresh goes
 * through Show with a fresh License.Check result. Show toggles between a key entry panel and an
 * active panel with a masked key and, when an online check is due, the offline days left. The
 * async buttons disable the window during their calls and refresh the view only on success.
 */
using System;
using System.Windows;
using DeskTwin.Core;

namespace DeskTwin
{
    public partial class LicenseWindow : Window
    {
        public LicenseWindow()
        {
            InitializeComponent();
            // Mirrors the layout for Arabic.
            FlowDirection = L.I.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            Show(License.Check());
            Loaded += (_, _) => KeyBox.Focus();
        }

        void Show(LicenseState st)
        {
            EntryPanel.Visibility  = st.Valid ? Visibility.Collapsed : Visibility.Visible;
            ActivePanel.Visibility = st.Valid ? Visibility.Visible   : Visibility.Collapsed;
            if (!st.Valid) return;
            ActiveTitle.Text = st.Type == "promo" ? L.T("lic.promo") : L.T("lic.active");
            ActiveKey.Text = "····-····-" + st.KeyHint;
            if (st.NeedsOnline)
            {
                // Seconds left are rounded up to whole days: 1.5 days left shows 2, and an expired
                // time clamps to 0.
                var days = Math.Max(0, (int)Math.Ceiling((st.Expires - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 86400.0));
                OfflineText.Text = L.F("lic.offline", days);
                OfflineText.Visibility = Visibility.Visible;
            }
        }

        async void Activate_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            // Blocks repeat clicks during the await; the finally re-enables the window even if the
            // call throws.
            IsEnabled = false;
            string? err;
            try { err = await License.Activate(KeyBox.Text); }
            finally { IsEnabled = true; }
            if (err == null) { Show(License.Check()); return; }
            // A lookup that still begins with the key prefix counts as untranslated and falls back
            // to the generic invalid message.
            ErrorText.Text = L.T("lic.err." + err) is var m && m != null && !m.StartsWith("lic.err.") ? m : L.T("lic.err.invalid");
            ErrorText.Visibility = Visibility.Visible;
        }

        async void Deactivate_Click(object sender, RoutedEventArgs e)
        {
            IsEnabled = false;
            bool ok;
            try { ok = await License.Deactivate(); } finally { IsEnabled = true; }
            // On failure the view is left unchanged.
            if (!ok) { MessageBox.Show(this, L.T("lic.err.network"), "DeskTwin"); return; }
            MessageBox.Show(this, L.T("lic.removed"), "DeskTwin");
            Show(License.Check());
        }

        void Buy_Click(object sender, RoutedEventArgs e) => MainWindow.OpenUrl(License.ApiBase + "/buy");
    }
}
