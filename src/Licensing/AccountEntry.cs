/*
 * Picks the account panel's startup entry mode and whether content is blocked or read-only.
 * AccountEntryPolicy.Evaluate bumps a generation counter and publishes trusted verified access
 * into an enforcing FeatureGateService. It returns an AccountEntryDecision whose Mode re-runs
 * captured callbacks on every read, so a Licensed decision from an older evaluation reads as
 * RetainedReadOnly once a newer one runs. AccountForegroundReturn reports the edge where the
 * process comes back to the front, so the caller can evaluate again.
 */
namespace Talnozo.Licensing;

using Talnozo.Licensing.Native;

/// <summary>Fail-closed entry-selection state for one account evidence generation.</summary>
public sealed class AccountEntryDecision
{
    private readonly AccountEntryMode initialMode;
    private readonly Func<bool>? licenseCurrent;
    private readonly Func<bool>? trialEnded;
    internal AccountEntryDecision(AccountEntryMode mode, Func<bool>? licenseCurrent = null,
        Func<bool>? trialEnded = null)
    { initialMode = mode; this.licenseCurrent = licenseCurrent; this.trialEnded = trialEnded; }
    public AccountEntryMode Mode
    {
        get
        {
            // A finished trial outranks every other mode and is checked on each read, not fixed at
            // construction.
            if (trialEnded?.Invoke() == true) return AccountEntryMode.TrialEnded;
            // A Licensed decision with no current-license callback, or whose callback now returns
            // false, reads as RetainedReadOnly.
            return initialMode == AccountEntryMode.Licensed && licenseCurrent?.Invoke() != true
                ? AccountEntryMode.RetainedReadOnly : initialMode;
        }
    }
    public bool BlocksContent => Mode is AccountEntryMode.Loading or AccountEntryMode.SignIn
        or AccountEntryMode.Pairing or AccountEntryMode.Verifying or AccountEntryMode.TrialEnded;
    public bool IsReadOnly => Mode == AccountEntryMode.RetainedReadOnly;
    /// <summary>
    /// Licensed maps to OfflineValid and every other non-blocking mode to Expired, with enforcement
    /// always on. Read-only modes therefore get only what the policy allows for an expired license.
    /// </summary>
    public bool Allows(Feature feature)
        => !BlocksContent && new FeatureGatePolicy().Allows(feature,
            Mode == AccountEntryMode.Licensed ? LicenseState.OfflineValid : LicenseState.Expired, true);
}

/// <summary>Serialized startup gate. Only one state wins; retained access never becomes signed out.</summary>
public sealed class AccountEntryPolicy
{
    private readonly FeatureGateService evidence;
    private long generation;
    private readonly bool blockExpiredTrial;
    private readonly Func<long> now;

    public AccountEntryPolicy(Func<long>? utcSeconds = null, bool blockExpiredTrial = false)
    {
        now = utcSeconds ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        evidence = new FeatureGateService(true, null, now);
        this.blockExpiredTrial = blockExpiredTrial;
    }

    public AccountEntryDecision Evaluate(AccountPanelView view, bool localLoaded)
    {
        // The generation is bumped before any return, including Loading, so callbacks from earlier
        // decisions stop reporting a current license or an expired trial.
        long currentGeneration = ++generation;
        if (!localLoaded) return new(AccountEntryMode.Loading);
        AccountLocalSnapshot local = view.Local;
        bool authTrusted = local.HasSession && local.IsOwner && !local.SessionExpired && !local.RecoveryOnly
            && view.State is not (AccountUiState.Expired or AccountUiState.TrialUnavailable
                or AccountUiState.ProfileFailed or AccountUiState.Error);
        // Untrusted sessions publish no access and the SignedOut state, so they can never reach
        // Licensed.
        VerifiedFeatureAccess? access = authTrusted ? local.VerifiedAccess : null;
        evidence.PublishVerifiedAccess(access, access is null ? LicenseState.SignedOut : access.Kind);
        // The captured callback rereads evidence.State. With enforcement on, that state turns
        // Expired once the clock passes the lease's ExpiresAt, or Unavailable after a clock
        // rollback.
        if (evidence.State is LicenseState.TrialActive or LicenseState.Permanent or LicenseState.OfflineValid)
            return new(AccountEntryMode.Licensed,
                () => currentGeneration == generation
                    && evidence.State is LicenseState.TrialActive or LicenseState.Permanent or LicenseState.OfflineValid,
                TrialExpired);

        // The expired-trial check runs before the Verifying, Pairing and SignIn branches, so a
        // finished trial cannot fall back to an entry screen.
        if (TrialExpired()) return new(AccountEntryMode.RetainedReadOnly, null, TrialExpired);
        if (local.HasSession && view.Busy && authTrusted) return new(AccountEntryMode.Verifying);
        // Any existing session, recovery state or failed UI state keeps read-only access rather
        // than dropping to sign-in.
        if (local.HasSession || local.RecoveryOnly || local.PendingExpired
            || view.State is AccountUiState.Expired or AccountUiState.TrialUnavailable
                or AccountUiState.ProfileFailed or AccountUiState.Error)
            return new(AccountEntryMode.RetainedReadOnly, null, TrialExpired);
        return new(local.HasPending || view.Busy ? AccountEntryMode.Pairing : AccountEntryMode.SignIn);

        bool TrialExpired()
        {
            // Fail open on an unavailable host clock rather than restricting a licensed user.
            bool clockUnavailable = evidence.ClockUnavailable;
            long observedAt = now();
            // Every failed guard returns false, meaning not expired. For example, a stale
            // generation, or a reading older than clock.ObservedAt, never blocks.
            if (!blockExpiredTrial || currentGeneration != generation
                || !local.HasSession || !local.IsOwner || local.SessionExpired || local.RecoveryOnly ||
                local.HasPending || local.PendingExpired || view.State is not AccountUiState.Connected and not AccountUiState.Expired and not AccountUiState.Trial
                || (local.LocalDiagnostic.Category is not NativeDiagnostic.None and not NativeDiagnostic.Expired)
                || local.TrialExpiration is not { } clock || observedAt < clock.ObservedAt
                || !clock.SessionCurrentAt(observedAt)) return false;
            return !clockUnavailable && clock.IsExpired;
        }
    }
}

/// <summary>Repeats foreground entry refresh only after the TALNOZO process returns to foreground.</summary>
public sealed class AccountForegroundReturn
{
    private bool wasOutside;
    public AccountForegroundReturn(bool initiallyOwnProcess) => wasOutside = !initiallyOwnProcess;

    /// <summary>True exactly once on an outside-to-front edge; repeated same-state reads do not retrigger.</summary>
    public bool Observe(bool ownProcess)
    {
        // Starting outside, Observe(true) returns true. A second Observe(true) returns false
        // because wasOutside was just cleared.
        bool returned = ownProcess && wasOutside;
        wasOutside = !ownProcess;
        return returned;
    }
}
