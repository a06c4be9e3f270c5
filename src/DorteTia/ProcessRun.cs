/*
 * Holds what a script process produced: whether it started, the launch error, its exit code, and a
 * rolling summary of its last output lines fed from another thread.
 */
using System.Collections.Generic;

namespace DorteTia;

/// <summary>
/// Outputs bruts du process d'un script + résultat du lancement. StartError distingue
/// un lancement impossible d'un script qui aurait échoué.
/// </summary>
internal sealed class ProcessRun
{
    private readonly object _lock = new();
    private readonly List<string> _summary = new();
    public bool Started { get; set; }
    public string StartError { get; set; } = "";
    /// <summary>
    /// Stays -1 unless assigned, so a run that never receives an exit code reads as -1.
    /// </summary>
    public int ExitCode { get; set; } = -1;
    /// <summary>
    /// Dernieres lignes utiles de la sortie (best-effort, alimentees depuis un autre
    /// thread, d'ou le verrou). On garde les 2 dernieres lignes d'au moins 4 caracteres.
    /// </summary>
    public string Summary { get { lock (_lock) return string.Join(" ", _summary); } }

    public void AddSummary(string line)
    {
        // Short lines are dropped before taking the lock; a null line throws here.
        if (line.Length < 4) return;
        lock (_lock)
        {
            _summary.Add(line);
            // The oldest line is evicted once a third arrives, so adding "aaaa", "bbbb" and "cccc"
            // leaves Summary "bbbb cccc".
            if (_summary.Count > 2) _summary.RemoveAt(0);
        }
    }
}
