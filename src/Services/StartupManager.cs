/*
 * Lists and disables programs that Windows launches at sign-in from three Run registry keys and
 * from the per-user and all-users Startup folders. ListerProgrammes fills one list through
 * LireCleRun and LireDossierDemarrage and tags each item with a Source code. Desactiver uses that
 * code to choose how to undo an item: registry items are deleted and folder files are moved to
 * BackupManager's disabled-startup folder. In both cases this happens only after a reversible
 * record holding what is needed to put the item back has been saved.
 */
using JalvaLix.Core;
using JalvaLix.Models;
using Microsoft.Win32;

namespace JalvaLix.Services;

/// <summary>
/// Gestion des programmes lancés automatiquement au démarrage de Windows.
/// Couvre les deux sources principales : le registre et les dossiers Démarrage.
/// </summary>
public static class StartupManager
{
    private const string CheminRun = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The WOW6432Node path is the 32-bit view of the machine Run key; it is read only under HKLM,
    /// with the source tag HKLM32.
    /// </summary>
    private const string CheminRun32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Liste tous les éléments trouvés dans le registre et les dossiers Démarrage.
    /// Les tâches planifiées ne sont pas listées ici.
    /// </summary>
    public static List<StartupItem> ListerProgrammes()
    {
        var resultat = new List<StartupItem>();

        // The order of these calls sets the list order: current-user key, machine key, 32-bit
        // machine key, then the user folder and the common folder.
        LireCleRun(Registry.CurrentUser, CheminRun, "HKCU", resultat);
        LireCleRun(Registry.LocalMachine, CheminRun, "HKLM", resultat);
        LireCleRun(Registry.LocalMachine, CheminRun32, "HKLM32", resultat);

        LireDossierDemarrage(Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            "DossierUtilisateur", resultat);
        LireDossierDemarrage(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
            "DossierCommun", resultat);

        return resultat;
    }

    private static void LireCleRun(RegistryKey racine, string chemin, string source, List<StartupItem> liste)
    {
        try
        {
            using var cle = racine.OpenSubKey(chemin);
            // A missing key adds nothing and is not logged; errors from opening or reading the key
            // are logged as warnings, and the other sources still run.
            if (cle is null) return;

            foreach (string nom in cle.GetValueNames())
            {
                // GetValueNames returns an empty name for the key's default value, which is
                // skipped here.
                if (string.IsNullOrWhiteSpace(nom)) continue;
                // GetValue expands environment variables in REG_EXPAND_SZ data by default, so
                // Commande holds the expanded command text that Desactiver later saves for
                // restoration.
                liste.Add(new StartupItem
                {
                    Nom = nom,
                    Commande = cle.GetValue(nom)?.ToString() ?? "",
                    Source = source
                });
            }
        }
        catch (Exception ex)
        {
            Logger.Avertissement($"Lecture de {source}\\Run impossible : " + ex.Message);
        }
    }

    private static void LireDossierDemarrage(string dossier, string source, List<StartupItem> liste)
    {
        try
        {
            if (!Directory.Exists(dossier)) return;
            foreach (string fichier in Directory.GetFiles(dossier))
            {
                // desktop.ini only holds folder display settings, so it is not listed; every other
                // file is listed, whatever its extension.
                if (Path.GetFileName(fichier).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                    continue;

                liste.Add(new StartupItem
                {
                    Nom = Path.GetFileNameWithoutExtension(fichier),
                    Commande = fichier,
                    Source = source,
                    CheminFichier = fichier
                });
            }
        }
        catch (Exception ex)
        {
            Logger.Avertissement($"Lecture du dossier Démarrage ({source}) impossible : " + ex.Message);
        }
    }

    /// <summary>
    /// Supprime l'entrée du registre ou déplace le raccourci du dossier Démarrage vers une sauvegarde,
    /// après avoir enregistré de quoi annuler l'action.
    /// </summary>
    /// <returns>Un message résumant ce qui a été fait.</returns>
    public static string Desactiver(StartupItem element)
    {
        try
        {
            // Any Source other than the three registry tags is handled as a Startup folder file
            // through CheminFichier.
            if (element.Source is "HKCU" or "HKLM" or "HKLM32")
            {
                // HKLM32 maps back to the machine hive plus the WOW6432Node path; the record keeps
                // only HKCU or HKLM as ruche because chemin already tells the two machine keys
                // apart.
                RegistryKey racine = element.Source == "HKCU" ? Registry.CurrentUser : Registry.LocalMachine;
                string chemin = element.Source == "HKLM32" ? CheminRun32 : CheminRun;
                using var cle = racine.OpenSubKey(chemin, writable: true);
                // Opening a machine key with write access can throw without administrator rights,
                // and that case ends in the catch below as a failure message.
                if (cle?.GetValue(element.Nom) is null) return "Entrée introuvable (déjà supprimée ?).";

                BackupManager.Enregistrer(new OptimizationRecord
                {
                    Categorie = "demarrage-registre",
                    Description = "Programme au démarrage désactivé : " + element.Nom,
                    Reversible = true,
                    DonneesRestauration = new Dictionary<string, string>
                    {
                        ["ruche"] = element.Source == "HKCU" ? "HKCU" : "HKLM",
                        ["chemin"] = chemin,
                        ["nom"] = element.Nom,
                        ["valeur"] = element.Commande
                    }
                });
                cle.DeleteValue(element.Nom);
            }
            else
            {
                if (!File.Exists(element.CheminFichier)) return "Fichier introuvable (déjà déplacé ?).";
                Directory.CreateDirectory(BackupManager.DossierDemarrageDesactive);
                // The GUID prefix stops two files with the same name, for example one from the
                // user folder and one from the common folder, from colliding in the backup folder.
                string cheminSauvegarde = Path.Combine(BackupManager.DossierDemarrageDesactive,
                    $"{Guid.NewGuid():N}_{Path.GetFileName(element.CheminFichier)}");

                BackupManager.Enregistrer(new OptimizationRecord
                {
                    Categorie = "demarrage-dossier",
                    Description = "Raccourci de démarrage désactivé : " + element.Nom,
                    Reversible = true,
                    DonneesRestauration = new Dictionary<string, string>
                    {
                        ["cheminOrigine"] = element.CheminFichier,
                        ["cheminSauvegarde"] = cheminSauvegarde
                    }
                });
                // The record is saved before the move, so it exists even if File.Move then fails.
                File.Move(element.CheminFichier, cheminSauvegarde);
            }

            Logger.Info($"Programme au démarrage désactivé : {element.Nom} ({element.SourceLisible})");
            return "Désactivé (réversible depuis l'onglet Restaurer).";
        }
        catch (Exception ex)
        {
            Logger.Erreur($"Désactivation de {element.Nom} impossible : " + ex.Message);
            return "Échec : " + ex.Message;
        }
    }
}
