using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Talnozo.Core;
using Talnozo.Licensing;
using Talnozo.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Family=Talnozo.Core.Family;
using RevitFamily=Autodesk.Revit.DB.Family;

namespace Talnozo.Revit {
    /// <summary>
    /// The add-in's bridge to Revit. Revit's API may be called only in its API context, so each call
    /// queues its work and returns a task; Pump, run on every idle tick, runs the queue against the
    /// application last seen.
    /// </summary>
    public sealed class RevitHost:IRevitHost,IAdmittedFamilyHost,IFamilyTypeHost,ILocalizedHost,IMaterialContext,IMaterialHost,
        IMaterialEditingHost,IMaterialPaintHost,IPlacementUiHost,IDisposable {
        // Identity fields of a material; each id is also its Strings label.
        static readonly Dictionary<string,BuiltInParameter> Identity=new() {
            ["Description"]=BuiltInParameter.ALL_MODEL_DESCRIPTION,["Comments"]=BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS,
            ["Manufacturer"]=BuiltInParameter.ALL_MODEL_MANUFACTURER,["Model"]=BuiltInParameter.ALL_MODEL_MODEL,
            ["Keynote"]=BuiltInParameter.KEYNOTE_PARAM,["URL"]=BuiltInParameter.ALL_MODEL_URL };
        private readonly CatalogStore catalog;private readonly FeatureGateService features;
        private readonly ConcurrentQueue<Action<UIApplication>> queue=new();
        private UIApplication? app;private int changes;
        public RevitHost(CatalogStore catalog,FeatureGateService features) { this.catalog=catalog;this.features=features; }
        public int Year { get; private set; }
        public nint WindowHandle { get; private set; }
        public string Language { get; set; }="en";
        /// <summary>Names the active document and how often documents changed, so it moves with both.</summary>
        public string MaterialContextKey { get; private set; }="";
        public bool IsPlacing { get; private set; }
        public event Action? PlacementChanged;

        public void Observe(UIApplication application) {
            app=application;Year=int.Parse(application.Application.VersionNumber,CultureInfo.InvariantCulture);WindowHandle=application.MainWindowHandle;
            var document=application.ActiveUIDocument?.Document;
            MaterialContextKey=document==null?"":document.GetHashCode()+":"+changes;
        }
        public void OnIdle(UIApplication application)=>Observe(application);
        public void DocumentChanged(Document document) { changes++;if(app!=null)Observe(app); }
        /// <summary>True when work ran: its continuations may queue more, which Revit's next Idling should find.</summary>
        public bool Pump() { var ran=false;while(app!=null && queue.TryDequeue(out var work)) { work(app);ran=true; } return ran; }
        public void Dispose() { app=null;queue.Clear(); }

        private Task<T> Run<T>(Func<UIApplication,T> work) {
            var done=new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            queue.Enqueue(application=> { try { done.SetResult(work(application)); } catch(Exception e) { done.SetException(e); } });
            return done.Task;
        }
        private InvalidOperationException Error(string key,params object[] values)=>new(string.Format(Strings.Get(Language,key),values));

        public Task<Inspection> Inspect(Family family,bool preview,CancellationToken token)=>Run(application=> {
            token.ThrowIfCancellationRequested();
            var info=Read(application,family);if(!preview)return info;
            var stored=EmbeddedFamilyPreview.Read(family.Path);
            if(stored.Preview==null)return info with { PreviewKey=family.StoredPreviewKey,PreviewNotice=Strings.Get(Language,"NoPreview") };
            var path=catalog.StoredPreviewPath(family);File.WriteAllBytes(path,stored.Preview);
            return info with { PreviewPath=path,PreviewKey=family.StoredPreviewKey };
        });
        public Task<Inspection> PrepareTypes(Family family,FeatureOperationPermit permit) {
            features.ContinueOperation(permit,Feature.ImportFamily);
            return Run(application=> { ActiveProject(application);return Read(application,family); });
        }
        public Task<Inspection> PrepareTypes(Family family) { using var permit=features.BeginOperation(Feature.ImportFamily);return PrepareTypes(family,permit); }
        public Task<Placement> Place(Family family,string type) { using var permit=features.BeginOperation(Feature.ImportFamily);return Place(family,type,permit); }
        /// <summary>
        /// The task ends once the type is found; the placement itself is queued after it, since Revit
        /// holds the call until the user finishes placing.
        /// </summary>
        public Task<Placement> Place(Family family,string type,FeatureOperationPermit permit) {
            features.ContinueOperation(permit,Feature.PlaceFamily);
            return Run(application=> {
                var ui=ActiveProject(application);var document=ui.Document;var year=SavedYear(family.Path);
                // Revit names a loaded family after its file.
                var name=Path.GetFileNameWithoutExtension(family.Path);
                var loaded=new FilteredElementCollector(document).OfClass(typeof(RevitFamily)).Cast<RevitFamily>().FirstOrDefault(f=>f.Name==name);
                var reused=loaded!=null;
                if(loaded==null) {
                    using var transaction=new Transaction(document,"TALNOZO: load family");transaction.Start();
                    if(!document.LoadFamily(family.Path,out loaded))throw Error("LoadError");
                    transaction.Commit();
                }
                var symbols=loaded.GetFamilySymbolIds().Select(id=>(FamilySymbol)document.GetElement(id)).ToList();
                if(symbols.Count==0)throw Error("NoTypes");
                var symbol=type.Length==0?symbols[0]:symbols.FirstOrDefault(s=>s.Name==type)??throw Error("MissingType");
                queue.Enqueue(_=>Prompt(ui,symbol));
                return new Placement(Strings.Get(Language,reused?"Reused":"Loaded"),reused,
                    new Inspection(loaded.Name,loaded.FamilyCategory?.Name??"",year,symbols.Select(s=>s.Name).ToList(),"","",""),symbol.Name);
            });
        }
        private void Prompt(UIDocument ui,FamilySymbol symbol) {
            IsPlacing=true;PlacementChanged?.Invoke();
            try { ui.PromptForFamilyInstancePlacement(symbol); }
            catch(Autodesk.Revit.Exceptions.OperationCanceledException) { }
            // The task was already answered, so a failure here can only be logged.
            catch(Exception e) { catalog.Log(e); }
            finally { IsPlacing=false;PlacementChanged?.Invoke(); }
        }
        private Inspection Read(UIApplication application,Family family) {
            var year=SavedYear(family.Path);var document=application.Application.OpenDocumentFile(family.Path);
            try {
                // A family without named types reports one type with a blank name.
                var types=document.FamilyManager.Types.Cast<FamilyType>().Select(t=>t.Name).Where(n=>!string.IsNullOrWhiteSpace(n)).ToList();
                return new Inspection(document.Title,document.OwnerFamily.FamilyCategory?.Name??"",year,types,"","","");
            } finally { document.Close(false); }
        }
        private int SavedYear(string path) {
            if(!File.Exists(path))throw Error("MissingFamily");
            var year=int.TryParse(BasicFileInfo.Extract(path).Format,out var saved)?saved:0;
            if(year>Year)throw Error("NewerFamily",year,Year);
            return year;
        }
        private UIDocument ActiveProject(UIApplication application) {
            var ui=application.ActiveUIDocument??throw Error("OpenProject");
            if(ui.Document.IsFamilyDocument)throw Error("FamilyProjectOnly");
            if(ui.Document.IsReadOnly)throw Error("ReadOnly");
            return ui;
        }
        private Document Active(UIApplication application)=>application.ActiveUIDocument?.Document??throw Error("OpenProject");

        public Task<MaterialSnapshot> ReadMaterials()=>Run(application=> {
            var document=Active(application);
            var materials=new FilteredElementCollector(document).OfClass(typeof(Material)).Cast<Material>().Select(m=>Describe(document,m)).ToList();
            return new MaterialSnapshot(document.Title,materials,MaterialContextKey);
        });
        public Task OpenMaterialEditor()=>Run(application=> { application.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.Materials));return true; });
        /// <summary>
        /// Searches and selects a material by name in Revit's Material Browser (the add-in hands in
        /// MaterialBrowserSearch.Select); without it the user searches by hand.
        /// </summary>
        public Func<string,NativeMaterialResult>? MaterialBrowser { get; set; }
        /// <summary>
        /// Revit's API opens the Material Browser but cannot select a material in it. Revit opens it
        /// once the call that posts the command returns, so the search runs after that, off Revit's UI thread.
        /// </summary>
        public async Task<NativeMaterialResult> OpenSelectedMaterial(string key) {
            var name=await Run(application=> {
                var material=Find(Active(application),key);
                application.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.Materials));
                return material.Name;
            }).ConfigureAwait(false);
            return MaterialBrowser is { } search?await Task.Run(()=>search(name)):new NativeMaterialResult("Manual",name);
        }
        public Task<MaterialEditState> ReadMaterial(string key)=>Run(application=>State(Active(application),key));
        public Task<MaterialEditState> SaveMaterial(MaterialEditRequest request)=>Run(application=> {
            var document=Active(application);var key=request.Original.Key;
            if(document.GetHashCode()!=request.Original.DocumentToken)throw Error("MaterialChangedProject");
            // A change made since the editor read the material is not overwritten.
            if(JsonSerializer.Serialize(State(document,key))!=JsonSerializer.Serialize(request.Original))throw Error("MaterialConflict");
            var material=Find(document,key);
            using(var transaction=new Transaction(document,"TALNOZO: edit material")) {
                transaction.Start();
                material.Name=request.Name;material.MaterialCategory=request.Category;material.Color=Parse(request.Color);
                material.Transparency=request.Transparency;material.Shininess=request.Shininess;material.Smoothness=request.Smoothness;
                material.UseRenderAppearanceForShading=request.UseAppearance;
                material.SurfaceForegroundPatternId=new ElementId(request.ForegroundId);material.SurfaceForegroundPatternColor=Parse(request.ForegroundColor);
                material.SurfaceBackgroundPatternId=new ElementId(request.BackgroundId);material.SurfaceBackgroundPatternColor=Parse(request.BackgroundColor);
                foreach(var field in request.Original.Identity.Where(f=>f.Editable))material.get_Parameter(Identity[field.Id]).Set(request.Identity[field.Id]);
                transaction.Commit();
            }
            return State(document,key);
        });
        /// <summary>Faces are picked until the user presses Esc; each is painted, or cleared, in its own transaction.</summary>
        public Task<int> PaintFaces(string materialKey,bool remove)=>Run(application=> {
            var ui=application.ActiveUIDocument??throw Error("OpenProject");var document=ui.Document;var material=Find(document,materialKey);
            for(var count=0;;count++) {
                Reference picked;
                try { picked=ui.Selection.PickObject(ObjectType.Face,Strings.Get(Language,remove?"RemovePaintPrompt":"PaintPrompt")); }
                catch(Autodesk.Revit.Exceptions.OperationCanceledException) { return count; }
                var element=document.GetElement(picked);var face=(Face)element.GetGeometryObjectFromReference(picked);
                using var transaction=new Transaction(document,"TALNOZO: paint");transaction.Start();
                if(remove)document.RemovePaint(element.Id,face);else document.Paint(element.Id,face,material.Id);
                transaction.Commit();
            }
        });

        private Material Find(Document document,string key)=>document.GetElement(key) as Material??throw Error("MaterialChangedProject");
        private MaterialEditState State(Document document,string key) {
            var material=Find(document,key);
            // Revit's "<none>" is offered too, so a material without a pattern still has its choice.
            var patterns=new FilteredElementCollector(document).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .Select(p=>new MaterialPatternChoice(p.Id.Value,p.Name,p.GetFillPattern().Target==FillPatternTarget.Model))
                .Prepend(new MaterialPatternChoice(ElementId.InvalidElementId.Value,"<none>")).ToList();
            var identity=Identity.Select(f=> { var parameter=material.get_Parameter(f.Value);
                return new MaterialIdentityField(f.Key,f.Key,parameter?.AsString()??"",parameter is { IsReadOnly: false }); }).ToList();
            return new MaterialEditState(material.UniqueId,material.Name,material.MaterialCategory,Hex(material.Color),material.Transparency,
                material.Shininess,material.Smoothness,material.UseRenderAppearanceForShading,material.SurfaceForegroundPatternId.Value,
                Hex(material.SurfaceForegroundPatternColor),material.SurfaceBackgroundPatternId.Value,Hex(material.SurfaceBackgroundPatternColor),
                identity,patterns,Describe(document,material),document.GetHashCode());
        }
        private static ProjectMaterial Describe(Document document,Material material)=>new(material.UniqueId,material.Name,material.MaterialCategory,
            Hex(material.Color),material.Transparency,Pattern(document,material.SurfaceForegroundPatternId,material.SurfaceForegroundPatternColor),
            Pattern(document,material.SurfaceBackgroundPatternId,material.SurfaceBackgroundPatternColor));
        /// <summary>Grids keep Revit's feet and radians; the preview scales them (MaterialPreview.Pattern).</summary>
        private static MaterialPattern? Pattern(Document document,ElementId id,Color color) {
            if(document.GetElement(id) is not FillPatternElement element)return null;
            var pattern=element.GetFillPattern();
            return new(Hex(color),pattern.IsSolidFill,pattern.Target==FillPatternTarget.Model,
                pattern.GetFillGrids().Select(g=>new PatternGrid(g.Angle,g.Offset,g.Shift,g.Origin.U,g.Origin.V,g.GetSegments().ToList())).ToList());
        }
        private static string Hex(Color color)=>$"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}";
        private static Color Parse(string hex) { var value=int.Parse(hex.TrimStart('#'),NumberStyles.HexNumber,CultureInfo.InvariantCulture);return new((byte)(value>>16),(byte)(value>>8),(byte)value); }
    }
}
