/*
 * Reads, edits and writes a Firefox policies.json under a caller-supplied install folder, changing
 * only the keys listed in NmCatalog.FirefoxKeys. Backup records each of those keys, whether
 * present or not and with its JSON text, along with whether the file and its distribution folder
 * existed. Apply sets every listed key to true. Restore puts each key back or removes it, and
 * deletes the file and folder when the snapshot shows they did not exist before. Every path goes
 * through ReadRoot, so an unreadable or non-object file stops the operation and stays untouched.
 * Backup must run before Apply for the snapshot to hold the prior values.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorteTia;

/// <summary>
/// Politiques Firefox : distribution/policies.json dans le dossier d'installation fourni
/// par l'appelant. On merge nos clés dans la section policies existante (les autres
/// politiques -- entreprise, antivirus -- sont conservées) et les valeurs originales ne
/// vivent que dans le snapshot.
/// </summary>
internal static class NmFirefox
{
    public static string PoliciesPath(string dir) =>
        Path.Combine(dir, "distribution", "policies.json");

    // Lecture→écriture PRÉSERVANT : policies.json peut exister pour d'autres politiques
    // (entreprise, antivirus) que l'utilisateur a mises avec d'autres outils.
    // On édite le document JSON mutable (JsonNode) en ne touchant QUE nos clés ; les
    // commentaires et virgules finales sont tolérés à la lecture.
    private static readonly JsonDocumentOptions ParseOptions =
        new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// True only for a JSON boolean true; a null node, the string "true", a number or an object all
    /// give false.
    /// </summary>
    internal static bool IsTrue(JsonNode node) => node is JsonValue v &&
        v.TryGetValue<bool>(out var b) && b;

    // Lit policies.json en préservant tout. null = fichier illisible/incohérent (on ne
    // touche pas : reconstruire depuis zéro écraserait les politiques d'entreprise).
    private static JsonObject ReadRoot(string dir, out bool exists, out string error)
    {
        var path = PoliciesPath(dir);
        exists = File.Exists(path);
        error = null;
        // A missing file is not an error: an empty object comes back with exists false, so Apply
        // creates the file and Backup records FileExisted false.
        if (!exists) return new JsonObject();
        try
        {
            // Bad JSON or an I/O error lands in the catch and yields null with the message in
            // error; a top-level array or scalar also yields null instead of being overwritten.
            var parsed = JsonNode.Parse(File.ReadAllText(path), null, ParseOptions);
            if (parsed is JsonObject root) return root;
            error = "policies.json n'est pas un objet JSON (non modifié)";
            return null;
        }
        catch (Exception ex) { error = "policies.json illisible, non modifié : " + ex.Message; return null; }
    }

    // null = archivage impossible : on ne touche à rien (restaurer une archive mal cernée
    // détruirait des politiques étrangères).
    public static (NmFirefoxBackup Backup, string SkipReason) Backup(NmGroup group, string dir)
    {
        // A null root means the file exists but cannot be parsed, so the reason is returned in
        // place of a snapshot.
        var root = ReadRoot(dir, out var exists, out var error);
        if (root == null) return (null, error);
        // DirExisted is kept apart from FileExisted so Restore only removes a distribution folder
        // that was not there before.
        var b = new NmFirefoxBackup
        {
            Group = group.ToString(),
            Dir = dir,
            FileExisted = exists,
            DirExisted = Directory.Exists(Path.Combine(dir, "distribution")),
        };
        // A missing or non-object policies section leaves policies null, so every key is recorded
        // with Existed false.
        var policies = root["policies"] as JsonObject;
        foreach (var k in NmCatalog.FirefoxKeys)
        {
            // The indexer returns null both for an absent key and for a key holding JSON null, so
            // both cases give Existed false and an empty Json string.
            var node = policies?[k];
            b.Keys.Add(new NmFirefoxKeyBackup
            {
                Name = k,
                Existed = node != null,
                Json = node?.ToJsonString() ?? "",
            });
        }
        return (b, null);
    }

    public static string Apply(string dir)
    {
        var root = ReadRoot(dir, out var exists, out var error);
        if (root == null) return error;
        // Nos clés valent true (désactivation) ; les autres politiques restent intactes.
        var policies = root["policies"] as JsonObject;
        // A missing or non-object policies entry is replaced with a new object; other top-level
        // entries are kept.
        if (policies == null)
        {
            policies = new JsonObject();
            root["policies"] = policies;
        }
        // Each catalog key is set to true whatever it held before.
        foreach (var k in NmCatalog.FirefoxKeys) policies[k] = true;
        try
        {
            // The folder is created first because WriteAllText fails when the parent directory is
            // missing; the text is written as UTF-8 without a BOM.
            Directory.CreateDirectory(Path.Combine(dir, "distribution"));
            File.WriteAllText(PoliciesPath(dir), root.ToJsonString(WriteOptions), new UTF8Encoding(false));
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    public static string Restore(NmFirefoxBackup backup)
    {
        var path = PoliciesPath(backup.Dir);
        try
        {
            // If the file has been deleted since, there is nothing to restore and the call reports
            // success.
            if (!File.Exists(path)) return null;
            var root = ReadRoot(backup.Dir, out var _, out var error);
            if (root == null) return error;
            var policies = root["policies"] as JsonObject;
            // When policies is gone or is not an object, no key is restored, but the file is still
            // rewritten or deleted below.
            if (policies != null)
            {
                foreach (var k in backup.Keys)
                {
                    // Keys that existed get their saved JSON parsed back in; keys that did not are
                    // removed, which undoes what Apply added.
                    if (k.Existed) policies[k.Name] = JsonNode.Parse(k.Json);
                    else policies.Remove(k.Name);
                }
            }
            var empty = policies == null || policies.Count == 0;
            // Deletion needs three things: no file before, an empty policies section, and a root
            // with at most that one entry. For example, a file created by Apply holding only
            // {"policies":{...}} is deleted, but one where another tool has since added a
            // top-level key is rewritten.
            if (!backup.FileExisted && empty && root.Count <= 1)
            {
                File.Delete(path);
                var parent = Path.GetDirectoryName(path);
                // The folder is removed only if the snapshot says it did not exist and nothing
                // else now lives in it.
                if (!backup.DirExisted && !Directory.EnumerateFileSystemEntries(parent).Any())
                    Directory.Delete(parent);
            }
            else
            {
                File.WriteAllText(path, root.ToJsonString(WriteOptions), new UTF8Encoding(false));
            }
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    // (télémétrie, études) désactivées dans ce policies.json.
    public static (bool Telemetry, bool Studies) ReadState(string dir)
    {
        // An unreadable file gives a null root, so both flags read false.
        var root = ReadRoot(dir, out _, out _);
        var policies = root?["policies"] as JsonObject;
        return (IsTrue(policies?["DisableTelemetry"]), IsTrue(policies?["DisableFirefoxStudies"]));
    }
}
