/*
 * A WPF user control that runs external command-line tools for repair, scan, update and reset
 * operations, streams their output into a log box, and drives a 20-block progress bar from
 * percentages found in that output. Each button handler checks and sets the shared busy flag, then
 * awaits one operation; full repair awaits the other four in sequence. Every operation first
 * requires an administrator token and then calls RunProcessAsync, which reads the child's stdout
 * and stderr on background tasks. Those tasks pass each line through StripAnsi and reach the log,
 * status text and bar through Dispatcher-marshalled helpers.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Strings;

namespace DorteTia
{
    public partial class RepairCenter : UserControl
    {
        /// <summary>
        /// Set only by SetBusy and read at the top of every click handler; the handlers run on the
        /// UI thread and set it before their first await, so a second click during a run returns at
        /// once.
        /// </summary>
        private bool _isBusy = false;

        public RepairCenter()
        {
            // The code-pages provider must be registered before RunProcessAsync asks for code page
            // 850, which is not built into .NET Core and later runtimes without it.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            InitializeComponent();
            // Must follow InitializeComponent, because progressPanel is created by the XAML and
            // InitializeSkillBar returns early while it is null.
            InitializeSkillBar();
            // Runs after the blocks exist, since UpdateSkillBar returns early on an empty panel.
            UpdateSkillBar(0);
            titleText.Text = global::App.UiText.RepairTitle;
            statusText.Text = StringTable.GetString345();

            Log(StringTable.GetString346(), StringTable.GetString49());
        }

        private void RepairCenter_Loaded(object sender, RoutedEventArgs e)
        {
            // The empty catch lets the fade-in below run even if the sound cannot be played.
            try { System.Media.SystemSounds.Exclamation.Play(); }
            catch { }

            // Fades the whole control from transparent to opaque over 0.8 seconds.
            DoubleAnimation anim = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromSeconds(0.8) };
            this.BeginAnimation(OpacityProperty, anim);
            Log(global::App.UiText.RepairTitle + StringTable.GetString347(), StringTable.GetString102());
        }

        private void InitializeSkillBar()
        {
            // Without the XAML panel there is nothing to fill, and UpdateSkillBar then returns
            // early on its own null check.
            if (progressPanel == null) return;

            progressPanel.Children.Clear();
            // UpdateSkillBar indexes Children[0] to Children[19] with its own count of 20, so the
            // two counts must stay equal.
            for (int i = 0; i < 20; i++)
            {
                var block = new Border
                {
                    Width = 20,
                    Height = 6,
                    Margin = new Thickness(2),
                    Background = new SolidColorBrush(Color.FromArgb(40, 0, 229, 255)),
                    CornerRadius = new CornerRadius(3)
                };
                progressPanel.Children.Add(block);
            }
        }

        private void UpdateSkillBar(double percent)
        {
            // The stdout reader task calls this from a thread-pool thread; the synchronous Invoke
            // re-enters on the UI thread and holds the reader until the bar is painted.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateSkillBar(percent));
                return;
            }

            if (progressPanel == null || progressPanel.Children.Count == 0) return;

            // Clamps out-of-range input, so a parsed negative or above-100 value still draws a
            // valid bar.
            percent = Math.Max(0, Math.Min(100, percent));

            int totalBlocks = 20;
            // Floors to whole blocks: 57 gives 11.4, so blocks 0 to 10 turn cyan; 4.9 gives 0.98,
            // so no block fills; 100 fills all 20.
            int filledBlocks = (int)Math.Floor((percent / 100.0) * totalBlocks);

            for (int i = 0; i < totalBlocks; i++)
            {
                if (progressPanel.Children[i] is Border block)
                {
                    block.Background = (i < filledBlocks)
                        ? Brushes.Cyan
                        : new SolidColorBrush(Color.FromArgb(40, 0x00, 0xE5, 0xFF));
                }
            }
        }

        /// <summary>
        /// Returns the first number it can read from a token that carries the marker string, or 0
        /// when the line is empty or no such token parses.
        /// </summary>
        private int ParsePercent(string line)
        {
            if (string.IsNullOrEmpty(line)) return 0;
            // Splitting on spaces, brackets and equals signs isolates a token such as the number
            // joined to the marker inside a bracketed progress readout.
            foreach (var word in line.Split(new[] { ' ', '[', ']', '=' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (word.Contains(StringTable.GetString59()))
                {
                    var cleanWord = word.Replace(StringTable.GetString59(), StringTable.GetString20()).Trim();
                    // The invariant parse is tried first, so a dot decimal reads the same under
                    // any locale; the current-culture fallback accepts a comma decimal such as
                    // 12,5 that the invariant Float style rejects.
                    if (double.TryParse(cleanWord, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double pv) ||
                        double.TryParse(cleanWord, System.Globalization.CultureInfo.CurrentCulture, out pv))
                    {
                        // The cast truncates, so 45.7 becomes 45.
                        return (int)pv;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Turns one raw output line into display text: it removes one sequence, then either
        /// removes a second sequence or halves spaced-out text, then applies a long ordered chain
        /// of table-driven substitutions.
        /// </summary>
        private string StripAnsi(string text)
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // Null and empty input both come back as an empty string, so callers can always call
            // Trim on the result.
            if (string.IsNullOrEmpty(text)) return string.Empty;

            string clean = text.Replace(StringTable.GetString348(), StringTable.GetString20());

            // The spaced-character test only reads indexes 1 and 3, so a short line that happens
            // to match is not halved.
            // UTF-16 output read as single bytes holds NULs between the characters: only the NULs
            // are dropped, whatever index they stand at.
            if (clean.Contains(StringTable.GetString349())) clean = clean.Replace(StringTable.GetString349(), StringTable.GetString20());
            else if (clean.Length > 10 && clean[1] == ' ' && clean[3] == ' ')
            {
                StringBuilder sb = new StringBuilder();
                // For spaced characters, this keeps only the even indexes and drops every other
                // character. For example, "a b c d e f" becomes "abcdef". The length > 10 guard
                // also keeps the clean[3] index inside the string.
                for (int i = 0; i < clean.Length; i++) if (i % 2 == 0) sb.Append(clean[i]);
                clean = sb.ToString();
            }

            // Several distinct patterns here share the same replacement entries (351, 353 and
            // 355), so different input forms collapse to one output form.
            clean = clean.Replace(StringTable.GetString350(), StringTable.GetString351()).Replace(StringTable.GetString352(), StringTable.GetString353()).Replace(StringTable.GetString354(), StringTable.GetString355())
                         .Replace(StringTable.GetString356(), StringTable.GetString351()).Replace(StringTable.GetString357(), StringTable.GetString353()).Replace(StringTable.GetString358(), StringTable.GetString355())
                         .Replace(StringTable.GetString359(), StringTable.GetString360()).Replace(StringTable.GetString361(), StringTable.GetString362()).Replace(StringTable.GetString363(), StringTable.GetString364())
                         .Replace(StringTable.GetString365(), StringTable.GetString353()).Replace(StringTable.GetString366(), StringTable.GetString351());

            // string.Replace is ordinal and replaces every occurrence, and the calls run left to
            // right, so each pattern sees the text produced by all earlier ones; reordering the
            // chain can change the output.
            clean = clean
                .Replace(StringTable.GetString367(), StringTable.GetString368()).Replace(StringTable.GetString369(), StringTable.GetString370()).Replace(StringTable.GetString371(), StringTable.GetString372()).Replace(StringTable.GetString373(), StringTable.GetString374())
                .Replace(StringTable.GetString375(), StringTable.GetString376()).Replace(StringTable.GetString377(), StringTable.GetString378()).Replace(StringTable.GetString379(), StringTable.GetString380()).Replace(StringTable.GetString381(), StringTable.GetString381())
                .Replace(StringTable.GetString382(), StringTable.GetString383()).Replace(StringTable.GetString384(), StringTable.GetString385()).Replace(StringTable.GetString386(), StringTable.GetString387()).Replace(StringTable.GetString388(), StringTable.GetString389())
                .Replace(StringTable.GetString388(), StringTable.GetString389()).Replace(StringTable.GetString390(), StringTable.GetString391()).Replace(StringTable.GetString392(), StringTable.GetString393()).Replace(StringTable.GetString394(), StringTable.GetString395())
                .Replace(StringTable.GetString396(), StringTable.GetString397()).Replace(StringTable.GetString398(), StringTable.GetString370()).Replace(StringTable.GetString399(), StringTable.GetString380()).Replace(StringTable.GetString400(), StringTable.GetString401())
                .Replace(StringTable.GetString402(), StringTable.GetString403()).Replace(StringTable.GetString404(), StringTable.GetString368()).Replace(StringTable.GetString402(), StringTable.GetString403()).Replace(StringTable.GetString405(), StringTable.GetString376())
                .Replace(StringTable.GetString406(), StringTable.GetString378()).Replace(StringTable.GetString407(), StringTable.GetString20()).Replace(StringTable.GetString408(), StringTable.GetString355()).Replace(StringTable.GetString409(), StringTable.GetString372())
                .Replace(StringTable.GetString410(), StringTable.GetString411()).Replace(StringTable.GetString382(), StringTable.GetString383()).Replace(StringTable.GetString412(), StringTable.GetString372()).Replace(StringTable.GetString409(), StringTable.GetString372())
                .Replace(StringTable.GetString413(), StringTable.GetString414()).Replace(StringTable.GetString415(), StringTable.GetString416()).Replace(StringTable.GetString417(), StringTable.GetString418()).Replace(StringTable.GetString419(), StringTable.GetString420())
                .Replace(StringTable.GetString421(), StringTable.GetString422()).Replace(StringTable.GetString423(), StringTable.GetString424()).Replace(StringTable.GetString425(), StringTable.GetString426()).Replace(StringTable.GetString427(), StringTable.GetString428())
                .Replace(StringTable.GetString429(), StringTable.GetString387()).Replace(StringTable.GetString430(), StringTable.GetString431()).Replace(StringTable.GetString432(), StringTable.GetString433()).Replace(StringTable.GetString434(), StringTable.GetString435())
                .Replace(StringTable.GetString436(), StringTable.GetString437()).Replace(StringTable.GetString438(), StringTable.GetString439()).Replace(StringTable.GetString440(), StringTable.GetString441()).Replace(StringTable.GetString442(), StringTable.GetString443())
                .Replace(StringTable.GetString444(), StringTable.GetString445()).Replace(StringTable.GetString446(), StringTable.GetString447()).Replace(StringTable.GetString448(), StringTable.GetString449()).Replace(StringTable.GetString450(), StringTable.GetString449())
                .Replace(StringTable.GetString451(), StringTable.GetString452()).Replace(StringTable.GetString453(), StringTable.GetString433()).Replace(StringTable.GetString454(), StringTable.GetString455()).Replace(StringTable.GetString456(), StringTable.GetString457())
                .Replace(StringTable.GetString458(), StringTable.GetString459()).Replace(StringTable.GetString460(), StringTable.GetString461()).Replace(StringTable.GetString462(), StringTable.GetString463()).Replace(StringTable.GetString464(), StringTable.GetString465())
                .Replace(StringTable.GetString466(), StringTable.GetString467()).Replace(StringTable.GetString468(), StringTable.GetString469()).Replace(StringTable.GetString470(), StringTable.GetString471()).Replace(StringTable.GetString472(), StringTable.GetString473())
                .Replace(StringTable.GetString464(), StringTable.GetString474()).Replace(StringTable.GetString475(), StringTable.GetString191()).Replace(StringTable.GetString476(), StringTable.GetString477()).Replace(StringTable.GetString478(), StringTable.GetString479())
                .Replace(StringTable.GetString466(), StringTable.GetString467()).Replace(StringTable.GetString480(), StringTable.GetString481()).Replace(StringTable.GetString482(), StringTable.GetString483()).Replace(StringTable.GetString484(), StringTable.GetString485())
                .Replace(StringTable.GetString486(), StringTable.GetString376()).Replace(StringTable.GetString487(), StringTable.GetString488()).Replace(StringTable.GetString489(), StringTable.GetString490());

            return clean;
        }

        /// <summary>
        /// Every caller passes its own type label from the table, so the "INFO" default only
        /// applies to a call that omits one.
        /// </summary>
        private void Log(string msg, string type = "INFO")
        {
            // Marshals to the UI thread because both reader tasks in RunProcessAsync log from
            // background threads.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => Log(msg, type));
                return;
            }

            // A missing log box drops the message silently rather than throwing from a reader
            // task.
            if (logTextBox == null) return;

            string time = DateTime.Now.ToString(StringTable.GetString491());
            // Each entry is one appended line holding the timestamp, the type and the message, and
            // the box then scrolls so the newest line stays visible.
            logTextBox.AppendText($"{StringTable.GetString52()}{time}{StringTable.GetString492()}{type}{StringTable.GetString53()}{msg}{StringTable.GetString101()}");
            logTextBox.ScrollToEnd();
        }

        private void UpdateStatus(string text)
        {
            // Same marshalling as Log, so status text can also be set from any thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateStatus(text));
                return;
            }

            if (statusText == null) return;

            statusText.Text = text;
        }

        /// <summary>
        /// _isBusy guards re-entry in every click handler. The disabled buttons only give visual
        /// feedback.
        /// </summary>
        private void SetBusy(bool busy)
        {
            // Called only from the click handlers, before and after their await, which resumes on
            // the UI thread; the finally blocks re-enable the buttons even when an operation
            // throws.
            _isBusy = busy;
            repairButton.IsEnabled = !busy;
            scanButton.IsEnabled = !busy;
            updateButton.IsEnabled = !busy;
            resetButton.IsEnabled = !busy;
            fullRepairButton.IsEnabled = !busy;
        }

        /// <summary>
        /// Any exception while reading the identity counts as not being an administrator, so each
        /// operation then logs its refusal and stops.
        /// </summary>
        private bool IsAdmin()
        {
            try
            {
                // Under UAC a non-elevated token is not in the Administrators role, so this
                // returns false unless the program runs elevated.
                using (WindowsIdentity wi = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal wp = new WindowsPrincipal(wi);
                    return wp.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the process exit code and the last non-progress stdout line longer than five
        /// characters; any exception, such as a failed Start, is logged and yields (-1, empty).
        /// </summary>
        private async Task<(int exitCode, string lastMsg)> RunProcessAsync(string fileName, string arguments, string processName)
        {
            string lastLine = string.Empty;

            Log(processName + StringTable.GetString1312(), StringTable.GetString49());
            UpdateStatus(processName + StringTable.GetString1313());

            try
            {
                using var p = new Process();
                p.StartInfo.FileName = fileName;
                p.StartInfo.Arguments = arguments;

                Encoding enc;
                // Output is decoded as code page 850 on builds below 22000 and as UTF-8 otherwise,
                // for both streams alike.
                if (Environment.OSVersion.Version.Build < 22000)
                    enc = Encoding.GetEncoding(850);
                else
                    enc = Encoding.UTF8;

                p.StartInfo.StandardOutputEncoding = enc;
                p.StartInfo.StandardErrorEncoding = enc;

                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                // Redirecting the streams requires UseShellExecute to be false; CreateNoWindow
                // keeps the console window hidden.
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;

                p.Start();

                // Both streams are drained at once, so the child cannot block on a full pipe
                // buffer while the other stream goes unread.
                var outTask = Task.Run(async () =>
                {
                    while (!p.StandardOutput.EndOfStream)
                    {
                        string line = await p.StandardOutput.ReadLineAsync();
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        string clean = StripAnsi(line).Trim();
                        // Skips lines that are blank after cleaning, that repeat the last kept
                        // line, or that hold the filter string.
                        if (string.IsNullOrWhiteSpace(clean) || clean == lastLine || clean.Contains(StringTable.GetString1512())) continue;

                        Log(clean, StringTable.GetString1513());

                        // Progress lines only move the bar and never become lastLine, so the
                        // reported final message is never a percentage; a line of five characters
                        // or fewer is logged but kept out too.
                        if (clean.Contains(StringTable.GetString59())) UpdateSkillBar(ParsePercent(clean));
                        else if (clean.Length > 5) lastLine = clean;
                    }
                });

                var errTask = Task.Run(async () =>
                {
                    while (!p.StandardError.EndOfStream)
                    {
                        string err = await p.StandardError.ReadLineAsync();
                        // Error lines are cleaned and logged under their own type, with no dedup
                        // or progress parsing.
                        if (!string.IsNullOrWhiteSpace(err)) Log(StripAnsi(err).Trim(), StringTable.GetString103());
                    }
                });

                // Waiting for both readers as well as the exit means ExitCode is read only after
                // all output has been logged.
                await Task.WhenAll(p.WaitForExitAsync(), outTask, errTask);

                // Zero exit logs with the success type and any other code with the failure type.
                Log($"{processName}{StringTable.GetString1314()}{p.ExitCode}{StringTable.GetString74()}", p.ExitCode == 0 ? StringTable.GetString102() : StringTable.GetString104());
                // The bar fills completely whatever the exit code.
                UpdateSkillBar(100);

                return (p.ExitCode, lastLine);
            }
            catch (Exception ex)
            {
                Log(StringTable.GetString1315() + processName + StringTable.GetString804() + ex.Message, StringTable.GetString104());
                return (-1, string.Empty);
            }
        }

        /// <summary>
        /// All five handlers share one shape: return if busy, clear the log, reset the bar, disable
        /// the buttons, await the operation, and re-enable in finally. In an async void handler, an
        /// exception escaping the await surfaces on the dispatcher once finally has run.
        /// </summary>
        private async void RepairButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            try
            {
                logTextBox.Clear();
                UpdateSkillBar(0);
                SetBusy(true);
                await RepairAsync();
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            try
            {
                logTextBox.Clear();
                UpdateSkillBar(0);
                SetBusy(true);
                await ScanAsync();
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            try
            {
                logTextBox.Clear();
                UpdateSkillBar(0);
                SetBusy(true);
                await UpdateAsync();
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            try
            {
                logTextBox.Clear();
                UpdateSkillBar(0);
                SetBusy(true);
                await ResetAsync();
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void FullRepairButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            try
            {
                logTextBox.Clear();
                UpdateSkillBar(0);
                SetBusy(true);
                await FullRepairAsync();
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// The tool's exit code is ignored, so the final status is the same whether the scan
        /// succeeds or fails.
        /// </summary>
        private async Task ScanAsync()
        {
            if (!IsAdmin())
            {
                Log(StringTable.GetString1296(), StringTable.GetString104());
                UpdateStatus(StringTable.GetString1223());
                return;
            }

            Log(StringTable.GetString1297(), StringTable.GetString49());
            Log(StringTable.GetString1298(), StringTable.GetString49());

            await RunProcessAsync(StringTable.GetString1299(), StringTable.GetString1300(), StringTable.GetString1301());

            UpdateStatus(StringTable.GetString1302());
        }

        /// <summary>
        /// The four steps are awaited one after another, so their processes never overlap; each
        /// step checks admin again and logs its own outcome.
        /// </summary>
        private async Task FullRepairAsync()
        {
            if (!IsAdmin())
            {
                Log(StringTable.GetString1303(), StringTable.GetString104());
                UpdateStatus(StringTable.GetString1223());
                return;
            }

            Log(StringTable.GetString1304(), StringTable.GetString49());
            UpdateStatus(StringTable.GetString1305());
            logTextBox.Clear();
            // The bar is not reset between steps, so after each step it stays at 100 until the
            // next step prints a progress line.
            UpdateSkillBar(0);

            // A failing step does not stop the chain, because RunProcessAsync returns -1 instead
            // of throwing.
            await RepairAsync();
            await ScanAsync();
            await ResetAsync();
            await UpdateAsync();

            // The closing message is logged and shown whatever the individual steps returned.
            Log(StringTable.GetString1306(), StringTable.GetString102());
            UpdateStatus(StringTable.GetString1306());
        }

        private async Task UpdateAsync()
        {
            if (!IsAdmin())
            {
                Log(StringTable.GetString1307(), StringTable.GetString104());
                UpdateStatus(StringTable.GetString1223());
                return;
            }

            string winPath = StringTable.GetString1308();
            // The arguments are built from a prefix entry, the path entry and a suffix entry; the
            // result tuple is discarded.
            await RunProcessAsync(StringTable.GetString90(), $"{StringTable.GetString1309()}{winPath}{StringTable.GetString107()}", StringTable.GetString1310());

            UpdateStatus(StringTable.GetString1311());
        }

        private async Task ResetAsync()
        {
            if (!IsAdmin())
            {
                Log(StringTable.GetString1325(), StringTable.GetString104());
                UpdateStatus(StringTable.GetString1223());
                return;
            }

            string winPath = StringTable.GetString1326();
            // Same shape as UpdateAsync with different table entries, and again the exit code does
            // not affect the status.
            await RunProcessAsync(StringTable.GetString778(), $"{StringTable.GetString1327()}{winPath}{StringTable.GetString107()}", StringTable.GetString1328());

            UpdateStatus(StringTable.GetString1329());
        }

        private async Task RepairAsync()
        {
            if (!IsAdmin())
            {
                Log(StringTable.GetString1316(), StringTable.GetString104());
                UpdateStatus(StringTable.GetString1223());
                return;
            }

            // Unlike the other operations, this one turns the exit code into its status message.
            var result = await RunProcessAsync(StringTable.GetString1317(), StringTable.GetString1318(), StringTable.GetString1319());

            string state;
            switch (result.exitCode)
            {
                case 0: state = StringTable.GetString1320(); break;
                case 2: state = StringTable.GetString1321(); break;
                case 3: state = StringTable.GetString1322(); break;
                // Any other code, including -1 from a failed start, shows the last kept output
                // line, or the fallback text when none was kept.
                default: state = string.IsNullOrEmpty(result.lastMsg) ? StringTable.GetString1323() : result.lastMsg; break;
            }

            // Codes 0 and 2 log with the success type, 3 with the warning type, and the rest with
            // the failure type; for example, exit 5 with a kept line logs that line as a failure.
            string color = (result.exitCode == 0 || result.exitCode == 2) ? StringTable.GetString102() :
                           (result.exitCode == 3) ? StringTable.GetString103() : StringTable.GetString104();
            Log(StringTable.GetString1324() + state, color);
            UpdateStatus(state);
        }

        private void BackToMain_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when the hosting window is a MainWindow; in any other host the click does
            // nothing.
            if (Window.GetWindow(this) is MainWindow main)
                main.ResetModules();
        }
    }
}
