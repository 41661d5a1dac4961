// Stand-in for the Revit API (RevitAPI.dll): only what ZensaRen calls. A Document is an in-memory
// set of elements; the creation calls add to it and FilteredElementCollector reads it.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }
        public long Value { get; }
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class ElementSet : List<Element> { }

    public class Element
    {
        private string _name = "";
        internal Dictionary<string, Parameter> Params = new();
        internal HashSet<ElementId> HiddenInViews = new();
        internal ElementId TypeId = ElementId.InvalidElementId, HostId = ElementId.InvalidElementId;
        public Element() => Bind();
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public virtual string Name { get => _name; set => _name = value ?? ""; }
        public bool IsValidObject => Document != null && Document.Contains(Id);
        /// <summary>
        /// Settable in this stub; in Revit an element's Category is read-only.
        /// </summary>
        public Category Category { get; set; }
        public virtual ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public bool Pinned { get; set; }
        public Location Location { get; internal set; }
        public ElementId GetTypeId() => TypeId;
        public virtual ElementId ChangeTypeId(ElementId typeId) { TypeId = typeId; return Id; }
        public bool IsHidden(View view) => view != null && (HiddenInViews.Contains(view.Id) || view.HiddenIds.Contains(Id));
        public ParameterSet Parameters => new(Params.Values);
        public Parameter LookupParameter(string name) => Params.Values.FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter parameter) => Params.Values.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameter);
        public Parameter get_Parameter(Definition definition) => Params.Values.FirstOrDefault(p => p.Definition == definition || p.Definition.Name == definition?.Name);
        // Model geometry is plain: an element has the geometry and box its creator (or a test) gave it.
        public GeometryElement Geometry { get; set; }
        public BoundingBoxXYZ BoundingBox { get; set; }
        // With ComputeReferences, each face of the element's own solids refers back to the element at the face's origin.
        public GeometryElement get_Geometry(Options options)
        {
            var geometry = Geometry ?? Shape();
            if (options?.ComputeReferences == true)
                foreach (var f in geometry?.OfType<Solid>().SelectMany(s => s.Faces) ?? Enumerable.Empty<Face>())
                    f.Reference ??= new Reference(this) { Point = (f as PlanarFace)?.Origin };
            return geometry;
        }
        // The geometry an element's own data gives it (a floor's slab), when none was set.
        internal virtual GeometryElement Shape() => null;
        /// <summary>
        /// The view argument is ignored here, so every view gets the same box. In Revit the box can
        /// differ per view, or be null, for the view passed.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
        public ICollection<ElementId> GetDependentElements(ElementFilter filter) =>
            Document.Elements.Where(e => e.HostId == Id && (filter == null || filter.PassesFilter(e))).Select(e => e.Id).ToList();

        /// <summary>Stand-in: adds (or replaces) a stored parameter, as a loaded family or shared parameter would.</summary>
        public Parameter AddParameter(string name, StorageType type, object value = null, bool readOnly = false) =>
            Params[name] = new Parameter(this, new Definition(name), type, value, readOnly);
        // A built-in parameter, stored or bound to a property through get/set.
        internal Parameter AddParameter(BuiltInParameter bip, StorageType type, object value = null, bool readOnly = false,
            Func<object> get = null, Action<object> set = null) =>
            Params[bip.ToString()] = new Parameter(this, new InternalDefinition(bip), type, value, readOnly) { Getter = get, Setter = set };
        // Adds the element's built-in parameters (called on creation and again for a copy).
        internal virtual void Bind() { }
        // Called once a new element (or a copy) is in the document.
        internal virtual void Added() { }
        // Moves the element through a point map; angle is the turn about Z that the map makes.
        internal virtual void Map(Func<XYZ, XYZ> f, double angle) => Location?.Map(f, angle);
        // A vertical move of an element kept at its level goes into its offset parameters.
        internal void Lift(Func<XYZ, XYZ> f, params BuiltInParameter[] offsets)
        {
            double dz = f(XYZ.Zero).Z;
            if (Math.Abs(dz) > 1e-12) foreach (var b in offsets) if (get_Parameter(b) is { } p) p.Set(p.AsDouble() + dz);
        }
        internal static Func<XYZ, XYZ> Flat(Func<XYZ, XYZ> f) => p => { var q = f(p); return new XYZ(q.X, q.Y, p.Z); };
        internal Element CopyTo(Document doc)
        {
            var copy = (Element)MemberwiseClone();
            copy.Params = new();
            copy.HiddenInViews = new();
            copy.Location = Location?.Clone();
            copy.Bind();
            foreach (var p in Params.Values)
                if (!copy.Params.TryGetValue(p.Definition.Name, out var q)) copy.Params[p.Definition.Name] = p.CopyFor(copy);
                else if (p.Getter == null) q.Value = p.Value;
            doc.AddElement(copy);
            copy.Added();
            return copy;
        }
        internal Element State() { var s = (Element)MemberwiseClone(); s.Location = Location?.Clone(); return s; }
        internal void Restore(Element state)
        {
            for (var t = GetType(); t != null; t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly))
                    f.SetValue(this, f.GetValue(state));
            Location = state.Location?.Clone();
        }
        internal static BoundingBoxXYZ Box(IEnumerable<XYZ> points, double pad, double zMin, double zMax)
        {
            var list = points.ToList();
            return list.Count == 0 ? null : new BoundingBoxXYZ
            {
                Min = new XYZ(list.Min(p => p.X) - pad, list.Min(p => p.Y) - pad, zMin),
                Max = new XYZ(list.Max(p => p.X) + pad, list.Max(p => p.Y) + pad, zMax),
            };
        }
    }

    public partial class Document
    {
        private readonly Dictionary<long, Element> _elements = new();
        private long _nextId = 1000;
        internal readonly List<(ElementId First, ElementId Second)> Joins = new();
        internal readonly List<FailureMessage> Warnings = new(), Pending = new();
        internal Transaction OpenTransaction;

        /// <summary>
        /// A public constructor exists only in this stub; in Revit a Document cannot be constructed
        /// directly and comes from the application.
        /// </summary>
        public Document(Application application = null) { Application = application ?? new Application(); }
        /// <summary>
        /// Title and PathName are settable here; in Revit both are read-only and follow the saved
        /// file.
        /// </summary>
        public string Title { get; set; } = "Project";
        public string PathName { get; set; } = "";
        public bool IsFamilyDocument { get; set; }
        public bool IsWorkshared { get; set; }
        public Application Application { get; }
        public Settings Settings => _settings ??= new Settings(this);
        private Settings _settings;
        public Autodesk.Revit.Creation.Document Create => _create ??= new Autodesk.Revit.Creation.Document(this);
        private Autodesk.Revit.Creation.Document _create;
        public PhaseArray Phases => new(Elements.OfType<Phase>());
        internal readonly Dictionary<ElementTypeGroup, ElementId> DefaultTypes = new();

        /// <summary>Adds an element to the model and gives it the next id (stand-in bookkeeping).</summary>
        public T AddElement<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId++);
            element.Document = this;
            _elements[element.Id.Value] = element;
            return element;
        }
        public IEnumerable<Element> Elements => _elements.Values.ToList();
        internal bool Contains(ElementId id) => id != null && _elements.ContainsKey(id.Value);
        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(Reference reference) => GetElement(reference?.ElementId);
        internal void Restore(IEnumerable<Element> elements)
        {
            _elements.Clear();
            foreach (var e in elements) _elements[e.Id.Value] = e;
        }

        // Deleting an element also deletes what it hosts or owns (openings, sketches, instances).
        public ICollection<ElementId> Delete(ElementId id)
        {
            if (GetElement(id) is not { } e) throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
            var gone = new List<ElementId> { id };
            _elements.Remove(id.Value);
            Joins.RemoveAll(j => j.First == id || j.Second == id);
            foreach (var d in Elements.Where(x => x.HostId == id || x.GetTypeId() == id && e is ElementType || x.LevelId == id && e is Level).ToList())
                if (Contains(d.Id)) gone.AddRange(Delete(d.Id));
            return gone;
        }
        public ICollection<ElementId> Delete(ICollection<ElementId> ids) => ids.ToList().Where(Contains).SelectMany(Delete).Distinct().ToList();
        /// <summary>
        /// Does nothing in this stub, whereas Revit regenerates the model's geometry and derived
        /// values.
        /// </summary>
        public void Regenerate() { }
        public ElementId GetDefaultElementTypeId(ElementTypeGroup group) => DefaultTypes.TryGetValue(group, out var id) ? id : ElementId.InvalidElementId;
        public IList<FailureMessage> GetWarnings() => Warnings.ToList();
        public FailureMessageKey PostFailure(FailureMessage failure) { Pending.Add(failure); return new FailureMessageKey(); }
    }

    public class FailureMessageKey { }

    public class Settings
    {
        internal Settings(Document doc) { Categories = new Categories(doc); }
        public Categories Categories { get; }
    }

    public class PhaseArray : List<Phase> { public PhaseArray(IEnumerable<Phase> phases) : base(phases) { } }

    public enum ElementTypeGroup { LinearDimensionType, TextNoteType }

    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
        // Stand-in: where a face or reference plane reference lies (null: at the element's location).
        internal XYZ Point { get; init; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        /// <summary>
        /// Settable, with a fixed default, in this stub; in Revit it is read-only and reports the
        /// running application's version.
        /// </summary>
        public string VersionNumber { get; set; } = "2025";
    }

    public class Application : ControlledApplication
    {
        public double ShortCurveTolerance => 1.0 / 256;
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;

    public partial class Document
    {
        internal Document(Autodesk.Revit.DB.Document doc) { Doc = doc; }
        internal Autodesk.Revit.DB.Document Doc { get; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            FamilyInstance.Place(Doc, Active(symbol), level, structuralType, new LocationPoint(location));
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            FamilyInstance.Place(Doc, Active(symbol), level, structuralType, new LocationCurve(curve));
        private static FamilySymbol Active(FamilySymbol symbol) => symbol.IsActive ? symbol : throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
        /// <summary>
        /// Only the number of curves is checked here, and perpendicularFace is ignored. Revit
        /// requires the profile to form a closed loop and uses perpendicularFace to decide how the
        /// cut is oriented.
        /// </summary>
        public Opening NewOpening(Element host, CurveArray profile, bool perpendicularFace) =>
            profile == null || profile.Cast<Curve>().Count() < 2 ? throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is not a closed loop.")
            : Doc.AddElement(new Opening { HostId = host.Id, BoundaryCurves = profile, LevelId = host.LevelId });
    }
}
