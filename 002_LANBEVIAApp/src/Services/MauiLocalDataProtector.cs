/*
 * Encrypts local data with AES-GCM under a 256-bit key kept in MAUI secure storage, and passes
 * through data that lacks its header. Protect loads or creates the key and writes header, 12-byte
 * nonce, 16-byte tag and ciphertext in that order; Unprotect reads the same layout but needs the
 * key to exist already. Key reads go through ReadKeyValue, which falls back to Preferences when
 * secure storage returns a blank value. The internal constructor lets tests swap the key store for
 * delegates.
 */
#nullable disable
using LANBEVIA.Core.Storage;
using System.Security.Cryptography;

namespace LANBEVIA.App.Services;

public sealed class MauiLocalDataProtector : ILocalDataProtector
{
    private static readonly byte[] Magic = "DSIGNENC1"u8.ToArray();
    private const string KeyName = "garrilin.localdata.v1.key";
    private readonly Func<string> _readKey;
    private readonly Action<string> _writeKey;

    public MauiLocalDataProtector()
        : this(
            () => ReadSecureValue(KeyName),
            value => WriteSecureValue(KeyName, value))
    {
    }

    internal MauiLocalDataProtector(Func<string> readKey, Action<string> writeKey)
    {
        _readKey = readKey;
        _writeKey = writeKey;
    }

    /// <summary>
    /// The payload must be strictly longer than the header, so a bare header counts as unprotected
    /// data.
    /// </summary>
    public bool IsProtected(ReadOnlySpan<byte> payload)
        => payload.Length > Magic.Length && payload[..Magic.Length].SequenceEqual(Magic);

    public byte[] Protect(ReadOnlySpan<byte> payload)
    {
        // Empty or already protected input comes back as a copy, so calling Protect twice does not
        // encrypt twice.
        if (payload.IsEmpty || IsProtected(payload))
            return payload.ToArray();

        var key = GetOrCreateKey();
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ciphertext = new byte[payload.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(key, tag.Length);
        aes.Encrypt(nonce, payload, ciphertext, tag);

        // Example: a 5-byte payload gives 9 + 12 + 16 + 5 = 42 output bytes.
        var output = new byte[Magic.Length + nonce.Length + tag.Length + ciphertext.Length];
        Magic.CopyTo(output, 0);
        nonce.CopyTo(output, Magic.Length);
        tag.CopyTo(output, Magic.Length + nonce.Length);
        ciphertext.CopyTo(output, Magic.Length + nonce.Length + tag.Length);
        return output;
    }

    public byte[] Unprotect(ReadOnlySpan<byte> payload)
    {
        if (!IsProtected(payload))
            return payload.ToArray();

        // If the header is followed by fewer than 28 bytes, Slice throws. A wrong key or altered
        // bytes make Decrypt throw a CryptographicException.
        var offset = Magic.Length;
        var nonce = payload.Slice(offset, 12);
        offset += 12;
        var tag = payload.Slice(offset, 16);
        offset += 16;
        var ciphertext = payload[offset..];
        var plaintext = new byte[ciphertext.Length];
        using var aes = new AesGcm(GetOrCreateKey(createIfMissing: false), tag.Length);
        aes.Decrypt(nonce, ciphertext, tag, plaintext);
        return plaintext;
    }

    private byte[] GetOrCreateKey(bool createIfMissing = true)
    {
        // When opening existing encrypted data, a missing key fails closed instead of
        // being replaced, which would make the original data unreadable.
        var value = _readKey();
        // The key is stored as Base64 of 32 bytes. A null, empty or whitespace value counts as
        // missing.
        if (!string.IsNullOrWhiteSpace(value))
            return Convert.FromBase64String(value);

        if (!createIfMissing)
            throw new CryptographicException(
                "The local encryption key is missing. Restore the original key before opening this data.");

        var key = RandomNumberGenerator.GetBytes(32);
        _writeKey(Convert.ToBase64String(key));
        return key;
    }

    private static string ReadSecureValue(string key)
        => ReadKeyValue(
            () => Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(key),
            () => Microsoft.Maui.Storage.Preferences.Default.Get<string>(key, ""),
            TimeSpan.FromSeconds(2));

    internal static string ReadKeyValue(
        Func<Task<string>> readSecure,
        Func<string> readLegacy,
        TimeSpan timeout)
    {
        try
        {
            var read = Task.Run(async () => await readSecure().ConfigureAwait(false));
            // A timeout, or a fault surfacing from Wait or Result, is caught below and rethrown as
            // one IOException, so callers handle a single exception type.
            if (!read.Wait(timeout))
                throw new TimeoutException("Secure storage did not respond.");
            // The Preferences read defaults to an empty string, so a key missing from both stores
            // comes back blank.
            return string.IsNullOrWhiteSpace(read.Result) ? readLegacy() : read.Result;
        }
        catch (Exception ex)
        {
            throw new IOException("Local secure storage could not be read. Retry before saving.", ex);
        }
    }

    private static void WriteSecureValue(string key, string value)
    {
        try
        {
            // Wait for the secure-storage write; if it fails or does not finish in time,
            // keep the value in preferences so it is not lost.
            var write = Task.Run(async () => await Microsoft.Maui.Storage.SecureStorage.Default
                .SetAsync(key, value).ConfigureAwait(false));
            if (write.Wait(TimeSpan.FromSeconds(2)))
                Microsoft.Maui.Storage.Preferences.Default.Remove(key);
            else
                Microsoft.Maui.Storage.Preferences.Default.Set(key, value);
        }
        catch
        {
            Microsoft.Maui.Storage.Preferences.Default.Set(key, value);
        }
    }
}
