/*
 * Licensing types for account-based activation and trial timing. An activation operation forwards
 * one installation session and one fixed operation id to an adapter, while the placeholder adapter
 * fails every call. The verified licence and trial-expiration snapshots each keep their own clock:
 * the later of two server-supplied times, plus monotonic seconds elapsed since construction. That
 * clock turns expiry timestamps, in seconds, into day counts or an expired flag. The feature gate
 * decides from a licence state whether premium features may run.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Talnozo.Licensing;

public readonly record struct LicenseOperationId(Guid Value)
{
    public static LicenseOperationId Create() => new(Guid.NewGuid());
}

public sealed class ActivationOperation
{
    private readonly IActivationAdapter adapter;
    private readonly IInstallationSession session;

    public ActivationOperation(IActivationAdapter adapter, IInstallationSession session)
    {
        this.adapter = adapter;
        this.session = session;
        Id = LicenseOperationId.Create();
    }

    public LicenseOperationId Id { get; }

    /// <summary>
    /// Every call on one instance reuses the Id fixed in the constructor, so retries reach the
    /// adapter with the same operation id.
    /// </summary>
    public Task<ReadOnlyMemory<byte>> ExecuteAsync(CancellationToken cancellation) => adapter.ActivateAsync(session, Id, cancellation);
}

public sealed class UnavailableAccountAdapter : IBrowserPairingAdapter, IActivationAdapter, IEntitlementRefreshAdapter,
    IActivationRevocationAdapter, IEntitlementVerificationAdapter
{
    /// <summary>
    /// Returns a faulted task instead of throwing, so the NotSupportedException surfaces only when
    /// the caller awaits.
    /// </summary>
    private static Task<T> Missing<T>() => Task.FromException<T>(new NotSupportedException("Account backend is not connected."));

    public Task<IPairingAttempt> StartAsync(CancellationToken cancellation) => Missing<IPairingAttempt>();
    public Task<ReadOnlyMemory<byte>> ActivateAsync(IInstallationSession session, LicenseOperationId operationId, CancellationToken cancellation) => Missing<ReadOnlyMemory<byte>>();
    public Task<ReadOnlyMemory<byte>> RefreshAsync(IInstallationSession session, CancellationToken cancellation) => Missing<ReadOnlyMemory<byte>>();
    public Task RevokeAsync(IInstallationSession session, LicenseOperationId operationId, CancellationToken cancellation) => Missing<bool>();
    public Task<LicenseState> VerifyAsync(ReadOnlyMemory<byte> envelope, CancellationToken cancellation) => Missing<LicenseState>();
}

public sealed record AccountTimeValue(AccountTimeKind Kind, int Days = 0)
{
    /// <summary>
    /// Times are in seconds, with 86400 per day. With now 0, end 90000 gives Days 2 (1.04 rounded
    /// up), end 3600 gives LessThanDay with Days 1, end 0 gives Expired, and a null end gives None.
    /// The checked cast throws on a day count beyond int.
    /// </summary>
    internal static AccountTimeValue Until(long? end, long now)
    {
        if (end is null) return new AccountTimeValue(AccountTimeKind.None);
        var delta = end.Value - now;
        if (delta <= 0) return new AccountTimeValue(AccountTimeKind.Expired);
        return delta >= 86400 ? new AccountTimeValue(AccountTimeKind.Days, checked((int)Math.Ceiling(delta / 86400.0))) : new AccountTimeValue(AccountTimeKind.LessThanDay, 1);
    }
}

public sealed record AccountTimeFrame(AccountTimeValue Trial, AccountTimeValue OfflineProof);

public sealed class VerifiedAccountLicense
{
    private readonly TimeProvider time;
    private readonly long timestamp;
    private readonly long anchor;

    /// <summary>
    /// The timestamp is taken at construction, so Evaluate measures elapsed time from here rather
    /// than reading the wall clock.
    /// </summary>
    internal VerifiedAccountLicense(VerifiedFeatureAccess access, TimeProvider? time = null)
    {
        this.time = time ?? TimeProvider.System;
        timestamp = this.time.GetTimestamp();
        anchor = Math.Max(access.VerifiedAt, access.IssuedAt);
        Kind = access.Kind;
        TrialExpiresAt = access.TrialExpiresAt;
        ProofExpiresAt = access.ExpiresAt;
        LeaseId = access.LeaseId;
    }

    public LicenseState Kind { get; }
    public long? TrialExpiresAt { get; }
    public long ProofExpiresAt { get; }
    internal string LeaseId { get; }

    public AccountTimeFrame Evaluate()
    {
        // Negative elapsed time counts as zero, and the cast drops fractions; an anchor of
        // 1,000,000 with 90.7 seconds elapsed gives 1,000,090.
        var now = checked(anchor + (long)Math.Max(0, time.GetElapsedTime(timestamp).TotalSeconds));
        return new AccountTimeFrame(AccountTimeValue.Until(TrialExpiresAt, now), AccountTimeValue.Until(ProofExpiresAt, now));
    }

    /// <summary>
    /// Keeps the lease id and expiry values out of logs and debugger displays.
    /// </summary>
    public override string ToString() => "VerifiedAccountLicense [redacted]";
}

internal sealed class AuthenticatedTrialHistory
{
    /// <summary>
    /// The null-forgiving .Value throws InvalidOperationException when the lease carries no trial
    /// expiry.
    /// </summary>
    public AuthenticatedTrialHistory(VerifiedLeaseV1 authenticated, long observedAt)
    {
        IssuedAt = authenticated.IssuedAt;
        ProofExpiresAt = authenticated.ExpiresAt;
        TrialExpiresAt = authenticated.TrialExpiresAt!.Value;
        StatementId = authenticated.LeaseId;
        ObservedAt = observedAt;
    }
    internal long IssuedAt { get; }
    internal long ProofExpiresAt { get; }
    internal long TrialExpiresAt { get; }
    internal string StatementId { get; }
    internal long ObservedAt { get; }
}
public sealed class VerifiedTrialExpiration
{
    private readonly TimeProvider time;
    private readonly long anchor;
    private readonly long timestamp;
    private readonly long sessionExpiresAt;
    internal VerifiedTrialExpiration(AuthenticatedTrialHistory history, long sessionExpiresAt, TimeProvider? time = null)
    {
        this.time = time ?? TimeProvider.System;
        timestamp = this.time.GetTimestamp();
        anchor = Math.Max(history.ObservedAt, history.IssuedAt);
        TrialExpiresAt = history.TrialExpiresAt;
        StatementId = history.StatementId;
        this.sessionExpiresAt = sessionExpiresAt;
    }
    public long TrialExpiresAt { get; }
    internal string StatementId { get; }
    /// <summary>
    /// Returns the anchor, which is IssuedAt whenever that is later than the recorded observation
    /// time.
    /// </summary>
    internal long ObservedAt => anchor;
    internal bool SessionCurrentAt(long now) => now < sessionExpiresAt;
    private long TrustedNow => checked(anchor + (long)Math.Max(0, time.GetElapsedTime(timestamp).TotalSeconds));
    /// <summary>
    /// True only while the trusted time lies in [TrialExpiresAt, sessionExpiresAt); with a trial
    /// end of 100 and a session end of 200, time 150 gives true and time 250 gives false again.
    /// </summary>
    public bool IsExpired
    {
        get
        {
            var now = TrustedNow;
            return now >= TrialExpiresAt && now < sessionExpiresAt;
        }
    }
    public override string ToString() => "VerifiedTrialExpiration [non-grant, redacted]";
}

public sealed class FeatureGatePolicy
{
    private static readonly HashSet<Feature> premium = new()
    {
        Feature.ImportFamily,
        Feature.PrepareTypes,
        Feature.PlaceFamily,
        Feature.EditMaterial,
        Feature.SaveMaterial,
        Feature.Paint,
        Feature.RemovePaint,
        Feature.Eyedropper,
        Feature.PremiumColors
    };

    public bool Allows(Feature feature, LicenseState state, bool enforcementEnabled)
    {
        // Values cast from out-of-range integers are refused even with enforcement off.
        if (!Enum.IsDefined(feature) || !Enum.IsDefined(state)) return false;
        // With enforcement off, or for a non-premium feature, every defined state passes; premium
        // features need TrialActive, Permanent or OfflineValid.
        return !enforcementEnabled || !premium.Contains(feature) || state is LicenseState.TrialActive or LicenseState.Permanent or LicenseState.OfflineValid;
    }
}
