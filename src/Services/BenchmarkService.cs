using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using JalvaLix.Core;

namespace JalvaLix.Services;

/// <summary>
/// Mini-benchmark CPU : mesure la latence de sursaut en millisecondes.
///
/// Ce benchmark reproduit un travail CPU court et mesurable (hachage SHA-256),
/// répété sur plusieurs sursauts séparés par un temps de repos.
///
/// N'importe quel processeur produit un résultat : seule la valeur change, pas
/// l'existence de la mesure.
/// </summary>
public static class BenchmarkService
{
    public record ResultatBenchmark(double LatenceMoyenneMs, double ScoreHachagesParSeconde, DateTime Date);

    /// <summary>
    /// Lance la mesure en arrière-plan. Seul le travail CPU est chronométré,
    /// puis on rend la main.
    /// </summary>
    public static Task<ResultatBenchmark> Lancer() => Task.Run(() =>
    {
        using var sha = SHA256.Create();
        var entree = new byte[4096];
        // Input is filled once and reused for every burst, so all bursts hash the same data.
        Random.Shared.NextBytes(entree);

        var sursauts = new List<double>(NombreDeSursauts);

        for (int i = 0; i < NombreDeSursauts; i++)
        {
            // Repos entre chaque sursaut, avant la mesure suivante.
            Thread.Sleep(DelaiReposMs);

            // On mesure le vrai travail : un grand nombre de hachages consécutifs.
            var sw = Stopwatch.StartNew();
            for (int h = 0; h < HachagesParSursaut; h++)
                sha.ComputeHash(entree);
            sw.Stop();

            sursauts.Add(sw.Elapsed.TotalMilliseconds);
        }

        // There are always NombreDeSursauts (20) entries, so Average never sees an empty list.
        var latenceMoyenne = sursauts.Average();
        // Hashes per second from the mean burst time: 400,000 hashes in 800 ms gives 500,000/s.
        var scoreParSeconde = HachagesParSursaut / (latenceMoyenne / 1000.0);

        Logger.Info($"Benchmark latence de sursaut CPU : {latenceMoyenne:F2} ms en moyenne sur {NombreDeSursauts} sursauts");

        return new ResultatBenchmark(latenceMoyenne, scoreParSeconde, DateTime.Now);
    });

    private const int HachagesParSursaut = 400_000;
    private const int NombreDeSursauts = 20;
    private const int DelaiReposMs = 150;
}
