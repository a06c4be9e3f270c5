/*
 * Manages a marked block of preferences in the user.js of each Firefox profile listed in
 * profiles.ini under the roaming application data folder. FindProfiles resolves the profile
 * folders, and Apply, Remove, RemoveLegacy and CountConfiguredProfiles each walk that list on
 * their own. Apply swaps any earlier block between the Begin and End marker lines for the given
 * prefs, and Remove strips it again. Every method finds the block by comparing trimmed lines with
 * these markers.
 */
using System.IO;
using System.Text;

namespace DorteTia.Modules;

/// <summary>
/// Configure Firefox en écrivant un <c>user.js</c> dans chaque profil détecté.
/// Firefox lit ce fichier à chaque démarrage : les préférences s'appliquent. Aucun GPO requis.
/// </summary>
internal static class FirefoxService
{
    /// <summary>
    /// Matched against trimmed lines by exact ordinal equality, so changing this text stops
    /// existing blocks from being recognized.
    /// </summary>
    private const string Begin = "// >>> DorteTia (géré automatiquement, ne pas modifier) >>>";
    private const string End = "// <<< DorteTia <<<";

    /// <summary>Chemins des dossiers de profil Firefox.</summary>
    public static List<string> FindProfiles()
    {
        var result = new List<string>();
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Mozilla", "Firefox");
            var ini = Path.Combine(root, "profiles.ini");
            if (!File.Exists(ini)) return result;

            string? path = null;
            bool relative = true;

            // Commits the profile gathered from the section just ended, then resets both fields so
            // values never carry into the next section; IsRelative defaults to true. Example:
            // Path=Profiles/ab.default with IsRelative=1 becomes root\Profiles\ab.default.
            void Flush()
            {
                if (path != null)
                {
                    var full = relative ? Path.Combine(root, path.Replace('/', '\\')) : path.Replace('/', '\\');
                    // Missing folders and case-insensitive duplicates are dropped.
                    if (Directory.Exists(full) && !result.Contains(full, StringComparer.OrdinalIgnoreCase))
                        result.Add(full);
                }
                path = null;
                relative = true;
            }

            foreach (var raw in File.ReadAllLines(ini))
            {
                var line = raw.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal))
                {
                    Flush();
                    continue;
                }
                if (line.StartsWith("Path=", StringComparison.OrdinalIgnoreCase))
                    path = line[5..].Trim();
                else if (line.StartsWith("IsRelative=", StringComparison.OrdinalIgnoreCase))
                    relative = line[11..].Trim() != "0";
            }
            Flush();
        }
        catch { }
        // Any read or parse error ends the scan, returning the folders found so far, possibly
        // none.
        return result;
    }

    /// <summary>Supprime le bloc géré d'un contenu d'user.js.</summary>
    private static List<string> StripBlock(List<string> lines)
    {
        bool hasBegin = lines.Any(l => l.Trim() == Begin);
        bool hasEnd = lines.Any(l => l.Trim() == End);
        if (!hasBegin || !hasEnd) return lines; // bloc absent ou marqueur orphelin : on laisse tel quel

        // Every Begin…End span is removed, markers included, so repeated blocks all disappear
        // while other lines keep their order.
        var output = new List<string>();
        bool skipping = false;
        foreach (var line in lines)
        {
            if (!skipping && line.Trim() == Begin) { skipping = true; continue; }
            if (skipping)
            {
                if (line.Trim() == End) skipping = false; // fin du bloc, on reprend
                continue;                                 // ligne du bloc : on la saute
            }
            output.Add(line);
        }
        return output;
    }

    public static OpResult Apply(IReadOnlyCollection<string> prefs)
    {
        var profiles = FindProfiles();
        if (profiles.Count == 0) return new OpResult(true, "Firefox non détecté (ignoré)");

        int done = 0;
        var errors = new List<string>();
        foreach (var profile in profiles)
        {
            try
            {
                var file = Path.Combine(profile, "user.js");
                var bak = file + ".ralvador.bak";
                // A missing user.js starts from an empty list, so the file ends up holding only
                // the managed block.
                var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();

                // The backup is made only once, so it keeps the file as it was before the first
                // Apply and later runs never overwrite it.
                if (File.Exists(file) && !File.Exists(bak)) File.Copy(file, bak);

                // Stripping first keeps a single block, so switching modes replaces the prefs
                // instead of stacking them; the block always goes at the end.
                lines = StripBlock(lines);
                lines.Add(Begin);
                lines.AddRange(prefs);
                lines.Add(End);

                File.WriteAllLines(file, lines, new UTF8Encoding(false));
                done++;
            }
            catch (Exception ex)
            {
                // A failing profile is recorded by folder name and the loop goes on, but one
                // failure makes the whole result unsuccessful.
                errors.Add(Path.GetFileName(profile) + " : " + ex.Message);
            }
        }
        return errors.Count == 0
            ? new OpResult(true, $"{done} profil(s) Firefox configuré(s)")
            : new OpResult(false, "Firefox : " + string.Join(" | ", errors));
    }

    /// <summary>
    /// Ancien contenu intégral de user.js écrit par les premières versions de la v1.
    /// Sert à les effacer pour ne pas laisser un fichier incompatible.
    /// </summary>
    private static readonly string[] LegacyContent =
    {
        "user_pref(\"privacy.resistFingerprinting\", true);",
        "user_pref(\"webgl.disabled\", true);",
        "user_pref(\"media.peerconnection.enabled\", false);"
    };

    /// <summary>
    /// Supprime le user.js hérité de la v1 lorsqu'il ne contient QUE les anciennes
    /// préférences (aucun bloc géré, contenu exactement identique). Un fichier modifié
    /// par l'utilisateur est laissé intact. Retourne le nombre de fichiers supprimés.
    /// </summary>
    public static int RemoveLegacy()
    {
        int removed = 0;
        foreach (var profile in FindProfiles())
        {
            try
            {
                var file = Path.Combine(profile, "user.js");
                if (!File.Exists(file)) continue;

                // Blank lines and surrounding whitespace are ignored, but the three prefs must
                // appear in order with nothing else, so a file holding the managed block never
                // matches.
                var lines = File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
                if (lines.SequenceEqual(LegacyContent)) // ordinal
                {
                    File.Delete(file);
                    removed++;
                }
            }
            catch { }
        }
        return removed;
    }

    public static int CountConfiguredProfiles()
    {
        int n = 0;
        foreach (var p in FindProfiles())
        {
            try
            {
                var file = Path.Combine(p, "user.js");
                // A profile counts when its user.js has a Begin line; unreadable files are skipped
                // silently.
                if (File.Exists(file) && File.ReadAllLines(file).Any(l => l.Trim() == Begin)) n++;
            }
            catch { }
        }
        return n;
    }

    public static OpResult Remove()
    {
        var errors = new List<string>();
        int done = 0;
        foreach (var profile in FindProfiles())
        {
            try
            {
                var file = Path.Combine(profile, "user.js");
                if (!File.Exists(file)) continue;
                var lines = File.ReadAllLines(file).ToList();
                // Files without the block are skipped and do not count toward done.
                if (!lines.Any(l => l.Trim() == Begin)) continue;

                var stripped = StripBlock(lines);
                // When only blank lines remain the file is deleted; the backup made by Apply is
                // neither restored nor removed.
                if (stripped.All(string.IsNullOrWhiteSpace)) File.Delete(file);
                else File.WriteAllLines(file, stripped, new UTF8Encoding(false));
                done++;
            }
            catch (Exception ex)
            {
                errors.Add(Path.GetFileName(profile) + " : " + ex.Message);
            }
        }
        return errors.Count == 0
            ? new OpResult(true, done == 0 ? "Aucune configuration Firefox" : $"{done} profil(s) Firefox nettoyé(s)")
            : new OpResult(false, "Firefox : " + string.Join(" | ", errors));
    }
}
