using JalvaLix.Models;
using Microsoft.Win32;

namespace JalvaLix.Core;

/// <summary>
/// Écriture de valeurs du registre avec sauvegarde de l'état précédent : chaque modification
/// est enregistrée AVANT d'être faite, pour être annulée depuis l'onglet « Restaurer ».
/// </summary>
public static class RegistryManager
{
    /// <summary>Ouvre la vue 64 bits de la ruche ("HKLM" ou "HKCU").</summary>
    internal static RegistryKey OuvrirRuche(string ruche) => RegistryKey.OpenBaseKey(
        ruche == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);

    /// <summary>
    /// Écrit la valeur après avoir enregistré l'ancienne (ou son absence).
    /// Retourne un message de confirmation ou la raison de l'échec.
    /// </summary>
    public static string DefinirValeur(string ruche, string chemin, string nom, object valeur,
                                       RegistryValueKind type, string description)
    {
        try
        {
            using var racine = OuvrirRuche(ruche);
            var donnees = new Dictionary<string, string> { ["ruche"] = ruche, ["chemin"] = chemin, ["nom"] = nom };
            using (var existante = racine.OpenSubKey(chemin))
            {
                var ancienne = existante?.GetValue(nom, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (ancienne is not null)
                {
                    var ancienType = existante!.GetValueKind(nom);
                    donnees["ancienType"] = ancienType.ToString();
                    donnees["ancienneValeur"] = ancienne switch
                    {
                        byte[] octets => Convert.ToBase64String(octets),
                        string[] lignes => string.Join("\n", lignes),
                        _ => Convert.ToString(ancienne, System.Globalization.CultureInfo.InvariantCulture) ?? ""
                    };
                }
            }

            BackupManager.Enregistrer(new OptimizationRecord
            {
                Categorie = "registre",
                Description = description,
                Reversible = true,
                DonneesRestauration = donnees
            });

            using var cle = racine.CreateSubKey(chemin, writable: true);
            cle.SetValue(nom, valeur, type);
            Logger.Info($"Registre modifié : {ruche}\\{chemin}\\{nom} = {valeur}");
            return description + " (réversible depuis l'onglet Restaurer).";
        }
        catch (Exception ex)
        {
            Logger.Erreur($"Écriture de {ruche}\\{chemin}\\{nom} impossible : " + ex.Message);
            return "Échec : " + ex.Message;
        }
    }

    /// <summary>Remet une valeur notée sous forme de texte, ou la supprime si <paramref name="texte"/> est null.</summary>
    internal static void RemettreValeur(string ruche, string chemin, string nom, string? texte, RegistryValueKind type)
    {
        using var racine = OuvrirRuche(ruche);
        using var cle = racine.CreateSubKey(chemin, writable: true);
        if (texte is null)
        {
            cle.DeleteValue(nom, throwOnMissingValue: false);
            return;
        }
        object valeur = type switch
        {
            RegistryValueKind.DWord => int.Parse(texte, System.Globalization.CultureInfo.InvariantCulture),
            RegistryValueKind.QWord => long.Parse(texte, System.Globalization.CultureInfo.InvariantCulture),
            RegistryValueKind.Binary => Convert.FromBase64String(texte),
            RegistryValueKind.MultiString => texte.Split('\n'),
            _ => texte
        };
        cle.SetValue(nom, valeur, type);
    }
}
