/*
 * Adapts a NativeClient and its persisted state store to the IAccountBackend account flow: local
 * loading, pairing by code or browser handoff, optional runtime identity consent, lease activation
 * or refresh, cancellation and logout. Methods returning AccountActionResult build it through
 * Result, which may drop the cached licence evidence and then rebuilds an AccountLocalSnapshot
 * from the store, so each outcome arrives with fresh local state. A browser pairing accepted by
 * Poll, or an identity approval in ConfirmIdentity, stores a one-shot PairingActivation that
 * UpdateAfterPairing consumes. That activation is honoured only inside its clock window and while
 * the stored session, installation and subject still match. Client initialization is lazy and
 * succeeds at most once per instance.
 */
namespace Talnozo.Licensing.Native;

/// <summary>
/// hasSavedState is consulted by Initialize, transportOwner is the only thing Dispose releases,
/// allowTrialPilot enables trial eligibility and pending lease actions, browserHandoff picks
/// browser pairing, and generalAccount switches from a fixed expected owner to a runtime-bound
/// subject with a consent step.
/// </summary>
public sealed class NativeAccountBackend(
    NativeClient client,
    INativeStateStore store,
    INativeClock clock,
    string expectedOwner,
    Func<bool> hasSavedState,
    IDisposable? transportOwner = null,
    bool allowTrialPilot = false,
    string? accountLabel = null,
    TimeProvider? presentationTime = null,
    bool browserHandoff = false,
    bool generalAccount = false) : IAccountBackend, IDisposable
{
    /// <summary>
    /// Evaluated once at construction. In general-account mode the value is stored, but
    /// requiredSubject ignores it and reads RuntimeBoundSubject on every access.
    /// </summary>
    private readonly string fixedSubject = generalAccount
        ? client.UseRuntimeIdentity()
        : client.BindExpectedSubject(expectedOwner);
    /// <summary>
    /// In general-account mode this can be null until a runtime subject is bound. The identityOwned
    /// check treats null as not owned.
    /// </summary>
    private string requiredSubject => generalAccount ? client.RuntimeBoundSubject! : fixedSubject;
    /// <summary>
    /// Set by Poll in general-account mode, and non-null only for a browser-mode pending receipt.
    /// ConfirmIdentity consumes it once, and Cancel, Disconnect and Dispose clear it.
    /// </summary>
    private PairingIdentityContext? identityContext;
    /// <summary>
    /// initialized becomes true only after client initialization is accepted. observedSavedState
    /// stays true once hasSavedState has reported true, so later calls still initialize, without
    /// creating, even if the callback turns false.
    /// </summary>
    private bool initialized, observedSavedState;
    /// <summary>
    /// Licence evidence reused across snapshots while its lease id and proof expiry are unchanged.
    /// </summary>
    private VerifiedAccountLicense? lastLicense;
    /// <summary>
    /// Session id seen by the previous snapshot; Snapshot compares against it to detect a session
    /// change.
    /// </summary>
    private string? lastLicenseSession;
    /// <summary>
    /// Cached trial evidence, rebuilt only when the trial history statement id changes.
    /// </summary>
    private VerifiedTrialExpiration? trialExpiration;
    public NativeLocalDiagnostic LocalDiagnostic => client.LocalDiagnostic;

    private async Task<bool> Initialize(bool create, CancellationToken ct)
    {
        // Later calls return immediately, so the client is initialized at most once per instance.
        if (initialized) return true;
        var saved = hasSavedState();
        if (saved) observedSavedState = true;
        // With no saved state now or earlier, a non-creating call such as LoadLocal returns false
        // and leaves the instance uninitialized.
        if (!saved && !create && !observedSavedState) return false;
        // Creation is requested only when create is true and saved state has never been observed.
        var initResult = await client.InitializeAsync(create && !observedSavedState, ct).ConfigureAwait(false);
        // An owner_pilot_only error is tolerated here; the instance is still marked initialized
        // and the denial surfaces later through snapshot flags.
        if (initResult.Outcome != NativeOutcome.Ready && initResult.Error != "owner_pilot_only")
            throw new NativeLocalDiagnosticException(client.LocalDiagnostic);
        initialized = true;
        return true;
    }

    private async Task<AccountLocalSnapshot> Snapshot(CancellationToken ct)
    {
        // Before initialization every flag is false and the user code is empty, but the pilot
        // profile and store diagnostic are still reported.
        if (!initialized) return new AccountLocalSnapshot(false, false, false, false, false, false,
            false, false, false, "") { PilotProfile = client.FreshPilotProfileRoot,
                LocalDiagnostic = store.LocalDiagnostic };
        // A missing stored state after initialization is treated as a profile-open failure, not as
        // an empty account.
        var saved = await store.LoadAsync(ct).ConfigureAwait(false)
            ?? throw new NativeLocalDiagnosticException(store.LocalDiagnostic with
            {
                Check = NativeLocalCheck.ProfileOpen,
                Category = NativeDiagnostic.LocalState
            });
        var quarantined = saved.Quarantined;
        // A quarantined state keeps only installation id and last-seen time. Session, pending and
        // reconciliation then read as absent, while recovery is still reported through
        // quarantined.
        if (quarantined) saved = new NativeStoredState
        {
            InstallationId = saved.InstallationId,
            LastSeenUtc = saved.LastSeenUtc
        };
        // A null required subject never matches, so general-account mode reports no owner until a
        // subject is bound.
        var identityOwned = requiredSubject is not null && saved.Session?.Receipt.UserId == requiredSubject;
        var premium = saved.Session?.Receipt.License?.State is "permanent";
        var entitlementState = saved.Session?.Receipt.License?.State;
        // Trial eligibility needs the pilot opt-in, ownership, and a licence state of
        // not_activated or trial.
        var trialCandidate = allowTrialPilot
            && identityOwned
            && entitlementState is "not_activated" or "trial";
        // Verified access and trial history are captured from the client only for owned sessions
        // that are premium or trial candidates.
        var access = identityOwned && (premium || trialCandidate)
            ? client.CaptureVerifiedAccess()
            : null;
        var trialHistory = identityOwned && trialCandidate
            ? client.CaptureTrialHistory(false)
            : null;
        // This compares against the session id from the previous snapshot, so it must run before
        // lastLicenseSession is overwritten below. A new session discards the cached trial expiration.
        if (trialHistory is null || lastLicenseSession != saved.Session?.Receipt.SessionId)
            trialExpiration = null;
        if (trialHistory is not null && (trialExpiration is null || trialExpiration.StatementId != trialHistory.StatementId))
            trialExpiration = new VerifiedTrialExpiration(trialHistory, saved.Session!.Receipt.ExpiresAt, presentationTime);
        // The cached licence is dropped on loss of ownership, reconciliation, revocation or a
        // session change. This must also precede the lastLicenseSession update.
        if (!identityOwned || saved.Session is null || saved.Reconciliation is not null ||
            saved.Session.Receipt.License?.State == "revoked" || lastLicenseSession != saved.Session.Receipt.SessionId)
            lastLicense = null;
        lastLicenseSession = saved.Session?.Receipt.SessionId;
        // Whenever access is captured the cached licence ends up non-null. It is rebuilt only when
        // lease id or proof expiry differ, so an unchanged lease keeps the same evidence instance.
        if (access is not null && (lastLicense is null || lastLicense.LeaseId != access.LeaseId ||
            lastLicense.ProofExpiresAt != access.ExpiresAt))
            lastLicense = new VerifiedAccountLicense(access, presentationTime);
        // Consent is captured only in general-account mode; a non-null consent sets
        // RequiresIdentityConsent in the snapshot.
        var consent = generalAccount ? client.CaptureRuntimeConsent() : null;
        // The deadline is inclusive. A pending pairing with LocalDeadline 500 counts as expired
        // when Now is 500.
        var pairingDeadline = saved.Pending is not null && clock.Now >= saved.Pending.LocalDeadline;
        // The recognition tag is derived only for browser-mode pending receipts and is empty
        // otherwise.
        string recognitionTag = saved.Pending?.Receipt is { BrowserMode: true } pendingReceipt
            ? NativeWire.RecognitionTag(pendingReceipt.FlowId) : "";
        // Positional flags, in order: session present, pending present, pending past deadline,
        // recovery (quarantine or reconciliation), owner, permanent licence, device id present,
        // cached premium usable, session expired (ExpiresAt at or before now), and the user code,
        // which is blanked once the deadline passes.
        return new AccountLocalSnapshot(saved.Session is not null, saved.Pending is not null,
            pairingDeadline, quarantined || saved.Reconciliation is not null,
            identityOwned, premium, saved.Session?.Receipt.DeviceId is not null,
            identityOwned && premium && client.CanUseCachedPremium(),
            saved.Session is not null && saved.Session.Receipt.ExpiresAt <= clock.Now,
            pairingDeadline ? "" : saved.Pending?.Receipt.UserCode ?? "") {
            LocalDiagnostic = client.LocalDiagnostic,
            LatestStoreObservation = store.LatestObservation,
            VerifiedAccess = access,
            LicenseEvidence = lastLicense,
            TrialExpiration = trialExpiration,
            AccountId = saved.Session?.Receipt.UserId ?? "",
            AccountLabel = generalAccount && client.RuntimeDisplayEmail.Length > 0
                ? client.RuntimeDisplayEmail
                : identityOwned ? accountLabel ?? saved.Session?.Receipt.UserId ?? ""
                : saved.Session?.Receipt.UserId ?? "",
            GeneralAccount = generalAccount,
            RequiresIdentityConsent = consent is not null,
            IdentityConsentToken = consent?.Token ?? "",
            IdentityConsentEmail = consent?.Email ?? "",
            TrialActivationAllowed = trialCandidate,
            VerifiedTrialLease = trialCandidate && access?.Kind == LicenseState.TrialActive,
            BrowserMode = saved.Pending?.Receipt.BrowserMode ?? false,
            RecognitionTag = recognitionTag,
            PilotProfile = client.FreshPilotProfileRoot,
            SoftwareInstallationId = client.FreshPilotProfileRoot.Length > 0
                ? client.InstallationId ?? "" : ""
        };
    }

    /// <summary>
    /// These outcomes invalidate cached licence evidence. The snapshot that follows rebuilds it
    /// only if the client still yields verified access for an owned, eligible session.
    /// </summary>
    private async Task<AccountActionResult> Result(NativeResult result)
    {
        if (result.Outcome is NativeOutcome.Denied or NativeOutcome.ReconciliationRequired
            or NativeOutcome.Stale or NativeOutcome.Replay or NativeOutcome.WriteFailed)
            lastLicense = null;
        // The snapshot ignores the caller's token, so a completed action is still reported even if
        // the caller has cancelled.
        return new AccountActionResult(result, await Snapshot(CancellationToken.None).ConfigureAwait(false));
    }

    public async Task<AccountLocalSnapshot> LoadLocal(CancellationToken ct)
    {
        // Never creates state. Without saved state the returned snapshot is the uninitialized
        // all-false one.
        if (await Initialize(false, ct).ConfigureAwait(false))
        {
            var load = await client.ReadLocalAsync(ct).ConfigureAwait(false);
            // A read needing reconciliation is accepted; the snapshot then reports recovery
            // instead of failing.
            if (load.Outcome is not (NativeOutcome.Ready or NativeOutcome.ReconciliationRequired))
                throw new NativeLocalDiagnosticException(client.LocalDiagnostic);
        }

        return await Snapshot(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Identity details remembered between Poll and ConfirmIdentity in general-account mode.
    /// </summary>
    private sealed record PairingIdentityContext(string Session, string Installation, long Deadline);
    /// <summary>
    /// One-shot approval for a lease operation after pairing. It is replaced or cleared atomically
    /// and taken by UpdateAfterPairing.
    /// </summary>
    private PairingActivation? pairingActivation;
    private sealed record PairingActivation(string Session, string Installation,
        long ConfirmedAt, long Deadline, PairingLeaseMode Mode);
    /// <summary>
    /// Chosen from the snapshot: permanent with a device refreshes, permanent without one
    /// activates, and anything else runs the trial path.
    /// </summary>
    private enum PairingLeaseMode { Trial, PermanentRefresh, PermanentActivate }

    public async Task<AccountActionResult> BeginConnect(CancellationToken ct)
    {
        // Any earlier pairing approval is void once a new connect starts.
        Interlocked.Exchange(ref pairingActivation, null);
        // The return value is not checked because a creating call never returns false.
        await Initialize(true, ct).ConfigureAwait(false);
        var local = await Snapshot(ct).ConfigureAwait(false);
        // A live session, recovery state or expired pending pairing blocks a new pairing and is
        // reported as reconciliation required.
        if ((local.HasSession && !local.SessionExpired) || local.RecoveryOnly || local.PendingExpired)
            return await Result(new NativeResult(NativeOutcome.ReconciliationRequired,
                null, null, null, NativeDiagnostic.None)).ConfigureAwait(false);
        // An unexpired pending pairing is reported as Pending rather than restarted.
        if (local.HasPending)
            return await Result(new NativeResult(NativeOutcome.Pending, null, null, null, NativeDiagnostic.None)).ConfigureAwait(false);
        // Both start paths get the same client label, chosen by account mode and trial opt-in, and
        // the same UI tag.
        var startResult = browserHandoff
            ? client.StartBrowserPairingAsync(generalAccount ? "TALNOZO" : allowTrialPilot ? "TALNOZO bounded trial pilot" : "TALNOZO owner pilot", "account-ui-v1", ct)
            : client.StartPairingAsync(generalAccount ? "TALNOZO" : allowTrialPilot ? "TALNOZO bounded trial pilot" : "TALNOZO owner pilot", "account-ui-v1", ct);
        return await Result(await startResult.ConfigureAwait(false)).ConfigureAwait(false);
    }

    public BrowserConnectionIntent? TakeBrowserIntent() => client.TakeBrowserIntent();

    public async Task<AccountActionResult> Poll(CancellationToken ct)
    {
        // A poll always invalidates any previous approval; it is re-established below only if this
        // poll succeeds.
        Interlocked.Exchange(ref pairingActivation, null);
        // Capture context first. An identity token is valid only while the
        // saved context still carries the exact remote and local receipt ids.
        PendingPairing? pendingBeforePoll = browserHandoff && allowTrialPilot && initialized
            ? (await store.LoadAsync(ct).ConfigureAwait(false))?.Pending : null;
        var outcome = await client.PollPairingAsync(ct).ConfigureAwait(false);
        if (outcome.Outcome == NativeOutcome.Connected)
        {
            // Pairing completion is followed by a session fetch, and that fetch's outcome replaces
            // the poll outcome.
            outcome = await client.GetSessionAsync(ct).ConfigureAwait(false);
            // General-account mode skips owner checks here and returns the consent request
            // instead. The consent deadline is the pending pairing's local deadline, or now plus
            // 120 without one.
            if (generalAccount && outcome.Outcome == NativeOutcome.Connected)
            {
                identityContext = pendingBeforePoll?.Receipt is { BrowserMode: true }
                    ? new PairingIdentityContext(pendingBeforePoll.Receipt.SessionId,
                    client.InstallationId!, pendingBeforePoll.LocalDeadline) : null;
                outcome = await client.RequestRuntimeConsentAsync(
                    pendingBeforePoll?.LocalDeadline ?? (clock.Now + 120), ct).ConfigureAwait(false);
                return await Result(outcome).ConfigureAwait(false);
            }

            var afterPoll = await Snapshot(CancellationToken.None).ConfigureAwait(false);
            // A connected session owned by someone else, or lacking both permanent and trial
            // eligibility, becomes Denied with owner_pilot_only.
            if (outcome.Outcome == NativeOutcome.Connected && afterPoll.HasSession &&
                (!afterPoll.IsOwner || (!afterPoll.PermanentEntitlement &&
                 !afterPoll.TrialActivationAllowed)))
                outcome = new NativeResult(NativeOutcome.Denied, "owner_pilot_only", null, null,
                    NativeDiagnostic.None);

            // Activation is armed only for a still-connected browser pairing before its local
            // deadline, with a clean, owned, unexpired and eligible session.
            if (outcome.Outcome == NativeOutcome.Connected && pendingBeforePoll?.Receipt is { BrowserMode: true } receipt &&
                clock.Now < pendingBeforePoll.LocalDeadline && afterPoll.HasSession &&
                afterPoll.IsOwner && (afterPoll.TrialActivationAllowed ||
                afterPoll.PermanentEntitlement) &&
                !afterPoll.HasPending && !afterPoll.RecoveryOnly &&
                !afterPoll.SessionExpired)
            {
                var saved = await store.LoadAsync(ct).ConfigureAwait(false);
                // The store is reread so that session id, installation, subject, quarantine and
                // reconciliation are confirmed against the exact receipt captured before polling.
                if (saved?.Session?.Receipt.SessionId == pendingBeforePoll.Receipt.SessionId &&
                    saved.InstallationId == client.InstallationId &&
                    saved.Session.Receipt.UserId == requiredSubject && !saved.Quarantined &&
                    saved.Reconciliation is null)
                    Interlocked.Exchange(ref pairingActivation, new PairingActivation(
                        pendingBeforePoll.Receipt.SessionId, saved.InstallationId!,
                        clock.Now, pendingBeforePoll.LocalDeadline,
                        afterPoll.PermanentEntitlement ? afterPoll.HasDevice
                        ? PairingLeaseMode.PermanentRefresh : PairingLeaseMode.PermanentActivate : PairingLeaseMode.Trial));
            }
        }
        return await Result(outcome).ConfigureAwait(false);
    }

    public async Task<AccountActionResult> ConfirmIdentity(string consentToken, bool approved,
        CancellationToken ct)
    {
        // The context is taken and cleared even when the call is then denied, so each context can
        // be used once.
        var context = Interlocked.Exchange(ref identityContext, null);
        // Identity confirmation exists only in general-account mode.
        if (!generalAccount) return await Result(new NativeResult(
            NativeOutcome.Denied, "account_confirmation_required", null, null, NativeDiagnostic.None)).ConfigureAwait(false);
        var outcome = await client.ConfirmRuntimeIdentityAsync(consentToken, approved, ct).ConfigureAwait(false);
        // Activation is considered only for an approved, connected confirmation with a remembered
        // context that is still before its deadline.
        if (approved && outcome.Outcome == NativeOutcome.Connected && context is not null && clock.Now < context.Deadline)
        {
            var saved = await store.LoadAsync(ct).ConfigureAwait(false);
            var local = await Snapshot(ct).ConfigureAwait(false);
            // Stored state must still match the remembered session and installation, and the
            // snapshot must show an unexpired owned session with permanent or trial eligibility.
            if (saved is not null && !saved.Quarantined && saved.Reconciliation is null &&
                saved.Pending is null && saved.Session is not null && saved.Session.Receipt.SessionId == context.Session &&
                saved.InstallationId == context.Installation && saved.Session.Receipt.UserId == requiredSubject &&
                local.IsOwner && !local.SessionExpired && (local.PermanentEntitlement || local.TrialActivationAllowed))
                Interlocked.Exchange(ref pairingActivation, new PairingActivation(
                    context.Session, context.Installation, clock.Now, context.Deadline,
                    local.PermanentEntitlement ? local.HasDevice
                    ? PairingLeaseMode.PermanentRefresh : PairingLeaseMode.PermanentActivate : PairingLeaseMode.Trial));
        }
        return await Result(outcome).ConfigureAwait(false);
    }

    public async Task<AccountActionResult> Cancel(CancellationToken ct)
    {
        // One-shot identity context, runtime consent and pairing approval are all discarded before
        // anything else.
        Interlocked.Exchange(ref identityContext, null);
        client.ClearRuntimeConsent();
        Interlocked.Exchange(ref pairingActivation, null);
        var local = await Snapshot(ct).ConfigureAwait(false);
        // Expiry is local deadline proof. Never abandon it merely because the
        // browser/server has not yet reported a matching remote completion.
        if (local.PendingExpired || local.RecoveryOnly)
            return await Result(new NativeResult(NativeOutcome.ProtocolError,
                "remote_unconfirmed", null, null, NativeDiagnostic.None)).ConfigureAwait(false);
        // Only reached when the pending pairing is unexpired and there is no recovery state.
        var cancelResult = await client.CancelPairingAsync(ct).ConfigureAwait(false);
        return await Result(cancelResult).ConfigureAwait(false);
    }

    public Task<AccountActionResult> Update(CancellationToken ct) => UpdateCore(ct, null);
    public Task<AccountActionResult> CheckAutomatic(CancellationToken ct) => CheckAutomaticCore(ct, null);

    private async Task<AccountActionResult> CheckAutomaticCore(CancellationToken ct,
        PairingActivation? approval)
    {
        // Loads and validates local state first; LoadLocal can throw on an unreadable profile.
        await LoadLocal(ct).ConfigureAwait(false);
        var local = await Snapshot(ct).ConfigureAwait(false);
        // Anything short of an owned, unexpired, device-bound, eligible session with no pending
        // pairing, recovery or pending lease action ends as a no-op Ready.
        if (!local.HasSession || !local.IsOwner || !local.HasDevice ||
            local.SessionExpired || local.HasPending || local.RecoveryOnly ||
            client.PendingLeaseAction is not null ||
            (!local.PermanentEntitlement && !local.TrialActivationAllowed))
            return await Result(new NativeResult(NativeOutcome.Ready, null, null, null, NativeDiagnostic.None)).ConfigureAwait(false);
        // General-account mode must confirm the runtime account before any session traffic.
        if (generalAccount)
        {
            var identity = await client.CheckRuntimeAccountAsync(ct).ConfigureAwait(false);
            if (identity.Outcome != NativeOutcome.Connected)
                return await Result(identity).ConfigureAwait(false);
        }
        // The receipt read here anchors the check. With an approval, its session and installation
        // must match and MatchesPairing must still pass.
        var before = (await store.LoadAsync(ct).ConfigureAwait(false))?.Session?.Receipt;
        if (before is null || approval is not null && (before.SessionId != approval.Session ||
            before.InstallationId != approval.Installation ||
            !await MatchesPairing(approval, ct).ConfigureAwait(false)))
            return await Result(new NativeResult(NativeOutcome.Ready, null, null, null, NativeDiagnostic.None)).ConfigureAwait(false);
        // Called with the receipt's own ids rather than the client's current view.
        var outcome = await client.GetSessionAutomaticAsync(before.SessionId,
            before.InstallationId, before.DeviceId!, ct).ConfigureAwait(false);
        if (outcome.Outcome != NativeOutcome.Connected) return await Result(outcome).ConfigureAwait(false);
        local = await Snapshot(ct).ConfigureAwait(false);
        // An approval that lapsed during the session call ends quietly as Connected with no lease
        // operation.
        if (approval is not null && !await MatchesPairing(approval, ct).ConfigureAwait(false))
            return await Result(new NativeResult(NativeOutcome.Connected, null, null, null,
                NativeDiagnostic.None)).ConfigureAwait(false);
        var after = (await store.LoadAsync(ct).ConfigureAwait(false))?.Session?.Receipt;
        // Session, installation and device ids must be unchanged after the call and eligibility
        // still intact; otherwise refresh is skipped with Ready.
        if (after is null || before.SessionId != after.SessionId ||
            before.InstallationId != after.InstallationId || before.DeviceId != after.DeviceId ||
            !local.IsOwner || !local.HasDevice || local.RecoveryOnly ||
            client.PendingLeaseAction is not null ||
            (!local.PermanentEntitlement && !local.TrialActivationAllowed))
            return await Result(new NativeResult(NativeOutcome.Ready, null, null, null, NativeDiagnostic.None)).ConfigureAwait(false);
        // When verified access already exists the lease is left alone and the session outcome is
        // returned.
        if (local.VerifiedAccess is not null)
            return await Result(outcome).ConfigureAwait(false);
        // The refresh uses the pre-call ids, which were shown above to be unchanged.
        var refresh = await client.RefreshAutomaticAsync(before.SessionId,
            before.InstallationId, before.DeviceId!, ct).ConfigureAwait(false);
        return await Result(refresh).ConfigureAwait(false);
    }

    public async Task<AccountActionResult> UpdateAfterPairing(CancellationToken ct)
    {
        // Taking the approval clears it, so a second call finds nothing and returns Connected.
        var approval = Interlocked.Exchange(ref pairingActivation, null);
        // The window is half-open. With ConfirmedAt 1000 and Deadline 1120, it runs at 1119 but
        // not at 999 or 1120.
        if (approval is null || clock.Now < approval.ConfirmedAt || clock.Now >= approval.Deadline)
            return await Result(new NativeResult(NativeOutcome.Connected, null, null, null,
                NativeDiagnostic.None)).ConfigureAwait(false);
        if (!await MatchesPairing(approval, ct).ConfigureAwait(false))
            return await Result(new NativeResult(NativeOutcome.Connected, null, null, null,
                NativeDiagnostic.None)).ConfigureAwait(false);
        // Permanent licences without a device activate using the confirmed pairing's session,
        // installation and window.
        if (approval.Mode == PairingLeaseMode.PermanentActivate)
            return await Result(await client.ActivateAfterConfirmedPairingAsync(approval.Session,
                approval.Installation, approval.ConfirmedAt, approval.Deadline, ct).ConfigureAwait(false)).ConfigureAwait(false);
        // Permanent refresh goes through the automatic check, and the trial path goes through the
        // ordinary update; both keep revalidating the approval.
        return await (approval.Mode == PairingLeaseMode.PermanentRefresh
            ? CheckAutomaticCore(ct, approval)
            : UpdateCore(ct, approval)).ConfigureAwait(false);
    }

    private async Task<bool> MatchesPairing(PairingActivation approval, CancellationToken ct)
    {
        // Cancellation or a clock outside the approval window fails the match without reading the
        // store.
        if (ct.IsCancellationRequested || clock.Now < approval.ConfirmedAt || clock.Now >= approval.Deadline) return false;
        var saved = await store.LoadAsync(ct).ConfigureAwait(false);
        // Stored state must be clean with no pending pairing, must not carry a last-seen time
        // after now, must match the approval and the client's installation, and must hold an
        // unexpired session for the required subject.
        return saved is not null && !saved.Quarantined && saved.Pending is null &&
            saved.Reconciliation is null && saved.Session is not null &&
            saved.LastSeenUtc <= clock.Now &&
            saved.InstallationId == approval.Installation &&
            saved.InstallationId == client.InstallationId &&
            saved.Session.Receipt.SessionId == approval.Session &&
            saved.Session.Receipt.UserId == requiredSubject && saved.Session.Receipt.ExpiresAt > clock.Now;
    }

    private async Task<AccountActionResult> UpdateCore(CancellationToken ct,
        PairingActivation? approval)
    {
        // The return value is not checked; an uninitialized instance yields an all-false snapshot
        // below.
        await Initialize(false, ct).ConfigureAwait(false);
        // A failed approval match ends as Connected with no lease operation, never as a failure.
        if (approval is not null && !await MatchesPairing(approval, ct).ConfigureAwait(false))
            return await Result(new NativeResult(NativeOutcome.Connected, null, null, null,
                NativeDiagnostic.None)).ConfigureAwait(false);
        var local = await Snapshot(ct).ConfigureAwait(false);
        // Uncertain write: resume only from its pairing receipt, never a fresh poll.
        if (local.RecoveryOnly) return await Result(await client.GetSessionAsync(ct).ConfigureAwait(false)).ConfigureAwait(false);
        // Total local completion deadline happens before ordinary polling.
        if (local.PendingExpired) return await Result(
            await client.PollPairingAsync(CancellationToken.None).ConfigureAwait(false)).ConfigureAwait(false);
        // General-account mode with no bound subject stops after a connected session fetch and
        // asks for consent, with a deadline of now plus 120.
        if (generalAccount && client.RuntimeBoundSubject is null)
        {
            var beforeIdentity = await client.GetSessionAsync(ct).ConfigureAwait(false);
            if (beforeIdentity.Outcome != NativeOutcome.Connected)
                return await Result(beforeIdentity).ConfigureAwait(false);
            // Bound remote session: ask before any owner/entitlement handling
            // or lease operation.
            var identityPrompt = await client.RequestRuntimeConsentAsync(clock.Now + 120, ct).ConfigureAwait(false);
            return await Result(identityPrompt).ConfigureAwait(false);
        }
        // With a bound subject, the runtime account must still check out before the session is
        // fetched.
        if (generalAccount)
        {
            var identity = await client.CheckRuntimeAccountAsync(ct).ConfigureAwait(false);
            if (identity.Outcome != NativeOutcome.Connected) return await Result(identity).ConfigureAwait(false);
        }
        var sessionResult = await client.GetSessionAsync(ct).ConfigureAwait(false);
        if (sessionResult.Outcome != NativeOutcome.Connected) return await Result(sessionResult).ConfigureAwait(false);
        // The snapshot and the approval are rechecked after the session fetch because it may have
        // changed the stored session.
        local = await Snapshot(ct).ConfigureAwait(false);
        if (approval is not null && !await MatchesPairing(approval, ct).ConfigureAwait(false))
            return await Result(new NativeResult(NativeOutcome.Connected, null, null, null, NativeDiagnostic.None)).ConfigureAwait(false);
        // This mirrors the ownership and eligibility denial in Poll.
        if (!local.IsOwner || (!local.PermanentEntitlement && !local.TrialActivationAllowed))
            return await Result(new NativeResult(NativeOutcome.Denied, "owner_pilot_only", null, null, NativeDiagnostic.None)).ConfigureAwait(false);
        // A remote account switch can intentionally clear the old device.
        var pendingAction = allowTrialPilot ? client.PendingLeaseAction : null;
        // Activation runs when the client reports a pending activate action, or when none is
        // pending and no device is bound. With the trial pilot off, pending actions are ignored,
        // so a bound device always refreshes.
        NativeResult leaseResult = pendingAction == "activate" || (pendingAction is null && !local.HasDevice)
            ? await client.ActivateAsync(ct).ConfigureAwait(false)
            : await client.RefreshAsync(ct).ConfigureAwait(false);
        return await Result(leaseResult).ConfigureAwait(false);
    }

    public async Task<AccountActionResult> Disconnect(CancellationToken ct)
    {
        // Pairing approval, identity context and consent are dropped before logout so nothing can
        // resume against the old session.
        Interlocked.Exchange(ref pairingActivation, null);
        Interlocked.Exchange(ref identityContext, null);
        client.ClearRuntimeConsent();
        var outcome = await client.LogoutAsync(ct).ConfigureAwait(false);
        return await Result(outcome).ConfigureAwait(false);
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref identityContext, null);
        client.ClearRuntimeConsent();
        Interlocked.Exchange(ref pairingActivation, null);
        // Only the optional transport owner is disposed. The client and store are not disposed
        // here.
        transportOwner?.Dispose();
    }
}
