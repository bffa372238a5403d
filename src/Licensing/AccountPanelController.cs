/*
 * Drives an account panel by running one backend operation at a time and turning each returned
 * snapshot and result into an immutable view that the UI reads. Run is the gate: it refuses work
 * while busy or disposed, throttles automatic checks, creates the backend lazily from the factory
 * on a worker thread, and always clears the busy flag and notifies afterwards. Present maps
 * snapshot and outcome into a UI state and detail key, while Notify raises Changed through the
 * dispatcher. ConnectCore handles pairing through the browser, optional identity consent and
 * optional activation, and restores local state when cancelled. Dispose cancels the running
 * operation and disposes the backend only after that operation ends.
 */
using System.Runtime.ExceptionServices;
using Talnozo.Licensing.Native;
namespace Talnozo.Licensing;
/// <summary>
/// The sync lock guards view, operation, active, activeDone, disposed, detailFromOperation,
/// lastAutomaticCheck and browserReturnPending; operation holds the kind string passed to Run and
/// is empty when idle.
/// </summary>
public sealed class AccountPanelController:IDisposable{readonly object sync=new();readonly Func<IAccountBackend>factory;readonly IAccountDispatcher dispatcher;readonly IAccountBrowser browser;readonly Action<NativeLocalDiagnostic>localDiagnostics;IAccountBackend backend;string operation="";AccountPanelView view=new(AccountUiState.SignedOut,new(false,false,false,false,false,false,false,false,false,""),false,false,false,"");CancellationTokenSource active;TaskCompletionSource<bool> activeDone;bool disposed;bool detailFromOperation;readonly TimeProvider automaticTime;readonly bool automaticChecksEnabled;long? lastAutomaticCheck;bool browserReturnPending;
public event Action Changed;
public bool Available=>factory is not null;
public bool TrialPilot{get;}
public bool ActivateAfterPairing{get;}
public AccountStartupTrace Startup{get;}
/// <summary>
/// True only while an operation started by CheckAutomatic is still running, because operation and
/// Busy are read under the same lock.
/// </summary>
public AccountPanelView View{get{lock(sync)return view;}}public bool CheckingAutomatic{get{lock(sync)return operation=="automatic"&&view.Busy;}}public string HumanCode{get{var current=View;return current.Attached&&current.State==AccountUiState.Pairing
?current.Local.HumanCode:"";}}
/// <summary>
/// Connecting is offered only with no session or an expired one, and never while recovery is
/// required or a pending pairing has expired.
/// </summary>
public bool CanConnect{get{var current=View;return Available&&current.Attached&&!current.Busy&&(!current.Local.HasSession||current.Local.SessionExpired)&&!current.Local.RecoveryOnly&&!current.Local.PendingExpired;}}
public bool CanUpdate{get{var current=View;return Available&&current.Attached&&!current.Busy
&&(current.Local.HasSession||current.Local.RecoveryOnly||current.Local.PendingExpired);}}
/// <summary>
/// This reads operation directly, so it stays true during a running connect even though the view is
/// busy; that lets Cancel interrupt the pairing.
/// </summary>
public bool CanCancel{get{lock(sync)return view.Attached&&!view.Local.RecoveryOnly&&!view.Local.PendingExpired
&&(operation=="connect"||view.Local.HasPending);}}
public bool CanDisconnect{get{var current=View;return Available&&current.Attached&&!current.Busy&&current.Local.HasSession
&&!current.Local.RecoveryOnly;}}
public AccountPanelController(Func<IAccountBackend>factory,IAccountDispatcher dispatcher,IAccountBrowser browser,bool trialPilot=false,bool activateAfterPairing=false,Action<NativeLocalDiagnostic>localDiagnostics=null,AccountStartupTrace startup=null,TimeProvider automaticTime=null,bool automaticChecksEnabled=false){
this.factory=factory;this.dispatcher=dispatcher;this.browser=browser;this.localDiagnostics=localDiagnostics;
this.automaticTime=automaticTime??TimeProvider.System;this.automaticChecksEnabled=automaticChecksEnabled;
TrialPilot=trialPilot;ActivateAfterPairing=activateAfterPairing;
Startup=startup??new(null,null);Startup.Record(AccountStartupStage.ControllerCreated);}
/// <summary>
/// Changed is raised on the dispatcher and suppressed once disposed, so handlers never see a
/// disposed controller.
/// </summary>
Task Notify()=>dispatcher.Invoke(()=>{if(!disposed){Changed?.Invoke();Startup.Record(AccountStartupStage.ChangedDelivered,View.State,View.Local.VerifiedAccess is not null);}});
async Task Present(AccountLocalSnapshot local,NativeResult result=null){
// Order sets precedence: an expired pending pairing wins over a live one, which wins over session
// expiry, owner-only, verified permanent, verified trial, plain connected and finally signed out.
var state=local.PendingExpired?AccountUiState.Expired:local.HasPending?AccountUiState.Pairing
:local.SessionExpired?AccountUiState.Expired:local.HasSession&&!local.IsOwner&&!local.GeneralAccount?AccountUiState.OwnerOnly
   :local.VerifiedPermanentLease?AccountUiState.Permanent:local.VerifiedTrialLease?AccountUiState.Trial
   :local.HasSession?AccountUiState.Connected:AccountUiState.SignedOut;
state=local.RecoveryOnly?AccountUiState.RecoveryRequired:state;
// Without an operation result the previous detail key is kept, except that verified access clears
// a key that did not come from an operation.
var key=result is null?View.DetailKey:NativeDiagnostics.DetailKey(result.Diagnostic);
if(result is null&&local.VerifiedAccess is not null&&!detailFromOperation)key="";
// A session without verified access whose local diagnostic is not None gets that diagnostic's key,
// but only when no other key is already showing.
if(result is null&&key.Length==0&&local.HasSession&&local.VerifiedAccess is null
&&local.LocalDiagnostic.Category!=NativeDiagnostic.None)key=NativeDiagnostics.DetailKey(local.LocalDiagnostic.Category);
if(result is not null){
// Transport or protocol failures show NetworkError with a retry hint unless recovery is required;
// the checks below can still override the state for specific error codes.
if(result.Outcome is NativeOutcome.Unavailable or NativeOutcome.ProtocolError){
state=local.RecoveryOnly?AccountUiState.RecoveryRequired:AccountUiState.NetworkError;
if(key.Length==0)key="AccountTryAgain";
}
if(result.Outcome==NativeOutcome.Expired||result.Error is "session_expired" or "trial_expired")
state=AccountUiState.Expired;
if(result.Error is "session_revoked" or "device_deactivated" or "license_revoked" or "access_denied")
state=AccountUiState.Revoked;
if(result.Error=="owner_pilot_only")state=AccountUiState.OwnerOnly;
// A local-only logout, or a revocation the server did not confirm, flags that the remote side may
// still hold the session; SwitchAccount checks for this key.
if(result.Outcome==NativeOutcome.LocalOnlyLogout
||result.RemoteRevocationConfirmed is false)key="AccountRemoteUnconfirmed";
if(result.Outcome==NativeOutcome.Cancelled&&result.Error=="remote_unconfirmed")
key="AccountRemoteUnconfirmed";
}
lock(sync){
// A plain reload with a session still present keeps an Expired or Revoked state already shown, so
// an earlier operation's verdict is not hidden by local data.
if(result is null&&local.HasSession&&view.State is AccountUiState.Expired or AccountUiState.Revoked)
state=view.State;
   view=view with{State=state,Local=local,DetailKey=key,ConfirmDisconnect=false};
   // Records whether the current key came from an operation, which decides whether later reloads
   // or ClearUncertainAccess may replace it.
   if(result is not null)detailFromOperation=key.Length>0;}
Startup.Record(AccountStartupStage.PresentCommitted,View.State,View.Local.VerifiedAccess is not null);
   await Notify().ConfigureAwait(false);}
public Task Attach(){
Startup.Record(AccountStartupStage.AttachRequested);
var disposedBeforeAttach=false;
// The attached flag is set before the load so that ConnectCore and ConfirmRuntimeIdentity, which
// check View.Attached, see the panel as present.
lock(sync){disposedBeforeAttach=disposed;if(!disposed)view=view with{Attached=true};}
if(disposedBeforeAttach){Startup.Record(AccountStartupStage.AttachDisposed);return Task.CompletedTask;}
return Run("local",async ct=>{Startup.Record(AccountStartupStage.LoadLocalBegin);
var local=await backend.LoadLocal(ct).ConfigureAwait(false);
Startup.Record(AccountStartupStage.LoadLocalCompleted,default,local.VerifiedAccess is not null);
await Present(local).ConfigureAwait(false);});}
public void Detach(){
CancellationTokenSource cancellation;
lock(sync){view=view with{Attached=false,ConfirmDisconnect=false};
// Only a connect is interrupted by detaching; other operations keep running to completion.
cancellation=operation=="connect"?active:null;}
try{cancellation?.Cancel();}catch(ObjectDisposedException){}
Notify();}
public Task Connect()=>CanConnect?Run("connect",ConnectCore):Task.CompletedTask;
async Task<bool>ConfirmRuntimeIdentity(AccountLocalSnapshot snapshot,CancellationToken ct){
   Task<bool>confirmation=null;
   await dispatcher.Invoke(()=>{
      // Skipping the prompt leaves confirmation null, which is then treated as a refusal.
      if(ct.IsCancellationRequested||!View.Attached||disposed)return;
      confirmation=browser.ConfirmVerifiedAccountAsync(snapshot.IdentityConsentEmail,ct);
   }).ConfigureAwait(false);
   var approved=confirmation is not null&&await confirmation.ConfigureAwait(false);
   ct.ThrowIfCancellationRequested();
   // Approval counts only if the panel is still attached and the controller was not disposed while
   // the prompt was open.
   return approved&&View.Attached&&!disposed;}
public async Task Cancel(){if(!CanCancel)return;
CancellationTokenSource lifetime;lock(sync)lifetime=operation=="connect"?active:null;
// A running connect is cancelled through its token, and ConnectCore's catch block does the
// cleanup; otherwise a separate cancel operation asks the backend to drop the pending pairing.
if(lifetime is not null){try{lifetime.Cancel();}catch(ObjectDisposedException){}return;}
await Run("cancel",async ct=>{var result=await backend.Cancel(ct).ConfigureAwait(false);
await Present(result.Snapshot,result.Result).ConfigureAwait(false);}).ConfigureAwait(false);}
public Task Update()=>CanUpdate?Run("update",async ct=>{
   var result=await backend.Update(ct).ConfigureAwait(false);
   if(result.Snapshot.RequiresIdentityConsent){
      await Present(result.Snapshot,result.Result).ConfigureAwait(false);
      var approved=await ConfirmRuntimeIdentity(result.Snapshot,ct).ConfigureAwait(false);
      result=await backend.ConfirmIdentity(result.Snapshot.IdentityConsentToken,approved,ct).ConfigureAwait(false);
      // After an approved identity that turns out to be an owner connection, a second update is
      // run so the returned lease state reflects the confirmed identity.
      if(approved&&result.Result.Outcome==NativeOutcome.Connected&&result.Snapshot.IsOwner)
         result=await backend.Update(ct).ConfigureAwait(false);}
   await Present(result.Snapshot,result.Result).ConfigureAwait(false);}):Task.CompletedTask;
public Task CheckAutomatic()=>automaticChecksEnabled
?Run("automatic",async ct=>{var result=await backend.CheckAutomatic(ct).ConfigureAwait(false);
await Present(result.Snapshot,result.Result).ConfigureAwait(false);}):Task.CompletedTask;
Task OpenLicenseSite(Action launch)=>dispatcher.Invoke(()=>{launch();
// Opening the site while signed in marks a pending browser return, which lets the next automatic
// check skip the 60 second throttle.
lock(sync)if(!disposed&&view.Local.HasSession)browserReturnPending=true;});
public Task OpenPublicSite()=>OpenLicenseSite(browser.OpenPublicSite);
public Task OpenActivationPage()=>OpenLicenseSite(browser.OpenActivationPage);
public async Task SwitchAccount(){
if(!CanDisconnect)return;
await AskDisconnect().ConfigureAwait(false);
await ConfirmDisconnect().ConfigureAwait(false);
// Reconnects only if the logout really cleared the session and the server confirmed it; otherwise
// the user keeps seeing the disconnect result.
if(View.Local.HasSession||View.Local.RecoveryOnly||View.DetailKey=="AccountRemoteUnconfirmed")return;
await Connect().ConfigureAwait(false);}
public Task AskDisconnect(){if(!CanDisconnect)return Task.CompletedTask;
lock(sync)view=view with {ConfirmDisconnect=true};return Notify();}
public Task KeepConnected(){lock(sync)view=view with {ConfirmDisconnect=false};return Notify();}
public Task ConfirmDisconnect()=>CanDisconnect&&View.ConfirmDisconnect
?Run("logout",async ct=>{var result=await backend.Disconnect(ct).ConfigureAwait(false);
await Present(result.Snapshot,result.Result).ConfigureAwait(false);}):Task.CompletedTask;
async Task ConnectCore(CancellationToken ct){
var started=await backend.BeginConnect(ct).ConfigureAwait(false);
// Any outcome other than Pending, such as an error or an immediate connection, is shown directly
// without opening a browser or polling.
if(started.Result.Outcome!=NativeOutcome.Pending){
   await Present(started.Snapshot,started.Result).ConfigureAwait(false);
   return;}
try{
   await Present(started.Snapshot,started.Result).ConfigureAwait(false);
   ct.ThrowIfCancellationRequested();
   var intent=backend.TakeBrowserIntent();
   await dispatcher.Invoke(()=>{
      if(ct.IsCancellationRequested||!View.Attached||disposed)return;
      // With no intent from the backend, the generic connect page opens only when the snapshot is
      // not already in browser mode.
      if(intent is null){
         if(!started.Snapshot.BrowserMode)browser.OpenCleanConnectPage();
         return;
      }
      browser.OpenBrowserConnection(intent);}).ConfigureAwait(false);
   ct.ThrowIfCancellationRequested();
   var finished=await backend.Poll(ct).ConfigureAwait(false);
   if(finished.Snapshot.RequiresIdentityConsent){
      await Present(finished.Snapshot,finished.Result).ConfigureAwait(false);
      var approved=await ConfirmRuntimeIdentity(finished.Snapshot,ct).ConfigureAwait(false);
      finished=await backend.ConfirmIdentity(finished.Snapshot.IdentityConsentToken,approved,ct).ConfigureAwait(false);}
   // Activation after pairing requires a clean owner session with no leftover pending state and
   // either a permanent entitlement or permission to activate a trial.
   var confirmed=finished.Result.Outcome==NativeOutcome.Connected
      &&finished.Snapshot.HasSession&&!finished.Snapshot.HasPending
      &&!finished.Snapshot.RecoveryOnly&&!finished.Snapshot.SessionExpired
      &&finished.Snapshot.IsOwner
      &&(finished.Snapshot.PermanentEntitlement||finished.Snapshot.TrialActivationAllowed);
   // Renaming the operation ends the connect phase, so Detach and Cancel no longer cancel the
   // token during activation.
   if(confirmed&&ActivateAfterPairing)lock(sync)operation="activation";
   await Present(finished.Snapshot,finished.Result).ConfigureAwait(false);
   if(confirmed&&ActivateAfterPairing&&!ct.IsCancellationRequested){
      var activated=await backend.UpdateAfterPairing(ct).ConfigureAwait(false);
      await Present(activated.Snapshot,activated.Result).ConfigureAwait(false);}
}catch(OperationCanceledException){
   // Cleanup uses CancellationToken.None because the operation's own token is already cancelled.
   // If a session already exists, the pairing may have completed remotely, so it is shown as
   // unconfirmed instead of being rolled back.
   var local=await backend.LoadLocal(CancellationToken.None).ConfigureAwait(false);
   if(local.HasSession&&!local.HasPending){
      await Present(local,new(NativeOutcome.Cancelled,"remote_unconfirmed",null,null)).ConfigureAwait(false);return;}
   var cancelled=await backend.Cancel(CancellationToken.None).ConfigureAwait(false);
   await Present(cancelled.Snapshot,cancelled.Result).ConfigureAwait(false);}}
/// <summary>
/// Drops every verified lease, access and evidence field and the human code, and shows
/// NetworkError. An operation's detail key is kept, otherwise the key comes from the diagnostic or
/// falls back to a retry hint.
/// </summary>
void ClearUncertainAccess(NativeLocalDiagnostic diagnostic=null){lock(sync)view=view with{State=AccountUiState.NetworkError,
DetailKey=detailFromOperation&&view.DetailKey.Length>0?view.DetailKey:(diagnostic is null
   ?"AccountTryAgain":NativeDiagnostics.DetailKey(diagnostic.Category)),
   Local=view.Local with{HumanCode="",VerifiedPermanentLease=false,VerifiedTrialLease=false,
      VerifiedAccess=null,LicenseEvidence=null,TrialExpiration=null,
   LocalDiagnostic=diagnostic??view.Local.LocalDiagnostic}};}
public void Dispose(){
   Task pending;CancellationTokenSource lifetime;
   // Dispose runs only once. The running operation's completion task is captured under the lock so
   // the backend is not disposed while that operation still uses it.
   lock(sync){if(disposed)return;disposed=true;lifetime=active;
      pending=activeDone?.Task??Task.CompletedTask;
   view=view with {Attached=false};}
   try{lifetime?.Cancel();}catch(ObjectDisposedException){}
   _=FinishDispose(pending);}

async Task FinishDispose(Task pending){
   try{await pending.ConfigureAwait(false);
      // The backend is null when no operation ever reached the factory, and then there is nothing
      // to dispose.
      var owned=backend;if(owned is null)return;
      owned.Dispose();
   }catch{}}
async Task Run(string kind,Func<CancellationToken,Task>action){CancellationTokenSource lifetime;
TaskCompletionSource<bool> operationDone;
// Rejected calls simply return. Only Attach's initial load records why it was refused, checked in
// order as disposed, no factory, then busy.
lock(sync){if(disposed||factory is null||view.Busy){
      if(kind=="local")Startup.Record(disposed?AccountStartupStage.AttachDisposed
         :factory is null?AccountStartupStage.AttachUnavailable:AccountStartupStage.AttachBusy);return;}
   if(kind=="automatic"){
      var local=view.Local;
      var eligible=view.Attached&&local.HasSession&&local.IsOwner&&local.HasDevice
         &&!local.HasPending&&!local.PendingExpired&&!local.RecoveryOnly&&!local.SessionExpired
         &&view.State is not (AccountUiState.Revoked or AccountUiState.OwnerOnly);
      if(!eligible)return;
      var now=automaticTime.GetTimestamp();
      // Example: a check ran at 0 s; a call at 45 s returns without work, a call at 75 s runs, and
      // so does one at 10 s if the browser was opened since then.
      if(!browserReturnPending&&lastAutomaticCheck is { } previous
         &&automaticTime.GetElapsedTime(previous,now)<TimeSpan.FromSeconds(60))return;
      lastAutomaticCheck=now;browserReturnPending=false;
   }else if(kind!="local"){
      browserReturnPending=false;
      // Connecting or logging out resets the throttle so the next automatic check runs at once.
      if(kind is "connect" or "logout")lastAutomaticCheck=null;}
   active=lifetime=new CancellationTokenSource();
   // Continuations run asynchronously so that TrySetResult in the cleanup does not run
   // FinishDispose inline on this thread.
   activeDone=operationDone=new(TaskCreationOptions.RunContinuationsAsynchronously);
   operation=kind;
   view=view with {Busy=true,ConfirmDisconnect=false};
   // A user operation starts with an empty detail key, while a local load keeps whatever detail is
   // already shown.
   if(kind!="local"){view=view with {DetailKey=""};detailFromOperation=false;}}
ExceptionDispatchInfo fatal=null;
try{
var cancelled=false;
try{
await Notify().ConfigureAwait(false);
// The factory runs on the thread pool during the first operation; the Busy gate allows only one
// operation at a time, so backend is assigned once.
await Task.Run(async()=>{if(backend is null){if(kind=="local")Startup.Record(AccountStartupStage.FactoryBegin);
backend=factory();if(kind=="local")Startup.Record(AccountStartupStage.FactoryReady);}
await action(lifetime.Token).ConfigureAwait(false);}).ConfigureAwait(false);
}catch(OperationCanceledException){cancelled=true;
}catch(Exception exception){
if(kind=="local")Startup.Record(AccountStartupStage.AttachFailed);
// For a local load without its own diagnostic, the check is recorded as Factory if the backend was
// never created and as Presentation otherwise; other operations pass null.
var diagnostic=exception is NativeLocalDiagnosticException local?local.Diagnostic:
   kind=="local"?(backend?.LocalDiagnostic??new())with{
      Check=backend is null?NativeLocalCheck.Factory:NativeLocalCheck.Presentation,
      Category=NativeDiagnostic.LocalState}:null;
ClearUncertainAccess(diagnostic);}
if(cancelled){
if(kind=="local")Startup.Record(AccountStartupStage.AttachCancelled);
// After a cancellation, local state is reloaded so the view shows what the backend now holds; if
// that reload also fails, access shown as verified is cleared.
try{if(backend is not null){var restored=await backend.LoadLocal(CancellationToken.None).ConfigureAwait(false);
await Present(restored).ConfigureAwait(false);}
}catch{ClearUncertainAccess();}}
}catch(Exception failure){fatal=ExceptionDispatchInfo.Capture(failure);}
// Busy is cleared only if active still refers to this operation's token source.
lock(sync)if(ReferenceEquals(active,lifetime)){active=null;operation="";view=view with {Busy=false};}
lifetime.Dispose();
// Completing this lets a waiting Dispose go on to dispose the backend.
operationDone.TrySetResult(true);
if(kind=="local"){try{localDiagnostics?.Invoke(View.Local.LocalDiagnostic);}catch{}}
await Notify().ConfigureAwait(false);
if(kind=="local")Startup.Record(AccountStartupStage.AttachFinished,View.State,View.Local.VerifiedAccess is not null);
// A failure during cleanup is rethrown with its original stack only after the busy flag,
// completion and notification have been handled.
if(fatal is not null)fatal.Throw();}}
