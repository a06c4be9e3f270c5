/*
 * Applies, undoes and reports a web protection mode. ApplyAsync changes nothing when a listed
 * third-party antivirus is found. Otherwise it saves the original DNS servers and HKLM values
 * once, then sets DNS through PowerShell, writes the registry values and updates the hosts file
 * and Firefox preferences. RestoreAsync puts the saved values back, removes the hosts and Firefox
 * changes, and deletes the backup only when every step succeeded. Run executes each action off the
 * UI thread and shows its result lines as coloured text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App;
using Microsoft.Win32;

namespace DorteTia.Modules
{
    /// <summary>
    /// Web protection: applies a ModeProfile (DNS, HKLM policies, hosts, Firefox user.js) after
    /// backing up the originals once, restores them, and analyses the current state.
    /// </summary>
    public partial class WebProtection : UserControl
    {
        /// <summary>
        /// Each PowerShell call may run for at most 60 seconds; after that RunAsync kills it and
        /// reports code -2.
        /// </summary>
        private const int PowerShellTimeoutMs = 60000;

        /// <summary>Antivirus tiers connus, par chemin d'installation.</summary>
        private static readonly (string Name, string[] Paths)[] Antiviruses =
        {
            ("Avast", new[] { @"%ProgramFiles%\Avast Software\Avast\AvastUI.exe" }),
            ("AVG", new[] { @"%ProgramFiles%\AVG\Antivirus\AVGUI.exe" }),
            ("Bitdefender", new[] { @"%ProgramFiles%\Bitdefender\Bitdefender Security\bdagent.exe" }),
            ("ESET", new[] { @"%ProgramFiles%\ESET\ESET Security\egui.exe" }),
            ("McAfee", new[] { @"%ProgramFiles%\McAfee\MSC\mcuicnt.exe" }),
            ("Norton", new[] { @"%ProgramFiles%\Norton\Suite\NortonUI.exe" }),
        };

        // Active physical adapters: "alias|static servers" (empty when the servers are automatic).
        private const string ReadDnsScript =
            "Get-NetAdapter -Physical | Where-Object Status -eq 'Up' | ForEach-Object { " +
            "$ns=(Get-ItemProperty ('HKLM:\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\'+$_.InterfaceGuid) -Name NameServer -ErrorAction SilentlyContinue).NameServer; " +
            "$_.InterfaceAlias+'|'+$ns }";

        // Effective servers of the active physical adapters, for the analysis.
        private const string ShowDnsScript =
            "Get-NetAdapter -Physical | Where-Object Status -eq 'Up' | ForEach-Object { " +
            "$_.InterfaceAlias+'|'+((Get-DnsClientServerAddress -InterfaceIndex $_.ifIndex -AddressFamily IPv4).ServerAddresses -join ',') }";

        public WebProtection()
        {
            InitializeComponent();
        }

        private async void ModeButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold a ProtectionMode member name with matching case, or
            // Enum.Parse throws before Run starts.
            var mode = Enum.Parse<ProtectionMode>((string)((Button)sender).Tag);
            await Run(() => ApplyAsync(ModeCatalog.Get(mode)));
        }

        private async void RestoreButton_Click(object sender, RoutedEventArgs e) => await Run(RestoreAsync);

        private async void AnalysisButton_Click(object sender, RoutedEventArgs e) => await Run(AnalyseAsync);

        /// <summary>Runs an action off the UI thread and shows its status lines.</summary>
        private async Task Run(Func<Task<List<(StatusLevel Level, string Text)>>> action)
        {
            // The panel stays disabled until the result lines are shown, so a second action cannot
            // start while one runs.
            actionsPanel.IsEnabled = false;
            statusPanel.Children.Clear();
            AddStatus(StatusLevel.Busy, "En cours…");
            List<(StatusLevel Level, string Text)> lines;
            try
            {
                // Task.Run unwraps the async delegate, so the registry, file and process work
                // starts on a pool thread; after the await, control returns to the UI thread,
                // where statusPanel can be changed.
                lines = await Task.Run(action);
            }
            catch (Exception ex)
            {
                // Any exception replaces all result lines with one error line.
                lines = new() { (StatusLevel.Error, "Erreur : " + ex.Message) };
            }
            statusPanel.Children.Clear();
            foreach (var (level, text) in lines) AddStatus(level, text);
            actionsPanel.IsEnabled = true;
        }

        private void AddStatus(StatusLevel level, string text) =>
            statusPanel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = LevelBrush(level) });

        /// <summary>
        /// Neutral, and any level not listed, falls to gray.
        /// </summary>
        private static Brush LevelBrush(StatusLevel level) => level switch
        {
            StatusLevel.Busy => Brushes.SteelBlue,
            StatusLevel.Ok => Brushes.Green,
            StatusLevel.Warning => Brushes.DarkOrange,
            StatusLevel.Error => Brushes.Red,
            _ => Brushes.Gray,
        };

        private static (StatusLevel, string) Line(OpResult result) => (result.Success ? StatusLevel.Ok : StatusLevel.Error, result.Message);

        private static async Task<List<(StatusLevel, string)>> ApplyAsync(ModeProfile profile)
        {
            var lines = new List<(StatusLevel, string)> { (StatusLevel.Neutral, profile.Title + " : " + profile.Summary) };
            // Each listed path has its environment variables expanded before the check, and any
            // Evaluate result other than Level.None counts as detected.
            var antivirus = Antiviruses.FirstOrDefault(av =>
            {
                var detector = new ProgramDetector();
                detector.SetName(av.Name);
                detector.SetFilePaths(av.Paths.Select(Environment.ExpandEnvironmentVariables).ToArray());
                return detector.Evaluate() != Level.None;
            });
            // When nothing matches, FirstOrDefault on the tuple array yields a tuple whose Name is
            // null, which this test checks.
            if (antivirus.Name != null)
            {
                lines.Add((StatusLevel.Warning, $"Antivirus tiers détecté ({antivirus.Name}) : aucune modification appliquée."));
                return lines;
            }

            // 1. Originals, once: DNS of adapters not yet saved, registry values not yet saved.
            var adapters = await ReadDnsAsync(ReadDnsScript);
            var backup = WebProtectionBackup.Load(WebProtectionBackup.DefaultPath);
            foreach (var (alias, servers) in adapters)
            {
                // An adapter already in the backup is skipped, so applying a second mode keeps the
                // servers saved first rather than the ones the earlier mode set; aliases compare
                // case-sensitively here. An empty server field means automatic DNS and is saved
                // with Existed false.
                if (WebProtectionBackup.Dns(backup).Any(b => b.SubKey == alias)) continue;
                backup.Add(new SettingEntry { Kind = WebProtectionBackup.DnsKind, SubKey = alias, Name = "NameServer", Existed = servers.Length > 0, Value = servers });
            }
            foreach (var setting in profile.Registry)
            {
                // Registry entries match on SubKey and Name ignoring case, and DNS entries are
                // excluded by Kind, so an alias equal to a subkey cannot block a registry backup.
                if (backup.Any(b => b.Kind != WebProtectionBackup.DnsKind && string.Equals(b.SubKey, setting.SubKey, StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(b.Name, setting.Name, StringComparison.OrdinalIgnoreCase))) continue;
                backup.Add(BackupValue(setting));
            }
            // The backup is saved before any change, so the originals are on disk even if a later
            // step fails.
            WebProtectionBackup.Save(WebProtectionBackup.DefaultPath, backup);
            lines.Add((StatusLevel.Ok, "Sauvegarde d'origine : " + backup.Count + " élément(s)."));

            // 2. DNS
            if (profile.DnsServers.Length == 0)
            {
                lines.Add((StatusLevel.Neutral, "DNS : inchangé pour ce mode."));
            }
            else
            {
                // Each server is quoted, and the results are joined by commas into one PowerShell
                // array; the same list goes to every active adapter.
                var servers = string.Join(",", profile.DnsServers.Select(ProcessRunner.QuoteArgument));
                foreach (var (alias, _) in adapters)
                {
                    var run = await ProcessRunner.RunEncodedAsync(
                        $"Set-DnsClientServerAddress -InterfaceAlias {ProcessRunner.QuoteArgument(alias)} -ServerAddresses ({servers})", PowerShellTimeoutMs);
                    lines.Add(run.IsSuccess()
                        ? (StatusLevel.Ok, $"DNS {alias} : {string.Join(", ", profile.DnsServers)}")
                        : (StatusLevel.Error, $"DNS {alias} : {run.GetError()}"));
                }
                // With no active physical adapter the loop does nothing, so a warning is added
                // instead.
                if (adapters.Count == 0) lines.Add((StatusLevel.Warning, "DNS : aucune carte physique active."));
            }

            // 3. Registry
            var failed = new List<string>();
            foreach (var setting in profile.Registry)
            {
                try
                {
                    // Registry64 opens the 64-bit view whatever the process bitness; a failing
                    // setting is recorded, and the remaining settings are still written.
                    using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    using var key = root.CreateSubKey(setting.SubKey, writable: true);
                    key.SetValue(setting.Name, setting.Value, setting.Kind);
                }
                catch (Exception ex)
                {
                    failed.Add(setting.Name + " : " + ex.Message);
                }
            }
            lines.Add(failed.Count == 0
                ? (StatusLevel.Ok, $"Registre : {profile.Registry.Count} valeur(s) écrite(s).")
                : (StatusLevel.Error, "Registre : " + string.Join(" | ", failed)));

            // 4. Hosts
            try
            {
                HostsFile.Apply(HostsFile.DefaultPath, profile.BlockedDomains);
                lines.Add((StatusLevel.Ok, $"HOSTS : {profile.BlockedDomains.Length} domaine(s) bloqué(s)."));
            }
            catch (Exception ex)
            {
                lines.Add((StatusLevel.Error, "HOSTS : " + ex.Message));
            }

            // 5. Firefox
            int legacy = FirefoxService.RemoveLegacy();
            if (legacy > 0) lines.Add((StatusLevel.Neutral, $"Firefox : {legacy} ancien(s) user.js supprimé(s)."));
            lines.Add(Line(FirefoxService.Apply(profile.FirefoxPrefs)));
            return lines;
        }

        private static async Task<List<(StatusLevel, string)>> RestoreAsync()
        {
            var lines = new List<(StatusLevel, string)>();
            var backup = WebProtectionBackup.Load(WebProtectionBackup.DefaultPath);
            bool ok = true;

            foreach (var dns in WebProtectionBackup.Dns(backup))
            {
                // Saved lists are split on commas and spaces, so "a,b" gives two quoted servers;
                // an empty value gives -ResetServerAddresses, which returns the adapter to
                // automatic DNS.
                var servers = dns.Value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var command = servers.Length == 0
                    ? "-ResetServerAddresses"
                    : "-ServerAddresses (" + string.Join(",", servers.Select(ProcessRunner.QuoteArgument)) + ")";
                var run = await ProcessRunner.RunEncodedAsync(
                    $"Set-DnsClientServerAddress -InterfaceAlias {ProcessRunner.QuoteArgument(dns.SubKey)} {command}", PowerShellTimeoutMs);
                // A failing adapter clears ok, which keeps the backup file, and the other adapters
                // are still tried.
                ok &= run.IsSuccess();
                lines.Add(run.IsSuccess()
                    ? (StatusLevel.Ok, $"DNS {dns.SubKey} : {(servers.Length == 0 ? "automatique" : string.Join(", ", servers))}")
                    : (StatusLevel.Error, $"DNS {dns.SubKey} : {run.GetError()}"));
            }

            int restored = 0;
            foreach (var entry in WebProtectionBackup.RestorableRegistry(backup))
            {
                try
                {
                    // Each entry is restored on its own, and a failure adds its own error line.
                    RestoreValue(entry);
                    restored++;
                }
                catch (Exception ex)
                {
                    ok = false;
                    lines.Add((StatusLevel.Error, $"Registre {entry.Name} : {ex.Message}"));
                }
            }
            // Counts only the values restored; failures appear as separate error lines above.
            lines.Add((StatusLevel.Ok, $"Registre : {restored} valeur(s) rétablie(s)."));

            try
            {
                lines.Add((StatusLevel.Ok, $"HOSTS : {HostsFile.Remove(HostsFile.DefaultPath)} ligne(s) retirée(s)."));
            }
            catch (Exception ex)
            {
                ok = false;
                lines.Add((StatusLevel.Error, "HOSTS : " + ex.Message));
            }

            var firefox = FirefoxService.Remove();
            ok &= firefox.Success;
            lines.Add(Line(firefox));

            // The backup is kept while something could not be put back.
            if (ok && System.IO.File.Exists(WebProtectionBackup.DefaultPath)) System.IO.File.Delete(WebProtectionBackup.DefaultPath);
            return lines;
        }

        /// <summary>
        /// Reports the effective IPv4 DNS servers of each active adapter, how many registry values
        /// of each of the three modes are in place, the blocked hosts domains, the configured
        /// Firefox profiles and whether a backup exists.
        /// </summary>
        private static async Task<List<(StatusLevel, string)>> AnalyseAsync()
        {
            var lines = new List<(StatusLevel, string)>();
            var adapters = await ReadDnsAsync(ShowDnsScript);
            foreach (var (alias, servers) in adapters)
                lines.Add((StatusLevel.Neutral, $"DNS {alias} : {servers}"));
            if (adapters.Count == 0) lines.Add((StatusLevel.Warning, "DNS : aucune carte physique active."));

            foreach (var mode in new[] { ProtectionMode.Safe, ProtectionMode.Hard, ProtectionMode.Ultra })
            {
                var profile = ModeCatalog.Get(mode);
                // object.Equals compares the boxed values: a DWord read back as int 1 equals a
                // setting value of int 1, but a missing value (null) or a value of another type
                // never matches.
                int matching = profile.Registry.Count(s => Equals(ReadValue(s.SubKey, s.Name), s.Value));
                lines.Add((matching == profile.Registry.Count ? StatusLevel.Ok : StatusLevel.Neutral,
                    $"Registre {profile.Title} : {matching}/{profile.Registry.Count} valeur(s) en place."));
            }

            var domains = HostsFile.MarkedDomains(HostsFile.DefaultPath);
            lines.Add((domains.Count > 0 ? StatusLevel.Ok : StatusLevel.Neutral, $"HOSTS : {domains.Count} domaine(s) bloqué(s)."));
            lines.Add((StatusLevel.Neutral, $"Firefox : {FirefoxService.CountConfiguredProfiles()} profil(s) configuré(s)."));
            lines.Add((StatusLevel.Neutral, System.IO.File.Exists(WebProtectionBackup.DefaultPath)
                ? "Sauvegarde d'origine présente (RESTORE disponible)."
                : "Aucune sauvegarde d'origine."));
            return lines;
        }

        /// <summary>Adapter alias and the second field of each "alias|value" line of the script.</summary>
        private static async Task<List<(string Alias, string Value)>> ReadDnsAsync(string script)
        {
            // A failing script throws, so callers never get a partial adapter list.
            var run = await ProcessRunner.RunEncodedAsync(script, PowerShellTimeoutMs);
            if (!run.IsSuccess()) throw new InvalidOperationException("Lecture DNS impossible : " + run.GetError());
            // Lines split on CR and LF, and only lines with exactly one '|' are kept, so an alias
            // containing '|' is dropped. The value is trimmed but the alias is not: "Ethernet|a,b"
            // gives ("Ethernet", "a,b") and "Wi-Fi|" gives ("Wi-Fi", "").
            return run.GetOutput().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Split('|'))
                .Where(p => p.Length == 2)
                .Select(p => (p[0], p[1].Trim()))
                .ToList();
        }

        /// <summary>
        /// Returns null when the subkey or the value is missing.
        /// </summary>
        private static object? ReadValue(string subKey, string name)
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(subKey);
            return key?.GetValue(name);
        }

        /// <summary>
        /// Records whether the value exists. When it does, Kind holds the enum name, for example
        /// DWord, and Value holds the invariant-culture text, both parsed back by RestoreValue. A
        /// missing value keeps the SettingEntry defaults.
        /// </summary>
        private static SettingEntry BackupValue(RegistrySetting setting)
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(setting.SubKey);
            var value = key?.GetValue(setting.Name);
            var entry = new SettingEntry { SubKey = setting.SubKey, Name = setting.Name, Existed = value != null };
            if (key != null && value != null)
            {
                entry.Kind = key.GetValueKind(setting.Name).ToString();
                entry.Value = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            }
            return entry;
        }

        /// <summary>A value that existed is written back with its kind; one that did not is deleted.</summary>
        private static void RestoreValue(SettingEntry entry)
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            if (!entry.Existed)
            {
                // A value that did not exist is deleted; a missing subkey gives null, and then
                // nothing happens.
                using var existing = root.OpenSubKey(entry.SubKey, writable: true);
                existing?.DeleteValue(entry.Name, throwOnMissingValue: false);
                return;
            }
            // Kind round-trips the enum name written by BackupValue. DWord and QWord text is
            // parsed back to int and long with the invariant culture, and every other kind is
            // written as the saved string.
            var kind = Enum.Parse<RegistryValueKind>(entry.Kind);
            object value = kind switch
            {
                RegistryValueKind.DWord => int.Parse(entry.Value, CultureInfo.InvariantCulture),
                RegistryValueKind.QWord => long.Parse(entry.Value, CultureInfo.InvariantCulture),
                _ => entry.Value,
            };
            // CreateSubKey also recreates the subkey if it was removed after the backup.
            using var key = root.CreateSubKey(entry.SubKey, writable: true);
            key.SetValue(entry.Name, value, kind);
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Errors, such as a main window of another type, are ignored.
            try { ((MainWindow)Application.Current.MainWindow).ResetModules(); } catch { }
        }
    }
}
