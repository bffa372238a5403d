/*
 * Keeps one installation's licensing state on the client: it pairs with a server, holds a session
 * receipt, obtains and checks signed leases, and decides whether cached premium access may be used
 * offline. Nearly every public operation takes the one-slot gate without waiting, takes an
 * operation lease from the store, calls Reload to re-read durable state, then changes the
 * in-memory state and persists it through Save. Premium access is derived only through
 * ValidateCached and CaptureTrialHistory, which compare the cached lease with the stored session
 * receipt. Network and parse failures degrade the state step by step: the cached lease is dropped,
 * the state is quarantined, or a reconciliation record keeps the session credential until the
 * server confirms it. An optional runtime identity mode learns the bound account either from an
 * explicit consent round trip or from a still-valid signed lease.
 */
namespace Talnozo.Licensing.Native;

public sealed class NativeClient
{
    /// <summary>
    /// Lets a receipt's CreatedAt run ahead of the local clock by this many seconds in
    /// SessionCurrent; with Now = 1000, a CreatedAt of 1005 passes and a CreatedAt of 1006 fails.
    /// </summary>
    public const long SessionCreationFutureSkewSeconds = 5;

    private readonly INativeTransport transport;
    private readonly INativeStateStore store;
    private readonly INativeClock clock;
    private readonly INativeDelay delay;
    private readonly INativeRandom random;
    private readonly Rs256LeaseVerifier verifier;
    private readonly NativeRetryPolicy retry;
    private readonly FreshPilotInstallationBoundary pilotBoundary;
    private readonly INativeInstallationIdentity installationIdentity;
    /// <summary>
    /// One-slot gate. Most operations call WaitAsync(0) and return Busy instead of queueing;
    /// CancelPairingAsync and LogoutAsync wait for it. BindExpectedSubject and UseRuntimeIdentity
    /// also use the same object as a monitor lock, which does not touch the semaphore count.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// Linked cancellation source of the pairing start or poll that is running. CancelPairingAsync
    /// and LogoutAsync cancel it before waiting on the gate, so they can interrupt a pairing that
    /// holds the gate. It is reset only when it still refers to the same source.
    /// </summary>
    private CancellationTokenSource? polling;
    /// <summary>
    /// In-memory copy of the durable state. It is null until InitializeAsync loads or creates it,
    /// and it is replaced by every successful Reload.
    /// </summary>
    private NativeStoredState? state;
    /// <summary>
    /// Sticky flag. Once it is set, Ready is false and the gated operations return Unavailable.
    /// Nothing in this class clears it again.
    /// </summary>
    private bool storageFaulted;
    private NativeLocalDiagnostic? localDiagnostic;
    /// <summary>
    /// This field and discardedProofSession record why a lease was thrown away and for which
    /// session, so a later ProofMissing report for the same session repeats the original cause.
    /// </summary>
    private NativeLocalDiagnostic? discardedProofDiagnostic;
    private string? discardedProofSession;
    /// <summary>
    /// User id that every session must carry once it is set. Null means no account is bound, and
    /// UnexpectedSubject is then false.
    /// </summary>
    private string? expectedSubject;
    private BrowserConnectionIntent? browserIntent;
    private bool runtimeIdentity;
    /// <summary>
    /// Set when RestoreRuntimeFromSignedProof writes a new binding into state, so that
    /// InitializeAsync saves even if nothing else changed. It is reset right after that save.
    /// </summary>
    private bool runtimeBindingMigrated;
    private string? runtimeSession;
    private string? runtimeInstallation;
    private string? runtimeEmail;
    /// <summary>
    /// The single outstanding consent request. It is read and swapped with Volatile and
    /// Interlocked, so only one confirmation can consume it.
    /// </summary>
    private RuntimeApproval? runtimeApproval;
    /// <summary>
    /// Prefers the diagnostic recorded by this client and falls back to the one the store reports.
    /// </summary>
    public NativeLocalDiagnostic LocalDiagnostic => localDiagnostic ?? store.LocalDiagnostic;
    /// <summary>
    /// Builds the diagnostic from the store's current one, replacing the check and category and
    /// stamping the clock and the last saved time. A StorageFaulted check is ignored when a
    /// LocalState diagnostic is already recorded, so the earlier and more specific cause stays
    /// visible.
    /// </summary>
    private void Remember(NativeLocalCheck check, NativeDiagnostic category)
    {
        if (check == NativeLocalCheck.StorageFaulted && localDiagnostic?.Category == NativeDiagnostic.LocalState) return;
        localDiagnostic = store.LocalDiagnostic with
        {
            Check = check,
            Category = category,
            ClientUtcSeconds = Now,
            StateLastSeenUtc = state?.LastSeenUtc
        };
    }
    /// <summary>
    /// Takes the diagnostic in this order: the one carried by a NativeLocalDiagnosticException,
    /// then the store's own diagnostic if it already says LocalState, otherwise a generic
    /// ProfileOpen/LocalState entry. Each choice is stamped with the current and last saved time.
    /// </summary>
    private void RememberLocalFailure(Exception failure)
    {
        if (failure is NativeLocalDiagnosticException typed)
        {
            localDiagnostic = typed.Diagnostic with
            {
                ClientUtcSeconds = Now,
                StateLastSeenUtc = state?.LastSeenUtc
            };
            return;
        }
        if (store.LocalDiagnostic.Category == NativeDiagnostic.LocalState)
        {
            localDiagnostic = store.LocalDiagnostic with
            {
                ClientUtcSeconds = Now,
                StateLastSeenUtc = state?.LastSeenUtc
            };
            return;
        }
        Remember(NativeLocalCheck.ProfileOpen, NativeDiagnostic.LocalState);
    }
    /// <summary>
    /// When no lease is present now, the check is ProofMissing, and an earlier discard was recorded
    /// for the same session id, the earlier cause is reported instead. When a lease was present, a
    /// non-None result is kept as the discard cause for this session and a None result forgets any
    /// earlier cause.
    /// </summary>
    private void RememberValidation(NativeLocalCheck check, NativeDiagnostic category, bool hadProof)
    {
        if (!hadProof && check == NativeLocalCheck.ProofMissing &&
            discardedProofDiagnostic is not null &&
            discardedProofSession == state?.Session?.Receipt.SessionId)
        {
            Remember(discardedProofDiagnostic.Check, discardedProofDiagnostic.Category);
            return;
        }
        Remember(check, category);
        if (hadProof)
        {
            discardedProofDiagnostic = category == NativeDiagnostic.None ? null : localDiagnostic;
            discardedProofSession = discardedProofDiagnostic is null
                ? null
                : state?.Session?.Receipt.SessionId;
        }
    }
    /// <summary>
    /// Hands the pending browser intent out once. The atomic swap with null means two callers can
    /// never both receive it.
    /// </summary>
    public BrowserConnectionIntent? TakeBrowserIntent() => Interlocked.Exchange(ref browserIntent, null);
    /// <summary>
    /// Checks the subject with NativeWire.Uuid and then binds it only once. Binding the same value
    /// again returns it; binding a different value throws.
    /// </summary>
    internal string BindExpectedSubject(string subject)
    {
        NativeWire.Uuid(subject);
        lock (gate)
        {
            if (expectedSubject is not null && expectedSubject != subject)
                throw new InvalidOperationException("Account policy already bound.");
            expectedSubject = subject;
            return subject;
        }
    }
    /// <summary>
    /// True only when a subject is bound and the receipt either names another user or fails
    /// RuntimeMatches. Without a bound subject it is always false.
    /// </summary>
    private bool UnexpectedSubject(SessionReceipt receipt) =>
        expectedSubject is not null &&
        (receipt.UserId != expectedSubject || !RuntimeMatches(receipt));
    /// <summary>
    /// Records AccountMismatch. When state exists, it drops the browser intent and the cached
    /// lease, sets Quarantined, and saves, so no premium use can follow. The result is always
    /// Denied with owner_pilot_only.
    /// </summary>
    private async Task<NativeResult> RejectUnexpectedSubject(CancellationToken cancellation)
    {
        Remember(NativeLocalCheck.AccountBinding, NativeDiagnostic.AccountMismatch);
        if (state is not null)
        {
            browserIntent = null;
            state.Quarantined = true;
            state.CachedLease = null;
            await Save(cancellation).ConfigureAwait(false);
        }
        return new NativeResult(NativeOutcome.Denied, "owner_pilot_only");
    }
    public NativeClient(
        INativeTransport transport,
        INativeStateStore store,
        INativeClock clock,
        INativeDelay delay,
        INativeRandom random,
        Rs256LeaseVerifier verifier,
        NativeRetryPolicy? retry = null,
        FreshPilotInstallationBoundary? pilotBoundary = null,
        INativeInstallationIdentity? installationIdentity = null)
    {
        this.transport = transport;
        this.store = store;
        this.clock = clock;
        this.delay = delay;
        this.random = random;
        this.verifier = verifier;
        // Default policy when none is given. Its MaximumAttempts, MaximumPolls,
        // MaximumSingleWaitSeconds and Backoff bound every retry and wait loop below.
        this.retry = retry ?? new NativeRetryPolicy(3, 180, 60, null);
        this.pilotBoundary = pilotBoundary;
        this.installationIdentity = installationIdentity;
    }

    public string? InstallationId => state?.InstallationId;
    public string FreshPilotProfileRoot => pilotBoundary?.Root ?? "";
    internal string? PendingLeaseAction => state?.Operation?.Action;
    [System.Text.Json.Serialization.JsonIgnore]
    public string? PairingDisplayCode => state?.Pending?.Receipt.UserCode;
    public string PairingBrowserUri =>
        NativeWire.ConnectUri;
    /// <summary>
    /// True while a reconciliation record exists or the state is quarantined. In both cases the
    /// cached lease cannot pass ValidateCached.
    /// </summary>
    public bool NeedsSessionReconciliation =>
        state?.Reconciliation is not null || state?.Quarantined == true;
    private long Now => clock.Now;
    /// <summary>
    /// The clock must be positive and within NativeWire.JavaScriptInteger, and the receipt must
    /// span exactly 2592000 seconds. Example: Now = 1,000,000, CreatedAt = 999,000 and ExpiresAt =
    /// 3,591,000 give a span of 2,592,000 and an expiry after now, so the receipt is current; an
    /// ExpiresAt of 3,591,001 fails on the span alone.
    /// </summary>
    private bool SessionCurrent(SessionReceipt s)
    {
        long now = Now;
        return now > 0 && now <= NativeWire.JavaScriptInteger &&
            s.CreatedAt <= now + SessionCreationFutureSkewSeconds &&
            s.ExpiresAt > now && s.ExpiresAt - s.CreatedAt == 2592000;
    }
    private static NativeResult ReconciliationOnly() => new(NativeOutcome.ReconciliationRequired, "remote_unconfirmed");

    /// <summary>
    /// Full validation without the runtime bootstrap allowance, so a runtime profile with no bound
    /// subject always answers false.
    /// </summary>
    public bool CanUseCachedPremium() => ValidateCached(out _, out _, out _);

