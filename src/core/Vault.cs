using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Glean.Core;

/// <summary>
/// Seals the history with a key that is kept where only this Windows account can read it.
/// </summary>
public sealed class Vault
{
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("Glean history key v1");
    private byte[] _key;

    public Vault()
    {
        _key = LoadOrCreate();
    }

    private static byte[] LoadOrCreate()
    {
        Paths.EnsureDataDir();
        if (File.Exists(Paths.KeyFile))
        {
            try
            {
                return ProtectedData.Unprotect(File.ReadAllBytes(Paths.KeyFile), Purpose,
                    DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException ex)
            {
                Log.Write("The history key could not be opened on this PC: " + ex.Message);
                File.Move(Paths.KeyFile, Paths.KeyFile + ".unreadable", overwrite: true);
            }
        }

        byte[] key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(Paths.KeyFile, ProtectedData.Protect(key, Purpose, DataProtectionScope.CurrentUser));
        return key;
    }

    /// <summary>
    /// Throws the key away and makes a new one, for when the history is wiped.
    /// </summary>
    public void Renew()
    {
        if (File.Exists(Paths.KeyFile)) File.Delete(Paths.KeyFile);
        _key = LoadOrCreate();
    }

    /// <summary>A 12-byte nonce, a 16-byte tag, then the ciphertext.</summary>
    public byte[] Seal(byte[] plain)
    {
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] blob = new byte[12 + 16 + plain.Length];
        using AesGcm gcm = new(_key, tagSizeInBytes: 16);
        gcm.Encrypt(nonce, plain, blob.AsSpan(28), blob.AsSpan(12, 16));
        nonce.CopyTo(blob, 0);
        return blob;
    }

    /// <summary>Null: nothing to read, or a key this PC does not have.</summary>
    public byte[]? Open(byte[] sealedBytes)
    {
        if (sealedBytes.Length < 28) return null;
        try
        {
            byte[] plain = new byte[sealedBytes.Length - 28];
            using AesGcm gcm = new(_key, tagSizeInBytes: 16);
            gcm.Decrypt(sealedBytes.AsSpan(0, 12), sealedBytes.AsSpan(28), sealedBytes.AsSpan(12, 16), plain);
            return plain;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
