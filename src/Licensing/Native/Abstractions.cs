/*
 * Declares the native licensing client's vocabulary and the seams it depends on. Routes, account
 * modes, outcomes, diagnostics and local checks label requests and results. Small interfaces
 * supply time, delay, random bytes, byte protection, transport and installation identity, so each
 * can be replaced in tests. Pilot modes keep encrypted state in a journal inside an exclusively
 * created directory. That directory is pinned so later checks can detect any change to it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Talnozo.Licensing.Native;

public enum NativeRoute { PairStart, PairStartBrowser, PairExchange, PairCancel, Session, Activate, Refresh, Logout, Account }
public enum NativeAccountMode { Unknown, Ordinary, OwnerPilot, TrialPilot, FreshPilot, DisposableNoCache }
public enum NativeOutcome { Ready, Pending, Connected, Verified, Cancelled, Expired, Unavailable, Denied, ProtocolError, Busy, LocalOnlyLogout, LoggedOut, ReconciliationRequired, Stale, Replay, WriteFailed }
public enum NativeDiagnostic { None, Network, Response, ReceiptBinding, ProofFormat, ProofKey, ProofSignature, ProofClaims, DeviceLimit, AccountMismatch, Expired, Revoked, LocalState, ServerUnavailable, RateLimited, RemoteUnconfirmed, Denied, SessionInvalid }
public enum NativeLocalCheck { None, Ready, ProfileOpen, Protection, Decode, Write, OperationBusy, OfflineLeaseExpired, StorageFaulted, Reconciliation, ClockRollback, SessionMissing, SessionExpired, SessionTiming, AccountBinding, DeviceBinding, LicenseKind, ProofMissing, ProofFormat, ProofKey, ProofSignature, ProofClaims, LeaseBinding, TrialBinding, KeyInitialization, Factory, Presentation }

/// <summary>
/// Time is exposed as a plain long, so callers compare numbers rather than date types.
/// </summary>
public interface INativeClock { long Now { get; } }
public interface INativeDelay { Task WaitAsync(TimeSpan duration, CancellationToken cancellation); }
public interface INativeRandom { void Fill(Span<byte> bytes); }
/// <summary>
/// Unprotect is expected to reverse Protect on the same value.
/// </summary>
public interface INativeByteProtector { byte[] Protect(byte[] value); byte[] Unprotect(byte[] value); }
public interface INativeTransport { Task<NativeReply> SendAsync(NativeRequest request, CancellationToken cancellation); }
/// <summary>
/// Receives a proposed installation id and returns the id to use, which may differ.
/// </summary>
public interface INativeInstallationIdentity { string Resolve(string proposedInstallationId); }
public interface IPilotDirectoryPin : IDisposable { void VerifyUnchanged(); }
/// <summary>
/// The journal stores protected ciphertext. ReadLast returns the latest appended record, and
/// VerifyOwned checks that the journal still belongs to this holder.
/// </summary>
public interface IPilotStateJournal : IDisposable { void VerifyOwned(); byte[] ReadLast(); void Append(byte[] ciphertext); }
/// <summary>
/// The creation and claim methods are exclusive, so they are meant to fail rather than reuse an
/// existing directory, file or journal.
/// </summary>
public interface IFreshPilotFileSystem { string LocalApplicationData { get; } IPilotDirectoryPin PinDirectory(string path); bool DirectoryExists(string path); void CreateDirectoryExclusive(string path); IDisposable ClaimFileExclusive(string root); IReadOnlyList<string> EntryNames(string root); IPilotStateJournal CreateJournalExclusive(string root); }
public enum NativeStoreResult { Completed, Missing, Failed, Cancelled, GateFailure, ProtocolCorrupt, ProtectionFailure, TemporaryWriteFailure, TemporaryFlushFailure, ReplaceFailure, CleanupFailure }
public enum NativeStoreStage { Read, Create, Save, TemporaryRemoval }
public interface IWebsitePluginSecurity { Task DeactivateOwnDeviceAsync(OwnDeviceDeactivation request, CancellationToken cancellation); Task RevokeAllPluginSessionsAsync(RevokeAllPluginSessions request, CancellationToken cancellation); }
