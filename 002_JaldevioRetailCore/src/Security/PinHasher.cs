using System.Security.Cryptography;

namespace Jaldevio.Retail.Core.Security;

/// <summary>
/// Hashes operator PINs for offline storage. PINs are low-entropy by design, so we
/// rely on PBKDF2-SHA256 with a per-record random salt and a high iteration count to slow down
/// brute force on a stolen device. Format: <c>v1$iterations$saltBase64$hashBase64</c>.
/// </summary>
public static class PinHasher
{
    public const int DefaultIterations = 200_000;

    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    private const string Version = "v1";

    /// <summary>Returns the encoded hash for <paramref name="pin"/>. Rejects null/empty PINs.</summary>
    public static string Hash(string pin, int iterations = DefaultIterations)
    {
        ArgumentException.ThrowIfNullOrEmpty(pin);

        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        // Each call draws a new 16-byte salt, so the same PIN never encodes to the same string
        // twice.
        var hash = Rfc2898DeriveBytes.Pbkdf2(pin, salt, iterations, HashAlgorithmName.SHA256, HashBytes);
        // Verify and TryParse depend on this exact four-part, '$'-separated layout. Base64 never
        // contains '$', so the split is unambiguous.
        return $"{Version}${iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>Constant-time verification of <paramref name="pin"/> against a stored hash.</summary>
    public static bool Verify(string pin, string stored)
    {
        // An empty PIN or an unreadable record fails verification instead of throwing.
        if (string.IsNullOrEmpty(pin) || !TryParse(stored, out var iterations, out var salt, out var expected))
        {
            return false;
        }

        // The hash is derived at the stored length and with the stored iteration count, so older
        // records with other settings still verify.
        var actual = Rfc2898DeriveBytes.Pbkdf2(pin, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        // FixedTimeEquals takes the same time wherever the bytes first differ. Arrays of different
        // lengths return false.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>True if the stored hash uses fewer iterations than the current default (re-hash on next login).</summary>
    public static bool NeedsRehash(string stored) =>
        !TryParse(stored, out var iterations, out _, out _) || iterations < DefaultIterations;

    /// <summary>
    /// On failure the outputs are reset to zero and empty arrays, never left unset.
    /// </summary>
    private static bool TryParse(string? stored, out int iterations, out byte[] salt, out byte[] hash)
    {
        iterations = 0;
        salt = [];
        hash = [];

        if (string.IsNullOrEmpty(stored))
        {
            return false;
        }

        var parts = stored.Split('$');
        // The iteration count must be a positive integer, and any other version tag is rejected.
        if (parts.Length != 4 || parts[0] != Version || !int.TryParse(parts[1], out iterations) || iterations < 1)
        {
            return false;
        }

        try
        {
            salt = Convert.FromBase64String(parts[2]);
            hash = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }

        // Empty salt or hash segments make the record invalid, even if the base64 decodes.
        return salt.Length > 0 && hash.Length > 0;
    }
}
