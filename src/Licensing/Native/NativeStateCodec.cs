/*
 * Converts NativeStoredState to and from the UTF-8 JSON held in the protected state file. Encode
 * picks a schema number from the fields present, writes only the properties that schema allows,
 * and then runs Decode on its own output so an unreadable state fails before anything is written.
 * Decode checks the exact property set for the schema and then cross-field rules, throwing
 * NativeProtocolException on any mismatch. Individual values are parsed by NativeWire helpers.
 */
using System.Text.Json;
namespace Talnozo.Licensing.Native;
public static class NativeStateCodec
{
 /// <summary>
 /// The fixed expires_in of 600 and interval of 5 are the values the browser-mode branch of Decode
 /// requires.
 /// </summary>
 static object Start(PairStartReceipt r)=>new{flow_id=r.FlowId,session_id=r.SessionId,user_code=r.UserCode,verification_uri=r.VerificationUri,expires_at=r.ExpiresAt,expires_in=600,interval=5};
 /// <summary>
 /// The nested license object carries max_devices, which Decode requires to be 2.
 /// </summary>
 static object? License(LicenseSnapshot? r)=>r is null?null:new{state=r.State,trial_started_at=r.TrialStartedAt,trial_expires_at=r.TrialExpiresAt,max_devices=2};
 /// <summary>
 /// A null license is written as JSON null, which Decode reads back as null.
 /// </summary>
 static object Receipt(SessionReceipt r)=>new{session_id=r.SessionId,user_id=r.UserId,installation_id=r.InstallationId,created_at=r.CreatedAt,expires_at=r.ExpiresAt,repeated=r.Repeated,device_id=r.DeviceId,license=License(r.License)};
 public static byte[] Encode(NativeStoredState state)
 {
  var root=new Dictionary<string,object?>();
  // The tests are checked in order. Any runtime identity gives 4; otherwise quarantine, a start
  // attempt or a browser-mode pending receipt gives 3; otherwise a reconciliation gives 2;
  // otherwise 1. For example, a quarantined state with a reconciliation is schema 3, and its
  // reconciliation is still written by the line after the schema-3 block.
  root["schema"]=state.RuntimeIdentity is not null?4:state.Quarantined||state.StartAttempt is not null||state.Pending?.Receipt.BrowserMode==true?3:state.Reconciliation is not null?2:1;
  root["installation_id"]=state.InstallationId;
  root["last_seen_utc"]=state.LastSeenUtc;
  root["pending"]=state.Pending is null?null:new{receipt=Start(state.Pending.Receipt),verifier=state.Pending.Verifier,state=state.Pending.State,secret=state.Pending.Secret,local_deadline=state.Pending.LocalDeadline,last_poll_at=state.Pending.LastPollAt};
  root["session"]=state.Session is null?null:new{receipt=Receipt(state.Session.Receipt),secret=state.Session.Secret};root["operation"]=state.Operation is null?null:new{action=state.Operation.Action,request_id=state.Operation.RequestId};
  root["cached_lease"]=state.CachedLease;root["retry_not_before"]=state.RetryNotBefore;
  // Schemas 3 and 4 always get all four extra keys, and reconciliation is preset to null so the
  // key exists even without one. Schema 2 receives the key only from the next line.
  if((int)root["schema"]!>=3){root["quarantined"]=state.Quarantined;root["browser_mode"]=state.Pending?.Receipt.BrowserMode==true;root["start_attempt"]=state.StartAttempt is null?null:new{verifier=state.StartAttempt.Verifier,state=state.StartAttempt.State,secret=state.StartAttempt.Secret,started_at=state.StartAttempt.StartedAt};root["reconciliation"]=null;}
  if(state.Reconciliation is not null)root["reconciliation"]=new{session_id=state.Reconciliation.SessionId,secret=state.Reconciliation.Secret,expected_user_id=state.Reconciliation.ExpectedUserId};
  if(state.RuntimeIdentity is not null)root["runtime_identity"]=new{session_id=state.RuntimeIdentity.SessionId,user_id=state.RuntimeIdentity.UserId,installation_id=state.RuntimeIdentity.InstallationId,confirmed_at=state.RuntimeIdentity.ConfirmedAt};
  var bytes=JsonSerializer.SerializeToUtf8Bytes(root);
  // The decoded result is discarded; this call only makes an invalid state throw here instead of
  // on the next load.
  Decode(bytes);
  return bytes;
 }
 public static NativeStoredState Decode(byte[] bytes)
 {
  // The parsed document is disposed when Decode returns, so every value is copied into state
  // fields before then.
  using var document=NativeWire.Document(bytes,32768);var root=document.RootElement;
  if(!root.TryGetProperty("schema",out var schemaElement))throw new NativeProtocolException();
  var schema=NativeWire.Integer(schemaElement);
  // Each schema's property list extends the previous one, and any other schema number is rejected.
  if(schema==1)NativeWire.Exact(root,"schema","installation_id","last_seen_utc","pending","session","operation","cached_lease","retry_not_before");
  else if(schema==2)NativeWire.Exact(root,"schema","installation_id","last_seen_utc","pending","session","operation","cached_lease","retry_not_before","reconciliation");
  else if(schema==3)NativeWire.Exact(root,"schema","installation_id","last_seen_utc","pending","session","operation","cached_lease","retry_not_before","reconciliation","quarantined","browser_mode","start_attempt");
  else if(schema==4)NativeWire.Exact(root,"schema","installation_id","last_seen_utc","pending","session","operation","cached_lease","retry_not_before","reconciliation","quarantined","browser_mode","start_attempt","runtime_identity");
  else throw new NativeProtocolException();
  var state=new NativeStoredState{InstallationId=NativeWire.Uuid(root.GetProperty("installation_id")),LastSeenUtc=NativeWire.Epoch(root.GetProperty("last_seen_utc"))};
  // browser_mode is read only from schema 3 onward; earlier schemas are never in browser mode.
  var browserMode=schema>=3&&NativeWire.Bool(root.GetProperty("browser_mode"));
  // A start attempt is accepted only on a quarantined state.
  if(schema>=3){state.Quarantined=NativeWire.Bool(root.GetProperty("quarantined"));var start=root.GetProperty("start_attempt");if(start.ValueKind!=JsonValueKind.Null){NativeWire.Exact(start,"verifier","state","secret","started_at");if(!state.Quarantined)throw new NativeProtocolException();state.StartAttempt=new NativeStartAttempt{Verifier=NativeWire.Secret(NativeWire.Text(start.GetProperty("verifier"))),State=NativeWire.Secret(NativeWire.Text(start.GetProperty("state"))),Secret=NativeWire.Secret(NativeWire.Text(start.GetProperty("secret"))),StartedAt=NativeWire.Epoch(start.GetProperty("started_at"))};}}
  if(schema==4){var runtime=root.GetProperty("runtime_identity");NativeWire.Exact(runtime,"session_id","user_id","installation_id","confirmed_at");state.RuntimeIdentity=new RuntimeIdentityBinding{SessionId=NativeWire.Uuid(runtime.GetProperty("session_id")),UserId=NativeWire.Uuid(runtime.GetProperty("user_id")),InstallationId=NativeWire.Uuid(runtime.GetProperty("installation_id")),ConfirmedAt=NativeWire.Epoch(runtime.GetProperty("confirmed_at"))};}
  state.RetryNotBefore=NativeWire.NullableEpoch(root.GetProperty("retry_not_before"));
  var pending=root.GetProperty("pending");
  if(pending.ValueKind!=JsonValueKind.Null)
  {
   NativeWire.Exact(pending,"receipt","verifier","state","secret","local_deadline","last_poll_at");
   PairStartReceipt receipt;
   if(browserMode)
   {
    var value=pending.GetProperty("receipt");
    NativeWire.Exact(value,"flow_id","session_id","user_code","verification_uri","expires_at","expires_in","interval");
    // Browser-mode receipts must have an empty user code, the fixed connect URI, and the 600 and 5
    // values that Start writes; user code and URI are not stored in the rebuilt receipt.
    if(NativeWire.Text(value.GetProperty("user_code"))!="" || NativeWire.Text(value.GetProperty("verification_uri"))!=NativeWire.ConnectUri || NativeWire.Integer(value.GetProperty("expires_in"))!=600 || NativeWire.Integer(value.GetProperty("interval"))!=5)throw new NativeProtocolException();
    receipt=new PairStartReceipt{FlowId=NativeWire.Uuid(value.GetProperty("flow_id")),SessionId=NativeWire.Uuid(value.GetProperty("session_id")),BrowserMode=true,ExpiresAt=NativeWire.Epoch(value.GetProperty("expires_at"))};
   }
   else receipt=NativeWire.ReadStart(JsonSerializer.SerializeToUtf8Bytes(pending.GetProperty("receipt")));
   // The local deadline may equal the receipt's expiry but never exceed it.
   var deadline=NativeWire.Epoch(pending.GetProperty("local_deadline"));if(deadline>receipt.ExpiresAt)throw new NativeProtocolException();
   state.Pending=new PendingPairing{Receipt=receipt,Verifier=NativeWire.Secret(NativeWire.Text(pending.GetProperty("verifier"))),State=NativeWire.Secret(NativeWire.Text(pending.GetProperty("state"))),Secret=NativeWire.Secret(NativeWire.Text(pending.GetProperty("secret"))),LocalDeadline=deadline,LastPollAt=NativeWire.Epoch(pending.GetProperty("last_poll_at"))};
  }
  var session=root.GetProperty("session");
  if(session.ValueKind!=JsonValueKind.Null)
  {
   NativeWire.Exact(session,"receipt","secret");var receipt=session.GetProperty("receipt");NativeWire.Exact(receipt,"session_id","user_id","installation_id","created_at","expires_at","repeated","device_id","license");
   var value=NativeWire.Receipt(receipt,NativeWire.Bool(receipt.GetProperty("repeated")));value.DeviceId=NativeWire.NullableUuid(receipt.GetProperty("device_id"));value.License=receipt.GetProperty("license").ValueKind==JsonValueKind.Null?null:NativeWire.Snapshot(receipt.GetProperty("license"),false);
   // A stored session must belong to the same installation as the file.
   if(value.InstallationId!=state.InstallationId)throw new NativeProtocolException();
   state.Session=new StoredSession{Receipt=value,Secret=NativeWire.Secret(NativeWire.Text(session.GetProperty("secret")))};
  }
  var operation=root.GetProperty("operation");
  if(operation.ValueKind!=JsonValueKind.Null)
  {
   // Only "activate" or "refresh" are accepted. The check on Session relies on the session having
   // been parsed above, so this block must stay after it.
   NativeWire.Exact(operation,"action","request_id");var action=NativeWire.Text(operation.GetProperty("action"));if(action is not ("activate"or"refresh")||state.Session is null)throw new NativeProtocolException();
   state.Operation=new PendingLeaseOperation{Action=action,RequestId=NativeWire.Uuid(operation.GetProperty("request_id"))};
  }
  var lease=root.GetProperty("cached_lease");
  // The lease text must be 1 to 8192 characters, so an empty string is rejected, and it requires a
  // session whose receipt has a device id.
  if(lease.ValueKind!=JsonValueKind.Null){state.CachedLease=NativeWire.Text(lease);var length=state.CachedLease.Length;if(length is<1or>8192||state.Session?.Receipt.DeviceId is null)throw new NativeProtocolException();}
  // Because && binds tighter than ||, schema 2 always reads reconciliation, while schema 3 and 4
  // read it only when it is not null. A reconciliation excludes any pending pairing, session,
  // operation or cached lease.
  if(schema==2||schema>=3&&root.GetProperty("reconciliation").ValueKind!=JsonValueKind.Null){var value=root.GetProperty("reconciliation");NativeWire.Exact(value,"session_id","secret","expected_user_id");if(state.Pending is not null||state.Session is not null||state.Operation is not null||state.CachedLease is not null)throw new NativeProtocolException();state.Reconciliation=new NativeSessionReconciliation{SessionId=NativeWire.Uuid(value.GetProperty("session_id")),Secret=NativeWire.Secret(NativeWire.Text(value.GetProperty("secret"))),ExpectedUserId=NativeWire.NullableUuid(value.GetProperty("expected_user_id"))};}
  // Three final rules: browser mode requires a pending pairing, a quarantined state cannot hold a
  // cached lease, and a start attempt cannot coexist with a pending pairing.
  if(browserMode&&state.Pending is null||(state.Quarantined&&state.CachedLease is not null)||(state.StartAttempt is not null&&state.Pending is not null))throw new NativeProtocolException();
  return state;
 }
}
