/*
 * Keeps a lock-guarded, bounded trace of account-page startup stages and sends each entry, wrapped
 * as an exception, to an optional log callback. A plain-text summary goes to a fallback only when
 * that callback throws. AccountEntryAttachment drives the trace from the page lifecycle: Loaded
 * subscribes and attaches, then applies the view, and Unloaded reverses this. All writes share one
 * gate, so sequence numbers, the queue and the sink status stay consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Talnozo.Compatibility;

namespace Talnozo.Licensing;

public sealed class AccountStartupTrace
{
    private readonly object gate = new();
    private readonly Queue<string> events = new();
    private readonly Func<Exception, bool>? log;
    private readonly Action<string>? fallback;
    private long sequence;
    private Guid store;
    private long storeSequence;
    /// <summary>
    /// Outcome of the last log and fallback calls; both keep their default when no log callback was
    /// given, because WriteCore returns early.
    /// </summary>
    private AccountDiagnosticSink primary, marker;
    public Guid ControllerInstance { get; }
    public string LogPath { get; }

    public AccountStartupTrace(Func<Exception, bool>? log = null, Action<string>? fallback = null,
        string logPath = "", Guid? controllerInstance = null)
    {
        // Callbacks are assigned before Record runs below, so the TraceCreated entry already
        // reaches the log.
        ControllerInstance = controllerInstance ?? Guid.NewGuid(); this.log = log; this.fallback = fallback;
        // At most 512 characters are kept and control characters become '?', so the path cannot
        // break the single-line prefix.
        LogPath = new(logPath.Take(512).Select(c => char.IsControl(c) ? '?' : c).ToArray());
        Record(AccountStartupStage.TraceCreated);
    }

    public string SafeText { get { lock (gate) return Summary(); } }

    private string Prefix() => $"TALNOZO startup: pid={RuntimeCompat.ProcessId}; controller={ControllerInstance:N}; store={store:N}; storeSeq={storeSequence}; primary={primary}; marker={marker}; log={LogPath}; ";

    private string Summary() => Prefix() + string.Join(" | ", events);

    public void Record(AccountStartupStage stage, AccountUiState? state = null, bool? verified = null)
    {
        lock (gate)
        {
            var e = $"{++sequence}@{DateTime.UtcNow:O}:{stage}; state={state}; verified={verified}";
            events.Enqueue(e);
            while (events.Count > 32) events.Dequeue();
            WriteCore(new AccountStartupDiagnosticException(Prefix() + e));
        }
    }

    public void ObserveStore(Native.NativeStoreObservation observation)
    {
        lock (gate) { store = observation.StoreInstance; storeSequence = observation.Sequence; WriteCore(new Native.NativeStoreObservationException(observation)); }
    }

    public void WriteLocal(Native.NativeLocalDiagnostic diagnostic)
    {
        lock (gate) WriteCore(new Native.NativeLocalDiagnosticException(diagnostic));
    }

    private void WriteCore(Exception safeDiagnostic)
    {
        if (log is null) return; try
        { primary = log(safeDiagnostic) ? AccountDiagnosticSink.Written : AccountDiagnosticSink.Discarded; }
        catch { primary = AccountDiagnosticSink.Failed; }
        // The fallback runs only when the log callback threw, not when it returned false, and it
        // receives the whole summary rather than the one entry.
        if (primary == AccountDiagnosticSink.Failed && fallback is not null) try { fallback(Summary()); marker = AccountDiagnosticSink.Written; }
        catch { marker = AccountDiagnosticSink.Failed; }
    }

    /// <summary>
    /// Carries preformatted text as an exception to fit the log callback; ToString returns just
    /// that text, without the type name or a stack.
    /// </summary>
    private sealed class AccountStartupDiagnosticException : Exception
    {
        public AccountStartupDiagnosticException(string safeText)
        {
            this.safeText = safeText;
        }

        public override string ToString()
        {
            return safeText;
        }

        private string safeText;
    }
}

public sealed class AccountEntryAttachment
{
    private AccountPanelController controller;
    private Action<AccountPanelView, bool> apply;

    public AccountEntryAttachment(AccountPanelController controller, Action<AccountPanelView, bool> apply)
    {
        this.controller = controller; this.apply = apply;
    }

    public bool LocalLoaded { get; private set; }

    public async Task Loaded(Func<bool> isLoaded)
    {
        // Removing before adding keeps at most one Apply handler if Loaded runs again without
        // Unloaded.
        controller.Startup.Record(AccountStartupStage.PageLoaded); controller.Changed -= Apply; controller.Changed += Apply;
        // The page may have unloaded while Attach was awaited; then nothing is marked loaded or
        // applied.
        await controller.Attach(); if (!isLoaded()) return;
        LocalLoaded = true; controller.Startup.Record(AccountStartupStage.EntryLoaded); Apply();
    }

    public void Apply()
    {
        // The recorded verified flag is true whenever the local state holds any verified access.
        var v = controller.View; apply(v, LocalLoaded); controller.Startup.Record(AccountStartupStage.EntryApplied, v.State, v.Local.VerifiedAccess is not null);
    }

    public void Refresh()
    {
        apply(controller.View, LocalLoaded);
    }

    public void Unloaded()
    {
        LocalLoaded = false; controller.Changed -= Apply; controller.Detach(); controller.Startup.Record(AccountStartupStage.PageUnloaded);
    }
}
