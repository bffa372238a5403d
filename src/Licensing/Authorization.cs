namespace Talnozo.Licensing;

/// <summary>Operation scope. Disposal ends the operation.</summary>
public sealed class FeatureOperationPermit : IDisposable
{
    private readonly FeatureGateService issuer;
    private readonly HashSet<Feature> used = new();
    private bool disposed;
    internal FeatureOperationPermit(FeatureGateService issuer, Feature feature)
    {
        this.issuer = issuer;
        Feature = feature;
    }
    public Feature Feature { get; }
    internal void Consume(FeatureGateService service, Feature step)
    {
        // The lock on the used set also orders Consume against Dispose, so no step is admitted
        // after disposal completes.
        lock (used)
            if (disposed || !ReferenceEquals(service, issuer)
                || !(Feature == Feature.ImportFamily && step is Feature.ImportFamily or Feature.PlaceFamily)
                || !used.Add(step))
                throw new FeatureAccessDeniedException(step);
    }
    public void Dispose() { lock (used) disposed = true; }
}

/// <summary>Proof of server-verified account access.</summary>
public sealed class VerifiedFeatureAccess
{
    internal VerifiedFeatureAccess(VerifiedLeaseV1 lease, long sessionEnd, long verifiedAt)
    {
        Kind = lease.AccessState;
        // Access ends at whichever comes first, the lease expiry or the session end.
        ExpiresAt = Math.Min(lease.ExpiresAt, sessionEnd);
        VerifiedAt = verifiedAt;
        IssuedAt = lease.IssuedAt;
        TrialExpiresAt = lease.TrialExpiresAt;
        LeaseId = lease.LeaseId;
    }
    internal LicenseState Kind { get; }
    internal long ExpiresAt { get; }
    internal long VerifiedAt { get; }
    internal long IssuedAt { get; }
    internal long? TrialExpiresAt { get; }
    internal string LeaseId { get; }
    /// <summary>
    /// Keeps lease identifiers and timestamps out of logs and debugger displays.
    /// </summary>
    public override string ToString() => "VerifiedFeatureAccess [redacted]";
}

/// <summary>Enforcement boundary for feature entry points.</summary>
public sealed class FeatureGateService
{
    private readonly Func<long> utcSeconds;
    /// <summary>Enables client-side claim fencing. Disabled by default and intentionally not server authority.</summary>
    public bool EnforcementEnabled { get; }
    /// <summary>Current state from the injected UTC definition. Clock rollback is Unavailable in enforcement mode.</summary>
    public LicenseState State { get { lock (sync) return CurrentState(); } }
    /// <summary>True after observation moves backward in enforcement mode. Informational bypass state is preserved.</summary>
    public bool ClockUnavailable { get { lock (sync) { CurrentState(); return rollback; } } }
    private Snapshot snapshot = new(LicenseState.SignedOut);
    private long lastObserved;
    private bool rollback;
    private readonly object sync = new();
    private readonly FeatureGatePolicy policy;

    public FeatureGateService(bool enforcementEnabled = false, FeatureGatePolicy? policy = null,
        Func<long>? utcSeconds = null)
    { EnforcementEnabled = enforcementEnabled; this.policy = policy ?? new(); this.utcSeconds = utcSeconds ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds()); }

    /// <summary>Publish a state that the server authority has already classified.</summary>
    public void PublishVerifiedState(LicenseState state)
    {
        if (!Enum.IsDefined(typeof(LicenseState), state)) throw new ArgumentOutOfRangeException(nameof(state));
        lock (sync) snapshot = new(state);
    }

    /// <summary>Publish server-verified access and its independently observed clock/session/source.</summary>
    public void PublishVerifiedAccess(VerifiedFeatureAccess? access, LicenseState state)
    {
        if (!Enum.IsDefined(typeof(LicenseState), state)) throw new ArgumentOutOfRangeException(nameof(state));
        lock (sync)
        {
            // The verification time only ever raises the rollback baseline, so a later clock
            // reading earlier than any verification counts as rollback.
            if (access is not null) lastObserved = Math.Max(lastObserved, access.VerifiedAt);
            snapshot = new(state, access);
        }
    }

    private LicenseState CurrentState()
    {
        if (!EnforcementEnabled) return snapshot.State;
        long now = utcSeconds();
        // A zero or negative reading, or one earlier than anything seen before, latches rollback.
        // Nothing in this class clears it, so the state stays Unavailable for the life of the
        // instance.
        if (now <= 0 || now < lastObserved) rollback = true;
        lastObserved = Math.Max(lastObserved, now);
        if (rollback) return LicenseState.Unavailable;
        // States without an access grant pass through unchanged; only granting states need
        // evidence and an expiry check.
        if (snapshot.State is not (LicenseState.TrialActive or LicenseState.Permanent or LicenseState.OfflineValid)) return snapshot.State;
        // A granting state needs matching evidence. OfflineValid may sit on a lease of any kind,
        // but TrialActive or Permanent must match the lease's own kind.
        if (snapshot.Access is not { } access || (snapshot.State != LicenseState.OfflineValid && access.Kind != snapshot.State)) return LicenseState.Unavailable;
        // Expiry is inclusive: at now == ExpiresAt the state is already Expired.
        return now >= access.ExpiresAt ? LicenseState.Expired : snapshot.State;
    }

    public bool Allows(Feature feature)
    {
        lock (sync)
        {
            // Reading the state and asking the policy share one lock, so the answer rests on a
            // single clock observation.
            LicenseState fresh = CurrentState();
            return policy.Allows(feature, fresh, EnforcementEnabled);
        }
    }

    public FeatureOperationPermit BeginOperation(Feature feature)
        => Allows(feature) ? new(this, feature) : throw new FeatureAccessDeniedException(feature);
    public void ContinueOperation(FeatureOperationPermit permit, Feature step) => permit.Consume(this, step);

    private sealed record Snapshot(LicenseState State, VerifiedFeatureAccess? Access = null);
}

public sealed class FeatureAccessDeniedException : InvalidOperationException
{
    public FeatureAccessDeniedException(Feature feature) : base("An active TALNOZO license is required.") => Feature = feature;
    public Feature Feature { get; }
}
