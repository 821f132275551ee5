namespace JalvaLix.Core;

/// <summary>
/// Journal de l'application : une ligne datée par événement, avec son niveau, dans
/// LocalApplicationData\JalvaLix\logs\JalvaLix.log. Utilisable depuis plusieurs threads ;
/// l'écriture du journal ne lève jamais d'exception.
/// </summary>
public static class Logger
{
    private static readonly object Verrou = new();

    private static string FichierJournal => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalvaLix", "logs", "JalvaLix.log");

    public static void Info(string message) => Ecrire("INFO", message);

    public static void Avertissement(string message) => Ecrire("AVERTISSEMENT", message);

    public static void Erreur(string message) => Ecrire("ERREUR", message);

    private static void Ecrire(string niveau, string message)
    {
        try
        {
            lock (Verrou)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FichierJournal)!);
                File.AppendAllText(FichierJournal,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{niveau}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Un journal illisible ou plein ne doit jamais faire échouer l'opération journalisée.
        }
    }
}
