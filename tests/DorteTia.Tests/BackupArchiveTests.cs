/*
 * Exercises how backups are built: SelectFiles picks files under the source roots and names each
 * tar entry after its root, ChooseDestination picks a drive with enough spare room, and Write
 * packs the selected files into one tar. Files from SelectFiles are fed straight into Write, so
 * entry names seen in the tar are the ones SelectFiles produced. Each test builds its files in
 * throwaway TempFolder instances.
 */
using System.Formats.Tar;

namespace DorteTia.Tests;

public class BackupArchiveTests
{
    [Fact]
    public void SelectFiles_NamesEntriesBySourceAndSkipsLinksAndOwnArchives()
    {
        using var source = new TempFolder();
        using var outside = new TempFolder();
        source.File("a.txt");
        // A file named like one of the program's own archives is expected to be left out of the
        // selection.
        source.File("Backup_full_20260101_120000.tar");
        source.File(Path.Combine("sub", "b.txt"));
        var target = outside.File("secret.txt");
        // Both links point outside the source root; the expected names below show neither the
        // linked folder's contents nor the linked file being picked.
        Directory.CreateSymbolicLink(Path.Combine(source.Path, "linked-dir"), outside.Path);
        File.CreateSymbolicLink(Path.Combine(source.Path, "linked-file.txt"), target);

        var names = BackupArchive.SelectFiles(new[] { source.Path }, null).Select(f => f.EntryName).OrderBy(n => n).ToList();

        var rootName = Path.GetFileName(source.Path);
        // Entry names start with the source folder's own name and use '/' even for the nested
        // file, so sub/b.txt becomes root/sub/b.txt.
        Assert.Equal(new[] { rootName + "/a.txt", rootName + "/sub/b.txt" }, names);
    }

    [Fact]
    public void SelectFiles_IncrementalKeepsOnlyFilesChangedSinceTheLastBackup()
    {
        using var source = new TempFolder();
        var last = DateTime.Now.AddDays(-1);
        // old.txt is an hour older than the cutoff and same.txt sits exactly on it; both are
        // expected to be dropped, so only files strictly newer than the last backup count.
        source.File("old.txt", "x", last.AddHours(-1));
        source.File("same.txt", "x", last);
        source.File("new.txt");

        var selected = BackupArchive.SelectFiles(new[] { source.Path }, last);

        Assert.Equal("new.txt", Assert.Single(selected).File.Name);
    }

    [Fact]
    public void ChooseDestination_NeedsSizePlusTwentyPercentElseFallsBack()
    {
        // With a size of 100, the required space is 100 plus 20 percent, or 120: only /big
        // qualifies, and the result is a per-user folder on it.
        var drives = new[] { ("/small", 119L), ("/big", 120L) };
        Assert.Equal(Path.Combine("/big", "Backups_ana"), BackupArchive.ChooseDestination(drives, 100, "ana", "/desk"));
        // A size of 101 needs 121.2, which neither drive has, so the fallback path is returned as
        // given.
        Assert.Equal("/desk", BackupArchive.ChooseDestination(drives, 101, "ana", "/desk"));
    }

    [Fact]
    public void Write_CreatesATarHoldingEachSelectedFile()
    {
        using var source = new TempFolder();
        using var destination = new TempFolder();
        source.File("a.txt", "hello");
        var files = BackupArchive.SelectFiles(new[] { source.Path }, null);

        // The destination folder does not exist yet, so Write is expected to create it.
        var result = BackupArchive.Write(files, Path.Combine(destination.Path, "Backups_ana"), incremental: true);

        Assert.StartsWith("Backup_incremental_", Path.GetFileName(result.File));
        Assert.Equal(1, result.Count);
        // The byte total is the content length of "hello", 5, and the single entry holds exactly
        // that text.
        Assert.Equal(5, result.Bytes);
        using var reader = new TarReader(File.OpenRead(result.File));
        var entry = reader.GetNextEntry()!;
        Assert.Equal(Path.GetFileName(source.Path) + "/a.txt", entry.Name);
        Assert.Equal("hello", new StreamReader(entry.DataStream!).ReadToEnd());
        Assert.Null(reader.GetNextEntry());
    }
}
