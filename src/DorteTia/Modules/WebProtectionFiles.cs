/*
 * The two files the web protection screen edits besides the registry: the hosts file, where only
 * lines marked "# DorteTia" are added or removed, and the JSON backup of the original DNS and
 * registry values taken before the first change.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using App;

namespace DorteTia.Modules;

/// <summary>Lignes du fichier hosts marquées « # DorteTia » ; les autres lignes ne sont jamais touchées.</summary>
internal static class HostsFile
{
    public const string Marker = "# DorteTia";

    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    private static bool IsMarked(string line) => line.TrimEnd().EndsWith(Marker, StringComparison.Ordinal);

    private static List<string> Read(string path) =>
        File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();

    /// <summary>Replaces the earlier marked lines with one blocking line per domain.</summary>
    public static void Apply(string path, IEnumerable<string> domains)
    {
        var lines = Read(path).Where(l => !IsMarked(l)).ToList();
        lines.AddRange(domains.Select(d => $"0.0.0.0 {d} {Marker}"));
        File.WriteAllLines(path, lines, new UTF8Encoding(false));
    }

    /// <summary>Removes the marked lines; returns how many there were.</summary>
    public static int Remove(string path)
    {
        var lines = Read(path);
        var kept = lines.Where(l => !IsMarked(l)).ToList();
        int removed = lines.Count - kept.Count;
        if (removed > 0) File.WriteAllLines(path, kept, new UTF8Encoding(false));
        return removed;
    }

    /// <summary>Domains blocked by the marked lines.</summary>
    public static List<string> MarkedDomains(string path) =>
        Read(path).Where(IsMarked)
            .Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length >= 2)
            .Select(parts => parts[1])
            .ToList();
}

/// <summary>
/// Sauvegarde d'origine (DNS et registre) prise avant la première application, relue par RESTORE.
/// A DNS entry has Kind "Dns", the adapter alias as SubKey and its static servers as Value.
/// </summary>
internal static class WebProtectionBackup
{
    public const string DnsKind = "Dns";

    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorteTia", "webprotection-backup.json");

    /// <summary>An absent file is an empty backup.</summary>
    public static List<SettingEntry> Load(string path) =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<List<SettingEntry>>(File.ReadAllText(path)) ?? new List<SettingEntry>()
            : new List<SettingEntry>();

    public static void Save(string path, List<SettingEntry> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static IEnumerable<SettingEntry> Dns(IEnumerable<SettingEntry> entries) =>
        entries.Where(e => e.Kind == DnsKind);

    /// <summary>Only the values that a mode writes may be put back.</summary>
    public static IEnumerable<SettingEntry> RestorableRegistry(IEnumerable<SettingEntry> entries) =>
        entries.Where(e => e.Kind != DnsKind && ModeCatalog.IsAllowedTarget(e.SubKey, e.Name));
}
