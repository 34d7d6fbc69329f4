/*
 * Stores cloud sync preferences, routing two Dropbox token keys to platform secure storage and
 * every other key to the wrapped metadata store. A secret read that finds nothing in secure
 * storage falls back to a plaintext value left in the metadata store, moves it into secure storage
 * and then deletes the plaintext. Each async secure-storage call is run to completion
 * synchronously, and any failure surfaces as an IOException.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace LANBEVIA.App.Services
{
    public sealed class DropboxSignedArchivePreferences : ICloudSyncPreferences
    {
        private readonly ICloudSyncPreferences _metadata;
        private readonly Func<string, string> _readSecure;
        private readonly Func<string, string, bool> _writeSecure;
        private readonly Action<string> _removeSecure;

        /// <summary>
        /// Uses ordinal exact matching, so any other key, including a differently cased one, goes
        /// to the metadata store.
        /// </summary>
        private static bool IsSecret(string key)
            => key == "garrilin.archive.dropbox.token"
                || key == "garrilin.archive.dropbox.dropbox.refreshToken";

        public DropboxSignedArchivePreferences(ICloudSyncPreferences metadata)
            : this(metadata, ReadSecure, WriteSecure, RemoveSecure)
        {
        }

        /// <summary>
        /// Takes the secure-storage delegates as parameters, so the public constructor can bind the
        /// SecureStorage-backed helpers while other code in this assembly supplies its own.
        /// </summary>
        internal DropboxSignedArchivePreferences(
            ICloudSyncPreferences metadata,
            Func<string, string> readSecure,
            Func<string, string, bool> writeSecure,
            Action<string> removeSecure)
        {
            _metadata = metadata;
            _readSecure = readSecure;
            _writeSecure = writeSecure;
            _removeSecure = removeSecure;
        }

        public string Get(string key, string fallback)
        {
            if (!IsSecret(key))
            {
                return _metadata.Get(key, fallback);
            }

            // A blank or whitespace-only secure value counts as missing and sends the read on to
            // the legacy plaintext lookup.
            var secureValue = _readSecure(key);
            if (!string.IsNullOrWhiteSpace(secureValue))
            {
                return secureValue;
            }

            // Once a plaintext value is found here it is migrated, so later reads are served from
            // secure storage.
            var legacyValue = _metadata.Get(key, string.Empty);
            if (string.IsNullOrWhiteSpace(legacyValue))
            {
                return fallback;
            }

            // If the write fails, the plaintext stays in place and the call throws, so the token
            // is neither lost nor returned from the unmigrated store.
            if (!_writeSecure(key, legacyValue))
            {
                throw SecureStorageUnavailable();
            }

            // Remove plaintext only after SecureStorage accepted the migrated value.
            _metadata.Remove(key);
            return legacyValue;
        }

        public void Set(string key, string value)
        {
            if (!IsSecret(key))
            {
                _metadata.Set(key, value);
                return;
            }

            // If the write fails, the call throws and any existing plaintext copy is left
            // untouched.
            if (!_writeSecure(key, value))
            {
                throw SecureStorageUnavailable();
            }

            // Drops any legacy plaintext copy so the secret remains only in secure storage.
            _metadata.Remove(key);
        }

        /// <summary>
        /// A secret key is cleared from both stores, so a plaintext copy cannot come back through
        /// migration on the next Get.
        /// </summary>
        public void Remove(string key)
        {
            if (IsSecret(key))
            {
                _removeSecure(key);
            }

            _metadata.Remove(key);
        }

        private static string ReadSecure(string key)
            => CompleteSecureOperation(async () =>
                await SecureStorage.Default.GetAsync(key) ?? string.Empty);

        private static bool WriteSecure(string key, string value)
            => CompleteSecureOperation(async () =>
            {
                await SecureStorage.Default.SetAsync(key, value);
                // The value is read back and compared ordinally. On a mismatch this returns false,
                // which the callers turn into an IOException.
                var persisted = await SecureStorage.Default.GetAsync(key);
                return string.Equals(persisted, value, StringComparison.Ordinal);
            });

        private static void RemoveSecure(string key)
            => CompleteSecureOperation(async () =>
            {
                SecureStorage.Default.Remove(key);
                // Verifies the removal. A remaining value throws, and CompleteSecureOperation
                // wraps that exception in another IOException with the same message.
                if (!string.IsNullOrEmpty(await SecureStorage.Default.GetAsync(key)))
                {
                    throw SecureStorageUnavailable();
                }

                return true;
            });

        private static T CompleteSecureOperation<T>(Func<Task<T>> operation)
        {
            try
            {
                // Blocks until the operation finishes. Task.Run starts it on the thread pool so
                // its awaits don't need the calling thread that is waiting here.
                return Task.Run(operation).GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                // Wraps every exception, including this class's own IOExceptions, with the same
                // message and keeps the original as the inner exception.
                throw new IOException(SecureStorageUnavailable().Message, exception);
            }
        }

        private static IOException SecureStorageUnavailable()
            => new("Secure storage is unavailable. Reconnect Dropbox backup when secure storage is available.");
    }
}
