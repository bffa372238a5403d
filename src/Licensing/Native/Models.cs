/*
 * Defines the native licensing client's models and the helpers that surround them.
 * NativeDiagnostics turns server error codes, outcomes and lease-verification failures into
 * NativeDiagnostic categories, and turns categories into string keys; NativeResult runs Classify
 * in its constructor, so every result carries a category. NativeSecrets builds secrets, version-4
 * UUIDs, SHA-256 digests and the session credential from an injectable INativeRandom, and
 * StoredSession and NativeSessionReconciliation rebuild that credential on every read. Most models
 * derive from RedactedModel, so ToString never prints their fields, and secret-bearing members
 * carry JsonIgnore so serialization skips them.
 */
using System;
using Talnozo.Compatibility;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Talnozo.Licensing.Native
{
    public static class NativeDiagnostics
    {
        /// <summary>
        /// Resolves the category in three steps. An undefined enum value becomes Response, and an
        /// explicit non-None value is returned unchanged. Otherwise the server code is matched
        /// first, and only an unknown or null code falls back to the outcome. For example, (Denied,
        /// "device_limit", None) gives DeviceLimit, while (Denied, "other", None) gives Denied.
        /// </summary>
        internal static NativeDiagnostic Classify(NativeOutcome outcome, string code, NativeDiagnostic supplied)
        {
            // Catches values cast from out-of-range integers, which would otherwise pass straight
            // through the next check.
            if (!Enum.IsDefined(typeof(NativeDiagnostic), supplied))
                return NativeDiagnostic.Response;
            if (supplied != NativeDiagnostic.None)
                return supplied;
            NativeDiagnostic category;
            switch (code)
            {
                case "device_limit":
                    category = NativeDiagnostic.DeviceLimit;
                    break;
                case "account_changed":
                case "owner_pilot_only":
                    category = NativeDiagnostic.AccountMismatch;
                    break;
                case "session_expired":
                case "trial_expired":
                case "expired_token":
                    category = NativeDiagnostic.Expired;
                    break;
                case "session_revoked":
                case "license_revoked":
                case "device_deactivated":
                    category = NativeDiagnostic.Revoked;
                    break;
                case "local_state_unavailable":
                    category = NativeDiagnostic.LocalState;
                    break;
                case "temporarily_unavailable":
                    category = NativeDiagnostic.ServerUnavailable;
                    break;
                case "rate_limited":
                case "retry_later":
                    category = NativeDiagnostic.RateLimited;
                    break;
                case "remote_unconfirmed":
                    category = NativeDiagnostic.RemoteUnconfirmed;
                    break;
                // A null code also lands here, because switching on a null string matches no case
                // label.
                default:
                    switch (outcome)
                    {
                        case NativeOutcome.ProtocolError:
                            category = NativeDiagnostic.Response;
                            break;
                        case NativeOutcome.Unavailable:
                            category = NativeDiagnostic.Network;
                            break;
                        case NativeOutcome.Denied:
                            category = NativeDiagnostic.Denied;
                            break;
                        case NativeOutcome.Expired:
                            category = NativeDiagnostic.Expired;
                            break;
                        case NativeOutcome.ReconciliationRequired:
                            category = NativeDiagnostic.RemoteUnconfirmed;
                            break;
                        // Outcomes with no failure meaning give None, which DetailKey turns into
                        // an empty string.
                        default:
                            category = NativeDiagnostic.None;
                            break;
                    }
                    break;
            }
            return category;
        }

        /// <summary>
        /// Groups the lease proof failures into four proof categories. Any failure not listed,
        /// including values outside the enum, is reported as Response.
        /// </summary>
        internal static NativeDiagnostic Verification(LeaseVerificationFailure failure)
        {
            NativeDiagnostic category;
            switch (failure)
            {
                case LeaseVerificationFailure.Signature:
                    category = NativeDiagnostic.ProofSignature;
                    break;
                case LeaseVerificationFailure.Key:
                case LeaseVerificationFailure.UnknownKey:
                    category = NativeDiagnostic.ProofKey;
                    break;
                case LeaseVerificationFailure.Claims:
                case LeaseVerificationFailure.Payload:
                    category = NativeDiagnostic.ProofClaims;
                    break;
                case LeaseVerificationFailure.Encoding:
                case LeaseVerificationFailure.Envelope:
                case LeaseVerificationFailure.Header:
                    category = NativeDiagnostic.ProofFormat;
                    break;
                default:
                    category = NativeDiagnostic.Response;
                    break;
            }
            return category;
        }

        /// <summary>
        /// None gives string.Empty. Any value without a case, such as an undefined cast integer,
        /// gives "AccountTryAgain", so a non-None category always yields a non-empty key.
        /// </summary>
        public static string DetailKey(NativeDiagnostic diagnostic)
        {
            string key;
            switch (diagnostic)
            {
                case NativeDiagnostic.Network:
                    key = "AccountErrorNetwork";
                    break;
                case NativeDiagnostic.Response:
                    key = "AccountErrorResponse";
                    break;
                case NativeDiagnostic.ReceiptBinding:
                    key = "AccountErrorBinding";
                    break;
                case NativeDiagnostic.ProofFormat:
                    key = "AccountErrorProofFormat";
                    break;
                case NativeDiagnostic.ProofKey:
                    key = "AccountErrorProofKey";
                    break;
                case NativeDiagnostic.ProofSignature:
                    key = "AccountErrorSignature";
                    break;
                case NativeDiagnostic.ProofClaims:
                    key = "AccountErrorClaims";
                    break;
                case NativeDiagnostic.DeviceLimit:
                    key = "AccountErrorDeviceLimit";
                    break;
                case NativeDiagnostic.AccountMismatch:
                    key = "AccountErrorAccount";
                    break;
                case NativeDiagnostic.Expired:
                    key = "AccountErrorExpired";
                    break;
                case NativeDiagnostic.Revoked:
                    key = "AccountErrorRevoked";
                    break;
                case NativeDiagnostic.LocalState:
                    key = "AccountErrorLocalState";
                    break;
                case NativeDiagnostic.ServerUnavailable:
                    key = "AccountErrorServer";
                    break;
                case NativeDiagnostic.RateLimited:
                    key = "AccountErrorRateLimit";
                    break;
                case NativeDiagnostic.RemoteUnconfirmed:
                    key = "AccountRemoteUnconfirmed";
                    break;
                case NativeDiagnostic.Denied:
                    key = "AccountErrorDenied";
                    break;
                case NativeDiagnostic.None:
                    key = string.Empty;
                    break;
                default:
                    key = "AccountTryAgain";
                    break;
            }
            return key;
        }

        /// <summary>
        /// Accepts a key only if DetailKey would produce it for some non-None value, or if it is
        /// one of the two literals. None is skipped, so the empty string returns false. Every call
        /// enumerates all enum values and runs DetailKey on each one.
        /// </summary>
        public static bool IsDetailKey(string key)
        {
            return key == "AccountTryAgain" || key == "AccountRemoteUnconfirmed" || Enum.GetValues(typeof(NativeDiagnostic)).Cast<NativeDiagnostic>().Any(value => value != NativeDiagnostic.None && DetailKey(value) == key);
        }
    }

    /// <summary>
    /// Describes one local state-store check as plain values, which are rendered for logs through
    /// SafeText.
    /// </summary>
    public sealed record NativeLocalDiagnostic
    {
        public NativeLocalCheck Check { get; init; }
        public NativeDiagnostic Category { get; init; }
        public NativeAccountMode Mode { get; init; }
        public string EffectiveRoot { get; init; } = string.Empty;
        public bool? FilePresent { get; init; }
        public long? FileLength { get; init; }
        public DateTime? LastWriteUtc { get; init; }
        public long? ClientUtcSeconds { get; init; }
        public long? StateLastSeenUtc { get; init; }
        public NativeStoreObservation HistoricalRead { get; init; }

        /// <summary>
        /// Rejects relative paths, normalizes the root with GetFullPath, then appends two fixed
        /// segments; for example, "C:\Data" becomes "C:\Data\TALNOZO-Account\revit2026-v1".
        /// </summary>
        public static string OrdinaryRoot(string localApplicationData)
        {
            if (!RuntimeCompat.IsPathFullyQualified(localApplicationData))
                throw new ArgumentException("Absolute local application data root required.");
            return System.IO.Path.Combine(System.IO.Path.GetFullPath(localApplicationData), "TALNOZO-Account", "revit2026-v1");
        }

        /// <summary>
        /// Keeps at most 512 characters of the root and replaces each control character with '?',
        /// so the root cannot break the log line onto several lines. Null nullable values print as
        /// empty text, the timestamp uses round-trip "O" format, and the nested store observation
        /// is appended only when present.
        /// </summary>
        public string SafeText
        { get {
            return $"TALNOZO local: {Mode}/{Check}/{Category}; root={new string(EffectiveRoot.Take(512).Select(c => char.IsControl(c) ? '?' : c).ToArray())}; exists={FilePresent}; bytes={FileLength}; modified={LastWriteUtc:O}; now={ClientUtcSeconds}; seen={StateLastSeenUtc}" + (HistoricalRead == null ? string.Empty : "; historicalRead=[" + HistoricalRead.SafeText + "]");
        } }

        public override string ToString() { return SafeText; }
    }
    /// <summary>
    /// ToString returns only the diagnostic text, so the base exception message and stack trace
    /// stay out of the string form.
    /// </summary>
    public sealed class NativeLocalDiagnosticException : NativeProtocolException
    {
        public NativeLocalDiagnosticException(NativeLocalDiagnostic diagnostic) { Diagnostic = diagnostic; }
        public NativeLocalDiagnostic Diagnostic { get; }
        public override string ToString() { return Diagnostic.SafeText; }
    }

    /// <summary>
    /// ToString is sealed, so no subclass can override it to print its fields; a PendingPairing
    /// instance always renders as "PendingPairing [redacted]".
    /// </summary>
    public abstract class RedactedModel
    {
        public sealed override string ToString() { return GetType().Name + " [redacted]"; }
    }

    /// <summary>
    /// UserCode is excluded from JSON, and VerificationUri is read from NativeWire.ConnectUri on
    /// each access rather than stored.
    /// </summary>
    public sealed class PairStartReceipt : RedactedModel
    {
        [JsonIgnore] public string UserCode { get; init; } = string.Empty;
        public string VerificationUri => NativeWire.ConnectUri;
        public required string FlowId { get; init; }
        public required string SessionId { get; init; }
        public bool BrowserMode { get; init; }
        public required long ExpiresAt { get; init; }
    }
    /// <summary>
    /// Backs INativeRandom with RuntimeCompat.FillRandom. Behind the interface, NativeSecrets can
    /// be driven by any byte source.
    /// </summary>
    public sealed class CryptoNativeRandom : INativeRandom
    {
        public void Fill(Span<byte> bytes)
        {
            RuntimeCompat.FillRandom(bytes);
        }
    }

    /// <summary>
    /// Task.Delay ends the wait early with a cancelled task when the token fires.
    /// </summary>
    public sealed class SystemNativeDelay : INativeDelay
    {
        public Task WaitAsync(TimeSpan duration, CancellationToken cancellation)
        {
            return Task.Delay(duration, cancellation);
        }
    }

    public static class NativeSecrets
    {
        /// <summary>
        /// Produces unpadded base64url by trimming '=' and swapping '+' and '/' for '-' and '_'.
        /// For example, 32 bytes encode to 44 characters with one '=', which leaves 43.
        /// </summary>
        public static string Base64Url(ReadOnlySpan<byte> value)
        {
            return Convert.ToBase64String(value.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Draws 32 random bytes (256 bits) on the stack and returns them as a 43-character
        /// base64url string.
        /// </summary>
        public static string NewSecret(INativeRandom random)
        {
            Span<byte> bytes = stackalloc byte[32];
            random.Fill(bytes);
            return Base64Url(bytes);
        }

        /// <summary>
        /// Forces the version nibble of byte 6 to 4 and the top two bits of byte 8 to binary 10. It
        /// then splits the 32 hex characters 8-4-4-4-12, giving lowercase text of the form
        /// xxxxxxxx-xxxx-4xxx-yxxx-xxxxxxxxxxxx.
        /// </summary>
        public static string NewUuid(INativeRandom random)
        {
            Span<byte> bytes = stackalloc byte[16];
            random.Fill(bytes);
            bytes[6] = (byte)((bytes[6] & 0x0F) | 0x40);
            bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
            var hex = RuntimeCompat.Hex(bytes).ToLowerInvariant();
            return hex.Substring(0, 8) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4) + "-" + hex.Substring(16, 4) + "-" + hex.Substring(20);
        }

        /// <summary>
        /// Validates the verifier through NativeWire.Secret first, then hashes it with no prefix.
        /// The result is base64url of SHA-256 over the ASCII verifier.
        /// </summary>
        public static string Challenge(string verifier)
        {
            NativeWire.Secret(verifier);
            return Hash(verifier);
        }
        /// <summary>
        /// Each digest uses its own prefix, so the same input hashed as a state, as a credential
        /// secret or as a verifier yields three different digests.
        /// </summary>
        public static string StateDigest(string state) { NativeWire.Secret(state); return Hash("talnozo-pair-state-v1:" + state); }
        public static string CredentialDigest(string secret) { NativeWire.Secret(secret); return Hash("talnozo-plugin-credential-v1:" + secret); }
        /// <summary>
        /// Hashes the ASCII bytes of the value. The public callers above pass their input through
        /// NativeWire checks before reaching this point.
        /// </summary>
        private static string Hash(string value)
        {
            return Base64Url(RuntimeCompat.Sha256(Encoding.ASCII.GetBytes(value)));
        }

        /// <summary>
        /// Both parts are checked before joining, so the '.'-separated credential
        /// "talnozo_ps1.&lt;session&gt;.&lt;secret&gt;" always splits back into exactly these
        /// parts.
        /// </summary>
        public static string Credential(string sessionId, string secret)
        {
            NativeWire.Uuid(sessionId);
            NativeWire.Secret(secret);
            return "talnozo_ps1." + sessionId + "." + secret;
        }
    }

    /// <summary>
    /// Holds the license state string and the optional trial start and expiry as numeric
    /// timestamps.
    /// </summary>
    public sealed class LicenseSnapshot : RedactedModel
    {
        public required string State { get; init; }
        public long? TrialStartedAt { get; init; }
        public long? TrialExpiresAt { get; init; }
    }

    /// <summary>
    /// DeviceId and License are settable after construction. License starts as null despite its
    /// non-nullable type, so code must assign it before reading it.
    /// </summary>
    public sealed class SessionReceipt : RedactedModel
    {
        public required string SessionId { get; init; }
        public required string UserId { get; init; }
        public required string InstallationId { get; init; }
        public string? DeviceId { get; set; }
        public required long CreatedAt { get; init; }
        public required long ExpiresAt { get; init; }
        public LicenseSnapshot License { get; set; } = null!;
        public bool Repeated { get; init; }
    }

    /// <summary>
    /// The lease token is required but excluded from JSON, so a serialized receipt keeps only
    /// identifiers, server time and license data.
    /// </summary>
    public sealed class LeaseReceipt : RedactedModel
    {
        public required string RequestId { get; init; }
        public required string SessionId { get; init; }
        public required string UserId { get; init; }
        public required string InstallationId { get; init; }
        public required string DeviceId { get; init; }
        public required long ServerTime { get; init; }
        public required LicenseSnapshot License { get; init; }
        [JsonIgnore] public required string Lease { get; init; }
        public required bool Repeated { get; init; }
    }

    /// <summary>
    /// Verifier, State and Secret are excluded from JSON, so only the receipt, deadline and last
    /// poll time are serialized. LastPollAt is the only settable member.
    /// </summary>
    public sealed class PendingPairing : RedactedModel
    {
        public required PairStartReceipt Receipt { get; init; }
        [JsonIgnore] public required string Verifier { get; init; }
        [JsonIgnore] public required string State { get; init; }
        [JsonIgnore] public required string Secret { get; init; }
        public required long LocalDeadline { get; init; }
        public required long LastPollAt { get; set; }
    }

    /// <summary>
    /// Credential is rebuilt from the receipt's session id and the secret on every read, so the
    /// checks in NativeSecrets.Credential run each time it is read.
    /// </summary>
    public sealed class StoredSession : RedactedModel, IInstallationSession
    {
        public required SessionReceipt Receipt { get; init; }
        [JsonIgnore] public required string Secret { get; init; }
        [JsonIgnore] public string Credential => NativeSecrets.Credential(Receipt.SessionId, Secret);
    }

    /// <summary>
    /// Records a lease action by name together with its request id.
    /// </summary>
    public sealed class PendingLeaseOperation : RedactedModel
    {
        public required string Action { get; init; }
        public required string RequestId { get; init; }
    }

    /// <summary>
    /// Composes its credential the same way as StoredSession, but from a bare session id.
    /// ExpectedUserId is optional.
    /// </summary>
    public sealed class NativeSessionReconciliation : RedactedModel
    {
        public required string SessionId { get; init; }
        [JsonIgnore] public required string Secret { get; init; }
        [JsonIgnore] public string Credential => NativeSecrets.Credential(SessionId, Secret);
        public string? ExpectedUserId { get; init; }
    }

    /// <summary>
    /// Records which session, user and installation were confirmed, and at what time.
    /// </summary>
    public sealed class RuntimeIdentityBinding : RedactedModel
    {
        public required string SessionId { get; init; }
        public required string UserId { get; init; }
        public required string InstallationId { get; init; }
        public required long ConfirmedAt { get; init; }
    }

    /// <summary>
    /// LastSeenUtc and RetryNotBefore are serialized, while CachedLease, Reconciliation,
    /// StartAttempt and RuntimeIdentity are ignored by System.Text.Json. The nested StoredSession
    /// and PendingPairing also drop their secrets.
    /// </summary>
    public sealed class NativeStoredState : RedactedModel
    { public required string InstallationId { get; init; }
        public required long LastSeenUtc { get; set; }
        public PendingPairing? Pending { get; set; }
        public StoredSession? Session { get; set; }
        public PendingLeaseOperation? Operation { get; set; }
        [JsonIgnore] public string? CachedLease { get; set; }
        public long? RetryNotBefore { get; set; }
        [JsonIgnore] public NativeSessionReconciliation? Reconciliation { get; set; }
        [JsonIgnore] public NativeStartAttempt StartAttempt { get; set; }
        [JsonIgnore] public RuntimeIdentityBinding RuntimeIdentity { get; set; }
        public bool Quarantined { get; set; }
    }

    /// <summary>
    /// LocalDiagnostic and LatestObservation have default bodies, returning an empty diagnostic and
    /// null, so an implementation only has to supply the four other members.
    /// </summary>
    public interface INativeStateStore
    {
        IDisposable TryEnterOperation();
        Task<NativeStoredState?> LoadAsync(CancellationToken cancellation);
        Task CreateAsync(NativeStoredState state, CancellationToken cancellation);
        Task SaveAsync(NativeStoredState state, CancellationToken cancellation);
        NativeLocalDiagnostic LocalDiagnostic => new();
        NativeStoreObservation LatestObservation => null;
    }
    /// <summary>
    /// All three secrets are excluded from JSON; only StartedAt is serialized.
    /// </summary>
    public sealed class NativeStartAttempt : RedactedModel
    {
        [JsonIgnore] public required string Verifier { get; init; }
        [JsonIgnore] public required string State { get; init; }
        [JsonIgnore] public required string Secret { get; init; }
        public required long StartedAt { get; init; }
    }

    /// <summary>
    /// The credential defaults to null and is internal. Because ToString is redacted, neither the
    /// credential nor the body appears in the string form.
    /// </summary>
    public sealed class NativeRequest : RedactedModel
    {
        public NativeRequest(NativeRoute route, byte[] body, string credential = null)
        {
            Route = route;
            Body = body;
            Credential = credential;
        }
        public NativeRoute Route { get; }
        [JsonIgnore] public byte[] Body { get; }
        internal string Credential { get; }
    }
    /// <summary>
    /// Body defaults to an empty array instead of null; the two failure flags default to false.
    /// </summary>
    public sealed class NativeReply : RedactedModel
    {
        [JsonIgnore] public byte[] Body { get; init; } = System.Array.Empty<byte>();
        public int? Status { get; init; }
        public string? RetryAfter { get; init; }
        public bool NetworkFailure { get; init; }
        public bool ProtocolFailure { get; init; }
    }

    /// <summary>
    /// Pairs an error code with an optional retry delay given as a number.
    /// </summary>
    public sealed class NativeApiError : RedactedModel
    {
        public NativeApiError(string code, long? retryAfter) { Code = code; RetryAfter = retryAfter; }
        public string Code { get; }
        public long? RetryAfter { get; }
    }

    /// <summary>
    /// Always carries the same fixed message, whatever the cause.
    /// </summary>
    public class NativeProtocolException : Exception
    {
        public NativeProtocolException() : base("Invalid native protocol response.") { }
    }

    public sealed class NativeResult : RedactedModel
    {
        /// <summary>
        /// Diagnostic is derived, not stored as passed; for example, new
        /// NativeResult(NativeOutcome.Denied, "rate_limited") gets RateLimited.
        /// </summary>
        public NativeResult(NativeOutcome outcome, string? error = null, bool? remoteRevocationConfirmed = null, bool? localStateCleared = null, NativeDiagnostic diagnostic = NativeDiagnostic.None) { Outcome = outcome; Error = error; RemoteRevocationConfirmed = remoteRevocationConfirmed; LocalStateCleared = localStateCleared; Diagnostic = NativeDiagnostics.Classify(outcome, error, diagnostic); }
        public NativeOutcome Outcome { get; }
        public string? Error { get; }
        public bool? RemoteRevocationConfirmed { get; }
        public bool? LocalStateCleared { get; }
        public NativeDiagnostic Diagnostic { get; }
    }

    /// <summary>
    /// Both ids are stored exactly as returned by NativeWire.Uuid, so a malformed owner user id or
    /// device id fails at construction.
    /// </summary>
    public sealed class OwnDeviceDeactivation : RedactedModel
    {
        public OwnDeviceDeactivation(SessionReceipt owner, string deviceId)
        {
            ExpectedUserId = NativeWire.Uuid(owner.UserId);
            DeviceId = NativeWire.Uuid(deviceId);
        }

        public string ExpectedUserId { get; }
        public string DeviceId { get; }
    }

    /// <summary>
    /// Both Affects properties are constant false, and only the owner's user id is captured.
    /// </summary>
    public sealed class RevokeAllPluginSessions : RedactedModel
    {
        public RevokeAllPluginSessions(SessionReceipt owner)
        {
            ExpectedUserId = NativeWire.Uuid(owner.UserId);
        }

        public string ExpectedUserId { get; }
        public bool AffectsBrowserSessions => false;
        public bool AffectsAccountOrLicense => false;
    }

    /// <summary>
    /// Every member is excluded from JSON and ToString is redacted, so neither route exposes the
    /// email or the ids.
    /// </summary>
    public sealed class NativeAccountIdentity : RedactedModel
    {
        [JsonIgnore] public required string SessionId { get; init; }
        [JsonIgnore] public required string UserId { get; init; }
        [JsonIgnore] public required string InstallationId { get; init; }
        [JsonIgnore] public required string Email { get; init; }
    }
}
