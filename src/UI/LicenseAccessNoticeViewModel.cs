using System.ComponentModel;
using System.Windows.Input;
using Talnozo.Licensing;

namespace Talnozo.UI;

// Presentation state for a "Premium is not available right now" notice.
// It contains exactly one message, one primary action, and one close
// control. The primary action is selected at show time from a snapshot of
// the account-panel view and the feature gate state.
public sealed class LicenseAccessNoticeViewModel : Observable, IDisposable
{
    /// <summary>
    /// Fields below are written only on the thread that raises the commands and events; generation
    /// checks assume that.
    /// </summary>
    private readonly Strings text;
    private readonly Func<AccountPanelController?> controller;
    private readonly FeatureGateService features;
    private readonly Action openSettings;
    private bool visible;
    private bool busy;
    private bool disposed;
    private Feature feature;
    private LicenseAccessNoticeKind kind;
    // Incremented whenever the notice is shown, dismissed or disposed. A
    // primary action captures the generation when it starts; if it has moved
    // on by the time the action completes, the result is not presented.
    private int generation;

    public Strings Text => text;
    public bool Visible
    {
        get => visible;
        private set => Set(ref visible, value);
    }
    public bool Busy
    {
        get => busy;
        private set
        {
            if (Set(ref busy, value)) NotifyText();
        }
    }
    public Feature Feature => feature;
    public LicenseAccessNoticeKind Kind => kind;
    public string Title => text[kind == LicenseAccessNoticeKind.Success ? "AccessNoticeSuccessTitle" : "AccessNoticeTitle"];
    public string Message => Busy ? text["AccessNoticeWorking"] : text.Format(MessageKey(kind), FeatureLabel(feature));
    public string PrimaryLabel => text[kind switch
    {
        LicenseAccessNoticeKind.SignIn => "AccountSignIn",
        LicenseAccessNoticeKind.Refresh => "AccountUpdate",
        _ => "AccessNoticeOpenSettings",
    }];
    public bool ShowPrimary => Visible && kind != LicenseAccessNoticeKind.Success;
    public ICommand Primary { get; }
    public ICommand Close { get; }

    public LicenseAccessNoticeViewModel(
        Strings text,
        Func<AccountPanelController?> controller,
        FeatureGateService features,
        Action openSettings)
    {
        this.text = text;
        this.controller = controller;
        this.features = features;
        this.openSettings = openSettings;
        // The second delegate publishes a Network notice for the current feature; the guard mirrors
        // the checks at the top of RunPrimary so the button disables while work runs.
        Primary = new AsyncCommand(_ => RunPrimary(), _ => Publish(feature, LicenseAccessNoticeKind.Network), _ => !disposed && Visible && ShowPrimary && !Busy);
        Close = new Command(_ => Dismiss(), _ => !disposed && Visible);
        // Unsubscribed in Dispose; without that the strings object would keep this view model
        // alive.
        text.PropertyChanged += LanguageChanged;
    }

    // Entry point for a newly-denied premium action. Re-entering the same
    // feature while the notice is already presenting the same state keeps
    // the generation, but any state change establishes a fresh generation.
    public void Show(Feature deniedFeature)
    {
        // Non-premium features never raise the notice, so callers can pass every denial through
        // here.
        if (disposed || !IsPremium(deniedFeature)) return;
        // Never cut an in-flight sign-in or refresh off; a denial triggered
        // while work is running is dropped.
        if (Busy) return;
        LicenseAccessNoticeKind next = Classify(controller()?.View, features.State);
        // Same feature and same state while visible: no republish, and the generation stays, so a
        // running action's result is still shown.
        if (Visible && feature == deniedFeature && kind == next) return;
        generation++;
        Publish(deniedFeature, next);
    }

