using System.Runtime.CompilerServices;
using Xunit;

// Les tests partagent les variables d'environnement : ils passent un par un.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvaLix.Tests;

/// <summary>
/// Avant tout test : XDG_DATA_HOME, XDG_CONFIG_HOME et TMPDIR pointent vers un dossier neuf,
/// pour que le journal, l'historique, l'essai et le nettoyage ne touchent jamais les vrais dossiers.
/// </summary>
internal static class Environnement
{
    private static string Racine = "";
    private static string CheminOrigine = "";

    [ModuleInitializer]
    internal static void Preparer()
    {
        Racine = Path.Combine(Path.GetTempPath(), "jalvalix-tests-" + Guid.NewGuid().ToString("N"));
        CheminOrigine = Environment.GetEnvironmentVariable("PATH") ?? "";
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NouveauDossier());
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NouveauDossier());
        Environment.SetEnvironmentVariable("TMPDIR", NouveauDossier());
    }

    /// <summary>Crée un dossier vide sous la racine des tests.</summary>
    internal static string NouveauDossier()
    {
        var dossier = Path.Combine(Racine, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dossier);
        return dossier;
    }

    /// <summary>
    /// Place devant le PATH un programme <paramref name="nom"/> qui note ses arguments dans le
    /// fichier retourné puis exécute <paramref name="script"/> (sh).
    /// </summary>
    internal static string FauxProgramme(string nom, string script = "")
    {
        var dossier = NouveauDossier();
        var journal = Path.Combine(dossier, "appels.txt");
        var fichier = Path.Combine(dossier, nom);
        File.WriteAllText(fichier, $"#!/bin/sh\necho \"$*\" >> '{journal}'\n{script}\n");
        File.SetUnixFileMode(fichier, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", dossier + ":" + CheminOrigine);
        return journal;
    }
}
