using JalvaLix.Core;
using Microsoft.Win32;

namespace JalvaLix.Services;

/// <summary>
/// Réduction de la télémétrie Windows au niveau minimal autorisé pour les éditions grand public.
/// </summary>
public static class TelemetryService
{
    private const string Chemin = @"SOFTWARE\Policies\Microsoft\Windows\DataCollection";

    /// <summary>
    /// Règle AllowTelemetry=1 (Basique : envoi uniquement des données minimales nécessaires à la sécurité).
    /// Valeur 0 est réservée aux éditions Entreprise/Éducation — 1 est le minimum possible sur Windows 10/11 Famille/Pro.
    /// </summary>
    public static string Reduire()
    {
        // Writing under HKLM requires administrator rights. SystemScanner reads this same value,
        // and 1 still counts as active there.
        return RegistryManager.DefinirValeur("HKLM", Chemin, "AllowTelemetry", 1, RegistryValueKind.DWord,
            "Télémétrie Windows réduite au niveau minimum (Basique)");
    }
}
