/*
 * Shows live receive and send rates and a gateway ping for one network interface, refreshed by a
 * one-second timer that runs only while the control is loaded and visible. It also shows the
 * protection state of every NmCatalog group. Run handles both buttons: it executes ApplyAsync or
 * RestoreAsync on a worker thread, then re-reads all states through ReadStatesAsync and shows the
 * collected report lines. ApplyAsync saves one NmSnapshot through NmSnapshotStore before its first
 * change. RestoreAsync replays that snapshot and deletes it only when nothing was reported. Both
 * stop with a message without administrator rights.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DorteTia
{
    /// <summary>
    /// Network: live rates and gateway ping of the active interface, and the telemetry groups of
    /// NmCatalog with their state, applied after a snapshot of the originals and restored from it.
    /// </summary>
    public partial class NetworkMonitor : UserControl
    {
        /// <summary>
        /// DispatcherTimer raises Tick on the UI thread, so OnTick can set the text blocks
        /// directly.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Measures the real time since the last sample, so the rate is correct even when a tick
        /// arrives late.
        /// </summary>
        private readonly Stopwatch _clock = new();
        /// <summary>
        /// Id of the interface whose counters are held in _received and _sent. Null makes the next
        /// tick treat the interface as new, so it only records counters and computes no rate.
        /// </summary>
        private string? _interfaceId;
        private long _received, _sent;
        /// <summary>
        /// Counts ticks since the interface was selected; a ping is sent on every third one.
        /// </summary>
        private int _ticks;
        /// <summary>
        /// Set while a ping is pending, so a slow reply cannot overlap with the next ping started
        /// by a later tick.
        /// </summary>
        private bool _pinging;

        public NetworkMonitor()
        {
            InitializeComponent();
            _timer.Tick += OnTick;
        }

        /// <summary>
        /// Run with a null action only reads and shows the group states.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            StartMonitor();
            await Run(null, "Lecture de l'état…");
        }

        private void OnUnloaded(object sender, RoutedEventArgs e) => _timer.Stop();

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Hiding the control stops sampling; showing it again restarts through StartMonitor.
            if (IsVisible) StartMonitor(); else _timer.Stop();
        }

        private void StartMonitor()
        {
            // Without this check, a Loaded and a visibility change together would reset a running
            // monitor.
            if (_timer.IsEnabled) return;
            // Clearing the id makes the first tick after a pause only record counters, instead of
            // averaging the traffic over the whole pause.
            _interfaceId = null;
            _timer.Start();
        }

        // ---- Live monitor ----

        private static bool IsVirtual(NetworkInterface n) =>
            n.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
            || n.Description.Contains("VMware", StringComparison.OrdinalIgnoreCase)
            || n.Name.StartsWith("vEthernet", StringComparison.OrdinalIgnoreCase);

        private static IPAddress? Gateway(NetworkInterface n) =>
            n.GetIPProperties().GatewayAddresses.Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));

        /// <summary>The first physical interface that is up, one with a default gateway first.</summary>
        private static NetworkInterface? ActiveInterface()
        {
            // Up interfaces, minus loopback, tunnels and those whose description or name marks
            // them as virtual.
            var candidates = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                            && !IsVirtual(n))
                .ToList();
            // Prefers an interface with a gateway, so a connected adapter wins over an idle one;
            // otherwise it takes the first candidate, or null when the list is empty.
            return candidates.FirstOrDefault(n => Gateway(n) != null) ?? candidates.FirstOrDefault();
        }

        private async void OnTick(object? sender, EventArgs e)
        {
            NetworkInterface? active;
            IPInterfaceStatistics? stats = null;
            try
            {
                active = ActiveInterface();
                stats = active?.GetIPStatistics();
            }
            catch (NetworkInformationException) { active = null; }
            if (active == null || stats == null)
            {
                interfaceText.Text = "Aucune interface réseau active.";
                rateText.Text = pingText.Text = "";
                _interfaceId = null;
                return;
            }

            // A new or changed interface gives no rate on this tick, because the stored counters
            // belong to another interface or to none.
            if (active.Id != _interfaceId)
            {
                _interfaceId = active.Id;
                interfaceText.Text = "Interface : " + active.Name + " (" + active.Description + ")";
                rateText.Text = "";
                _ticks = 0;
            }
            else
            {
                // The elapsed time is floored at 1 ms to avoid dividing by zero. For example,
                // 2,048,000 bytes received over 1.0 s shows 2000.0 Ko/s.
                double seconds = Math.Max(_clock.Elapsed.TotalSeconds, 0.001);
                rateText.Text = $"Réception : {(stats.BytesReceived - _received) / seconds / 1024:F1} Ko/s   Envoi : {(stats.BytesSent - _sent) / seconds / 1024:F1} Ko/s";
            }
            _received = stats.BytesReceived;
            _sent = stats.BytesSent;
            // Counters and clock are reset on every successful tick, so the next rate covers
            // exactly one interval.
            _clock.Restart();

            // The tick count restarts at 0 on each interface change. The first tick pings, then
            // ticks 3, 6 and so on, which is about every three seconds.
            if (_ticks++ % 3 != 0 || _pinging) return;
            var gateway = Gateway(active);
            if (gateway == null)
            {
                pingText.Text = "Ping : pas de passerelle.";
                return;
            }
            _pinging = true;
            try
            {
                using var ping = new Ping();
                // A 1000 ms timeout keeps the ping shorter than the three ticks between attempts.
                var reply = await ping.SendPingAsync(gateway, 1000);
                pingText.Text = reply.Status == IPStatus.Success
                    ? $"Ping passerelle {gateway} : {reply.RoundtripTime} ms"
                    : $"Ping passerelle {gateway} : pas de réponse ({reply.Status})";
            }
            catch (Exception ex)
            {
                pingText.Text = "Ping impossible : " + ex.Message;
            }
            finally
            {
                // Cleared in finally so a failed ping does not block all later pings.
                _pinging = false;
            }
        }

        // ---- Telemetry ----

        private async void ApplyButton_Click(object sender, RoutedEventArgs e) => await Run(ApplyAsync, "Application en cours…");

        /// <summary>
        /// Both buttons go through Run, which disables the panel for the whole operation.
        /// </summary>
        private async void RestoreButton_Click(object sender, RoutedEventArgs e) => await Run(RestoreAsync, "Restauration en cours…");

        /// <summary>Runs the action off the UI thread, then re-reads and shows every group's state.</summary>
        private async Task Run(Func<List<string>, Task>? action, string startText)
        {
            // Disabling the panel keeps a second apply or restore from starting while one is
            // running.
            actionsPanel.IsEnabled = false;
            statusText.Text = startText;
            var report = new List<string>();
            try
            {
                // The action appends its own error lines to report, which is shown at the end.
                if (action != null) await Task.Run(() => action(report));
                // The states are re-read after the action, so the list shows the result of the
                // changes and not the expected result.
                var states = await Task.Run(() => ReadStatesAsync(report));
                // Set after the await, back on the UI thread.
                groupList.ItemsSource = states.Select(s => NmCatalog.Title(s.Group) + " : " + Label(s.State)).ToList();
                // "Terminé." is added only when an action ran and reported nothing. A plain read
                // with no errors leaves the status empty.
                if (action != null && report.Count == 0) report.Add("Terminé.");
            }
            catch (Exception ex)
            {
                // An exception from the action or from the read lands here, and the group list
                // keeps its previous items.
                report.Add("Erreur : " + ex.Message);
                NmLog.Write("Télémétrie", ex.Message);
            }
            statusText.Text = string.Join(Environment.NewLine, report);
            actionsPanel.IsEnabled = true;
        }

        /// <summary>
        /// Any state not listed, including Absent, shows as "absent".
        /// </summary>
        private static string Label(NmState state) => state switch
        {
            NmState.Protected => "protégé",
            NmState.NotProtected => "non protégé",
            NmState.Partial => "partiel",
            NmState.NotInstalled => "non installé",
            _ => "absent",
        };

        /// <summary>Browser groups count only when the browser is installed.</summary>
        private static bool IsPresent(NmGroup group) =>
            NmCatalog.BrowserExe(group) == null || NmCatalog.FindBrowser(group) != null;

        /// <summary>
        /// Null when FindBrowser finds no Firefox executable.
        /// </summary>
        private static string? FirefoxDir() =>
            NmCatalog.FindBrowser(NmGroup.Firefox) is string exe ? Path.GetDirectoryName(exe) : null;

        /// <summary>The telemetry services belong to the main telemetry group.</summary>
        private static IEnumerable<string> ServicesOf(NmGroup group) =>
            group == NmGroup.Diag ? NmCatalog.Services : Array.Empty<string>();

        private static List<NmTaskRef> AllTasks() => NmCatalog.AllGroups.SelectMany(NmCatalog.Tasks).ToList();

        /// <summary>
        /// Builds one list of booleans per group, where each entry says whether a setting is
        /// already in its protected form, and derives the group's state from it. All task states
        /// are read in one call beforehand.
        /// </summary>
        private static async Task<List<(NmGroup Group, NmState State)>> ReadStatesAsync(List<string> report)
        {
            var taskStates = await NmTasks.ReadStatesAsync(AllTasks());
            // NmTasks has already written a read error to NmLog.
            if (NmTasks.LastReadError != null) report.Add("Tâches — Lecture impossible : " + NmTasks.LastReadError);
            var states = new List<(NmGroup, NmState)>();
            foreach (var group in NmCatalog.AllGroups)
            {
                // A browser group whose browser is not found is reported as not installed, and
                // none of its settings are checked.
                if (!IsPresent(group))
                {
                    states.Add((group, NmState.NotInstalled));
                    continue;
                }
                var checks = new List<bool>();
                if (group == NmGroup.Firefox)
                {
                    var (telemetry, studies) = NmFirefox.ReadState(FirefoxDir()!);
                    checks.Add(telemetry);
                    checks.Add(studies);
                }
                checks.AddRange(NmCatalog.RegistryTargets(group).Select(NmRegistry.Matches));
                // Services that do not exist add no check, so they cannot make a group look
                // unprotected.
                checks.AddRange(ServicesOf(group).Where(NmServices.Exists).Select(NmServices.IsDisabled));
                foreach (var task in NmCatalog.Tasks(group))
                {
                    // A task missing from the results or read as "ABSENT" adds no check; only
                    // "Disabled" counts as protected.
                    if (taskStates.TryGetValue(NmTasks.Key(task), out var state) && state != "ABSENT")
                        checks.Add(state == "Disabled");
                }
                // For example, checks [true, false, true] give Partial, [true, true] give
                // Protected, [false] gives NotProtected, and an empty list gives Absent.
                states.Add((group, checks.Count == 0 ? NmState.Absent
                    : checks.All(c => c) ? NmState.Protected
                    : checks.Any(c => c) ? NmState.Partial
                    : NmState.NotProtected));
            }
            return states;
        }

        private static async Task ApplyAsync(List<string> report)
        {
            if (!NmWindows.IsAdministrator())
            {
                report.Add("Droits administrateur requis : relancez le programme en tant qu'administrateur.");
                return;
            }
            // Groups whose browser is missing are left out of both the snapshot and the changes.
            var groups = NmCatalog.AllGroups.Where(IsPresent).ToList();
            var tasks = groups.SelectMany(NmCatalog.Tasks).ToList();
            // Task states are read before any change, both for the snapshot and to pick the tasks
            // that exist.
            var taskStates = await NmTasks.ReadStatesAsync(tasks);
            if (NmTasks.LastReadError != null) report.Add("Tâches — Lecture impossible : " + NmTasks.LastReadError);
            string? firefoxDir = groups.Contains(NmGroup.Firefox) ? FirefoxDir() : null;

            // The originals are kept from the first application only.
            if (!NmSnapshotStore.Exists)
            {
                // The dictionary is copied so the snapshot holds its own task states.
                var snapshot = new NmSnapshot { Tasks = new Dictionary<string, string>(taskStates) };
                foreach (var group in groups)
                {
                    snapshot.Registry.AddRange(NmCatalog.RegistryTargets(group).Select(NmRegistry.Backup));
                    foreach (var service in ServicesOf(group))
                        if (NmServices.Backup(group, service) is NmServiceBackup backup) snapshot.Services.Add(backup);
                }
                if (firefoxDir != null)
                {
                    var (backup, skipReason) = NmFirefox.Backup(NmGroup.Firefox, firefoxDir);
                    // A Firefox backup failure is reported, but the snapshot is still saved
                    // without it and the Firefox change below still runs.
                    if (backup != null) snapshot.Firefox.Add(backup);
                    else Fail(report, "Firefox", skipReason);
                }
                // Saved before any change, so a restore can reach the originals even if the apply
                // fails partway.
                NmSnapshotStore.Save(snapshot);
            }

            foreach (var target in groups.SelectMany(NmCatalog.RegistryTargets))
            {
                // Each registry target is tried on its own; one failure is reported and the others
                // still run.
                try { NmRegistry.Apply(target); }
                catch (Exception ex) { Fail(report, "Registre", target.SubKey + "\\" + target.Name + " : " + ex.Message); }
            }
            foreach (var service in groups.SelectMany(ServicesOf).Where(NmServices.Exists))
                Fail(report, "Service", await NmServices.DisableAsync(service), service);
            // Only tasks that were found are disabled; absent or unread ones are not sent to
            // NmTasks.
            var present = tasks.Where(t => taskStates.TryGetValue(NmTasks.Key(t), out var s) && s != "ABSENT").ToList();
            if (present.Count > 0)
                foreach (var (key, error) in await NmTasks.SetEnabledAsync(present, false))
                    Fail(report, "Tâche", error, key);
            if (firefoxDir != null && NmFirefox.Apply(firefoxDir) is string firefoxError)
                Fail(report, "Firefox", firefoxError);
        }

        private static async Task RestoreAsync(List<string> report)
        {
            if (!NmWindows.IsAdministrator())
            {
                report.Add("Droits administrateur requis : relancez le programme en tant qu'administrateur.");
                return;
            }
            var snapshot = NmSnapshotStore.Load();
            if (snapshot == null)
            {
                report.Add("Aucune sauvegarde à restaurer.");
                return;
            }

            // Only backups that NmCatalog.IsAllowedReg accepts for their hive, subkey and name are
            // written back.
            foreach (var backup in snapshot.Registry.Where(b => NmCatalog.IsAllowedReg(b.Hive, b.SubKey, b.Name)))
            {
                try { NmRegistry.Restore(backup); }
                catch (Exception ex) { Fail(report, "Registre", backup.SubKey + "\\" + backup.Name + " : " + ex.Message); }
            }
            foreach (var backup in snapshot.Services)
                Fail(report, "Service", await NmServices.RestoreAsync(backup), backup.Name);
            // Tasks that were enabled are enabled again; disabled or absent ones stay as they are.
            var toEnable = AllTasks().Where(t => snapshot.Tasks.TryGetValue(NmTasks.Key(t), out var s)
                                                 && s != "Disabled" && s != "ABSENT").ToList();
            if (toEnable.Count > 0)
                foreach (var (key, error) in await NmTasks.SetEnabledAsync(toEnable, true))
                    Fail(report, "Tâche", error, key);
            foreach (var backup in snapshot.Firefox)
                Fail(report, "Firefox", NmFirefox.Restore(backup));

            // The snapshot is deleted only when nothing was reported. A failed restore can then be
            // retried, and the next apply takes a new snapshot.
            if (report.Count == 0) NmSnapshotStore.Delete();
        }

        /// <summary>Adds an error (ignored when null) to the report and the log.</summary>
        private static void Fail(List<string> report, string source, string? error, string? item = null)
        {
            // A null error means success, so callers can pass an operation's result straight in.
            if (error == null) return;
            // For example, source "Tâche", item "key" and error "x" give the line "Tâche — key :
            // x".
            var line = item == null ? error : item + " : " + error;
            report.Add(source + " — " + line);
            NmLog.Write(source, line);
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Same swallowed navigation as in the other modules.
            try { ((MainWindow)Application.Current.MainWindow).ResetModules(); } catch { }
        }
    }
}
