using System.Diagnostics;
using System.Management;

namespace JalvaLix.Services;

/// <summary>Mesures instantanées du matériel ; null quand une mesure n'est pas disponible.</summary>
public record MesuresMateriel(
    double? CpuChargePct, double? CpuFrequenceMHz, double? CpuTemperatureC,
    double RamUtiliseeGo, double RamTotaleGo,
    double? GpuChargePct, double? GpuTemperatureC, string? GpuNom);

/// <summary>
/// Lecture en direct du CPU, de la RAM et du GPU (compteurs de performance et WMI) pour
/// l'overlay. Ce qui est coûteux à ouvrir est gardé entre deux appels ; une mesure en échec
/// vaut null, l'overlay affiche alors « — ».
/// </summary>
public static class HardwareMonitorService
{
    private static PerformanceCounter? _chargeCpu;
    private static PerformanceCounter? _performanceCpu;
    private static double? _frequenceMaxMHz;
    private static string? _gpuNom;
    private static List<PerformanceCounter> _moteursGpu = new();
    private static DateTime _moteursGpuLus = DateTime.MinValue;

    /// <summary>Appelée chaque seconde par l'overlay, sur le thread de l'interface.</summary>
    public static MesuresMateriel Lire()
    {
        var (ramUtilisee, ramTotale) = LireMemoire();
        return new MesuresMateriel(
            Mesurer<double?>(() => (_chargeCpu ??= new PerformanceCounter("Processor", "% Processor Time", "_Total")).NextValue()),
            LireFrequence(),
            Mesurer<double?>(() => RequeteWmi(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature")
                .Max(o => Convert.ToDouble(o["CurrentTemperature"]) / 10 - 273.15)),
            ramUtilisee, ramTotale,
            LireChargeGpu(),
            // Windows n'expose la température du GPU ni par compteur ni par WMI sans pilote du fabricant.
            null,
            _gpuNom ??= Mesurer(() => RequeteWmi(@"root\CIMV2", "SELECT Name FROM Win32_VideoController")
                .Select(o => o["Name"]?.ToString()).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))));
    }

    /// <summary>Fréquence réelle : fréquence nominale × « % Processor Performance » (turbo compris).</summary>
    private static double? LireFrequence()
    {
        _frequenceMaxMHz ??= Mesurer<double?>(() => RequeteWmi(@"root\CIMV2", "SELECT MaxClockSpeed FROM Win32_Processor")
            .Select(o => Convert.ToDouble(o["MaxClockSpeed"])).First());
        if (_frequenceMaxMHz is null) return null;
        var performance = Mesurer<double?>(() => (_performanceCpu ??=
            new PerformanceCounter("Processor Information", "% Processor Performance", "_Total")).NextValue());
        return performance is null ? _frequenceMaxMHz : _frequenceMaxMHz * performance / 100;
    }

    private static (double Utilisee, double Totale) LireMemoire()
    {
        var os = Mesurer(() => RequeteWmi(@"root\CIMV2",
            "SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem").First());
        if (os is null) return (0, 0);
        double totalKo = Convert.ToDouble(os["TotalVisibleMemorySize"] ?? 0);
        double libreKo = Convert.ToDouble(os["FreePhysicalMemory"] ?? 0);
        return ((totalKo - libreKo) / 1024 / 1024, totalKo / 1024 / 1024);
    }

    /// <summary>Somme des moteurs 3D de « GPU Engine » ; la liste des moteurs est relue toutes les 10 s.</summary>
    private static double? LireChargeGpu() => Mesurer<double?>(() =>
    {
        if (DateTime.Now - _moteursGpuLus > TimeSpan.FromSeconds(10))
        {
            foreach (var compteur in _moteursGpu) compteur.Dispose();
            _moteursGpu = new PerformanceCounterCategory("GPU Engine").GetInstanceNames()
                .Where(n => n.EndsWith("engtype_3D", StringComparison.OrdinalIgnoreCase))
                .Select(n => new PerformanceCounter("GPU Engine", "Utilization Percentage", n))
                .ToList();
            _moteursGpuLus = DateTime.Now;
        }
        try { return Math.Min(100, _moteursGpu.Sum(c => c.NextValue())); }
        catch { _moteursGpuLus = DateTime.MinValue; throw; } // un moteur a disparu : liste relue au prochain appel
    });

    private static List<ManagementBaseObject> RequeteWmi(string espace, string requete)
    {
        using var recherche = new ManagementObjectSearcher(espace, requete);
        using var resultats = recherche.Get();
        return resultats.Cast<ManagementBaseObject>().ToList();
    }

    private static T? Mesurer<T>(Func<T> lecture)
    {
        try { return lecture(); }
        catch { return default; }
    }
}
