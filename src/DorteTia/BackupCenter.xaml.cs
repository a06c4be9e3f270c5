/*
 * Runs three backup actions from buttons, each through RunGuarded, which disables the action
 * panel, shows a start message and keeps sleep prevention on until the action ends. The file
 * backup reads the previous backup record and picks the files and a destination on a worker
 * thread. It records the start before writing the archive and marks the backup completed only
 * after the archive is written. The image action runs wbadmin, and the recovery action shows the
 * BackupRE dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App;
using Strings;

namespace DorteTia
{
    /// <summary>
    /// Backup: file archive (BackupArchive), system image (wbadmin) and Windows RE (BackupRE).
    /// Sleep is prevented while an action runs, which also holds MainWindow's close guard.
    /// </summary>
    public partial class BackupCenter : UserControl
    {
        // A system image can take hours.
        private const int ImageTimeoutMs = 6 * 60 * 60 * 1000;

        public BackupCenter()
        {
            InitializeComponent();
        }

        private async void FilesButton_Click(object sender, RoutedEventArgs e)
        {
            var popup = new BackupModePopup { Owner = Application.Current.MainWindow };
            popup.ShowDialog();
            // Any popup result other than the two mode strings, such as closing the popup, aborts;
            // the second string selects incremental.
            if (popup.Result != StringTable.GetString145() && popup.Result != StringTable.GetString146()) return;
            bool incremental = popup.Result == StringTable.GetString146();
            // Read before SaveBackup, which records the start of this backup. After a backup that
            // did not complete, everything is backed up.
            var last = SettingsStore.Load();
            DateTime? since = incremental && last.IsCompleted ? last.LastBackupTime : null;

            await RunGuarded("Sauvegarde des fichiers en cours…", async () =>
            {
                // Selection, size sum and archive writing run off the UI thread. The size is
                // summed first because ChooseDestination needs 120 % of it free on another drive,
                // else the Desktop is used.
                var result = await Task.Run(() =>
                {
                    var files = BackupArchive.SelectFiles(BackupArchive.DefaultSources(), since);
                    long size = 0;
                    foreach (var (file, _) in files) size += file.Length;
                    string destination = BackupArchive.ChooseDestination(BackupArchive.OtherDrives(), size, Environment.UserName,
                        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                    SettingsStore.SaveBackup(destination);
                    return BackupArchive.Write(files, destination, incremental);
                });
                // Runs only when Write returned. An exception skips it, so the record stays
                // incomplete and the next incremental backup becomes a full one.
                SettingsStore.MarkCompleted();
                // Bytes divided by 1,048,576 gives mebibytes: 5,242,880 bytes shows as 5.0 Mo.
                statusText.Text = $"Archive créée : {result.File}\n{result.Count} fichier(s), {result.Bytes / 1048576.0:F1} Mo.";
            });
        }

        private async void ImageButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new BackupISO { Owner = Application.Current.MainWindow };
            if (dialog.ShowDialog() != true) return;
            string target = dialog.DriveLetter;

            await RunGuarded($"Image système vers {target} en cours…", async () =>
            {
                // ImageTimeoutMs is 21,600,000 ms, six hours; on timeout RunAsync returns code -2,
                // and the failure text with that code is shown.
                var result = await ProcessRunner.RunAsync("wbadmin",
                    $"start backup -backupTarget:{target} -include:{StringTable.GetString138()}{StringTable.GetString100()} -allCritical -quiet", ImageTimeoutMs);
                statusText.Text = result.IsSuccess()
                    ? $"Image système créée sur {target}."
                    : $"Échec de l'image système (code {result.GetExitCode()}) : {result.GetError()} {result.GetOutput()}";
            });
        }

        private async void RecoveryButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens inside RunGuarded, so sleep prevention and the disabled panel last
            // while it is open.
            await RunGuarded("Activation de Windows RE…", () =>
            {
                var dialog = new BackupRE { Owner = Application.Current.MainWindow };
                statusText.Text = dialog.ShowDialog() == true
                    ? "Activation de Windows RE lancée (reagentc)."
                    : "Windows RE : annulé.";
                return Task.CompletedTask;
            });
        }

        /// <summary>Runs one action with sleep prevented and the buttons disabled; errors go to the screen.</summary>
        private async Task RunGuarded(string startText, Func<Task> action)
        {
            actionsPanel.IsEnabled = false;
            statusText.Text = startText;
            // Sleep prevention is enabled before the action and disabled in finally, so a throwing
            // action still restores sleep and the panel.
            SleepPrevention.Enable();
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                // Exceptions from the action end here as a status line instead of reaching the
                // async void button handlers.
                statusText.Text = "Erreur : " + ex.Message;
            }
            finally
            {
                SleepPrevention.Disable();
                actionsPanel.IsEnabled = true;
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Errors, such as a main window that is not a MainWindow, are ignored.
            try { ((MainWindow)Application.Current.MainWindow).ResetModules(); } catch { }
        }
    }
}
