/*
 * Plain data classes with settable properties and non-null defaults. Together they form the
 * snapshot that NetworkMonitor.ApplyAsync saves through NmSnapshotStore before its first change
 * and that RestoreAsync reads back. It holds registry values, service start settings, scheduled
 * task states and Firefox settings, each tagged with its group.
 */
using System.Collections.Generic;

namespace DorteTia;

/// <summary>Sauvegardes prises avant la première application, relues par la restauration.</summary>
internal sealed class NmSnapshot
{
    /// <summary>
    /// Filled only for the groups that were present at the first application.
    /// </summary>
    public List<NmRegBackup> Registry { get; set; } = new();
    public List<NmServiceBackup> Services { get; set; } = new();
    /// <summary>État de chaque tâche planifiée (clé NmTasks.Key), "ABSENT" si elle manque.</summary>
    public Dictionary<string, string> Tasks { get; set; } = new();
    /// <summary>
    /// Holds at most one entry, and none when the Firefox backup failed or Firefox was absent.
    /// </summary>
    public List<NmFirefoxBackup> Firefox { get; set; } = new();
}

internal sealed class NmRegBackup
{
    public string Group { get; set; } = "";
    public string Hive { get; set; } = "";
    public string SubKey { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Existed { get; set; }
    public string Kind { get; set; } = "";
    public string Value { get; set; } = "";
}

internal sealed class NmServiceBackup
{
    public string Group { get; set; } = "";
    public string Name { get; set; } = "";
    public int StartType { get; set; }
    public bool Delayed { get; set; }
    public bool WasRunning { get; set; }
}

internal sealed class NmFirefoxBackup
{
    public string Group { get; set; } = "";
    public string Dir { get; set; } = "";
    public bool FileExisted { get; set; }
    public bool DirExisted { get; set; }
    public List<NmFirefoxKeyBackup> Keys { get; set; } = new();
}

internal sealed class NmFirefoxKeyBackup
{
    public string Name { get; set; } = "";
    public bool Existed { get; set; }
    public string Json { get; set; } = "";
}
