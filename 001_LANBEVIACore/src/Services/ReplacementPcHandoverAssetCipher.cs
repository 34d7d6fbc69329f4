/*
 * Encrypts a stream into a chunked, password-based envelope and later authenticates, checks and
 * optionally copies it back out. The layout is an ASCII header and a 16-byte salt, then records of
 * a 4-byte little-endian length, 12-byte nonce, 16-byte tag and ciphertext, ending with a zero
 * length. The key comes from PBKDF2-SHA256 (210,000 iterations, 32 bytes) and feeds AES-GCM. The
 * associated data binds the context string and the chunk index, so a reordered chunk, or one moved
 * between contexts, fails decryption.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LANBEVIA.Core.Services;

internal static class ReplacementPcHandoverAssetCipher
{
    private const int ChunkSize = 4 * 1024 * 1024;
    private static readonly byte[] Header = Encoding.ASCII.GetBytes("LANBEVIA-HANDOVER-ASSET-1");

    internal static async Task EncryptAsync(Stream source, Stream destination, string password, string context, CancellationToken token)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 210_000, HashAlgorithmName.SHA256, 32);
        try
        {
            await destination.WriteAsync(Header, token);
            await destination.WriteAsync(salt, token);
            using var gcm = new AesGcm(key, 16);
            var plain = new byte[ChunkSize];
            var cipher = new byte[ChunkSize];
            var size = new byte[4];
            var tag = new byte[16];
            int chunkIndex = 0;
            while (true)
            {
                int count = 0;
                // Fills whole chunks, so only the last data chunk is short. For example, 9 MiB
                // becomes 4, 4 and 1 MiB, followed by the zero terminator.
                while (count < ChunkSize)
                {
                    int read = await source.ReadAsync(plain.AsMemory(count), token);
                    if (read == 0) break;
                    count += read;
                }
                BinaryPrimitives.WriteInt32LittleEndian(size, count);
                await destination.WriteAsync(size, token);
                // The zero-length record is written before breaking and marks the end. An empty
                // source yields only the header, the salt and this terminator.
                if (count == 0) break;
                byte[] nonce = RandomNumberGenerator.GetBytes(12);
                gcm.Encrypt(nonce, plain.AsSpan(0, count), cipher.AsSpan(0, count), tag,
                    Encoding.UTF8.GetBytes(context + "\0" + chunkIndex++));
                await destination.WriteAsync(nonce, token);
                await destination.WriteAsync(tag, token);
                await destination.WriteAsync(cipher.AsMemory(0, count), token);
            }
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    internal static async Task VerifyAndCopyAsync(Stream source, Stream? destination, string password, string context,
        long expectedSize, string expectedHash, CancellationToken token)
    {
        var header = new byte[Header.Length];
        await source.ReadExactlyAsync(header, token);
        if (!header.SequenceEqual(Header)) throw new InvalidDataException("Invalid historical handover asset envelope.");
        var salt = new byte[16];
        await source.ReadExactlyAsync(salt, token);
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 210_000, HashAlgorithmName.SHA256, 32);
        try
        {
            using var gcm = new AesGcm(key, 16);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var plain = new byte[ChunkSize];
            var cipher = new byte[ChunkSize];
            var size = new byte[4];
            var nonce = new byte[12];
            var tag = new byte[16];
            int chunkIndex = 0;
            long total = 0;
            while (true)
            {
                await source.ReadExactlyAsync(size, token);
                int count = BinaryPrimitives.ReadInt32LittleEndian(size);
                if (count == 0) break;
                // Bounds are checked before the ciphertext is read, so it cannot overrun the
                // buffer, and data beyond expectedSize is refused early.
                if (count < 0 || count > ChunkSize || total + count > expectedSize)
                    throw new InvalidDataException("Invalid historical asset chunk length.");
                await source.ReadExactlyAsync(nonce, token);
                await source.ReadExactlyAsync(tag, token);
                await source.ReadExactlyAsync(cipher.AsMemory(0, count), token);
                gcm.Decrypt(nonce, cipher.AsSpan(0, count), tag, plain.AsSpan(0, count),
                    Encoding.UTF8.GetBytes(context + "\0" + chunkIndex++));
                hash.AppendData(plain, 0, count);
                total += count;
                // The destination receives each chunk once it is authenticated, before the
                // whole-stream size and hash checks below run.
                if (destination != null) await destination.WriteAsync(plain.AsMemory(0, count), token);
            }
            // Convert.ToHexString produces uppercase hex compared ordinally, so expectedHash must
            // be uppercase. The one-byte read requires that nothing follows the terminator.
            if (total != expectedSize || Convert.ToHexString(hash.GetHashAndReset()) != expectedHash
                || await source.ReadAsync(size.AsMemory(0, 1), token) != 0)
                throw new InvalidDataException("Historical handover asset bytes changed or are incomplete.");
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
}
