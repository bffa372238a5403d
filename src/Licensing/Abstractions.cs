/*
 * Defines the licensing vocabulary and the adapter contracts the account flow is built from:
 * features, license and account states, verification failures, diagnostic and startup stages, and
 * interfaces for browser pairing, session storage, activation, refresh, revocation and envelope
 * verification. Pairing starts an attempt that shows a code and a browser address; completing it
 * yields a session, which the store persists. Activation and refresh exchange a session for a byte
 * envelope, and verification turns that envelope into a LicenseState. The dispatcher runs actions
 * on a chosen thread.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Talnozo.Licensing;

public enum Feature
{
    /// <summary>
    /// Every member has an explicit number, so inserting or reordering members leaves existing
    /// values unchanged.
    /// </summary>
    BrowseLibrary = 0, SearchLibrary = 1, OrganizeLibrary = 2, Collections = 3, ExportRecovery = 4,
    ReadMaterials = 5, ReadColors = 6, Account = 7, License = 8,
    ImportFamily = 9, PrepareTypes = 10, PlaceFamily = 11, EditMaterial = 12, SaveMaterial = 13,
    Paint = 14, RemovePaint = 15, Eyedropper = 16, PremiumColors = 17
}

public enum LicenseState { SignedOut, Connecting, TrialActive, Permanent, Expired, OfflineValid, Unavailable }

public enum AccountEntryMode { Loading, SignIn, Pairing, Verifying, Licensed, RetainedReadOnly, TrialEnded }

public enum AccountUiState { SignedOut, Pairing, Connected, Permanent, Expired, NetworkError, Revoked, RecoveryRequired, OwnerOnly, Trial, TrialUnavailable, ProfileFailed, Error }

public enum AccountTimeKind { None, Days, LessThanDay, Expired }

public enum LeaseVerificationFailure
{
    /// <summary>
    /// None means verification passed; each other member names the step at which an envelope was
    /// rejected.
    /// </summary>
    None, Envelope, Encoding, Header, UnknownKey, Key, Signature, Payload, Claims
}

public enum AccountDiagnosticSink
{
    Unconfigured, Written, Failed, Discarded
}

public enum AccountStartupStage
{
    TraceCreated, StartupEntered, StartupFailed, ControllerCreated, AccountConfigured, PageConstructed,
    DockRegistered, PageLoaded, AttachRequested, AttachUnavailable, AttachBusy, AttachDisposed,
    FactoryBegin, FactoryReady, LoadLocalBegin, LoadLocalCompleted, PresentCommitted, ChangedDelivered,
    PanelRefreshed, AttachFailed, AttachCancelled, AttachFinished, EntryLoaded, EntryApplied, PageUnloaded
}

public static class AccountPublicLinks
{
    public const string BuyNow = "https://talnozo.com/";
    public const string ActivateCode = "https://talnozo.com/";
}

public interface IBrowserLauncher
{
    Task OpenConnectAsync(System.Threading.CancellationToken cancellation);
    Task OpenLicenseAsync(System.Threading.CancellationToken cancellation);
}

public interface IBrowserPairingAdapter
{
    /// <summary>
    /// The returned attempt is disposable, so the caller owns it and must dispose it whether or not
    /// pairing completes.
    /// </summary>
    Task<IPairingAttempt> StartAsync(System.Threading.CancellationToken cancellation);
}

public interface IPairingAttempt : IDisposable
{
    string PairingCode { get; }
    Uri BrowserUri { get; }
    Task<IInstallationSession> CompleteAsync(System.Threading.CancellationToken cancellation);
}

public interface ISessionStore
{
    /// <summary>
    /// Returns null when no session is stored.
    /// </summary>
    Task<IInstallationSession?> LoadAsync(System.Threading.CancellationToken cancellation);
    Task SaveAsync(IInstallationSession session, System.Threading.CancellationToken cancellation);
    Task ClearAsync(System.Threading.CancellationToken cancellation);
}

public interface IActivationAdapter
{
    /// <summary>
    /// The operation id ties this activation to one licensing operation, the same type revocation
    /// takes.
    /// </summary>
    Task<ReadOnlyMemory<byte>> ActivateAsync(IInstallationSession session, LicenseOperationId operationId, System.Threading.CancellationToken cancellation);
}

public interface IEntitlementRefreshAdapter
{
    Task<ReadOnlyMemory<byte>> RefreshAsync(IInstallationSession session, System.Threading.CancellationToken cancellation);
}

public interface IActivationRevocationAdapter
{
    Task RevokeAsync(IInstallationSession session, LicenseOperationId operationId, System.Threading.CancellationToken cancellation);
}

public interface IEntitlementVerificationAdapter
{
    /// <summary>
    /// Maps a raw envelope to a license state instead of throwing on an invalid one.
    /// </summary>
    Task<LicenseState> VerifyAsync(ReadOnlyMemory<byte> envelope, System.Threading.CancellationToken cancellation);
}

/// <summary>
/// A signed-in installation's session, as a pairing completes it; the native client's StoredSession
/// is one.
/// </summary>
public interface IInstallationSession { }

public interface IAccountDispatcher
{
    Task Invoke(Action action);
}
