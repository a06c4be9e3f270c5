/*
 * Shows a French help page for one of seven modules, with the help text held in a fixed in-memory
 * catalogue keyed by the Tag strings of the radio buttons in the markup. The constructor fills the
 * page with welcome text. A radio-button click passes its Tag to LoadNotice, which looks up the
 * matching Notice, replaces the title and summary, and rebuilds one card per Section through
 * BuildSection. Safety sections get a check mark, a green accent and a green border, and they do
 * not use up a number, so the numbered cards count up without gaps. The back button hands control
 * to the main window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorteTia.Modules
{
    public partial class NoticeView : UserControl
    {
        /// <summary>
        /// Static and frozen, so every instance of this view shares one set of brushes. The hex
        /// values match the colours set directly in the markup, which keeps the generated cards in
        /// the same palette as the fixed parts of the page.
        /// </summary>
        private static readonly SolidColorBrush BrushCyan = FrozenBrush("#00E5FF");
        private static readonly SolidColorBrush BrushGreen = FrozenBrush("#3DDC97");
        /// <summary>
        /// Used only as the text colour of the badge, so the number or check mark shows dark on the
        /// cyan or green badge.
        /// </summary>
        private static readonly SolidColorBrush BrushDark = FrozenBrush("#04141C");
        private static readonly SolidColorBrush BrushText = FrozenBrush("#E6FAFF");
        private static readonly SolidColorBrush BrushCard = FrozenBrush("#101A2B");
        private static readonly SolidColorBrush BrushCardBorder = FrozenBrush("#1B4B5C");
        /// <summary>
        /// Border colour used in place of BrushCardBorder when a section is a safety section,
        /// giving those cards a green frame.
        /// </summary>
        private static readonly SolidColorBrush BrushSafeBorder = FrozenBrush("#1F6B50");

        /// <summary>
        /// One card's content: a heading and its bullet lines in display order. Safety defaults to
        /// false, and BuildSection and LoadNotice read it to pick the badge glyph, the accent
        /// colour, the border and whether the card takes a number.
        /// </summary>
        private sealed record Section(string Title, string[] Items, bool Safety = false);
        /// <summary>
        /// A module's full help entry: the heading shown in TxtModuleTitle, the text shown under
        /// the "RÔLE" label, and its cards in display order.
        /// </summary>
        private sealed record Notice(string Title, string Summary, Section[] Sections);

        /// <summary>
        /// Shorthand for a numbered section, so the catalogue can list bullet lines as plain
        /// trailing arguments instead of building arrays.
        /// </summary>
        private static Section S(string title, params string[] items) => new(title, items);
        /// <summary>
        /// Same as S but sets Safety to true, which makes the card show a check mark instead of a
        /// number and take the green styling.
        /// </summary>
        private static Section Safe(string title, params string[] items) => new(title, items, true);

        /// <summary>
        /// Parses a "#RRGGBB" string with WPF's BrushConverter and casts the result, because the
        /// converter returns object. Freezing makes the brush read-only, which WPF requires for a
        /// Freezable to be shared across threads, and here it lets one brush serve every card in
        /// every instance.
        /// </summary>
        private static SolidColorBrush FrozenBrush(string hex)
        {
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The keys must match the Tag values in the markup character for character, because the
        /// dictionary uses the default case-sensitive string comparer, and LoadNotice silently
        /// ignores a key it cannot find. There are seven entries, one for each radio button.
        /// Section order here is display order. This is an instance field, so the Backup entry's
        /// interpolated Environment.UserName is read once per view, when the view is constructed,
        /// not each time the notice is shown.
        /// </summary>
        private readonly Dictionary<string, Notice> _notices = new()
        {
            ["Cleaner"] = new(
                "PC Cleaner",
                "Nettoie les fichiers temporaires, caches, journaux anciens, éléments récents et caches GPU/jeux, avec détection GPU, contrôle des délais de sécurité et journalisation locale.",
                new[]
                {
                    S("Fichiers récents (MRU)",
                        "Vide les fichiers dans Recent, AutomaticDestinations et CustomDestinations tout en conservant les dossiers.",
                        "Purge la clé registre RecentDocs et appelle SHAddToRecentDocs pour notifier l'Explorateur."),
                    S("Fichiers temporaires et caches système",
                        "Nettoie les fichiers et sous-dossiers de plus de 24 h dans Temp utilisateur, Windows\\Temp et INetCache.",
                        "Vide les dossiers temporaires des packages Store (AC\\Temp et TempState) sans toucher à LocalCache ni LocalState.",
                        "Supprime les entrées Prefetch de plus de 14 jours.",
                        "Nettoie les caches et logs Roblox ainsi que les fichiers de cache détectés pour Unity et Unreal Engine."),
                    S("Navigateurs : cookies, caches et historique",
                        "Demande confirmation puis tente de fermer proprement Edge, Chrome, Brave, Vivaldi, Firefox et Opera (2 s d'attente, puis 1 s de grâce avant arrêt forcé si besoin).",
                        "Supprime les cookies des profils pris en charge si l'option est cochée.",
                        "Vide les caches et shaders Chromium/Firefox, et nettoie l'historique/sessions Chromium (sans toucher à places.sqlite sous Firefox)."),
                    S("Journaux, Windows Update, dumps et corbeille",
                        "Nettoie Windows\\Logs et ReportingEvents.log après 14 jours, et setupapi.dev.log / setupapi.app.log après 30 jours.",
                        "Vide SoftwareDistribution\\Download et DeliveryOptimization (fichiers de plus de 24 h) si TiWorker et wusa ne sont pas actifs.",
                        "Supprime Minidump, CrashDumps, les .dmp de LiveKernelReports et les files/archives WER, et propose de vider la corbeille après confirmation."),
                    S("Caches GPU, jeux et mode Perfect",
                        "Détecte et affiche la ou les cartes graphiques installées (WMI / registre) avant de purger les caches shaders et pilotes pertinents (NVIDIA, AMD, Intel, D3DSCache, Vulkan).",
                        "En mode Perfect : nettoie les caches et logs des launchers/jeux et les caches Chromium/Teams (sans toucher aux sessions).",
                        "En mode Perfect : supprime les raccourcis .lnk cassés sur disque fixe local disponible et les dossiers vides de plus de 7 jours dans LocalApplicationData et ApplicationData."),
                    S("Optimisation : RAM, DNS et SSD",
                        "Tente d'activer SeProfileSingleProcessPrivilege pour vider la Standby List mémoire.",
                        "Lance ipconfig /flushdns pour vider le cache DNS.",
                        "Exécute Optimize-Volume -ReTrim sur le lecteur système."),
                    Safe("Sécurités",
                        "Ignore les liens symboliques et jonctions (ReparsePoint) et refuse les racines ou dossiers système/profil complets.",
                        "Protège les chemins liés à DorteTia et les fichiers .dll / .exe, et empêche le lancement pendant une sauvegarde ou réparation.",
                        "Enregistre jusqu'à 50 000 suppressions par exécution dans %LocalAppData%\\DorteTia\\Logs (20 derniers fichiers conservés).")
                }),

            ["Backup"] = new(
                "Backup Center",
                "Sauvegarde vos fichiers personnels, crée un point de restauration et une image système Windows complète, avec contrôle de l'espace disponible.",
                new[]
                {
                    S("Sauvegarde des fichiers utilisateur (.tar)",
                        "Parcourt les dossiers Documents, Images et Bureau en ignorant les liens symboliques et les reparse points.",
                        "Détecte si ces dossiers sont synchronisés avec OneDrive et évite alors une sauvegarde locale inutile.",
                        "Permet une sauvegarde complète ou incrémentielle (fichiers modifiés après la dernière sauvegarde détectée).",
                        $"Enregistre l'archive dans un dossier Backups_{Environment.UserName} sur un support externe ou secondaire disposant d'assez d'espace (marge de 20 %), ou sur le Bureau à défaut."),
                    S("Point de restauration système",
                        "Prépare le service VSS, active la restauration sur C: et alloue 7 % d'espace d'ombre.",
                        "Crée le point de restauration via Checkpoint-Computer."),
                    S("Image système Windows",
                        "Vérifie qu'aucun dossier WindowsImageBackup existant ne risque d'être écrasé sur le lecteur cible (autre que C:).",
                        "Contrôle le format NTFS et l'espace libre disponible (espace utilisé sur C: + 20 % + 5 Go).",
                        "Exécute wbadmin pour sauvegarder C: et les volumes critiques."),
                    S("Windows RE et inventaire",
                        "Active l'environnement de récupération Windows (reagentc /enable).",
                        "Répertorie les sauvegardes détectées (.zip, .tar et images WindowsImageBackup)."),
                    Safe("Contrôle de l'opération",
                        "Permet d'interrompre l'opération en cours.",
                        "Nettoie les éléments partiels après une interruption.")
                }),

            ["Installer"] = new(
                "App Installer",
                "Installe en quelques clics les logiciels d'un catalogue intégré, en mode silencieux via winget, avec raccourcis Bureau automatiques.",
                new[]
                {
                    S("Catalogue et sélection",
                        "Propose un catalogue intégré de plus de 120 logiciels, triés par ordre alphabétique et filtrables en direct via la recherche.",
                        "Affiche en temps réel le nombre de logiciels sélectionnés sur le total du catalogue."),
                    S("Contrôle réseau avant installation",
                        "Vérifie la connectivité (requête HTTP, résolution DNS et ping) avant de lancer l'installation.",
                        "Bloque le lancement et affiche un message clair si l'accès Internet est indisponible."),
                    S("Installation silencieuse via winget",
                        "Vérifie si le logiciel est déjà installé, puis exécute winget install en mode silencieux (--exact --silent) avec acceptation des accords.",
                        "Distingue une nouvelle installation, une mise à jour ou un logiciel déjà à jour.",
                        "Met à jour la barre de progression et le journal au fil de l'installation."),
                    S("Raccourcis Bureau",
                        "Recherche un exécutable pertinent dans LocalAppData (Programs, packages winget) ou AppData.",
                        "Crée un raccourci .lnk sur le Bureau s'il n'existe pas déjà, en écartant les désinstallateurs, crash reporters et updaters."),
                    S("Maintenance du catalogue",
                        "Met à jour les sources winget (winget source update).",
                        "Vérifie la présence des identifiants du catalogue (winget show).")
                }),

            ["TaskManager"] = new(
                "Task Manager Pro",
                "Surveille en temps réel le CPU, la RAM et les processus actifs, et permet d'arrêter un processus ou de libérer la mémoire de DorteTia.",
                new[]
                {
                    S("Supervision CPU et RAM",
                        "Mesure en temps réel l'utilisation globale du processeur et le pourcentage de RAM physique utilisée.",
                        "Actualise l'affichage toutes les secondes via des jauges segmentées.",
                        "Met la boucle en pause pendant la collecte ou lorsque la vue est quittée."),
                    S("Processus actifs et tri",
                        "Liste jusqu'à 30 processus actifs en arrière-plan : nom, icône (mise en cache), estimation du % CPU et mémoire utilisée (Mo).",
                        "Permet de trier par Mémoire (par défaut), CPU ou Nom, en conservant la sélection en cours."),
                    S("Arrêt de processus",
                        "Arrête le processus sélectionné ainsi que son arborescence."),
                    S("Libération mémoire",
                        "Lance un nettoyage du garbage collector uniquement sur DorteTia, sans affecter les autres applications.",
                        "Affiche le gain estimé en Mo."),
                    Safe("Protections",
                        "DorteTia et les processus système critiques sont protégés et ne peuvent pas être arrêtés.")
                }),

            ["Repair"] = new(
                "Repair Center",
                "Diagnostique et répare Windows : fichiers système, réseau et Windows Update, au choix étape par étape ou en réparation complète.",
                new[]
                {
                    S("SFC et DISM",
                        "SFC (sfc.exe /scannow) vérifie l'intégrité des fichiers système protégés et affiche le résultat réel, avec accès à CBS.log si nécessaire.",
                        "DISM (/Online /Cleanup-Image /RestoreHealth /NoRestart) répare l'image système Windows et signale si un redémarrage est requis (détails dans dism.log en cas d'échec)."),
                    S("Réparation réseau",
                        "Demande confirmation avant exécution : une adresse IP fixe peut repasser en automatique et certains VPN ou outils réseau peuvent nécessiter d'être relancés.",
                        "Enchaîne la réinitialisation de Winsock et de TCP/IP, puis le vidage du cache DNS (ipconfig /flushdns), avec un verdict réel par étape."),
                    S("Réparation de Windows Update",
                        "Arrête les services concernés (wuauserv, bits, cryptsvc et leurs dépendances actives).",
                        "Renomme SoftwareDistribution et catroot2 au lieu de les supprimer directement.",
                        "Redémarre ensuite les services actifs."),
                    S("Réparation complète",
                        "Enchaîne DISM, puis SFC, puis Windows Update et enfin la réparation réseau.",
                        "Fournit un bilan complet et propose un redémarrage si nécessaire."),
                    Safe("Sécurité d'exécution",
                        "Verrouille la fermeture du Hub et la mise en veille du système pendant l'opération.",
                        "Empêche les conflits avec les sauvegardes ou nettoyages en cours.")
                }),

            ["Network"] = new(
                "Network Monitor",
                "Surveille le débit et la latence du réseau en direct, et gère la télémétrie de Windows et des navigateurs avec restauration possible de l'état d'origine.",
                new[]
                {
                    S("Moniteur de débit et de ping",
                        "Identifie la carte réseau active en ignorant le bouclage, les tunnels et les cartes virtuelles.",
                        "Calcule les débits entrant et sortant en temps réel.",
                        "Mesure le ping toutes les 3 secondes et permet de réinitialiser les mesures.",
                        "Coupe automatiquement le minuteur lorsque le module est quitté ou masqué."),
                    S("Télémétrie Windows",
                        "Gère DiagTrack, dmwappushservice, le niveau de télémétrie, le CEIP et Application Experience.",
                        "Gère aussi Bing Search, l'Advertising ID et l'historique d'activités."),
                    S("Télémétrie des navigateurs",
                        "Prend en charge les navigateurs installés : Chrome, Brave, Edge et policies.json de Firefox."),
                    S("Application, rapport et synthèse vocale",
                        "Permet d'appliquer l'ensemble (Mode Hard +) ou de régler chaque groupe via les options avancées.",
                        "Affiche un rapport de l'état réel du système.",
                        "Propose une option de synthèse vocale activable / désactivable (VOICE)."),
                    Safe("Sauvegarde d'origine et restauration",
                        "Enregistre l'état initial avant toute modification pour permettre une restauration fidèle.",
                        "Vérifie l'application effective des réglages.",
                        "Permet de restaurer l'état d'origine à tout moment.")
                }),

            ["WebProtection"] = new(
                "Web Protection",
                "Renforce la navigation web avec trois niveaux de protection, sauvegarde l'état d'origine et permet de tout restaurer en un clic.",
                new[]
                {
                    S("Modes SAFE, HARD et ULTRA+",
                        "Applique un DNS filtrant sur les cartes physiques actives.",
                        "Applique des politiques de sécurité sur les navigateurs.",
                        "En HARD et ULTRA+ : bloque des domaines dans le fichier HOSTS.",
                        "En HARD et ULTRA+ : durcit le fichier user.js de Firefox.",
                        "Vérifie l'état des éléments configurés après application."),
                    S("Contrôle d'exécution et analyse",
                        "STOP : interrompt une étape interruptible avec retour à l'état d'origine.",
                        "Analyse : affiche un état détaillé de la protection."),
                    Safe("Sécurités et restauration (RESTORE)",
                        "N'applique aucune modification si un antivirus tiers est détecté.",
                        "Sauvegarde la configuration DNS et registre d'origine avant toute modification, pour la rétablir fidèlement via RESTORE.",
                        "Sur le fichier HOSTS, n'ajoute et ne retire que les lignes marquées # DorteTia.",
                        "Sur Firefox, ne touche qu'au bloc géré dans user.js.")
                })
        };

        /// <summary>
        /// InitializeComponent has to run before ShowWelcome, because it creates the named elements
        /// that ShowWelcome writes to. Called the other way round, those fields would still be
        /// null.
        /// </summary>
        public NoticeView()
        {
            InitializeComponent();
            ShowWelcome();
        }

        /// <summary>
        /// This is the state the page is in before any module is picked, since none of the radio
        /// buttons is checked in the markup. Clearing PanelSections means no cards are shown under
        /// the welcome text.
        /// </summary>
        private void ShowWelcome()
        {
            TxtModuleTitle.Text = "NOTICE D'UTILISATION";
            TxtSummaryLabel.Text = "BIENVENUE";
            TxtModuleSummary.Text = "Sélectionnez un module ci-dessus pour consulter sa notice : rôle, fonctionnement détaillé et sécurités.";
            PanelSections.Children.Clear();
        }

        /// <summary>
        /// The handler runs on Click, not on Checked, so clicking the button that is already
        /// selected still reloads its notice and scrolls back to the top. The pattern match skips
        /// any sender that is not a RadioButton with a string Tag.
        /// </summary>
        private void BtnSelectModule_Click(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb && rb.Tag is string key)
            {
                LoadNotice(key);
            }
        }

        /// <summary>
        /// If the key is unknown, the method returns before touching the page, so whatever was on
        /// screen stays there instead of being blanked.
        /// </summary>
        private void LoadNotice(string key)
        {
            if (!_notices.TryGetValue(key, out var notice)) return;

            TxtModuleTitle.Text = notice.Title;
            // The label is changed from the welcome text's "BIENVENUE" to "RÔLE" for every module,
            // so it is set here each time and not in the markup.
            TxtSummaryLabel.Text = "RÔLE";
            TxtModuleSummary.Text = notice.Summary;
            // Clearing comes before rebuilding, so cards from the notice shown before do not pile
            // up under the new ones.
            PanelSections.Children.Clear();

            // The counter moves on only for sections that are not safety sections, and safety
            // sections are passed 0, which BuildSection never shows. For example, Cleaner has six
            // plain sections followed by one Safe section, so it shows 1 to 6 and then a check
            // mark. Installer has five plain sections and no Safe one, so it shows 1 to 5.
            int number = 1;
            foreach (var section in notice.Sections)
            {
                PanelSections.Children.Add(BuildSection(section.Safety ? 0 : number++, section));
            }

            // Scrolls to the top after rebuilding. Without it, a notice picked after scrolling far
            // down a longer one would open partway down.
            ScrollNotice.ScrollToTop();
        }

        /// <summary>
        /// Builds one card as a Border holding a vertical StackPanel: a header row first, then one
        /// row per item. The number is displayed only when Safety is false. For safety sections the
        /// caller passes 0 and the badge shows a check mark instead.
        /// </summary>
        private static Border BuildSection(int number, Section section)
        {
            // One accent brush colours three things, the badge fill, the heading and every bullet,
            // so a section's styling changes in one place.
            var accent = section.Safety ? BrushGreen : BrushCyan;

            // A fixed 26 by 26 badge with a 12-pixel right margin. Together these set the 38-pixel
            // indent that the item rows use further down.
            var badge = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(8),
                Background = accent,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = section.Safety ? "✓" : number.ToString(),
                    Foreground = BrushDark,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };

            // Horizontal so the badge sits to the left of the heading. The 10-pixel bottom margin
            // separates the header from the first item row.
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 10)
            };
            header.Children.Add(badge);
            header.Children.Add(new TextBlock
            {
                Text = section.Title,
                Foreground = accent,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            });

            var body = new StackPanel();
            body.Children.Add(header);

            foreach (var item in section.Items)
            {
                // The left margin of 38 is the badge width of 26 plus its right margin of 12, so
                // each bullet lines up under the first letter of the heading and not under the
                // badge.
                var row = new Grid { Margin = new Thickness(38, 0, 0, 7) };
                // A fixed 16-pixel bullet column next to a star column that takes the rest of the
                // width. Because the text sits in its own column, wrapped lines stay indented to
                // the text and never slide back under the bullet.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var bullet = new TextBlock
                {
                    Text = "•",
                    Foreground = accent,
                    FontSize = 14
                };
                // TextWrapping only wraps here because the star column passes the text a finite
                // width. A fixed LineHeight of 21 keeps spacing even across wrapped lines at font
                // size 14.
                var text = new TextBlock
                {
                    Text = item,
                    Foreground = BrushText,
                    FontSize = 14,
                    LineHeight = 21,
                    TextWrapping = TextWrapping.Wrap
                };
                // Only the text needs an explicit column. The bullet stays in column 0, which is
                // the default when no column is set.
                Grid.SetColumn(text, 1);

                row.Children.Add(bullet);
                row.Children.Add(text);
                body.Children.Add(row);
            }

            // The bottom padding of 8 is smaller than the top padding of 14, because the last item
            // row adds its own 7-pixel bottom margin. That gives 15 pixels below the last item
            // against 14 above the header. The 14-pixel outer bottom margin matches the summary
            // card in the markup, so all cards are evenly spaced.
            return new Border
            {
                Background = BrushCard,
                BorderBrush = section.Safety ? BrushSafeBorder : BrushCardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 14, 18, 8),
                Margin = new Thickness(0, 0, 0, 14),
                Child = body
            };
        }

        /// <summary>
        /// Acts only when the application's main window is a MainWindow. If it is anything else, or
        /// null, the click does nothing. Otherwise it calls ReturnToHome on that window, and the
        /// view itself does not change any of its own state.
        /// </summary>
        private void BtnBackHome_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.ReturnToHome();
            }
        }
    }
}
