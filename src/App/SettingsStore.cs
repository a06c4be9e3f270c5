/*
 * Keeps a single UserSettings record as indented JSON in a file under the user's roaming
 * application-data folder. SaveBackup starts a new record: pending, not completed, zero retention,
 * stamped with the current time. SaveRetention and MarkCompleted instead load the stored record,
 * change a few fields and write it all back, so every other field keeps its last saved value. Load
 * never throws: a missing file, an unreadable file, or JSON that deserializes to null all give a
 * default record. Save overwrites the whole file.
 */
using System;
using System.IO;
using Strings;

namespace App;

/// <summary>
/// Plain data shape that SettingsStore serializes; the two nullable times stay null until the step
/// that sets them has run.
/// </summary>
public class UserSettings
{
    public bool IsPending { get; set; }

    public bool IsCompleted { get; set; }

    public int RetentionCount { get; set; }

    public string SourcePath { get; set; }

    public string DestinationPath { get; set; }

    public DateTime? LastBackupTime { get; set; }

    public DateTime? LastVerifiedTime { get; set; }
}

public static class SettingsStore
{
    /// <summary>
    /// The full file path is computed once, when the type is first used.
    /// </summary>
    private static readonly string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.GetString7(), StringTable.GetString151());

    public static void SaveBackup(string destinationPath)
    {
        // A new object is built rather than loaded, so a LastVerifiedTime from an earlier run is
        // dropped from the file.
        UserSettings settings = new UserSettings();
        settings.IsPending = true;
        settings.IsCompleted = false;
        settings.RetentionCount = 0;
        settings.SourcePath = StringTable.GetString20();
        settings.DestinationPath = destinationPath;
        settings.LastBackupTime = DateTime.Now;
        Save(settings);
    }

    public static void SaveRetention(int retentionCount, string sourcePath)
    {
        // Read-modify-write: if Load fell back to a default record, this save writes defaults for
        // the fields it does not set.
        UserSettings settings = Load();
        settings.IsPending = true;
        settings.RetentionCount = retentionCount;
        settings.SourcePath = sourcePath;
        Save(settings);
    }

    public static void MarkCompleted()
    {
        UserSettings settings = Load();
        settings.IsPending = false;
        settings.IsCompleted = true;
        settings.LastVerifiedTime = DateTime.Now;
        Save(settings);
    }

    public static UserSettings Load()
    {
        try
        {
            if (!File.Exists(settingsPath))
            {
                return new UserSettings();
            }
            return System.Text.Json.JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(settingsPath)) ?? new UserSettings();
        }
        catch
        {
            return new UserSettings();
        }
    }

    private static void Save(UserSettings settings)
    {
        // CreateDirectory does nothing if the folder already exists; it is needed on the first
        // save.
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
        string json = System.Text.Json.JsonSerializer.Serialize(settings, new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true
        });
        // Unlike Load, errors while writing are not caught and reach the caller.
        File.WriteAllText(settingsPath, json);
    }
}