    /// <summary>
    /// Recovers authenticated trial history from the cached lease even when full validation fails.
    /// State must be clean, the session current, and the device bound, and the license must be a
    /// trial whose window is exactly 1209600 seconds. The history must be issued no earlier than
    /// the session or the trial start, its proof may not outlive the session, and its trial end
    /// must match. ProofExpiresAt is not compared with the clock here; callers do that to tell an
    /// expired offline lease from other failures.
    /// </summary>
    internal AuthenticatedTrialHistory? CaptureTrialHistory(bool allowRuntimeBootstrap = false)
    {
        if (runtimeIdentity && expectedSubject is null && !allowRuntimeBootstrap) return null;
        if (storageFaulted || state is not { Quarantined: false, Reconciliation: null, Pending: null } ||
            state.Session is not { } session || state.LastSeenUtc > Now ||
            !SessionCurrent(session.Receipt) || UnexpectedSubject(session.Receipt) ||
            session.Receipt.DeviceId is not { } device ||
            session.Receipt.License is not
            {
                State: "trial",
                TrialStartedAt: { } started,
                TrialExpiresAt: { } expires
            } ||
            expires - started != 1209600 ||
            state.CachedLease is null ||
            !verifier.TryAuthenticateTrialHistory(state.CachedLease, new LeaseValidationContext(
                Now, session.Receipt.UserId, device, state.InstallationId), out var history) ||
            history.IssuedAt < session.Receipt.CreatedAt ||
            history.IssuedAt < started ||
            history.ProofExpiresAt > session.Receipt.ExpiresAt ||
            history.TrialExpiresAt != expires)
        {
            return null;
        }
        return history;
    }

    private bool ValidateCached(
        out VerifiedLeaseV1 verified,
        out NativeLocalCheck check,
        out NativeDiagnostic category,
        bool allowRuntimeBootstrap = false)
    {
        // The out values are reset before each stage, so a false return always reports the stage
        // that rejected the lease. The first default is a storage fault.
        verified = null!;
        check = NativeLocalCheck.StorageFaulted;
        category = NativeDiagnostic.LocalState;
        if (storageFaulted) return false;
        if (state?.Quarantined == true || state?.Reconciliation is not null)
        {
            check = NativeLocalCheck.Reconciliation;
            category = NativeDiagnostic.RemoteUnconfirmed;
            return false;
        }
        check = NativeLocalCheck.SessionMissing;
        if (state?.Session is not { } session) return false;
        check = NativeLocalCheck.ClockRollback;
        if (state.LastSeenUtc > Now) return false;
        // Picks the reason before SessionCurrent runs. An ExpiresAt at or before now is reported
        // as SessionExpired/Expired; any other rejection, such as a CreatedAt too far ahead or a
        // wrong span, is reported as SessionTiming/SessionInvalid.
        check = session.Receipt.ExpiresAt <= Now ? NativeLocalCheck.SessionExpired : NativeLocalCheck.SessionTiming;
        if (!SessionCurrent(session.Receipt))
        {
            category = check == NativeLocalCheck.SessionExpired
                ? NativeDiagnostic.Expired
                : NativeDiagnostic.SessionInvalid;
            return false;
        }
        check = NativeLocalCheck.DeviceBinding;
        category = NativeDiagnostic.ReceiptBinding;
        // A receipt with no device cannot carry a lease. A not_activated license reports category
        // None because that is the normal state before activation, but the result is still false.
        if (session.Receipt.DeviceId is not { } device)
        {
            if (session.Receipt.License?.State == "not_activated")
                category = NativeDiagnostic.None;
            return false;
        }
        check = NativeLocalCheck.AccountBinding;
        category = NativeDiagnostic.AccountMismatch;
        // A runtime profile whose account is not yet confirmed has no bound subject to match.
        if (UnexpectedSubject(session.Receipt) || (runtimeIdentity && expectedSubject is null && !allowRuntimeBootstrap)) return false;
        check = NativeLocalCheck.LicenseKind;
        category = NativeDiagnostic.ProofClaims;
        // A null license or any state other than trial or permanent stops here with ProofClaims.
        if (session.Receipt.License?.State is not ("trial" or "permanent")) return false;
        check = NativeLocalCheck.ProofMissing;
        category = NativeDiagnostic.ProofFormat;
        string? encoded = state.CachedLease;
        if (encoded is null) return false;
        // Verification is bound to the current time, the session's user and device, and this
        // installation. The verifier's failure is mapped to a diagnostic category and a matching
        // check, and any unknown category counts as ProofFormat.
        if (!verifier.TryVerify(encoded, new LeaseValidationContext(
                Now, session.Receipt.UserId, device, state.InstallationId), out verified!, out var failure))
        {
            category = NativeDiagnostics.Verification(failure);
            check = category switch
            {
                NativeDiagnostic.ProofKey => NativeLocalCheck.ProofKey,
                NativeDiagnostic.ProofSignature => NativeLocalCheck.ProofSignature,
                NativeDiagnostic.ProofClaims => NativeLocalCheck.ProofClaims,
                _ => NativeLocalCheck.ProofFormat
            };
            return false;
        }
        check = NativeLocalCheck.LeaseBinding;
        category = NativeDiagnostic.ReceiptBinding;
        // Even a correctly signed lease must lie inside the session window and name the same
        // license kind as the receipt; otherwise it is reported as ReceiptBinding.
        if (verified.ExpiresAt > session.Receipt.ExpiresAt ||
            verified.IssuedAt < session.Receipt.CreatedAt ||
            verified.LicenseKind != session.Receipt.License.State)
        {
            return false;
        }
        check = NativeLocalCheck.Ready;
        category = NativeDiagnostic.None;
        return true;
    }

    public VerifiedFeatureAccess? CaptureVerifiedAccess()
    {
        // The clock is read once here, so the effective time returned below cannot lag behind the
        // validation it follows.
        long now = Now;
        // With no lease to check and a real local blocker already recorded, this returns at once
        // so that blocker is not overwritten by a less specific validation result.
        if (state?.CachedLease is null &&
            localDiagnostic?.Category is { } localBlocker &&
            localBlocker != NativeDiagnostic.None)
        {
            return null;
        }
        if (!ValidateCached(out var verified, out var check, out var category))
        {
            // When full validation fails but trial history still authenticates and its proof time
            // has passed, the failure is reported as OfflineLeaseExpired rather than the raw
            // check.
            var history = CaptureTrialHistory();
            if (history is not null && Now >= history.ProofExpiresAt)
                Remember(NativeLocalCheck.OfflineLeaseExpired, NativeDiagnostic.Expired);
            else
                Remember(check, category);
            return null;
        }
        var stored = state!.Session!;
        if (stored.Receipt.License.State == "trial")
        {
            // For trials, the lease and the receipt must agree: the window must be exactly 1209600
            // seconds, the trial must start no later than the lease was issued, and the trial end
            // must be the same on both.
            if (stored.Receipt.License.TrialStartedAt is not { } session ||
                stored.Receipt.License.TrialExpiresAt is not { } expires ||
                expires - session != 1209600 || session > verified.IssuedAt ||
                verified.TrialExpiresAt != expires)
            {
                Remember(NativeLocalCheck.TrialBinding, NativeDiagnostic.ReceiptBinding);
                return null;
            }
        }
        Remember(NativeLocalCheck.Ready, NativeDiagnostic.None);
        discardedProofDiagnostic = null;
        discardedProofSession = null;
        // A successful read clears any remembered discard cause. The access time is the later of
        // the clock and the last saved time, so a clock that moved back still yields the later
        // stamp.
        return new VerifiedFeatureAccess(verified, stored.Receipt.ExpiresAt, Math.Max(now, state.LastSeenUtc));
    }

