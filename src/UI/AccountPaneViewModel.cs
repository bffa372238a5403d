/*
 * Projects an account controller's view state into localized strings, visibility flags and
 * commands for a WPF account pane. Attach awaits the controller's attach, then starts a 30-second
 * background timer that re-projects time-dependent text. Controller change events and language
 * changes trigger a full refresh that also records a startup diagnostic. Each refresh re-evaluates
 * the license evidence, publishes derived access to the feature gate and raises change
 * notifications for the bound properties. Two adapters complete the file: one runs actions on the
 * UI dispatcher unless it is shutting down, and one shows a modal account confirmation and opens
 * pages through the shell.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Talnozo.Licensing;
using Talnozo.Licensing.Native;

namespace Talnozo.UI;

public sealed class AccountPaneViewModel : Observable, IDisposable
{
    readonly AccountPanelController controller;
    readonly FeatureGateService features;
    bool disposed;
    DispatcherTimer timer;
    AccountTimeFrame timeFrame;

    public AccountPanelController EntryController => controller;
    public bool EntryOwnsAttachment { get; set; }
    public Strings Text { get; }
    public bool Available => controller.Available;
    /// <summary>
    /// While busy, the working text wins except during pairing. A trial pilot in OwnerOnly gets its
    /// own key. Otherwise the key is "AccountState" plus the enum name, so state Revoked looks up
    /// "AccountStateRevoked".
    /// </summary>
    public string Status => Text[controller.View.Busy && controller.View.State != AccountUiState.Pairing ? "AccountWorking" : controller.TrialPilot && controller.View.State == AccountUiState.OwnerOnly
        ? "AccountStateTrialOnly"
        : "AccountState" + controller.View.State];
    bool GeneralAccount => controller.View.Local.GeneralAccount;
    /// <summary>
    /// PilotScope, PilotHint and UpdateHint share one precedence: general account first, then trial
    /// pilot, then the default pilot text.
    /// </summary>
    public string PilotScope => Text[GeneralAccount ? "AccountGeneralScope" : controller.TrialPilot ? "AccountTrialPilotScope" : "AccountPilotScope"];
    public string PilotHint => Text[GeneralAccount ? "AccountGeneralHint" : controller.TrialPilot ? "AccountTrialPilotHint" : "AccountPilotHint"];
    public string UpdateHint => Text[GeneralAccount ? "AccountGeneralUpdateHint" : controller.TrialPilot ? "AccountTrialUpdateHint" : "AccountUpdateHint"];
    /// <summary>
    /// An empty DetailKey gives an empty string with no lookup, and HasDetail is false for it.
    /// </summary>
    public string Detail => controller.View.DetailKey.Length == 0 ? "" : Text[controller.View.DetailKey];
    public bool HasDetail => Detail.Length > 0;
    /// <summary>
    /// Joins the local diagnostic, an optional store-observation line and the startup trace with
    /// newlines. The observation line appears only when an observation exists.
    /// </summary>
    public string LocalDiagnostic => controller.View.Local.LocalDiagnostic.SafeText
        + (controller.View.Local.LatestStoreObservation is { } observed ? "\nLatest store observation (not a live poll): " + observed.SafeText : "")
        + "\n" + controller.Startup.SafeText;
    public string Code => controller.HumanCode;
    public bool HasCode => Code.Length > 0;
    public bool ShowCancel => controller.CanCancel;
    public bool ShowDisconnect => controller.View.Local.HasSession && !controller.View.Local.RecoveryOnly;
    public bool Confirming => controller.View.ConfirmDisconnect;
    public bool ShowSignIn => !controller.View.Local.HasSession || controller.View.Local.SessionExpired;
    /// <summary>
    /// Connected needs a session that is unexpired, not recovery-only and not in the Revoked state.
    /// ShowSignIn and ShowDisconnect test subsets of the same session flags.
    /// </summary>
    public bool IsConnected => controller.View.Local.HasSession && !controller.View.Local.SessionExpired && !controller.View.Local.RecoveryOnly && controller.View.State != AccountUiState.Revoked;
    public string ConnectionStatus => controller.CheckingAutomatic ? Text["AccountEntryChecking"] : IsConnected ? Text["AccountStateConnected"] : Status;
    /// <summary>
    /// Falls back from the label to the account id, then to an em dash.
    /// </summary>
    public string Identity => controller.View.Local.AccountLabel.Length > 0
        ? controller.View.Local.AccountLabel
        : controller.View.Local.AccountId.Length > 0 ? controller.View.Local.AccountId : "—";
    /// <summary>
    /// Evidence shows only if it exists and the state is not Revoked, Expired or NetworkError. It
    /// also needs verified access or an offline proof evaluated as Expired. In that last case
    /// ProofStatus shows the offline-expired text.
    /// </summary>
    bool DisplayEvidence => controller.View.Local.LicenseEvidence is { } evidence
        && controller.View.State is not (AccountUiState.Revoked or AccountUiState.Expired or AccountUiState.NetworkError)
        && (controller.View.Local.VerifiedAccess is not null || timeFrame?.OfflineProof.Kind == AccountTimeKind.Expired);
    /// <summary>
    /// Revoked and Expired states override any evidence. Without displayable evidence, a session
    /// shows the verify-needed text and no session shows an em dash. Any evidence kind other than
    /// Permanent is labelled as a trial.
    /// </summary>
    public string LicenseKind => controller.View.State == AccountUiState.Revoked ? Text["AccountStateRevoked"]
        : controller.View.State == AccountUiState.Expired ? Text["AccountLicenseExpired"]
        : !DisplayEvidence ? controller.View.Local.HasSession ? Text["AccountVerifyNeeded"] : "—"
        : Text[controller.View.Local.LicenseEvidence!.Kind == LicenseState.Permanent ? "AccountKindPermanent" : "AccountKindTrial"];
    /// <summary>
    /// Days 1 uses the singular key and Days 5 formats "AccountDaysLeft" with 5. A null value or
    /// any unlisted kind gives an empty string, which hides the row through ShowTrialRemaining.
    /// </summary>
    string Remaining(AccountTimeValue? value) => value?.Kind switch
    {
        AccountTimeKind.Days => value.Days == 1 ? Text["AccountOneDayLeft"] : Text.Format("AccountDaysLeft", value.Days),
        AccountTimeKind.LessThanDay => Text["AccountLessDayLeft"],
        AccountTimeKind.Expired => Text["AccountLicenseExpired"],
        _ => ""
    };
    /// <summary>
    /// Reads the time frame cached at the last refresh, so the remaining time is only as fresh as
    /// the last timer tick or event.
    /// </summary>
    public string TrialRemaining => DisplayEvidence && controller.View.Local.LicenseEvidence!.Kind == LicenseState.TrialActive ? Remaining(timeFrame?.Trial) : "";
    public bool ShowTrialRemaining => TrialRemaining.Length > 0;
    public bool ShowProof => DisplayEvidence;
    public string ProofStatus => timeFrame?.OfflineProof.Kind == AccountTimeKind.Expired ? Text["AccountOfflineExpired"] : Text["AccountOfflineVerified"];
    /// <summary>
    /// ProofExpiresAt is treated as Unix seconds and shown in UTC.
    /// </summary>
    public string ProofHint => !DisplayEvidence ? "" : Text.Format("AccountProofUntil", DateTimeOffset.FromUnixTimeSeconds(controller.View.Local.LicenseEvidence!.ProofExpiresAt).ToString("yyyy-MM-dd HH:mm 'UTC'"));
    public bool ShowTrialDisclosure => controller.ActivateAfterPairing && controller.TrialPilot && ShowSignIn && !controller.View.Local.PermanentEntitlement;
    public string ConnectLabel => controller.ActivateAfterPairing ? Text["AccountConnect"] : Text["AccountSignIn"];
    public ICommand Connect { get; }
    public ICommand Cancel { get; }
    public ICommand Update { get; }
    public ICommand AskDisconnect { get; }
    public ICommand ConfirmDisconnect { get; }
    public ICommand KeepConnected { get; }

    public AccountPaneViewModel(Strings text, AccountPanelController controller, FeatureGateService features)
    {
        Text = text; this.controller = controller; this.features = features;
        // Each command hands its work to the controller with an empty second delegate. Can-execute
        // reads controller flags, which RefreshCore makes WPF re-query.
        Connect = new AsyncCommand(_ => controller.Connect(), _ => { }, _ => controller.CanConnect);
        Cancel = new AsyncCommand(_ => controller.Cancel(), _ => { }, _ => controller.CanCancel);
        Update = new AsyncCommand(_ => controller.Update(), _ => { }, _ => controller.CanUpdate);
        AskDisconnect = new AsyncCommand(_ => controller.AskDisconnect(), _ => { }, _ => controller.CanDisconnect);
        // Enables only once the view is in its confirming state, which AskDisconnect is expected
        // to bring about.
        ConfirmDisconnect = new AsyncCommand(_ => controller.ConfirmDisconnect(), _ => { }, _ => controller.CanDisconnect && controller.View.ConfirmDisconnect);
        KeepConnected = new AsyncCommand(_ => controller.KeepConnected(), _ => { }, null);
        // These handlers keep the view model subscribed until Dispose removes them.
        controller.Changed += Refresh;
        text.PropertyChanged += LanguageChanged;
    }

    /// <summary>
    /// When EntryOwnsAttachment is set, attaching belongs to the entry controller's owner and this
    /// method does nothing.
    /// </summary>
    public async Task Attach()
    {
        if (EntryOwnsAttachment) return;
        await controller.Attach();
        // The awaited attach can finish after Dispose or without attaching. In either case refresh
        // and the timer are skipped.
        if (disposed) return; if (!controller.View.Attached) return;
        Refresh();
        // The timer is created once and reused across attach cycles. Removing the Tick handler
        // before adding it keeps repeated Attach calls from stacking handlers.
        timer ??= new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(30) };
        timer.Tick -= TimeTick;
        timer.Tick += TimeTick;
        timer.Start();
    }

    public Task CheckOnAccountView() => controller.CheckAutomatic();
    /// <summary>
    /// Ticks refresh without a diagnostic, so the startup trace does not gain a record every 30
    /// seconds.
    /// </summary>
    void TimeTick(object sender, EventArgs e) => RefreshTime();
    internal bool TimerRunning => timer?.IsEnabled == true;
    public void RefreshTime() => RefreshCore(false);

    /// <summary>
    /// Stops the timer but keeps it and its handler for the next Attach; it is skipped under the
    /// same ownership rule as Attach.
    /// </summary>
    public void Detach()
    {
        if (EntryOwnsAttachment) return;
        timer?.Stop(); controller.Detach();
    }
    void LanguageChanged(object sender, PropertyChangedEventArgs e) => Refresh();
    void Refresh() => RefreshCore(true);

    /// <summary>
    /// diagnostic is true for event-driven refreshes and false for timer ticks; the disposed check
    /// stops late events and ticks.
    /// </summary>
    void RefreshCore(bool diagnostic)
    {
        if (disposed) return;
        // Evaluates the evidence once per refresh; the trial and proof properties all read this
        // cached frame.
        var view = controller.View; timeFrame = view.Local.LicenseEvidence?.Evaluate();
        // Derived state: NetworkError maps to OfflineValid. Trial and Permanent count only
        // with the matching verified lease; everything else is SignedOut.
        var licenseState = view.State == AccountUiState.NetworkError ? LicenseState.OfflineValid
            : view.State == AccountUiState.Expired ? LicenseState.Expired
            : view.State == AccountUiState.Trial && view.Local.VerifiedTrialLease ? LicenseState.TrialActive
            : view.State == AccountUiState.Permanent && view.Local.VerifiedPermanentLease ? LicenseState.Permanent
            : LicenseState.SignedOut;
        // Runs on every refresh, timer ticks included, so feature gates follow the latest state.
        features.PublishVerifiedAccess(
            view.Local.VerifiedAccess, licenseState);
        if (diagnostic) controller.Startup.Record(AccountStartupStage.PanelRefreshed, view.State, view.Local.VerifiedAccess is not null);
        // Notifies the bound properties in two lists, the second including LocalDiagnostic.
        foreach (var property in new[] { "Status", "PilotScope", "PilotHint", "UpdateHint", "Detail", "HasDetail", "Code", "HasCode", "ShowCancel", "ShowDisconnect", "Confirming" })
            Changed(property);
        foreach (var property in new[] { "ShowSignIn", "IsConnected", "ConnectionStatus", "Identity", "LicenseKind", "TrialRemaining", "ShowTrialRemaining", "ShowProof", "ProofStatus", "ProofHint", "ShowTrialDisclosure", "ConnectLabel", "LocalDiagnostic" })
            Changed(property);
        // Makes WPF re-run the commands' can-execute predicates after the state changed.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Setting disposed first makes repeated calls, pending Attach continuations and later
    /// refreshes return early. The controller is disposed here, so this view model owns it.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return; disposed = true;
        if (timer is not null) { timer.Stop(); timer.Tick -= TimeTick; }
        Text.PropertyChanged -= LanguageChanged;
        controller.Changed -= Refresh; controller.Dispose();
    }
}

public sealed class AccountDispatcher(Dispatcher dispatcher) : IAccountDispatcher
{
    Dispatcher target = dispatcher;

    /// <summary>
    /// Runs inline on the dispatcher thread and otherwise queues at Background priority and awaits.
    /// Once shutdown has started it returns without running. Cancellation and invalid-operation
    /// errors are swallowed only if shutdown began meanwhile.
    /// </summary>
    public async Task Invoke(Action action)
    {
        if (target.HasShutdownStarted || target.HasShutdownFinished) return;
        try
        {
            if (target.CheckAccess()) { action(); return; }
            await target.InvokeAsync(action, DispatcherPriority.Background).Task;
        }
        catch (TaskCanceledException) when (target.HasShutdownStarted) { }
        catch (InvalidOperationException) when (target.HasShutdownStarted) { }
    }
}

public sealed class CleanAccountBrowser : IAccountBrowser
{
    /// <summary>
    /// The dialog is modal, so the returned task is already complete. Acceptance counts only if
    /// cancellation was not requested at any point.
    /// </summary>
    public Task<bool> ConfirmVerifiedAccountAsync(string email, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var dialog = new Window
        {
            Title = "TALNOZO",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };
        // Tries to own the dialog by the process main window so CenterOwner places it over the
        // app; on failure the dialog still shows.
        try { new System.Windows.Interop.WindowInteropHelper(dialog).Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; }
        catch (InvalidOperationException) { }
        var layout = new StackPanel { Margin = new Thickness(22) };
        layout.Children.Add(new TextBlock { Text = "Continue as " + email + "?", FontSize = 17, TextWrapping = TextWrapping.Wrap });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new System.Windows.Controls.Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 8, 0) };
        var accept = new System.Windows.Controls.Button { Content = "Continue", IsDefault = true, Padding = new Thickness(14, 7, 14, 7) };
        cancel.Click += (_, __) => dialog.DialogResult = false;
        // Accepting after cancellation was requested still reports false.
        accept.Click += (_, __) => dialog.DialogResult = !cancellation.IsCancellationRequested;
        buttons.Children.Add(cancel);
        buttons.Children.Add(accept);
        layout.Children.Add(buttons);
        dialog.Content = layout;
        // Cancellation closes the dialog through its dispatcher, since the callback may run on
        // another thread; the registration is released when the method returns.
        using var closeWindow = cancellation.Register(() => dialog.Dispatcher.BeginInvoke(() => { if (dialog.IsVisible) dialog.Close(); }));
        return Task.FromResult(dialog.ShowDialog() == true && !cancellation.IsCancellationRequested);
    }

    public void OpenPublicSite() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://talnozo.example/") { UseShellExecute = true });

    public void OpenActivationPage() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://talnozo.example/") { UseShellExecute = true });

    /// <summary>
    /// The intent picks the destination or destinations, and each is opened through the shell.
    /// </summary>
    public void OpenBrowserConnection(BrowserConnectionIntent intent) => intent.Launch(destination => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(destination) { UseShellExecute = true }));

    public void OpenCleanConnectPage() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(NativeWire.ConnectUri) { UseShellExecute = true });
}
