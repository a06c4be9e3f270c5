/*
 * Drives the main window. On load it plays a sound, fades in, reads a language file into
 * _langData, and writes translated text and a time-of-day greeting into the controls. It then
 * shows the home panel and starts a background version check. Three panels take turns being
 * visible: homePanel, secondaryPanel and contentHost. _currentView records which one is shown so
 * the settings dialog can restore it. Tool controls are created on first click and cached in
 * fields until ResetModules clears them. While SleepPrevention.IsActive, closing the window and
 * ending the Windows session are both refused.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Media;
using DorteTia.Modules;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Threading.Tasks;
using App;
using Strings;

namespace DorteTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Compared with the savedVersion entry in config.json: at startup to decide whether to
        /// show the notice window, and after the online check to decide whether a newer live
        /// version should be recorded.
        /// </summary>
        private const string AppVersion = "2.6.7";

        /// <summary>
        /// Each tool view is built lazily by its menu handler and kept here. Leaving and reopening
        /// a tool therefore shows the same instance with its state, and ResetModules nulls these
        /// fields to force new instances.
        /// </summary>
        private BackupCenter? _backupCenter;
        private NettoyeurPC? _nettoyeurPC;
        private AppInstaller? _appInstaller;
        private TaskManager? _taskManager;
        private RepairCenter? _repairCenter;
        private NetworkMonitor? _networkMonitor;
        private WebProtection? _webProtection;
        
        /// <summary>
        /// LoadLanguage never leaves this null after it runs; any failure gives an empty JObject.
        /// Each missing key then makes ApplyTranslations use the matching UiText default.
        /// </summary>
        private JObject? _langData;
        /// <summary>
        /// ShowMainMenu, ShowDashboard and LoadToolInFrame each set _currentView.
        /// SettingsButton_Click reads it to put the same view back after the dialog closes.
        /// </summary>
        private enum PanelState { MainPanel, SidePanel, ContentPanel }
        private PanelState _currentView = PanelState.MainPanel;

        public MainWindow()
        {
            InitializeComponent();
            // This runs before the window is loaded, so the notice window can only be queued on
            // the Loaded event here, not shown.
            LoadSavedLanguage();
            // Hooked on the application so a Windows logoff or shutdown can be refused while sleep
            // prevention runs.
            Application.Current.SessionEnding += MainWindow_SessionEnding;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // While sleep prevention is active, the close is cancelled and only a modal dialog
            // appears. base.OnClosing is skipped, so the window stays open.
            if (SleepPrevention.IsActive)
            {
                e.Cancel = true;
                var dialog = new ConfirmDialog(StringTable.GetString154(), StringTable.GetString155()) { Owner = this };
                dialog.ShowDialog();
            }
            else
            {
                base.OnClosing(e);
            }
        }

        private void MainWindow_SessionEnding(object? sender, SessionEndingCancelEventArgs e)
        {
            if (SleepPrevention.IsActive)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Reads no language data. It only compares the stored savedVersion with AppVersion, and
        /// when the stored value is non-empty and differs, it queues a NoticeWindow for the Loaded
        /// event, passing both versions. A missing file, bad JSON or any other error is swallowed,
        /// and then nothing is shown.
        /// </summary>
        private void LoadSavedLanguage()
        {
            try
            {
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
                if (File.Exists(configPath))
                {
                    var config = JObject.Parse(File.ReadAllText(configPath));
                    string? savedVersion = config["savedVersion"]?.ToString();
                    if (!string.IsNullOrEmpty(savedVersion) && savedVersion != AppVersion)
                    {
                        this.Loaded += (s, e) =>
                        {
                            var changelogModal = new NoticeWindow(AppVersion, savedVersion);
                            changelogModal.Owner = this;
                            changelogModal.Show();
                        };
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// Takes the language code from the savedLanguage key in config.json, or the built-in
        /// default when the file or key is missing. It then loads lang/&lt;code&gt;.json, else the
        /// fallback file, else an empty object. Any read or parse error also yields an empty
        /// object, so ApplyTranslations can always proceed.
        /// </summary>
        private void LoadLanguage()
        {
            string currentLang = StringTable.GetString158();
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
            string langDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang");

            try
            {
                if (File.Exists(configPath))
                {
                    var config = JObject.Parse(File.ReadAllText(configPath));
                    currentLang = config["savedLanguage"]?.ToString() ?? StringTable.GetString158();
                }

                string langFilePath = Path.Combine(langDir, currentLang + ".json");
                string fallbackPath = Path.Combine(langDir, StringTable.GetString162());

                if (File.Exists(langFilePath))
                {
                    _langData = JObject.Parse(File.ReadAllText(langFilePath));
                }
                else if (File.Exists(fallbackPath))
                {
                    _langData = JObject.Parse(File.ReadAllText(fallbackPath));
                }
                else
                {
                    _langData = new JObject();
                }
            }
            catch
            {
                _langData = new JObject();
            }
        }

        /// <summary>
        /// Each label takes the language entry when present and otherwise the UiText default.
        /// </summary>
        private void ApplyTranslations()
        {
            headlineText.Text = _langData?[StringTable.GetString163()]?.ToString() ?? UiText.DefaultHeadline;
            subtitleText.Text = _langData?[StringTable.GetString164()]?.ToString() ?? UiText.DefaultSubtitle;
            statusText.Text = UiText.Placeholder;
            detailText.Text = _langData?[StringTable.GetString165()]?.ToString() ?? UiText.DefaultDetail;
            footerText.Text = UiText.Placeholder;
            noteText.Text = _langData?[StringTable.GetString166()]?.ToString() ?? UiText.DefaultNote;
            BackupButton.Content = _langData?[StringTable.GetString167()]?.ToString() ?? UiText.BackupLabel;
            CleanerButton.Content = _langData?[StringTable.GetString168()]?.ToString() ?? UiText.CleanerLabel;
            InstallerButton.Content = _langData?[StringTable.GetString169()]?.ToString() ?? UiText.InstallerLabel;
            TaskButton.Content = _langData?[StringTable.GetString170()]?.ToString() ?? UiText.TaskLabel;
            RepairButton.Content = _langData?[StringTable.GetString171()]?.ToString() ?? UiText.RepairLabel;
            NetworkButton.Content = _langData?[StringTable.GetString172()]?.ToString() ?? UiText.NetworkLabel;
            WebButton.Content = _langData?[StringTable.GetString173()]?.ToString() ?? UiText.WebLabel;
            // Hours 5 through 17 choose the first greeting string and all other hours the second.
            // For example, 17:59 gives hour 17 and the first string, while 18:00 or 04:00 gives
            // the second.
            int hour = DateTime.Now.Hour;
            string greetingEntry = (hour >= 5 && hour < 18) ? StringTable.GetString175() : StringTable.GetString174();
            string windowsUserRaw = Environment.UserName?.Trim() ?? StringTable.GetString20();
            // These words are removed from the user name before display. A name made only of these
            // words ends up empty and gets the generic greeting.
            string[] genericWords = { StringTable.GetString176(), StringTable.GetString177(), StringTable.GetString178(), StringTable.GetString179(), StringTable.GetString180(), StringTable.GetString181(), StringTable.GetString182(), StringTable.GetString183(), StringTable.GetString184(), StringTable.GetString185(), StringTable.GetString186(), StringTable.GetString187() };
            // Lower-cases the account name and replaces underscores, dots and hyphens with the
            // GetString189 string before the name is split on spaces.
            string userName = windowsUserRaw.ToLower().Replace("_", StringTable.GetString189()).Replace(".", StringTable.GetString189()).Replace("-", StringTable.GetString189()).Trim();
            // For each generic word, splits the name on spaces, drops the parts exactly equal to
            // that word, and rejoins the rest with the GetString189 string.
            foreach (var word in genericWords) { userName = string.Join(StringTable.GetString189(), userName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(w => w != word)).Trim(); }
            // The name is accepted only if something remains and that remainder is all letters
            // once the separator string is replaced. The raw account name must also contain no
            // digit, so an account such as abc1 always gets the fallback greeting.
            bool isValidName = !string.IsNullOrWhiteSpace(userName) && userName.Replace(StringTable.GetString189(), StringTable.GetString20()).All(char.IsLetter) && !windowsUserRaw.Any(char.IsDigit);
            // Empty parts are dropped by the split, so w[0] always exists. Each part gets an
            // upper-case first letter and lower-case rest. Otherwise the fixed GetString192 text
            // is displayed.
            string greeting = isValidName ? string.Join(StringTable.GetString189(), userName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpper(w[0]) + w.Substring(1).ToLower())) : StringTable.GetString192();
            greetingText.Text = greetingEntry + StringTable.GetString193(); displayNameText.Text = greeting;
        }

        /// <summary>
        /// The language file is loaded before ApplyTranslations reads it. The update check is
        /// started without awaiting, so its network call never delays the first view.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            SystemSounds.Exclamation.Play();
            DoubleAnimation fadeInWindow = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.6));
            this.BeginAnimation(OpacityProperty, fadeInWindow);
            LoadLanguage();
            ApplyTranslations();
            ShowMainMenu();
            TryCheckForUpdatesQuietly();
        }

        /// <summary>
        /// Declared async void so it runs fire-and-forget, and every failure, including no network,
        /// is swallowed. When the downloaded version differs from both the stored value and
        /// AppVersion, it is written to savedVersion in config.json, creating the file if absent.
        /// On the next start, LoadSavedLanguage compares that value with AppVersion.
        /// </summary>
        private async void TryCheckForUpdatesQuietly()
        {
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
            try
            {
                using WebClient client = new WebClient();
                string liveVersion = (await client.DownloadStringTaskAsync(new Uri(StringTable.GetString1161()))).Trim();
                var config = File.Exists(configPath) ? JObject.Parse(File.ReadAllText(configPath)) : new JObject();
                string? savedVersion = config[StringTable.GetString501()]?.ToString() ?? "";
                // Example: running 2.6.7 with live 2.6.8 and nothing stored writes 2.6.8. If live
                // is 2.6.7, nothing is written.
                if (savedVersion != liveVersion) { if (liveVersion != AppVersion) { await Task.Delay(500); 
                    config["savedVersion"] = liveVersion; File.WriteAllText(configPath, config.ToString()); } }
            }
            catch {}
        }

        /// <summary>
        /// All three panels are hidden while the modal settings window is open, then the panel
        /// recorded in _currentView is shown again. For a tool, contentHost is only made visible,
        /// so the open tool and its state are kept. Any exception, including one from the dialog,
        /// shows an information message instead.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                homePanel.Visibility = Visibility.Collapsed;
                secondaryPanel.Visibility = Visibility.Collapsed;
                contentHost.Visibility = Visibility.Collapsed;
                new SettingsWindow { Owner = this }.ShowDialog();
                switch (_currentView)
                {
                    case PanelState.MainPanel:
                        ShowMainMenu();
                        break;
                    case PanelState.SidePanel:
                        ShowDashboard();
                        break;
                    case PanelState.ContentPanel:
                        contentHost.Visibility = Visibility.Visible;
                        break;
                }
            }
            catch
            {
                MessageBox.Show(StringTable.GetString194(), StringTable.GetString195(), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// DragMove is called only while the left button is down, since WPF throws otherwise. This
        /// lets the window be dragged by any area that raises this event.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) this.DragMove(); }
        private void MinimizeWindow_Click(object sender, RoutedEventArgs e) { this.WindowState = WindowState.Minimized; }
        private void MaximizeWindow_Click(object sender, RoutedEventArgs e) { this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; }
        private void CloseWindow_Click(object sender, RoutedEventArgs e) { this.Close(); }

        /// <summary>
        /// Public route to the home panel; cached tool instances are left in place.
        /// </summary>
        public void ReturnToHome() => ShowMainMenu();

        /// <summary>
        /// Clearing contentHost.Content detaches the current tool from view, but its field keeps
        /// the instance for the next open. Each call restarts the fade from zero opacity.
        /// </summary>
        private void ShowMainMenu()
        {
            _currentView = PanelState.MainPanel;
            homePanel.Visibility = Visibility.Visible;
            secondaryPanel.Visibility = Visibility.Collapsed;
            contentHost.Visibility = Visibility.Collapsed;
            contentHost.Content = null;
            DoubleAnimation fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.6));
            homePanel.BeginAnimation(OpacityProperty, fadeIn);
        }

        private void ShowDashboard()
        {
            _currentView = PanelState.SidePanel;
            homePanel.Visibility = Visibility.Collapsed;
            secondaryPanel.Visibility = Visibility.Visible;
            contentHost.Visibility = Visibility.Collapsed;
            contentHost.Content = null;
            DoubleAnimation fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.6));
            secondaryPanel.BeginAnimation(OpacityProperty, fadeIn);
        }

        /// <summary>
        /// Makes the given control the only visible panel, with a shorter 0.4 second fade. A cached
        /// instance can be hosted again because ShowMainMenu and ShowDashboard clear contentHost
        /// first.
        /// </summary>
        private void LoadToolInFrame(UserControl tool)
        {
            _currentView = PanelState.ContentPanel;
            homePanel.Visibility = Visibility.Collapsed;
            secondaryPanel.Visibility = Visibility.Collapsed;

            contentHost.Visibility = Visibility.Visible;
            contentHost.Content = tool;
            DoubleAnimation fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.4));
            contentHost.BeginAnimation(OpacityProperty, fadeIn);
        }

        /// <summary>
        /// Each menu handler creates its tool once and reuses the cached instance afterwards.
        /// </summary>
        private void BtnMenuBackup_Click(object sender, RoutedEventArgs e) { if (_backupCenter == null) _backupCenter = new BackupCenter(); LoadToolInFrame(_backupCenter); }
        private void BtnMenuNettoyeur_Click(object sender, RoutedEventArgs e) { if (_nettoyeurPC == null) _nettoyeurPC = new NettoyeurPC(); LoadToolInFrame(_nettoyeurPC); }
        private void BtnMenuInstaller_Click(object sender, RoutedEventArgs e) { if (_appInstaller == null) _appInstaller = new AppInstaller(); LoadToolInFrame(_appInstaller); }
        private void BtnMenuTaskMgr_Click(object sender, RoutedEventArgs e) { if (_taskManager == null) _taskManager = new TaskManager(); LoadToolInFrame(_taskManager); }
        private void BtnMenuRepair_Click(object sender, RoutedEventArgs e) { if (_repairCenter == null) _repairCenter = new RepairCenter(); LoadToolInFrame(_repairCenter); }
        private void BtnMenuNetwork_Click(object sender, RoutedEventArgs e) { if (_networkMonitor == null) _networkMonitor = new NetworkMonitor(); LoadToolInFrame(_networkMonitor); }
        private void BtnMenuWebProtection_Click(object sender, RoutedEventArgs e) { if (_webProtection == null) _webProtection = new DorteTia.Modules.WebProtection(); LoadToolInFrame(_webProtection); }

        /// <summary>
        /// UseShellExecute lets the target read from the string table open with its associated
        /// program.
        /// </summary>
        private void BtnVersRalvador_Click(object sender, RoutedEventArgs e) { Process.Start(new ProcessStartInfo { FileName = StringTable.GetString196(), UseShellExecute = true }); }

        /// <summary>
        /// Drops every cached tool so the next menu click builds a fresh one. BackupCenter is the
        /// exception and is kept while sleep prevention is active. The dashboard panel is shown
        /// afterwards.
        /// </summary>
        public void ResetModules() { if (!SleepPrevention.IsActive) { _backupCenter = null; } _nettoyeurPC = null; _appInstaller = null; _taskManager = null; _repairCenter = null; _networkMonitor = null; _webProtection = null; ShowDashboard(); }
    }
}
