/*
 * Defines immutable records for a public RSA signing key in JWK form, the identity and clock a
 * lease is checked against, and the accepted shape of a version-1 lease. The key and context
 * records use init properties with hand-written constructors and Deconstruct methods, so they can
 * be built positionally and taken apart in tuple-style patterns. VerifiedLeaseV1 fixes its
 * version, issuer, audience and device cap as computed constants and can only be constructed
 * inside its own assembly.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Talnozo.Licensing
{
    public sealed record PublicRsaJwk
    {
        public PublicRsaJwk(string Kty, string Alg, string Use, string Kid, string N, string E)
        {
            this.Kty = Kty;
            this.Alg = Alg;
            this.Use = Use;
            this.Kid = Kid;
            this.N = N;
            this.E = E;
        }

        public string Kty { get; init; }

        public string Alg { get; init; }

        public string Use { get; init; }

        public string Kid { get; init; }

        public string N { get; init; }

        public string E { get; init; }

        public void Deconstruct(out string Kty, out string Alg, out string Use, out string Kid, out string N, out string E)
        {
            Kty = this.Kty;
            Alg = this.Alg;
            Use = this.Use;
            Kid = this.Kid;
            N = this.N;
            E = this.E;
        }
    }

    public sealed record LeaseValidationContext
    {
        public LeaseValidationContext(long Now, string UserId, string DeviceId, string InstallationId)
        {
            this.Now = Now;
            this.UserId = UserId;
            this.DeviceId = DeviceId;
            this.InstallationId = InstallationId;
        }

        public long Now { get; init; }

        public string UserId { get; init; }

        public string DeviceId { get; init; }

        public string InstallationId { get; init; }

        public void Deconstruct(out long Now, out string UserId, out string DeviceId, out string InstallationId)
        {
            Now = this.Now;
            UserId = this.UserId;
            DeviceId = this.DeviceId;
            InstallationId = this.InstallationId;
        }
    }

    public sealed record VerifiedLeaseV1
    {
        public int Version => 1;

        public string Issuer => "https://talnozo.example/licensing";

        public string Audience => "talnozo-revit";

        public string UserId { get; }

        public string DeviceId { get; }

        public string InstallationId { get; }

        public string LeaseId { get; }

        public long IssuedAt { get; }
        /// <summary>
        /// Not-before is not stored separately: a lease counts as valid from exactly its issue
        /// time.
        /// </summary>
        public long NotBefore => IssuedAt;
        public long ExpiresAt { get; }
        public string LicenseKind { get; }
        /// <summary>
        /// Null when no trial end was supplied; the constructor does not tie its presence to
        /// LicenseKind.
        /// </summary>
        public long? TrialExpiresAt { get; }
        public int MaxDevices => 2;
        /// <summary>
        /// Only the exact, case-sensitive kind "trial" maps to TrialActive; any other value,
        /// including null, yields Permanent.
        /// </summary>
        public LicenseState AccessState => LicenseKind == "trial" ? LicenseState.TrialActive : LicenseState.Permanent;

        /// <summary>
        /// Internal, so instances can only be created from within this assembly; values are stored
        /// as given, with no checks here.
        /// </summary>
        internal VerifiedLeaseV1(
            string userId,
            string deviceId,
            string installationId,
            string leaseId,
            long issuedAt,
            long expiresAt,
            string licenseKind,
            long? trialExpiresAt)
        {
            UserId          = userId;
            DeviceId        = deviceId;
            InstallationId  = installationId;
            LeaseId         = leaseId;
            IssuedAt        = issuedAt;
            ExpiresAt       = expiresAt;
            LicenseKind     = licenseKind;
            TrialExpiresAt  = trialExpiresAt;
        }
    }
}
