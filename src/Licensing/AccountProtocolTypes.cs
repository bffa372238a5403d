/*
 * Defines the data shapes and contracts shared by an account licensing backend and a browser
 * helper. A backend loads an AccountLocalSnapshot and answers each action with an
 * AccountActionResult that pairs a NativeResult with a fresh snapshot. Default interface members
 * let implementations skip optional steps: automatic checks only reload local state, identity
 * confirmation is refused, and browser operations throw or report false unless overridden.
 */
using Talnozo.Licensing.Native;

namespace Talnozo.Licensing;

/// <summary>
/// The property target on HumanCode puts JsonIgnore on the generated property, so JSON carries only
/// the nine positional flags plus BrowserMode, RecognitionTag, PilotProfile and
/// SoftwareInstallationId; every other member stays in memory only.
/// </summary>
public sealed record AccountLocalSnapshot(bool HasSession = false, bool HasPending = false, bool PendingExpired = false, bool RecoveryOnly = false, bool IsOwner = false, bool PermanentEntitlement = false, bool HasDevice = false, bool VerifiedPermanentLease = false, bool SessionExpired = false, [property: System.Text.Json.Serialization.JsonIgnore] string HumanCode = "")
{
    [System.Text.Json.Serialization.JsonIgnore]
    public NativeLocalDiagnostic LocalDiagnostic { get; init; } = new();
    [System.Text.Json.Serialization.JsonIgnore]
    public NativeStoreObservation LatestStoreObservation { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public VerifiedFeatureAccess VerifiedAccess { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool TrialActivationAllowed { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool VerifiedTrialLease { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public VerifiedAccountLicense LicenseEvidence { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public VerifiedTrialExpiration TrialExpiration { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool GeneralAccount { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool RequiresIdentityConsent { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string IdentityConsentToken { get; init; } = "";
    [System.Text.Json.Serialization.JsonIgnore]
    public string IdentityConsentEmail { get; init; } = "";
    [System.Text.Json.Serialization.JsonIgnore]
    public string AccountId { get; init; } = "";
    [System.Text.Json.Serialization.JsonIgnore]
    public string AccountLabel { get; init; } = "";
    public bool BrowserMode { get; init; }
    public string RecognitionTag { get; init; } = "";
    public string PilotProfile { get; init; } = "";
    public string SoftwareInstallationId { get; init; } = "";
    /// <summary>
    /// Replaces the record's generated ToString, which would print every member, including account
    /// identifiers and consent values, into logs or debugger views.
    /// </summary>
    public override string ToString() => "AccountLocalSnapshot [redacted]";
}

/// <summary>
/// Every backend action returns the outcome together with the snapshot loaded afterwards, so
/// callers can refresh their state from a single value.
/// </summary>
public sealed record AccountActionResult(NativeResult Result, AccountLocalSnapshot Snapshot)
{
    public override string ToString() => "AccountActionResult [redacted]";
}

public interface IAccountBackend : IDisposable
{
    /// <summary>
    /// The default returns a new, empty diagnostic on each read, so implementers that keep no
    /// diagnostics need not override it.
    /// </summary>
    NativeLocalDiagnostic LocalDiagnostic => new();
    Task<AccountLocalSnapshot> LoadLocal(CancellationToken cancellation);
    Task<AccountActionResult> BeginConnect(CancellationToken cancellation);
    Task<AccountActionResult> Poll(CancellationToken cancellation);
    Task<AccountActionResult> Cancel(CancellationToken cancellation);
    Task<AccountActionResult> Update(CancellationToken cancellation);
    Task<AccountActionResult> Disconnect(CancellationToken cancellation);
    /// <summary>
    /// Unless overridden, the step after pairing behaves exactly like a plain Update.
    /// </summary>
    Task<AccountActionResult> UpdateAfterPairing(CancellationToken cancellation) => Update(cancellation);

    // Ordinary silent checking reads local state.
    // It never crosses the account confirmation gate or opens a browser.
    async Task<AccountActionResult> CheckAutomatic(CancellationToken cancellation)
    {
        // The outcome is Ready no matter what the loaded snapshot contains.
        var result = new NativeResult(NativeOutcome.Ready);
        var snapshot = await LoadLocal(cancellation).ConfigureAwait(false);
        return new AccountActionResult(result, snapshot);
    }

    // The default implementation refuses the request rather than crossing an
    // unverified authority boundary.
    async Task<AccountActionResult> ConfirmIdentity(string consentToken, bool approved, CancellationToken cancellation)
    {
        // Even on refusal the current local snapshot is still loaded and returned, so the caller
        // sees up-to-date state alongside the denial reason.
        var result = new NativeResult(NativeOutcome.Denied, "account_confirmation_required");
        var snapshot = await LoadLocal(cancellation).ConfigureAwait(false);
        return new AccountActionResult(result, snapshot);
    }

    /// <summary>
    /// Null means there is no pending browser connection to act on.
    /// </summary>
    BrowserConnectionIntent TakeBrowserIntent() => null;
}

public interface IAccountBrowser
{
    void OpenCleanConnectPage();
    /// <summary>
    /// Optional browser actions fail loudly by default instead of silently doing nothing.
    /// </summary>
    void OpenPublicSite() => throw new NotSupportedException();
    void OpenActivationPage() => throw new NotSupportedException();
    /// <summary>
    /// False by default, so identity is treated as unconfirmed unless an implementation confirms
    /// it.
    /// </summary>
    Task<bool> ConfirmVerifiedAccountAsync(string email, CancellationToken cancellation) => Task.FromResult(false);
    void OpenBrowserConnection(BrowserConnectionIntent intent) => throw new NativeProtocolException();
}
