/*
 * Turns an AccountPanelView into the state that the account-entry screen binds to. Apply runs the
 * view through AccountEntryPolicy to get a Decision, and the bool and string properties are
 * derived from that Decision plus local flags. Commands call the async operations on
 * IAccountEntryActions. Sign-in and the recovery actions share one busy flag, while cancel has its
 * own flag. After any change, Notify raises every derived property and asks WPF to re-check
 * command availability. Dispose unhooks the language subscription and makes Apply, Notify and the
 * commands do nothing.
 */
using System.ComponentModel;
using System.Windows.Input;
using Talnozo.Licensing;
using Talnozo.Licensing.Native;
namespace Talnozo.UI;
public sealed class AccountEntryViewModel : Observable,IDisposable
{
    /// <summary>
    /// Recover tests PublicSite, CheckLicense and ActivationPage in turn, and any other value falls
    /// through to SwitchAccount.
    /// </summary>
    private enum RecoveryCommand { PublicSite = 0, CheckLicense = 1, SwitchAccount = 2, ActivationPage = 3 }
    private readonly AccountEntryPolicy policy;
    private readonly IAccountEntryActions? actions;
    /// <summary>
    /// Shared by SignIn, BuyNow, ActivateCode, CheckLicense and SwitchAccount, so only one of them
    /// runs at a time.
    /// </summary>
    private bool commandBusy;
    private bool cancelling;
    /// <summary>
    /// Set when an action throws and cleared when the next attempt starts; it turns off
    /// CompactSignIn and selects "AccountTryAgain" unless a detail key is set.
    /// </summary>
    private bool failed;
    private bool disposed;
    /// <summary>
    /// The first SwitchAccount press only sets this, which relabels the button; a second press
    /// performs the switch.
    /// </summary>
    private bool confirmSwitch;
    private string detailKey="";
    public Strings Text { get; }
    public string ExpectedAccount { get; }
    public AccountEntryDecision Decision { get; private set; }
    public string RecognitionTag { get; private set; }="";
    public string PilotProfile { get; private set; }="";
    public string SoftwareInstallationId { get; private set; }="";
    public bool BlocksContent => Decision.BlocksContent;
    public bool IsReadOnly => Decision.IsReadOnly;
    public bool ShowSignIn => Decision.Mode is AccountEntryMode.SignIn;
    public bool ShowTrialEnded => Decision.Mode is AccountEntryMode.TrialEnded;
    public bool ShowBrand=>CompactSignIn||ShowTrialEnded;
    public bool ShowAccountIdentity => ShowEntryDetails&&!ShowTrialEnded;
    public bool ShowStatus => ShowEntryDetails&&!ShowTrialEnded;
    public string SwitchAccountLabel => confirmSwitch ? Text["ConfirmAccountSwitch"]
        : Text["SwitchAccount"];
    public bool ConfirmingSwitch => confirmSwitch&&ShowTrialEnded;
    /// <summary>
    /// For example, SignIn mode with no failure and no detail key is compact; after a failed
    /// attempt the entry details are shown.
    /// </summary>
    public bool CompactSignIn => ShowSignIn&&!failed&&detailKey.Length==0;
    public bool ShowEntryDetails => !CompactSignIn;
    public bool ShowCancel => Decision.Mode is AccountEntryMode.Pairing or AccountEntryMode.Verifying;
    public string RequestLabel => Text["ConnectionRequest"];
    public bool ShowRecognitionTag => ShowCancel&&RecognitionTag.Length>0;
    public string Title => Text[ShowTrialEnded?"TrialEnded":ShowSignIn?"AccountSignIn"
        :"AccountEntryTitle"];
    /// <summary>
    /// Precedence runs detail key, failure, trial ended, unavailable, trial disclosure, then mode.
    /// With null actions in SignIn mode, actions?.Available != true holds, so the result is
    /// "AccountEntryUnavailable".
    /// </summary>
    public string Status => Text[detailKey.Length>0?detailKey:failed?"AccountTryAgain"
        :ShowTrialEnded?"TrialEnded"
        :ShowSignIn&&actions?.Available!=true?"AccountEntryUnavailable"
        :ShowSignIn&&(actions?.StartsTrialAfterPairing??false)?"AccountTrialDisclosure"
        :Decision.Mode switch{AccountEntryMode.Loading=>"AccountEntryChecking",
            AccountEntryMode.Pairing=>"AccountEntryBrowser",
            AccountEntryMode.Verifying=>"AccountEntryChecking",
            _=>"AccountEntryExternal"}];
    public ICommand SignIn{get;}
    public ICommand Cancel{get;}
    public ICommand BuyNow { get; }
    public ICommand ActivateCode { get; }
    public ICommand CheckLicense { get; }
    public ICommand SwitchAccount { get; }
    public ICommand CancelSwitch { get; }
    public AccountEntryViewModel(Strings text,IAccountEntryActions? actions=null,

        Func<long>? utcSeconds=null,string expectedAccount="",
        bool blockExpiredTrial=false)
    {
        Text=text;
        this.actions=actions;
        policy=new(utcSeconds,blockExpiredTrial);
        ExpectedAccount=expectedAccount;
        // Evaluates an all-false, signed-out view with localLoaded false, so bindings have a
        // Decision before the first Apply.
        Decision=policy.Evaluate(new(AccountUiState.SignedOut,
            new(false,false,false,false,false,false,false,false,false,""),false,false,
            false,""),false);
        // Null actions make the ?? yield false, so SignIn stays disabled until an Available action
        // set exists.
        SignIn=new AsyncCommand(_=>Invoke(false),_=>{},
            _=>!disposed&&ShowSignIn&&(actions?.Available??false)&&!commandBusy);
        // Gated on cancelling rather than commandBusy, so Cancel stays usable while
        // BeginExternalConnection is still awaited.
        Cancel=new AsyncCommand(_=>Invoke(true),_=>{},
            _=>!disposed&&ShowCancel&&actions is not null&&!cancelling);
        BuyNow = new AsyncCommand(_ => Recover(RecoveryCommand.PublicSite), _ => { },
            _ => !disposed && ShowTrialEnded && actions is not null && !commandBusy);
        ActivateCode = new AsyncCommand(_ => Recover(RecoveryCommand.ActivationPage), _ => { },
            _ => !disposed && ShowTrialEnded && actions is not null && !commandBusy);
        CheckLicense = new AsyncCommand(_ => Recover(RecoveryCommand.CheckLicense), _ => { },
            _ => !disposed && ShowTrialEnded && (actions?.CanCheckLicense ?? false) && !commandBusy);
        SwitchAccount = new AsyncCommand(async _ =>
        {
            if (!confirmSwitch){confirmSwitch=true;Notify();return;}
            await Recover(RecoveryCommand.SwitchAccount);
        }, _ => { }, _ => !disposed && ShowTrialEnded && (actions?.CanSwitchAccount ?? false)
            && !commandBusy);
        CancelSwitch=new Command(_=>{confirmSwitch=false;Notify();},null);
        // Text keeps a reference to this handler until Dispose removes it.
        Text.PropertyChanged+=LanguageChanged;
    }
    public void Apply(AccountPanelView view,bool localLoaded=true)
    {
        if(disposed)return;
        // The Decision is set first because ShowTrialEnded reads it; leaving the trial-ended mode
        // drops any pending switch confirmation.
        Decision=policy.Evaluate(view,localLoaded);
        if(!ShowTrialEnded)confirmSwitch=false;
        RecognitionTag=view.Local.RecognitionTag;
        PilotProfile=view.Local.PilotProfile;
        SoftwareInstallationId=view.Local.SoftwareInstallationId;
        // Only keys that NativeDiagnostics.IsDetailKey accepts are kept; anything else clears the
        // detail text.
        detailKey=NativeDiagnostics.IsDetailKey(view.DetailKey)?view.DetailKey:"";
        Notify();
    }
    public bool Allows(Feature feature)=>Decision.Allows(feature);
    private async Task Recover(RecoveryCommand action)
    {
        // Repeats the command guards at execution time, so a call made after the state has changed
        // returns without acting.
        if (disposed || !ShowTrialEnded || actions is null || commandBusy) return;
        commandBusy = true; failed = false; Notify();
        try
        {
            if (action == RecoveryCommand.PublicSite) await actions.OpenPublicSite();
            else if (action == RecoveryCommand.CheckLicense) await actions.CheckLicense();
            else if (action == RecoveryCommand.ActivationPage) await actions.OpenActivationPage();
            else await actions.SwitchAccount();
        }
        catch { failed = true; }
        finally { commandBusy = false; confirmSwitch = false; Notify(); }
    }
    private async Task Invoke(bool cancel)
    {
        // Each path checks only its own busy flag, which is what lets a cancel overlap a running
        // sign-in.
        if(actions is null||disposed||(cancel?cancelling:commandBusy))return;
        if(cancel)cancelling=true;else commandBusy=true;
        // Clearing detailKey removes stale diagnostic text and lets CompactSignIn become true
        // again.
        failed=false;detailKey="";Notify();
        try{if(cancel)await actions.CancelPendingConnection();
            else await actions.BeginExternalConnection();}
        catch{failed=true;}
        finally{
            if(cancel)cancelling=false;else commandBusy=false;
            Notify();
        }
    }
    private void Notify()
    {
        if(disposed)return;
        // Every name is raised on each call, whatever actually changed.
        foreach(var name in new[]{nameof(Decision),nameof(BlocksContent),nameof(IsReadOnly),
nameof(ShowSignIn),nameof(CompactSignIn),nameof(ShowEntryDetails),
            nameof(ShowCancel),nameof(Title),nameof(Status),nameof(RecognitionTag),
            nameof(ShowRecognitionTag),nameof(RequestLabel),
            nameof(PilotProfile),nameof(SoftwareInstallationId)})Changed(name);
        foreach(var name in new[]{nameof(ShowTrialEnded),nameof(ShowBrand),
            nameof(ShowAccountIdentity),nameof(ShowStatus),
            nameof(SwitchAccountLabel),nameof(ConfirmingSwitch)}) Changed(name);
        // Needed because CanExecute depends on fields such as commandBusy, which WPF does not
        // watch.
        CommandManager.InvalidateRequerySuggested();
    }
    /// <summary>
    /// Title, Status and the labels come from the Text indexer, so a language change re-raises them
    /// all.
    /// </summary>
    private void LanguageChanged(object? sender,PropertyChangedEventArgs e)=>Notify();
    public void Dispose()
    {
        // Calling Dispose again does nothing, and the actions object is not disposed here.
        if(disposed)return;disposed=true;Text.PropertyChanged-=LanguageChanged;
    }
}
