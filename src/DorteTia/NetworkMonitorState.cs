/*
 * Keeps a catalog of telemetry settings (registry values per group, two services, scheduled tasks,
 * browser executables) and the helpers that read, back up, apply and restore each kind. Registry
 * targets go through NmRegistry in the 64-bit view. Services are queried and reconfigured by
 * running sc.exe through NmProcess, then polled until they reach the wanted state. Scheduled tasks
 * are handled in one PowerShell script per call, and its output lines are parsed back into
 * per-task results keyed by path plus name. NmSnapshotStore keeps a JSON snapshot in a
 * machine-wide folder and replaces it through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace DorteTia;

/// <summary>Snapshot de l'état des cibles, dans le DataDir du service (lu par l'agent tray).</summary>
internal static class NmSnapshotStore
{
    /// <summary>
    /// The folder sits under CommonApplicationData rather than a per-user folder, so the path
    /// resolves the same whichever account runs the code.
    /// </summary>
    private static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorteTia", "NetworkMonitor");

    private static string FilePath => Path.Combine(DataDir, "telemetry-snapshot.json");

    /// <summary>
    /// Shared by Load and Save; WriteIndented only affects writing, and reading accepts either
    /// layout.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Only checks presence: a file that exists can still fail to parse, in which case Load returns
    /// null.
    /// </summary>
    public static bool Exists => File.Exists(FilePath);

    public static NmSnapshot? Load()
    {
        // Any read or JSON error, including malformed content, ends in null, so a caller cannot
        // tell a missing snapshot from an unreadable one.
        try
        {
            if (!File.Exists(FilePath)) return null;
            return JsonSerializer.Deserialize<NmSnapshot>(File.ReadAllText(FilePath, Encoding.UTF8), Options);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(NmSnapshot snapshot)
    {
        Directory.CreateDirectory(DataDir);
        // Writing to a sibling .tmp and then moving it over the target means a reader never opens
        // a half-written snapshot; without this step Load could hit a truncated file and return
        // null.
        var tmp = FilePath + ".tmp";
        // UTF8Encoding(false) writes no byte order mark.
        File.WriteAllText(tmp, JsonSerializer.Serialize(snapshot, Options), new UTF8Encoding(false));
        File.Move(tmp, FilePath, overwrite: true);
    }

    public static void Delete()
    {
        // Any failure, such as a locked file or denied access, is swallowed, so Delete never
        // throws.
        try { File.Delete(FilePath); } catch { /* déjà absent */ }
    }
}

/// <summary>Cible de registre d'un groupe, avec la valeur saine à appliquer.</summary>
internal sealed class NmRegTarget
{
    /// <summary>
    /// Kind must agree with the boxed Value because Apply passes both to SetValue; the catalog
    /// builds every target through Dw, so each one is a DWord holding an int.
    /// </summary>
    public NmRegTarget(NmGroup group, string hive, string subKey, string name, RegistryValueKind kind, object value)
    {
        Group = group; Hive = hive; SubKey = subKey; Name = name; Kind = kind; Value = value;
    }

    public NmGroup Group { get; }
    /// <summary>
    /// Either "HKCU" or "HKLM"; OpenHive maps any string other than "HKCU" to LocalMachine.
    /// </summary>
    public string Hive { get; }
    public string SubKey { get; }
    public string Name { get; }
    public RegistryValueKind Kind { get; }
    public object Value { get; }
}

/// <summary>Référence d'une tâche planifiée.</summary>
internal sealed class NmTaskRef
{
    /// <summary>
    /// Path carries leading and trailing backslashes, as in a Task Scheduler task path, so Path +
    /// Name forms the full task name that NmTasks.Key returns.
    /// </summary>
    public NmTaskRef(string path, string name) { Path = path; Name = name; }
    public string Path { get; }
    public string Name { get; }
}

/// <summary>Catalogue des réglages télémétrie suivis par le garde-fou.</summary>
internal static class NmCatalog
{
    private const string Chrome = @"SOFTWARE\Policies\Google\Chrome";
    private const string Edge = @"SOFTWARE\Policies\Microsoft\Edge";
    private const string Brave = @"SOFTWARE\Policies\BraveSoftware\Brave";
    private const string CeipPath = @"\Microsoft\Windows\Customer Experience Improvement Program\";
    private const string AppExpPath = @"\Microsoft\Windows\Application Experience\";