    public void Dismiss()
    {
        if (disposed) return;
        generation++;
        Visible = false;
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task RunPrimary()
    {
        if (disposed || !Visible || Busy) return;
        AccountPanelController? current = controller();
        // No controller, or a kind without its own account action: the notice closes and settings
        // open instead.
        if (current is null || kind is not (LicenseAccessNoticeKind.SignIn or LicenseAccessNoticeKind.Refresh))
        {
            generation++;
            Visible = false;
            openSettings();
            CommandManager.InvalidateRequerySuggested();
            return;
        }
        // Captured before awaiting; a Show, Dismiss or Dispose during the await moves generation
        // on and the result is dropped below.
        int request = generation;
        // An empty id before the refresh means there was no account to compare, so the
        // account-change check is skipped.
        string accountBefore = current.View.Local.AccountId;
        LicenseAccessNoticeKind action = kind;
        Busy = true;
        try
        {
            if (action == LicenseAccessNoticeKind.SignIn) await current.Connect();
            else await current.Update();
            // After the await the notice may have been dismissed, replaced or disposed; presenting
            // now would overwrite a newer state.
            if (disposed || request != generation || !Visible) return;
            // If a refresh now reports a different account, the notice is
            // stale and is not re-presented for the old account.
            string accountAfter = current.View.Local.AccountId;
            if (action == LicenseAccessNoticeKind.Refresh
                && accountBefore.Length > 0
                && !string.Equals(accountBefore, accountAfter, StringComparison.Ordinal))
            {
                generation++;
                Visible = false;
                return;
            }
            if (features.Allows(feature))
            {
                // Replace the existing notice with one success state rather
                // than layering a second card.
                Publish(feature, LicenseAccessNoticeKind.Success);
                return;
            }
            // Otherwise keep one notice and one primary action, with the block
            // category re-read from the current account/gate result.
            Publish(feature, Classify(current.View, features.State));
        }
        finally
        {
            // Busy is cleared even when Connect or Update throws, so the button is re-enabled;
            // skipped after Dispose to avoid raising change events.
            if (!disposed) Busy = false;
        }
    }

    /// <summary>
    /// Order matters: the first matching rule wins. No view means sign-in; a missing session is
    /// sign-in unless only recovery or a pending expiry remains; device limit, network and
    /// revocation come before expiry, and expiry before the refresh cases.
    /// </summary>
    internal static LicenseAccessNoticeKind Classify(AccountPanelView? view, LicenseState gateState)
    {
        if (view is null) return LicenseAccessNoticeKind.SignIn;
        if (!view.Local.HasSession)
        {
            // RecoveryOnly or PendingExpired without a session can still be refreshed rather than
            // needing a fresh sign-in.
            return view.Local.RecoveryOnly || view.Local.PendingExpired ? LicenseAccessNoticeKind.Refresh : LicenseAccessNoticeKind.SignIn;
        }
        string detailKey = view.DetailKey;
        if (detailKey == "AccountErrorDeviceLimit") return LicenseAccessNoticeKind.DeviceLimit;
        if (view.State == AccountUiState.NetworkError
            || detailKey is "AccountErrorNetwork" or "AccountErrorServer" or "AccountErrorRateLimit")
        {
            return LicenseAccessNoticeKind.Network;
        }
        if (view.State == AccountUiState.Revoked
            || detailKey is "AccountErrorRevoked" or "AccountErrorDenied" or "AccountErrorAccount")
        {
            return LicenseAccessNoticeKind.NotCovered;
        }
        // An expired session: signing in again makes Premium available.
        if (view.Local.SessionExpired) return LicenseAccessNoticeKind.SignIn;
        if (gateState == LicenseState.Expired
            || (view.State == AccountUiState.Expired && !view.Local.SessionExpired && !view.Local.PendingExpired)
            || detailKey == "AccountErrorExpired")
        {
            return LicenseAccessNoticeKind.ExpiredOrMissing;
        }
        if (view.State is AccountUiState.Connected or AccountUiState.RecoveryRequired
            || gateState is LicenseState.Connecting or LicenseState.Unavailable
            || view.Local.PendingExpired)
        {
            return LicenseAccessNoticeKind.Refresh;
        }
        // Anything not matched, such as a known gate state on an account in no special state, is
        // treated as not covered.
        return LicenseAccessNoticeKind.NotCovered;
    }

    /// <summary>
    /// Feature and kind are set before Visible and the notifications, so bindings reading Title,
    /// Message or ShowPrimary see the new state.
    /// </summary>
    private void Publish(Feature deniedFeature, LicenseAccessNoticeKind next)
    {
        feature = deniedFeature;
        // Requery is forced so Primary and Close pick up the new Visible and ShowPrimary at once.
        kind = next;
        Visible = true;
        NotifyText();
        Changed(nameof(Feature));
        Changed(nameof(Kind));
        CommandManager.InvalidateRequerySuggested();
    }

    private void NotifyText()
    {
        Changed(nameof(Title));
        Changed(nameof(Message));
        Changed(nameof(PrimaryLabel));
        Changed(nameof(ShowPrimary));
    }

    /// <summary>
    /// Unlisted features fall back to the general premium label.
    /// </summary>
    private string FeatureLabel(Feature value) => text[value switch
    {
        Feature.ImportFamily or Feature.PrepareTypes or Feature.PlaceFamily => "AccessFeatureFamilyImport",
        Feature.EditMaterial or Feature.SaveMaterial => "AccessFeatureMaterialEditing",
        Feature.Paint or Feature.RemovePaint => "AccessFeatureMaterialPainting",
        Feature.Eyedropper => "AccessFeatureEyedropper",
        Feature.PremiumColors => "AccessFeatureColorTools",
        _ => "AccessFeaturePremium",
    }];

    /// <summary>
    /// Success and any unlisted kind share the success message.
    /// </summary>
    private static string MessageKey(LicenseAccessNoticeKind value) => value switch
    {
        LicenseAccessNoticeKind.SignIn => "AccessNoticeSignIn",
        LicenseAccessNoticeKind.Refresh => "AccessNoticeRefresh",
        LicenseAccessNoticeKind.Network => "AccessNoticeNetwork",
        LicenseAccessNoticeKind.DeviceLimit => "AccessNoticeDeviceLimit",
        LicenseAccessNoticeKind.ExpiredOrMissing => "AccessNoticeExpired",
        LicenseAccessNoticeKind.NotCovered => "AccessNoticeNotCovered",
        _ => "AccessNoticeSuccess",
    };

    /// <summary>
    /// Must stay in step with FeatureLabel; a feature left out here is never shown even if it has a
    /// label.
    /// </summary>
    private static bool IsPremium(Feature value) => value is Feature.ImportFamily or Feature.PrepareTypes or Feature.PlaceFamily
        or Feature.EditMaterial or Feature.SaveMaterial or Feature.Paint or Feature.RemovePaint
        or Feature.Eyedropper or Feature.PremiumColors;
    private void LanguageChanged(object? sender, PropertyChangedEventArgs e) => NotifyText();

    /// <summary>
    /// Repeat calls are no-ops; bumping generation makes any pending primary action drop its
    /// result.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        generation++;
        text.PropertyChanged -= LanguageChanged;
        Visible = false;
    }
}
