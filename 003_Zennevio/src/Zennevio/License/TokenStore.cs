/*
 * Stores session data and saved credentials as DPAPI-sealed JSON files in one directory, and a
 * client UID as plain text. The constructor hashes a StringTable prefix plus the machine id into
 * the entropy used by every Protect and Unprotect call. Loads therefore succeed only with the same
 * machine id and the same Windows user. Writes go to a temporary path that is then moved into
 * place, and plaintext buffers are cleared after use. Loads return null when a file is absent, and
 * they delete files that no longer decrypt or parse.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dpapi;
using Localization;

namespace Zennevio.License
{
    /// <summary>Serialized as JSON and sealed with DPAPI (current user) using machine-bound entropy.</summary>
    public sealed class SavedCredentials
    {
        /// <summary>
        /// JSON names are fixed by the attributes, so renaming these properties does not change the
        /// stored format.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("username")] public string? Username { get; set; } = StringTable.GetText4();
        [System.Text.Json.Serialization.JsonPropertyName("password")] public string? Password { get; set; } = StringTable.GetText4();
    }

    /// <summary>
    /// DPAPI-sealed session and credential storage in the given directory. The entropy
    /// is derived from the machine id, so a file carried to another PC is rejected on load.
    /// </summary>
    public sealed class TokenStore
    {
        private readonly string _dir;
        /// <summary>
        /// Must match between save and load. Changing the prefix or the machine id makes existing
        /// files fail to decrypt, and the load methods then delete them.
        /// </summary>
        private readonly byte[] _fingerprint;

        public string SessionPath     => Path.Combine(_dir, StringTable.GetText193());
        public string CredentialsPath => Path.Combine(_dir, StringTable.GetText194());
        public string ClientUidPath   => Path.Combine(_dir, StringTable.GetText195());

        public TokenStore(string directory, string machineId)
        {
            _dir = directory;
            _fingerprint = GeneralHelpers.ComputeSha256(
                Encoding.UTF8.GetBytes(StringTable.GetText196() + machineId));
        }

        public string GetOrCreateClientUid()
        {
            // On IO or access errors a fresh UID is returned without being stored, so repeated
            // calls can return different values.
            try
            {
                if (File.Exists(ClientUidPath))
                {
                    var s = File.ReadAllText(ClientUidPath).Trim();
                    // Only a 32-character value is reused. Anything else is replaced by a newly
                    // generated UID that overwrites the file.
                    if (s.Length == 32) return s;
                }
                Directory.CreateDirectory(_dir);
                var uid = Guid.NewGuid().ToString(StringTable.GetText197());
                File.WriteAllText(ClientUidPath, uid);
                return uid;
            }
            catch (IOException) { return Guid.NewGuid().ToString(StringTable.GetText197()); }
            catch (UnauthorizedAccessException) { return Guid.NewGuid().ToString(StringTable.GetText197()); }
        }

        public void Save(SessionData s)
        {
            Directory.CreateDirectory(_dir);
            // The serialized buffer is owned here and cleared in finally, even if sealing or
            // writing throws.
            var json = JsonSerializer.SerializeToUtf8Bytes(s);
            try
            {
                var sealedBytes = DpapiNative.Protect(json, _fingerprint);
                // Writing to a temporary path first keeps a partial write from replacing
                // SessionPath.
                string tmp = SessionPath + StringTable.GetText198();
                File.WriteAllBytes(tmp, sealedBytes);
                GeneralHelpers.MoveFile(tmp, SessionPath);
            }
            finally { Array.Clear(json, 0, json.Length); }   // don't leave tokens in memory
        }

        public SessionData? Load()
        {
            // Decryption or JSON failures delete the file because it can never be read.
            // IOException keeps it for a later attempt. UnauthorizedAccessException is not caught
            // and reaches the caller.
            try
            {
                if (!File.Exists(SessionPath)) return null;
                var open = DpapiNative.Unprotect(File.ReadAllBytes(SessionPath), _fingerprint);
                // The decrypted plaintext is cleared after deserialization, whether or not it
                // succeeds.
                try { return JsonSerializer.Deserialize<SessionData>(open); }
                finally { Array.Clear(open, 0, open.Length); }
            }
            catch (CryptographicException) { Delete(); return null; }   // moved to another machine / wrong user
            catch (JsonException)          { Delete(); return null; }
            catch (IOException)            { return null; }
        }

        public void Delete()
        {
            // Deletion is best-effort: IO and access errors are swallowed.
            try { if (File.Exists(SessionPath)) File.Delete(SessionPath); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        public void SaveCredentials(string? username, string? password)
        {
            Directory.CreateDirectory(_dir);
            // The username is trimmed and the password stored exactly as given; null for either
            // becomes the StringTable.GetText4 text.
            var json = JsonSerializer.SerializeToUtf8Bytes(new SavedCredentials
            {
                Username = (username ?? StringTable.GetText4()).Trim(),
                Password = password ?? StringTable.GetText4()
            });
            try
            {
                var sealedBytes = DpapiNative.Protect(json, _fingerprint);
                string tmp = CredentialsPath + StringTable.GetText198();
                File.WriteAllBytes(tmp, sealedBytes);
                GeneralHelpers.MoveFile(tmp, CredentialsPath);
            }
            finally { Array.Clear(json, 0, json.Length); }
        }

        /// <summary>
        /// Uses the same rules as Load: unreadable or unparsable files are deleted and null is
        /// returned, while IO errors return null and keep the file.
        /// </summary>
        public SavedCredentials? LoadCredentials()
        {
            try
            {
                if (!File.Exists(CredentialsPath)) return null;
                var open = DpapiNative.Unprotect(File.ReadAllBytes(CredentialsPath), _fingerprint);
                try { return JsonSerializer.Deserialize<SavedCredentials>(open); }
                finally { Array.Clear(open, 0, open.Length); }
            }
            catch (CryptographicException) { DeleteCredentials(); return null; }
            catch (JsonException)          { DeleteCredentials(); return null; }
            catch (IOException)            { return null; }
        }

        public void DeleteCredentials()
        {
            try { if (File.Exists(CredentialsPath)) File.Delete(CredentialsPath); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
