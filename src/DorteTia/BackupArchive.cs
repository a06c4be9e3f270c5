using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.Linq;

namespace DorteTia;

/// <summary>
/// File backup: selects the files of the source folders (reparse points are never followed),
/// chooses where the archive goes and writes it as one .tar file.
/// </summary>
internal static class BackupArchive
{
    internal sealed class Result
    {
        public string File { get; set; } = "";
        public int Count { get; set; }
        public long Bytes { get; set; }
    }

    /// <summary>The user's Documents, Pictures and Desktop.</summary>
    public static IEnumerable<string> DefaultSources() => new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
    };

    /// <summary>
    /// Every file under the sources, paired with its name in the archive (source folder name,
    /// then the relative path). With changedSince, only files written after it are kept. The
    /// program's own archives are left out.
    /// </summary>
    public static List<(FileInfo File, string EntryName)> SelectFiles(IEnumerable<string> sources, DateTime? changedSince)
    {
        var selected = new List<(FileInfo, string)>();
        foreach (var source in sources.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var root = new DirectoryInfo(source);
            if (root.Exists && !IsReparsePoint(root))
                Collect(root, root.Name, changedSince, selected);
        }
        return selected;
    }

    private static void Collect(DirectoryInfo dir, string prefix, DateTime? changedSince, List<(FileInfo, string)> selected)
    {
        FileInfo[] files;
        DirectoryInfo[] subDirs;
        try
        {
            files = dir.GetFiles();
            subDirs = dir.GetDirectories();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return;
        }
        foreach (var file in files)
        {
            if (IsReparsePoint(file) || System.Text.RegularExpressions.Regex.IsMatch(file.Name, @"^Backup_(full|incremental)_\d{8}_\d{6}\.tar$")) continue;
            if (changedSince.HasValue && file.LastWriteTime <= changedSince.Value) continue;
            selected.Add((file, prefix + "/" + file.Name));
        }
        foreach (var sub in subDirs)
        {
            if (!IsReparsePoint(sub))
                Collect(sub, prefix + "/" + sub.Name, changedSince, selected);
        }
    }

    /// <summary>
    /// Backups_&lt;user&gt; on the first drive that has the size plus 20 % free, else the fallback.
    /// </summary>
    public static string ChooseDestination(IEnumerable<(string Root, long FreeBytes)> drives, long size, string userName, string fallback)
    {
        foreach (var (root, free) in drives)
        {
            if (free >= size * 1.2)
                return Path.Combine(root, "Backups_" + userName);
        }
        return fallback;
    }

    /// <summary>The ready fixed or removable drives other than the system drive.</summary>
    public static IEnumerable<(string Root, long FreeBytes)> OtherDrives()
    {
        string systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "";
        return DriveInfo.GetDrives()
            .Where(d => d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)
                        && !string.Equals(d.RootDirectory.FullName, systemRoot, StringComparison.OrdinalIgnoreCase))
            .Select(d => (d.RootDirectory.FullName, d.AvailableFreeSpace))
            .ToList();
    }

    /// <summary>
    /// Writes the files into a new .tar in the destination folder. A file that can no longer be
    /// opened is left out.
    /// </summary>
    public static Result Write(List<(FileInfo File, string EntryName)> files, string destination, bool incremental)
    {
        Directory.CreateDirectory(destination);
        string path = Path.Combine(destination, $"Backup_{(incremental ? "incremental" : "full")}_{DateTime.Now:yyyyMMdd_HHmmss}.tar");
        var result = new Result { File = path };
        using (var output = new FileStream(path, FileMode.CreateNew))
        using (var writer = new TarWriter(output, TarEntryFormat.Pax))
        {
            foreach (var (file, entryName) in files)
            {
                FileStream data;
                try
                {
                    data = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    continue;
                }
                using (data)
                {
                    writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, entryName)
                    {
                        DataStream = data,
                        ModificationTime = file.LastWriteTime,
                    });
                }
                result.Count++;
                result.Bytes += file.Length;
            }
        }
        return result;
    }

    private static bool IsReparsePoint(FileSystemInfo info) => (info.Attributes & FileAttributes.ReparsePoint) != 0;
}
