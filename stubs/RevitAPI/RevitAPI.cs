// Stand-in for Revit's RevitAPI.dll: Revit cannot run here, so this declares, in Revit's own
// namespaces, only the types and members TALNOZO calls, with in-memory behaviour. A Document holds
// its elements in memory; family files cannot be read, so a test or example creates the Document
// for a path and the application hands that Document out for the path. Document.Add and the
// settable IsReadOnly, Parameter.IsReadOnly and Family.FamilyCategory build such documents; they
// are not Revit API, nor are the constructors of Application, Category, elements, FillPattern (with
// its grids) and Face. Transactions guard changes and raise DocumentChanged on commit; rollback is
// not modelled.
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute(TransactionMode mode) : Attribute { public TransactionMode Mode { get; } = mode; }
}

namespace Autodesk.Revit.Exceptions
{
    public class ArgumentException(string message) : Exception(message);
    /// <summary>Thrown when the user cancels a pick or a placement (Esc).</summary>
    public class OperationCanceledException(string message) : Exception(message);
}

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public string VersionNumber { get; protected init; }
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        internal void Changed(Document document) => DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(document));
    }

    /// <summary>Revit keeps Application and ControlledApplication apart; here one session object is both.</summary>
    public sealed class Application : ControlledApplication
    {
        internal static readonly ConcurrentDictionary<string, Document> Files = new(StringComparer.OrdinalIgnoreCase);
        public Application(string versionNumber = "2026") => VersionNumber = versionNumber;
        public Document OpenDocumentFile(string fileName) => Files.TryGetValue(fileName, out var document) ? document : throw new FileNotFoundException("File not found.", fileName);
    }
}

namespace Autodesk.Revit.DB.Events
{
    public sealed class DocumentChangedEventArgs(Document document) : EventArgs { public Document GetDocument() => document; }
}

namespace Autodesk.Revit.DB
{
    public sealed record ElementId(long Value) { public static ElementId InvalidElementId { get; } = new(-1); }
    public sealed class ElementSet { }
    public sealed class Category(string name) { public string Name { get; } = name; }
    public sealed class Color(byte red, byte green, byte blue) { public byte Red { get; } = red; public byte Green { get; } = green; public byte Blue { get; } = blue; }
    public sealed class UV(double u, double v) { public double U { get; } = u; public double V { get; } = v; }
    public enum BuiltInParameter { ALL_MODEL_DESCRIPTION, ALL_MODEL_INSTANCE_COMMENTS, ALL_MODEL_MANUFACTURER, ALL_MODEL_MODEL, KEYNOTE_PARAM, ALL_MODEL_URL }

    public class Element
    {
        readonly Dictionary<BuiltInParameter, Parameter> parameters = new();
        string name = "";
        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>
        /// A plain GUID here; Revit's unique ids add the element id to a GUID.
        /// </summary>
        public string UniqueId { get; } = Guid.NewGuid().ToString();
        public string Name { get => name; set => Set(ref name, value); }
        /// <summary>
        /// Always returns a Parameter, creating an empty, writable one for an id not seen before,
        /// unlike Revit, which returns null when the element has no such parameter.
        /// </summary>
        public Parameter get_Parameter(BuiltInParameter parameterId) => parameters.TryGetValue(parameterId, out var parameter) ? parameter : parameters[parameterId] = new Parameter(this);
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference.Face;
        protected void Set<T>(ref T field, T value) { Document?.RequireTransaction(); field = value; }
    }

    public sealed class Parameter
    {
        readonly Element owner;
        string value = "";
        internal Parameter(Element owner) => this.owner = owner;
        public bool IsReadOnly { get; set; }
        public string AsString() => value;
        public bool Set(string value)
        {
            owner.Document?.RequireTransaction();
            if (IsReadOnly) throw new InvalidOperationException("The parameter is read-only.");
            this.value = value; return true;
        }
    }

