// Stand-in for Revit's RevitAPIUI.dll (see RevitAPI.cs). Where Revit takes a WPF type (a button
// image, the pane's element) this takes object, so it loads without WPF. UIApplication is the
// session: OpenAndActivateDocument makes a document active, PostCommand keeps the posted command,
// Selection.PickObject hands out the references queued in Selection.Picks and cancels once they
// run out, and UIControlledApplication.RaiseIdling raises Idling; those members that Revit has not
// are marked, and the constructors of ExternalCommandData and UIControlledApplication and the
// MainWindowHandle setter are not Revit API either.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events
{
    public sealed class IdlingEventArgs : EventArgs
    {
        /// <summary>Here Idling is raised only by UIControlledApplication.RaiseIdling, so the request changes nothing.</summary>
        public void SetRaiseWithoutDelay() { }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public sealed class Selection
    {
        /// <summary>Not Revit API: what the user picks next, in order; when it is empty the user presses Esc.</summary>
        public Queue<Reference> Picks { get; } = new();
        public Reference PickObject(ObjectType objectType, string statusPrompt)
            => Picks.Count > 0 ? Picks.Dequeue() : throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }
    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }
    public sealed class ExternalCommandData(UIApplication application) { public UIApplication Application { get; } = application; }

    public interface IDockablePaneProvider { void SetupDockablePane(DockablePaneProviderData data); }
    public enum DockPosition { Top, Left, Right, Bottom, Floating, Tabbed }
    public sealed class DockablePaneState { public DockPosition DockPosition { get; set; } = DockPosition.Tabbed; }
    public sealed class DockablePaneProviderData
    {
        public object FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; } = new();
    }
    public sealed class DockablePaneId(Guid guid) { public Guid Guid { get; } = guid; }
    public sealed class DockablePane
    {
        bool shown;
        /// <summary>Not Revit API: the element its provider set up, for a program that plays Revit's part to show.</summary>
        public object FrameworkElement { get; internal init; }
        public void Show() => shown = true;
        public bool IsShown() => shown;
    }

    public enum PostableCommand { Materials }
    public sealed class RevitCommandId
    {
        RevitCommandId(string name) => Name = name;
        public string Name { get; }
        public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand) => new("ID_" + postableCommand.ToString().ToUpperInvariant());
    }

    public sealed class UIDocument(Document document)
    {
        public Document Document { get; } = document;
        public Selection.Selection Selection { get; } = new();
        /// <summary>Here the user places one instance and the call returns.</summary>
        public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol)
        {
            if (Document.IsModifiable) throw new InvalidOperationException("Placement cannot start inside a transaction.");
            Document.Add(new FamilyInstance { Symbol = familySymbol, Name = familySymbol.Name });
        }
    }

    public sealed class UIApplication(Application application)
    {
        internal readonly Dictionary<Guid, DockablePane> Panes = new();
        internal readonly HashSet<string> Tabs = new();
        public Application Application { get; } = application;
        public UIDocument ActiveUIDocument { get; private set; }
        public nint MainWindowHandle { get; set; }
        /// <summary>Not Revit API: the command posted last; Revit would run it once the API call returns.</summary>
        public RevitCommandId PostedCommand { get; private set; }
        public UIDocument OpenAndActivateDocument(string fileName) => ActiveUIDocument = new(Application.OpenDocumentFile(fileName));
        public DockablePane GetDockablePane(DockablePaneId id) => Panes.TryGetValue(id.Guid, out var pane) ? pane : throw new Exceptions.ArgumentException("The pane is not registered.");
        public void PostCommand(RevitCommandId commandId) => PostedCommand = commandId;
    }

    public sealed class UIControlledApplication(UIApplication session)
    {
        public ControlledApplication ControlledApplication => session.Application;
        public event EventHandler<Events.IdlingEventArgs> Idling;
        /// <summary>Not Revit API: Revit raises Idling, with the UIApplication as sender, whenever it is idle.</summary>
        public void RaiseIdling() => Idling?.Invoke(session, new Events.IdlingEventArgs());
        /// <summary>Revit asks the provider for the pane's setup as it registers it.</summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        { var data = new DockablePaneProviderData(); provider.SetupDockablePane(data); session.Panes.Add(id.Guid, new DockablePane { FrameworkElement = data.FrameworkElement }); }
        public void CreateRibbonTab(string tabName) { if (!session.Tabs.Add(tabName)) throw new Exceptions.ArgumentException("The tab already exists."); }
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
            => session.Tabs.Contains(tabName) ? new RibbonPanel(panelName) : throw new Exceptions.ArgumentException("The tab does not exist.");
    }

    public abstract class RibbonItemData(string name) { public string Name { get; } = name; }
    public sealed class PushButtonData(string name, string text, string assemblyName, string className) : RibbonItemData(name)
    {
        public string Text { get; } = text;
        public string AssemblyName { get; } = assemblyName;
        public string ClassName { get; } = className;
    }
    public abstract class RibbonItem
    {
        public string Name { get; internal init; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }
    public abstract class RibbonButton : RibbonItem
    {
        public object Image { get; set; }
        public object LargeImage { get; set; }
    }
    public sealed class PushButton : RibbonButton { public string ClassName { get; internal init; } }
    public sealed class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; Title = name; }
        public string Name { get; }
        public string Title { get; set; }
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var data = (PushButtonData)itemData;
            return new PushButton { Name = data.Name, ItemText = data.Text, ClassName = data.ClassName };
        }
    }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Close = 8 }
    /// <summary>Here the dialog is written to standard error and closed.</summary>
    public sealed class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction) { Console.Error.WriteLine(title + ": " + mainInstruction); return TaskDialogResult.Close; }
    }
}
