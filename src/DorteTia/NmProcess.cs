/*
 * Wraps App.ProcessRunner for the network monitor. RunAsync runs a process and RunPowerShellAsync
 * runs an encoded script, each with a timeout. Both copy the exit code, output and error text of
 * the ProcessResult into an NmRun, whose Succeeded and FirstLine give callers a pass test and a
 * one-line message.
 */
using System;
using System.Threading.Tasks;
using App;

namespace DorteTia;

/// <summary>Résultat d'un processus lancé par NmProcess.</summary>
internal sealed class NmRun
{
    public int ExitCode { get; init; }
    public string Output { get; init; } = "";
    public string Error { get; init; } = "";
    public bool Succeeded => ExitCode == 0;

    /// <summary>Première ligne non vide de l'erreur, sinon de la sortie.</summary>
    public string FirstLine
    {
        get
        {
            // Error is searched before Output. For example, Error "\r\n  \r\nAccess denied" gives
            // "Access denied".
            foreach (var text in new[] { Error, Output })
                foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    if (line.Trim().Length > 0) return line.Trim();
            // Empty when both texts are blank.
            return "";
        }
    }
}

/// <summary>Lancement de processus pour le moniteur réseau, confié à App.ProcessRunner.</summary>
internal static class NmProcess
{
    public static async Task<NmRun> RunAsync(string file, string args, int timeoutMs) =>
        From(await ProcessRunner.RunAsync(file, args, timeoutMs));

    public static async Task<NmRun> RunPowerShellAsync(string script, int timeoutMs) =>
        From(await ProcessRunner.RunEncodedAsync(script, timeoutMs));

    /// <summary>
    /// Arguments passed through RunAsync are expected to be quoted here first.
    /// </summary>
    public static string Quote(string value) => ProcessRunner.QuoteArgument(value);

    private static NmRun From(ProcessResult r) =>
        new() { ExitCode = r.GetExitCode(), Output = r.GetOutput(), Error = r.GetError() };
}