    public async Task<NativeResult> ReadLocalAsync(CancellationToken cancellation = default)
    {
        if (!await gate.WaitAsync(0, cancellation).ConfigureAwait(false))
        {
            Remember(NativeLocalCheck.OperationBusy, NativeDiagnostic.LocalState);
            return new NativeResult(NativeOutcome.Busy);
        }
        // Reload returns null when the reloaded state is usable, which is reported here as Ready.
        try { return await Reload(cancellation).ConfigureAwait(false) ?? new NativeResult(NativeOutcome.Ready); }
        catch (Exception failure) when (LocalFailure(failure))
        {
            return new NativeResult(NativeOutcome.Unavailable, "local_state_unavailable");
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Refuses to persist when there is no state or the clock is out of range, and checks the pilot
    /// boundary first. LastSeenUtc only moves forward: with a saved 500 and Now = 400 it stays 500.
    /// If the store write throws, the client marks storage as faulted and drops the lease before
    /// rethrowing.
    /// </summary>
    private async Task Save(CancellationToken cancellation)
    {
        if (state is null || Now <= 0 || Now > NativeWire.JavaScriptInteger)
            throw new NativeProtocolException();
        pilotBoundary?.AssertBound(state.InstallationId);
        state.LastSeenUtc = Math.Max(state.LastSeenUtc, Now);
        try { await store.SaveAsync(state, cancellation).ConfigureAwait(false); }
        catch
        {
            // No in memory cache survives a durable write that returned no receipt.
            storageFaulted = true;
            state.CachedLease = null;
            throw;
        }
    }
    /// <summary>
    /// Drops the cached lease and persists that. It does nothing when no state was ever loaded.
    /// </summary>
    private async Task ClearLease(CancellationToken cancellation)
    {
        if (state is null) return;
        state.CachedLease = null;
        await Save(cancellation).ConfigureAwait(false);
    }

    public Task<NativeResult> InitializeAsync(CancellationToken cancellation = default)
        => InitializeAsync(false, cancellation);
    /// <summary>
    /// Order matters. The gate and store ownership come first, then the clock range, then the
    /// sticky fault. An already loaded state takes the Reload path. Otherwise the profile is loaded
    /// or created, the runtime binding restored, the pilot boundary bound or asserted, the subject
    /// checked, the lease validated, and the result persisted.
    /// </summary>
    public async Task<NativeResult> InitializeAsync(
        bool createIfMissing,
        CancellationToken cancellation = default)
    {
        if (!await gate.WaitAsync(0, cancellation).ConfigureAwait(false))
        {
            Remember(NativeLocalCheck.OperationBusy, NativeDiagnostic.LocalState);
            return new NativeResult(NativeOutcome.Busy);
        }
        try
        {
            // Store-level ownership that other clients of the same profile also contend for. Null
            // means someone else holds it, and the using releases it on every exit.
            using var ownership = store.TryEnterOperation();
            if (ownership is null)
            {
                Remember(NativeLocalCheck.OperationBusy, NativeDiagnostic.LocalState);
                return new NativeResult(NativeOutcome.Busy);
            }
            if (Now <= 0 || Now > NativeWire.JavaScriptInteger)
            {
                Remember(NativeLocalCheck.ClockRollback, NativeDiagnostic.LocalState);
                return new NativeResult(NativeOutcome.Unavailable);
            }
            if (storageFaulted) return new(NativeOutcome.Unavailable, "local_state_unavailable");
            if (state is not null)
            {
                // An initialized client just re-reads storage. A non-null Reload result, such as
                // quarantine or an account change, is returned as it is.
                if (await Reload(cancellation).ConfigureAwait(false) is { } stale) return stale;
                if (state.Session is not null && UnexpectedSubject(state.Session.Receipt))
                    return await RejectUnexpectedSubject(cancellation).ConfigureAwait(false);
                return new NativeResult(NativeOutcome.Ready);
            }
            var loaded = await store.LoadAsync(cancellation).ConfigureAwait(false);
            if (loaded is null && !createIfMissing)
            {
                Remember(NativeLocalCheck.ProfileOpen, NativeDiagnostic.LocalState);
                return new NativeResult(NativeOutcome.Unavailable, "local_state_missing");
            }
            // An existing profile found while the pilot boundary is still unbound counts as a
            // protocol error. The catch below turns it into a sticky local fault.
            if (pilotBoundary is not null && loaded is not null && !pilotBoundary.Bound)
                throw new NativeProtocolException();
            if (loaded is null)
            {
                // A fresh installation id comes from the random source. The identity resolver may
                // substitute its own value, which must still pass the UUID check.
                var candidate = NativeSecrets.NewUuid(random);
                var installation = installationIdentity?.Resolve(candidate) ?? candidate;
                NativeWire.Uuid(installation);
                state = new NativeStoredState
                {
                    InstallationId = installation,
                    LastSeenUtc = Now
                };
            }
            else
            {
                state = loaded;
                installationIdentity?.Resolve(state.InstallationId);
            }
            // The runtime binding is restored before the subject check below, so UnexpectedSubject
            // already sees any bound account.
            RestoreRuntimeFromSignedProof();
            if (loaded is null) pilotBoundary?.BindFresh(state.InstallationId);
            else pilotBoundary?.AssertBound(state.InstallationId);
            if (state.Session is not null && UnexpectedSubject(state.Session.Receipt))
                return await RejectUnexpectedSubject(cancellation).ConfigureAwait(false);
            // hadProof is taken before validation so RememberValidation can tell a lease discarded
            // just now from one that was already missing.
            bool hadProof = state.CachedLease is not null;
            bool full = ValidateCached(out _, out var check, out var category);
            var history = full ? null : CaptureTrialHistory();
            if (history is not null && Now >= history.ProofExpiresAt)
            {
                check = NativeLocalCheck.OfflineLeaseExpired;
                category = NativeDiagnostic.Expired;
            }
            RememberValidation(check, category, hadProof);
            // The lease is dropped only when neither full validation nor trial history accepts it.
            // An authenticated trial history keeps it even after its proof time has passed.
            bool clearProof = state.CachedLease is not null && !full && history is null;
            if (clearProof) state.CachedLease = null;
            // A new profile is created once. An existing one is rewritten only when the clock
            // advanced, a lease was dropped, or the runtime binding was migrated.
            if (loaded is null) await store.CreateAsync(state, cancellation).ConfigureAwait(false);
            else if (state.LastSeenUtc < Now || clearProof || runtimeBindingMigrated)
                await Save(cancellation).ConfigureAwait(false);
            runtimeBindingMigrated = false;
            return new NativeResult(NativeOutcome.Ready);
        }
        catch (Exception failure) when (LocalFailure(failure))
        {
            // Any local failure during initialization becomes sticky, and the cached lease is
            // dropped from memory.
            RememberLocalFailure(failure);
            storageFaulted = true;
            if (state is not null) state.CachedLease = null;
            return new NativeResult(NativeOutcome.Unavailable, "local_state_unavailable");
        }
        finally { gate.Release(); }
    }

    private bool Ready => state is not null && !storageFaulted;
    /// <summary>
    /// Re-reads durable state before each gated operation. A profile that is missing or has another
    /// installation id is a sticky fault. A different user id in storage returns Denied but keeps
    /// the current in-memory state and drops only its lease. Otherwise the loaded state is adopted
    /// and validated the same way as in InitializeAsync.
    /// </summary>
    private async Task<NativeResult?> Reload(CancellationToken cancellation)
    {
        if (!Ready) return new NativeResult(NativeOutcome.Unavailable);
        NativeStoredState? loaded;
        try { loaded = await store.LoadAsync(cancellation).ConfigureAwait(false); }
        catch (Exception failure) when (LocalFailure(failure))
        {
            RememberLocalFailure(failure);
            storageFaulted = true;
            state!.CachedLease = null;
            throw;
        }
        // Called with a possibly null id, so the boundary itself decides whether a missing profile
        // is acceptable.
        if (pilotBoundary is not null) pilotBoundary.AssertBound(loaded?.InstallationId);
        if (loaded is null || loaded.InstallationId != state!.InstallationId)
        {
            Remember(NativeLocalCheck.ProfileOpen, NativeDiagnostic.LocalState);
            state.CachedLease = null;
            storageFaulted = true;
            return new NativeResult(NativeOutcome.Unavailable, "local_state_unavailable");
        }
        // Durable account disagreement poisons only premium proof.
        string? bound = state.Session?.Receipt.UserId, observed = loaded.Session?.Receipt.UserId;
        if (bound is not null && observed is not null && bound != observed)
        {
            Remember(NativeLocalCheck.AccountBinding, NativeDiagnostic.AccountMismatch);
            state.CachedLease = null;
            return new NativeResult(NativeOutcome.Denied, "account_changed");
        }
        state = loaded;
        RestoreRuntimeFromSignedProof();
        bool hadProof = state.CachedLease is not null;
        bool full = ValidateCached(out _, out var check, out var category);
        var history = full ? null : CaptureTrialHistory();
        if (history is not null && Now >= history.ProofExpiresAt)
        {
            check = NativeLocalCheck.OfflineLeaseExpired;
            category = NativeDiagnostic.Expired;
        }
        RememberValidation(check, category, hadProof);
        if (!full && history is null) state.CachedLease = null;
        // Only Quarantined makes the result non-null. A reconciliation record alone returns null
        // and is handled by each caller.
        return state.Quarantined ? ReconciliationOnly() : null;
    }
    /// <summary>
    /// Waits in one step until target, but never past deadline or longer than
    /// retry.MaximumSingleWaitSeconds. Example: Now = 100, target = 130, deadline = 200 waits 30
    /// seconds and returns true if the clock then reads from 130 up to 199. A target at or before
    /// now returns whether now is still before the deadline, and a target at or after the deadline
    /// returns false without waiting.
    /// </summary>
    private async Task<bool> WaitUntil(long target, long deadline, CancellationToken cancellation)
    {
        long steps = target - Now;
        if (steps <= 0) return Now < deadline;
        if (steps > retry.MaximumSingleWaitSeconds || target >= deadline) return false;
        await delay.WaitAsync(TimeSpan.FromSeconds(steps), cancellation).ConfigureAwait(false);
        return Now >= target && Now < deadline;
    }
    /// <summary>
    /// Honors a server-requested RetryNotBefore. Without one the target is now, so only the
    /// deadline is checked.
    /// </summary>
    private Task<bool> Throttle(long deadline, CancellationToken cancellation)
    {
        return WaitUntil(state?.RetryNotBefore ?? Now, deadline, cancellation);
    }
    /// <summary>
    /// These exception types count as local or protocol failures. Callers turn them into
    /// Unavailable results or a sticky fault instead of letting them escape.
    /// </summary>
    private static bool LocalFailure(Exception ex) => ex is NativeProtocolException or IOException or
        UnauthorizedAccessException or System.Security.Cryptography.CryptographicException;
    /// <summary>
    /// The pilot boundary and the request shape are checked before any bytes reach the transport.
    /// </summary>
    private async Task<NativeReply> Send(NativeRequest request, CancellationToken cancellation)
    {
        pilotBoundary?.AssertBound(state?.InstallationId);
        NativeWire.ValidateRequest(request);
        return await transport.SendAsync(request, cancellation).ConfigureAwait(false);
    }
    private sealed record Failure(NativeResult Result, bool Retryable, long? RetryAfter);
    /// <summary>
    /// Sorts a failed reply into three cases. A bare network failure with nothing received is
    /// retryable Unavailable and changes no state. Any other network or protocol failure, or an
    /// error body that cannot be read, drops the lease and is non-retryable ProtocolError. A
    /// readable API error may set RetryNotBefore and is saved; only a 503 temporarily_unavailable
    /// keeps the lease and yields ReconciliationRequired.
    /// </summary>
    private async Task<Failure> Failed(NativeReply reply, CancellationToken cancellation)
    {
        if (reply.NetworkFailure && reply.Status is null && !reply.ProtocolFailure && reply.Body.Length == 0 &&
            reply.RetryAfter is null)
        {
            return new Failure(new NativeResult(NativeOutcome.Unavailable), true, null);
        }
        if (reply.ProtocolFailure || reply.NetworkFailure)
        {
            await ClearLease(cancellation).ConfigureAwait(false);
            return new Failure(new NativeResult(NativeOutcome.ProtocolError), false, null);
        }
        NativeApiError error;
        try { error = NativeWire.ReadError(reply, Now); }
        catch (Exception ex) when (ex is NativeProtocolException or InvalidOperationException)
        {
            await ClearLease(cancellation).ConfigureAwait(false);
            return new Failure(new NativeResult(NativeOutcome.ProtocolError), false, null);
        }
        if (error.RetryAfter is not null)
        {
            // Keeps the absolute retry time within JavaScriptInteger. With Now = JavaScriptInteger
            // - 10, a RetryAfter of 11 throws instead of storing an out-of-range time.
            if (error.RetryAfter.Value > NativeWire.JavaScriptInteger - Now) throw new NativeProtocolException();
            state!.RetryNotBefore = Now + error.RetryAfter.Value;
        }
        bool uncertain = reply.Status == 503 &&
            error.Code == "temporarily_unavailable";
        // A definite server error invalidates the cached lease and resets every diagnostic. The
        // uncertain 503 case leaves all of them in place.
        if (!uncertain)
        {
            state!.CachedLease = null;
            discardedProofDiagnostic = null;
            discardedProofSession = null;
            localDiagnostic = null;
        }
        await Save(cancellation).ConfigureAwait(false);
        return new Failure(
            new NativeResult(
                uncertain ? NativeOutcome.ReconciliationRequired : NativeOutcome.Denied,
                error.Code),
            uncertain || reply.Status == 429,
            error.RetryAfter);
    }
    public Task<NativeResult> StartPairingAsync(
        string label,
        string version,
        CancellationToken cancellation = default)
    {
        return StartPairing(label, version, false, cancellation);
    }
    public Task<NativeResult> StartBrowserPairingAsync(
        string label,
        string version,
        CancellationToken cancellation = default)
    {
        return StartPairing(label, version, true, cancellation);
    }
    /// <summary>
    /// Starts a pairing flow. It validates the input, waits out any RetryNotBefore, generates three
    /// local secrets and sends only values derived from them. The Pending record is saved with a
    /// local deadline. For browser pairing, a StartAttempt is persisted and the state quarantined
    /// before the request, so an interrupted start can never leave usable premium state.
    /// </summary>
    private async Task<NativeResult> StartPairing(
        string label,
        string version,
        bool browser,
        CancellationToken cancellation)
    {
        if (!await gate.WaitAsync(0, cancellation).ConfigureAwait(false)) return new NativeResult(NativeOutcome.Busy);
        // The linked source is published so CancelPairingAsync or LogoutAsync can cancel it.
        // Replacing the parameter sends that cancellation to every await below.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        Interlocked.Exchange(ref polling, lifetime);
        cancellation = lifetime.Token;
        IDisposable? ownership = null;
        bool ownsNewPending = false;
        try
        {
            ownership = store.TryEnterOperation();
            if (ownership is null) return new NativeResult(NativeOutcome.Busy);
            if (await Reload(cancellation).ConfigureAwait(false) is { } stale) return stale;
            if (!Ready) return new NativeResult(NativeOutcome.Unavailable);
            // In runtime mode with no flow in progress and no current session, the runtime binding
            // and consent are reset, so this pairing may bind a different account.
            if (runtimeIdentity && state.Pending is null && state.Reconciliation is null &&
                (state.Session is null || !SessionCurrent(state.Session.Receipt)))
            {
                expectedSubject = null;
                runtimeSession = null;
                runtimeInstallation = null;
                runtimeEmail = null;
                state.RuntimeIdentity = null;
                ClearRuntimeConsent();
            }
            // Browser pairing requires either an already bound subject or runtime mode.
            if (browser && expectedSubject is null && !runtimeIdentity)
                return new NativeResult(NativeOutcome.Denied, "owner_pilot_only");
            if (state!.Reconciliation is not null) return ReconciliationOnly();
            if (state.Pending is not null) return new NativeResult(NativeOutcome.Busy);
            NativeWire.Label(label); NativeWire.Version(version);
            // Gives an existing RetryNotBefore at most 600 seconds to pass before giving up with
            // retry_later.
            if (!await Throttle(Now + 600, cancellation).ConfigureAwait(false))
                return new NativeResult(NativeOutcome.Unavailable, "retry_later");
            // The raw verifier, state and secret stay local. The request carries only the
            // challenge and the digests derived from them, and the raw values are used later to
            // prove the exchange and build the session credential.
            string verifierText = NativeSecrets.NewSecret(random), stateText = NativeSecrets.NewSecret(random), secret = NativeSecrets.NewSecret(random);
            var request = new NativeRequest(browser ? NativeRoute.PairStartBrowser : NativeRoute.PairStart,
                NativeWire.Json(new { client_id = "talnozo-revit-v1", installation_id = state.InstallationId, installation_label = label,
                    client_version = version, code_challenge = NativeSecrets.Challenge(verifierText), state_digest = NativeSecrets.StateDigest(stateText),
                    credential_digest = NativeSecrets.CredentialDigest(secret) }));
            browserIntent = null;
            if (browser)
            {
                state.StartAttempt = new NativeStartAttempt
                {
                    Verifier = verifierText,
                    State = stateText,
                    Secret = secret,
                    StartedAt = Now
                };
                state.Quarantined = true;
                state.CachedLease = null;
                await Save(cancellation).ConfigureAwait(false);
            }
            var response = await Send(request, cancellation).ConfigureAwait(false);
            if (response.Status != 201 || response.NetworkFailure || response.ProtocolFailure)
                return (await Failed(response, cancellation).ConfigureAwait(false)).Result;
            PairStartReceipt receipt; BrowserConnectionIntent? intent = null;
            if (browser)
            {
                (receipt, intent) = NativeWire.ReadBrowserStart(response.Body);
            }
            else receipt = NativeWire.ReadStart(response.Body);
            // An already expired receipt returns Expired without clearing a browser StartAttempt,
            // so that state stays quarantined.
            if (receipt.ExpiresAt <= Now) return new NativeResult(NativeOutcome.Expired);
            state.StartAttempt = null;
            state.Quarantined = false;
            // The local deadline is the earlier of the server expiry and 600 seconds from now.
            // Example: Now = 1000 with ExpiresAt = 1900 gives 1600; with ExpiresAt = 1300 it gives
            // 1300.
            state.Pending = new PendingPairing { Receipt = receipt, Verifier = verifierText, State = stateText, Secret = secret,
                LocalDeadline = Math.Min(receipt.ExpiresAt, Now + 600), LastPollAt = Now };
            // The browser intent stays usable only until the local deadline and while the same
            // flow and session are pending and not quarantined.
            intent?.BoundUntil(
                state.Pending.LocalDeadline,
                () => Now,
                () => state?.Pending?.Receipt.FlowId == receipt.FlowId &&
                    state.Pending.Receipt.SessionId == receipt.SessionId &&
                    !state.Quarantined);
            // Set before the save, so a cancellation during that save still sends a remote cancel
            // for the pairing just created.
            ownsNewPending = true;
            await Save(cancellation).ConfigureAwait(false);
            browserIntent = intent;
            return new NativeResult(NativeOutcome.Pending);
        }
        catch (OperationCanceledException)
        {
            // Before a pairing exists, a cancellation cannot be confirmed remotely. After one
            // exists, CancelPendingNoLock tries to cancel it on the server.
            return ownsNewPending
                ? await CancelPendingNoLock(CancellationToken.None).ConfigureAwait(false)
                : new NativeResult(NativeOutcome.Cancelled, "remote_unconfirmed");
        }
        catch (NativeProtocolException)
        {
            await SafeClearPendingAndLease().ConfigureAwait(false);
            return new NativeResult(NativeOutcome.ProtocolError);
        }
        catch (Exception failure) when (LocalFailure(failure))
        {
            return new NativeResult(NativeOutcome.Unavailable, "local_state_unavailable");
        }
        finally
        {
            ownership?.Dispose();
            // Clears the slot only if it still holds this call's source, so a newer operation's
            // source is never removed.
            Interlocked.CompareExchange(ref polling, null, lifetime);
            gate.Release();
        }
    }
    private byte[] PairProof(PendingPairing p) => NativeWire.Json(new { flow_id = p.Receipt.FlowId,
        code_verifier = p.Verifier, state = p.State });
    /// <summary>
    /// Polls the exchange endpoint. Polls are at least 5 seconds apart and respect RetryNotBefore;
    /// polling ends at the local deadline or after retry.MaximumPolls polls. At the deadline it
    /// switches to ResolveExchange, which asks for the session directly with the pairing's own
    /// credential, since the server may have completed the flow without this client seeing the
    /// reply.
    /// </summary>
    public async Task<NativeResult> PollPairingAsync(CancellationToken cancellation = default)
    {
        if (!await gate.WaitAsync(0, cancellation).ConfigureAwait(false)) return new NativeResult(NativeOutcome.Busy);
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        Interlocked.Exchange(ref polling, lifetime);
        IDisposable? ownership = null;
        try
        {
            ownership = store.TryEnterOperation();
            if (ownership is null) return new NativeResult(NativeOutcome.Busy);
            if (await Reload(lifetime.Token).ConfigureAwait(false) is { } stale) return stale;
            if (state?.Reconciliation is not null) return ReconciliationOnly();
            if (!Ready || state.Pending is not { } pending) return new NativeResult(NativeOutcome.Unavailable);
            int poll = 0, failures = 0;
            while (poll < retry.MaximumPolls)
            {
                // At or past the local deadline, the result depends on whether the session was
                // already created, which ResolveExchange checks.
                if (Now >= pending.LocalDeadline) return await ResolveExchange(pending, lifetime.Token).ConfigureAwait(false);
                // Example: LastPollAt = 1000 and RetryNotBefore = 1012 give a next poll at 1012;
                // without a RetryNotBefore it is 1005.
                long next = Math.Max(pending.LastPollAt + 5,
                    state.RetryNotBefore ?? 0);
                if (!await WaitUntil(next, pending.LocalDeadline, lifetime.Token).ConfigureAwait(false))
                {
                    // When the wait failed within 5 seconds of the deadline, waiting for the
                    // deadline and resolving there is preferred over giving up.
                    if (pending.LocalDeadline - Now <= 5)
                        return await ResolveAtDeadline(pending, lifetime.Token).ConfigureAwait(false);
                    return new NativeResult(NativeOutcome.Unavailable, "retry_later");
                }
                // LastPollAt is persisted before the request, so a restart keeps the 5-second
                // spacing.
                pending.LastPollAt = Now; await Save(lifetime.Token).ConfigureAwait(false);
                var response = await Send(new NativeRequest(NativeRoute.PairExchange, PairProof(pending)),
                    lifetime.Token).ConfigureAwait(false);
                // The session id and secret are stored as a reconciliation record and saved before
                // the body is trusted. Even if parsing or validation then fails, the client keeps
                // what it needs to ask the server about that session later. Only a fully validated
                // receipt replaces the record with a live session.
                if (response.Status == 200)
                {
                    SessionReceipt? parsed = null;
                    if (!response.NetworkFailure && !response.ProtocolFailure)
                    {
                        try { parsed = NativeWire.ReadExchange(response.Body); }
                        catch (NativeProtocolException) { }
                        if (parsed is not null && UnexpectedSubject(parsed))
                            return await RejectUnexpectedSubject(CancellationToken.None)
                                .ConfigureAwait(false);
                    }
                    string? knownUser = state.Session?.Receipt.UserId;
                    state.Reconciliation = new NativeSessionReconciliation
                    {
                        SessionId = pending.Receipt.SessionId, Secret = pending.Secret, ExpectedUserId = expectedSubject ?? knownUser
                    };
                    state.Pending = null; state.Session = null;
                    state.CachedLease = null; state.Operation = null;
                    await Save(CancellationToken.None).ConfigureAwait(false);
                    if (response.NetworkFailure || response.ProtocolFailure)
                        return new NativeResult(NativeOutcome.ProtocolError, "remote_unconfirmed");
                    SessionReceipt s;
                    try
                    {
                        s = parsed ?? NativeWire.ReadExchange(response.Body);
                        ValidateSession(s, pending.Receipt.SessionId, knownUser);
                    }
                    catch (NativeProtocolException)
                    {
                        return new NativeResult(NativeOutcome.ProtocolError, "remote_unconfirmed");
                    }
                    state.Session = new StoredSession { Receipt = s, Secret = pending.Secret };
                    state.Reconciliation = null;
                    await Save(CancellationToken.None).ConfigureAwait(false);
                    return new NativeResult(NativeOutcome.Connected);
                }
                // 202 means still pending. Its body must parse, and the consecutive failure count
                // starts over.
                if (!response.NetworkFailure && !response.ProtocolFailure && response.Status == 202)
                {
                    NativeWire.ReadPending(response.Body);
                    failures = 0;
                }
                else
                {
                    var failure = await Failed(response, lifetime.Token).ConfigureAwait(false);
                    // An expired_token error means the flow ended. Whether a session came of it is
                    // decided by ResolveExchange.
                    if (failure.Result.Error == "expired_token") return await ResolveExchange(pending, lifetime.Token).ConfigureAwait(false);
                    if (!failure.Retryable)
                    {
                        // A definite, non-retryable error leaves the outcome unknown, so the state
                        // is quarantined.
                        state.Quarantined = true; state.CachedLease = null;
                        await Save(lifetime.Token).ConfigureAwait(false);
                        return failure.Result;
                    }
                    if (++failures >= retry.MaximumAttempts) return failure.Result;
                    // Waits at least 5 seconds. Example: the first failure without a RetryAfter
                    // waits Backoff(0), while a RetryAfter of 2 is raised to 5.
                    long target = Now + Math.Max(5, failure.RetryAfter ?? retry.Backoff(failures - 1));
                    if (!await WaitUntil(target, pending.LocalDeadline, lifetime.Token).ConfigureAwait(false))
                    {
                        if (target >= pending.LocalDeadline)
                            return await ResolveAtDeadline(pending, lifetime.Token).ConfigureAwait(false);
                        return failure.Result;
                    }
                }
                poll++;
            }
            // The poll budget is spent. The server is asked to cancel, and its reply decides
            // whether Pending is cleared or the state is quarantined.
            await CancelPendingNoLock(CancellationToken.None).ConfigureAwait(false);
            return new NativeResult(NativeOutcome.Expired);
        }
        catch (OperationCanceledException) { return await CancelPendingNoLock(CancellationToken.None).ConfigureAwait(false); }
        catch (NativeProtocolException)
        {
            await SafeClearPendingAndLease().ConfigureAwait(false);
            return new NativeResult(NativeOutcome.ProtocolError);
        }
        catch (Exception failure) when (LocalFailure(failure))
        {
            return new NativeResult(NativeOutcome.Unavailable, "local_state_unavailable");
        }
        finally
        {
            ownership?.Dispose();
            Interlocked.CompareExchange(ref polling, null, lifetime);
            gate.Release();
        }
    }

    // Schema parsing alone is not identity.
    private void ValidateSession(SessionReceipt receipt, string sessionId, string? userId)
    {
        // The receipt must match the bound subject, the expected session id, this installation
        // and, when given, the expected user, and it must be current. Anything else is treated as
        // a protocol error.
        if (state is null || UnexpectedSubject(receipt) ||
            receipt.SessionId != sessionId || receipt.InstallationId != state.InstallationId ||
            (userId is not null && receipt.UserId != userId) ||
            !SessionCurrent(receipt))
        {
            throw new NativeProtocolException();
        }
    }
    /// <summary>
    /// Asks for the session with the pending pairing's credential. Any RetryNotBefore must pass
    /// before LocalDeadline plus NativeWire.SessionSeconds. A valid receipt becomes the stored
    /// session and clears Pending, the lease and any operation. A 401 with session_required,
    /// session_revoked or session_expired means no session exists, so only Pending is cleared; any
    /// other failure quarantines.
    /// </summary>
    private async Task<NativeResult> ResolveExchange(PendingPairing pending, CancellationToken cancellation)
    {
        if (!await Throttle(pending.LocalDeadline + NativeWire.SessionSeconds, cancellation).ConfigureAwait(false))
            return new NativeResult(NativeOutcome.Unavailable, "retry_later");
        var response = await Send(new NativeRequest(NativeRoute.Session, [],
            NativeSecrets.Credential(pending.Receipt.SessionId, pending.Secret)),
            cancellation).ConfigureAwait(false);
        if (response.Status == 200 && !response.ProtocolFailure && !response.NetworkFailure)
        {
            SessionReceipt receipt;
            try
            {
                receipt = NativeWire.ReadSession(response.Body);
                if (UnexpectedSubject(receipt)) return await RejectUnexpectedSubject(cancellation).ConfigureAwait(false);
                ValidateSession(receipt, pending.Receipt.SessionId, null);
            }
            catch (NativeProtocolException)
            {
                // A 200 whose body is unreadable or fails validation leaves the outcome unknown,
                // so the state is quarantined and the lease dropped.
                state!.Quarantined = true;
                await ClearLease(cancellation).ConfigureAwait(false);
                return new NativeResult(NativeOutcome.ProtocolError);
            }
            state!.Session = new StoredSession { Receipt = receipt, Secret = pending.Secret };
            state.Pending = null; state.CachedLease = null; state.Operation = null;
            await Save(cancellation).ConfigureAwait(false);
            return new NativeResult(NativeOutcome.Connected);
        }
        var failure = await Failed(response, cancellation).ConfigureAwait(false);
        if (failure.Result.Outcome == NativeOutcome.Denied && response.Status == 401 &&
            failure.Result.Error is "session_required" or "session_revoked"
                or "session_expired")
        {
            state!.Pending = null;
        }
        else state!.Quarantined = true;
        await Save(cancellation).ConfigureAwait(false);
        return failure.Result;
    }
    /// <summary>
    /// Waits out the last seconds before the deadline, but never longer than
    /// retry.MaximumSingleWaitSeconds, and then resolves. If the clock still reads before the
    /// deadline after the wait, it reports Unavailable.
    /// </summary>
    private async Task<NativeResult> ResolveAtDeadline(PendingPairing pending, CancellationToken cancellation)
    {
        long remaining = pending.LocalDeadline - Now;
        if (remaining > retry.MaximumSingleWaitSeconds) return new NativeResult(NativeOutcome.Unavailable, "retry_later");
        if (remaining > 0) await delay.WaitAsync(TimeSpan.FromSeconds(remaining), cancellation).ConfigureAwait(false);
        return Now >= pending.LocalDeadline ? await ResolveExchange(pending, cancellation).ConfigureAwait(false) : new(NativeOutcome.Unavailable);
    }
    private async Task SafeClearPendingAndLease()
    {
        // Quarantines only when a pairing or a browser start is in flight; a plain protocol error
        // elsewhere just drops the lease. A failed save sets the sticky fault instead of throwing.
        if (state is null) return; if (state.Pending is not null || state.StartAttempt is not null) state.Quarantined = true;
        state.CachedLease = null;
        try { await Save(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception failure) when (LocalFailure(failure)) { storageFaulted = true; }
    }
    /// <summary>
    /// Drops only the lease and leaves the pairing and session state as they are. A failed save
    /// sets the sticky fault instead of throwing.
    /// </summary>
    private async Task SafeClearPremiumOnly()
    {
        if (state is null) return;
        state.CachedLease = null;
        try { await Save(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception failure) when (LocalFailure(failure)) { storageFaulted = true; }
    }

    public async Task<NativeResult> CancelPairingAsync(CancellationToken cancellation = default)
    {
        // Cancels any running pairing first, so the gate it holds is released, then waits for the
        // gate without a timeout.
        try { Volatile.Read(in polling)?.Cancel(); } catch (ObjectDisposedException) { }
        await gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            using var ownership = store.TryEnterOperation();
            if (ownership is null) return new NativeResult(NativeOutcome.Busy);
            if (await Reload(CancellationToken.None).ConfigureAwait(false) is { } stale) return stale;
            return await CancelPendingNoLock(cancellation).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }
    /// <summary>
    /// Pending is cleared only when the server answers 200 with cancelled set to true. Any other
    /// reply, local failure or cancellation quarantines the state and drops the lease. The state is
    /// saved in every case, and a failed save becomes the sticky fault.
    /// </summary>
    private async Task<NativeResult> CancelPendingNoLock(CancellationToken cancellation)
    {
        if (state?.Reconciliation is not null) return ReconciliationOnly();
        if (state?.Pending is not { } pending) return new NativeResult(NativeOutcome.Cancelled);
        bool confirmed = false;
        try
        {
            var response = await Send(new NativeRequest(NativeRoute.PairCancel,
                PairProof(pending)), cancellation).ConfigureAwait(false);
            if (response.Status == 200 && !response.NetworkFailure && !response.ProtocolFailure)
            {
                NativeWire.ReadTrue(response.Body, "cancelled");
                confirmed = true;
            }
        }
        catch (Exception uncertain) when (LocalFailure(uncertain) || uncertain is OperationCanceledException) { }
        finally
        {
            browserIntent = null;
            if (confirmed)
            {
                state.Pending = null;
            }
            else
            {
                state.Quarantined = true; state.CachedLease = null;
            }
            try { await Save(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception failure) when (LocalFailure(failure)) { storageFaulted = true; }
        }
        return new NativeResult(
            NativeOutcome.Cancelled,
            confirmed ? null : "remote_unconfirmed");
    }
    // Session is current server truth after only the product
    // envelope. Premium authority must use ValidateCached.
    public Task<NativeResult> GetSessionAsync(CancellationToken cancellation = default)
        => GetSession(cancellation);

    internal Task<NativeResult> GetSessionAutomaticAsync(
        string session,
        string installation,
        string device,
        CancellationToken cancellation)
        => GetSession(
            cancellation,
            new AutomaticRefreshBinding(session, installation, device));

    /// <summary>
    /// Shared by manual and automatic session reads. A quarantined state in a manual call is probed
    /// with ReadQuarantineStatus, while an automatic call simply gets the stale result. An
    /// automatic call whose binding no longer matches returns Busy, so the caller retries later
    /// rather than acting on another session.
    /// </summary>
    private async Task<NativeResult> GetSession(
        CancellationToken cancellation,
        AutomaticRefreshBinding? automatic = null)
    {
        if (!await gate.WaitAsync(0, cancellation).ConfigureAwait(false)) return new NativeResult(NativeOutcome.Busy);
        IDisposable? ownership = null;
        try
        {
            ownership = store.TryEnterOperation();
            if (ownership is null) return new NativeResult(NativeOutcome.Busy);
            if (await Reload(cancellation).ConfigureAwait(false) is { } stale)
            {
                return automatic is null && state?.Quarantined == true
                    ? await ReadQuarantineStatus(cancellation).ConfigureAwait(false)
                    : stale;
            }
            if (automatic is not null && !AllowsAutomatic(automatic))
                return new NativeResult(NativeOutcome.Busy);
            return await GetSessionNoLock(cancellation).ConfigureAwait(false);
        }
        catch (NativeProtocolException)
        {
            // A protocol error drops only the lease. If that save also failed, the result is
            // reported as ReconciliationRequired.
            await SafeClearPremiumOnly().ConfigureAwait(false);
            return new NativeResult(storageFaulted
                ? NativeOutcome.ReconciliationRequired
                : NativeOutcome.ProtocolError);
        }
        catch (OperationCanceledException)
        {
            await SafeClearPremiumOnly().ConfigureAwait(false);
            return new NativeResult(NativeOutcome.Cancelled,
                "remote_unconfirmed");
        }
        catch (Exception failure) when (LocalFailure(failure))
        {
            return new NativeResult(NativeOutcome.Unavailable, "local_state_unavailable");
        }
        finally { ownership?.Dispose(); gate.Release(); }
    }
    /// <summary>
    /// An open reconciliation record takes priority. A stored session must match the subject and be
    /// current; an expired one drops the lease. It then fetches a fresh receipt, which must keep
    /// the same id and timestamps. The fresh license state decides whether the lease survives and
    /// whether the result is Denied.
    /// </summary>
    private async Task<NativeResult> GetSessionNoLock(CancellationToken cancellation)
    {
        if (Ready && state!.Reconciliation is not null)
            return await ReconcileSessionReadOnly(cancellation).ConfigureAwait(false);
        if (!Ready || state!.Session is not { } session) return new NativeResult(NativeOutcome.Unavailable);
        if (UnexpectedSubject(session.Receipt))
            return await RejectUnexpectedSubject(cancellation).ConfigureAwait(false);
        if (!SessionCurrent(session.Receipt))
        {
            await ClearLease(cancellation).ConfigureAwait(false);
            return new NativeResult(NativeOutcome.Expired);
        }
        // Any RetryNotBefore must pass before the session itself expires.
        if (!await Throttle(session.Receipt.ExpiresAt, cancellation).ConfigureAwait(false))
            return new NativeResult(NativeOutcome.Unavailable, "retry_later");
        var response = await Send(new NativeRequest(NativeRoute.Session, [], session.Credential),
            cancellation).ConfigureAwait(false);
        if (response.Status != 200 || response.NetworkFailure || response.ProtocolFailure)
            return (await Failed(response, cancellation).ConfigureAwait(false)).Result;
        var receipt = NativeWire.ReadSession(response.Body);
        if (UnexpectedSubject(receipt))
            return await RejectUnexpectedSubject(cancellation).ConfigureAwait(false);
        ValidateSession(receipt, session.Receipt.SessionId, session.Receipt.UserId);
        // Same session id with a changed timestamp is invalid.
        if (receipt.CreatedAt != session.Receipt.CreatedAt || receipt.ExpiresAt != session.Receipt.ExpiresAt)
            throw new NativeProtocolException();
        // The fresh receipt replaces the stored one while the locally held secret is kept.
        state!.Session = new StoredSession { Receipt = receipt, Secret = session.Secret };
        // Activation may race subscription changes. A fresh snapshot cannot keep an older premium lease.
        if (receipt.License.State is "not_activated" or "expired" or "revoked")
            state.CachedLease = null;
        // The lease is checked against the new receipt. One that passes neither full validation
        // nor trial history is dropped before saving.
        if (!CanUseCachedPremium() && CaptureTrialHistory() is null)
            state.CachedLease = null;
        await Save(cancellation).ConfigureAwait(false);
        if (receipt.License.State is "expired" or "revoked")
            return new NativeResult(NativeOutcome.Denied, receipt.License.State == "expired" ? "trial_expired" : "license_revoked");
        return new NativeResult(NativeOutcome.Connected);
    }
    /// <summary>
    /// Only reports on a quarantined state and never lifts the quarantine. The credential comes
    /// from the session, else the reconciliation record, else the pending pairing, and any
    /// RetryNotBefore gets 60 seconds to pass. A reply naming the wrong account returns Denied;
    /// every other path returns ReconciliationOnly, though Failed may still record a retry time or
    /// drop the lease.
    /// </summary>
    private async Task<NativeResult> ReadQuarantineStatus(CancellationToken cancellation)
    {
        string? credential = state!.Session?.Credential ?? state.Reconciliation?.Credential ??
            (state.Pending is { } p ? NativeSecrets.Credential(p.Receipt.SessionId, p.Secret) : null);
        if (credential is null || !await Throttle(Now + 60, cancellation)
            .ConfigureAwait(false))
            return ReconciliationOnly();
        var response = await Send(
            new NativeRequest(NativeRoute.Session, [], credential), cancellation)
            .ConfigureAwait(false);
        if (response.Status == 200 && !response.NetworkFailure && !response.ProtocolFailure)
        {
            if (UnexpectedSubject(NativeWire.ReadSession(response.Body)))
                return new NativeResult(NativeOutcome.Denied, "owner_pilot_only");
        }
        else await Failed(response, cancellation).ConfigureAwait(false);
        return ReconciliationOnly();
    }
    private async Task<NativeResult> ReconcileSessionReadOnly(CancellationToken cancellation)
    {
        var recovery = state!.Reconciliation!;
        // JavaScriptInteger serves as an unbounded deadline, so only
        // retry.MaximumSingleWaitSeconds limits the wait.
        if (!await Throttle(NativeWire.JavaScriptInteger, cancellation).ConfigureAwait(false))
            return new NativeResult(NativeOutcome.Unavailable, "retry_later");
        var response = await Send(
            new NativeRequest(NativeRoute.Session, [], recovery.Credential), cancellation)
            .ConfigureAwait(false);
        if (response.Status == 200 && !response.NetworkFailure && !response.ProtocolFailure)
        {
            // A confirmed session replaces the record and clears every in-flight item and the
            // lease, so the next lease has to be fetched fresh.
            var receipt = NativeWire.ReadSession(response.Body);
            if (UnexpectedSubject(receipt))
                return await RejectUnexpectedSubject(CancellationToken.None).ConfigureAwait(false);
            ValidateSession(receipt, recovery.SessionId, recovery.ExpectedUserId);
            state.Session = new StoredSession { Receipt = receipt, Secret = recovery.Secret };
            state.Reconciliation = null; state.Pending = null;
            state.CachedLease = null;
            state.Operation = null;
            await Save(CancellationToken.None).ConfigureAwait(false);
            return receipt.License.State is "expired" or "revoked"
                ? new NativeResult(NativeOutcome.Denied, "access_denied")
                : new NativeResult(NativeOutcome.Connected);
        }
        var failure = await Failed(response, cancellation).ConfigureAwait(false);
        // Only generic authentication means the recovery credential is gone. Rate or other uncertainty stays.
        if (failure.Result.Outcome == NativeOutcome.Denied && response.Status == 401 &&
            failure.Result.Error is "session_required" or "session_revoked"
                or "session_expired")
        {
            state.Reconciliation = null;
            await Save(CancellationToken.None).ConfigureAwait(false);
        }
        return failure.Result;
    }

    public Task<NativeResult> ActivateAsync(
        CancellationToken cancellation = default)
        => LeaseOperation("activate", cancellation);
    public Task<NativeResult> RefreshAsync(
        CancellationToken cancellation = default)
        => LeaseOperation("refresh", cancellation);
    /// <summary>
    /// Automatic calls run only when nothing is in flight and the stored session, installation and
    /// device are still the ones the automatic caller captured.
    /// </summary>
    private bool AllowsAutomatic(AutomaticRefreshBinding expected)
    {
        return state is { Quarantined: false, Reconciliation: null, Operation: null,
                   Pending: null } &&
            state.Session is { } session &&
            session.Receipt.SessionId == expected.Session &&
            state.InstallationId == expected.Installation &&
            session.Receipt.InstallationId == expected.Installation &&
            session.Receipt.DeviceId == expected.Device;
    }

    internal Task<NativeResult> RefreshAutomaticAsync(
        string session,
        string installation,
        string device,
        CancellationToken cancellation)
        => LeaseOperation(
            "refresh",
            cancellation,
            new AutomaticRefreshBinding(session, installation, device));

    /// <summary>
    /// Requires a bound subject, a clock within ConfirmedAt to Deadline (ConfirmedAt included,
    /// Deadline excluded), a clean and current session for that subject, session and installation,
    /// and a permanent license.
    /// </summary>
    private bool AllowsConfirmedPairing(ConfirmedPairingBinding expected)
    {
        if (expectedSubject is null) return false;
        if (Now < expected.ConfirmedAt || Now >= expected.Deadline) return false;
        return state is { Quarantined: false, Reconciliation: null, Operation: null,
                   Pending: null, StartAttempt: null } &&
            state.Session is { } session && state.LastSeenUtc <= Now &&
            SessionCurrent(session.Receipt) &&
            session.Receipt.UserId == expectedSubject &&
            session.Receipt.SessionId == expected.Session &&
            state.InstallationId == expected.Installation &&
            session.Receipt.InstallationId == expected.Installation &&
            session.Receipt.License?.State == "permanent";
    }
    internal Task<NativeResult> ActivateAfterConfirmedPairingAsync(
        string session,
        string installation,
        long confirmedAt,
        long deadline,
        CancellationToken cancellation)
        => LeaseOperation(
            "activate",
            cancellation,
            pairing: new ConfirmedPairingBinding(
                session,
                installation,
                confirmedAt,
                deadline));

    /// <summary>
    /// Obtains a signed lease through activate or refresh. A PendingLeaseOperation with a request
    /// id is saved before the first send and reused across retries and restarts. The reply is bound
    /// to that request, session, user, installation and device, then verified against the session
    /// window and license. Only then does it update the receipt and cache the lease; any binding or
    /// verification mismatch quarantines.
    /// </summary>
    private async Task<NativeResult> LeaseOperation(
        string action,
        CancellationToken cancellation,
        AutomaticRefreshBinding? automatic = null,
        ConfirmedPairingBinding? pairing = null)
    {
        if (!await gate.WaitAsync(0, cancellation).ConfigureAwait(false)) return new NativeResult(NativeOutcome.Busy);
        IDisposable? ownership = null;
        // Starts as Response and is narrowed before each deliberate throw, so the catch can report
        // which check failed.
        var diagnostic = NativeDiagnostic.Response;
        try
        {
            ownership = store.TryEnterOperation();
            if (ownership is null) return new NativeResult(NativeOutcome.Busy);
            if (await Reload(cancellation).ConfigureAwait(false) is { } stale) return stale;
            if (state?.Reconciliation is not null) return ReconciliationOnly();
            if (!Ready || state.Session is not { } session)
                return new NativeResult(NativeOutcome.Unavailable);
            if (pairing is not null)
            {
                if (!AllowsConfirmedPairing(pairing))
                    return new NativeResult(NativeOutcome.Busy);
                // The session is refreshed between two pairing checks, because GetSessionNoLock
                // may change the state. The action then follows the refreshed receipt: activate
                // when no device is bound yet, otherwise refresh.
                NativeResult current = await GetSessionNoLock(cancellation)
                    .ConfigureAwait(false);
                if (current.Outcome != NativeOutcome.Connected) return current;
                if (!AllowsConfirmedPairing(pairing))
                    return new NativeResult(NativeOutcome.Busy);
                session = state.Session!;
                action = session.Receipt.DeviceId is null ? "activate" : "refresh";
            }
            if (automatic is not null && !AllowsAutomatic(automatic))
                return new NativeResult(NativeOutcome.Busy);
            if (UnexpectedSubject(session.Receipt))
                return await RejectUnexpectedSubject(cancellation).ConfigureAwait(false);
            if (!SessionCurrent(session.Receipt))
            {
                await ClearLease(cancellation).ConfigureAwait(false);
                return new NativeResult(NativeOutcome.Expired);
            }
            // In runtime mode, the session must be the one confirmed at runtime before any lease
            // is requested.
            if (runtimeIdentity && !RuntimeMatches(session.Receipt))
                return new NativeResult(NativeOutcome.Denied, "account_confirmation_required");
            // A refresh needs a bound device. The session is re-read first in case activation
            // already happened on the server; without a device afterward, the result is
            // activation_required.
            if (action == "refresh" && session.Receipt.DeviceId is null)
            {
                NativeResult current = await GetSessionNoLock(cancellation).ConfigureAwait(false);
                if (current.Outcome != NativeOutcome.Connected) return current;
                session = state.Session!;
                if (session.Receipt.DeviceId is null)
                {
                    await ClearLease(cancellation).ConfigureAwait(false);
                    return new NativeResult(NativeOutcome.Denied, "activation_required");
                }
            }
            // An interrupted operation of the same action is resumed with its saved request id. A
            // different action waits as Busy until that one finishes.
            if (state.Operation is not null && state.Operation.Action != action)
                return new NativeResult(NativeOutcome.Busy);
            var operation = state.Operation ??= new PendingLeaseOperation
            { Action = action, RequestId = NativeSecrets.NewUuid(random) };
            await Save(cancellation).ConfigureAwait(false);
            bool pairingDispatched = false;
            for (int attempt = 0; attempt < retry.MaximumAttempts; attempt++)
            {
                if (!SessionCurrent(session.Receipt))
                {
                    state.Operation = null;
                    await ClearLease(cancellation).ConfigureAwait(false);
                    return new NativeResult(NativeOutcome.Expired);
                }
                if (!await Throttle(session.Receipt.ExpiresAt, cancellation).ConfigureAwait(false))
                    return new NativeResult(NativeOutcome.Unavailable, "retry_later");
                // The confirmed-pairing window is checked only before the first send; retries of a
                // request already sent are not cut off by it.
                if (pairing is not null && !pairingDispatched &&
                    (Now < pairing.ConfirmedAt || Now >= pairing.Deadline ||
                     state.LastSeenUtc > Now))
                {
                    state.Operation = null;
                    await Save(cancellation).ConfigureAwait(false);
                    return new NativeResult(NativeOutcome.Expired);
                }
                pairingDispatched = true;
                var response = await Send(new NativeRequest(action == "activate"
                    ? NativeRoute.Activate : NativeRoute.Refresh,
                    NativeWire.Json(new { request_id = operation.RequestId }), session.Credential),
                    cancellation).ConfigureAwait(false);
                if (response.Status == 200 && !response.ProtocolFailure && !response.NetworkFailure)
                {
                    var receipt = NativeWire.ReadLease(response.Body);
                    // Every identifying field must echo the request. The device is compared only
                    // when the session already had one, which lets activation assign it.
                    if (receipt.RequestId != operation.RequestId ||
                        receipt.SessionId != session.Receipt.SessionId ||
                        receipt.UserId != session.Receipt.UserId ||
                        receipt.InstallationId != state.InstallationId ||
                        (session.Receipt.DeviceId is not null && receipt.DeviceId != session.Receipt.DeviceId))
                    {
                        diagnostic = NativeDiagnostic.ReceiptBinding;
                        throw new NativeProtocolException();
                    }
                    if (!verifier.TryVerify(receipt.Lease, new LeaseValidationContext(
                            Now, receipt.UserId, receipt.DeviceId, receipt.InstallationId),
                        out var verified, out var failure))
                    {
                        diagnostic = NativeDiagnostics.Verification(failure);
                        throw new NativeProtocolException();
                    }
                    // Example: ServerTime = 5000 requires IssuedAt = 5000. The session's CreatedAt
                    // must not be later than that, its ExpiresAt must not be earlier than the
                    // lease expiry, and a trial's end must equal the receipt's TrialExpiresAt.
                    if (verified.ExpiresAt > session.Receipt.ExpiresAt ||
                        verified.IssuedAt < session.Receipt.CreatedAt ||
                        verified.IssuedAt != receipt.ServerTime ||
                        verified.LicenseKind != receipt.License.State ||
                        receipt.License.TrialStartedAt > receipt.ServerTime ||
                        (verified.LicenseKind == "trial" &&
                         verified.TrialExpiresAt != receipt.License.TrialExpiresAt))
                    {
                        diagnostic = NativeDiagnostic.ProofClaims;
                        throw new NativeProtocolException();
                    }
                    // The stored receipt is updated in place with the device and license the
                    // server returned, and saved together with the lease.
                    session.Receipt.DeviceId = receipt.DeviceId;
                    session.Receipt.License = receipt.License;
                    state.CachedLease = receipt.Lease;
                    state.Operation = null;
                    await Save(cancellation).ConfigureAwait(false);
                    return new NativeResult(NativeOutcome.Verified);
                }
                var replyFailure = await Failed(response, cancellation).ConfigureAwait(false);
                // A definite failure ends the operation and forgets its request id. A retryable
                // one keeps it for the next attempt.
                if (!replyFailure.Retryable) { state.Operation = null; await Save(cancellation).ConfigureAwait(false); return replyFailure.Result; }
                if (attempt + 1 == retry.MaximumAttempts) return replyFailure.Result;
                // Waits at least 5 seconds, using the server's RetryAfter when given and the
                // policy's backoff otherwise, and never beyond session expiry.
                long target = Now + Math.Max(5, replyFailure.RetryAfter ?? retry.Backoff(attempt));
                if (!await WaitUntil(target, session.Receipt.ExpiresAt, cancellation).ConfigureAwait(false)) return replyFailure.Result;
            }
            return new NativeResult(NativeOutcome.Unavailable);
        }
        catch (NativeProtocolException)
        {
            // A lease reply that fails binding or verification quarantines the state. The returned
            // diagnostic names the failed check, or LocalState if saving also failed.
            if (state is not null) state.Quarantined = true;
            await SafeClearPremiumOnly().ConfigureAwait(false);
            return new NativeResult(
                storageFaulted
                    ? NativeOutcome.ReconciliationRequired
                    : NativeOutcome.ProtocolError,
                null,
                null,
                null,
                storageFaulted
                    ? NativeDiagnostic.LocalState
                    : diagnostic);
        }
        catch (OperationCanceledException)
        {
            await SafeClearPremiumOnly().ConfigureAwait(false);
            return new NativeResult(NativeOutcome.Cancelled,
                "remote_unconfirmed");
        }
        catch (Exception failure) when (LocalFailure(failure))
        {
            return new NativeResult(NativeOutcome.Unavailable, "local_state_unavailable");
        }
        finally { ownership?.Dispose(); gate.Release(); }
    }

    /// <summary>
    /// Cancels any running pairing, then waits for the gate. Pending pairings are cancelled, and a
    /// logout releasing the slot is sent only when the session is current and no RetryNotBefore is
    /// in the future. The session, pending, lease and operation are cleared locally unless the
    /// state is quarantined, which keeps its data for reconciliation. Local clearing does not
    /// depend on the server's reply.
    /// </summary>
    public async Task<NativeResult> LogoutAsync(
        CancellationToken cancellation = default)
    {
        try { Volatile.Read(in polling)?.Cancel(); } catch (ObjectDisposedException) { }
        await gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        bool revoked = false;
        bool localGood = true;
        IDisposable? ownership = null;
        try
        {
            try
            {
                ownership = store.TryEnterOperation();
                if (ownership is null) return new NativeResult(NativeOutcome.Busy);
                if (await Reload(CancellationToken.None).ConfigureAwait(false) is { } stale)
                {
                    // Ownership is released and nulled here, so the finally block neither clears
                    // nor saves the stale state.
                    ownership.Dispose();
                    ownership = null;
                    return stale;
                }
                if (state?.Session is { } current && UnexpectedSubject(current.Receipt))
                    return await RejectUnexpectedSubject(CancellationToken.None).ConfigureAwait(false);
                if (state?.Reconciliation is not null)
                {
                    ownership.Dispose();
                    ownership = null;
                    return ReconciliationOnly();
                }
                // Clear before the network and save on every continuation. Lost cancellation cannot leave proof.
                if (state is not null) state.CachedLease = null;
                // The session is captured before pending cancellation and used as a fallback
                // target for the logout request.
                var stored = state?.Session;
                if (state?.Pending is not null)
                    await CancelPendingNoLock(cancellation).ConfigureAwait(false);
                var target = state?.Session ?? stored;
                if (target is not null && SessionCurrent(target.Receipt) &&
                    (state!.RetryNotBefore ?? Now) <= Now)
                {
                    var response = await Send(new NativeRequest(
                        NativeRoute.Logout,
                        NativeWire.Json(new { release_slot = true }),
                        target.Credential),
                        cancellation).ConfigureAwait(false);
                    // Revocation counts only with 200 and revoked set to true. Every other reply
                    // leaves revoked false.
                    if (response.Status == 200 && !response.NetworkFailure && !response.ProtocolFailure)
                    {
                        NativeWire.ReadTrue(response.Body, "revoked");
                        revoked = true;
                    }
                }
            }
            catch (Exception uncertain) when (LocalFailure(uncertain) || uncertain is OperationCanceledException) { }
        }
        finally
        {
            // Clearing runs only for a call that took ownership. A quarantined state keeps its
            // session and pending data so reconciliation can still reach the server.
            if (ownership is not null && state is not null && !state.Quarantined)
            {
                state.Session = null;
                state.Pending = null;
                state.CachedLease = null;
                state.Operation = null;
                if (runtimeIdentity)
                {
                    state.RuntimeIdentity = null;
                    expectedSubject = null;
                    runtimeSession = null;
                    runtimeInstallation = null;
                    runtimeEmail = null;
                    ClearRuntimeConsent();
                }
            }
            try
            {
                // Any path that still holds ownership is saved, and a local failure here turns the
                // result into ReconciliationRequired.
                if (ownership is not null && state is not null)
                    await Save(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception failure) when (LocalFailure(failure))
            {
                storageFaulted = true;
                localGood = false;
            }
            ownership?.Dispose();
            gate.Release();
        }
        // Local failure gives ReconciliationRequired with local_storage_unconfirmed. Otherwise a
        // confirmed revoke gives LoggedOut, and anything else gives Cancelled with
        // remote_unconfirmed.
        return new NativeResult(
            !localGood ? NativeOutcome.ReconciliationRequired
                : revoked ? NativeOutcome.LoggedOut : NativeOutcome.Cancelled,
            !localGood ? "local_storage_unconfirmed" : revoked ? null : "remote_unconfirmed",
            revoked,
            localGood,
            NativeDiagnostic.None);
    }

    /// <summary>
    /// Switches to runtime mode. It must run before any subject is bound and before state is
    /// loaded; otherwise it throws.
    /// </summary>
    internal string? UseRuntimeIdentity()
    {
        lock (gate)
        {
            if (expectedSubject is not null || state is not null)
                throw new InvalidOperationException("Identity policy already initialized.");
            runtimeIdentity = true;
            return null;
        }
    }
    internal string? RuntimeBoundSubject =>
        runtimeIdentity ? expectedSubject : null;
    internal string RuntimeDisplayEmail => runtimeEmail ?? "";
    /// <summary>
    /// Exposes only the email and token of the outstanding consent, never the deadline or the full
    /// identity.
    /// </summary>
    internal RuntimeConsentView? CaptureRuntimeConsent()
    {
        var approval = Volatile.Read(ref runtimeApproval);
        return approval is null
            ? null
            : new RuntimeConsentView(approval.Identity.Email, approval.Token);
    }
    internal void ClearRuntimeConsent() => Interlocked.Exchange(ref runtimeApproval, null);
    /// <summary>
    /// Outside runtime mode this is always true. In runtime mode, user, session and installation
    /// must all equal the confirmed values.
    /// </summary>
    private bool RuntimeMatches(SessionReceipt receipt) => !runtimeIdentity ||
        (expectedSubject is not null && receipt.UserId == expectedSubject &&
         receipt.SessionId == runtimeSession && receipt.InstallationId == runtimeInstallation);
    /// <summary>
    /// Restores the runtime binding when no subject is bound yet. A stored RuntimeIdentityBinding
    /// is honored only if it names the current clean session and installation and its ConfirmedAt
    /// is positive, not after now, and no more than 5 seconds before the session was created.
    /// Without a stored binding, only two fixed user ids are accepted, and only while their lease
    /// still validates or their trial history authenticates. The binding is then written to state
    /// and marked for saving.
    /// </summary>
    private void RestoreRuntimeFromSignedProof()
    {
        if (!runtimeIdentity || expectedSubject is not null ||
            state?.Session is not { } stored) return;
        var bound = state.RuntimeIdentity;
        if (bound is not null)
        {
            if (state is { Quarantined: false, Pending: null, Reconciliation: null,
                    StartAttempt: null } &&
                bound.SessionId == stored.Receipt.SessionId &&
                bound.UserId == stored.Receipt.UserId &&
                bound.InstallationId == state.InstallationId &&
                bound.InstallationId == stored.Receipt.InstallationId &&
                bound.ConfirmedAt > 0 &&
                bound.ConfirmedAt <= Now &&
                bound.ConfirmedAt >=
                    stored.Receipt.CreatedAt - 5 &&
                state.LastSeenUtc <= Now && SessionCurrent(stored.Receipt))
            {
                BindRuntime(stored.Receipt, null);
            }
            return;
        }
        // Fixed list of two user ids accepted without an explicit consent round trip; any other
        // account returns here unbound.
        bool invited = stored.Receipt.UserId is
            "8c8d8f5c-ec09-4254-9ca3-abfbaf87d44e" or
            "015003f6-cb48-42bf-ac42-b6fdce19d8c6";
        if (!invited) return;
        // A valid offline lease still proves the account and installation; rebind while it proves.
        if (ValidateCached(out _, out _, out _, allowRuntimeBootstrap: true) ||
            CaptureTrialHistory(true) is not null)
        {
            BindRuntime(stored.Receipt, null);
            state.RuntimeIdentity = new RuntimeIdentityBinding
            {
                SessionId = runtimeSession!,
                UserId = expectedSubject!,
                InstallationId = runtimeInstallation!,
                ConfirmedAt = Now
            };
            runtimeBindingMigrated = true;
        }
    }
    /// <summary>
    /// Sets the bound subject together with the session and installation that RuntimeMatches
    /// compares. A null email leaves the display email empty.
    /// </summary>
    private void BindRuntime(SessionReceipt receipt, string? email)
    {
        expectedSubject = receipt.UserId;
        runtimeSession = receipt.SessionId;
        runtimeInstallation = receipt.InstallationId;
        runtimeEmail = email;
    }
    /// <summary>
    /// The server-reported identity must name this installation and the clean, current stored
    /// session and user, and that session must still pass the subject check.
    /// </summary>
    private bool MatchesIdentity(NativeAccountIdentity identity) =>
        state is {
            Quarantined: false, Pending: null, Reconciliation: null,
            StartAttempt: null
        } &&
        state.Session is { } stored &&
        state.InstallationId == identity.InstallationId &&
        stored.Receipt.InstallationId == identity.InstallationId &&
        stored.Receipt.SessionId == identity.SessionId &&
        stored.Receipt.UserId == identity.UserId &&
        state.LastSeenUtc <= Now && SessionCurrent(stored.Receipt) &&
        !UnexpectedSubject(stored.Receipt);
    /// <summary>
    /// Asks the server which account owns the session, in runtime mode only and only from a clean,
    /// current state. The reply must match the stored session through MatchesIdentity; otherwise
    /// the lease is dropped and the result is account_changed.
    /// </summary>
    private async Task<(NativeResult Result, NativeAccountIdentity? Identity)>
        ReadAccountNoLock(CancellationToken ct)
    {
        if (!runtimeIdentity || !Ready || state is not
            { Quarantined: false, Pending: null, Reconciliation: null,
              StartAttempt: null } ||
            state.Session is not { } session)
        {
            return (new NativeResult(NativeOutcome.Denied, "account_changed"),
                null);
        }
        if (state.LastSeenUtc > Now || !SessionCurrent(session.Receipt) ||
            UnexpectedSubject(session.Receipt))
            return (new NativeResult(NativeOutcome.Denied, "account_changed"),
                null);
        if (!await Throttle(session.Receipt.ExpiresAt, ct).ConfigureAwait(false))
            return (new NativeResult(NativeOutcome.Unavailable, "retry_later"),
                null);
        var response = await Send(
            new NativeRequest(NativeRoute.Account, [], session.Credential), ct)
            .ConfigureAwait(false);
        // A cancellation that arrives while the request is in flight stops here, before the reply
        // can change state.
        ct.ThrowIfCancellationRequested();
        if (response.Status != 200 || response.NetworkFailure ||
            response.ProtocolFailure)
        {
            var failure = await Failed(response, ct).ConfigureAwait(false);
            return (failure.Result, null);
        }
        var identity = NativeWire.ReadAccount(response.Body);
        if (!MatchesIdentity(identity))
        {
            await ClearLease(ct).ConfigureAwait(false);
            return (new NativeResult(NativeOutcome.Denied, "account_changed"),
                null);
        }
        return (new NativeResult(NativeOutcome.Connected), identity);
    }
    internal async Task<NativeResult> RequestRuntimeConsentAsync(
        long deadline,
        CancellationToken ct)
    {
        // Any earlier consent is withdrawn before the gate is tried, so even a Busy result leaves
        // no stale token.
        ClearRuntimeConsent();
        if (!await gate.WaitAsync(0, ct).ConfigureAwait(false))
            return new NativeResult(NativeOutcome.Busy);
        IDisposable? ownership = null;
        try
        {
            ownership = store.TryEnterOperation();
            if (ownership is null)
                return new NativeResult(NativeOutcome.Busy);
            if (await Reload(ct).ConfigureAwait(false) is { } stale) return stale;
            var read = await ReadAccountNoLock(ct).ConfigureAwait(false);
            if (read.Identity is null) return read.Result;
            // The consent window is the earliest of the caller's deadline, session expiry and 120
            // seconds from now. Example: Now = 1000, ExpiresAt = 5000 and deadline = 1060 give
            // 1060.
            long absolute = Math.Min(state!.Session!.Receipt.ExpiresAt, Now + 120);
            long effective = Math.Min(deadline, absolute);
            if (effective <= Now) return new NativeResult(NativeOutcome.Expired);
            ct.ThrowIfCancellationRequested();
            // The "N" format gives 32 hex characters, which is the length
            // ConfirmRuntimeIdentityAsync requires.
            runtimeApproval = new RuntimeApproval(
                read.Identity, effective, Guid.NewGuid().ToString("N"));
            return new NativeResult(NativeOutcome.Connected);
        }
        catch (OperationCanceledException)
        {
            ClearRuntimeConsent();
            return new NativeResult(NativeOutcome.Cancelled);
        }
        catch (NativeProtocolException)
        {
            await SafeClearPremiumOnly().ConfigureAwait(false);
            return new NativeResult(NativeOutcome.ProtocolError);
        }
        catch (Exception failure) when (LocalFailure(failure))
        {
            return new NativeResult(
                NativeOutcome.Unavailable, "local_state_unavailable");
        }
        finally
        {
            ownership?.Dispose();
            gate.Release();
        }
    }
    /// <summary>
    /// The token is consumed with one atomic exchange before anything else, so it works at most
    /// once, even when the answer is a refusal. The identity is checked again after the gate, then
    /// the session is refreshed and the account re-read, and all four identity fields must still
    /// match. The binding is saved before it is applied in memory, so a failed save leaves the
    /// client unbound.
    /// </summary>
    internal async Task<NativeResult> ConfirmRuntimeIdentityAsync(
        string token,
        bool approved,
        CancellationToken ct)
    {
        var approval = Volatile.Read(ref runtimeApproval);
        if (approval is null || token.Length != 32 || token != approval.Token ||
            Interlocked.CompareExchange(ref runtimeApproval, null, approval) != approval)
        {
            return new NativeResult(
                NativeOutcome.Denied, "account_confirmation_required");
        }
        if (!approved || approval is null)
        {
            return new NativeResult(
                NativeOutcome.Denied, "account_confirmation_required");
        }
        if (!await gate.WaitAsync(0, ct).ConfigureAwait(false))
            return new NativeResult(NativeOutcome.Busy);
        IDisposable? ownership = null;
        try
        {
            ownership = store.TryEnterOperation();
            if (ownership is null)
                return new NativeResult(NativeOutcome.Busy);
            if (await Reload(ct).ConfigureAwait(false) is { } stale) return stale;
            if (Now >= approval.Deadline || !MatchesIdentity(approval.Identity))
                return new NativeResult(NativeOutcome.Denied, "account_changed");
            var current = await GetSessionNoLock(ct).ConfigureAwait(false);
            if (current.Outcome != NativeOutcome.Connected) return current;
            var fresh = await ReadAccountNoLock(ct).ConfigureAwait(false);
            if (fresh.Identity is null) return fresh.Result;
            ct.ThrowIfCancellationRequested();
            if (Now >= approval.Deadline || !MatchesIdentity(approval.Identity) ||
                fresh.Identity.SessionId != approval.Identity.SessionId ||
                fresh.Identity.UserId != approval.Identity.UserId ||
                fresh.Identity.InstallationId != approval.Identity.InstallationId ||
                fresh.Identity.Email != approval.Identity.Email)
            {
                return new NativeResult(NativeOutcome.Denied, "account_changed");
            }
            var confirmedSession = state.Session!.Receipt;
            state.RuntimeIdentity = new RuntimeIdentityBinding
            {
                SessionId = fresh.Identity.SessionId,
                UserId = fresh.Identity.UserId,
                InstallationId = fresh.Identity.InstallationId,
                ConfirmedAt = Now
            };
            await Save(ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            BindRuntime(confirmedSession, fresh.Identity.Email);
            return new NativeResult(NativeOutcome.Connected);
        }
        catch (OperationCanceledException)
        {
            return new NativeResult(NativeOutcome.Cancelled);
        }
        catch (NativeProtocolException)
        {
            await SafeClearPremiumOnly().ConfigureAwait(false);
            return new NativeResult(NativeOutcome.ProtocolError);
        }
        catch (Exception failure) when (LocalFailure(failure))
        {
            return new NativeResult(
                NativeOutcome.Unavailable, "local_state_unavailable");
        }
        finally
        {
            ownership?.Dispose();
            gate.Release();
        }
    }
    /// <summary>
    /// Checks in runtime mode that the stored session is still the confirmed one, re-reads the
    /// account, and refreshes the display email on success.
    /// </summary>
    internal async Task<NativeResult> CheckRuntimeAccountAsync(
        CancellationToken ct)
    {
        if (!await gate.WaitAsync(0, ct).ConfigureAwait(false))
            return new NativeResult(NativeOutcome.Busy);
        IDisposable? ownership = null;
        try
        {
            ownership = store.TryEnterOperation();
            if (ownership is null)
                return new NativeResult(NativeOutcome.Busy);
            if (await Reload(ct).ConfigureAwait(false) is { } stale) return stale;
            var stored = state?.Session;
            if (stored is null || !RuntimeMatches(stored.Receipt))
                return new NativeResult(
                    NativeOutcome.Denied, "account_changed");
            var read = await ReadAccountNoLock(ct).ConfigureAwait(false);
            if (read.Identity is not null) runtimeEmail = read.Identity.Email;
            return read.Result;
        }
        catch (OperationCanceledException)
        {
            return new NativeResult(NativeOutcome.Cancelled);
        }
        catch (NativeProtocolException)
        {
            await SafeClearPremiumOnly().ConfigureAwait(false);
            return new NativeResult(NativeOutcome.ProtocolError);
        }
        catch (Exception failure) when (LocalFailure(failure))
        {
            return new NativeResult(
                NativeOutcome.Unavailable, "local_state_unavailable");
        }
        finally
        {
            ownership?.Dispose();
            gate.Release();
        }
    }

    /// <summary>
    /// Session, installation and device an automatic caller saw; AllowsAutomatic compares them with
    /// current state.
    /// </summary>
    private sealed record AutomaticRefreshBinding(
        string Session,
        string Installation,
        string Device);

    /// <summary>
    /// Session and installation of a confirmed pairing, plus the window (ConfirmedAt included,
    /// Deadline excluded) in which activation may start.
    /// </summary>
    private sealed record ConfirmedPairingBinding(
        string Session,
        string Installation,
        long ConfirmedAt,
        long Deadline);

    /// <summary>
    /// Identity read at request time, the absolute deadline for confirming it, and the single-use
    /// token that must be presented.
    /// </summary>
    private sealed record RuntimeApproval(
        NativeAccountIdentity Identity,
        long Deadline,
        string Token);

    /// <summary>
    /// What a consent prompt may show: the account email and the token to return with the answer.
    /// </summary>
    internal sealed record RuntimeConsentView(
        string Email,
        string Token);
}
