// Example: plays Revit's part for the TALNOZO add-in with the Revit stand-in (stubs/RevitAPI) and the
// account-server stand-in (stubs/AccountServer, which signs in an example account and always refuses
// a licence). It makes a project with a few materials and fill patterns and a small family library,
// starts the add-in as Revit would, shows the registered pane in a window, raises Idling on a timer
// and shuts the add-in down when the window closes. Windows only (WPF).
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Talnozo.Security;
using Talnozo.Stubs;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

static class Program
{
    [STAThread]
    static void Main()
    {
        var root = Path.Combine(Path.GetTempPath(), "talnozo-example");
        var library = Path.Combine(root, "Library");
        Directory.CreateDirectory(library);
        Environment.SetEnvironmentVariable("TALNOZO_DATA_DIR", Path.Combine(root, "data"));
        AccountUiComposition.AccountServer = () => new AccountServerStandIn { ExampleAccount = "user@example.test" };

        var revit = new RevitApplication("2026");
        foreach (var (name, category, types) in new[] { ("Chair", "Furniture", new[] { "Small", "Large" }), ("Door", "Doors", new[] { "800 x 2100", "900 x 2100" }) })
        {
            // The stand-in cannot read family files: the file only has to exist for the library scan,
            // and the family's content is the document made for its path.
            var path = Path.Combine(library, name + ".rfa");
            File.WriteAllBytes(path, []);
            var family = new Document(revit, path, true);
            family.OwnerFamily.FamilyCategory = new Category(category);
            foreach (var type in types) family.FamilyManager.NewType(type);
        }
        var project = new Document(revit, Path.Combine(root, "Project.rvt"));
        var diagonal = project.Add(new FillPatternElement(new FillPattern("Diagonal", FillPatternTarget.Drafting, new FillGrid { Angle = Math.PI / 4, Offset = .01 })));
        var courses = project.Add(new FillPatternElement(new FillPattern("Courses", FillPatternTarget.Model, new FillGrid { Offset = .25 }, new FillGrid { Angle = Math.PI / 2, Offset = .5, Shift = .25 })));
        var solid = project.Add(new FillPatternElement(new FillPattern("Solid fill", FillPatternTarget.Drafting)));
        project.Add(new Material { Name = "Brick", MaterialCategory = "Masonry", Color = new Color(170, 74, 48), SurfaceForegroundPatternId = courses.Id });
        project.Add(new Material { Name = "Concrete", MaterialCategory = "Concrete", Color = new Color(190, 190, 185), SurfaceForegroundPatternId = diagonal.Id });
        project.Add(new Material { Name = "Glass", MaterialCategory = "Glass", Color = new Color(160, 200, 220), Transparency = 60, SurfaceBackgroundPatternId = solid.Id });

        var ui = new UIApplication(revit);
        ui.OpenAndActivateDocument(project.PathName);
        var controlled = new UIControlledApplication(ui);
        var wpf = new System.Windows.Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        var addin = new Talnozo.Revit.Application();
        if (addin.OnStartup(controlled) != Result.Succeeded) return;

        var message = "";
        new Talnozo.Revit.ShowBrowser().Execute(new ExternalCommandData(ui), ref message, new ElementSet());
        var pane = ui.GetDockablePane(new DockablePaneId(new Guid("27390b71-fda1-471c-8d81-f6945fa6b3c6")));
        var window = new Window { Title = "TALNOZO - Revit stand-in", Width = 1100, Height = 760, Content = pane.FrameworkElement };
        var idle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        idle.Tick += (_, _) => controlled.RaiseIdling();
        window.SourceInitialized += (_, _) => { ui.MainWindowHandle = new WindowInteropHelper(window).Handle; idle.Start(); };
        window.Closed += (_, _) => { idle.Stop(); addin.OnShutdown(controlled); };
        wpf.Run(window);
    }
}
