using System;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using JalvaLix.Core;

namespace JalvaLix.Services;

/// <summary>
/// Description d'une nouvelle version disponible (réponse de /api/version.php).
/// </summary>
public class AppUpdateInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("download_url")] public string DownloadUrl { get; set; } = "";
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
    [JsonPropertyName("mandatory")] public bool Mandatory { get; set; }
}

/// <summary>
/// Vérifie si une version plus récente de l'application est publiée, via l'API
/// du serveur.
/// </summary>
public static class AppUpdateChecker
{
    /// <summary>JALVALIX_UPDATE_URL, si elle est définie, remplace l'adresse du serveur.</summary>
    private static string VersionUrl => Environment.GetEnvironmentVariable("JALVALIX_UPDATE_URL") ??
        "https://vendor.example/optimizer/api/version.php";

    /// <summary>
    /// A single shared client; an 8-second timeout is raised as an exception and caught below like
    /// any other failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>Version actuelle de l'application (depuis l'assembly), p. ex. "1.0.0".</summary>
    public static string CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0";

    /// <summary>
    /// Retourne les infos de mise à jour si une version plus récente existe, sinon null.
    /// Les numéros de version sont comparés avec <see cref="System.Version"/>.
    /// </summary>
    public static async Task<AppUpdateInfo?> CheckAsync()
    {
        // Every failure (network, timeout, bad JSON) returns null, the same as "already up to
        // date".
        try
        {
            var resp = await Http.GetStringAsync(VersionUrl);
            var info = JsonSerializer.Deserialize<AppUpdateInfo>(resp);
            // An empty or missing version is treated as no update.
            if (info == null || string.IsNullOrEmpty(info.Version)) return null;

            if (EstPlusRecente(info.Version, CurrentVersion))
            {
                Logger.Info($"Nouvelle version disponible : {info.Version} (actuelle {CurrentVersion})");
                return info;
            }
            return null;
        }
        catch (Exception ex)
        {
            Logger.Avertissement("Vérification de mise à jour impossible : " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Compares numerically, so "1.10.0" is newer than "1.9.0". A part that is left out ranks below
    /// 0, so "1.0" counts as older than "1.0.0".
    /// </summary>
    private static bool EstPlusRecente(string distante, string locale)
    {
        try
        {
            // Either string failing to parse means no update.
            return Version.TryParse(distante, out var d) && Version.TryParse(locale, out var l) && d > l;
        }
        catch { return false; }
    }
}
