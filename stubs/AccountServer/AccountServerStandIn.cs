// Stand-in for the TALNOZO account server (the sign-in and licence service), which cannot run here.
// It is an HttpMessageHandler that HttpNativeTransport takes in place of the network, so nothing
// leaves this machine. It runs the pairing flow (start, exchange, cancel) in memory, approving a flow
// when Approve is called or, where ExampleAccount is set, as soon as it starts; it serves session
// and account for the sessions it issued, and accepts logout, releasing the slot. It ALWAYS refuses a
// licence: activate answers 403 trial_expired and refresh 409 activation_required; it never signs a
// lease.
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talnozo.Licensing.Native;

namespace Talnozo.Stubs;

public sealed class AccountServerStandIn(Func<long>? utcSeconds = null) : HttpMessageHandler
{
    private sealed class Flow
    {
        public required string Id, SessionId, Challenge, StateDigest, CredentialDigest, InstallationId, UserCode, BrowserUri;
        public required long ExpiresAt;
        public bool Cancelled, Exchanged;
    }
    private sealed class Session
    {
        public required string Id, UserId, InstallationId, Email, CredentialDigest;
        public required long CreatedAt;
    }

    private readonly Func<long> now = utcSeconds ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    private readonly object sync = new();
    private readonly List<Flow> flows = new();
    private readonly Dictionary<string, Session> sessions = new();
    private readonly Dictionary<string, string> users = new();

    /// <summary>Every route called, in order.</summary>
    public List<string> Calls { get; } = new();
    /// <summary>Device slots held: one per live session.</summary>
    public int SlotsInUse { get { lock (sync) return sessions.Count; } }

    /// <summary>
    /// The account that a program playing Revit's part signs in as: when set, each flow started is
    /// approved for it at once, as its user would on the connect page. The tests leave it unset and call Approve.
    /// </summary>
    public string? ExampleAccount { get; set; }

    /// <summary>
    /// What the user does on the connect page: signs in as email and approves the flow named by its
    /// user code or by the complete browser address.
    /// </summary>
    public bool Approve(string codeOrAddress, string email)
    {
        lock (sync)
        {
            var flow = flows.FirstOrDefault(f => !f.Cancelled && now() < f.ExpiresAt && (f.UserCode == codeOrAddress || f.BrowserUri == codeOrAddress));
            if (flow is null || sessions.ContainsKey(flow.SessionId)) return false;
            if (!users.TryGetValue(email, out var user)) users[email] = user = Guid.NewGuid().ToString();
            sessions[flow.SessionId] = new Session { Id = flow.SessionId, UserId = user, InstallationId = flow.InstallationId, Email = email, CredentialDigest = flow.CredentialDigest, CreatedAt = now() };
            return true;
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var route = request.RequestUri!.AbsolutePath.Substring(HttpNativeTransport.NativeBase.AbsolutePath.Length);
        var body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken);
        HttpResponseMessage response;
        lock (sync)
        {
            Calls.Add(route);
            response = (route is "session" or "account") != (request.Method == HttpMethod.Get) ? Error(400, "invalid_request") : Answer(route, request, body);
        }
        response.RequestMessage = request;
        return response;
    }

