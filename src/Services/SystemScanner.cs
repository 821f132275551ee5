/*
 * Builds a SystemReport describing this PC and scores it out of 100. Analyser runs the synchronous
 * WMI, drive and registry readers one after another on a thread-pool task. It then awaits the
 * active power plan, counts startup items through StartupManager and finally calls CalculerScore,
 * which depends on every field filled before it. Each reader catches and logs its own exceptions,
 * so a failing source leaves its fields at their defaults while the other readers still fill
 * theirs.
 */
using System.IO;
using System.Management;
using JalvaLix.Core;
using JalvaLix.Models;
using Microsoft.Win32;

namespace JalvaLix.Services;

/// <summary>
/// Analyse l'état réel du PC au démarrage de l'application : matériel, Windows, démarrage,
/// stockage, sécurité, performance — tout provient de sources Windows réelles (WMI, registre, plan d'alimentation).
/// </summary>
public static class SystemScanner
{
    public static async Task<SystemReport> Analyser()
    {
        var rapport = new SystemReport();

        // The blocking queries run inside Task.Run so the awaiting caller is not held while WMI
        // answers; they share the one report object but run one after another.
        await Task.Run(() =>
        {
            LireProcesseur(rapport);
            LireMemoire(rapport);
            LireCarteGraphique(rapport);
            LireDisque(rapport);
            LireWindows(rapport);
            LireAntivirus(rapport);
            LireServices(rapport);
            LireTelemetrie(rapport);
        });

        // The plan is read only after the task completes, so writes to the report happen one at a
        // time.
        await LirePlanAlimentation(rapport);

        // Only the number of items matters to the score; the list itself is discarded.
        rapport.ProgrammesDemarrage = StartupManager.ListerProgrammes().Count;
        CalculerScore(rapport);

        Logger.Info($"Analyse terminée — score : {rapport.Score}/100, {rapport.Detections.Count} point(s) détecté(s)");
        return rapport;
    }

