/*
 * Runs the account and licensing chain end to end against AccountServerStandIn, using an in-memory
 * clock, delay, browser, dispatcher and state store. It also unit-checks the lease verifier, the
 * state codec, request validation on the wire, the feature gate and the protected file store. The
 * fields are shared by every controller a test builds, so a second controller sees the state the
 * first one saved. Time moves only when Delay waits: each wait advances the Clock and then calls
 * onWait, which a test swaps to approve, cancel or expire a pairing at a chosen wait.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talnozo.Licensing;
using Talnozo.Licensing.Native;
using Talnozo.Stubs;
using Xunit;

namespace Talnozo.Tests;

/// <summary>
/// The account chain joined as AccountWiring joins it (controller, backend, client, HTTP transport),
/// with the account-server stand-in in place of the network and the production key pin.
/// </summary>
public class AccountTests
{
    private const string Email = "user@example.test";
    private readonly Clock clock = new();
    private readonly MemoryStore store = new();
    private readonly Browser browser = new();
    private readonly AccountServerStandIn server;
    private readonly Delay delay;
    /// <summary>
    /// Replaced per test; Delay calls it after every wait with the 1-based count of waits so far.
    /// </summary>
    private Action<int> onWait = _ => { };

    public AccountTests()
    {
        // The server reads the time through a lambda, so moving clock.Now also moves the server's
        // time.
        server = new AccountServerStandIn(() => clock.Now);
        // onWait is read inside the lambda when it is called, so a test can reassign it after this
        // constructor has run.
        delay = new Delay(clock, n => onWait(n));
    }

    /// <summary>
    /// Each call builds a new client chain over the same store, clock and server, so a later
    /// controller starts from what an earlier one saved. The verifier trusts only the production
    /// key.
    /// </summary>
    private AccountPanelController Controller() => new(() =>
    {
        var transport = new HttpNativeTransport(server);
        var client = new NativeClient(transport, store, clock, delay, new CryptoNativeRandom(),
            new Rs256LeaseVerifier(new[] { ProductionLicensePin.GetValidatedKey() }));
        return new NativeAccountBackend(client, store, clock, "", () => store.Saved, transport, true, null, null, true, true);
    }, new Dispatcher(), browser, true, true);

    private async Task<AccountPanelController> SignIn(List<AccountPanelView>? seen = null)
    {
        var controller = Controller();
        // Records the view at every wait and approves the pairing for Email only at the second
        // wait, so the flow must wait at least once without approval.
        onWait = n =>
        {
            seen?.Add(controller.View);
            if (n == 2) Assert.True(server.Approve(browser.Opened, Email));
        };
        await controller.Attach();
        await controller.Connect();
        return controller;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task SignInPairsInTheBrowserAndKeepsTheSession(bool confirmed)
    {
        browser.Confirms = confirmed;
        var seen = new List<AccountPanelView>();
        await SignIn(seen);
        // The first recorded view shows pairing under way, with a tag of two groups of four
        // uppercase hex digits, such as 0A1B-2C3D.
        Assert.Equal(AccountUiState.Pairing, seen[0].State);
        Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}$", seen[0].Local.RecognitionTag);
        Assert.StartsWith(NativeWire.ConnectUri + "#talnozo-handoff=", browser.Opened);
        // Exactly two exchanges, matching an approval that arrives only at the second wait.
        Assert.Equal(2, server.Calls.Count(c => c == "pair/exchange"));
        Assert.Equal(Email, browser.Asked);
        // A new controller reads the kept session; an account not yet confirmed is no local fault.
        var again = Controller();
        await again.Attach();
        var view = again.View;
        Assert.True(view.Local.HasSession && !view.Local.SessionExpired && !view.Local.RecoveryOnly);
        // IsOwner follows the browser's answer about the verified account, while the state is
        // Connected either way.
        Assert.Equal(confirmed, view.Local.IsOwner);
        Assert.Equal(AccountUiState.Connected, view.State);
        Assert.Equal("", view.DetailKey);
    }

    [Fact]
    public async Task UpdateLicenceIsRefusedAndPremiumStaysLocked()
    {
        var controller = await SignIn();
        // Cleared so the Contains below sees only the calls Update made.
        server.Calls.Clear();
        await controller.Update();
        var view = controller.View;
        Assert.Contains("activate", server.Calls);
        Assert.Equal(AccountUiState.Expired, view.State);
        Assert.Equal("AccountErrorExpired", view.DetailKey);
        Assert.Null(view.Local.VerifiedAccess);
        Assert.Null(view.Local.LicenseEvidence);
        // With the licence refused, the entry policy still lets browsing through and keeps
        // placement locked.
        var entry = new AccountEntryPolicy().Evaluate(view, true);
        Assert.False(entry.Allows(Feature.PlaceFamily));
        Assert.True(entry.Allows(Feature.BrowseLibrary));
    }

    [Fact]
    public async Task DisconnectSignsOutAndReleasesTheSlot()
    {
        var controller = await SignIn();
        // The signed-in installation holds one slot on the server, which the confirmed disconnect
        // frees.
        Assert.Equal(1, server.SlotsInUse);
        await controller.AskDisconnect();
        await controller.ConfirmDisconnect();
        Assert.Equal(AccountUiState.SignedOut, controller.View.State);
        Assert.False(controller.View.Local.HasSession);
        Assert.Equal("", controller.View.DetailKey);
        Assert.Equal(0, server.SlotsInUse);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task APairingCancelledOrExpiredEndsSignedOutNotQuarantined(bool cancel)
    {
        var controller = Controller();
        // Either cancels during the wait, discarding the returned task, or moves the clock 700
        // seconds on each wait, on top of the wait's own duration.
        onWait = n => { if (cancel) _ = controller.Cancel(); else clock.Now += 700; };
        await controller.Attach();
        await controller.Connect();
        var view = controller.View;
        // The route that must have been called depends on the case: pair/cancel when cancelled,
        // session when expired.
        Assert.Contains(cancel ? "pair/cancel" : "session", server.Calls);
        Assert.Equal(AccountUiState.SignedOut, view.State);
        Assert.False(view.Local.HasPending || view.Local.HasSession || view.Local.RecoveryOnly);
    }

    private const string User = "11111111-1111-4111-8111-111111111111", Device = "22222222-2222-4222-8222-222222222222",
        Installation = "33333333-3333-4333-8333-333333333333";
    /// <summary>
    /// A fixed clock value shared by the Clock default and the lease claims, so the times in these
    /// tests line up.
    /// </summary>
    private const long Now = 1_900_000_000;

    [Theory]
    [InlineData("", LeaseVerificationFailure.None)]
    [InlineData("kid", LeaseVerificationFailure.UnknownKey)]
    [InlineData("iss", LeaseVerificationFailure.Claims)]
    [InlineData("aud", LeaseVerificationFailure.Claims)]
    [InlineData("device_id", LeaseVerificationFailure.Claims)]
    [InlineData("exp", LeaseVerificationFailure.Claims)]
    [InlineData("signature", LeaseVerificationFailure.Signature)]
    public void LeaseVerifierAcceptsOnlyASoundLeaseUnderItsPinnedKey(string change, LeaseVerificationFailure expected)
    {
        // A fresh key for each case; the verifier trusts only its public part, under the key id
        // test-key.
        using var rsa = RSA.Create(2048);
        var key = rsa.ExportParameters(false);
        var verifier = new Rs256LeaseVerifier(new[] { new PublicRsaJwk("RSA", "RS256", "sig", "test-key", NativeSecrets.Base64Url(key.Modulus), NativeSecrets.Base64Url(key.Exponent!)) });
        var claims = new Dictionary<string, object?>
        {
            ["v"] = 1, ["iss"] = "https://vendor.example/licensing", ["aud"] = "talnozo-revit", ["sub"] = User, ["device_id"] = Device,
            ["installation_id"] = Installation, ["jti"] = Guid.NewGuid().ToString(), ["iat"] = Now, ["nbf"] = Now, ["exp"] = Now + 3600,
            ["license_kind"] = "permanent", ["trial_expires_at"] = null, ["max_devices"] = 2
        };
        // Each case spoils one thing. iss and aud get a wrong value, device_id gets the
        // installation id so it no longer matches Device, and kid names a key the verifier does
        // not hold.
        if (change is "iss" or "aud" or "device_id") claims[change] = change == "device_id" ? Installation : "other";
        // An expiry one second more than OfflineSeconds after Now must fail on the claims, so a
        // lease may run at most OfflineSeconds past the current time.
        if (change == "exp") claims["exp"] = Now + Rs256LeaseVerifier.OfflineSeconds + 1;
        // Builds header.payload in base64url and signs its ASCII bytes with RSA, PKCS#1 v1.5
        // padding and SHA-256, giving the JWS compact form.
        var signed = NativeSecrets.Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", kid = change == "kid" ? "other-key" : "test-key", typ = "talnozo-license+jwt" }))
            + "." + NativeSecrets.Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims));
        var signature = rsa.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Flipping the lowest bit of the first signature byte keeps the token well formed but
        // makes its signature wrong.
        if (change == "signature") signature[0] ^= 1;
        var accepted = verifier.TryVerify(signed + "." + NativeSecrets.Base64Url(signature), new LeaseValidationContext(Now, User, Device, Installation), out var lease, out var failure);
        Assert.Equal(expected, failure);
        Assert.Equal(change == "", accepted);
        // license_kind permanent maps to the Permanent access state.
        if (accepted) Assert.Equal(LicenseState.Permanent, lease.AccessState);
    }

    [Fact]
    public void StateCodecRoundTripsAPendingPairingAndALicence()
    {
        var random = new CryptoNativeRandom();
        var pending = new NativeStoredState
        {
            InstallationId = Installation, LastSeenUtc = Now,
            Pending = new PendingPairing
            {
                Receipt = new PairStartReceipt { FlowId = Guid.NewGuid().ToString(), SessionId = Guid.NewGuid().ToString(), BrowserMode = true, ExpiresAt = Now + 600 },
                Verifier = NativeSecrets.NewSecret(random), State = NativeSecrets.NewSecret(random), Secret = NativeSecrets.NewSecret(random), LocalDeadline = Now + 600, LastPollAt = Now
            }
        };
        var licensed = new NativeStoredState
        {
            InstallationId = Installation, LastSeenUtc = Now, CachedLease = "a.b.c",
            Session = new StoredSession
            {
                Secret = NativeSecrets.NewSecret(random),
                Receipt = new SessionReceipt
                {
                    SessionId = Guid.NewGuid().ToString(), UserId = User, InstallationId = Installation, DeviceId = Device, CreatedAt = Now, ExpiresAt = Now + NativeWire.SessionSeconds,
                    License = new LicenseSnapshot { State = "trial", TrialStartedAt = Now, TrialExpiresAt = Now + NativeWire.TrialSeconds }
                }
            }
        };
        foreach (var state in new[] { pending, licensed })
        {
            // Comparing the re-encoded bytes shows that decoding loses nothing that encoding
            // wrote; the two asserts after the loop spot-check one field of each state.
            var bytes = NativeStateCodec.Encode(state);
            Assert.Equal(bytes, NativeStateCodec.Encode(NativeStateCodec.Decode(bytes)));
        }
        Assert.True(NativeStateCodec.Decode(NativeStateCodec.Encode(pending)).Pending!.Receipt.BrowserMode);
        Assert.Equal(Now + NativeWire.TrialSeconds, NativeStateCodec.Decode(NativeStateCodec.Encode(licensed)).Session!.Receipt.License.TrialExpiresAt);
    }

    [Fact]
    public void WireRefusesARequestBodyWithAWrongField()
    {
        var secret = NativeSecrets.NewSecret(new CryptoNativeRandom());
        var flow = Guid.NewGuid().ToString();
        // The body with snake_case names passes, while flowId in place of flow_id is refused, so
        // field names must match exactly.
        NativeWire.ValidateRequest(new NativeRequest(NativeRoute.PairExchange, NativeWire.Json(new { flow_id = flow, code_verifier = secret, state = secret })));
        Assert.Throws<NativeProtocolException>(() => NativeWire.ValidateRequest(
            new NativeRequest(NativeRoute.PairExchange, NativeWire.Json(new { flowId = flow, code_verifier = secret, state = secret }))));
    }

    [Fact]
    public void GateOpensPremiumOnlyOnVerifiedEvidenceAndLocksOnClockRollback()
    {
        // Built with false, the gate allows premium features with no evidence at all.
        Assert.True(new FeatureGateService(false).Allows(Feature.PlaceFamily));
        long now = Now;
        var gate = new FeatureGateService(true, null, () => now);
        // A published state alone, without verified access, opens browsing but not placing.
        gate.PublishVerifiedState(LicenseState.TrialActive);
        Assert.True(gate.Allows(Feature.BrowseLibrary));
        Assert.False(gate.Allows(Feature.PlaceFamily));
        var access = new VerifiedFeatureAccess(new VerifiedLeaseV1(User, Device, Installation, Guid.NewGuid().ToString(), Now, Now + 3600, "trial", Now + 7200), Now + 9000, Now);
        // The access's lease is a trial, so publishing it as Permanent keeps placement shut, while
        // publishing it as TrialActive opens it.
        gate.PublishVerifiedAccess(access, LicenseState.Permanent);
        Assert.False(gate.Allows(Feature.PlaceFamily));
        gate.PublishVerifiedAccess(access, LicenseState.TrialActive);
        Assert.True(gate.Allows(Feature.PlaceFamily));
        // A clock one second before the access's own time is treated as a rollback and locks
        // placement; moving the clock forward again leaves the state Unavailable and does not
        // restore access.
        now = Now - 1;
        Assert.False(gate.Allows(Feature.PlaceFamily));
        now = Now + 10;
        Assert.Equal(LicenseState.Unavailable, gate.State);
    }

    [Fact]
    public async Task ProtectedStoreKeepsTheStateAndACancelledSaveLeavesItAsItWas()
    {
        // The store takes a Windows absolute root; here a UNC-style one lands in the test's folder.
        var unc = @"\\talnozo-store-" + Guid.NewGuid().ToString("N");
        var root = Path.GetFullPath(unc);
        using var cancel = new CancellationTokenSource();
        var protector = new CancellingProtector(cancel);
        var store = new AtomicProtectedNativeStore(unc, protector);
        try
        {
            await store.CreateAsync(new NativeStoredState { InstallationId = Installation, LastSeenUtc = Now }, CancellationToken.None);
            // Cancellation requested during the temporary write reaches the caller as cancellation.
            protector.CancelNext = true;
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                store.SaveAsync(new NativeStoredState { InstallationId = Installation, LastSeenUtc = Now + 60 }, cancel.Token));
            // The save is reported as cancelled, the state loaded afterwards is the one created
            // first, and exactly one native-session file remains, so no temporary copy is left.
            Assert.Equal(NativeStoreResult.Cancelled, store.LatestObservation!.Result);
            Assert.Equal(Now, (await store.LoadAsync(CancellationToken.None))!.LastSeenUtc);
            Assert.Single(Directory.GetFiles(root, "native-session*"));
        }
        finally { Directory.Delete(root, true); }
    }

    private sealed class Clock : INativeClock { public long Now { get; set; } = AccountTests.Now; }

    /// <summary>Waits by moving the clock on, then lets the test act, as the user would meanwhile.</summary>
    private sealed class Delay(Clock clock, Action<int> waited) : INativeDelay
    {
        private int waits;
        public Task WaitAsync(TimeSpan duration, CancellationToken cancellation)
        {
            // Truncates the duration to whole seconds before advancing the clock.
            clock.Now += (long)duration.TotalSeconds;
            waited(++waits);
            // Checked after the callback, so a Cancel issued from onWait ends this same wait.
            cancellation.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }
    }

    /// <summary>Keeps the encoded state in memory instead of a DPAPI-protected file.</summary>
    private sealed class MemoryStore : INativeStateStore
    {
        private byte[]? bytes;
        public bool Saved => bytes is not null;
        /// <summary>
        /// Stream.Null serves as a disposable that does nothing, so entering an operation always
        /// succeeds.
        /// </summary>
        public IDisposable TryEnterOperation() => Stream.Null;
        public Task<NativeStoredState?> LoadAsync(CancellationToken cancellation) => Task.FromResult(bytes is null ? null : NativeStateCodec.Decode(bytes));
        /// <summary>
        /// Creating over bytes already saved fails with IOException; otherwise it is a plain save.
        /// </summary>
        public Task CreateAsync(NativeStoredState state, CancellationToken cancellation) => bytes is null ? SaveAsync(state, cancellation) : throw new IOException();
        public Task SaveAsync(NativeStoredState state, CancellationToken cancellation) { bytes = NativeStateCodec.Encode(state); return Task.CompletedTask; }
    }

    /// <summary>Leaves the bytes as they are; asked to, it cancels the write that follows.</summary>
    private sealed class CancellingProtector(CancellationTokenSource cancel) : INativeByteProtector
    {
        public bool CancelNext;
        /// <summary>
        /// CancelNext is never reset, so once it is set every later Protect cancels the token too;
        /// both directions return copies of their input.
        /// </summary>
        public byte[] Protect(byte[] value) { if (CancelNext) cancel.Cancel(); return value.ToArray(); }
        public byte[] Unprotect(byte[] value) => value.ToArray();
    }

    private sealed class Browser : IAccountBrowser
    {
        public bool Confirms = true;
        public string Opened = "", Asked = "";
        public void OpenCleanConnectPage() { }
        /// <summary>
        /// Records the URI the intent launches with and opens no browser.
        /// </summary>
        public void OpenBrowserConnection(BrowserConnectionIntent intent) => intent.Launch(uri => Opened = uri);
        public Task<bool> ConfirmVerifiedAccountAsync(string email, CancellationToken cancellation) { Asked = email; return Task.FromResult(Confirms); }
    }

    private sealed class Dispatcher : IAccountDispatcher
    {
        /// <summary>
        /// Runs the action inline on the caller's thread and completes at once.
        /// </summary>
        public Task Invoke(Action action) { action(); return Task.CompletedTask; }
    }
}
