using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorteTia;

/// <summary>
/// Deletes temporary files last written before a limit, then the subfolders it emptied.
/// Reparse points are never followed or deleted, .dll and .exe files are kept, and a file in
/// use or denied is counted as skipped.
/// </summary>
internal static class TempCleaner
{
    internal sealed class Result
    {
        public int Deleted { get; set; }
        public long Bytes { get; set; }
        public int Skipped { get; set; }
    }

    private static readonly string[] KeptExtensions = { ".dll", ".exe" };

    /// <summary>The user's Temp folder, Windows\Temp and INetCache.</summary>
    public static IEnumerable<string> DefaultRoots() => new[]
    {
        Path.GetTempPath(),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "INetCache"),
    };

    public static Result Clean(IEnumerable<string> roots, DateTime olderThan)
    {
        var result = new Result();
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (Directory.Exists(root) && !IsReparsePoint(new DirectoryInfo(root)))
                CleanFolder(root, olderThan, result);
        }
        return result;
    }

    /// <summary>Returns true when something inside the folder was removed.</summary>
    private static bool CleanFolder(string dir, DateTime olderThan, Result result)
    {
        string[] files, subDirs;
        try
        {
            files = Directory.GetFiles(dir);
            subDirs = Directory.GetDirectories(dir);
        }
        catch
        {
            result.Skipped++;
            return false;
        }

        bool removed = false;
        foreach (var file in files)
        {
            try
            {
                var info = new FileInfo(file);
                if (IsReparsePoint(info) || KeptExtensions.Contains(info.Extension, StringComparer.OrdinalIgnoreCase)) continue;
                if (info.LastWriteTime >= olderThan) continue;
                long size = info.Length;
                // An exclusive open fails on a file that another program holds, which is then skipped.
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                info.Delete();
                result.Deleted++;
                result.Bytes += size;
                removed = true;
            }
            catch
            {
                result.Skipped++;
            }
        }

        foreach (var sub in subDirs)
        {
            if (IsReparsePoint(new DirectoryInfo(sub))) continue;
            if (!CleanFolder(sub, olderThan, result)) continue;
            removed = true;
            try
            {
                if (!Directory.EnumerateFileSystemEntries(sub).Any()) Directory.Delete(sub);
            }
            catch { }
        }
        return removed;
    }

    private static bool IsReparsePoint(FileSystemInfo info) => (info.Attributes & FileAttributes.ReparsePoint) != 0;
}
