namespace JalvaLix.Models;

/// <summary>
/// Enregistrement d'une optimisation pour pouvoir l'annuler plus tard depuis l'onglet Restaurer.
/// </summary>
public class OptimizationRecord
{
    /// <summary>
    /// A 32-digit hex GUID cut to its first 12 characters gives a short identifier; collisions are
    /// unlikely but not ruled out.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public DateTime Date { get; set; } = DateTime.Now;
    public string Categorie { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary>
    /// Paire clé/valeur suffisante pour annuler l'optimisation (chemin du registre, nom du service, etc.).
    /// </summary>
    public Dictionary<string, string> DonneesRestauration { get; set; } = new();

    public bool Reversible { get; set; }
    public bool Restauree { get; set; }
}
