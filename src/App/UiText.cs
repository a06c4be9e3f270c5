/*
 * Holds the built-in interface text, each value read from the string table when the class is first
 * used. MainWindow falls back on these values whenever the loaded language data lacks an entry.
 */
namespace App
{
    internal static class UiText
    {
        /// <summary>
        /// These are static readonly fields, so the string table is read once and every later
        /// reference gets the same value for the rest of the process.
        /// </summary>
        public static readonly string DefaultHeadline = Strings.StringTable.GetString198();
        public static readonly string DefaultSubtitle = Strings.StringTable.GetString199();
        public static readonly string BackupLabel = Strings.StringTable.GetString64();
        public static readonly string CleanerLabel = Strings.StringTable.GetString200();
        public static readonly string InstallerLabel = Strings.StringTable.GetString201();
        public static readonly string TaskLabel = Strings.StringTable.GetString202();
        public static readonly string RepairLabel = Strings.StringTable.GetString203();
        public static readonly string NetworkLabel = Strings.StringTable.GetString204();
        public static readonly string WebLabel = Strings.StringTable.GetString205();
        /// <summary>
        /// RepairTitle and RepairSummary are not read by MainWindow.
        /// </summary>
        public static readonly string RepairTitle = Strings.StringTable.GetString206();
        public static readonly string RepairSummary = Strings.StringTable.GetString207();
        /// <summary>
        /// ApplyTranslations always writes this to the status and footer text, whatever language is
        /// loaded.
        /// </summary>
        public static readonly string Placeholder = Strings.StringTable.GetString208();
        public static readonly string DefaultDetail = Strings.StringTable.GetString209();
        public static readonly string DefaultNote = Strings.StringTable.GetString210();
    }
}
