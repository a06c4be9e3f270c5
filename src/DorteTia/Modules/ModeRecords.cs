using Microsoft.Win32;

namespace DorteTia.Modules;

/// <summary>Valeur de registre (HKLM) écrite par un mode : Value est un int (DWord) ou une chaîne.</summary>
internal sealed record RegistrySetting(string SubKey, string Name, object Value, RegistryValueKind Kind);

/// <summary>Résultat d'une opération : réussite et message à afficher.</summary>
internal sealed record OpResult(bool Success, string Message);