    private HttpResponseMessage Answer(string route, HttpRequestMessage request, byte[] body)
    {
        JsonElement o = default;
        if (body.Length > 0)
        {
            try { o = JsonDocument.Parse(body).RootElement; } catch (JsonException) { return Error(400, "invalid_request"); }
        }
        switch (route)
        {
            case "pair/start" or "pair/start-browser":
                if (!Keys(o, "client_id", "installation_id", "installation_label", "client_version", "code_challenge", "state_digest", "credential_digest")
                    || o.GetProperty("client_id").GetString() != "talnozo-revit-v1") return Error(400, "invalid_request");
                var flow = new Flow
                {
                    Id = Guid.NewGuid().ToString(), SessionId = Guid.NewGuid().ToString(), ExpiresAt = now() + 600,
                    Challenge = o.GetProperty("code_challenge").GetString()!, StateDigest = o.GetProperty("state_digest").GetString()!,
                    CredentialDigest = o.GetProperty("credential_digest").GetString()!, InstallationId = o.GetProperty("installation_id").GetString()!,
                    UserCode = new string(RandomNumberGenerator.GetItems<char>("0123456789ABCDEFGHJKMNPQRSTVWXYZ", 8)).Insert(4, "-"),
                    BrowserUri = NativeWire.ConnectUri + "#talnozo-handoff=" + NativeSecrets.Base64Url(RandomNumberGenerator.GetBytes(32))
                };
                flows.Add(flow);
                if (ExampleAccount is not null) Approve(flow.UserCode, ExampleAccount);
                return route == "pair/start"
                    ? Json(201, new { flow_id = flow.Id, session_id = flow.SessionId, user_code = flow.UserCode, verification_uri = NativeWire.ConnectUri, expires_at = flow.ExpiresAt, expires_in = 600, interval = 5 })
                    : Json(201, new { flow_id = flow.Id, session_id = flow.SessionId, verification_uri = NativeWire.ConnectUri, verification_uri_complete = flow.BrowserUri, expires_at = flow.ExpiresAt, expires_in = 600, interval = 5 });
            case "pair/exchange" or "pair/cancel":
                if (!Keys(o, "flow_id", "code_verifier", "state")) return Error(400, "invalid_request");
                var proven = flows.FirstOrDefault(f => f.Id == o.GetProperty("flow_id").GetString());
                if (proven is null || proven.Cancelled || proven.Challenge != NativeSecrets.Challenge(o.GetProperty("code_verifier").GetString()!)
                    || proven.StateDigest != NativeSecrets.StateDigest(o.GetProperty("state").GetString()!)) return Error(400, "invalid_grant");
                if (route == "pair/cancel")
                {
                    proven.Cancelled = true;
                    if (!proven.Exchanged) sessions.Remove(proven.SessionId);
                    return Json(200, new { cancelled = true });
                }
                if (!sessions.TryGetValue(proven.SessionId, out var made))
                    return now() >= proven.ExpiresAt ? Error(410, "expired_token") : Json(202, new { status = "authorization_pending", interval = 5 });
                var repeated = proven.Exchanged;
                proven.Exchanged = true;
                return Json(200, new { session_id = made.Id, user_id = made.UserId, installation_id = made.InstallationId, created_at = made.CreatedAt, expires_at = made.CreatedAt + NativeWire.SessionSeconds, repeated });
        }
        // The routes below need a credential this stand-in issued for a live session.
        var parts = request.Headers.Authorization?.Parameter?.Split('.');
        if (parts is not { Length: 3 } || parts[0] != "talnozo_ps1" || !sessions.TryGetValue(parts[1], out var session)
            || session.CredentialDigest != NativeSecrets.CredentialDigest(parts[2])) return Error(401, "session_required");
        if (now() >= session.CreatedAt + NativeWire.SessionSeconds) return Error(401, "session_expired");
        switch (route)
        {
            case "session":
                return Json(200, new { session_id = session.Id, user_id = session.UserId, installation_id = session.InstallationId, created_at = session.CreatedAt, expires_at = session.CreatedAt + NativeWire.SessionSeconds, device_id = (string?)null,
                    license = new { state = "not_activated", trial_started_at = (long?)null, trial_expires_at = (long?)null, max_devices = 2 } });
            case "account":
                return Json(200, new { session_id = session.Id, user_id = session.UserId, installation_id = session.InstallationId, email = session.Email });
            case "activate" or "refresh":
                if (!Keys(o, "request_id")) return Error(400, "invalid_request");
                return route == "activate" ? Error(403, "trial_expired") : Error(409, "activation_required");
            case "logout":
                if (!Keys(o, "release_slot") || o.GetProperty("release_slot").ValueKind != JsonValueKind.True) return Error(400, "invalid_request");
                sessions.Remove(session.Id);
                return Json(200, new { revoked = true });
            default:
                return Error(400, "invalid_request");
        }
    }

    private static bool Keys(JsonElement o, params string[] names) =>
        o.ValueKind == JsonValueKind.Object && o.EnumerateObject().Select(p => p.Name).Order().SequenceEqual(names.Order());

    private static HttpResponseMessage Error(int status, string code) => Json(status, new { error = code });

    private static HttpResponseMessage Json(int status, object value) => new((HttpStatusCode)status)
    {
        Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(value)) { Headers = { { "Content-Type", "application/json" } } }
    };
}
