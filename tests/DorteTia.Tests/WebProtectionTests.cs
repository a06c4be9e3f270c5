/*
 * Covers the web-protection parts: the mode profiles and registry allow-list in ModeCatalog, the
 * marked lines HostsFile adds to a hosts file, the JSON backup of prior settings, and the user.js
 * block FirefoxService writes into each profile. Registry entries are only restored when
 * ModeCatalog allows their target, and the tests check this both for catalog values and for a
 * foreign key.
 */
using App;
using DorteTia.Modules;

namespace DorteTia.Tests;

public class WebProtectionTests
{
    [Fact]
    public void ModeCatalog_ProfilesAndAllowedTargets()
    {
        var safe = ModeCatalog.Get(ProtectionMode.Safe);
        var hard = ModeCatalog.Get(ProtectionMode.Hard);
        var ultra = ModeCatalog.Get(ProtectionMode.Ultra);
        // Safe and Ultra set DNS servers while Hard does not; Safe blocks no domains, and every
        // domain Hard blocks is also blocked by Ultra.
        Assert.NotEmpty(safe.DnsServers);
        Assert.Empty(hard.DnsServers);
        Assert.NotEmpty(ultra.DnsServers);
        Assert.Empty(safe.BlockedDomains);
        Assert.All(hard.BlockedDomains, d => Assert.Contains(d, ultra.BlockedDomains));
        // An undefined mode value falls back to the Default profile rather than failing.
        Assert.Equal(ProtectionMode.Default, ModeCatalog.Get((ProtectionMode)99).Mode);

        // Every registry value any mode writes must pass the allow-list even with its subkey
        // upper-cased and its name lower-cased, so the check ignores case.
        foreach (var r in safe.Registry.Concat(hard.Registry).Concat(ultra.Registry))
            Assert.True(ModeCatalog.IsAllowedTarget(r.SubKey.ToUpperInvariant(), r.Name.ToLowerInvariant()));
        var written = hard.Registry.First();
        // A known subkey with an unknown name is rejected, as is a known name under another
        // subkey; both parts must match.
        Assert.False(ModeCatalog.IsAllowedTarget(written.SubKey, "NotWrittenByAnyMode"));
        Assert.False(ModeCatalog.IsAllowedTarget(@"SOFTWARE\Other", written.Name));
    }

    [Fact]
    public void HostsFile_OnlyMarkedLinesAreReplacedAndRemoved()
    {
        using var folder = new TempFolder();
        // The existing marked line is tab-separated, yet MarkedDomains still finds it by its
        // trailing marker.
        var hosts = folder.File("hosts", "127.0.0.1 localhost\n# user comment\n0.0.0.0\tt.test # DorteTia\n");
        Assert.Equal(new[] { "t.test" }, HostsFile.MarkedDomains(hosts));

        HostsFile.Apply(hosts, new[] { "a.test", "b.test" });
        // Each Apply replaces every marked line, including the original t.test, instead of
        // appending to them.
        HostsFile.Apply(hosts, new[] { "c.test" });

        Assert.Equal(new[] { "c.test" }, HostsFile.MarkedDomains(hosts));
        // Unmarked lines keep their order and text, and the new marked line is written with single
        // spaces.
        Assert.Equal(new[] { "127.0.0.1 localhost", "# user comment", "0.0.0.0 c.test # DorteTia" }, File.ReadAllLines(hosts));
        // Remove returns how many marked lines it dropped, so a second call returns 0.
        Assert.Equal(1, HostsFile.Remove(hosts));
        Assert.Equal(new[] { "127.0.0.1 localhost", "# user comment" }, File.ReadAllLines(hosts));
        Assert.Equal(0, HostsFile.Remove(hosts));
    }

    [Fact]
    public void Backup_RoundTripsAndRestoresOnlyAllowedRegistryValues()
    {
        using var folder = new TempFolder();
        var path = Path.Combine(folder.Path, "data", "backup.json");
        // A backup file that does not exist loads as an empty list, and Save has to create the
        // missing "data" folder.
        Assert.Empty(WebProtectionBackup.Load(path));
        var allowed = ModeCatalog.Get(ProtectionMode.Hard).Registry.First();
        WebProtectionBackup.Save(path, new List<SettingEntry>
        {
            new() { SubKey = "Ethernet", Name = "", Kind = WebProtectionBackup.DnsKind, Value = "192.0.2.1", Existed = true },
            new() { SubKey = allowed.SubKey, Name = allowed.Name, Kind = "DWord", Value = "1", Existed = true },
            new() { SubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", Name = "Evil", Kind = "String", Value = "x.exe" },
        });

        var loaded = WebProtectionBackup.Load(path);

        Assert.Equal("192.0.2.1", Assert.Single(WebProtectionBackup.Dns(loaded)).Value);
        // Of the two registry entries, only the one whose target the catalog allows is restorable;
        // the entry under the Run key is filtered out.
        var restorable = Assert.Single(WebProtectionBackup.RestorableRegistry(loaded));
        Assert.Equal((allowed.Name, "1", true), (restorable.Name, restorable.Value, restorable.Existed));
        // Properties are stored in camelCase in the JSON file.
        Assert.Contains("\"subKey\"", File.ReadAllText(path));
    }

    [Fact]
    public void FirefoxService_ReplacesItsBlockAndRemovesItKeepingUserLines()
    {
        using var config = new TempFolder();
        // The variable is process-wide, so its previous value is saved and put back in the finally
        // block.
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config.Path);
        try
        {
            // On Linux, .NET resolves ApplicationData from XDG_CONFIG_HOME, which points the
            // Firefox root into the temp folder.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox");
            // Profile1 points at a folder that does not exist, so only one profile is expected to
            // be configured.
            config.File(Path.Combine(root, "profiles.ini"), "[Profile0]\nPath=abc.default\nIsRelative=1\n[Profile1]\nPath=missing\n");
            var userJs = config.File(Path.Combine(root, "abc.default", "user.js"), "user_pref(\"mine\", 1);\n");

            Assert.True(FirefoxService.Apply(ModeCatalog.Get(ProtectionMode.Ultra).FirefoxPrefs).Success);
            // The Hard apply replaces the block written by Ultra: resistFingerprinting appears
            // only once, no webgl line remains, and the user's own line stays first.
            Assert.True(FirefoxService.Apply(ModeCatalog.Get(ProtectionMode.Hard).FirefoxPrefs).Success);

            var lines = File.ReadAllLines(userJs);
            Assert.Equal("user_pref(\"mine\", 1);", lines[0]);
            Assert.Single(lines, l => l.Contains("resistFingerprinting"));
            Assert.DoesNotContain(lines, l => l.Contains("webgl"));
            Assert.Equal(1, FirefoxService.CountConfiguredProfiles());
            // A backup copy of user.js is kept beside it under this suffix.
            Assert.True(File.Exists(userJs + ".ralvador.bak"));

            Assert.True(FirefoxService.Remove().Success);
            // Remove strips the block and leaves only the user's line, after which no profile
            // counts as configured.
            Assert.Equal(new[] { "user_pref(\"mine\", 1);" }, File.ReadAllLines(userJs));
            Assert.Equal(0, FirefoxService.CountConfiguredProfiles());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
        }
    }
}
