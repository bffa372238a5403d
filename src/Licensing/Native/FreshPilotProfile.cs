/*
 * Sets up and guards a fresh state folder for one pilot run under the local application data
 * directory; the run is named by two environment variables. Claim checks the configured path, pins
 * every directory from the drive root down, creates the run folder and a claim file, and returns a
 * lease that re-verifies the pins and the folder's emptiness. FreshPilotInstallationBoundary binds
 * the lease to one installation id. FreshPilotStateStore encrypts state into a journal created on
 * the first save and checks the lease on every call. Any failure surfaces as
 * PilotProfileRejectedException or NativeProtocolException, and a failed store stays faulted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Talnozo.Compatibility;

namespace Talnozo.Licensing.Native
{
    /// <summary>
    /// Every rejection carries the same fixed message.
    /// </summary>
    public sealed class PilotProfileRejectedException : IOException { public PilotProfileRejectedException() : base("Fresh pilot configuration or state rejected.") { } }
    public sealed class FreshPilotProfileLease : IDisposable
    {
        /// <summary>
        /// Both variables must be non-empty for Configured to report a pilot run.
        /// </summary>
        public const string RootVariable = "TALNOZO_BROWSER_PILOT_ROOT";
        public const string RunVariable = "TALNOZO_BROWSER_PILOT_RUN_ID";
        /// <summary>
        /// An installation id that AssertFreshSoftwareId always refuses.
        /// </summary>
        public const string ProtectedInstallation = "209d23ba-31b2-4145-a708-f4d54300354c";
        public const string ClaimName = ".talnozo-pilot.claim";
        public const string JournalName = "native-session.pilot-journal";
        /// <summary>
        /// Matches only lowercase version-4 UUID text, with 4 as the version digit and 8, 9, a or b
        /// as the variant digit; \A and \z anchor the whole string, so a trailing newline fails.
        /// </summary>
        private static readonly Regex V4 = new Regex("\\A[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\\z", RegexOptions.CultureInvariant);
        private readonly IFreshPilotFileSystem fs;
        /// <summary>
        /// Everything to release on Dispose, in the order it was acquired; pins also appear here
        /// and are verified on each AssertLive.
        /// </summary>
        private readonly List<IDisposable> held;
        private readonly List<IPilotDirectoryPin> pins;
        private bool disposed;
        /// <summary>
        /// Null until CreateJournal runs; while it is null the journal file is not allowed in the
        /// folder.
        /// </summary>
        private IPilotStateJournal journal;
        public string Root { get; }
        private FreshPilotProfileLease(string root, IFreshPilotFileSystem fs, List<IDisposable> held, List<IPilotDirectoryPin> pins)
        { Root = root; this.fs = fs; this.held = held; this.pins = pins; }
        public static bool Configured(Func<string, string> read) { return !string.IsNullOrEmpty(read(RootVariable)) && !string.IsNullOrEmpty(read(RunVariable)); }
        public static string ValidateRoot(string localData, string run, string configuredRoot)
        {
            // Both paths must be absolute drive-letter paths and the run id a lowercase version-4
            // UUID.
            if (run == null || !V4.IsMatch(run) || string.IsNullOrEmpty(configuredRoot) || !Regex.IsMatch(localData, "\\A[A-Za-z]:\\\\") || !Regex.IsMatch(configuredRoot, "\\A[A-Za-z]:\\\\")) throw new PilotProfileRejectedException();
            string full, fullConfigured;
            // Malformed paths that GetFullPath cannot handle become a rejection instead of their
            // own exception.
            try { full = Path.GetFullPath(localData); fullConfigured = Path.GetFullPath(configuredRoot); } catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) { throw new PilotProfileRejectedException(); }
            // Only an already normalised, exact path under LocalApplicationData is accepted;
            // relative segments or trailing separators fail.
            if (full != localData || fullConfigured != configuredRoot || localData.EndsWith("\\", StringComparison.Ordinal) || configuredRoot != Path.Combine(full, "TALNOZO-BrowserHandoffPilot", "trial-" + run)) throw new PilotProfileRejectedException();
            // For example, with C:\Data as local data and run id r, the only accepted root is
            // C:\Data\TALNOZO-BrowserHandoffPilot\trial-r.
            return fullConfigured;
        }
        public static FreshPilotProfileLease Claim(IFreshPilotFileSystem fs, string run, string configuredRoot)
        {
            // Validation runs outside the try, so a rejection here happens before anything is
            // pinned or created.
            string expected = ValidateRoot(fs.LocalApplicationData, run, configuredRoot);
            var pins = new List<IPilotDirectoryPin>();
            var held = new List<IDisposable>();
            void Pin(string path)
            {
                // Each pin is both verified later and released on Dispose or on failure.
                IPilotDirectoryPin pin = fs.PinDirectory(path); pins.Add(pin); held.Add(pin);
            }
            void Verify() { foreach (IPilotDirectoryPin pin in pins) pin.VerifyUnchanged(); }
            try
            {
                // For a path like C:\Data this yields C:\.
                string driveRoot = Path.GetPathRoot(fs.LocalApplicationData) ?? throw new PilotProfileRejectedException();
                string current = driveRoot;
                // Every directory from the drive root down is pinned so that any later swap along
                // the path is detected.
                Pin(current);
                // For example, C:\Users\x\AppData\Local pins C:\, then C:\Users, C:\Users\x,
                // C:\Users\x\AppData and C:\Users\x\AppData\Local.
                foreach (string part in fs.LocalApplicationData.Substring(driveRoot.Length).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
                { current = Path.Combine(current, part); Pin(current); }
                string parent = Path.Combine(fs.LocalApplicationData, "TALNOZO-BrowserHandoffPilot");
                // The shared parent folder is created only when it is absent, after re-verifying
                // the existing pins.
                if (!fs.DirectoryExists(parent)) { Verify(); fs.CreateDirectoryExclusive(parent); }
                // The run folder must not already exist; each run claims a fresh directory.
                Pin(parent); Verify(); if (fs.DirectoryExists(expected)) throw new PilotProfileRejectedException();
                // Each step is followed by Verify, so a pinned directory that changes between the
                // steps aborts the claim.
                fs.CreateDirectoryExclusive(expected); Pin(expected); Verify(); held.Add(fs.ClaimFileExclusive(expected)); Verify();
                // The new folder may hold only the claim file before the lease is handed out.
                var lease = new FreshPilotProfileLease(expected, fs, held, pins); lease.AssertEmptyBeforeFirstState(); return lease;
            }
            catch
            { for (int i = held.Count - 1; i >= 0; i--) held[i].Dispose(); throw new PilotProfileRejectedException(); }
        }
        public void AssertLive()
        { if (disposed) throw new PilotProfileRejectedException(); foreach (var pin in pins) pin.VerifyUnchanged(); journal?.VerifyOwned(); }
        public void AssertEmptyBeforeFirstState()
        { AssertLive(); if (fs.EntryNames(Root).Any(n => n != ClaimName && (journal == null || n != JournalName))) throw new PilotProfileRejectedException(); }
        /// <summary>
        /// Emptiness is checked both before and after creating the journal, so an entry added
        /// alongside it is caught.
        /// </summary>
        public IPilotStateJournal CreateJournal() { AssertEmptyBeforeFirstState(); if (journal != null) throw new PilotProfileRejectedException(); journal = fs.CreateJournalExclusive(Root); held.Add(journal); AssertEmptyBeforeFirstState(); return journal; }
        /// <summary>
        /// Null, anything other than lowercase version-4 text, and the protected id all throw.
        /// </summary>
        public static void AssertFreshSoftwareId(string id) { if (id == null || !V4.IsMatch(id) || id == ProtectedInstallation) throw new NativeProtocolException(); }
        /// <summary>
        /// Repeated calls do nothing.
        /// </summary>
        public void Dispose() { if (disposed) return; disposed = true; for (int i = held.Count - 1; i >= 0; i--) held[i].Dispose(); }
    }
    public sealed class FreshPilotInstallationBoundary
    {
        /// <summary>
        /// Null until BindFresh runs.
        /// </summary>
        private FreshPilotProfileLease lease; private string installation;
        public FreshPilotInstallationBoundary(FreshPilotProfileLease lease) { this.lease = lease; }
        public string Root { get { return lease.Root; } }
        public string InstallationId { get { return installation; } }
        public bool Bound { get { return installation != null; } }
        /// <summary>
        /// Binding the same id again is accepted; a different id after binding throws.
        /// </summary>
        internal void BindFresh(string id) { lease.AssertLive(); FreshPilotProfileLease.AssertFreshSoftwareId(id); if (installation != null && installation != id) throw new NativeProtocolException(); installation = id; }
        /// <summary>
        /// Requires an earlier binding and exactly that id.
        /// </summary>
        public void AssertBound(string id) { lease.AssertLive(); FreshPilotProfileLease.AssertFreshSoftwareId(id); if (installation == null || id != installation) throw new NativeProtocolException(); }
    }
    public sealed class FreshPilotStateStore : INativeStateStore
    {
        private INativeByteProtector protector; private FreshPilotProfileLease lease; private FreshPilotInstallationBoundary boundary;
        /// <summary>
        /// The semaphore has a count of 1, so at most one operation holds it at a time.
        /// </summary>
        private bool written, faulted; private IPilotStateJournal journal; private readonly SemaphoreSlim operation;
        public FreshPilotStateStore(INativeByteProtector protector, FreshPilotProfileLease lease, FreshPilotInstallationBoundary boundary)
        { this.protector = protector; this.lease = lease; this.boundary = boundary; operation = new SemaphoreSlim(1); }
        public bool HasWrittenState { get { return written; } }
        /// <summary>
        /// No diagnostics or observations are tracked: each read returns a new empty diagnostic and
        /// a null observation.
        /// </summary>
        public NativeLocalDiagnostic LocalDiagnostic { get { return new NativeLocalDiagnostic(); } }
        public NativeStoreObservation LatestObservation { get { return null; } }
        private void Check()
        { if (faulted) throw new PilotProfileRejectedException(); try { lease.AssertLive(); } catch { faulted = true; throw; } }
        public IDisposable TryEnterOperation()
        {
            Check();
            try
            {
                // Until the first write, the folder must still hold only the claim file.
                if (!written) lease.AssertEmptyBeforeFirstState();
                // Never blocks: returns null when another operation is already in progress.
                return operation.Wait(0) ? new Release(operation) : null;
            }
            catch { faulted = true; throw; }
        }
        public Task<NativeStoredState> LoadAsync(CancellationToken cancellation)
        {
            Check();
            try
            {
                cancellation.ThrowIfCancellationRequested();
                // Before the first write there is nothing to load, so null is returned, but only
                // while the folder is still empty.
                if (!written) { lease.AssertEmptyBeforeFirstState(); return Task.FromResult<NativeStoredState>(null); }
                // After a write the journal must have a last record; a missing one is a rejection.
                journal.VerifyOwned(); byte[] ciphertext = journal.ReadLast() ?? throw new PilotProfileRejectedException();
                byte[] plain = protector.Unprotect(ciphertext);
                // The decrypted plaintext is zeroed whether decoding succeeds or fails.
                try { var state = NativeStateCodec.Decode(plain); boundary.AssertBound(state.InstallationId); return Task.FromResult(state); }
                finally { RuntimeCompat.ZeroMemory(plain); }
            }
            catch { faulted = true; throw; }
        }
        public Task CreateAsync(NativeStoredState state, CancellationToken cancellation)
        { Check(); if (written) throw new PilotProfileRejectedException(); return SaveAsync(state, cancellation); }
        public Task SaveAsync(NativeStoredState state, CancellationToken cancellation)
        {
            Check();
            try
            {
                // The state must carry the installation id the boundary already holds; saving
                // never binds an id.
                boundary.AssertBound(state.InstallationId);
                if (!written) lease.AssertEmptyBeforeFirstState();
                cancellation.ThrowIfCancellationRequested();
                // The journal is created on the first save, which rechecks the folder's emptiness
                // before and after.
                if (journal == null) journal = lease.CreateJournal();
                journal.VerifyOwned();
                byte[] bytes = NativeStateCodec.Encode(state);
                // written is set only after a successful append, so a failed first append does not
                // count as written.
                try { journal.Append(protector.Protect(bytes)); written = true; }
                finally { RuntimeCompat.ZeroMemory(bytes); }
                return Task.CompletedTask;
            }
            catch { faulted = true; throw; }
        }
        private sealed class Release : IDisposable
        { private SemaphoreSlim owner; private int disposed; public Release(SemaphoreSlim owner) { this.owner = owner; } public void Dispose() { if (Interlocked.Exchange(ref disposed, 1) == 0) owner.Release(); } }
    }
}
