/*
 * Appends timestamped, source-tagged lines to DorteTia_network.log in the temp folder under one
 * lock, skips a message identical to the previous one, and swallows any failure.
 */
using System;
using System.IO;

namespace DorteTia;

/// <summary>
/// Traces best-effort vers %TEMP%\DorteTia_network.log : diagnostiquer un échec même si
/// l'UI ne l'affiche pas.
/// Swallow-all : un log qui lève ne doit jamais casser l'action appelante.
/// </summary>
internal static class NmLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// Holds the last message from any source, and the comparison ignores source, so the same text
    /// from two sources in a row is written once.
    /// </summary>
    private static string _last = "";

    public static void Write(string source, string message)
    {
        try
        {
            lock (Gate)
            {
                // Une boucle sur un chemin échouant régulièrement ne doit pas gonfler le
                // fichier : on saute les messages identiques consécutifs.
                if (message == _last) return;
                _last = message;
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "DorteTia_network.log"),
                    $"{DateTime.Now:s} [{source}] {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
