using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using JalvaLix.Core;
using JalvaLix.Models;

namespace JalvaLix.Services;

/// <summary>
/// ScheduledTaskManager — désactive des tâches planifiées de télémétrie Microsoft connues et
/// strictement sûres. Liste volontairement limitée : on n'agit JAMAIS sur des tâches critiques.
/// Chaque action est enregistrée avec son chemin pour être annulée depuis l'onglet « Restaurer ».
/// </summary>
public static class ScheduledTaskManager
{
    /// <summary>Tâches connues, non critiques (liées à la télémétrie/diagnostic).</summary>
    public static readonly List<ScheduledTaskCatalogEntry> Catalogue = new()
    {
        new() { Chemin = @"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser", Explication = "Analyse la compatibilité des programmes installés et envoie les résultats à Microsoft." },
        new() { Chemin = @"\Microsoft\Windows\Application Experience\ProgramDataUpdater", Explication = "Collecte des données sur les programmes installés (télémétrie de compatibilité)." },
        new() { Chemin = @"\Microsoft\Windows\Customer Experience Improvement Program\Consolidator", Explication = "Programme d'amélioration de l'expérience utilisateur : envoie des statistiques d'usage." },
        new() { Chemin = @"\Microsoft\Windows\Customer Experience Improvement Program\KernelCeipTask", Explication = "Collecte de statistiques d'usage du système (CEIP)." },
        new() { Chemin = @"\Microsoft\Windows\Customer Experience Improvement Program\UsbCeip", Explication = "Collecte de statistiques d'usage des périphériques USB." },
        new() { Chemin = @"\Microsoft\Windows\DiskDiagnostic\Microsoft-Windows-DiskDiagnosticDataCollector", Explication = "Collecte des données de diagnostic du disque dur, envoyées à Microsoft." },
        new() { Chemin = @"\Microsoft\Windows\Feedback\Siuf\DmClient", Explication = "Collecte des données pour l'application Feedback Hub (retours d'expérience)." },
        new() { Chemin = @"\Microsoft\Windows\Feedback\Siuf\DmClientOnScenarioDownload", Explication = "Variante du client de collecte Feedback Hub, déclenchée après certains téléchargements." },
        new() { Chemin = @"\Microsoft\Windows\Maps\MapsToastTask", Explication = "Notifications de mise à jour de l'application Cartes." },
        new() { Chemin = @"\Microsoft\Windows\Maps\MapsUpdateTask", Explication = "Mise à jour automatique des cartes hors ligne." },
        new() { Chemin = @"\Microsoft\Windows\Windows Error Reporting\QueueReporting", Explication = "Envoi différé des rapports d'erreurs Windows à Microsoft." },
    };

    /// <summary>
    /// Analyse : pour chaque tâche du catalogue, vérifie l'existence et l'état (Ready/Disabled) via schtasks.
    /// L'état est lu depuis la propriété Enabled du XML de la tâche.
    /// </summary>
    public static async Task<List<ScheduledTaskCatalogEntry>> Analyser()
    {
        // Works on copies so that setting Existe and EstActivee never touches the shared static
        // Catalogue, and every analysis starts from a fresh state.
        var resultat = Catalogue.Select(c => new ScheduledTaskCatalogEntry { Chemin = c.Chemin, Explication = c.Explication }).ToList();
        foreach (var entree in resultat)
        {
            // Tasks are queried one after another, so the whole analysis can take up to the sum of
            // the timeouts. The path is quoted because catalogue paths contain spaces.
            var r = await PowerShellRunner.Executer("schtasks.exe", $"/Query /TN \"{entree.Chemin}\" /XML", timeoutSec: 120);
            // A failed query or empty output leaves Existe false, which covers tasks missing on
            // this machine.
            if (r.Succes && !string.IsNullOrWhiteSpace(r.Sortie))
            {
                entree.Existe = true;
                try
                {
                    // If the XML can't be parsed, the task still counts as existing and EstActivee
                    // keeps its default. The failure is only logged, and the loop moves on to the
                    // next task.
                    var doc = XDocument.Parse(r.Sortie);
                    var enabled = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Enabled");
                    // A task whose XML has no Enabled element is counted as enabled, since a
                    // scheduled task defaults to enabled when the setting is absent.
                    entree.EstActivee = enabled == null || enabled.Value.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception ex) { Logger.Avertissement($"XML de tâche illisible ({entree.Chemin}) : {ex.Message}"); }
            }
        }
        return resultat;
    }

    /// <summary>
    /// Désactive une tâche (/Disable). L'état précédent est enregistré PUIS l'opération exécutée —
    /// jamais l'inverse. Retourne un message de confirmation ou la raison de l'échec.
    /// </summary>
    public static async Task<string> Desactiver(string chemin)
    {
        // Sécurité : on n'accepte que des chemins présents dans le catalogue curé.
        if (!Catalogue.Any(c => c.Chemin == chemin)) return "Tâche non reconnue (hors catalogue sûr) — action refusée.";

        // The record is written before schtasks runs, so a restore entry exists even if the
        // process stops midway. If the command fails, that entry stays in place.
        BackupManager.Enregistrer(new OptimizationRecord
        {
            Categorie = "tache-planifiee",
            Description = $"Tâche planifiée désactivée : {chemin}",
            Reversible = true,
            DonneesRestauration = new() { ["chemin"] = chemin },
        });

        // Only the path needed for restoring is stored. Disabling an already disabled task still
        // succeeds and adds another record.
        var r = await PowerShellRunner.Executer("schtasks.exe", $"/Change /TN \"{chemin}\" /Disable", timeoutSec: 120);
        // The error text is returned to the caller rather than logged here.
        if (!r.Succes) return "Échec : " + r.Erreur;
        Logger.Info($"Tâche planifiée désactivée : {chemin}");
        return "Désactivée (réversible depuis l'onglet Restaurer).";
    }
}