    public class ElementType : Element { }
    public sealed class FamilySymbol : ElementType { public Family Family { get; internal set; } }
    public sealed class FamilyInstance : Element { public FamilySymbol Symbol { get; internal set; } }
    public sealed class Family : Element
    {
        public Category FamilyCategory { get; set; }
        public ISet<ElementId> GetFamilySymbolIds() => Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id).ToHashSet();
    }
    public sealed class FamilyType { internal FamilyType(string name) => Name = name; public string Name { get; } }
    public sealed class FamilyTypeSet : List<FamilyType> { }
    public sealed class FamilyManager
    {
        public FamilyTypeSet Types { get; } = new();
        /// <summary>
        /// Needs no open transaction here, unlike Revit, where adding a family type is a change
        /// that must be made inside one.
        /// </summary>
        public FamilyType NewType(string typeName) { var type = new FamilyType(typeName); Types.Add(type); return type; }
    }

    public sealed class Material : Element
    {
        Color color = new(128, 128, 128), foregroundColor = new(0, 0, 0), backgroundColor = new(0, 0, 0);
        ElementId foregroundId = ElementId.InvalidElementId, backgroundId = ElementId.InvalidElementId;
        string category = "";
        int transparency, shininess = 64, smoothness = 50;
        bool useRenderAppearance;
        public string MaterialCategory { get => category; set => Set(ref category, value); }
        public Color Color { get => color; set => Set(ref color, value); }
        public int Transparency { get => transparency; set => Set(ref transparency, value); }
        public int Shininess { get => shininess; set => Set(ref shininess, value); }
        public int Smoothness { get => smoothness; set => Set(ref smoothness, value); }
        public bool UseRenderAppearanceForShading { get => useRenderAppearance; set => Set(ref useRenderAppearance, value); }
        public ElementId SurfaceForegroundPatternId { get => foregroundId; set => Set(ref foregroundId, value); }
        public Color SurfaceForegroundPatternColor { get => foregroundColor; set => Set(ref foregroundColor, value); }
        public ElementId SurfaceBackgroundPatternId { get => backgroundId; set => Set(ref backgroundId, value); }
        public Color SurfaceBackgroundPatternColor { get => backgroundColor; set => Set(ref backgroundColor, value); }
    }

    public enum FillPatternTarget { Drafting, Model }
    public sealed class FillGrid
    {
        List<double> segments = new();
        public double Angle { get; set; }
        public double Offset { get; set; }
        public double Shift { get; set; }
        public UV Origin { get; set; } = new(0, 0);
        public IList<double> GetSegments() => segments;
        public void SetSegments(IList<double> segments) => this.segments = segments.ToList();
    }
    /// <summary>A pattern without grids is the solid fill.</summary>
    public sealed class FillPattern(string name, FillPatternTarget target, params FillGrid[] grids)
    {
        public string Name { get; } = name;
        public FillPatternTarget Target { get; } = target;
        public bool IsSolidFill => grids.Length == 0;
        public IList<FillGrid> GetFillGrids() => grids;
    }
    public sealed class FillPatternElement : Element
    {
        readonly FillPattern pattern;
        public FillPatternElement(FillPattern pattern) { this.pattern = pattern; Name = pattern.Name; }
        public FillPattern GetFillPattern() => pattern;
    }

    public abstract class GeometryObject { }
    public sealed class Face : GeometryObject
    {
        public Face(Element element) => Reference = new Reference(element, this);
        public Reference Reference { get; }
    }
    public sealed class Reference
    {
        readonly Element element;
        internal Reference(Element element, Face face) { this.element = element; Face = face; }
        internal Face Face { get; }
        public ElementId ElementId => element.Id;
    }

    public sealed class FilteredElementCollector(Document document) : IEnumerable<Element>
    {
        Type type = typeof(Element);
        public FilteredElementCollector OfClass(Type type) { this.type = type; return this; }
        /// <summary>
        /// Without an OfClass call this enumerates every element, unlike Revit, which throws when a
        /// collector with no filter applied is iterated.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => document.Elements.Where(type.IsInstanceOfType).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Here a file's saved format is the year its Document was created with.</summary>
    public sealed class BasicFileInfo
    {
        BasicFileInfo(string format) => Format = format;
        public string Format { get; }
        public static BasicFileInfo Extract(string file) => Application.Files.TryGetValue(file, out var document)
            ? new(document.SavedYear.ToString(CultureInfo.InvariantCulture)) : throw new FileNotFoundException("File not found.", file);
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }
    public sealed class Transaction : IDisposable
    {
        readonly Document document;
        public Transaction(Document document, string name) => this.document = document;
        public TransactionStatus Start()
        {
            if (document.IsReadOnly || document.IsModifiable) throw new InvalidOperationException("A transaction cannot start in this document.");
            document.IsModifiable = true; return TransactionStatus.Started;
        }
        public TransactionStatus Commit() { document.IsModifiable = false; document.Application.Changed(document); return TransactionStatus.Committed; }
        public void Dispose() => document.IsModifiable = false;
    }

    public sealed class Document
    {
        readonly List<Element> elements = new();
        readonly Dictionary<Face, ElementId> paint = new();
        internal readonly int SavedYear;
        /// <summary>Not Revit API: makes the document that the application opens for pathName.</summary>
        public Document(Application application, string pathName, bool isFamilyDocument = false, int savedYear = 2026)
        { Application = application; PathName = pathName; IsFamilyDocument = isFamilyDocument; SavedYear = savedYear; Application.Files[pathName] = this; }
        public Application Application { get; }
        public string PathName { get; }
        public string Title => Path.GetFileNameWithoutExtension(PathName);
        public bool IsFamilyDocument { get; }
        public bool IsReadOnly { get; set; }
        public bool IsModifiable { get; internal set; }
        public Family OwnerFamily { get; } = new();
        public FamilyManager FamilyManager { get; } = new();
        internal IEnumerable<Element> Elements => elements;
        public T Add<T>(T element) where T : Element { element.Document = this; element.Id = new(elements.Count + 1); elements.Add(element); return element; }
        public Element GetElement(ElementId id) => elements.FirstOrDefault(e => e.Id == id);
        public Element GetElement(string uniqueId) => elements.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference reference) => GetElement(reference.ElementId);
        /// <summary>False, with no family, when a family of that name is already loaded.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            RequireTransaction(); var source = Application.OpenDocumentFile(filename); family = null;
            if (elements.OfType<Family>().Any(f => f.Name == source.Title)) return false;
            family = Add(new Family { Name = source.Title, FamilyCategory = source.OwnerFamily.FamilyCategory });
            foreach (var type in source.FamilyManager.Types) Add(new FamilySymbol { Name = type.Name, Family = family });
            return true;
        }
        /// <summary>
        /// Ignores elementId and keys the paint by face alone, whereas Revit uses the id to find
        /// the element whose face is painted.
        /// </summary>
        public void Paint(ElementId elementId, Face face, ElementId materialId) { RequireTransaction(); paint[face] = materialId; }
        public void RemovePaint(ElementId elementId, Face face) { RequireTransaction(); paint.Remove(face); }
        public bool IsPainted(ElementId elementId, Face face) => paint.ContainsKey(face);
        public ElementId GetPaintedMaterial(ElementId elementId, Face face) => paint.TryGetValue(face, out var id) ? id : ElementId.InvalidElementId;
        /// <summary>
        /// Closes nothing and ignores saveModified: the document stays registered for its path and
        /// nothing is saved, unlike Revit's Close, which closes the document and saves it first
        /// when asked.
        /// </summary>
        public bool Close(bool saveModified) => !IsModifiable;
        internal void RequireTransaction() { if (!IsModifiable) throw new InvalidOperationException("The document is modified outside a transaction."); }
    }
}
