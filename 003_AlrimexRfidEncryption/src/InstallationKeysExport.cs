/*
 * Saves and loads installation read keys as password-protected files. Export writes
 * SecureCardsReadKeys as compact camelCase JSON, encrypts it with KeyFileEncryptor and PBKDF2, and
 * overwrites the target file. Loading reads everything into memory, decrypts it, deserializes with
 * the same options and runs data-annotation validation. JSON and validation errors become
 * InvalidSecureCardInstallationData, while decryption errors pass through as DecryptException or
 * ArgumentException.
 */
using Alrimex.Rfid.Common.Helpers;
using NLog;
using Alrimex.Rfid.Common.Picard;
using Alrimex.Rfid.Encryption.Algorithms;
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Text.Json;

namespace Alrimex.Rfid.Encryption
{
    public class InstallationKeysExport
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by export and by both parse paths, so property names round-trip.
        /// </summary>
        private static readonly JsonSerializerOptions options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };

        public static async Task ExportInstallationKeys(SecureCardsReadKeys keys, string path, string password)
        {
            var keysEncryption = new KeyFileEncryptor(password, new Pbkdf2KeyDerivation());

            using var data = new MemoryStream();
            await JsonSerializer.SerializeAsync(data, keys, options);

            // The plaintext JSON is built only at trace level, and even then it passes through
            // LogAnonymizer before logging.
            if (logger.IsTraceEnabled)
            {
                var readable = Encoding.UTF8.GetString(data.ToArray());
                logger.Trace("Export json: {0}",LogAnonymizer.Anonymize(readable));
            }

            data.Seek(0, SeekOrigin.Begin);

            var encryptedData = keysEncryption.Encrypt(data.ToArray());
            // FileMode.Create replaces any existing file at path.
            await using var output = File.Open(path, FileMode.Create);
            await output.WriteAsync(encryptedData);
        }

        public static async Task<SecureCardsReadKeys> LoadInstallationKeys(Stream keyFile, string password)
        {
            using var ms = new MemoryStream();
            await keyFile.CopyToAsync(ms);

            var data = KeyFileEncryptor.Decrypt(ms.ToArray(), password, new Pbkdf2KeyDerivation());

            // The stream is reused for the plaintext. Truncating drops the encrypted bytes, and
            // rewinding lets the deserializer start at the first JSON byte.
            ms.SetLength(0);
            await ms.WriteAsync(data);
            ms.Seek(0, SeekOrigin.Begin);

            return await ParseAsync(ms);
        }

        public static SecureCardsReadKeys LoadInstallationKeys(byte[] data, string? password = null)
        {
            // A null password means data is plain JSON and is parsed without decryption; an empty
            // string is still decrypted.
            if (password != null)
            {
                data = KeyFileEncryptor.Decrypt(data, password, new Pbkdf2KeyDerivation());
            }

            return Parse(data);
        }

        private static async Task<SecureCardsReadKeys> ParseAsync(MemoryStream data)
        {
            try
            {
                var readKeys = await JsonSerializer.DeserializeAsync<SecureCardsReadKeys>(data, options);
                Validator.ValidateObject(readKeys, new ValidationContext(readKeys));
                return readKeys;
            }
            catch (JsonException ex)
            {
                throw new InvalidSecureCardInstallationData("Unable to parse keys", ex);
            }
            catch (ValidationException ex)
            {
                throw new InvalidSecureCardInstallationData("Invalid data", ex);
            }
        }

        private static SecureCardsReadKeys Parse(byte[] data)
        {
            try
            {
                var readKeys = JsonSerializer.Deserialize<SecureCardsReadKeys>(data, options);
                Validator.ValidateObject(readKeys, new ValidationContext(readKeys));
                return readKeys;
            }
            catch (JsonException ex)
            {
                throw new InvalidSecureCardInstallationData("Unable to parse keys", ex);
            }
            catch (ValidationException ex)
            {
                throw new InvalidSecureCardInstallationData("Invalid data", ex);
            }
        }

        public static async Task<SecureCardsReadKeys> LoadInstallationKeys(string path, string password)
        {
            // FileMode.Open throws if the file does not exist; the stream is disposed once loading
            // finishes.
            await using var file = File.Open(path, FileMode.Open);
            return await LoadInstallationKeys(file, password);
        }
    }
}
