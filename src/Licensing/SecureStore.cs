using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JalvaLix.Licensing;

/// <summary>
/// Chiffrement hors-ligne du cache de licence via DPAPI (scope utilisateur).
/// Un autre compte Windows ne peut pas lire le cache.
/// </summary>
public static class SecureStore
{
    /// <summary>
    /// Changing these bytes makes every existing cache file fail to decrypt.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JalvaLix.v1");

    public static void SaveEncrypted(string filePath, string plainText)
    {
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        var protectedBytes = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);
        // Creates missing parent folders; no effect when they already exist.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        File.WriteAllBytes(filePath, protectedBytes);
    }

    public static string? LoadDecrypted(string filePath)
    {
        if (!File.Exists(filePath)) return null;
        try
        {
            var cryptedBytes = File.ReadAllBytes(filePath);
            var plainBytes = ProtectedData.Unprotect(cryptedBytes, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch
        {
            // Wrong user, unreadable file or corrupt data all return null, the same as a missing
            // file.
            return null;
        }
    }
}
