using System.Security.Cryptography;
using System.Text.Json;
using Jaldevio.Retail.Core;

namespace Jaldevio.Retail.Data;

public static class RecoveryKey
{
    private sealed record Sealed(byte[] Salt, byte[] Nonce, byte[] Tag, byte[] Data);

    // No 0/O or 1/I, so it can be read back from paper.
    public static string Create() => string.Join("-", Enumerable.Range(0, 6).Select(_ => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 4)));

    private static AesGcm Aes(string key, byte[] salt) => new(Rfc2898DeriveBytes.Pbkdf2(
        string.Concat(key.ToUpperInvariant().Where(char.IsLetterOrDigit)), salt, 600_000, HashAlgorithmName.SHA256, 32), 16);

    public static void Write(string path, byte[] databaseKey, string recoveryKey)
    {
        // A fresh salt and nonce are used on every write. The ciphertext is the same length as the
        // key.
        var s = new Sealed(RandomNumberGenerator.GetBytes(16), RandomNumberGenerator.GetBytes(12), new byte[16], new byte[databaseKey.Length]);
        using (var aes = Aes(recoveryKey, s.Salt))
            aes.Encrypt(s.Nonce, databaseKey, s.Data, s.Tag);
        File.WriteAllText(path, JsonSerializer.Serialize(s));
    }

    public static byte[]? Open(string path, string recoveryKey)
    {
        var s = JsonSerializer.Deserialize<Sealed>(File.ReadAllText(path))!;
        var key = new byte[s.Data.Length];
        try
        {
            using var aes = Aes(recoveryKey, s.Salt);
            // A wrong recovery key fails the tag check and returns null. Unreadable JSON is not
            // caught and throws.
            aes.Decrypt(s.Nonce, s.Data, s.Tag, key);
            return key;
        }
        catch (AuthenticationTagMismatchException)
        {
            return null;
        }
    }
}

public static class RecoveryRestore
{
    public static RestoreOutcome Restore(string folder, string key, string destDb, string keyFile, string recoveryFile, ISecretProtector protector)
    {
        var sealedKey = Path.Combine(folder, "recovery.json");
        if (!File.Exists(sealedKey))
            return new(false, "There is no recovery.json in that folder. Choose the folder that holds the till's backups.");
        var dbKey = RecoveryKey.Open(sealedKey, key);
        if (dbKey is null)
            return new(false, "That recovery key does not fit these backups. Check it and type it again.");
        // List is newest first, so this picks the newest backup that opens and checks with the
        // recovered key.
        var best = DatabaseMaintenance.List(folder).FirstOrDefault(b => DatabaseMaintenance.Check(b.Path, dbKey).Ok);
        if (best is null)
            return new(false, "No backup in that folder opens with this recovery key.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destDb))!);
        File.Copy(best.Path, destDb, true);
        // The key file is written through this machine's protector, so the restored till can read
        // it here.
        File.WriteAllBytes(keyFile, protector.Protect(dbKey));
        File.Copy(sealedKey, recoveryFile, true);
        return new(true, $"The till was restored from the backup of {best.At:dd MMM yyyy HH:mm}.");
    }
}