    /// <summary>
    /// IsAllowedReg walks this list; Ceip, AppExp and Firefox have no registry targets and
    /// contribute nothing to it.
    /// </summary>
    public static readonly NmGroup[] AllGroups =
    {
        NmGroup.Diag, NmGroup.Ceip, NmGroup.AppExp, NmGroup.Bing,
        NmGroup.AdvertisingId, NmGroup.ActivityHistory,
        NmGroup.Chrome, NmGroup.Brave, NmGroup.Edge, NmGroup.Firefox,
    };

    public static readonly string[] Services = { "DiagTrack", "dmwappushservice" };
    /// <summary>
    /// Only value names: no hive or key goes with them here, and RegistryTargets has no Firefox
    /// case, so Firefox yields an empty target list.
    /// </summary>
    public static readonly string[] FirefoxKeys = { "DisableTelemetry", "DisableFirefoxStudies" };

    /// <summary>
    /// Any group not listed falls back to its enum name.
    /// </summary>
    public static string Title(NmGroup g) => g switch
    {
        NmGroup.Diag => "DiagTrack (télémétrie principale)",
        NmGroup.Ceip => "CEIP",
        NmGroup.AppExp => "Application Experience",
        NmGroup.Bing => "Bing Search (menu Démarrer)",
        NmGroup.AdvertisingId => "Advertising ID",
        NmGroup.ActivityHistory => "Historique d’activités",
        NmGroup.Chrome => "Chrome",
        NmGroup.Brave => "Brave",
        NmGroup.Edge => "Edge",
        NmGroup.Firefox => "Firefox",
        _ => g.ToString(),
    };

    /// <summary>
    /// The int is boxed as object, which is what lets Matches test target.Value is int for every
    /// catalog entry.
    /// </summary>
    private static NmRegTarget Dw(NmGroup g, string hive, string subKey, string name, int value) =>
        new NmRegTarget(g, hive, subKey, name, RegistryValueKind.DWord, value);

    /// <summary>
    /// Ceip, AppExp and Firefox fall to the empty default. Every value is 0 except
    /// DisableSearchBoxSuggestions, which is 1. HKCU targets affect only the account the code runs
    /// under.
    /// </summary>
    public static IReadOnlyList<NmRegTarget> RegistryTargets(NmGroup g) => g switch
    {
        NmGroup.Diag => new[] { Dw(g, "HKLM", @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 0) },
        NmGroup.Bing => new[]
        {
            Dw(g, "HKCU", @"Software\Microsoft\Windows\CurrentVersion\Search", "BingSearchEnabled", 0),
            Dw(g, "HKCU", @"Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", 1),
        },
        NmGroup.AdvertisingId => new[]
        {
            Dw(g, "HKCU", @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0),
        },
        NmGroup.ActivityHistory => new[]
        {
            Dw(g, "HKLM", @"SOFTWARE\Policies\Microsoft\Windows\System", "EnableActivityFeed", 0),
            Dw(g, "HKLM", @"SOFTWARE\Policies\Microsoft\Windows\System", "PublishUserActivities", 0),
            Dw(g, "HKLM", @"SOFTWARE\Policies\Microsoft\Windows\System", "UploadUserActivities", 0),
        },
        NmGroup.Chrome => new[]
        {
            Dw(g, "HKLM", Chrome, "MetricsReportingEnabled", 0),
            Dw(g, "HKLM", Chrome, "UrlKeyedAnonymizedDataCollectionEnabled", 0),
        },
        NmGroup.Brave => new[] { Dw(g, "HKLM", Brave, "MetricsReportingEnabled", 0) },
        NmGroup.Edge => new[]
        {
            Dw(g, "HKLM", Edge, "MetricsReportingEnabled", 0),
            Dw(g, "HKLM", Edge, "DiagnosticData", 0),
            Dw(g, "HKLM", Edge, "PersonalizationReportingEnabled", 0),
            Dw(g, "HKLM", Edge, "ShowRecommendationsEnabled", 0),
            Dw(g, "HKLM", Edge, "EdgeShoppingAssistantEnabled", 0),
            Dw(g, "HKLM", Edge, "ExperimentationAndConfigurationServiceControl", 0),
            Dw(g, "HKLM", Edge, "SendSiteInfoToImproveServices", 0),
        },
        _ => Array.Empty<NmRegTarget>(),
    };

