/*
 * Offers a fixed catalog of winget package IDs, lets the user filter and tick entries, and
 * installs the ticked ones one at a time by running winget as a child process. _allApps holds the
 * whole catalog, and _apps is the sorted, filtered view bound to the list. Both hold the same
 * AppEntry objects, so the counter and the installer, which read _allApps, also see ticks on
 * entries the filter hides. Installing first checks the package source three ways, then runs
 * winget install for each ticked entry, sorts the result by its exit code and output text, and on
 * success searches user folders for an executable to link from the desktop. A separate button runs
 * winget show for every catalog entry to report IDs it cannot find, and all progress goes to a
 * timestamped log list.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DorteTia.Modules
{
    public partial class AppInstaller : UserControl
    {
        /// <summary>
        /// Full catalog, filled once by FillCatalog and never filtered; the counter, the bulk ID
        /// check and the serial installer all read this collection, not the visible one.
        /// </summary>
        private readonly ObservableCollection<AppEntry> _allApps = new();
        /// <summary>
        /// Entries currently shown, always a subset of _allApps holding the same instances, so a
        /// tick made in the filtered view is the tick the installer reads.
        /// </summary>
        private readonly ObservableCollection<AppEntry> _apps = new();
        /// <summary>
        /// A single player for the control's lifetime; PlayInstallerMusic opens the file into it on
        /// each Loaded event.
        /// </summary>
        private readonly MediaPlayer _bgMusicPlayer = new MediaPlayer();

        /// <summary>
        /// Set as the list's ItemsSource in the constructor; clearing and refilling this same
        /// collection updates the bound list in place.
        /// </summary>
        public ObservableCollection<AppEntry> VisibleEntries => _apps;

        public AppInstaller()
        {
            InitializeComponent();
            LoadAnimation();
            // The catalog must be filled before ShowAllApps copies it into the visible list.
            FillCatalog();
            ShowAllApps();
            AppListControl.ItemsSource = VisibleEntries;
            // The search handler is attached only after the list already holds the full sorted
            // catalog, so the first view is unfiltered.
            SearchBox.TextChanged += AppSearchBox_Changed;
            UpdateCounter();
            // Sound and music wait for Loaded rather than running in the constructor.
            Loaded += AppInstaller_Loaded;
        }

        private async void AppInstaller_Loaded(object sender, RoutedEventArgs e)
        {
            SystemSounds.Exclamation.Play();
            // The 80 ms pause lets the system sound start before the music; the await resumes on
            // the UI thread, where the MediaPlayer was created.
            await Task.Delay(80);
            PlayInstallerMusic();
        }

        private void PlayInstallerMusic()
        {
            try
            {
                var musicPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Images", "icebender.mp3");
                // A missing file returns quietly, and any exception from opening or playing is
                // swallowed, so the control works with no music.
                if (!File.Exists(musicPath)) return;
                _bgMusicPlayer.Open(new Uri(musicPath, UriKind.Absolute));
                // MediaPlayer volume runs from 0 to 1, so 0.3 is a low level.
                _bgMusicPlayer.Volume = 0.3;
                _bgMusicPlayer.Play();
            }
            catch (Exception)
            {
            }
        }

        private void LoadAnimation()
        {
            var fade = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(800)
            };
            // Fades the whole control from transparent to opaque over 800 ms, started from the
            // constructor before the control is shown.
            BeginAnimation(OpacityProperty, fade);
        }

        private void AddApp(string name, string id)
        {
            // Each entry calls UpdateCounter when its selection changes, which keeps the status
            // text in step with every tick.
            var entry = new AppEntry(name, id)
            {
                OnSelectionChanged = UpdateCounter
            };
            // Added only to the full catalog; ShowAllApps or the search handler copies entries
            // into the visible list.
            _allApps.Add(entry);
        }

        private void ShowAllApps()
        {
            // Ordered by Name with the default comparer, the same ordering the search handler
            // uses, so clearing the filter gives the same order as the first view.
            var sorted = _allApps.OrderBy(a => a.Name).ToList();
            VisibleEntries.Clear();
            foreach (var app in sorted)
                VisibleEntries.Add(app);
        }

        private void UpdateCounter()
        {
            // Counts over the whole catalog, so ticked entries hidden by the filter still count;
            // with 3 ticked of the 125 entries the text reads "Seçili: 3 / 125 paket".
            var selected = _allApps.Count(a => a.IsSelected);
            var total = _allApps.Count;
            StatusText.Text = $"Seçili: {selected} / {total} paket";
        }

        private void FillCatalog()
        {
            // The second argument is passed unchanged to winget as --id with -e, so it must match
            // a package ID exactly; the first is only the display label, the search key and the
            // shortcut name.
            AddApp("Google Chrome", "Google.Chrome");
            AddApp("Firefox", "Mozilla.Firefox");
            AddApp("Brave Browser", "Brave.Brave");
            AddApp("Opera GX", "Opera.OperaGX");
            AddApp("Opera", "Opera.Opera");
            AddApp("Zen Browser", "Zen-Team.Zen-Browser");
            AddApp("Vivaldi", "VivaldiTechnologies.Vivaldi");
            AddApp("LibreWolf", "LibreWolf.LibreWolf");
            AddApp("Waterfox", "Waterfox.Waterfox");
            AddApp("Pale Moon", "MoonchildProductions.PaleMoon");
            AddApp("Epic Games Launcher", "EpicGames.EpicGamesLauncher");
            AddApp("Steam", "Valve.Steam");
            AddApp("Ubisoft Connect", "Ubisoft.Connect");
            AddApp("Xbox", "Microsoft.XboxApp");
            AddApp("EA app", "EA.EADesktop");
            AddApp("GOG Galaxy", "GOG.Galaxy");
            AddApp("Battle.net", "Blizzard.BattleNet");
            AddApp("Rockstar Games Launcher", "RockstarGames.Launcher");
            AddApp("Riot Client", "RiotGames.RiotClient");
            AddApp("VS Code", "Microsoft.VisualStudioCode");
            AddApp("Git", "Git.Git");
            AddApp("Java 8 Runtime", "Oracle.JavaRuntimeEnvironment");
            AddApp("Java JDK", "Oracle.JDK.21");
            AddApp("Python 3", "Python.Python.3.12");
            AddApp("Visual Studio", "Microsoft.VisualStudio.2022.Community");
            AddApp("Rider", "JetBrains.Rider");
            AddApp("IntelliJ IDEA", "JetBrains.IntelliJIDEA.Community");
            AddApp("PyCharm", "JetBrains.PyCharm.Community");
            AddApp("Android Studio", "Google.AndroidStudio");
            AddApp("InnoSetup", "SamplePublisher.InnoSetup");
            AddApp("Docker Desktop", "Docker.DockerDesktop");
            AddApp("Node.js LTS", "OpenJS.NodeJS.LTS");
            AddApp("Go", "GoLang.Go");
            AddApp("Rust rustup", "Rustlang.Rustup");
            AddApp("Discord", "Discord.Discord");
            AddApp("Telegram", "Telegram.TelegramDesktop");
            AddApp("WhatsApp", "9NKSQGP7F2NH");
            AddApp("Zoom", "Zoom.Zoom");
            AddApp("Teams", "Microsoft.Teams");
            AddApp("Slack", "SlackTechnologies.Slack");
            AddApp("Thunderbird", "Mozilla.Thunderbird");
            AddApp("Skype", "Microsoft.Skype");
            AddApp("VLC", "VideoLAN.VLC");
            AddApp("mpv", "mpv.net");
            AddApp("Potplayer", "Daum.Potplayer");
            AddApp("Spotify", "Spotify.Spotify");
            AddApp("IINA", "iina");
            AddApp("Gimp", "GIMP.GIMP");
            AddApp("Inkscape", "Inkscape.Inkscape");
            AddApp("Blender", "BlenderFoundation.Blender");
            AddApp("OBS", "OBSProject.OBSStudio");
            AddApp("DaVinci", "BlackmagicDesign.DaVinciResolve");
            AddApp("Shotcut", "Meltytech.Shotcut");
            AddApp("Kdenlive", "KDE.Kdenlive");
            AddApp("7-Zip", "7zip.7zip");
            AddApp("WinRAR", "RARLab.WinRAR");
            AddApp("PowerToys", "Microsoft.PowerToys");
            AddApp("File Explorer", "Microsoft.WindowsTerminal");
            AddApp("Notepad++", "Notepad++.Notepad++");
            AddApp("Office 365", "OfficeInsider.OfficeInsiderSlow");
            AddApp("OneDrive", "Microsoft.OneDrive");
            AddApp("qBittorrent", "qBittorrent.qBittorrent");
            AddApp("Deluge", "DelugeTeam.Deluge");
            AddApp("uTorrent", "BitTorrent.uTorrent");
            AddApp("Free Download Manager", "FreeDownloadManager.FDM");
            AddApp("BitTorrent", "BitTorrent.BitTorrent");
            AddApp("Internet Download Manager", "Tonec.InternetDownloadManager");
            AddApp("Dolby Access", "Dolby.DolbyAtmosForHeadphones");
            AddApp("Dolby Atmos", "Dolby.DolbyAtmos");
            AddApp("AirDroid", "AirDroid.AirDroid.Desktop.Application");
            AddApp("Mundo Notes", "Mundo.Notes");
            AddApp("GitHub Desktop", "GitHub.GitHubDesktop");
            AddApp("Logitech G Hub", "Logitech.GHUB");
            AddApp("Razer Synapse", "Razer.RazerSynapse");
            AddApp("Spicetify", "Spicetify.Spicetify");
            AddApp("FL Studio", "Image-Line.FLStudio");
            AddApp("Fusion", "Autodesk.Fusion360");
            AddApp("Blockbench", "Blockbench.Blockbench");
            AddApp("PixelLab", "pixellab.pixellab");
            AddApp("Krita", "KDE.Krita");
            AddApp("JetBrains Toolbox", "JetBrains.Toolbox");
            AddApp("Postman", "Postman.Postman");
            AddApp("DBeaver", "DBeaver.DBeaver");
            AddApp("MariaDB", "MariaDB.MariaDB");
            AddApp("Arch Linux", "ArchLinux.ArchLinux");
            AddApp("Ubuntu", "Canonical.Ubuntu");
            AddApp("Safing Portmaster", "Safing.Portmaster");
            AddApp("Malwarebytes", "Malwarebytes.Malwarebytes");
            AddApp("Proton VPN", "ProtonAG.ProtonVPN");
            AddApp("NordVPN", "NordSecurity.NordVPN");
            AddApp("Bitwarden", "Bitwarden.Bitwarden");
            AddApp("Google Drive", "Google.GoogleDrive");
            AddApp("Xampp", "ApacheFriends.Xampp.8.2");
            AddApp("WinSCP", "WinSCP.WinSCP");
            AddApp("Impulse", "Acidicoala.Impulse");
            AddApp("Antigravity", "Antigravity.Application");
            AddApp("Audacity", "Audacity.Audacity");
            AddApp("Curseforge App", "Overwolf.CurseForge");
            AddApp("ATLauncher", "ATLauncher.ATLauncher");
            AddApp("Tebex Launcher", "CitizenFX.Tebex");
            AddApp("Anaconda", "Anaconda.Miniconda3");
            AddApp("Streamlabs", "Streamlabs.StreamlabsOBS");
            AddApp("Insomnia", "Kong.Insomnia");
            AddApp("HeidiSQL", "HeidiSQL.HeidiSQL");
            AddApp("JabRef", "JabRef.JabRef");
            AddApp("LibreOffice", "TheDocumentFoundation.LibreOffice");
            AddApp("OnlyOffice", "ONLYOFFICE.DesktopEditors");
            AddApp("Grammarly", "Grammarly.Grammarly");
            AddApp("Advanced Installer", "ExeOutput.AdvancedInstaller");
            AddApp("Node.js", "OpenJS.NodeJS");
            AddApp("Balena Etcher", "Balena.Etcher");
            AddApp("Rufus", "Rufus.Rufus");
            AddApp("PhpStorm", "JetBrains.PhpStorm");
            AddApp("Ollama", "Ollama.Ollama");
            AddApp("Codex App", "9PLM9XGG6VKS");
            AddApp("Claude", "9NT1R1C2HH7J");
            AddApp("Perplexity", "Perplexity.Comet");
            AddApp("pgAdmin", "PostgreSQL.pgAdmin");
            AddApp("Spotube", "SampleDeveloper.Spotube");
            AddApp("NAPS2", "Cyanfish.NAPS2");
            AddApp("Snipping", "Microsoft.ScreenSketch");
            AddApp("Outlook", "Microsoft.Outlook");
            AddApp("Gdebi", "Lanedo.Gdebi");
            AddApp("Backup", "SampleAuthor.KeePass");
            AddApp("HDDScan", "HDDGURU.HDDScan");
            UpdateCounter();
        }

        private void AppSearchBox_Changed(object sender, TextChangedEventArgs e)
        {
            // Both the query and each name are lowercased with the invariant culture, so a query
            // of "  AbC " becomes "abc" and matches a name such as "xABCy".
            var query = SearchBox.Text.Trim().ToLowerInvariant();
            // An empty or whitespace query matches every entry, because Contains("") is always
            // true. The results are kept sorted by name, as in ShowAllApps.
            var filtered = _allApps.Where(a => a.Name.ToLowerInvariant().Contains(query)).OrderBy(a => a.Name);
            VisibleEntries.Clear();
            foreach (var app in filtered)
                VisibleEntries.Add(app);
        }

        /// <summary>
        /// Checks every catalog entry, ticked or not, one awaited winget show at a time, so 125
        /// entries mean 125 sequential child processes with a 50 ms pause after each.
        /// </summary>
        private async void AppInstallButton_Click(object sender, RoutedEventArgs e)
        {
            Log("Paket ID'leri kontrol ediliyor...");

            var missing = 0;

            foreach (var app in _allApps)
            {
                // RunWingetAsync merges stdout and stderr, so an error line on either stream lands
                // in result.
                var result = await RunWingetAsync("winget", $"show --id {app.Id} -e --accept-source-agreements");
                // An empty output, a "No package found" text, the 0x8A150014 code or the "Hata:"
                // text returned on an exception counts as missing. Any other output counts as found.
                if (string.IsNullOrEmpty(result) || result.StartsWith("Hata:") || result.Contains("No package found", StringComparison.OrdinalIgnoreCase) || result.Contains("0x8A150014", StringComparison.OrdinalIgnoreCase))
                {
                    Log($"  {app.Name} bulunamadı veya paket ID geçersiz: {app.Id}");
                    missing++;
                }
                else
                {
                    Log($"  Bulundu: {app.Name}");
                }

                await Task.Delay(50);
            }

            // missing counts only entries that matched one of the failure patterns above.
            Log($"Toplu kontrol bitti. Bulunamayan paket sayısı: {missing}");
        }

        private async void AppInstallButton_ClickSerial(object sender, RoutedEventArgs e)
        {
            // All three checks must pass: an HTTP fetch of the source file, a DNS lookup, then a
            // TCP connect. The last two run synchronously on the UI thread, and the TCP check can
            // wait up to 2 seconds.
            var sourceReachable = await CanReachWingetSource();
            var hostResolved = HasInternetConnection();
            var pingSucceeded = HasWingetPackageRegistry();

            if (!sourceReachable || !hostResolved || !pingSucceeded)
            {
                Log("Winget/paket kaynağına ulaşılamadı. İnternet bağlantısını ve winget kurulumunu kontrol edin.");
                StatusText.Text = "Paket kaynağına erişilemiyor";
                return;
            }

            // Taken from the full catalog, so entries ticked and then hidden by the filter are
            // installed too, in catalog order rather than the visible sorted order.
            var selected = _allApps.Where(a => a.IsSelected).ToList();

            if (!selected.Any())
            {
                Log("Kurulacak uygulama seçilmedi.");
                return;
            }

            Log($"{selected.Count} uygulama sırayla doğrulanarak kurulacak.");
            InstallProgress.Value = 0;
            // The bar counts finished entries against the number selected, so after the third of
            // five entries it stands at 3 of 5.
            InstallProgress.Maximum = selected.Count;

            for (var i = 0; i < selected.Count; i++)
            {
                var app = selected[i];
                StatusText.Text = $"Kuruluyor... ({i + 1}/{selected.Count}): {app.Name}";
                Log($"==> {app.Name}");
                // AlreadyInstalled is tested first because the verifier also sets Verified
                // whenever it is true; the three success branches differ only in their log text,
                // and each one tries to make a desktop shortcut.
                var (verified, usePathRefresh, alreadyInstalled) = await VerifyAppInstalledAsync("winget", $"install --id {app.Id} -e --silent --force --accept-package-agreements --accept-source-agreements");
                if (alreadyInstalled)
                {
                    Log($"  {app.Name} zaten kurulu (paket kaydı var).");
                    FindAndCreateShortcut(app);
                }
                else if (verified && !usePathRefresh)
                {
                    Log($"  {app.Name} winget doğrulamasıyla kurulu.");
                    FindAndCreateShortcut(app);
                }
                else if (verified && usePathRefresh)
                {
                    Log($"  {app.Name} doğrulandı ama kurulum kaydı path tabanlı geldi.");
                    FindAndCreateShortcut(app);
                }
                else
                {
                    Log($"  Kurulamadı: {app.Name}");
                }

                // Advanced after every entry, whether the install succeeded or not.
                InstallProgress.Value = i + 1;
            }

            Log("Sıralı kurulum bitti.");
            // The finished bar stays full for 3 seconds before it resets and the counter is
            // refreshed.
            await Task.Delay(3000);
            InstallProgress.Value = 0;
            UpdateCounter();
        }

        private bool HasInternetConnection()
        {
            // Any exception, including a failed name lookup, yields false.
            try { return Dns.GetHostEntry("cdn.winget.microsoft.com") != null; }
            catch { return false; }
        }

        private bool HasWingetPackageRegistry()
        {
            try
            {
                // A TCP connection to the package source, not an ICMP ping, so networks that
                // block ICMP but reach the source are not refused.
                using var tcp = new TcpClient();
                // Wait(2000) returns false if the connect has not finished within 2 seconds; a
                // failed connect makes Wait throw, which the catch turns into false.
                return tcp.ConnectAsync("cdn.winget.microsoft.com", 443).Wait(2000) && tcp.Connected;
            }
            catch { return false; }
        }

        private async void SetupWingetButton_Click(object sender, RoutedEventArgs e)
        {
            Log("Winget kurulumu yapılıyor...");
            // This path reuses the install verifier: PowerShell registers the App Installer
            // package that provides winget, then updates its sources; only the Verified flag is read.
            var (verified, _, _) = await VerifyAppInstalledAsync("powershell", "-NoProfile -Command \"Add-AppxPackage -RegisterByFamilyName -MainPackage Microsoft.DesktopAppInstaller_8wekyb3d8bbwe; winget source update\"");
            Log(verified ? "Winget kurulumu denendi. Lütfen terminali yeniden başlatıp tekrar check edin." : "Winget kurulamadı.");
        }

        /// <summary>
        /// Runs a process and completes a TaskCompletionSource from its Exited event, so the caller
        /// awaits the outcome without blocking the UI thread; the outcome is classified only after
        /// the combined stdout and stderr text is complete.
        /// </summary>
        private async Task<(bool Verified, bool UsePathRefresh, bool AlreadyInstalled)> VerifyAppInstalledAsync(string fileName, string arguments)
        {
            var completion = new TaskCompletionSource<(bool, bool, bool)>();
            var outputBuilder = new StringBuilder();

            try
            {
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = fileName,
                        Arguments = arguments,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        StandardOutputEncoding = Encoding.UTF8,
                        StandardErrorEncoding = Encoding.UTF8
                    },
                    EnableRaisingEvents = true
                };

                // Both stream handlers append under the same lock because stdout and stderr events
                // can arrive on different threads at once.
                process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (outputBuilder) outputBuilder.AppendLine(e.Data); };
                process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (outputBuilder) outputBuilder.AppendLine(e.Data); };
                process.Exited += (_, _) =>
                {
                    // Waits until the redirected output has been read to its end.
                    process.WaitForExit();
                    // Stripping combining marks lets "zaten eklenmiş" match "zaten eklenmis"; the
                    // dotless "ı" has no decomposition and survives, so the next lines also test
                    // the "tabanlı" spelling.
                    var normalized = RemoveTurkishCharacters(outputBuilder.ToString()).ToLowerInvariant();
                    var isAlreadyInstalled = normalized.Contains("zaten eklenmis") || normalized.Contains("already installed") || normalized.Contains("uygulama zaten");
                    var usePathRefresh = normalized.Contains("path tabanli kurulum") || normalized.Contains("path tabanlı kurulum") || normalized.Contains("path-based installation");
                    // The non-short-circuit | evaluates all three terms; a nonzero exit whose
                    // output says "already installed" still gives (true, false, true).
                    var verified = process.ExitCode == 0 | isAlreadyInstalled | usePathRefresh;
                    completion.TrySetResult((verified, usePathRefresh, isAlreadyInstalled));
                    // Disposed only after the result is set, as nothing reads the process
                    // afterwards.
                    process.Dispose();
                };

                // Handlers are attached before Start, and reading begins only with
                // BeginOutputReadLine and BeginErrorReadLine, so no early output is missed.
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            catch
            {
                // When the process cannot start, the result is all false and the Exited handler
                // never runs.
                completion.TrySetResult((false, false, false));
            }

            return await completion.Task;
        }

        private void FindAndCreateShortcut(AppEntry app)
        {
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var searchPaths = new[]
                {
                    Path.Combine(localAppData, "Programs"),
                    Path.Combine(localAppData, "Microsoft", "WindowsApps"),
                    appData
                };

                string? exePath = null;
                // A name such as "Foo Desktop" becomes "Foo", which is both a folder search key
                // and the shortcut file name.
                var appKeyword = app.Name.Replace(" Desktop", "").Trim();

                foreach (var basePath in searchPaths)
                {
                    if (!Directory.Exists(basePath)) continue;
                    // Only the immediate subfolders of each root are matched by name; files are
                    // then searched recursively inside the matches.
                    var dirs = Directory.GetDirectories(basePath).Where(d =>
                    {
                        var dirName = Path.GetFileName(d).ToLowerInvariant();
                        // A folder name matches on the keyword or on the dot segment after the
                        // publisher, not on a trailing version or edition. For "Mozilla.Firefox" and
                        // "Python.Python.3.12" that segment is "firefox" and "python"; for an ID with
                        // no dots, the whole ID is used.
                        return dirName.Contains(appKeyword.ToLowerInvariant()) || dirName.Contains((app.Id.Split('.').ElementAtOrDefault(1) ?? app.Id).ToLowerInvariant());
                    });
                    foreach (var dir in dirs)
                    {
                        // The first executable returned whose path does not contain "uninstall"
                        // wins; an exception such as an unreadable subfolder reaches the outer
                        // catch and ends the method with no shortcut.
                        exePath = Directory.GetFiles(dir, "*.exe", SearchOption.AllDirectories).FirstOrDefault(f => !f.ToLowerInvariant().Contains("uninstall"));
                        if (exePath != null) break;
                    }
                    if (exePath != null) break;
                }

                if (exePath != null)
                {
                    var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    var shortcutPath = Path.Combine(desktopPath, $"{appKeyword}.lnk");

                    // An existing shortcut of the same name is left as it is, so repeated installs
                    // do not overwrite it.
                    if (!File.Exists(shortcutPath))
                    {
                        Log($"  Masaüstü kısayolu oluşturuluyor: {appKeyword}");
                        // Single quotes are doubled, as PowerShell single-quoted strings require,
                        // so paths containing apostrophes survive inside the script.
                        var shortcutPathEscaped = shortcutPath.Replace("'", "''");
                        var exePathEscaped = exePath.Replace("'", "''");
                        var workingDirEscaped = Path.GetDirectoryName(exePath)?.Replace("'", "''") ?? "";
                        // Uses the WScript.Shell COM object to write the .lnk; the whole script is
                        // wrapped in double quotes inside the command-line argument.
                        var script = $"$ws = New-Object -ComObject WScript.Shell; $sc = $ws.CreateShortcut('{shortcutPathEscaped}'); $sc.TargetPath = '{exePathEscaped}'; $sc.WorkingDirectory = '{workingDirEscaped}'; $sc.Save(); Write-Host 'OK'";
                        var psi = new ProcessStartInfo
                        {
                            FileName = "powershell",
                            Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{script}\"",
                            CreateNoWindow = true,
                            UseShellExecute = false
                        };
                        using var p = Process.Start(psi);
                        // The wait is synchronous, so the install loop does not move on until the
                        // shortcut step ends; success is logged only on exit code 0.
                        p?.WaitForExit();
                        if (p?.ExitCode == 0) Log($"  Kısayol oluşturuldu: {appKeyword}.lnk");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void Log(string line)
        {
            // Dispatcher.Invoke runs the append on the UI thread, so Log can be called from any
            // thread; the lambda's return value is discarded.
            _ = Dispatcher.Invoke(() =>
            {
                LogListBox.Items.Add($"[{DateTime.Now:HH:mm:ss}] {line}");
                // Scrolls to the newest line after every append so the latest entry stays visible.
                LogListBox.ScrollIntoView(LogListBox.Items[^1]);
                return 0;
            });
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when the main window is not a MainWindow.
            if (Application.Current.MainWindow is MainWindow main)
                main.ResetModules();
        }

        private async Task<bool> CanReachWingetSource()
        {
            try
            {
                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(3);
                // GetAsync reads the whole response body before returning, so the 3-second timeout
                // covers the download; a non-success status, a timeout or a network error all give
                // false.
                var response = await http.GetAsync("https://cdn.winget.microsoft.com/cache/source.msix");
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Decomposes the text to FormD, drops every NonSpacingMark and recomposes it, so "ş"
        /// becomes "s" and "ü" becomes "u", while letters without a decomposition stay unchanged.
        /// Null, empty or whitespace-only input returns an empty string.
        /// </summary>
        private static string RemoveTurkishCharacters(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            var normalized = text.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var c in normalized)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }

        /// <summary>
        /// Starts any executable, not only winget, and returns its stdout and stderr as one text,
        /// or "Hata: " plus the exception message if starting fails; the exit code is not read, so
        /// callers judge the result from the text alone.
        /// </summary>
        private async Task<string> RunWingetAsync(string exe, string parameters)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = parameters,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };

                using var process = Process.Start(psi);
                var outputBuilder = new StringBuilder();

                // Handlers are attached after Start but before reading begins, so no output line
                // is lost.
                process!.OutputDataReceived += (_, e) => { if (e.Data != null) lock (outputBuilder) outputBuilder.AppendLine(e.Data); };
                process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (outputBuilder) outputBuilder.AppendLine(e.Data); };

                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                await process.WaitForExitAsync();
                return outputBuilder.ToString();
            }
            catch (Exception ex)
            {
                return $"Hata: {ex.Message}";
            }
        }
    }
}
