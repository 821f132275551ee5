/*
 * Holds a fixed catalogue of optional Windows services and acts on services only by looking their
 * names up in that list. Analyser copies each catalogue entry and fills the copies with live data
 * from one WMI query of Win32_Service, so the static list is left untouched. Desactiver refuses
 * any name outside the catalogue and reads the service's current start mode and run state through
 * WMI. It saves them with BackupManager as a reversible record, then stops and disables the
 * service through sc.exe calls run by PowerShellRunner.
 */
using System.Management;
using JalvaLix.Core;
using JalvaLix.Models;

namespace JalvaLix.Services;

/// <summary>
/// Gestion des services Windows inutiles ou optionnels — catalogue volontairement limité à des
/// services dont la désactivation est sûre et réversible.
/// </summary>
public static class ServiceManager
{
    /// <summary>
    /// Catalogue de référence : uniquement des services dont la désactivation n'a pas d'impact
    /// sur le fonctionnement normal de Windows. Aucun service critique du noyau n'y figure.
    /// </summary>
    public static readonly List<ServiceCatalogEntry> Catalogue = new()
    {
        new ServiceCatalogEntry
        {
            // Nom must match the Win32_Service Name exactly, case included, because Analyser looks
            // it up in a default string-keyed dictionary and Desactiver compares it with ==.
            Nom = "DiagTrack",
            Categorie = "Optionnel",
            Explication = "Service d'expérience utilisateur connectée et télémétrie.",
            Consequence = "Réduit l'envoi de données d'usage à Microsoft. Aucun impact sur le fonctionnement de Windows."
        },
        new ServiceCatalogEntry
        {
            Nom = "dmwappushservice",
            Categorie = "Optionnel",
            Explication = "Service de messages WAP Push (télémétrie/notifications réseau mobile, rarement utile sur PC).",
            Consequence = "Aucun impact visible pour un usage PC classique."
        },
        new ServiceCatalogEntry
        {
            Nom = "RetailDemo",
            Categorie = "Optionnel",
            Explication = "Mode démonstration utilisé en vitrine de magasin.",
            Consequence = "Aucun impact : inutile en dehors d'un magasin."
        },
        new ServiceCatalogEntry
        {
            Nom = "MapsBroker",
            Categorie = "Optionnel",
            Explication = "Mise à jour automatique des cartes hors ligne (application Cartes).",
            Consequence = "L'application Cartes de Windows ne pourra plus se mettre à jour automatiquement."
        },
        new ServiceCatalogEntry
        {
            Nom = "WMPNetworkSvc",
            Categorie = "Optionnel",
            Explication = "Partage réseau de la bibliothèque Windows Media Player.",
            Consequence = "Le partage réseau de musique/vidéos via WMP ne fonctionnera plus."
        },
        new ServiceCatalogEntry
        {
            Nom = "WerSvc",
            Categorie = "Optionnel",
            Explication = "Rapports d'erreurs Windows envoyés à Microsoft.",
            Consequence = "Les plantages ne seront plus signalés à Microsoft. N'empêche pas Windows de fonctionner."
        },
        new ServiceCatalogEntry
        {
            Nom = "Fax",
            Categorie = "Optionnel",
            Explication = "Service de télécopie (fax).",
            Consequence = "Aucun impact si vous n'utilisez pas de fax."
        },
        new ServiceCatalogEntry
        {
            Nom = "RemoteRegistry",
            Categorie = "Optionnel",
            Explication = "Permet à un autre ordinateur du réseau de modifier le registre à distance.",
            Consequence = "Aucun impact pour un usage domestique (déjà désactivé par défaut sur la plupart des PC)."
        },
        new ServiceCatalogEntry
        {
            Nom = "XblAuthManager",
            Categorie = "Gaming",
            Explication = "Authentification du compte Xbox Live.",
            Consequence = "Le Xbox Game Bar et les jeux liés au Xbox Game Pass ne pourront plus se connecter à votre compte Xbox."
        },
        new ServiceCatalogEntry
        {
            Nom = "XblGameSave",
            Categorie = "Gaming",
            Explication = "Synchronisation des sauvegardes de jeu dans le cloud Xbox.",
            Consequence = "Les sauvegardes de jeu ne seront plus synchronisées avec le cloud Xbox."
        },
        new ServiceCatalogEntry
        {
            Nom = "XboxNetApiSvc",
            Categorie = "Gaming",
            Explication = "Fonctions réseau Xbox (multijoueur, invitations).",
            Consequence = "Certaines fonctions multijoueur Xbox/Game Pass peuvent ne plus fonctionner."
        }
    };

