/*
 * Defines the settings of each protection mode and derives from them an allowlist of registry
 * targets. Get builds a ModeProfile with a fresh registry list on each call, while DNS servers,
 * domains and Firefox prefs point at shared static arrays that callers must treat as read-only.
 * Ultra starts from the Hard registry list and adds per-browser hardening; IsAllowedTarget builds
 * its allowlist on first use from the Safe, Hard and Ultra registry lists.
 */
using Microsoft.Win32;

namespace DorteTia.Modules;

/// <summary>
/// Everything one mode applies; the defaults are empty collections, so the Default mode carries no
/// settings rather than nulls.
/// </summary>
internal sealed class ModeProfile
{
    public ProtectionMode Mode { get; init; }
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public string[] DnsServers { get; init; } = Array.Empty<string>();
    public List<RegistrySetting> Registry { get; init; } = new();
    public string[] BlockedDomains { get; init; } = Array.Empty<string>();
    public string[] FirefoxPrefs { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Catalogue des réglages appliqués par chaque mode de protection.
/// </summary>
internal static class ModeCatalog
{
    /// <summary>
    /// Subkeys without a hive; the hive is part neither of these strings nor of the allowlist key.
    /// </summary>
    private const string Chrome = @"SOFTWARE\Policies\Google\Chrome";
    private const string Edge = @"SOFTWARE\Policies\Microsoft\Edge";
    private const string Brave = @"SOFTWARE\Policies\BraveSoftware\Brave-Browser";
    private const string DnsCache = @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters";

    /// <summary>
    /// Shorthands pairing a value with its registry type: Dw writes a DWord, Sz a string.
    /// </summary>
    private static RegistrySetting Dw(string key, string name, int value) =>
        new(key, name, value, RegistryValueKind.DWord);

    private static RegistrySetting Sz(string key, string name, string value) =>
        new(key, name, value, RegistryValueKind.String);

    /// <summary>Jeux de serveurs DNS filtrants.</summary>
    private static readonly string[] CloudflareSecurity = { "1.1.1.2", "1.0.0.2" };              // Cloudflare Security : filtre les malwares
    /// <summary>
    /// The two Cloudflare entries followed by two more, in this order.
    /// </summary>
    private static readonly string[] CloudflareSecurityAndQuad9 = { "1.1.1.2", "1.0.0.2", "9.9.9.9", "149.112.112.112" };

    /// <summary>Domaines bloqués via hosts.</summary>
    private static readonly string[] HardDomains =
    {
        "malware.wicar.org",          // cible de tests de sécurité
        "ads.exoclick.com",
        "popads.net",
        "google-analytics.com"
    };

    /// <summary>
    /// Contains every Hard domain plus eight more.
    /// </summary>
    private static readonly string[] UltraDomains =
    {
        "malware.wicar.org",
        "ads.exoclick.com",
        "popads.net",
        "ad.doubleclick.net",
        "adservice.google.com",
        "pagead2.googlesyndication.com",
        "google-analytics.com",
        "connect.facebook.net",
        "scorecardresearch.com",
        "quantserve.com",
        "beacon.krxd.net",
        "telemetry.microsoft.com"
    };

    /// <summary>SAFE : le socle. Anti-suivi Edge, Safe Browsing Chrome au niveau standard.</summary>
    private static List<RegistrySetting> SafeRegistry() => new()
    {
        Dw(Edge,   "TrackingPrevention",        2),  // Équilibré
        Dw(Chrome, "SafeBrowsingProtectionLevel", 1) // standard
    };

    /// <summary>HARD : SmartScreen forcé (verrouillé), Protection renforcée chez Chrome et Brave.</summary>
    private static List<RegistrySetting> HardRegistry() => new()
    {
        Dw(DnsCache, "EnableAutoDoh",                  2), // DNS-over-HTTPS automatique
        Dw(Edge,     "SmartScreenEnabled",             1), // forcé + verrouillé
        Dw(Edge,     "PreventSmartScreenPromptOverride", 1), // l'utilisateur ne peut plus ignorer
        // Protection renforcée au niveau 2 chez Chrome et Brave.
        Dw(Chrome,   "SafeBrowsingProtectionLevel",    2),
        Dw(Brave,    "SafeBrowsingProtectionLevel",    2),
        Dw(Chrome,   "PrivacySandboxPromptEnabled",    0), // pas de popup Privacy Sandbox
        Dw(Edge,     "PrivacySandboxPromptEnabled",    0),
        Dw(Brave,    "PrivacySandboxPromptEnabled",    0),
    };

    /// <summary>
    /// ULTRA+ : les réglages HARD plus un durcissement des trois navigateurs
    /// (WebRTC, réseau local, accélération matérielle, erreurs TLS non contournables).
    /// </summary>
    private static List<RegistrySetting> UltraRegistry()
    {
        // Starts from a fresh Hard list, so the 8 Hard entries plus 4 per browser give 20 settings
        // without altering any other list.
        var list = HardRegistry();
        foreach (var browser in new[] { Chrome, Edge, Brave })
        {
            // Pas de fuite d'IP via WebRTC (UDP hors proxy désactivé)
            list.Add(Sz(browser, "WebRtcIPHandlingPolicy", "DisableNonProxiedUdp"));
            // Refuse les requêtes depuis des sites publics vers le réseau local
            list.Add(Dw(browser, "BlockInsecurePrivateNetworkRequests", 1));
            // Anti-fingerprint GPU : rendu sans accélération matérielle
            list.Add(Dw(browser, "HardwareAccelerationModeEnabled", 0));
            // Plus de clic « continuer quand même » sur les sites à certificat invalide
            list.Add(Dw(browser, "SSLErrorOverrideAllowed", 0));
        }
        return list;
    }

    /// <summary>
    /// Hard sets no DNS servers, leaving that array empty. Any other value, including out-of-range
    /// casts, falls through to an empty profile reported as Default.
    /// </summary>
    public static ModeProfile Get(ProtectionMode mode) => mode switch
    {
        ProtectionMode.Safe => new ModeProfile
        {
            Mode = mode,
            Title = "SAFE",
            Summary = "DNS sécurisé et protections de base du navigateur",
            DnsServers = CloudflareSecurity,
            Registry = SafeRegistry()
        },
        ProtectionMode.Hard => new ModeProfile
        {
            Mode = mode,
            Title = "HARD",
            Summary = "DNS-over-HTTPS, SmartScreen forcé, anti-suivi renforcé",
            Registry = HardRegistry(),
            BlockedDomains = HardDomains,
            FirefoxPrefs = new[] { "user_pref(\"privacy.resistFingerprinting\", true);" }
        },
        ProtectionMode.Ultra => new ModeProfile
        {
            Mode = mode,
            Title = "ULTRA+",
            Summary = "Durcissement maximal du navigateur et DNS filtrant",
            DnsServers = CloudflareSecurityAndQuad9,
            Registry = UltraRegistry(),
            BlockedDomains = UltraDomains,
            FirefoxPrefs = new[]
            {
                // Anti-fingerprint : WebGL coupé, WebRTC coupé
                "user_pref(\"privacy.resistFingerprinting\", true);",
                "user_pref(\"webgl.disabled\", true);",
                "user_pref(\"media.peerconnection.enabled\", false);"
            }
        },
        _ => new ModeProfile { Mode = ProtectionMode.Default, Title = "Aucune protection", Summary = "Paramètres par défaut" }
    };

    /// <summary>
    /// Liste blanche : toutes les clés de registre écrites par un mode.
    /// </summary>
    private static HashSet<string>? _allowed;

    /// <summary>
    /// Matches case-insensitively on subkey and value name together, ignoring data and kind; Edge
    /// with TrackingPrevention matches, the same name under Chrome does not.
    /// </summary>
    public static bool IsAllowedTarget(string subKey, string name)
    {
        // Built lazily on the first call and reused afterwards.
        _allowed ??= BuildAllowed();
        return _allowed.Contains(Key(subKey, name));
    }

    /// <summary>
    /// Lowercased subKey|name, e.g. software\policies\microsoft\edge|trackingprevention.
    /// </summary>
    private static string Key(string subKey, string name) => (subKey + "|" + name).ToLowerInvariant();

    private static HashSet<string> BuildAllowed()
    {
        var set = new HashSet<string>();
        // Union of all three modes, so a target written by any mode is allowed; duplicates such as
        // Chrome SafeBrowsingProtectionLevel collapse into one entry.
        foreach (var m in new[] { ProtectionMode.Safe, ProtectionMode.Hard, ProtectionMode.Ultra })
            foreach (var r in Get(m).Registry) set.Add(Key(r.SubKey, r.Name));
        return set;
    }
}
