using System.Text.Json;
using JalvaLix.Licensing;

namespace JalvaLix.Helpers;

/// <summary>
/// Historique chiffré des débuts d'essai, gardé hors du dossier de licence : supprimer
/// license.dat ne relance pas l'essai.
/// </summary>
public static class TrialStore
{
    private static string Fichier => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalvaLix", "trial.dat");

    /// <summary>Premier début d'essai connu, ou null s'il n'y en a pas ou si l'historique est illisible.</summary>
    public static DateTimeOffset? GetEarliestLocalStart()
    {
        var debuts = Lire();
        return debuts.Count == 0 ? null : debuts.Min();
    }

    /// <summary>Ajoute un début d'essai à l'historique.</summary>
    public static void SaveStart(DateTimeOffset debut)
    {
        var debuts = Lire();
        if (debuts.Contains(debut)) return;
        debuts.Add(debut);
        SecureStore.SaveEncrypted(Fichier, JsonSerializer.Serialize(debuts));
    }

    private static List<DateTimeOffset> Lire()
    {
        var json = SecureStore.LoadDecrypted(Fichier);
        if (string.IsNullOrEmpty(json)) return new();
        try { return JsonSerializer.Deserialize<List<DateTimeOffset>>(json) ?? new(); }
        catch { return new(); }
    }
}
