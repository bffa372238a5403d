/*
 * Wires up the account and licensing UI. The switches are constant properties, and
 * EnforcementEnabled combines three of them. CreateDiagnostics builds a startup trace whose marker
 * file is named per process and per controller instance. Create builds the account panel
 * controller with a factory that calls CreateBackend. CreateBackend assembles a DPAPI-protected
 * local store, an HTTP transport, a validated signing key and an installation identity into the
 * native backend. DpapiNativeProtector encrypts bytes for the current Windows user, using its
 * context string as entropy.
 */
using System;
using Talnozo.Licensing;
using Talnozo.Licensing.Native;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Threading;
using Talnozo.Compatibility;
using Talnozo.Security;
using Talnozo.UI;

namespace Talnozo.Security {
    public static class AccountUiComposition {
        private const string Owner="015003f6-cb48-42bf-ac42-b6fdce19d8c6";
        /// <summary>
        /// Each switch returns a constant. The overlay switches follow BrowserHandoffEnabled, and
        /// EnforcementEnabled is true only when the handoff, persistent account and general
        /// identity switches are all true.
        /// </summary>
        public static bool BrowserHandoffEnabled=>true;
        public static bool OrdinaryPersistentAccount=>true;
        public static bool EntryOverlayEnabled=>BrowserHandoffEnabled;
        public static bool TrialEndedOverlayEnabled=>EntryOverlayEnabled;
        public static bool EnforcementEnabled=>BrowserHandoffEnabled&&OrdinaryPersistentAccount
            &&GeneralAccountIdentityEnabled;
        public static string ExpectedAccountLabel=>"";
        public static bool GeneralAccountIdentityEnabled=>true;
        private static string ReadProcess(string name)=>Environment.GetEnvironmentVariable(
            name,EnvironmentVariableTarget.Process);
        private static bool BackendReady()=>true;
        /// <summary>
        /// The account server's handler; a program that plays Revit's part hands in a stand-in.
        /// </summary>
        public static Func<HttpMessageHandler> AccountServer { get; set; } = () => new HttpClientHandler();
        public static string CandidateProfileRoot=>"";
        public static AccountStartupTrace CreateDiagnostics(Func<Exception,bool> log = null,
            string logPath = "", Action<string> marker = null) {
            // A new controller id is made on every call, and the same id goes into both the marker
            // path and the trace.
            Guid controllerInstance=Guid.NewGuid();string localAppData=Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);return new AccountStartupTrace(log,
                marker??(safeText=>{string path=DiagnosticMarkerPath(localAppData,
                    RuntimeCompat.ProcessId,controllerInstance);Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path,safeText);}),logPath,controllerInstance);
        }internal static string DiagnosticMarkerPath(string localAppData,int pid,Guid controllerInstance){
            // A relative root throws. For pid 4242 the path is
            // <root>\TALNOZO-Diagnostics\revit2026\startup-4242-<32 hex digits>.txt, because the
            // "N" format drops the hyphens.
            if(!RuntimeCompat.IsPathFullyQualified(localAppData))throw new ArgumentException(
                "Absolute diagnostics root required.");return Path.Combine(Path.GetFullPath(localAppData),
                "TALNOZO-Diagnostics","revit2026",$"startup-{pid}-{controllerInstance:N}.txt");
        }
        public static AccountPanelController Create(Dispatcher dispatcher,
            Action<Exception> log = null,AccountStartupTrace startup=null) {
            // Without a trace, a new one is made, and the caller's Action log is wrapped into a
            // Func that reports true.
            startup??=CreateDiagnostics(log==null?null:
                (Func<Exception,bool>)(e=>{log(e);return true;}));return new AccountPanelController(
                () => CreateBackend(startup),
                new AccountDispatcher(dispatcher),new CleanAccountBrowser(),
                BackendReady(),
                BrowserHandoffEnabled,p=>startup.WriteLocal(p),startup);
        }
        private static IAccountBackend CreateBackend(AccountStartupTrace startup) {
            string root=NativeLocalDiagnostic.OrdinaryRoot(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData));INativeStateStore store=
                new AtomicProtectedNativeStore(root,new DpapiNativeProtector("talnozo-native-local-state-v1"),
                OrdinaryPersistentAccount?NativeAccountMode.Ordinary:
                NativeAccountMode.DisposableNoCache,startup.ControllerInstance,startup.ObserveStore);
            string ownerStore=Path.Combine(root,"native-session.bin");
            // hasStored checks whether the session file exists at the moment it is called, not
            // once at setup.
            FreshPilotInstallationBoundary fresh=null;Func<bool> hasStored=()=>File.Exists(ownerStore);
            Clock clock=new Clock();HttpNativeTransport transport=new HttpNativeTransport(
                AccountServer(),requestTimeout:null);PublicRsaJwk key;try{key=
                ProductionLicensePin.GetValidatedKey();}catch{transport.Dispose();
                throw new NativeLocalDiagnosticException(
                    store.LocalDiagnostic with{Check=NativeLocalCheck.KeyInitialization,
                        Category=NativeDiagnostic.ProofKey});}
            // The installation identity lives in its own folder under LocalAppData and uses a
            // separate protection context from the state store.
            INativeInstallationIdentity identity=OrdinaryPersistentAccount?
                new PersistentInstallationIdentity(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),"TALNOZO-Account","device-v1"),
                new DpapiNativeProtector("talnozo-native-installation-identity-v1")):null;
			return new NativeAccountBackend(new NativeClient(transport,store,
                clock,new SystemNativeDelay(),new CryptoNativeRandom(),new Rs256LeaseVerifier(
                new[]{key}),null,fresh,identity),store,clock,
				"",hasStored,transport,true,null,null,BrowserHandoffEnabled,
                GeneralAccountIdentityEnabled);
        }
		/// <summary>
		/// Reports the current UTC time in whole Unix seconds.
		/// </summary>
		private sealed class Clock:INativeClock{
			public long Now=>DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		}
	}

	public sealed class DpapiNativeProtector:INativeByteProtector{
		private readonly byte[] context;
		public DpapiNativeProtector(string context="talnozo-native-local-state-v1"){
			// Only non-blank printable ASCII is allowed: a non-ASCII letter or a tab throws,
			// because of the c>127 and IsControl checks.
			if(string.IsNullOrWhiteSpace(context)||context.Any(c=>c>127||char.IsControl(c))){
				throw new ArgumentException("ASCII protection context required.",nameof(context));
			}
			// The context bytes are DPAPI's optional entropy, so Unprotect succeeds only with the
			// same context and the same Windows user.
			this.context=Encoding.ASCII.GetBytes(context);
		}
		public byte[] Protect(byte[] value){
			return ProtectedData.Protect(value,context,DataProtectionScope.CurrentUser);
		}
		public byte[] Unprotect(byte[] value){
			return ProtectedData.Unprotect(value,context,DataProtectionScope.CurrentUser);
		}
	}
}