    /// <summary>
    /// Compare le catalogue avec les services réellement installés sur ce PC.
    /// </summary>
    public static List<ServiceCatalogEntry> Analyser()
    {
        // Fresh copies are built so that Existe, DisplayName, DemarrageActuel and EstActif are set
        // on the returned objects for each call, while the shared static Catalogue keeps only its
        // descriptive fields.
        var resultats = Catalogue.Select(c => new ServiceCatalogEntry
        {
            Nom = c.Nom,
            Categorie = c.Categorie,
            Explication = c.Explication,
            Consequence = c.Consequence
        }).ToList();

        // Any failure here is logged, including ToDictionary throwing on two services with the
        // same name, and the copies are returned with their live fields left unset.
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, DisplayName, StartMode, State FROM Win32_Service");
            // Keys are the service names; a service whose Name is null gets the empty key, which
            // no catalogue entry uses.
            var installes = searcher.Get().Cast<ManagementObject>().ToDictionary(s => s["Name"]?.ToString() ?? "");

            foreach (var entree in resultats)
            {
                // Catalogue services that are not installed on this PC are skipped, so their live
                // fields stay as they were when the copy was made.
                if (installes.TryGetValue(entree.Nom, out var service))
                {
                    entree.Existe = true;
                    entree.DisplayName = service["DisplayName"]?.ToString() ?? entree.Nom;
                    // A missing StartMode is reported as Manual, the same fallback Desactiver uses
                    // when it saves the original start mode.
                    entree.DemarrageActuel = service["StartMode"]?.ToString() ?? "Manual";
                    // Only the exact State text Running counts as active, so Stopped, Paused or
                    // pending states all give false.
                    entree.EstActif = service["State"]?.ToString() == "Running";
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Erreur("Analyse des services impossible : " + ex.Message);
        }

        return resultats;
    }

    /// <summary>
    /// Arrête le service s'il tourne, et le passe en démarrage "Désactivé".
    /// Enregistre d'abord l'état d'origine pour permettre une restauration exacte et sûre.
    /// </summary>
    public static async Task<string> Desactiver(string nomService)
    {
        // This lookup also acts as a guard: only names in the fixed catalogue get past it, and
        // only those names are then placed inside the WQL query text and the sc.exe arguments.
        var entree = Catalogue.FirstOrDefault(c => c.Nom == nomService);
        if (entree is null)
            return "Service non reconnu (hors catalogue sûr) — action refusée.";

        try
        {
            using var recherche = new ManagementObjectSearcher(
                $"SELECT StartMode, State FROM Win32_Service WHERE Name = '{nomService}'");
            var service = recherche.Get().Cast<ManagementObject>().FirstOrDefault();
            // A catalogue service that is absent from this machine returns here, before any backup
            // record is written.
            if (service is null) return "Service introuvable sur ce PC.";

            string ancienDemarrage = service["StartMode"]?.ToString() ?? "Manual";
            bool etaitDemarre = service["State"]?.ToString() == "Running";

            // The record is saved before anything changes, so the original start mode and running
            // flag are stored even if the stop or config call fails afterwards; etaitDemarre is
            // kept as the text True or False.
            BackupManager.Enregistrer(new OptimizationRecord
            {
                Categorie = "service",
                Description = $"Service désactivé : {entree.DisplayName} ({nomService})",
                Reversible = true,
                DonneesRestauration = new Dictionary<string, string>
                {
                    ["nom"] = nomService,
                    ["ancienDemarrage"] = ancienDemarrage,
                    ["etaitDemarre"] = etaitDemarre.ToString()
                }
            });

            // The service is stopped only if it was running; the returned message depends only on
            // the config call below.
            if (etaitDemarre)
                await PowerShellRunner.Executer("sc.exe", $"stop \"{nomService}\"", 120);

            // sc.exe expects a space after start=, which is why the argument reads start=
            // disabled; a failed call returns its error text after the backup record has already
            // been written.
            var resultat = await PowerShellRunner.Executer("sc.exe", $"config \"{nomService}\" start= disabled", 120);
            if (!resultat.Succes) return "Échec : " + resultat.Erreur;

            Logger.Info($"Service désactivé : {nomService}");
            return "Désactivé (réversible depuis l'onglet Restaurer).";
        }
        catch (Exception ex)
        {
            // Exceptions from WMI, the backup or the process calls all end here and are returned
            // as a failure message instead of being thrown.
            Logger.Erreur($"Désactivation du service {nomService} impossible : " + ex.Message);
            return "Échec : " + ex.Message;
        }
    }
}