    /// <summary>
    /// Only Ceip and AppExp have tasks; for example Key gives "\Microsoft\Windows\Application
    /// Experience\AitAgent" for the third AppExp entry.
    /// </summary>
    public static IReadOnlyList<NmTaskRef> Tasks(NmGroup g) => g switch
    {
        NmGroup.Ceip => new[]
        {
            new NmTaskRef(CeipPath, "Consolidator"),
            new NmTaskRef(CeipPath, "UsbCeip"),
        },
        NmGroup.AppExp => new[]
        {
            new NmTaskRef(AppExpPath, "ProgramDataUpdater"),
            new NmTaskRef(AppExpPath, "StartupAppTask"),
            new NmTaskRef(AppExpPath, "AitAgent"),
            new NmTaskRef(AppExpPath, "PcaPatchDbTask"),
        },
        _ => Array.Empty<NmTaskRef>(),
    };

    /// <summary>Exécutable navigateur correspondant à un groupe, null pour les autres.</summary>
    public static string? BrowserExe(NmGroup g) => g switch
    {
        NmGroup.Chrome => "chrome.exe",
        NmGroup.Brave => "brave.exe",
        NmGroup.Edge => "msedge.exe",
        NmGroup.Firefox => "firefox.exe",
        _ => null,
    };

    /// <summary>Emplacement du navigateur, ou null s'il n'est pas installé.</summary>
    public static string? FindBrowser(NmGroup g) => g switch
    {
        NmGroup.Chrome => NmApps.FindExe("chrome.exe",
            @"%ProgramFiles%\Google\Chrome\Application\chrome.exe",
            @"%ProgramFiles(x86)%\Google\Chrome\Application\chrome.exe",
            @"%LocalAppData%\Google\Chrome\Application\chrome.exe"),
        NmGroup.Brave => NmApps.FindExe("brave.exe",
            @"%ProgramFiles%\BraveSoftware\Brave-Browser\Application\brave.exe",
            @"%ProgramFiles(x86)%\BraveSoftware\Brave-Browser\Application\brave.exe",
            @"%LocalAppData%\BraveSoftware\Brave-Browser\Application\brave.exe"),
        NmGroup.Edge => NmApps.FindExe("msedge.exe",
            @"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe",
            @"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe"),
        NmGroup.Firefox => NmApps.FindExe("firefox.exe",
            @"%ProgramFiles%\Mozilla Firefox\firefox.exe",
            @"%ProgramFiles(x86)%\Mozilla Firefox\firefox.exe"),
        _ => null,
    };

    /// <summary>
    /// Built lazily on the first IsAllowedReg call; the catalog is static, so the set never needs
    /// rebuilding.
    /// </summary>
    private static HashSet<string>? _allowedReg;

    /// <summary>Restauration amont : seules les valeurs du catalogue sont modifiables.</summary>
    public static bool IsAllowedReg(string hive, string subKey, string name)
    {
        if (_allowedReg == null)
        {
            _allowedReg = new HashSet<string>();
            foreach (var g in AllGroups)
                foreach (var t in RegistryTargets(g))
                    _allowedReg.Add((t.Hive + "|" + t.SubKey + "|" + t.Name).ToLowerInvariant());
        }
        // The lookup key is built the same way, so the match ignores case in all three parts.
        // "hklm" matches "HKLM", but a hive spelled "HKEY_LOCAL_MACHINE" does not.
        return _allowedReg.Contains((hive + "|" + subKey + "|" + name).ToLowerInvariant());
    }
}

/// <summary>Accès au registre.</summary>
internal static class NmRegistry
{
    /// <summary>
    /// The 64-bit view keeps Policies paths from being redirected to WOW6432Node when the process
    /// runs as 32-bit.
    /// </summary>
    public static RegistryKey OpenHive(string hive)
        => RegistryKey.OpenBaseKey(hive == "HKCU" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine,
            RegistryView.Registry64);