    private static void LireProcesseur(SystemReport r)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor");
            foreach (ManagementObject obj in searcher.Get())
            {
                r.Processeur = obj["Name"]?.ToString()?.Trim() ?? "Inconnu";
                r.CoeursPhysiques = Convert.ToInt32(obj["NumberOfCores"] ?? 0);
                r.CoeursLogiques = Convert.ToInt32(obj["NumberOfLogicalProcessors"] ?? 0);
                // Only the first processor returned is read, so on a multi-socket machine the core
                // counts are those of a single socket.
                break;
            }
        }
        catch (Exception ex)
        {
            Logger.Erreur("Lecture CPU impossible : " + ex.Message);
        }
    }

    private static void LireMemoire(SystemReport r)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
            foreach (ManagementObject obj in searcher.Get())
            {
                double totalKo = Convert.ToDouble(obj["TotalVisibleMemorySize"] ?? 0);
                double libreKo = Convert.ToDouble(obj["FreePhysicalMemory"] ?? 0);
                // Win32_OperatingSystem reports these sizes in kilobytes, so dividing twice by
                // 1024 gives gigabytes: 8,290,000 KB gives 7.9 GB.
                r.RamTotaleGo = Math.Round(totalKo / 1024 / 1024, 1);
                r.RamUtiliseeGo = Math.Round((totalKo - libreKo) / 1024 / 1024, 1);
                break;
            }
        }
        catch (Exception ex)
        {
            Logger.Erreur("Lecture RAM impossible : " + ex.Message);
        }
    }

    private static void LireCarteGraphique(SystemReport r)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
            var noms = new List<string>();
            foreach (ManagementObject obj in searcher.Get())
            {
                string? nom = obj["Name"]?.ToString();
                if (!string.IsNullOrWhiteSpace(nom)) noms.Add(nom);
            }
            if (noms.Count > 0) r.CarteGraphique = string.Join(" + ", noms);
        }
        catch (Exception ex)
        {
            Logger.Erreur("Lecture GPU impossible : " + ex.Message);
        }
    }

    private static void LireDisque(SystemReport r)
    {
        try
        {
            // The system drive root is taken from the Windows system directory, for example C:\
            // from C:\Windows\system32; AvailableFreeSpace is the space usable by the current
            // user, which can be less than the total free space.
            var lecteurSysteme = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
            r.EspaceTotalGo = Math.Round(lecteurSysteme.TotalSize / 1024.0 / 1024 / 1024, 1);
            r.EspaceLibreGo = Math.Round(lecteurSysteme.AvailableFreeSpace / 1024.0 / 1024 / 1024, 1);
        }
        catch (Exception ex)
        {
            Logger.Erreur("Lecture espace disque impossible : " + ex.Message);
        }

        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\Microsoft\Windows\Storage",
                "SELECT MediaType FROM MSFT_PhysicalDisk");
            // All physical disks are scanned, not only the system disk: the first SSD (MediaType
            // 4) sets SSD and stops the loop even after an HDD was seen. An HDD (MediaType 3) sets
            // HDD, and a later SSD can still replace it; other types leave the field unchanged.
            foreach (ManagementObject obj in searcher.Get())
            {
                int mediaType = Convert.ToInt32(obj["MediaType"] ?? 0);
                if (mediaType == 4) // SSD
                {
                    r.TypeDisqueSysteme = "SSD";
                    break;
                }
                if (mediaType == 3) // HDD
                {
                    r.TypeDisqueSysteme = "HDD";
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Avertissement("Type de disque non détecté : " + ex.Message);
        }
    }

    private static void LireWindows(SystemReport r)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Caption, Version, BuildNumber FROM Win32_OperatingSystem");
            foreach (ManagementObject obj in searcher.Get())
            {
                string caption = obj["Caption"]?.ToString()?.Trim() ?? "Windows";
                int build = Convert.ToInt32(obj["BuildNumber"] ?? 0);
                // Windows 11 keeps the 10.0 version number, so the build number is what separates
                // the two: builds from 22000 upward count as Windows 11.
                r.EstWindows11 = build >= 22000;
                r.VersionWindows = $"{caption} (build {build})";
                break;
            }
        }
        catch (Exception ex)
        {
            Logger.Erreur("Lecture version Windows impossible : " + ex.Message);
        }
    }

    private static void LireAntivirus(SystemReport r)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\SecurityCenter2",
                "SELECT displayName FROM AntiVirusProduct");
            var noms = new List<string>();
            foreach (ManagementObject obj in searcher.Get())
            {
                string? nom = obj["displayName"]?.ToString();
                if (!string.IsNullOrWhiteSpace(nom)) noms.Add(nom);
            }
            // Distinct drops repeated display names before the names are joined.
            if (noms.Count > 0) r.Antivirus = string.Join(", ", noms.Distinct());
        }
        catch (Exception ex)
        {
            Logger.Avertissement("Antivirus non détecté : " + ex.Message);
        }
    }

    private static void LireServices(SystemReport r)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Service WHERE State = 'Running'");
            using var services = searcher.Get();
            // Only the count of running services is kept; it feeds the above-150 check in
            // CalculerScore.
            r.ServicesActifs = services.Count;
        }
        catch (Exception ex)
        {
            Logger.Erreur("Comptage des services impossible : " + ex.Message);
        }
    }

    private static void LireTelemetrie(SystemReport r)
    {
        try
        {
            using var cle = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection");
            object? valeur = cle?.GetValue("AllowTelemetry");
            // -1 marks a missing policy value, which CalculerScore treats as active telemetry, the
            // same as any level of 1 or more.
            r.NiveauTelemetrie = valeur is null ? -1 : Convert.ToInt32(valeur);
        }
        catch (Exception ex)
        {
            Logger.Avertissement("Télémétrie non lue : " + ex.Message);
        }
    }

    private static async Task LirePlanAlimentation(SystemReport r)
    {
        var plan = await PowerPlanService.LirePlanActif();
        if (plan is not null)
        {
            r.PlanAlimentation = plan.Value.Nom;
            // This is a case-insensitive substring test, so plan names such as High performance or
            // Performances élevées both count.
            r.PlanPerformance = plan.Value.Nom.Contains("performance", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Starts at 100 and subtracts fixed penalties, adding one message per finding. Example: 15%
    /// free (-10), an HDD (-15), 3.9 GB of RAM (-20) with 3.5 GB used (ratio 0.90, -5), 7 startup
    /// items (-6), a Balanced plan (-5), no telemetry policy (-3) and 120 services (no penalty)
    /// give 100 - 64 = 36.
    /// </summary>
    private static void CalculerScore(SystemReport r)
    {
        int score = 100;
        var detections = r.Detections;

        if (r.PourcentageLibre < 10)
        {
            score -= 20;
            detections.Add($"Espace disque critique : seulement {r.EspaceLibreGo} Go libres ({r.PourcentageLibre:F0}%). Un nettoyage est fortement recommandé.");
        }
        else if (r.PourcentageLibre < 20)
        {
            score -= 10;
            detections.Add($"Espace disque faible : {r.EspaceLibreGo} Go libres ({r.PourcentageLibre:F0}%).");
        }

        if (r.TypeDisqueSysteme == "HDD")
        {
            score -= 15;
            detections.Add("Disque dur mécanique (HDD) détecté : c'est la cause n°1 de lenteur. Un remplacement par un SSD transformerait ce PC.");
        }

        // RamTotaleGo > 0 skips the memory checks when the read failed and left zero, which also
        // avoids a division by zero in the usage ratio; a reported 7.9 GB passes both bands.
        if (r.RamTotaleGo > 0 && r.RamTotaleGo < 4.1)
        {
            score -= 20;
            detections.Add($"Mémoire vive très limitée ({r.RamTotaleGo} Go) : Windows moderne a besoin de 8 Go minimum pour être fluide.");
        }
        else if (r.RamTotaleGo > 0 && r.RamTotaleGo < 7.5)
        {
            score -= 10;
            detections.Add($"Mémoire vive limitée ({r.RamTotaleGo} Go) : 8 Go ou plus sont recommandés.");
        }

        if (r.RamTotaleGo > 0 && (r.RamUtiliseeGo / r.RamTotaleGo) > 0.85)
        {
            score -= 5;
            detections.Add($"Mémoire vive presque saturée ({r.RamUtiliseeGo}/{r.RamTotaleGo} Go utilisés) : trop de programmes ouverts ou en arrière-plan.");
        }

        if (r.ProgrammesDemarrage > 10)
        {
            score -= 12;
            detections.Add($"{r.ProgrammesDemarrage} programmes se lancent au démarrage : le démarrage de Windows est probablement très lent.");
        }
        else if (r.ProgrammesDemarrage > 5)
        {
            score -= 6;
            detections.Add($"{r.ProgrammesDemarrage} programmes au démarrage : certains peuvent être désactivés pour accélérer l'allumage.");
        }

        // When LirePlanAlimentation found no plan, neither plan field was set, so this check uses
        // the report's initial values.
        if (!r.PlanPerformance)
        {
            score -= 5;
            detections.Add("Plan d'alimentation actuel : « " + r.PlanAlimentation + " ». Le mode Performances élevées peut améliorer la réactivité.");
        }

        if (r.NiveauTelemetrie >= 1 || r.NiveauTelemetrie == -1)
        {
            score -= 3;
            detections.Add("La télémétrie Windows (envoi de données à Microsoft) est active : elle peut être réduite.");
        }

        if (r.ServicesActifs > 150)
        {
            score -= 4;
            detections.Add($"{r.ServicesActifs} services Windows actifs : un tri des services optionnels est possible (version avancée).");
        }

        // Clamp keeps the stored score within 0 to 100, whatever penalties were applied.
        r.Score = Math.Clamp(score, 0, 100);

        // The fallback message is added only when no check fired, so Detections always has at
        // least one entry after scoring.
        if (detections.Count == 0)
            detections.Add("Aucun problème majeur détecté : ce PC est déjà bien configuré.");
    }
}
