namespace JalvaLix.Services;

using JalvaLix.Core;
using JalvaLix.Models;

/// <summary>
/// Nettoyage des fichiers temporaires et du cache.
///
/// Ce que ce module nettoie :
///   - Les dossiers TEMP de Windows et de l'utilisateur
///   - Le cache de Windows Update, AVEC l'arrêt/redémarrage du service
///     wuauserv avant/après (sans ça, les fichiers restent verrouillés)
///   - Le cache des navigateurs (Chrome, Edge, Firefox)
///   - La corbeille
///
/// POLITIQUE : on supprime ce qui peut l'être, on SAUTE ce qui est en cours
/// d'utilisation (fichier verrouillé). On ne force jamais la suppression —
/// un fichier verrouillé est simplement laissé en place, sans erreur.
/// </summary>
public static class CleanerService
{
    /// <summary>Résultat d'un nettoyage : octets libérés, fichiers supprimés et fichiers ignorés (verrouillés).</summary>
    public record ResultatNettoyage(long OctetsLiberes, int FichiersSupprimes, int FichiersIgnores);

    private static List<string> DossiersTemporaires()
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return
        [
            Path.GetTempPath(),
            Path.Combine(windows, "Temp"),
        ];
    }

    /// <summary>Parcours récursif, fichiers cachés compris, qui saute les sous-dossiers illisibles au lieu d'échouer.</summary>
    private static readonly EnumerationOptions Recursif = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = 0,
    };

    private static string DossierCacheWindowsUpdate =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                     "SoftwareDistribution", "Download");

    /// <summary>Mesure la taille occupée par les temporaires (sans rien supprimer).</summary>
    public static async Task<(long Temporaires, long WindowsUpdate)> AnalyserTailles() =>
        await Task.Run(() =>
        {
            // Missing folders add 0, so a machine without one of these folders still gets a total.
            long temp = DossiersTemporaires().Sum(TailleDossier);
            long wu = TailleDossier(DossierCacheWindowsUpdate);
            return (temp, wu);
        });

    /// <summary>Nettoie TEMP. Les fichiers en cours d'utilisation sont ignorés.</summary>
    public static async Task<ResultatNettoyage> NettoyerTemporaires()
    {
        var resultat = await Task.Run(() =>
        {
            long libere = 0;
            int supprimes = 0;
            int ignores = 0;
            foreach (var dossier in DossiersTemporaires())
            {
                // All folders share the same counters, so the result is the sum across both TEMP
                // locations.
                NettoyerDossier(dossier, ref libere, ref supprimes, ref ignores);
            }
            return new ResultatNettoyage(libere, supprimes, ignores);
        });

        // The history entry is written after the work, so it carries the real freed size and the
        // counts. It is marked non-reversible because deleted files are not kept.
        BackupManager.Enregistrer(new OptimizationRecord
        {
            Categorie = "nettoyage",
            Description = $"Fichiers temporaires nettoyés : {FormaterTaille(resultat.OctetsLiberes)} libérés " +
                          $"({resultat.FichiersSupprimes} fichiers, {resultat.FichiersIgnores} ignorés car utilisés)",
            Reversible = false,
        });
        return resultat;
    }

    /// <summary>
    /// Nettoie le cache Windows Update. On arrête le service wuauserv le
    /// temps du nettoyage, puis on le redémarre — sinon les fichiers sont
    /// verrouillés et rien n'est jamais supprimé.
    /// </summary>
    public static async Task<ResultatNettoyage> NettoyerCacheWindowsUpdate()
    {
        Logger.Info("Arrêt temporaire du service Windows Update...");
        // The service must be stopped before the folder is enumerated. Otherwise the cache files
        // stay locked and every one of them ends up counted as ignored.
        await PowerShellRunner.Executer("net", "stop wuauserv", 60);

        ResultatNettoyage resultat;
        try
        {
            resultat = await Task.Run(() =>
            {
                long libere = 0;
                int supprimes = 0;
                int ignores = 0;
                NettoyerDossier(DossierCacheWindowsUpdate, ref libere, ref supprimes, ref ignores);
                return new ResultatNettoyage(libere, supprimes, ignores);
            });
        }
        finally
        {
            // The restart is requested whatever the cleanup result was, even when it failed, so
            // the service is never left stopped.
            await PowerShellRunner.Executer("net", "start wuauserv", 60);
            Logger.Info("Service Windows Update redémarré.");
        }

        BackupManager.Enregistrer(new OptimizationRecord
        {
            Categorie = "nettoyage",
            Description = "Cache Windows Update nettoyé : " + FormaterTaille(resultat.OctetsLiberes) + " libérés",
            Reversible = false,
        });
        return resultat;
    }

    private static List<string> DossiersCacheNavigateurs()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        List<string> dossiers =
        [
            Path.Combine(local, "Google", "Chrome", "User Data", "Default", "Cache"),
            Path.Combine(local, "Google", "Chrome", "User Data", "Default", "Code Cache"),
            Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "Cache"),
            Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "Code Cache"),
        ];

        // Firefox : un sous-dossier cache2 par profil utilisateur
        try
        {
            string profils = Path.Combine(local, "Mozilla", "Firefox", "Profiles");
            if (Directory.Exists(profils))
            {
                // A cache2 path is added for every profile, even one without that folder.
                // NettoyerDossier and TailleDossier both skip missing paths.
                dossiers.AddRange(Directory.GetDirectories(profils).Select(p => Path.Combine(p, "cache2")));
            }
        }
        catch { /* ignore */ }

        return dossiers;
    }

    /// <summary>Mesure le cache des navigateurs.</summary>
    public static async Task<long> AnalyserTailleCacheNavigateurs() =>
        await Task.Run(() => DossiersCacheNavigateurs().Sum(TailleDossier));

    /// <summary>Nettoie le cache des navigateurs (Chrome, Edge, Firefox).</summary>
    public static async Task<ResultatNettoyage> NettoyerCacheNavigateurs()
    {
        var resultat = await Task.Run(() =>
        {
            long libere = 0;
            int supprimes = 0;
            int ignores = 0;
            foreach (var dossier in DossiersCacheNavigateurs())
            {
                NettoyerDossier(dossier, ref libere, ref supprimes, ref ignores);
            }
            return new ResultatNettoyage(libere, supprimes, ignores);
        });

        BackupManager.Enregistrer(new OptimizationRecord
        {
            Categorie = "nettoyage",
            Description = $"Cache navigateurs nettoyé : {FormaterTaille(resultat.OctetsLiberes)} libérés " +
                          $"({resultat.FichiersSupprimes} fichiers, {resultat.FichiersIgnores} ignorés car en cours d'utilisation)",
            Reversible = false,
        });
        return resultat;
    }

    /// <summary>Vide la corbeille via Clear-RecycleBin.</summary>
    public static async Task<string> ViderCorbeille()
    {
        var resultat = await PowerShellRunner.ExecuterPowerShell(
            "Clear-RecycleBin -Force -ErrorAction SilentlyContinue", 120);

        BackupManager.Enregistrer(new OptimizationRecord
        {
            Categorie = "nettoyage",
            Description = "Corbeille vidée",
            Reversible = false,
        });
        Logger.Info("Corbeille vidée.");

        // The result is reported as success when the command succeeded or produced no error text.
        // The history entry above is written in both cases.
        return resultat.Succes || string.IsNullOrEmpty(resultat.Erreur)
            ? "Corbeille vidée."
            : "Corbeille : " + resultat.Erreur;
    }

    private static long TailleDossier(string chemin)
    {
        try
        {
            if (!Directory.Exists(chemin)) return 0;
            long total = 0;
            foreach (var fichier in Directory.EnumerateFiles(chemin, "*", Recursif))
            {
                // A file whose length cannot be read adds 0 instead of aborting the whole
                // measurement.
                try { total += new FileInfo(fichier).Length; } catch { /* fichier verrouillé */ }
            }
            return total;
        }
        catch
        {
            // A denied subfolder is skipped; any other enumeration failure reports the whole folder
            // as 0, so the measured size can then be lower than the real one.
            return 0;
        }
    }

    /// <summary>
    /// Supprime les fichiers d'un dossier, un par un. Un fichier verrouillé
    /// (erreur d'accès / ressource occupée) est ignoré silencieusement.
    /// </summary>
    private static void NettoyerDossier(string chemin, ref long libere, ref int supprimes, ref int ignores)
    {
        if (!Directory.Exists(chemin)) return;

        // Only the contents are removed. The root folder itself is never deleted, so TEMP and the
        // cache folders always remain.
        foreach (var fichier in Directory.EnumerateFiles(chemin, "*", Recursif))
        {
            try
            {
                // The size is read before the delete because it cannot be read afterwards. It is
                // only added to the total once the delete has succeeded.
                long taille = new FileInfo(fichier).Length;
                File.Delete(fichier);
                libere += taille;
                supprimes++;
            }
            catch
            {
                // Any failure counts as ignored, whether it comes from an access error, a file in
                // use, or a file that vanished in the meantime.
                ignores++;
            }
        }

        // Supprime aussi les sous-dossiers devenus vides — ignore ceux qui ne le sont pas.
        foreach (var sousDossier in Directory.EnumerateDirectories(chemin, "*", Recursif)
                                             .OrderByDescending(d => d.Length))
        {
            // A non-recursive delete only succeeds on an empty folder. Any folder still holding a
            // skipped locked file stays in place, along with all its ancestors.
            try { Directory.Delete(sousDossier, recursive: false); }
            catch { /* non vide ou verrouillé, normal */ }
        }
    }

    /// <summary>Formate un nombre d'octets en chaîne lisible (Ko, Mo, Go).</summary>
    public static string FormaterTaille(long octets)
    {
        // Thresholds are checked from largest to smallest. For example, 1 572 864 bytes gives "1.5
        // Mo", 2048 gives "2 Ko", and 1023 gives "1023 octets". The decimal separator follows the
        // current culture.
        if (octets >= 1024L * 1024 * 1024) return $"{octets / (1024.0 * 1024 * 1024):F2} Go";
        if (octets >= 1024L * 1024) return $"{octets / (1024.0 * 1024):F1} Mo";
        if (octets >= 1024) return $"{octets / 1024.0:F0} Ko";
        return $"{octets} octets";
    }
}
