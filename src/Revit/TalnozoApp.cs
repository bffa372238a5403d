/*
 * Starts and stops the Revit add-in. OnStartup first rejects any Revit year other than the one
 * this build targets. It then builds the catalog, startup trace, feature gate, host, browser view
 * model and color picker, and registers the dockable pane and a ribbon button. The static Browser
 * and Host are shared with the ShowBrowser command, which shows the pane. Work that Revit only
 * allows at certain times, such as ribbon relabelling after a language change and pumping host
 * work, is deferred to the Idling handler. OnShutdown undoes the subscriptions and disposes what
 * startup built.
 */
using Talnozo.Core;
using Talnozo.Licensing;
using Talnozo.Security;
using Talnozo.UI;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using ColorPickerService=Talnozo.ColorPicking.ColorPickerService;

namespace Talnozo.Revit {
    public sealed class Application : IExternalApplication {
        /// <summary>
        /// Browser and Host are shared with ShowBrowser; both are null until startup succeeds, and
        /// again after a failed startup or after shutdown.
        /// </summary>
        internal static BrowserViewModel Browser;
        internal static RevitHost Host;
        /// <summary>
        /// A fixed id, so ShowBrowser can look up the pane registered in OnStartup.
        /// </summary>
        internal static readonly DockablePaneId PaneId=new DockablePaneId(new Guid("27390b71-fda1-471c-8d81-f6945fa6b3c6"));
        /// <summary>
        /// controlled is kept so OnShutdown can unsubscribe; updateRibbon and languageChanged carry
        /// a language switch over to the next idle tick.
        /// </summary>
        private UIControlledApplication controlled;private Action updateRibbon;private bool languageChanged;
        private ColorPickerService colorPicker;
        /// <summary>
        /// The handler is kept in a field so OnShutdown can remove the same delegate instance.
        /// </summary>
        private System.ComponentModel.PropertyChangedEventHandler browserChanged;
        public Result OnStartup(UIControlledApplication application) {
            Licensing.AccountStartupTrace startup=null;
            try {
                // Any other version string, for example "2025", throws; the catch below then
                // reports the failure and returns Failed.
                BuildTarget.RequireCompatibleHost(application.ControlledApplication.VersionNumber);
                controlled=application;var catalog=new CatalogStore();
                startup = AccountUiComposition.CreateDiagnostics(catalog.TryLog,
                    System.IO.Path.Combine(catalog.Root,"talnozo.log"));
                startup.Record(AccountStartupStage.StartupEntered);
                var features=new FeatureGateService(AccountUiComposition.EnforcementEnabled);
                Host=new RevitHost(catalog,features){MaterialBrowser=MaterialBrowserSearch.Select};
                Browser=new BrowserViewModel(catalog,Host,features);
                Browser.ConfigureAccount(AccountUiComposition.Create(Dispatcher.CurrentDispatcher,
                    startup:startup));
                startup.Record(AccountStartupStage.AccountConfigured);
                colorPicker=new ColorPickerService(catalog.Log,
                    dataRoot:catalog.Root,
                    premiumEnabled:()=>features.Allows(Licensing.Feature.PremiumColors),
                    eyedropperEnabled:()=>features.Allows(Licensing.Feature.Eyedropper),
                    featureDenied:f=>Browser?.NotifyFeatureDenied(f));
                // The initial state is pushed once here; later changes reach the picker through
                // browserChanged.
                colorPicker.Update(Browser.ColorPickerEnabled,Browser.Language,Browser.Dark,Browser.Motion);
                var page=new BrowserPage(Browser);
                application.RegisterDockablePane(PaneId,"talnozo",page);
                startup.Record(AccountStartupStage.DockRegistered);
                // Revit's ArgumentException, raised for instance when a tab with this name already
                // exists, is ignored so the panel is still added to that tab.
                try{ application.CreateRibbonTab("talnozo"); }catch(Autodesk.Revit.Exceptions.ArgumentException) { }
                var panel=application.CreateRibbonPanel("talnozo",Browser.Text["Library"]);
                // The button runs ShowBrowser, found by its full type name in this same assembly.
                var data=new PushButtonData("talnozo.browser","talnozo",Assembly.GetExecutingAssembly().Location,
                    typeof(ShowBrowser).FullName);
                var button=(PushButton)panel.AddItem(data);
                button.ToolTip=Browser.Text["Library"];button.LongDescription=Browser.Text["AddFolderHint"];
                // Relabels the captured panel and button from the current language's text.
                updateRibbon=()=> { panel.Title=Browser.Text["Library"];button.ToolTip=Browser.Text["Library"];button.LongDescription=Browser.Text["AddFolderHint"]; };
                // A language change only sets a flag, and the ribbon is relabelled later in
                // OnIdling; the four listed properties update the color picker at once.
                browserChanged=(_,e)=> { if(e.PropertyName=="Language")languageChanged=true;
                    if(Browser!=null && e.PropertyName is "ColorPickerEnabled" or "Language" or "Dark" or "Motion")
                        colorPicker?.Update(Browser.ColorPickerEnabled,Browser.Language,Browser.Dark,Browser.Motion); };
                Browser.PropertyChanged += browserChanged;
                button.LargeImage=Brand.Drawing(Color.FromRgb(0x7c,0x8a,0x96));
                // The same drawing serves both button sizes.
                button.Image=button.LargeImage;
                // These subscriptions are made last, once everything they use exists.
                application.Idling+=OnIdling;application.ControlledApplication.DocumentChanged+=OnDocumentChanged;
                return Result.Succeeded;
            } catch(Exception e) {
                // On any failure everything built so far is disposed in reverse and the statics
                // cleared, so a ribbon button already made sees null instead of disposed objects;
                // logging errors are swallowed so the dialog is still shown.
                startup?.Record(AccountStartupStage.StartupFailed);
                // A new CatalogStore is made here because the one built in the try block is out of
                // scope.
                try{new CatalogStore().Log(e);}catch{ }
                colorPicker?.Dispose();Host?.Dispose();Browser?.Dispose();colorPicker=null;Browser=null;Host=null;
                TaskDialog.Show("TALNOZO","TALNOZO could not start.\n\n"+e.Message);return Result.Failed;
            }
        }
        private void OnIdling(object sender,IdlingEventArgs e) {
            var app=sender as UIApplication;if(app!=null) {
                // The picker is given the current main window handle on every tick.
                Host?.OnIdle(app);colorPicker?.ObserveMainWindow(app.MainWindowHandle);
            }
            // The flag is cleared before the update runs.
            if(languageChanged) { languageChanged=false;updateRibbon?.Invoke(); }
            // Pending host work is pumped on every idle tick, even when the sender is not a
            // UIApplication. Revit raises Idling once per idle spell, so after work ran it is asked
            // to raise it again for what the work's continuations queue.
            if(Host?.Pump()==true)e.SetRaiseWithoutDelay();
        }
        private void OnDocumentChanged(object sender,Autodesk.Revit.DB.Events.DocumentChangedEventArgs e) { Host?.DocumentChanged(e.GetDocument()); }
        /// <summary>
        /// Unsubscribes only if startup got as far as storing the application.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application) { if(controlled!=null) { controlled.Idling -= OnIdling;controlled.ControlledApplication.DocumentChanged -= OnDocumentChanged; }
            if(Browser != null && browserChanged != null)Browser.PropertyChanged -= browserChanged;
            colorPicker?.Dispose();colorPicker=null;
            Browser?.Dispose();Host?.Dispose();Browser=null;Host=null;return Result.Succeeded; }
    }

    /// <summary>
    /// The command opens no transaction of its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ShowBrowser:IExternalCommand {
        public Result Execute(ExternalCommandData commandData,ref string message,Autodesk.Revit.DB.ElementSet elements) {
            try {
                // If startup failed, both null-conditional calls are skipped; any exception
                // becomes Revit's failure message.
                Application.Host?.Observe(commandData.Application);
                commandData.Application.GetDockablePane(Application.PaneId).Show();Application.Browser?.OnShown();return Result.Succeeded;
            } catch(Exception e) { message=e.Message;return Result.Failed; }
        }
    }
    /// <summary>
    /// RequireCompatibleHost compares the host year with RevitYear ordinally, so only an exact
    /// match passes.
    /// </summary>
    public static class BuildTarget {
        public const string RevitYear = "2026";
        public const string ProductVersion = "1.0.0";
        public static string DisplayName => "TALNOZO 1.0.0 - Revit 2026";
        internal static void RequireCompatibleHost(string actualYear) {
            if(!string.Equals(actualYear, RevitYear, StringComparison.Ordinal))
                throw new InvalidOperationException("This TALNOZO build targets Revit 2026.");
        }
    }
}
