/*
 * Checks that TempCleaner deletes files older than a cutoff, removes the folders that deletion
 * emptied, and leaves protected extensions, symbolic links and locked files in place.
 */
namespace DorteTia.Tests;

public class TempCleanerTests
{
    /// <summary>
    /// Three days old, well past the 24-hour cutoff both tests pass to Clean.
    /// </summary>
    private static readonly DateTime Old = DateTime.Now.AddDays(-3);

    [Fact]
    public void Clean_DeletesOldFilesAndTheFoldersItEmptied()
    {
        using var root = new TempFolder();
        var old = root.File("a.tmp", "12345", Old);
        var recent = root.File("b.tmp");
        root.File(Path.Combine("sub", "c.tmp"), "x", Old);

        var result = TempCleaner.Clean(new[] { root.Path }, DateTime.Now.AddHours(-24));

        // a.tmp (5 bytes) and sub/c.tmp (1 byte) are deleted, giving 2 files and 6 bytes; b.tmp is
        // newer than the cutoff and stays.
        Assert.Equal(2, result.Deleted);
        Assert.Equal(6, result.Bytes);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        Assert.False(Directory.Exists(Path.Combine(root.Path, "sub")));
        Assert.True(Directory.Exists(root.Path));
    }

    [Fact]
    public void Clean_KeepsProtectedExtensionsLinksAndLockedFiles()
    {
        using var root = new TempFolder();
        using var outside = new TempFolder();
        var dll = root.File("lib.DLL", "x", Old);
        var exe = root.File(Path.Combine("keep", "setup.exe"), "x", Old);
        var target = outside.File("precious.tmp", "x", Old);
        Directory.CreateSymbolicLink(Path.Combine(root.Path, "link"), outside.Path);
        File.CreateSymbolicLink(Path.Combine(root.Path, "file-link.tmp"), target);
        var locked = root.File("locked.tmp", "x", Old);

        TempCleaner.Result result;
        // The stream is held open with no sharing for the whole Clean call, so locked.tmp is in
        // use while the cleaner reaches it.
        using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            result = TempCleaner.Clean(new[] { root.Path }, DateTime.Now.AddHours(-24));

        Assert.Equal(0, result.Deleted);
        // Only the locked file counts as skipped; the kept DLL and EXE files and the links are
        // passed over without being counted.
        Assert.Equal(1, result.Skipped);
        Assert.True(File.Exists(dll));
        Assert.True(File.Exists(exe));
        Assert.True(File.Exists(target));
        Assert.True(File.Exists(locked));
        Assert.True(File.Exists(Path.Combine(root.Path, "file-link.tmp")));
    }
}
