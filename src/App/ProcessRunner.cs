/*
 * Runs an external program hidden, with UTF-8 redirected output, and returns its exit code and
 * trimmed output and error text in a ProcessResult. RunAsync uses exit code -1 when the process
 * cannot start and -2 when it is cancelled or times out. RunEncodedAsync turns a script into
 * base64 UTF-16LE text and passes it to a fixed program through RunAsync. FlagLabel is a value
 * pair compared member by member, and SettingEntry is the JSON shape of one saved setting.
 */
namespace App
{
    internal struct FlagLabel : System.IEquatable<FlagLabel>
    {
        private bool flag;

        private string label;
        public FlagLabel(bool flag, string label)
        {
            this.flag = flag;
            this.label = label;
        }
        public bool GetFlag() => flag;
        public void SetFlag(bool value) => flag = value;
        public string GetLabel() => label;
        public void SetLabel(string value) => label = value;
        /// <summary>
        /// Builds two fixed table strings, then the members, then a space and a closing brace; the
        /// space is always added because PrintMembers always returns true.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append(Strings.StringTable.GetString1036());
            stringBuilder.Append(Strings.StringTable.GetString1037());
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }
        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append(Strings.StringTable.GetString1038());
            builder.Append(GetFlag().ToString());
            builder.Append(Strings.StringTable.GetString1039());
            builder.Append(GetLabel());
            return true;
        }
        public static bool operator !=(FlagLabel left, FlagLabel right)
        {
            return !(left == right);
        }
        public static bool operator ==(FlagLabel left, FlagLabel right)
        {
            return left.Equals(right);
        }
        public override int GetHashCode()
        {
            // Combines the two field hashes with a fixed multiplier; EqualityComparer gives 0 for
            // a null label, so a null label does not throw.
            return (System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(flag) * -1521134295) + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(label);
        }
        public override bool Equals(object? obj)
        {
            return obj is FlagLabel && Equals((FlagLabel)obj);
        }
        public bool Equals(FlagLabel other)
        {
            // The label compares by ordinal string equality, and two null labels are equal.
            return System.Collections.Generic.EqualityComparer<bool>.Default.Equals(flag, other.flag) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(label, other.label);
        }
        public void Deconstruct(out bool flag, out string label)
        {
            flag = GetFlag();
            label = GetLabel();
        }
    }

    internal sealed class ProcessResult
    {
        private int exitCode;
        private string output = Strings.StringTable.GetString20();
        private string error = Strings.StringTable.GetString20();
        public int GetExitCode() => exitCode;
        public void SetExitCode(int value) => exitCode = value;
        public string GetOutput() => output;
        public void SetOutput(string value) => output = value;
        public string GetError() => error;
        public void SetError(string value) => error = value;
        /// <summary>
        /// Only exit code 0 counts as success, so the -1 and -2 codes set by RunAsync are failures.
        /// </summary>
        public bool IsSuccess() => GetExitCode() == 0;
    }
    internal static class ProcessRunner
    {
        public static async System.Threading.Tasks.Task<ProcessResult> RunAsync(string fileName, string arguments, int timeoutMs, System.Threading.CancellationToken cancellationToken = default)
        {
            using System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };
            try
            {
                process.Start();
            }
            catch (System.Exception ex)
            {
                // A program that cannot be started, for example a missing file or denied access,
                // is reported as exit code -1 with the exception message instead of throwing.
                var res = new ProcessResult(); res.SetExitCode(-1); res.SetError(ex.Message);
                return res;
            }
            // Both pipes start draining before the wait, because a child that fills an unread pipe
            // buffer would block and never exit.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            using var linkedSource = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var ct = linkedSource.Token;
            // The timer and the caller's token share the linked source, so either one ends the
            // wait; timeoutMs of -1 waits without limit, 0 cancels at once, and any other negative
            // value throws.
            linkedSource.CancelAfter(timeoutMs);
            try { await process.WaitForExitAsync(ct); }
            catch (System.OperationCanceledException)
            {
                // Kill can throw when the process has already exited, and that is ignored; the
                // whole tree is killed so child processes do not outlive the timeout.
                try { process.Kill(entireProcessTree: true); } catch { }
                // The caller's own token is checked to tell cancellation from timeout, because the
                // linked token is cancelled in both cases.
                var res = new ProcessResult(); res.SetExitCode(-2); res.SetError(cancellationToken.IsCancellationRequested ? Strings.StringTable.GetString1174() : Strings.StringTable.GetString1403());
                return res;
            }
            // The read tasks finish once the process closes its pipes; both texts are trimmed of
            // surrounding whitespace below.
            var output = await outputTask;
            var error = await errorTask;
            var res2 = new ProcessResult(); res2.SetExitCode(process.ExitCode);
            res2.SetOutput(output.Trim());
            res2.SetError(error.Trim());
            return res2;
        }

        public static System.Threading.Tasks.Task<ProcessResult> RunEncodedAsync(string script, int timeoutMs, System.Threading.CancellationToken cancellationToken = default)
        {
            string command = Strings.StringTable.GetString1040() + script;
            // Encoding.Unicode is UTF-16 little-endian, so each character becomes two bytes before
            // base64; the fixed prefix is encoded together with the script.
            string encoded = System.Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command));
            return RunAsync(Strings.StringTable.GetString778(), Strings.StringTable.GetString1041() + encoded, timeoutMs, cancellationToken);
        }
        /// <summary>
        /// Wraps the value in a table string and replaces each occurrence of that same string
        /// inside the value with another table string, so the value itself never contains the bare
        /// delimiter.
        /// </summary>
        public static string QuoteArgument(string value) => Strings.StringTable.GetString362() + value.Replace(Strings.StringTable.GetString362(), Strings.StringTable.GetString770()) + Strings.StringTable.GetString362();
    }

    /// <summary>
    /// WebProtection stores saved registry values here, and also DNS servers, with the adapter
    /// alias in SubKey and the server list in Value.
    /// </summary>
    internal sealed class SettingEntry { 
        [System.Text.Json.Serialization.JsonPropertyName("subKey")] 
        public string SubKey { get; set; } = Strings.StringTable.GetString20(); 
        [System.Text.Json.Serialization.JsonPropertyName("name")] 
        public string Name { get; set; } = Strings.StringTable.GetString20(); 
        [System.Text.Json.Serialization.JsonPropertyName("existed")] 
        public bool Existed { get; set; } 
        [System.Text.Json.Serialization.JsonPropertyName("kind")] 
        public string Kind { get; set; } = Strings.StringTable.GetString20(); 
        [System.Text.Json.Serialization.JsonPropertyName("value")] 
        public string Value { get; set; } = Strings.StringTable.GetString20(); 
    }
}
