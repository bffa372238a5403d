/*
 * Exercises RevitHost, which queues Revit work and runs it only when Pump is called, over
 * documents built in memory. The constructor wires one Application and UIApplication, plus a
 * FeatureGateService, into a host that observes the UI. Open activates a document and observes
 * again, so the host tracks the active document. Chair saves a family document with two types, and
 * Brick adds a material with two fill patterns. Calls go through Pumped, and placement calls carry
 * a permit from BeginOperation.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Talnozo.Core;
using Talnozo.Licensing;
using Talnozo.Revit;
using Talnozo.UI;
using Xunit;
using Family = Talnozo.Core.Family;

namespace Talnozo.Tests;

/// <summary>
/// RevitHost against the Revit stand-in, behind the licence check with enforcement off (the view
/// model's default). Work runs in Pump, as on Revit's idle tick.
/// </summary>
public sealed class RevitHostTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder with the prefix tz, and Dispose deletes it.
    /// </summary>
    readonly string temp = Directory.CreateTempSubdirectory("tz").FullName;
    readonly Application revit = new();
    readonly UIApplication ui;
    readonly FeatureGateService features = new(false);
    readonly RevitHost host;

    public RevitHostTests()
    {
        ui = new(revit);
        host = new(new CatalogStore(temp), features);
        host.Observe(ui);
    }
    public void Dispose() => Directory.Delete(temp, true);

    /// <summary>
    /// The task must finish within this single Pump; otherwise GetResult blocks the test thread.
    /// </summary>
    T Pumped<T>(Task<T> task) { host.Pump(); return task.GetAwaiter().GetResult(); }
    /// <summary>
    /// ThrowsAny also accepts subtypes. The message is compared with Strings entries in the host
    /// language.
    /// </summary>
    string Failure<T>(Task<T> task) => Assert.ThrowsAny<InvalidOperationException>(() => Pumped(task)).Message;
    FeatureOperationPermit Permit() => features.BeginOperation(Feature.ImportFamily);
    static List<T> All<T>(Document document) => new FilteredElementCollector(document).OfClass(typeof(T)).Cast<T>().ToList();

    Family Chair(int year = 2026)
    {
        // The year argument sets the saved version, which Place compares in the NewerFamily check.
        var file = new Document(revit, Path.Combine(temp, "Chair.rfa"), true, year);
        file.OwnerFamily.FamilyCategory = new Category("Furniture");
        file.FamilyManager.NewType("Small"); file.FamilyManager.NewType("Large");
        // The stand-in keeps the family's content; the file only has to exist.
        File.WriteAllBytes(file.PathName, []);
        return new Family { Path = file.PathName, Name = "Chair" };
    }
    Document Open(string name, bool family = false)
    {
        var document = new Document(revit, Path.Combine(temp, name), family);
        ui.OpenAndActivateDocument(document.PathName); host.Observe(ui);
        return document;
    }
    Material Brick(Document project)
    {
        // Angle pi/2, offset .25, shift .1 and origin (.5, 0) come back from ReadMaterials as
        // Angle, Offset, Shift, U and V.
        var courses = project.Add(new FillPatternElement(new FillPattern("Courses", FillPatternTarget.Model,
            new FillGrid { Angle = Math.PI / 2, Offset = .25, Shift = .1, Origin = new UV(.5, 0) })));
        var solid = project.Add(new FillPatternElement(new FillPattern("Solid", FillPatternTarget.Drafting)));
        return project.Add(new Material
        {
            Name = "Brick", MaterialCategory = "Masonry", Color = new Color(170, 34, 5), Transparency = 20,
            SurfaceForegroundPatternId = courses.Id, SurfaceBackgroundPatternId = solid.Id, SurfaceBackgroundPatternColor = new Color(255, 255, 255)
        });
    }

    [Fact]
    public void PlacesTheChosenTypeThenReusesTheLoadedFamily()
    {
        var project = Open("House.rvt"); var chair = Chair(); var changes = new List<bool>();
        // Records IsPlacing each time placement changes, expecting true at the start and false at
        // the end.
        host.PlacementChanged += () => changes.Add(host.IsPlacing);
        using (var permit = Permit())
        {
            // Types come back in creation order, so index 1 is Large.
            var types = Pumped(host.PrepareTypes(chair, permit));
            var placed = Pumped(host.Place(chair, types.Types[1], permit));
            Assert.Equal((false, "Large", "Furniture"), (placed.AlreadyLoaded, placed.SelectedType, placed.Metadata!.Category));
            Assert.Equal(["Small", "Large"], placed.Metadata.Types);
        }
        Assert.Equal("Large", All<FamilyInstance>(project).Single().Symbol.Name);
        Assert.Equal([true, false], changes);
        // The second placement finds the family already loaded. One Family element remains, and a
        // second instance is added.
        using (var permit = Permit()) Assert.True(Pumped(host.Place(chair, "Large", permit)).AlreadyLoaded);
        Assert.Single(All<Autodesk.Revit.DB.Family>(project));
        Assert.Equal(2, All<FamilyInstance>(project).Count);
    }

    [Fact]
    public void PlacementErrorsSpeakTheHostLanguage()
    {
        var chair = Chair();
        // Before Language is set, messages are in English. The steps below then remove one cause
        // at a time: no project, an active family document, a read-only project, a missing type, a
        // family saved in 2027, and a deleted file.
        Assert.Equal(Strings.Get("en", "OpenProject"), Failure(host.Place(chair, "Large")));
        host.Language = "ro";
        Open("Table.rfa", family: true);
        Assert.Equal(Strings.Get("ro", "FamilyProjectOnly"), Failure(host.Place(chair, "Large")));
        Open("House.rvt").IsReadOnly = true;
        Assert.Equal(Strings.Get("ro", "ReadOnly"), Failure(host.Place(chair, "Large")));
        Open("Office.rvt");
        Assert.Equal(Strings.Get("ro", "MissingType"), Failure(host.Place(chair, "Huge")));
        Assert.Equal(string.Format(Strings.Get("ro", "NewerFamily"), 2027, 2026), Failure(host.Place(Chair(2027), "")));
        File.Delete(chair.Path);
        Assert.Equal(Strings.Get("ro", "MissingFamily"), Failure(host.Place(chair, "Large")));
    }

    [Fact]
    public void InspectReadsTheFamilyFile()
    {
        // Inspect reads the internal name, category, saved year and type names from the file. An
        // already-cancelled token makes it throw OperationCanceledException.
        var info = Pumped(host.Inspect(Chair(), false, CancellationToken.None));
        Assert.Equal(("Chair", "Furniture", 2026, ""), (info.InternalName, info.Category, info.SavedYear, info.PreviewNotice));
        Assert.Equal(["Small", "Large"], info.Types);
        Assert.ThrowsAny<OperationCanceledException>(() => Pumped(host.Inspect(Chair(), false, new CancellationToken(true))));
    }

    [Fact]
    public void ReadsTheProjectMaterialsAndKeysThemToTheDocument()
    {
        var project = Open("House.rvt"); Brick(project);
        var snapshot = Pumped(host.ReadMaterials());
        var brick = Assert.Single(snapshot.Materials);
        // The document is named without its extension, and colour 170, 34, 5 becomes #AA2205.
        Assert.Equal(("House", "Brick", "Masonry", "#AA2205", 20), (snapshot.Document, brick.Name, brick.Category, brick.Color, brick.Transparency));
        Assert.Equal((true, false, 1), (brick.Foreground!.Model, brick.Foreground.Solid, brick.Foreground.Grids.Count));
        var grid = brick.Foreground.Grids[0];
        Assert.Equal((Math.PI / 2, .25, .1, .5, 0.0), (grid.Angle, grid.Offset, grid.Shift, grid.U, grid.V));
        Assert.Equal(("#FFFFFF", true), (brick.Background!.Color, brick.Background.Solid));
        // The key follows document changes. After a committed transaction reaches DocumentChanged,
        // the key differs, so an older snapshot's key no longer matches.
        Assert.Equal(host.MaterialContextKey, snapshot.ContextKey);
        revit.DocumentChanged += (_, e) => host.DocumentChanged(e.GetDocument());
        using (var change = new Transaction(project, "change")) { change.Start(); change.Commit(); }
        Assert.NotEqual(snapshot.ContextKey, host.MaterialContextKey);
    }

    [Fact]
    public void SavesAnEditedMaterialAndRefusesAStaleOrMovedSave()
    {
        var project = Open("House.rvt"); var brick = Brick(project);
        var state = Pumped(host.ReadMaterial(brick.UniqueId));
        // An unset foreground colour reads as #000000, and Patterns has three entries.
        Assert.Equal(("#AA2205", "#000000", 3), (state.Color, state.ForegroundColor, state.Patterns.Count));
        Assert.Equal(["Description", "Comments", "Manufacturer", "Model", "Keynote", "URL"], state.Identity.Select(f => f.Id));
        var identity = state.Identity.ToDictionary(f => f.Id, f => f.Value);
        identity["Manufacturer"] = "Acme";
        // The arguments give name, category, colour, transparency 40, shininess 10, smoothness 60
        // and render shading. Then come the foreground and background pattern ids and colours,
        // then the identity fields.
        var edit = new MaterialEditRequest(state, "Red brick", "Masonry", "#102030", 40, 10, 60, true,
            state.BackgroundId, "#00FF00", state.BackgroundId, "#0000FF", identity);
        var saved = Pumped(host.SaveMaterial(edit));
        Assert.Equal(("Red brick", "#102030", 40, 10, 60, true), (brick.Name, saved.Color, brick.Transparency, brick.Shininess, brick.Smoothness, brick.UseRenderAppearanceForShading));
        Assert.Equal((state.BackgroundId, "#00FF00"), (saved.ForegroundId, saved.ForegroundColor));
        Assert.Equal("Acme", brick.get_Parameter(BuiltInParameter.ALL_MODEL_MANUFACTURER).AsString());
        // Original is still the state read before the first save, so this edit is refused with
        // MaterialConflict.
        Assert.Equal(Strings.Get("en", "MaterialConflict"), Failure(host.SaveMaterial(edit with { Name = "Old brick" })));
        Open("Office.rvt");
        // With Original brought up to date but another project active, the save is refused, and
        // the material keeps Red brick.
        Assert.Equal(Strings.Get("en", "MaterialChangedProject"), Failure(host.SaveMaterial(edit with { Original = saved })));
        Assert.Equal("Red brick", brick.Name);
    }

    [Fact]
    public void PaintsPickedFacesUntilCancelledThenRemovesPaint()
    {
        var project = Open("House.rvt"); var brick = Brick(project); var wall = project.Add(new Element());
        var faces = Enumerable.Range(0, 3).Select(_ => new Face(wall)).ToList();
        // Queued picks are used in order, and the call returns how many faces it handled once the
        // picks run out.
        foreach (var face in faces) ui.ActiveUIDocument.Selection.Picks.Enqueue(face.Reference);
        Assert.Equal(3, Pumped(host.PaintFaces(brick.UniqueId, false)));
        Assert.All(faces, face => Assert.Equal(brick.Id, project.GetPaintedMaterial(wall.Id, face)));
        ui.ActiveUIDocument.Selection.Picks.Enqueue(faces[1].Reference);
        // true removes paint, so only the middle face ends up unpainted.
        Assert.Equal(1, Pumped(host.PaintFaces(brick.UniqueId, true)));
        Assert.Equal([true, false, true], faces.Select(face => project.IsPainted(wall.Id, face)));
    }

    [Fact]
    public void OpensTheMaterialBrowserThenSearchesItOffThePump()
    {
        var brick = Brick(Open("House.rvt"));
        // With the default browser, the host posts ID_MATERIALS and reports Manual.
        Assert.Equal(new NativeMaterialResult("Manual", "Brick"), Pumped(host.OpenSelectedMaterial(brick.UniqueId)));
        Assert.Equal("ID_MATERIALS", ui.PostedCommand.Name);
        var thread = Environment.CurrentManagedThreadId;
        // The hook answers Selected only when it runs off the test thread, so the second result
        // shows the search runs away from the pump.
        host.MaterialBrowser = name => new(Environment.CurrentManagedThreadId == thread ? "Manual" : "Selected", name);
        Assert.Equal(new NativeMaterialResult("Selected", "Brick"), Pumped(host.OpenSelectedMaterial(brick.UniqueId)));
    }

    [Fact]
    public async Task QueuedWorkRunsOnlyInPump()
    {
        Brick(Open("House.rvt"));
        var read = host.ReadMaterials();
        // Work waits until Pump runs. Pump returns true when it ran queued work and false when the
        // queue was empty.
        Assert.False(read.IsCompleted);
        Assert.True(host.Pump());
        Assert.Single((await read).Materials);
        Assert.False(host.Pump());
    }
}
