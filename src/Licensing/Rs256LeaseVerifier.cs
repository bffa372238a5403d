/*
 * Verifies three-part, dot-separated RS256 tokens against RSA public keys pinned at construction,
 * then checks a fixed payload claim set against the caller's context. TryVerify and
 * TryAuthenticateTrialHistory both run VerifyCore. VerifyCore applies length and split checks,
 * strict base64url decoding, header checks, key lookup and key sanity checks, the signature check,
 * and finally ValidateClaims. The failure value is advanced stage by stage, so a false result
 * reports the stage that rejected the token. ParseVerifiedPayload runs only the claim rules, with
 * no signature check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Talnozo.Compatibility;

namespace Talnozo.Licensing
{
    /// <summary>RS256-only offline lease verifier.</summary>
    public sealed class Rs256LeaseVerifier
    {
        /// <summary>
        /// Checked before splitting, so oversized input is rejected as Envelope without decoding.
        /// </summary>
        public const int MaxEnvelopeLength = 8192;
        /// <summary>
        /// Seven days, 604800 seconds, is the largest allowed gap between exp and iat.
        /// </summary>
        public const long OfflineSeconds = 7L * 24L * 60L * 60L;
        /// <summary>
        /// iat may be up to 120 seconds ahead of context.Now.
        /// </summary>
        public const long MaximumFutureIssueSkew = 2L * 60L;
        /// <summary>
        /// 2^53−1 is the largest integer a double holds exactly; Integer reads numbers through
        /// double, so larger values are refused.
        /// </summary>
        private const long MaximumSafeInteger = 9007199254740991L;
        /// <summary>
        /// Throws on malformed UTF-8. VerifyCore catches the DecoderFallbackException and returns
        /// false.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Accepts either letter case, version digit 1–5 and variant 8, 9, a or b. The later
        /// context comparisons are ordinal, so case must still match the context.
        /// </summary>
        private static readonly Regex Uuid = new Regex("\\A[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// The payload must have exactly these names, no more and no fewer.
        /// </summary>
        private static readonly string[] ClaimNames = {"v","iss","aud","sub","device_id","installation_id","jti","iat","nbf","exp","license_kind","trial_expires_at","max_devices"};
        private readonly Dictionary<string, PublicRsaJwk> pins = new Dictionary<string, PublicRsaJwk>(StringComparer.Ordinal);

        /// <summary>
        /// A null argument gives an empty pin set, so any token that passes the header checks fails
        /// with UnknownKey. A null key, a malformed kid or a repeated kid throws instead.
        /// </summary>
        public Rs256LeaseVerifier(IEnumerable<PublicRsaJwk> pinnedKeys = null)
        {
            foreach (PublicRsaJwk key in pinnedKeys ?? Array.Empty<PublicRsaJwk>())
            {
                if (key == null || !ValidKid(key.Kid) || pins.ContainsKey(key.Kid)) throw new ArgumentException("Invalid or duplicate public key pin.", "pinnedKeys");
                pins.Add(key.Kid, key);
            }
        }

        public bool TryVerify(string compact, LeaseValidationContext context, out VerifiedLeaseV1 lease, out LeaseVerificationFailure failure)
        {
            return VerifyCore(compact, context, false, out lease, out failure);
        }
        internal bool TryAuthenticateTrialHistory(string compact, LeaseValidationContext context, out AuthenticatedTrialHistory history)
        {
            history = null; VerifiedLeaseV1 verified; LeaseVerificationFailure failure;
            // historicalOnly lets an already expired lease through. The result must still be a
            // trial lease with a trial expiry, and the failure reason is discarded.
            if (VerifyCore(compact, context, true, out verified, out failure) && verified?.TrialExpiresAt != null && verified.LicenseKind == "trial") { history = new AuthenticatedTrialHistory(verified, context.Now); return true; }
            return false;
        }
        private bool VerifyCore(string compact, LeaseValidationContext context, bool historicalOnly, out VerifiedLeaseV1 lease, out LeaseVerificationFailure failure)
        {
            lease = null; failure = LeaseVerificationFailure.Envelope; if (compact == null || compact.Length == 0 || compact.Length > MaxEnvelopeLength) return false;
            // Empty segments pass this count; Decode rejects them later.
            string[] parts = compact.Split('.'); if (parts.Length != 3) return false;
            // Only the listed exception types become false, with failure left at the current
            // stage; other exceptions propagate.
            try
            {
                // All three segments are decoded before any parsing, so encoding errors are
                // reported before header errors.
                failure = LeaseVerificationFailure.Encoding; byte[] header = Decode(parts[0]), payloadBytes = Decode(parts[1]), signature = Decode(parts[2]);
                failure = LeaseVerificationFailure.Header; using (JsonDocument headerJson = ObjectJson(header))
                {
                    JsonElement HeaderRoot = headerJson.RootElement; if (!ExactNames(HeaderRoot, new[] { "alg", "kid", "typ" }) || Text(HeaderRoot, "alg") != "RS256" || Text(HeaderRoot, "typ") != "talnozo-license+jwt") return false;
                    // The kid format is checked before lookup, so a malformed kid reports Header,
                    // not UnknownKey.
                    string kid = Text(HeaderRoot, "kid"); if (!ValidKid(kid)) return false; failure = LeaseVerificationFailure.UnknownKey; if (!pins.TryGetValue(kid, out PublicRsaJwk key)) return false;
                    failure = LeaseVerificationFailure.Key; if (key.Kty != "RSA" || key.Alg != "RS256" || key.Use != "sig" || key.Kid != kid) return false;
                    // Decode never returns an empty array, so index 0 exists. A leading zero byte
                    // is refused, which keeps BitLength on a significant byte.
                    byte[] modulus = Decode(key.N), exponent = Decode(key.E); if (modulus[0] == 0 || exponent[0] == 0) return false;
                    // Example: a 256-byte modulus whose first byte is 0xC3 gives 255*8+8 = 2048
                    // bits. The modulus and exponent must both be odd, and the exponent at least
                    // 3.
                    int bits = checked((modulus.Length - 1) * 8 + BitLength(modulus[0])); if (bits < 2048 || (modulus[modulus.Length - 1] & 1) == 0 || (exponent[exponent.Length - 1] & 1) == 0 || (exponent.Length == 1 && exponent[0] < 3)) return false;
                    using (RSA rsa = RSA.Create())
                    {
                        rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent }); if (rsa.KeySize < 2048) return false;
                        // A 2048-bit key needs a 256-byte signature. The signed input is the
                        // original encoded header and payload text, not re-encoded JSON.
                        failure = LeaseVerificationFailure.Signature; if (signature.Length != (bits + 7) / 8) return false; byte[] signing = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                        if (!rsa.VerifyData(signing, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return false;
                        // The payload is parsed only after the signature holds. A null from
                        // ValidateClaims is reported as Claims.
                        failure = LeaseVerificationFailure.Payload; using (JsonDocument payload = ObjectJson(payloadBytes)) { lease = ValidateClaims(payload.RootElement, context, historicalOnly); if (lease == null) { failure = LeaseVerificationFailure.Claims; return false; } failure = LeaseVerificationFailure.None; return true; }
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is DecoderFallbackException || ex is CryptographicException || ex is ArgumentException || ex is OverflowException || ex is NotSupportedException || ex is InvalidOperationException) { lease = null; return false; }
        }

        /// <summary>
        /// Parse or format exceptions are not caught here and reach the caller. historicalOnly
        /// stays false, so an expired exp is rejected.
        /// </summary>
        internal static VerifiedLeaseV1 ParseVerifiedPayload(byte[] verifiedPayload, LeaseValidationContext context)
        {
            using (JsonDocument payload = ObjectJson(verifiedPayload)) return ValidateClaims(payload.RootElement, context);
        }

        private static VerifiedLeaseV1 ValidateClaims(JsonElement c, LeaseValidationContext context, bool historicalOnly = false)
        {
            // GetProperty cannot throw after ExactNames, because every claim name is known to be
            // present.
            if (context == null || !Epoch(context.Now) || !ExactNames(c, ClaimNames) || !Integer(c.GetProperty("v"), out long v) || v != 1 || Text(c, "iss") != "https://vendor.example/licensing" || Text(c, "aud") != "talnozo-revit"
                || !Integer(c.GetProperty("max_devices"), out long max) || max != 2L) return null;
            string sub = Text(c, "sub"), dev = Text(c, "device_id"), inst = Text(c, "installation_id"), jti = Text(c, "jti");
            // The identifiers must be UUID-shaped and match the context ordinally.
            if (!ValidUuid(sub) || !ValidUuid(dev) || !ValidUuid(inst) || !ValidUuid(jti) || sub != context.UserId || dev != context.DeviceId || inst != context.InstallationId) return null;
            // Example: iat = nbf = 1000 allows exp from 1001 up to 605800. Outside historical
            // mode, exp must also exceed context.Now.
            if (!Integer(c.GetProperty("iat"), out long iat) || !Integer(c.GetProperty("nbf"), out long nbf) || !Integer(c.GetProperty("exp"), out long exp) || !Epoch(iat) || !Epoch(nbf) || !Epoch(exp) || nbf != iat || iat > context.Now + MaximumFutureIssueSkew || (!historicalOnly && exp <= context.Now) || exp <= iat || exp - iat > OfflineSeconds) return null;
            string kind = Text(c, "license_kind"); JsonElement trial = c.GetProperty("trial_expires_at"); long? expiry = null;
            // A trial lease must not outlast trial_expires_at. A permanent lease must carry an
            // explicit JSON null there.
            if (kind == "trial") { if (!Integer(trial, out long trialUnix) || !Epoch(trialUnix) || exp > trialUnix) return null; expiry = trialUnix; }
            else if (kind != "permanent" || trial.ValueKind != JsonValueKind.Null) return null;
            return new VerifiedLeaseV1(sub, dev, inst, jti, iat, exp, kind, expiry);
        }

        private static bool Epoch(long value)
        {
            return value > 0 && value <= MaximumSafeInteger;
        }

        /// <summary>
        /// 1.0 and 1e3 are accepted as 1 and 1000; 1.5 and values beyond 2^53−1 are refused.
        /// </summary>
        private static bool Integer(JsonElement value, out long result)
        {
            result = 0; double d;
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out d) || !RuntimeCompat.IsFinite(d) || Math.Abs(d) > MaximumSafeInteger || Math.Truncate(d) != d) return false;
            result = (long)d; return true;
        }
        private static string Text(JsonElement element, string name)
        {
            // Yields null for a missing or non-string value, so any equality test against it
            // fails.
            JsonElement value; return element.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
        private static bool ValidUuid(string value)
        {
            return value != null && Uuid.IsMatch(value);
        }
        private static bool ValidKid(string value)
        {
            // 1 to 64 characters from lowercase letters, digits and hyphen.
            return value != null && value.Length >= 1 && value.Length <= 64 && value.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-');
        }
        /// <summary>
        /// Example: 0xC3 gives 8 and 0x01 gives 1.
        /// </summary>
        private static int BitLength(byte value)
        {
            int bits = 0;
            while (value > 0) { bits++; value >>= 1; }
            return bits;
        }
        private static bool ExactNames(JsonElement root, string[] expected)
        {
            HashSet<string> names = new HashSet<string>(root.EnumerateObject().Select(p => p.Name), StringComparer.Ordinal);
            return names.Count == expected.Length && names.SetEquals(expected);
        }
        private static byte[] Decode(string encoded)
        {
            // Unpadded base64url only. A length of 4n+1 can never be valid, so it is refused
            // before conversion.
            if (string.IsNullOrEmpty(encoded) || encoded.Length % 4 == 1 || !encoded.All(ch => (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_')) throw new FormatException("Invalid base64url.");
            // Pads to a multiple of four; a length of 6 adds two '='.
            byte[] bytes = Convert.FromBase64String(encoded.Replace('-', '+').Replace('_', '/') + new string('=', (4 - (encoded.Length % 4)) % 4));
            // Re-encoding catches nonzero spare bits. "QR" decodes to the same byte as "QQ" but
            // does not round-trip, so it is refused.
            if (Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_') != encoded) throw new FormatException("Noncanonical base64url.");
            return bytes;
        }
        private static JsonDocument ObjectJson(byte[] bytes)
        {
            // Depth is limited to 16. On success the caller owns and must dispose the document; on
            // failure it is disposed here.
            JsonDocument document = JsonDocument.Parse(StrictUtf8.GetString(bytes), new JsonDocumentOptions { MaxDepth = 16 });
            try { if (document.RootElement.ValueKind != JsonValueKind.Object) throw new FormatException("Object required."); Unique(document.RootElement); return document; }
            catch { document.Dispose(); throw; }
        }
        private static void Unique(JsonElement element)
        {
            // Duplicate names are refused at every nesting level, including objects inside arrays.
            if (element.ValueKind == JsonValueKind.Object) { HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal); foreach (JsonProperty property in element.EnumerateObject()) { if (!seen.Add(property.Name)) throw new FormatException("Duplicate JSON name."); Unique(property.Value); } }
            else if (element.ValueKind == JsonValueKind.Array) foreach (JsonElement value in element.EnumerateArray()) Unique(value);
        }
    }
}
