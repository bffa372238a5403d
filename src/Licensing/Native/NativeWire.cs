/*
 * Strictly validates the JSON traffic of the native licensing protocol in both directions and
 * turns accepted server replies into typed receipts. Outgoing requests are checked by
 * ValidateRequest before they are sent, and each reply reader parses its body through Document.
 * Every reader then pins the exact property set with Exact and checks each field with one of the
 * small validators (Uuid, Secret, Epoch and the rest). Any deviation throws
 * NativeProtocolException rather than yielding partial data, so callers either get a fully checked
 * object or an exception. The only shared state is immutable: the constants, the strict UTF-8
 * decoder, the id regex and the error table.
 */
namespace Talnozo.Licensing.Native;
using System.Text;using System.Text.Json;using System.Text.RegularExpressions;
/// <summary>
/// SafeInteger is 2^53−1, the largest integer a double represents exactly, so numbers read via
/// TryGetDouble stay exact up to this bound. The decoder throws on invalid bytes instead of
/// substituting characters. The Id pattern accepts only lowercase hex with a version digit of 1–5
/// and a variant digit of 8, 9, a or b, so an uppercase UUID is rejected.
/// </summary>
public static class NativeWire{public const string ConnectUri="https://portal.example/connect-plugin";public const int JsonLimit=4096;const long SafeInteger=9007199254740991;public const long JavaScriptInteger=SafeInteger;public const long SessionSeconds=2592000;public const long TrialSeconds=1209600;static readonly UTF8Encoding Utf8=new(false,true);static readonly Regex Id=new(@"\A[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\z",RegexOptions.CultureInvariant);
/// <summary>
/// Maps each HTTP status to the only error codes ReadError accepts for it; for example, a 409
/// carrying "session_expired" fails because that code is listed only under 401.
/// </summary>
static readonly Dictionary<int,string[]>Errors=new(){[400]=new[]{"invalid_request","invalid_grant"},[401]=new[]{"session_required","session_expired","session_revoked"},[403]=new[]{"access_denied","license_revoked","device_deactivated","trial_expired","reauthentication_required"},[409]=new[]{"account_changed","device_limit","pairing_unavailable","idempotency_conflict","receipt_expired","activation_required"},[410]=new[]{"expired_token"},[429]=new[]{"rate_limited","slow_down"},[503]=new[]{"temporarily_unavailable"}};
/// <summary>
/// The size cap is checked after serialization, so an oversized payload is rejected before it
/// leaves the process.
/// </summary>
public static byte[] Json(object value){var b=JsonSerializer.SerializeToUtf8Bytes(value);if(b.Length>JsonLimit)throw new NativeProtocolException();return b;}
/// <summary>
/// Credential-bearing routes need exactly three dot-separated parts: the fixed prefix, a UUID and a
/// 43-character secret; every other route must carry no credential at all.
/// </summary>
public static void ValidateRequest(NativeRequest request){switch(request.Route){case NativeRoute.Activate:case NativeRoute.Refresh:case NativeRoute.Logout:case NativeRoute.Session:case NativeRoute.Account:
var p=request.Credential?.Split('.');if(p==null||p.Length!=3||p[0]!="talnozo_ps1")throw new NativeProtocolException();Uuid(p[1]);Secret(p[2]);break;default:if(request.Credential!=null)throw new NativeProtocolException();break;}
// Session and Account must have an empty body and return before JSON parsing. All other routes
// parse the body, and any route not matched below falls to the default and throws.
switch(request.Route){case NativeRoute.Session:case NativeRoute.Account:if(request.Body.Length!=0)throw new NativeProtocolException();return;default:break;}using var d=Document(request.Body);var o=d.RootElement;switch(request.Route){case NativeRoute.PairStart:case NativeRoute.PairStartBrowser:
Exact(o,"client_id","installation_id","installation_label","client_version","code_challenge","state_digest","credential_digest");if(Text(o.GetProperty("client_id"))!="talnozo-revit-v1")throw new NativeProtocolException();Uuid(o.GetProperty("installation_id"));Label(Text(o.GetProperty("installation_label")));Version(Text(o.GetProperty("client_version")));Secret(Text(o.GetProperty("code_challenge")));Secret(Text(o.GetProperty("state_digest")));Secret(Text(o.GetProperty("credential_digest")));break;
// Exchange and cancel share one shape: the flow id plus the verifier and state secrets.
case NativeRoute.PairExchange:case NativeRoute.PairCancel:
Exact(o,"flow_id","code_verifier","state");Uuid(o.GetProperty("flow_id"));Secret(Text(o.GetProperty("code_verifier")));Secret(Text(o.GetProperty("state")));break;
case NativeRoute.Activate:case NativeRoute.Refresh:
Exact(o,"request_id");Uuid(o.GetProperty("request_id"));break;
case NativeRoute.Logout:
// Logout is accepted only when release_slot is literally true; false is rejected, not ignored.
Exact(o,"release_slot");if(!Bool(o.GetProperty("release_slot")))throw new NativeProtocolException();break;default:throw new NativeProtocolException();}}
/// <summary>
/// Length is checked before decoding, so empty or over-limit bodies never reach the parser.
/// </summary>
public static JsonDocument Document(byte[] bytes,int max=NativeWire.JsonLimit){if(bytes.Length==0||bytes.Length>max)throw new NativeProtocolException();
// The document is disposed when root or duplicate checks fail, so callers own it only on success.
// Decoder, parser and element-access failures all surface as NativeProtocolException, while a
// NativeProtocolException raised inside passes through unchanged.
try{var d=JsonDocument.Parse(Utf8.GetString(bytes),new JsonDocumentOptions{MaxDepth=16});try{if(d.RootElement.ValueKind!=JsonValueKind.Object)throw new NativeProtocolException();Unique(d.RootElement);return d;}catch{d.Dispose();throw;}}
catch(Exception error)when(error is JsonException||error is DecoderFallbackException||error is InvalidOperationException){throw new NativeProtocolException();}}
/// <summary>
/// Recurses through nested objects and arrays, rejecting repeated property names compared
/// ordinally, because JsonDocument itself keeps duplicates and GetProperty would then pick just
/// one.
/// </summary>
static void Unique(JsonElement value){if(value.ValueKind==JsonValueKind.Object){var names=new HashSet<string>(StringComparer.Ordinal);foreach(var property in value.EnumerateObject()){if(!names.Add(property.Name))throw new NativeProtocolException();Unique(property.Value);}}else if(value.ValueKind==JsonValueKind.Array){foreach(var item in value.EnumerateArray())Unique(item);}}
/// <summary>
/// Set equality means any missing or extra property fails; since Document already rejected
/// duplicates, comparing names as a set is enough.
/// </summary>
public static void Exact(JsonElement obj,params string[] names){if(obj.ValueKind!=JsonValueKind.Object||!obj.EnumerateObject().Select(p=>p.Name).ToHashSet(StringComparer.Ordinal).SetEquals(names))throw new NativeProtocolException();}
public static string Text(JsonElement value){if(value.ValueKind!=JsonValueKind.String)throw new NativeProtocolException();try{return value.GetString()??throw new NativeProtocolException();}catch(InvalidOperationException){throw new NativeProtocolException();}}
public static bool Bool(JsonElement value){return value.ValueKind switch{JsonValueKind.True=>true,JsonValueKind.False=>false,_=>throw new NativeProtocolException()};}
/// <summary>
/// Accepts only finite integral values from 0 to 2^53−1. For example, 5.0 and 1e3 pass as 5 and
/// 1000, while -1, 2.5 and strings fail.
/// </summary>
public static long Integer(JsonElement value){if(value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out var number)||!Compatibility.RuntimeCompat.IsFinite(number)||number<0||number>SafeInteger||number!=Math.Truncate(number))throw new NativeProtocolException();return(long)number;}
public static long Epoch(JsonElement value){var number=Integer(value);if(number==0)throw new NativeProtocolException();return number;}
public static long? NullableEpoch(JsonElement value){return value.ValueKind==JsonValueKind.Null?null:Epoch(value);}
/// <summary>
/// Only the lowercase canonical form matches, so two spellings of one id cannot both pass.
/// </summary>
public static string Uuid(string value){if(value==null||!Id.IsMatch(value))throw new NativeProtocolException();return value;}
public static string Uuid(JsonElement value)=>Uuid(Text(value));public static string?NullableUuid(JsonElement value)=>value.ValueKind==JsonValueKind.Null?null:Uuid(value);
/// <summary>
/// A 43-character base64url string carries 258 bits, and 32 bytes need only 256. The round trip
/// through NativeSecrets.Base64Url must reproduce the input, so variants whose spare low bits are
/// nonzero are rejected.
/// </summary>
public static string Secret(string value){if(value==null||value.Length!=43||!value.All(c=>(c>='A'&&c<='Z')||(c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='-'||c=='_'))throw new NativeProtocolException();try{var bytes=Convert.FromBase64String(value.Replace('-','+').Replace('_','/')+"=");if(bytes.Length!=32||NativeSecrets.Base64Url(bytes)!=value)throw new NativeProtocolException();}catch(FormatException){throw new NativeProtocolException();}return value;}
/// <summary>
/// Labels are 1–64 characters with no leading or trailing whitespace and no control characters.
/// </summary>
public static string Label(string value){if(value==null||value.Length<1||value.Length>64||value!=value.Trim()||value.Any(char.IsControl))throw new NativeProtocolException();return value;}
/// <summary>
/// Versions are restricted to printable ASCII, 0x20 through 0x7e.
/// </summary>
public static string Version(string value){if(value==null||value.Length<1||value.Length>32||value.Any(c=>c<0x20||c>0x7e))throw new NativeProtocolException();return value;}
/// <summary>
/// The alphabet omits I, L, O and U. Example: "7k2m-9xqz" loses its dash at index 4, is uppercased
/// to "7K2M9XQZ" and is returned as "7K2M-9XQZ". A 9-character value without a dash at index 4
/// keeps length 9 and is rejected.
/// </summary>
public static string UserCode(string value){var dashed=value.Length==9&&value[4]=='-'?value.Remove(4,1):value;dashed=dashed.ToUpperInvariant();if(dashed.Length!=8||!dashed.All("0123456789ABCDEFGHJKMNPQRSTVWXYZ".Contains))throw new NativeProtocolException();return dashed.Substring(0,4)+"-"+dashed.Substring(4);}
/// <summary>
/// The URI, expires_in (600) and interval (5) must equal fixed values; expires_in is only checked,
/// and ExpiresAt comes from expires_at.
/// </summary>
public static PairStartReceipt ReadStart(byte[] body){using var d=Document(body);var r=d.RootElement;Exact(r,"flow_id","session_id","user_code","verification_uri","expires_at","expires_in","interval");
if(Text(r.GetProperty("verification_uri"))!=ConnectUri||Integer(r.GetProperty("expires_in"))!=600||Integer(r.GetProperty("interval"))!=5)throw new NativeProtocolException();
return new PairStartReceipt{FlowId=Uuid(r.GetProperty("flow_id")),SessionId=Uuid(r.GetProperty("session_id")),UserCode=UserCode(Text(r.GetProperty("user_code"))),ExpiresAt=Epoch(r.GetProperty("expires_at"))};}
/// <summary>
/// The fragment after the fixed prefix must itself be a valid 43-character secret.
/// </summary>
public static string BrowserUri(string value){const string prefix=ConnectUri+"#talnozo-handoff=";if(!value.StartsWith(prefix,StringComparison.Ordinal))throw new NativeProtocolException();Secret(value.Substring(prefix.Length));return value;}
/// <summary>
/// Browser mode returns verification_uri_complete in place of a user code, and both results share
/// the same expires_at.
/// </summary>
public static(PairStartReceipt,BrowserConnectionIntent)ReadBrowserStart(byte[] body){using var d=Document(body);var r=d.RootElement;Exact(r,"flow_id","session_id","verification_uri","verification_uri_complete","expires_at","expires_in","interval");
if(Text(r.GetProperty("verification_uri"))!=ConnectUri||Integer(r.GetProperty("expires_in"))!=600||Integer(r.GetProperty("interval"))!=5)throw new NativeProtocolException();
return(new PairStartReceipt{FlowId=Uuid(r.GetProperty("flow_id")),SessionId=Uuid(r.GetProperty("session_id")),BrowserMode=true,ExpiresAt=Epoch(r.GetProperty("expires_at"))},new BrowserConnectionIntent(Text(r.GetProperty("verification_uri_complete")),Epoch(r.GetProperty("expires_at")))); }
/// <summary>
/// Example: flow id "1a2b3c4d-…" yields "1A2B-3C4D", built from the first eight hex digits.
/// </summary>
public static string RecognitionTag(string flowId){var uuid=Uuid(flowId).Substring(0,8).ToUpperInvariant();return uuid.Substring(0,4)+"-"+uuid.Substring(4);}
/// <summary>
/// Returns normally only for a pending status with interval 5; any other pending body throws.
/// </summary>
public static void ReadPending(byte[] body){using var d=Document(body);var r=d.RootElement;Exact(r,"status","interval");if(Text(r.GetProperty("status"))!="authorization_pending"||Integer(r.GetProperty("interval"))!=5)throw new NativeProtocolException();}
/// <summary>
/// The email must be 3–320 characters with exactly one '@' and no whitespace or control characters.
/// </summary>
public static NativeAccountIdentity ReadAccount(byte[] body){using var d=Document(body);var r=d.RootElement;Exact(r,"session_id","user_id","installation_id","email");var email=Text(r.GetProperty("email"));if(email.Length<3||email.Length>320||email.Count(c=>c=='@')!=1||email.Any(c=>char.IsWhiteSpace(c)||char.IsControl(c)))throw new NativeProtocolException();return new NativeAccountIdentity{SessionId=Uuid(r.GetProperty("session_id")),UserId=Uuid(r.GetProperty("user_id")),InstallationId=Uuid(r.GetProperty("installation_id")),Email=email};}
public static SessionReceipt ReadExchange(byte[] body){using var d=Document(body);var r=d.RootElement;Exact(r,"session_id","user_id","installation_id","created_at","expires_at","repeated");return Receipt(r,Bool(r.GetProperty("repeated")));}
/// <summary>
/// Both timestamps must be nonzero, and expires_at − created_at must equal SessionSeconds exactly.
/// ReadSession relies on the default repeated=false.
/// </summary>
internal static SessionReceipt Receipt(JsonElement r,bool repeated=false){var created=Epoch(r.GetProperty("created_at"));var expires=Epoch(r.GetProperty("expires_at"));if(expires-created!=SessionSeconds)throw new NativeProtocolException();return new SessionReceipt{SessionId=Uuid(r.GetProperty("session_id")),UserId=Uuid(r.GetProperty("user_id")),InstallationId=Uuid(r.GetProperty("installation_id")),CreatedAt=created,ExpiresAt=expires,Repeated=repeated};}
/// <summary>
/// A not_activated license cannot coexist with a device id.
/// </summary>
public static SessionReceipt ReadSession(byte[] body){using var d=Document(body);var r=d.RootElement;Exact(r,"session_id","user_id","installation_id","created_at","expires_at","device_id","license");var session=Receipt(r);session.DeviceId=NullableUuid(r.GetProperty("device_id"));session.License=Snapshot(r.GetProperty("license"));if(session.License.State=="not_activated"&&session.DeviceId!=null)throw new NativeProtocolException();return session;}
/// <summary>
/// With activeOnly, as ReadLease uses it, only trial and permanent are allowed; max_devices must be
/// exactly 2 in every state.
/// </summary>
public static LicenseSnapshot Snapshot(JsonElement r,bool activeOnly=false){Exact(r,"state","trial_started_at","trial_expires_at","max_devices");var state=Text(r.GetProperty("state"));if(!(activeOnly?new[]{"trial","permanent"}:new[]{"not_activated","trial","permanent","expired","revoked"}).Contains(state)||Integer(r.GetProperty("max_devices"))!=2)throw new NativeProtocolException();var start=NullableEpoch(r.GetProperty("trial_started_at"));var end=NullableEpoch(r.GetProperty("trial_expires_at"));
// Trial timestamps come both or neither and span exactly TrialSeconds. Trial and expired require
// them, not_activated forbids them, and permanent or revoked may have either. For example, a start
// with a null end fails.
if(start.HasValue!=end.HasValue||(start.HasValue&&end.HasValue&&end.Value-start.Value!=TrialSeconds)||((state=="trial"||state=="expired")&&!start.HasValue)||(state=="not_activated"&&start.HasValue))throw new NativeProtocolException();
return new LicenseSnapshot{State=state,TrialStartedAt=start,TrialExpiresAt=end};}
/// <summary>
/// The lease string is kept opaque; only its length, 1–8192 characters, is checked here.
/// </summary>
public static LeaseReceipt ReadLease(byte[] body){using var d=Document(body);var r=d.RootElement;Exact(r,"request_id","session_id","user_id","installation_id","device_id","server_time","license","lease","repeated");var lease=Text(r.GetProperty("lease"));if(lease.Length<1||lease.Length>8192)throw new NativeProtocolException();return new LeaseReceipt{RequestId=Uuid(r.GetProperty("request_id")),SessionId=Uuid(r.GetProperty("session_id")),UserId=Uuid(r.GetProperty("user_id")),InstallationId=Uuid(r.GetProperty("installation_id")),DeviceId=Uuid(r.GetProperty("device_id")),ServerTime=Epoch(r.GetProperty("server_time")),License=Snapshot(r.GetProperty("license"),true),Lease=lease,Repeated=Bool(r.GetProperty("repeated"))};}
/// <summary>
/// Accepts only a body of exactly {field: true}.
/// </summary>
public static void ReadTrue(byte[] body,string field){using var d=Document(body);Exact(d.RootElement,field);if(!Bool(d.RootElement.GetProperty(field)))throw new NativeProtocolException();}
/// <summary>
/// The Retry-After header is parsed even when the body omits retry_after. A body retry_after is
/// allowed only if the header yields a value and equals it, and the returned error carries the
/// header value.
/// </summary>
public static NativeApiError ReadError(NativeReply reply,long now){if(reply.Status==null||!Errors.TryGetValue(reply.Status.Value,out var allowed))throw new NativeProtocolException();using var d=Document(reply.Body);var r=d.RootElement;var hasRetry=r.TryGetProperty("retry_after",out var retry);Exact(r,hasRetry?new[]{"error","retry_after"}:new[]{"error"});var error=Text(r.GetProperty("error"));if(!allowed.Contains(error))throw new NativeProtocolException();var parsed=ParseRetryAfter(reply.RetryAfter,now);if(hasRetry&&(parsed==null||Integer(retry)!=parsed.Value))throw new NativeProtocolException();return new NativeApiError(error,parsed);}
/// <summary>
/// Digit-only values are delay seconds capped at 2^53−1; digit strings too large for long fall
/// through to date parsing, which then fails and throws.
/// </summary>
public static long?ParseRetryAfter(string?value,long now){if(value==null)return null;if(value.Length<1||value.Length>64)throw new NativeProtocolException();if(value.All(c=>c>='0'&&c<='9')&&long.TryParse(value,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var seconds)&&seconds<=SafeInteger)return seconds;
// The "r" pattern is the RFC 1123 date format. Example: now=1000 with a date at 1030 returns 30,
// while a date in the past throws.
if(DateTimeOffset.TryParseExact(value,"r",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal,out var date)){var delta=date.ToUnixTimeSeconds()-now;if(delta>=0)return delta;}throw new NativeProtocolException();}
}
