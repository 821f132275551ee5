using JalvaLix.Core;
using Microsoft.Win32;

namespace JalvaLix.Services;

/// <summary>
/// Réglage des effets visuels Windows pour améliorer la réactivité sur un PC peu puissant.
/// </summary>
public static class VisualEffectsService
{
    private const string Chemin = @"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects";

    /// <summary>
    /// Valeur 2 = "Ajuster afin d'obtenir les meilleures performances".
    /// </summary>
    public static string ActiverMeilleuresPerformances()
    {
        // Per-user value under HKCU, so it applies only to the current account.
        return RegistryManager.DefinirValeur("HKCU", Chemin, "VisualFXSetting", 2,
            RegistryValueKind.DWord, "Effets visuels réglés sur « Meilleures performances »");
    }
}
