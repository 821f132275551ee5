/*
 * Plain data holders filled elsewhere in the app. Each one computes French display text from its
 * own fields.
 */
namespace JalvaLix.Models;

public class SystemReport
{
    public int CoeursPhysiques { get; set; }
    public int CoeursLogiques { get; set; }
    public string Processeur { get; set; } = "Inconnu";
    public double RamTotaleGo { get; set; }
    public double RamUtiliseeGo { get; set; }
    public double EspaceTotalGo { get; set; }
    public double EspaceLibreGo { get; set; }
    public string CarteGraphique { get; set; } = "Inconnue";
    public string TypeDisqueSysteme { get; set; } = "Inconnu";
    /// <summary>
    /// Example: a total of 500 GB with 125 GB free gives 25. A zero total returns 0 instead of
    /// dividing by zero.
    /// </summary>
    public double PourcentageLibre => EspaceTotalGo > 0 ? (EspaceLibreGo / EspaceTotalGo) * 100 : 0;
    public string VersionWindows { get; set; } = "Inconnue";
    public bool EstWindows11 { get; set; }
    public int ServicesActifs { get; set; }
    public int ProgrammesDemarrage { get; set; }
    public string Antivirus { get; set; } = "Inconnu";
    public bool PlanPerformance { get; set; }
    public string PlanAlimentation { get; set; } = "Inconnu";
    /// <summary>
    /// Starts at -1 and keeps that value unless a caller assigns a level.
    /// </summary>
    public int NiveauTelemetrie { get; set; } = -1;
    public List<string> Detections { get; set; } = new();
    public int Score { get; set; }
}

public class StartupItem
{
    public string Nom { get; set; } = "";
    public string Commande { get; set; } = "";
    public string Source { get; set; } = "";
    public string CheminFichier { get; set; } = "";

    /// <summary>
    /// Maps the short source codes to display labels, and shows any other code as it is.
    /// </summary>
    public string SourceLisible => Source switch
    {
        "HKCU" => "Registre (utilisateur)",
        "HKLM" => "Registre (machine)",
        "HKLM32" => "Registre (machine 32 bits)",
        "DossierUtilisateur" => "Dossier Démarrage (utilisateur)",
        "DossierCommun" => "Dossier Démarrage (commun)",
        _ => Source
    };
}

public class ScheduledTaskCatalogEntry
{
    public string Chemin { get; set; } = "";
    public bool Existe { get; set; }
    public bool EstActivee { get; set; }
    public string Explication { get; set; } = "";

    /// <summary>
    /// Absence is checked first, so EstActivee is only read when the task exists.
    /// </summary>
    public string EtatLisible => Existe
        ? (EstActivee ? "Activée" : "Déjà désactivée")
        : "Absente sur ce PC";
}

public class ServiceCatalogEntry
{
    public string Nom { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Categorie { get; set; } = "";
    public string Explication { get; set; } = "";
    public string Consequence { get; set; } = "";
    public bool Existe { get; set; }
    public bool EstActif { get; set; }
    public string DemarrageActuel { get; set; } = "";

    /// <summary>
    /// The checks run in order: existence, then a Disabled start mode, then whether the service
    /// runs. A stopped service with any start mode other than Disabled gets the automatic-start
    /// label.
    /// </summary>
    public string EtatLisible => Existe
        ? (DemarrageActuel == "Disabled" ? "Déjà désactivé"
            : (EstActif ? "Actif" : "Arrêté (démarrage automatique)"))
        : "Absent sur ce PC";
}
