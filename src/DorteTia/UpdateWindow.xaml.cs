/*
 * Shows a small dialog comparing the local and online version strings. Its texts come from a
 * Lang/<code>.json file picked by the language setting in settings.json next to the executable.
 * The constructor loads the texts, fills the controls and clears update_pending; once loaded, the
 * window places itself near the bottom-right of its owner's content. Download opens a web page
 * through the shell and closes; Later stores the online version in update_ignore and closes.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace DorteTia
{
    public partial class UpdateWindow : Window
    {
        public string LocalVersion { get; set; }
        public string OnlineVersion { get; set; }
        /// <summary>
        /// Filled before any text is assigned; a missing key gives null, which shows as empty text.
        /// </summary>
        private JObject Lang;

        public UpdateWindow(string localVersion, string onlineVersion)
        {
            InitializeComponent();
            // Must run first because every text assigned below reads Lang.
            LoadLanguage();

            LocalVersion = localVersion;
            OnlineVersion = onlineVersion;

            // Apply translations
            TxtTitle.Text = Lang["update_title"]?.ToString();
            TxtMessage.Text = $"{Lang["update_current"]}: {LocalVersion}\n{Lang["update_available"]}: {OnlineVersion}";
            BtnDownload.Content = Lang["update_download"]?.ToString();
            BtnLater.Content = Lang["update_later"]?.ToString();

            // Clear pending update flag so this popup doesn't show again on next startup
            ClearPendingUpdate();

            // Bottom-right of the owner's content.
            Loaded += (s, e) => PositionUpdateWindow();
        }

        private void PositionUpdateWindow()
        {
            // Without an owner the position is left unchanged.
            if (Owner == null)
                return;

            try
            {
                // DPI-aware positioning: compute in device pixels first, then convert back to WPF's DIP
                // to avoid per-monitor offset drift.
                double lessRightToMove = 37.795275590551185;
                // Owner.Content is used rather than the owner window, so the position follows the
                // content area instead of the outer frame.
                var mainWnd = Owner?.Content as FrameworkElement;
                var sourceOpt = mainWnd != null ? PresentationSource.FromVisual(mainWnd) : null;

                if (mainWnd != null && sourceOpt?.CompositionTarget != null)
                {
                    var contentTopLeftPx = mainWnd.PointToScreen(new Point(0, 0));
                    var contentTopLeft = sourceOpt.CompositionTarget.TransformFromDevice.Transform(contentTopLeftPx);

                    const double bottomMargin = 10;
                    // Left is the content's right edge minus this window's width, moved left by
                    // 310 and back right by lessRightToMove; Top puts this window's bottom edge 10
                    // DIPs below the content's bottom edge.
                    double right  = (contentTopLeft.X + mainWnd.ActualWidth) - Width - 310 + lessRightToMove;
                    double bottom = (contentTopLeft.Y + mainWnd.ActualHeight) - Height + bottomMargin;

                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = right;
                    Top  = bottom;
                }
                else
                {
                    // Fallback (no PresentationSource): the old absolute positioning
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    // The fallback uses the owner window's outer bounds instead of its content.
                    Left = Owner.Left + Owner.Width - Width - 355 + lessRightToMove;
                    Top  = Owner.Top  + Owner.Height - Height - 80;
                }
            }
            catch (Exception)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }

        private void ClearPendingUpdate()
        {
            try
            {
                var settingsPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
                if (File.Exists(settingsPath))
                {
                    var json = JObject.Parse(File.ReadAllText(settingsPath));
                    // Assigning null keeps update_pending in the file as a JSON null instead of
                    // removing it; a missing file leaves nothing to clear.
                    json["update_pending"] = null;
                    File.WriteAllText(settingsPath, json.ToString());
                }
            }
            catch { }
        }

        private void LoadLanguage()
        {
            string lang = "fr";
            var settingsPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
            if (File.Exists(settingsPath))
            {
                var json = JObject.Parse(File.ReadAllText(settingsPath));
                // The code is fr when settings.json is absent or has no language key.
                lang = json["language"]?.ToString() ?? "fr";
            }
            
            var langPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lang", lang + ".json");
            // An unknown code falls back to fr.json: language "xx" with no Lang/xx.json loads
            // Lang/fr.json.
            if (File.Exists(langPath))
                Lang = JObject.Parse(File.ReadAllText(langPath));
            else
                Lang = JObject.Parse(File.ReadAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lang", "fr.json")));
        }

        private void BtnDownload_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the shell open the address in the default browser instead of
            // starting it as an executable.
            Process.Start(new ProcessStartInfo { FileName = "https://updates.example/", UseShellExecute = true });
            Close();
        }

        private void BtnLater_Click(object sender, RoutedEventArgs e)
        {
            // Save that the user chose to ignore this precise version
            var settingsPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
            JObject json;
            if (File.Exists(settingsPath))
                json = JObject.Parse(File.ReadAllText(settingsPath));
            else
                json = new JObject();
                
            // Only the latest ignored version is kept; the other settings already in the file are
            // written back unchanged.
            json["update_ignore"] = OnlineVersion;
            File.WriteAllText(settingsPath, json.ToString());
            Close();
        }
    }
}
