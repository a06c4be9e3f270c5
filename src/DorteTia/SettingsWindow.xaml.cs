/*
 * Lets the user pick a language from the files in a folder next to the executable and saves the
 * choice into a JSON config file there. The constructor lists the file names without extension,
 * sorted, and preselects the saved value or a default from StringTable. Save rewrites the config
 * with only that key changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Newtonsoft.Json.Linq;
using Strings;

namespace DorteTia
{
    /// <summary>
    /// Language setting. Save writes savedLanguage into config.json and keeps every other key;
    /// MainWindow.LoadLanguage reads it at the next start. Cancel writes nothing.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Resolved against the application base directory, not the working directory.
        /// </summary>
        private readonly string _configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.GetString156());

        public SettingsWindow()
        {
            InitializeComponent();
            string langDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.GetString159());
            if (Directory.Exists(langDir))
            {
                languageList.ItemsSource = Directory.GetFiles(langDir, "*" + StringTable.GetString161())
                    .Select(f => Path.GetFileNameWithoutExtension(f)).OrderBy(n => n).ToList();
            }
            string saved = StringTable.GetString158();
            // An unreadable or malformed config, or a missing key, silently falls back to the
            // default.
            try
            {
                if (File.Exists(_configPath))
                    saved = JObject.Parse(File.ReadAllText(_configPath))[StringTable.GetString160()]?.ToString() ?? saved;
            }
            catch { }
            // If the saved name is not in the list, nothing is selected, and Save then writes
            // nothing.
            languageList.SelectedItem = saved;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (languageList.SelectedItem is string language)
            {
                // Unlike the constructor, this parse is not guarded, so a malformed config throws
                // here.
                JObject config = File.Exists(_configPath) ? JObject.Parse(File.ReadAllText(_configPath)) : new JObject();
                config[StringTable.GetString160()] = language;
                File.WriteAllText(_configPath, config.ToString());
            }
            Close();
        }
    }
}
