/*
 * Runs the temporary-file cleaner from a button. It refuses while SleepPrevention reports a backup
 * in progress and asks for confirmation in a MessageDialog. It then calls TempCleaner.Clean on a
 * worker thread with a cutoff 24 hours before now and shows the counts in the status text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App;

namespace DorteTia
{
    /// <summary>
    /// Cleaner: after confirmation, TempCleaner removes old temporary files off the UI thread.
    /// Refused while a backup runs (SleepPrevention active).
    /// </summary>
    public partial class NettoyeurPC : UserControl
    {
        public NettoyeurPC()
        {
            InitializeComponent();
        }

        private async void CleanButton_Click(object sender, RoutedEventArgs e)
        {
            if (SleepPrevention.IsActive)
            {
                statusText.Text = "Une sauvegarde est en cours : le nettoyage est refusé jusqu'à sa fin.";
                return;
            }
            var dialog = new MessageDialog("Nettoyer les fichiers temporaires ?",
                "Les fichiers de plus de 24 heures seront supprimés ; les fichiers en cours d'utilisation sont ignorés.")
            { Owner = Application.Current.MainWindow };
            if (dialog.ShowDialog() != true) return;

            // The button stays disabled while the clean runs, so a second click cannot start an
            // overlapping run; the finally block re-enables it even after an exception.
            cleanButton.IsEnabled = false;
            statusText.Text = "Nettoyage en cours…";
            try
            {
                // The cutoff is fixed when the click is handled. Task.Run keeps the folder walk
                // off the UI thread, and the await resumes on it so statusText can be set.
                var result = await Task.Run(() => TempCleaner.Clean(TempCleaner.DefaultRoots(), DateTime.Now.AddHours(-24)));
                // Bytes are shown in megabytes; for example 5,242,880 bytes / 1048576.0 prints
                // 5.0.
                statusText.Text = $"{result.Deleted} fichier(s) supprimé(s), {result.Bytes / 1048576.0:F1} Mo libérés, {result.Skipped} ignoré(s).";
            }
            catch (Exception ex)
            {
                statusText.Text = "Erreur : " + ex.Message;
            }
            finally
            {
                cleanButton.IsEnabled = true;
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Any failure to reach ResetModules, such as a main window of another type, is
            // swallowed so the back button does not throw.
            try { ((MainWindow)Application.Current.MainWindow).ResetModules(); } catch { }
        }
    }
}
