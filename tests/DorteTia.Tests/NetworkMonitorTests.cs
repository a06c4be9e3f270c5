/*
 * Exercises the network-monitor pieces: the registry allow-list in NmCatalog, NmFirefox editing a
 * policies.json under an install folder and undoing it from a backup, and NmSnapshotStore
 * persisting the backups taken before an Apply. The Firefox tests follow the order the code needs:
 * Backup first, then Apply, then Restore with that backup. A null result from Apply or Restore is
 * treated as success, and a non-null one as a refusal.
 */
using System.Text.Json.Nodes;

namespace DorteTia.Tests;

public class NetworkMonitorTests
{
    [Fact]
    public void NmCatalog_AllowsOnlyCatalogRegistryValues()
    {
        var diag = NmCatalog.RegistryTargets(NmGroup.Diag).Single();
        // The hive and subkey are matched regardless of case, so lower-case "hklm" and a
        // lower-cased subkey still pass.
        Assert.True(NmCatalog.IsAllowedReg("hklm", diag.SubKey.ToLowerInvariant(), diag.Name));
        // Only the short hive form is accepted; the long spelling of the same hive is rejected.
        Assert.False(NmCatalog.IsAllowedReg("HKEY_LOCAL_MACHINE", diag.SubKey, diag.Name));
        Assert.False(NmCatalog.IsAllowedReg("HKLM", diag.SubKey, "Other"));
        Assert.Empty(NmCatalog.RegistryTargets(NmGroup.Firefox));
    }

    [Fact]
    public void NmFirefox_NewFileIsAppliedThenRemovedWithItsFolder()
    {
        using var install = new TempFolder();
        // With no policies.json present, Backup still succeeds and gives no skip reason.
        var (backup, skip) = NmFirefox.Backup(NmGroup.Firefox, install.Path);
        Assert.Null(skip);

        Assert.Null(NmFirefox.Apply(install.Path));
        Assert.Equal((true, true), NmFirefox.ReadState(install.Path));

        Assert.Null(NmFirefox.Restore(backup));
        // The distribution folder did not exist before Apply, so Restore is expected to delete the
        // folder it created, not just the file.
        Assert.False(Directory.Exists(Path.Combine(install.Path, "distribution")));
        Assert.Equal((false, false), NmFirefox.ReadState(install.Path));
    }

    [Fact]
    public void NmFirefox_KeepsOtherPoliciesAndPutsBackPriorValues()
    {
        using var install = new TempFolder();
        // The input carries a comment and trailing commas, so Backup and Apply have to accept that
        // relaxed JSON.
        var path = install.File(Path.Combine("distribution", "policies.json"),
            "{ // entreprise\n \"policies\": { \"DisableTelemetry\": false, \"BlockAboutConfig\": true, }, \"other\": 1 }");
        var (backup, _) = NmFirefox.Backup(NmGroup.Firefox, install.Path);

        Assert.Null(NmFirefox.Apply(install.Path));
        Assert.Null(NmFirefox.Restore(backup));

        // JsonNode.Parse with default options rejects comments and trailing commas, so this only
        // passes if Restore writes strict JSON.
        var root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        var policies = root["policies"]!.AsObject();
        Assert.False(policies["DisableTelemetry"]!.GetValue<bool>());
        Assert.True(policies["BlockAboutConfig"]!.GetValue<bool>());
        // A policy that was absent before Apply must be absent again after Restore, while prior
        // values and unrelated top-level keys return as they were.
        Assert.False(policies.ContainsKey("DisableFirefoxStudies"));
        Assert.Equal(1, root["other"]!.GetValue<int>());
    }

    [Fact]
    public void NmFirefox_UnreadablePoliciesAreLeftUntouched()
    {
        using var install = new TempFolder();
        var path = install.File(Path.Combine("distribution", "policies.json"), "[ not an object");
        // A file that is not a JSON object yields no backup but a skip reason instead.
        var (backup, skip) = NmFirefox.Backup(NmGroup.Firefox, install.Path);
        Assert.Null(backup);
        Assert.NotNull(skip);
        // Apply refuses with a message and leaves the unreadable file byte for byte as it was.
        Assert.NotNull(NmFirefox.Apply(install.Path));
        Assert.Equal("[ not an object", File.ReadAllText(path));
    }

    [Fact]
    public void NmSnapshotStore_SavesAndLoadsTheBackupsTakenBeforeApply()
    {
        var snapshot = new NmSnapshot
        {
            Registry = { new NmRegBackup { Group = "Diag", Hive = "HKLM", SubKey = @"SOFTWARE\X", Name = "AllowTelemetry", Existed = true, Kind = "DWord", Value = "3" } },
            Services = { new NmServiceBackup { Group = "Diag", Name = "DiagTrack", StartType = 2, Delayed = true, WasRunning = true } },
            Tasks = { [@"\Microsoft\Windows\Task"] = "Ready" },
            Firefox = { new NmFirefoxBackup { Group = "Firefox", Dir = "/opt/ff", DirExisted = true, Keys = { new NmFirefoxKeyBackup { Name = "DisableTelemetry", Existed = true, Json = "false" } } } },
        };
        // The store has a fixed location with no path argument, so the finally block deletes the
        // snapshot to keep other runs from seeing it.
        try
        {
            NmSnapshotStore.Save(snapshot);
            Assert.True(NmSnapshotStore.Exists);
            var loaded = NmSnapshotStore.Load()!;
            Assert.Equal("3", loaded.Registry.Single().Value);
            Assert.True(loaded.Services.Single().Delayed);
            Assert.Equal("Ready", loaded.Tasks[@"\Microsoft\Windows\Task"]);
            Assert.Equal("false", loaded.Firefox.Single().Keys.Single().Json);
        }
        finally
        {
            NmSnapshotStore.Delete();
        }
        Assert.False(NmSnapshotStore.Exists);
        // Once the snapshot is deleted, Load returns null rather than an empty snapshot.
        Assert.Null(NmSnapshotStore.Load());
    }
}