    /// <summary>Valeur (null si la clé ou la valeur n'existe pas).</summary>
    public static object? Read(string hive, string subKey, string name)
    {
        // Any exception, such as denied access, is reported as null, the same as a missing key or
        // value.
        try
        {
            using var root = OpenHive(hive);
            using var key = root.OpenSubKey(subKey, writable: false);
            return key?.GetValue(name);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// GetValue returns a boxed int only for REG_DWORD data; a QWORD comes back as long and a
    /// string as string, so both give null here.
    /// </summary>
    public static int? ReadInt(string hive, string subKey, string name)
        => Read(hive, subKey, name) is int v ? v : null;

    /// <summary>Ne valide que les valeurs DWord du catalogue.</summary>
    public static bool Matches(NmRegTarget target)
    {
        // False when the value is absent or stored under another type: a REG_SZ "0" does not match
        // a DWord target of 0.
        var value = Read(target.Hive, target.SubKey, target.Name);
        return value is int a && target.Value is int b && a == b;
    }

    /// <summary>
    /// Records whether the value existed and, if so, its kind name and an invariant string of its
    /// data. Restore later accepts only the "DWord" kind.
    /// </summary>
    public static NmRegBackup Backup(NmRegTarget target)
    {
        var backup = new NmRegBackup { Group = target.Group.ToString(), Hive = target.Hive, SubKey = target.SubKey, Name = target.Name };
        using var root = OpenHive(target.Hive);
        using var key = root.OpenSubKey(target.SubKey, writable: false);
        var value = key?.GetValue(target.Name);
        // A missing key or a missing value both count as not existing; Kind and Value keep their
        // defaults.
        if (key == null || value == null)
        {
            backup.Existed = false;
            return backup;
        }
        backup.Existed = true;
        backup.Kind = key.GetValueKind(target.Name).ToString();
        // DWord data comes back as int and can be negative: 0xFFFFFFFF is stored as "-1", and
        // Restore parses it back to the same bits.
        backup.Value = value is int n ? n.ToString(CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        return backup;
    }

    public static void Apply(NmRegTarget target)
    {
        using var root = OpenHive(target.Hive);
        // CreateSubKey creates any missing intermediate keys or opens the existing one, so a
        // policy can be written under a Policies path that does not exist yet.
        using var key = root.CreateSubKey(target.SubKey, writable: true)
            ?? throw new InvalidOperationException("Clé de registre inaccessible : " + target.SubKey);
        key.SetValue(target.Name, target.Value, target.Kind);
    }

    public static void Restore(NmRegBackup backup)
    {
        // A value that existed is rewritten as it was. A value that did not exist is deleted, and
        // its empty key chain is then pruned.
        if (backup.Existed)
        {
            // Non-DWord backups and unparsable values throw before anything is opened, so the
            // registry is left untouched.
            if (backup.Kind != "DWord" || !int.TryParse(backup.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                throw new NotSupportedException("Type de valeur non restaurable : " + backup.Kind);
            using var root = OpenHive(backup.Hive);
            using var key = root.CreateSubKey(backup.SubKey, writable: true)
                ?? throw new InvalidOperationException("Clé de registre inaccessible : " + backup.SubKey);
            key.SetValue(backup.Name, n, RegistryValueKind.DWord);
            return;
        }

        // If the key is missing there is nothing to delete; DeleteValue is also told not to throw
        // when the value is missing.
        using (var root = OpenHive(backup.Hive))
        using (var key = root.OpenSubKey(backup.SubKey, writable: true))
            key?.DeleteValue(backup.Name, throwOnMissingValue: false);
        // Pruning runs only after the deletion, because an earlier Apply may have created the
        // whole key chain just to hold this value.
        PruneIfEmpty(backup.Hive, backup.SubKey);
    }

    /// <summary>Supprime les sous-clés vides d'une stratégie (jamais hors \Policies\).</summary>
    private static void PruneIfEmpty(string hive, string subKey)
    {
        // Keys outside a \Policies\ path are never removed, e.g. the Search and AdvertisingInfo
        // keys under CurrentVersion stay even when empty.
        if (!subKey.Contains(@"\Policies\", StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            using var root = OpenHive(hive);
            var current = subKey;
            // Walks upward until it meets the first level that still holds values or subkeys. For
            // SOFTWARE\Policies\Google\Chrome it deletes Chrome, then Google if empty. The next
            // parent is SOFTWARE\Policies, which lacks the trailing backslash, so the Policies key
            // itself is kept.
            while (!string.IsNullOrEmpty(current))
            {
                using var key = root.OpenSubKey(current, writable: false);
                if (key == null || key.ValueCount > 0 || key.SubKeyCount > 0) break;
                root.DeleteSubKey(current, throwOnMissingSubKey: false);
                var cut = current.LastIndexOf('\\');
                // A cut at or before the start means there is no parent left to check.
                if (cut <= 0) break;
                current = current[..cut];
                if (!current.Contains(@"\Policies\", StringComparison.OrdinalIgnoreCase)) break;
            }
        }
        catch
        {
            // Nettoyage best-effort.
        }
    }
}

/// <summary>Services de télémétrie : état, arrêt/démarrage et type via sc.exe.</summary>
internal static class NmServices
{
    /// <summary>
    /// Matches the state line of sc query output, e.g. "STATE : 4 RUNNING"; group 2 is the state
    /// name that callers compare.
    /// </summary>
    private static readonly Regex StateRegex = new(@"(\d)\s+(STOPPED|START_PENDING|STOP_PENDING|RUNNING|CONTINUE_PENDING|PAUSE_PENDING|PAUSED)",
        RegexOptions.Compiled);

    /// <summary>
    /// Its Start value uses the ServiceStartMode numbers: 2 automatic, 3 manual, 4 disabled.
    /// </summary>
    private static string KeyPath(string name) => @"SYSTEM\CurrentControlSet\Services\" + name;

    public static bool Exists(string name)
    {
        try
        {
            using var sc = new System.ServiceProcess.ServiceController(name);
            // The constructor does not look the service up; reading Status does, and throws if no
            // such service exists, which ends in false.
            _ = sc.Status;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when the service cannot be queried. StartType falls back to Manual (3) when
    /// Start is unreadable. Delayed is true only for DelayedAutostart == 1, and WasRunning also
    /// counts StartPending.
    /// </summary>
    public static NmServiceBackup? Backup(NmGroup group, string name)
    {
        try
        {
            using var sc = new System.ServiceProcess.ServiceController(name);
            var state = sc.Status;
            return new NmServiceBackup
            {
                Group = group.ToString(),
                Name = name,
                StartType = NmRegistry.ReadInt("HKLM", KeyPath(name), "Start") ?? (int)ServiceStartMode.Manual,
                Delayed = (NmRegistry.ReadInt("HKLM", KeyPath(name), "DelayedAutostart") ?? 0) == 1,
                WasRunning = state is System.ServiceProcess.ServiceControllerStatus.Running
                    or System.ServiceProcess.ServiceControllerStatus.StartPending,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A missing Start value gives null, which is not equal to 4, so the result is false.
    /// </summary>
    public static bool IsDisabled(string name) => NmRegistry.ReadInt("HKLM", KeyPath(name), "Start") == (int)ServiceStartMode.Disabled;

    /// <summary>
    /// Null when sc.exe fails or no state line matches; callers compare against fixed names, so
    /// null never equals the wanted state.
    /// </summary>
    private static async Task<string?> QueryStateAsync(string name)
    {
        var run = await NmProcess.RunAsync("sc.exe", "query " + name, 10000);
        if (!run.Succeeded) return null;
        var match = StateRegex.Match(run.Output);
        return match.Success ? match.Groups[2].Value : null;
    }

    /// <summary>
    /// Checks first, then the deadline, then waits 500 ms. With 15 seconds that is about 30 polls,
    /// plus the time each sc.exe run takes.
    /// </summary>
    private static async Task<bool> WaitForStateAsync(string name, string wanted, int seconds)
    {
        var limit = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            if (await QueryStateAsync(name) == wanted) return true;
            if (DateTime.UtcNow >= limit) return false;
            await Task.Delay(500);
        }
    }

    /// <summary>Arrête un service (null si OK, message d'erreur sinon).</summary>
    private static async Task<string?> StopAsync(string name)
    {
        // Returning early for a stopped service avoids sending a stop request that sc.exe would
        // reject.
        if (await QueryStateAsync(name) == "STOPPED") return null;
        var run = await NmProcess.RunAsync("sc.exe", "stop " + name, 20000);
        // 1062 = déjà arrêté : considéré comme un succès.
        if (!run.Succeeded && run.ExitCode != 1062)
        {
            var error = "arrêt impossible : " + run.FirstLine;
            NmLog.Write("Service", name + " : " + error);
            return error;
        }
        // The stop request can leave the service in STOP_PENDING, so success is reported only once
        // STOPPED is seen within 15 seconds.
        if (await WaitForStateAsync(name, "STOPPED", 15)) return null;
        NmLog.Write("Service", name + " : délai d'attente dépassé lors de l'arrêt");
        return "délai d'attente dépassé lors de l'arrêt";
    }

    /// <summary>Démarre un service (null si OK, message d'erreur sinon).</summary>
    private static async Task<string?> StartAsync(string name)
    {
        // Same pattern as StopAsync: skip if already running, treat "already running" as success,
        // then poll for RUNNING.
        if (await QueryStateAsync(name) == "RUNNING") return null;
        var run = await NmProcess.RunAsync("sc.exe", "start " + name, 20000);
        if (!run.Succeeded && run.ExitCode != 1056) // 1056 : déjà démarré
        {
            var error = "démarrage impossible : " + run.FirstLine;
            NmLog.Write("Service", name + " : " + error);
            return error;
        }
        if (await WaitForStateAsync(name, "RUNNING", 15)) return null;
        NmLog.Write("Service", name + " : délai d'attente dépassé lors du démarrage");
        return "délai d'attente dépassé lors du démarrage";
    }

    /// <summary>
    /// The start type is set to disabled even when stopping failed. A config failure is returned as
    /// the error; otherwise a stop failure becomes a notice that the change applies at the next
    /// boot, and null means both steps worked.
    /// </summary>
    public static async Task<string?> DisableAsync(string name)
    {
        var stopError = await StopAsync(name);
        var config = await NmProcess.RunAsync("sc.exe", "config " + name + " start= disabled", 15000);
        if (!config.Succeeded)
            return "désactivation impossible : " + config.FirstLine;
        return stopError == null ? null : "désactivé, mais arrêt impossible maintenant (effectif au prochain démarrage) : " + stopError;
    }

    public static async Task<string?> RestoreAsync(NmServiceBackup backup)
    {
        // Maps the saved Start value to sc.exe keywords, e.g. StartType 2 with Delayed true gives
        // "start= delayed-auto". Boot and system types (0, 1) map to "" and are refused.
        var mode = backup.StartType switch
        {
            (int)ServiceStartMode.Automatic => backup.Delayed ? "delayed-auto" : "auto",
            (int)ServiceStartMode.Manual => "demand",
            (int)ServiceStartMode.Disabled => "disabled",
            _ => "",
        };
        if (mode == "") return $"type de démarrage {backup.StartType} non restaurable";
        // sc.exe needs the space after "start=".
        var config = await NmProcess.RunAsync("sc.exe", "config " + backup.Name + " start= " + mode, 15000);
        if (!config.Succeeded) return "restauration impossible : " + config.FirstLine;
        // The service is restarted only if it was running when backed up, even when its start type
        // is automatic.
        if (backup.WasRunning)
        {
            var startError = await StartAsync(backup.Name);
            if (startError != null) return "type de démarrage rétabli, mais " + startError;
        }
        return null;
    }
}

/// <summary>Tâches planifiées : lecture d'état et activation/désactivation via PowerShell.</summary>
internal static class NmTasks
{
    /// <summary>
    /// Set on every ReadStatesAsync call: null after success, otherwise the first output line of
    /// the failed run.
    /// </summary>
    public static string? LastReadError { get; private set; }

    /// <summary>
    /// One PowerShell process handles every task. Each task adds a line "path+name|State", or
    /// "|ABSENT" when it is missing. On failure the dictionary comes back empty, and its keys
    /// ignore case to match Key(t).
    /// </summary>
    public static async Task<Dictionary<string, string>> ReadStatesAsync(IEnumerable<NmTaskRef> tasks)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var script = new StringBuilder("$r=@(); ");
        foreach (var t in tasks)
        {
            var p = NmProcess.Quote(t.Path);
            var n = NmProcess.Quote(t.Name);
            script.Append($"$t=Get-ScheduledTask -TaskPath {p} -TaskName {n} -ErrorAction SilentlyContinue; ");
            script.Append($"if($t){{$r+=({p}+{n}+'|'+$t.State)}}else{{$r+=({p}+{n}+'|ABSENT')}}; ");
        }
        script.Append("[string]::Join([Environment]::NewLine,$r)");
        var run = await NmProcess.RunPowerShellAsync(script.ToString(), 30000);
        LastReadError = run.Succeeded ? null : run.FirstLine;
        if (!run.Succeeded)
        {
            NmLog.Write("Tâches", "Lecture impossible : " + run.FirstLine);
            return result;
        }
        foreach (var line in run.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // The last '|' separates key from state, e.g. "\Microsoft\Windows\Customer Experience
            // Improvement Program\Consolidator|Disabled" gives that path as key and "Disabled" as
            // state; lines without a key are skipped.
            var sep = line.LastIndexOf('|');
            if (sep <= 0) continue;
            result[line[..sep]] = line[(sep + 1)..].Trim();
        }
        return result;
    }

    public static string Key(NmTaskRef t) => t.Path + t.Name;

    /// <summary>Active (true) ou désactive (false) les tâches ; null = OK, message sinon.</summary>
    public static async Task<Dictionary<string, string?>> SetEnabledAsync(IEnumerable<NmTaskRef> tasks, bool enable)
    {
        // Every task is first given "aucune réponse" after a successful run, or the run's first
        // line after a failed one, so tasks absent from the output still get a message.
        var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var cmdlet = enable ? "Enable-ScheduledTask" : "Disable-ScheduledTask";
        var script = new StringBuilder("$r=@(); ");
        foreach (var t in tasks)
        {
            var p = NmProcess.Quote(t.Path);
            var n = NmProcess.Quote(t.Name);
            // Each task has its own try/catch, so one failure does not stop the others. Lines read
            // "OK|key" or "ERR|key|message".
            script.Append($"try{{{cmdlet} -TaskPath {p} -TaskName {n} -ErrorAction Stop | Out-Null; $r+=('OK|'+{p}+{n})}}");
            script.Append($"catch{{$r+=('ERR|'+{p}+{n}+'|'+$_.Exception.Message)}}; ");
        }
        script.Append("[string]::Join([Environment]::NewLine,$r)");
        var run = await NmProcess.RunPowerShellAsync(script.ToString(), 60000);
        foreach (var t in tasks) result[Key(t)] = run.Succeeded ? "aucune réponse" : run.FirstLine;
        if (!run.Succeeded) return result;
        foreach (var line in run.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // The message is rejoined from the third part onward, so a '|' inside an exception
            // message is kept.
            var parts = line.Split('|');
            if (parts[0] == "OK" && parts.Length >= 2) result[parts[1]] = null;
            else if (parts[0] == "ERR" && parts.Length >= 3) result[parts[1]] = string.Join("|", parts, 2, parts.Length - 2);
        }
        return result;
    }
}

/// <summary>
/// Identity and Windows edition helpers.
/// </summary>
internal static class NmWindows
{
    /// <summary>
    /// Checks the current token, so a process started without elevation under UAC reports false
    /// even for an administrator account.
    /// </summary>
    public static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public static string CurrentSid()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Empty string when the token carries no user SID.
        return identity.User?.Value ?? "";
    }

    /// <summary>AllowTelemetry=0 n'est honoré que sur Entreprise/Education/Server.</summary>
    public static bool HonorsTelemetryZero()
    {
        // A missing or non-string EditionID becomes "" and gives false; "Professional" gives
        // false, while any edition containing "Enterprise" gives true.
        var edition = NmRegistry.Read("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID") as string ?? "";
        return edition.Contains("Enterprise", StringComparison.OrdinalIgnoreCase)
               || edition.Contains("Education", StringComparison.OrdinalIgnoreCase)
               || edition.Contains("Server", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Résolution des emplacements d'applications : registre App Paths puis chemins fixes.</summary>
internal static class NmApps
{
    /// <summary>
    /// Search order is HKLM 64-bit, HKLM 32-bit, HKCU 64-bit, HKCU 32-bit, then the fallbacks in
    /// the order given. The first path that exists on disk wins, and null means none was found.
    /// </summary>
    public static string? FindExe(string exeName, params string[] fallbacks)
    {
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var root = RegistryKey.OpenBaseKey(hive, view);
                    using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exeName);
                    // GetValue(null) reads the key's default value; surrounding quotes are trimmed
                    // so File.Exists gets a plain path.
                    var value = (key?.GetValue(null) as string)?.Trim('"');
                    if (!string.IsNullOrEmpty(value) && File.Exists(value)) return value;
                }
                catch
                {
                    // Hive non chargé ou droits insuffisants : essai suivant.
                }
            }
        }
        foreach (var fallback in fallbacks)
        {
            // Variables such as %ProgramFiles(x86)% are expanded; an undefined variable stays
            // literal, so File.Exists fails and the next fallback is tried.
            var expanded = Environment.ExpandEnvironmentVariables(fallback);
            if (File.Exists(expanded)) return expanded;
        }
        return null;
    }
}
