/*
 * Runs checks in a fixed order and returns a failed Result at the first one that fails: signature,
 * part count, timestamp skew, client-nonce echo, response-nonce replay, then positional field
 * matching. The constructor accepts a public key as XML or as base64 SubjectPublicKeyInfo. The
 * SubjectPublicKeyInfo form is parsed by hand through ReadLength and ReadIntegerBytes, and keys
 * under 2048 bits are rejected. The replay set is shared by all Verify calls on one instance and
 * guarded by a lock. A nonce is recorded before the fields are compared, so a response rejected
 * for mismatched fields still cannot be submitted again.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Dpapi;
using Localization;

namespace Zennevio.License
{
    /// <summary>
    /// Client-side verifier for RSA-signed server responses.
    ///
    /// The client has ONLY the public key — it cannot forge signatures.
    /// The signed payload has the form
    ///   "&lt;serverTs&gt;|&lt;responseNonce&gt;|&lt;clientNonce&gt;|&lt;field&gt;|..."
    /// and the signature covers the UTF-8 bytes of the entire payload.
    /// The server echoes the client nonce, binding the signature to this specific
    /// request; response nonces already seen are rejected as replays.
    /// </summary>
    public sealed class ResponseVerifier : IDisposable
    {
        /// <summary>
        /// Null when the constructor received a blank key, in which case every Verify call fails
        /// with the no-key error.
        /// </summary>
        private readonly RSA? _rsa;
        public bool HasKey => _rsa != null;

        const int SeenMax = 512;

        /// <summary>
        /// The queue keeps insertion order so the oldest nonce can be evicted. Only the set is
        /// consulted to detect repeats.
        /// </summary>
        private readonly Queue<string> _seenOrder = new();
        private readonly HashSet<string> _seen    = new(StringComparer.Ordinal);

        public ResponseVerifier(string? publicKey)
        {
            // A blank key leaves the verifier without a key rather than throwing; callers can test
            // HasKey.
            if (string.IsNullOrWhiteSpace(publicKey)) return;
            var key = publicKey.Trim();
            var rsa = RSA.Create();
            if (key.StartsWith(StringTable.GetText170(), StringComparison.Ordinal))
                rsa.FromXmlString(key);
            else
                ImportSpkiDer(rsa, key);
            // Applies to both import paths. The key object is disposed before throwing so it is
            // not left undisposed.
            if (rsa.KeySize < 2048)
            {
                rsa.Dispose();
                throw new CryptographicException(StringTable.GetText171());
            }
            _rsa = rsa;
        }

        public sealed record Result(bool Ok, string Error, string[] Fields)
        {
            public static Result Fail(string e) => new(false, e, Array.Empty<string>());
        }

        public Result Verify(string payload, string signature,
                             string clientNonce, DateTime nowUtc, TimeSpan maxSkew,
                             params string[] expectedFields)
        {
            if (_rsa == null)                          return Result.Fail(StringTable.GetText172());
            if (string.IsNullOrEmpty(payload) ||
                string.IsNullOrEmpty(signature))       return Result.Fail(StringTable.GetText173());

            byte[] sigBytes;
            try { sigBytes = Convert.FromBase64String(signature); }
            catch (FormatException) { return Result.Fail(StringTable.GetText174()); }

            // The signature is checked over the exact payload bytes before anything is parsed, so
            // no field is read from unsigned content.
            bool good = _rsa.VerifyData(
                Encoding.UTF8.GetBytes(payload), sigBytes,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!good) return Result.Fail(StringTable.GetText175());

            // For example, "T|R|C|a|b" gives five parts: timestamp T, response nonce R, echoed
            // client nonce C, and fields a and b. A field cannot itself contain '|'.
            string[] parts = payload.Split('|');
            if (parts.Length < 3)
                return Result.Fail(StringTable.GetText176());

            // AssumeUniversal treats a timestamp with no offset as UTC, and AdjustToUniversal
            // converts one with an offset to UTC, so the comparison with nowUtc uses one time
            // base.
            if (!DateTime.TryParse(
                    parts[0], System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out DateTime serverTs))
                return Result.Fail(StringTable.GetText177());
            // Duration makes the window symmetric: a server clock three minutes ahead or three
            // minutes behind both count as three minutes against maxSkew.
            if ((nowUtc - serverTs).Duration() > maxSkew)
                return Result.Fail(StringTable.GetText178());

            // Nonce echo check — ties this response to the specific request.
            if (!string.Equals(parts[2], clientNonce, StringComparison.Ordinal))
                return Result.Fail(StringTable.GetText179());

            string nonce = parts[1];
            lock (_seen)
            {
                if (!_seen.Add(nonce)) return Result.Fail(StringTable.GetText180());
                // Once the 513th distinct nonce arrives, the oldest one is dequeued and dropped
                // from the set, so only the latest 512 are remembered.
                _seenOrder.Enqueue(nonce);
                while (_seenOrder.Count > SeenMax) _seen.Remove(_seenOrder.Dequeue());
            }

            // Fields: everything after timestamp and the two nonces.
            string[] fields = ArrayExtensions.Slice(parts, IndexRange.FromStart((Position)3));
            // With no expected fields any count passes. Otherwise there must be at least as many
            // fields as expected; extra trailing fields are allowed and returned.
            if (expectedFields.Length != 0 && fields.Length < expectedFields.Length)
                return Result.Fail(StringTable.GetText181());

            for (int i = 0; i < expectedFields.Length; i++)
            {
                // A null expected entry is compared as the StringTable.GetText4 text instead of
                // throwing.
                string expected = expectedFields[i] ?? StringTable.GetText4();
                string actual   = fields[i];
                if (!string.Equals(expected, actual, StringComparison.Ordinal))
                    return Result.Fail(StringTable.GetText182());
            }
            return new Result(true, StringTable.GetText4(), fields);
        }

        /// <summary>
        /// Hex of 32 random bytes, upper-cased. The echo check compares ordinally, so the server
        /// must return it with the same case.
        /// </summary>
        public static string NewNonce() =>
            GeneralHelpers.ToHexString(GeneralHelpers.GenerateRandomBytes(32)).ToUpperInvariant();

        public void Dispose()
        {
            _rsa?.Dispose();
        }

        /// <summary>
        /// Expects outer SEQUENCE, AlgorithmIdentifier SEQUENCE (skipped without checking its
        /// contents), BIT STRING, then RSAPublicKey SEQUENCE holding modulus and exponent. The
        /// StringTable texts are stripped before base64 decoding.
        /// </summary>
        private static void ImportSpkiDer(RSA rsa, string base64)
        {
            byte[] der = Convert.FromBase64String(
                base64.Replace(StringTable.GetText183(), StringTable.GetText4())
                      .Replace(StringTable.GetText184(), StringTable.GetText4())
                      .Replace(StringTable.GetText185(), StringTable.GetText4())
                      .Replace(StringTable.GetText186(), StringTable.GetText4())
                      .Trim());

            int p = 0;
            // SEQUENCE outer wrapper
            if (der[p++] != 0x30) throw new CryptographicException(StringTable.GetText187());
            ReadLength(der, ref p);
            // algorithm AlgorithmIdentifier SEQUENCE — skip entirely
            if (der[p++] != 0x30) throw new CryptographicException(StringTable.GetText188());
            int algoLen = ReadLength(der, ref p);
            p += algoLen;
            // BIT STRING
            if (der[p++] != 0x03) throw new CryptographicException(StringTable.GetText189());
            ReadLength(der, ref p);
            // The first content byte of a BIT STRING counts unused trailing bits, and it must be
            // zero for a key.
            if (der[p++] != 0x00) throw new CryptographicException(StringTable.GetText190());
            // RSAPublicKey SEQUENCE
            if (der[p++] != 0x30) throw new CryptographicException(StringTable.GetText191());
            ReadLength(der, ref p);
            byte[] modulus  = ReadIntegerBytes(der, ref p);
            byte[] exponent = ReadIntegerBytes(der, ref p);
            rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
        }

        /// <summary>
        /// DER length: a byte below 0x80 is the length itself. Otherwise its low seven bits count
        /// the bytes that follow, so 0x82 0x01 0x0F reads as 0x010F = 271.
        /// </summary>
        internal static int ReadLength(byte[] d, ref int p)
        {
            int b = d[p++];
            if ((b & 0x80) == 0) return b;
            int n = b & 0x7f, v = 0;
            for (int i = 0; i < n; i++) v = (v << 8) | d[p++];
            return v;
        }

        /// <summary>
        /// Reads an INTEGER and drops leading zero bytes that DER adds for sign, keeping at least
        /// one. A 257-byte modulus starting with 0x00 yields 256 bytes. p always moves past the
        /// full encoded length.
        /// </summary>
        internal static byte[] ReadIntegerBytes(byte[] d, ref int p)
        {
            if (d[p++] != 0x02) throw new CryptographicException(StringTable.GetText192());
            int len = ReadLength(d, ref p);
            int start = p; p += len;
            while (len > 1 && d[start] == 0x00) { start++; len--; }
            var b = new byte[len];
            Buffer.BlockCopy(d, start, b, 0, len);
            return b;
        }
    }
}
