using System.Text.Json;
using JalvaLix.Models;
using Microsoft.Win32;

namespace JalvaLix.Core;

/// <summary>
/// Historique des optimisations (JSON dans LocalApplicationData\JalvaLix\backup) et leur
/// restauration depuis l'onglet « Restaurer ».
/// </summary>
public static class BackupManager
{
    private static readonly object Verrou = new();
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private static string DossierSauvegarde => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalvaLix", "backup");

    private static string FichierHistorique => Path.Combine(DossierSauvegarde, "historique.json");

    /// <summary>Dossier où StartupManager déplace les raccourcis de démarrage désactivés.</summary>
    public static string DossierDemarrageDesactive => Path.Combine(DossierSauvegarde, "demarrage-desactive");

    /// <summary>Ajoute l'enregistrement à l'historique.</summary>
    public static void Enregistrer(OptimizationRecord enregistrement)
    {
        lock (Verrou)
        {
            var historique = Charger();
            historique.Add(enregistrement);
            Sauvegarder(historique);
        }
    }

    /// <summary>Historique des optimisations, la plus récente d'abord.</summary>
    public static List<OptimizationRecord> Lister()
    {
        lock (Verrou)
            return Charger().OrderByDescending(e => e.Date).ToList();
    }

    /// <summary>
    /// Annule une optimisation réversible non encore restaurée, la marque restaurée et
    /// retourne un message pour l'utilisateur.
    /// </summary>
    public static async Task<string> Restaurer(OptimizationRecord enregistrement)
    {
        var stocke = Lister().FirstOrDefault(e => e.Id == enregistrement.Id);
        if (stocke is null) return "Opération introuvable dans l'historique.";
        if (!stocke.Reversible) return "Cette opération n'est pas réversible.";
        if (stocke.Restauree) return "Cette opération a déjà été restaurée.";

        var d = stocke.DonneesRestauration;
        try
        {
            switch (stocke.Categorie)
            {
                case "demarrage-registre":
                    RegistryManager.RemettreValeur(d["ruche"], d["chemin"], d["nom"], d["valeur"], RegistryValueKind.String);
                    break;
                case "demarrage-dossier":
                    Directory.CreateDirectory(Path.GetDirectoryName(d["cheminOrigine"])!);
                    File.Move(d["cheminSauvegarde"], d["cheminOrigine"]);
                    break;
                case "service":
                    var demarrage = d["ancienDemarrage"] switch
                    {
                        "Auto" => "auto",
                        "Disabled" => "disabled",
                        "Boot" => "boot",
                        "System" => "system",
                        _ => "demand"
                    };
                    var config = await PowerShellRunner.Executer("sc.exe", $"config \"{d["nom"]}\" start= {demarrage}", 120);
                    if (!config.Succes) return "Échec : " + config.Erreur;
                    if (bool.TryParse(d["etaitDemarre"], out var etaitDemarre) && etaitDemarre)
                        await PowerShellRunner.Executer("sc.exe", $"start \"{d["nom"]}\"", 120);
                    break;
                case "tache-planifiee":
                    var tache = await PowerShellRunner.Executer("schtasks.exe", $"/Change /TN \"{d["chemin"]}\" /Enable", 120);
                    if (!tache.Succes) return "Échec : " + tache.Erreur;
                    break;
                case "registre":
                    // Sans ancienne valeur notée, la valeur n'existait pas : elle est supprimée.
                    RegistryManager.RemettreValeur(d["ruche"], d["chemin"], d["nom"], d.GetValueOrDefault("ancienneValeur"),
                        d.TryGetValue("ancienType", out var ancienType) ? Enum.Parse<RegistryValueKind>(ancienType) : RegistryValueKind.String);
                    break;
                default:
                    return "Type d'opération inconnu : restauration impossible.";
            }
        }
        catch (Exception ex)
        {
            Logger.Erreur($"Restauration de « {stocke.Description} » impossible : " + ex.Message);
            return "Échec : " + ex.Message;
        }

        lock (Verrou)
        {
            var historique = Charger();
            foreach (var e in historique.Where(e => e.Id == stocke.Id)) e.Restauree = true;
            Sauvegarder(historique);
        }
        enregistrement.Restauree = true;
        Logger.Info("Optimisation restaurée : " + stocke.Description);
        return "Restauré : " + stocke.Description;
    }

    private static List<OptimizationRecord> Charger()
    {
        try
        {
            if (!File.Exists(FichierHistorique)) return new();
            return JsonSerializer.Deserialize<List<OptimizationRecord>>(File.ReadAllText(FichierHistorique)) ?? new();
        }
        catch (Exception ex)
        {
            Logger.Erreur("Historique des optimisations illisible : " + ex.Message);
            return new();
        }
    }

    private static void Sauvegarder(List<OptimizationRecord> historique)
    {
        Directory.CreateDirectory(DossierSauvegarde);
        File.WriteAllText(FichierHistorique, JsonSerializer.Serialize(historique, JsonOpts));
    }
}
