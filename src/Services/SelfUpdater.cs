using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using JalvaLix.Core;

namespace JalvaLix.Services;

/// <summary>
/// Mécanisme de mise à jour automatique : téléchargement du nouvel exécutable en arrière-plan,
/// puis remplacement et redémarrage grâce à un script batch.
/// </summary>
public static class SelfUpdater
{
    /// <summary>
    /// One client is shared by every call, so sockets are reused instead of opened per download.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>
    /// Télécharge le nouvel exécutable dans un fichier temporaire à côté de l'exécutable actuel.
    /// Signale la progression via le paramètre <paramref name="progress"/> (de 0 à 100).
    /// </summary>
    /// <returns>Le chemin du fichier téléchargé, ou <c>null</c> en cas d'échec.</returns>
    public static async Task<string?> DownloadAsync(AppUpdateInfo info, IProgress<int>? progress = null)
    {
        try
        {
            string? cheminExeActuel = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(cheminExeActuel))
            {
                Logger.Erreur("Chemin de l'exécutable introuvable.");
                return null;
            }

            // The download lands beside the current executable so the script's move stays on the
            // same volume; FileMode.Create overwrites a leftover ".new" from an earlier attempt.
            string newExe = cheminExeActuel + ".new";

            // ResponseHeadersRead streams the body to disk instead of buffering it whole, which is
            // what makes progress reporting possible.
            using var resp = await Http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();

            // -1 when the server sends no Content-Length; then no progress is reported at all.
            long total = resp.Content.Headers.ContentLength ?? -1;
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using (var dst = new FileStream(newExe, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[81920];
                long lu = 0;
                int n;
                while ((n = await src.ReadAsync(buffer)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n));
                    lu += n;
                    // Multiplying before dividing keeps integer precision, and long prevents
                    // overflow: 40,000,000 of 80,000,000 bytes reports 50.
                    if (total > 0)
                        progress?.Report((int)((lu * 100) / total));
                }
            }

            // Runs after the write stream is disposed, so the file is flushed and can be reopened
            // for reading.
            if (!EstExeValide(newExe))
            {
                Logger.Erreur("Fichier de mise à jour téléchargé invalide — mise à jour annulée.");
                try { File.Delete(newExe); } catch { }
                return null;
            }

            Logger.Info("Nouvelle version téléchargée : " + newExe);
            return newExe;
        }
        catch (Exception ex)
        {
            Logger.Erreur("Échec du téléchargement de la mise à jour : " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Lance un script de mise à jour puis demande la fermeture de l'application actuelle.
    /// Le script attend que cette instance se termine, remplace l'exécutable, puis relance la nouvelle version.
    /// Retourne <c>true</c> si le script a pu être lancé.
    /// </summary>
    public static bool ApplyAndRestart(string newExePath)
    {
        try
        {
            string? cheminExeActuel = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(cheminExeActuel) || !File.Exists(newExePath))
                return false;

            // The script polls this PID until the process is gone, because the running executable
            // cannot be replaced.
            int pid = Environment.ProcessId;
            string cheminScript = Path.Combine(Path.GetTempPath(),
                $"jalvalix_update_{Guid.NewGuid():N}.bat");

            // The extra one-second pause lets the exited process release its file. A failed move
            // is retried once about two seconds later, and the script deletes itself at the end.
            // chcp 65001 lets the console read the UTF-8 paths.
            string script = $@"@echo off
chcp 65001 >nul
echo Mise a jour de JalvaLix...
:waitloop
tasklist /FI ""PID eq {pid}"" 2>nul | find ""{pid}"" >nul
if not errorlevel 1 (
    timeout /t 1 /nobreak >nul
    goto waitloop
)
timeout /t 1 /nobreak >nul
move /y ""{newExePath}"" ""{cheminExeActuel}"" >nul 2>&1
if errorlevel 1 (
    ping 127.0.0.1 -n 3 >nul
    move /y ""{newExePath}"" ""{cheminExeActuel}"" >nul 2>&1
)
start """" ""{cheminExeActuel}""
del ""%~f0""
".Replace("\r\n", "\n");
            File.WriteAllText(cheminScript, script, Encoding.UTF8);

            // UseShellExecute is required to launch a .bat file. This method does not exit the
            // application; the caller must close it or the wait loop never ends.
            Process.Start(new ProcessStartInfo
            {
                FileName = cheminScript,
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });

            Logger.Info("Script de mise à jour lancé — fermeture de l'application.");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Erreur("Échec de l'application de la mise à jour : " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Only checks a size of at least 1,000,000 bytes and the "MZ" header; it says nothing about
    /// where the file came from.
    /// </summary>
    private static bool EstExeValide(string chemin)
    {
        try
        {
            var info = new FileInfo(chemin);
            if (info.Length < 1_000_000) return false; // Inférieur à 1 Mo = forcément suspect

            using var fs = File.OpenRead(chemin);
            return fs.ReadByte() == 'M' && fs.ReadByte() == 'Z'; // En-tête PE Windows
        }
        catch
        {
            return false;
        }
    }
}
