/*
 * Gives each test its own uniquely named folder under the system temp path and helpers to create
 * files in it with chosen content and modification times.
 */
namespace DorteTia.Tests;

/// <summary>A fresh folder under the temp path, deleted with everything in it on Dispose.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// The GUID in "N" format is 32 hex digits with no dashes, so parallel tests never share a
    /// folder.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dt-" + Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Path);

    public string File(string relative, string content = "x", DateTime? written = null)
    {
        var full = System.IO.Path.Combine(Path, relative);
        // Parent folders are created first, so a relative path like "sub/b.txt" works without
        // setup.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, content);
        // The time is set after writing, since the write itself would otherwise overwrite the
        // last-write time.
        if (written.HasValue) System.IO.File.SetLastWriteTime(full, written.Value);
        return full;
    }

    public void Dispose()
    {
        // Every deletion error is swallowed so cleanup cannot fail a test.
        try { Directory.Delete(Path, recursive: true); } catch { }
    }
}
