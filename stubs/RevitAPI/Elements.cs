// Stand-in for the Revit API (RevitAPI.dll): only what ZensaRen calls.
// Model elements: locations, types, levels, grids, walls, floors, families, curves, openings, stairs, beam systems.
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public abstract class Location
    {
        // Maps the location through a point map (a move or a rotation about a vertical axis by angle).
        internal abstract void Map(Func<XYZ, XYZ> f, double angle);
        internal Location Clone() => (Location)MemberwiseClone();
        // A curve mapped point by point: lines and arcs keep their kind.
        internal static Curve MapCurve(Curve c, Func<XYZ, XYZ> f) => c switch
        {
            null => null,
            Line => Line.CreateBound(f(c.GetEndPoint(0)), f(c.GetEndPoint(1))),
            Arc => Arc.Create(f(c.GetEndPoint(0)), f(c.GetEndPoint(1)), f(c.Evaluate(0.5, true))),
            _ => throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only lines and arcs can be moved here."),
        };
    }

    public class LocationPoint : Location
    {
        public LocationPoint(XYZ point, double rotation = 0) { Point = point; Rotation = rotation; }
        public XYZ Point { get; set; }
        public double Rotation { get; internal set; }
        internal override void Map(Func<XYZ, XYZ> f, double angle) { Point = f(Point); Rotation += angle; }
    }

    public class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; set; }
        internal override void Map(Func<XYZ, XYZ> f, double angle) => Curve = MapCurve(Curve, f);
    }

    public class ElementType : Element
    {
        private string _familyName = "";
        internal override void Bind()
        {
            foreach (var b in new[] { BuiltInParameter.SYMBOL_NAME_PARAM, BuiltInParameter.ALL_MODEL_TYPE_NAME })
                AddParameter(b, StorageType.String, get: () => Name, set: v => Name = (string)v);
            AddParameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, StorageType.String, readOnly: true, get: () => FamilyName);
        }
        public virtual string FamilyName { get => _familyName; set => _familyName = value ?? ""; }
        public virtual ElementType Duplicate(string name)
        {
            if (string.IsNullOrEmpty(name) || Document.Elements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name && t.FamilyName == FamilyName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty or already in use.");
            var copy = (ElementType)CopyTo(Document);
            copy.Name = name;
            return copy;
        }
    }

    public class CompoundStructure
    {
        private readonly List<double> _widths;
        /// <summary>Stand-in: a structure from its layer widths (feet), outermost first.</summary>
        public CompoundStructure(params double[] layerWidths) { _widths = layerWidths.ToList(); }
        public int LayerCount => _widths.Count;
        public int StructuralMaterialIndex { get; set; } = -1;
        public double GetLayerWidth(int layerIdx) => _widths[layerIdx];
        public void SetLayerWidth(int layerIdx, double width) => _widths[layerIdx] = width > 0 ? width : throw new Autodesk.Revit.Exceptions.ArgumentException("The width must be positive.");
        public double GetWidth() => _widths.Sum();
        internal CompoundStructure Copy() => new(_widths.ToArray()) { StructuralMaterialIndex = StructuralMaterialIndex };
    }

    public class HostObjAttributes : ElementType
    {
        private CompoundStructure _structure;
        public CompoundStructure GetCompoundStructure() => _structure?.Copy();
        public void SetCompoundStructure(CompoundStructure structure) => _structure = structure?.Copy();
        internal double Thickness => _structure?.GetWidth() ?? 0;
        public override ElementType Duplicate(string name) { var t = (HostObjAttributes)base.Duplicate(name); t._structure = _structure?.Copy(); return t; }
    }

    public enum WallKind { Basic, Curtain }

    public class WallType : HostObjAttributes
    {
        public WallKind Kind { get; set; } = WallKind.Basic;
        public double Width => Thickness;
    }

    public class FloorType : HostObjAttributes
    {
        internal override void Bind() { base.Bind(); AddParameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, StorageType.Double, readOnly: true, get: () => Thickness); }
        public bool IsFoundationSlab { get; set; }
    }

    public enum DatumEnds { End0, End1 }
    public enum DatumExtentType { Model, ViewSpecific }

    public class DatumPlane : Element
    {
        private readonly Dictionary<ElementId, Curve> _viewCurves = new();
        private readonly HashSet<(DatumEnds, ElementId)> _hiddenBubbles = new();
        internal virtual Curve ModelCurve { get; set; }
        // A view-specific extent falls back to the model extent when the view has none of its own.
        public IList<Curve> GetCurvesInView(DatumExtentType extentMode, View view)
        {
            var c = extentMode == DatumExtentType.ViewSpecific && _viewCurves.TryGetValue(view.Id, out var own) ? own : ModelCurve;
            return c == null ? new List<Curve>() : new List<Curve> { c };
        }
        public void SetCurveInView(DatumExtentType extentMode, View view, Curve curve)
        {
            if (extentMode == DatumExtentType.Model) ModelCurve = curve; else _viewCurves[view.Id] = curve;
        }
        /// <summary>
        /// Always true in this stub, since nothing ever adds to the hidden set; in Revit a bubble
        /// hidden in that view reports false.
        /// </summary>
        public bool IsBubbleVisibleInView(DatumEnds datumEnd, View view) => !_hiddenBubbles.Contains((datumEnd, view.Id));
        internal static string NextName(Document doc, Type type, Func<int, string> name)
        {
            int n = doc.Elements.Count(type.IsInstanceOfType) + 1;
            while (doc.Elements.Any(e => type.IsInstanceOfType(e) && e.Name == name(n))) n++;
            return name(n);
        }
    }

    public class Level : DatumPlane
    {
        public double Elevation { get; set; }
        /// <summary>
        /// Equal to Elevation in this stub. In Revit the two differ when the level type measures
        /// elevation from the survey point rather than the project base point.
        /// </summary>
        public double ProjectElevation => Elevation;
        internal override void Map(Func<XYZ, XYZ> f, double angle) { Elevation = f(new XYZ(0, 0, Elevation)).Z; base.Map(f, angle); }
        public static Level Create(Document document, double elevation) =>
            document.AddElement(new Level { Elevation = elevation, Name = NextName(document, typeof(Level), n => "Level " + n), Category = Category.GetCategory(document, BuiltInCategory.OST_Levels) });
        internal static Level Above(Document doc, double z) => doc.Elements.OfType<Level>().Where(l => l.Elevation > z + 1e-9).OrderBy(l => l.Elevation).FirstOrDefault();
    }

    public class Grid : DatumPlane
    {
        public Curve Curve { get; private set; }
        internal override Curve ModelCurve { get => base.ModelCurve ?? Curve; set => base.ModelCurve = value; }
        public double Bottom { get; private set; } = double.NaN;
        public double Top { get; private set; } = double.NaN;
        public void SetVerticalExtents(double bottom, double top)
        {
            if (top <= bottom) throw new Autodesk.Revit.Exceptions.ArgumentException("The top must be above the bottom.");
            (Bottom, Top) = (bottom, top);
        }
        internal override void Map(Func<XYZ, XYZ> f, double angle) => Curve = Location.MapCurve(Curve, f);
        public static Grid Create(Document document, Line line) => Make(document, line);
        public static Grid Create(Document document, Arc arc) => Make(document, arc);
        private static Grid Make(Document doc, Curve c) =>
            doc.AddElement(new Grid { Curve = c, Name = NextName(doc, typeof(Grid), n => n.ToString()), Category = Category.GetCategory(doc, BuiltInCategory.OST_Grids) });
    }

    // A model element standing on a level, with the level/phase parameters every such element has.
    public class HostObject : Element
    {
        protected Level Lvl => Document?.GetElement(LevelId) as Level;
        internal void Place(Document doc, BuiltInCategory category, ElementId levelId, ElementId typeId)
        {
            Category = Category.GetCategory(doc, category);
            LevelId = levelId;
            TypeId = typeId ?? ElementId.InvalidElementId;
            AddParameter(BuiltInParameter.PHASE_CREATED, StorageType.ElementId, doc.Phases.LastOrDefault()?.Id ?? ElementId.InvalidElementId);
            doc.AddElement(this);
        }

    }

    public class Wall : HostObject
    {
        private double _height;
        internal override void Bind()
        {
            AddParameter(BuiltInParameter.WALL_BASE_CONSTRAINT, StorageType.ElementId, get: () => LevelId, set: v => LevelId = (ElementId)v);
            AddParameter(BuiltInParameter.WALL_BASE_OFFSET, StorageType.Double, 0.0);
            AddParameter(BuiltInParameter.WALL_HEIGHT_TYPE, StorageType.ElementId, ElementId.InvalidElementId);
            AddParameter(BuiltInParameter.WALL_TOP_OFFSET, StorageType.Double, 0.0);
            AddParameter(BuiltInParameter.HOST_AREA_COMPUTED, StorageType.Double, readOnly: true, get: () => (Curve?.Length ?? 0) * Height);
            AddParameter(BuiltInParameter.HOST_VOLUME_COMPUTED, StorageType.Double, readOnly: true, get: () => (Curve?.Length ?? 0) * Height * Width);
        }
        private Curve Curve => (Location as LocationCurve)?.Curve;
        public bool Flipped { get; private set; }
        public WallType WallType => Document?.GetElement(TypeId) as WallType;
        public double Width => WallType?.Width ?? 0;
        private double BaseZ => (Lvl?.Elevation ?? 0) + get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble();
        // Height to the top level (plus top offset) when there is one, else the unconnected height.
        internal double Height => Document?.GetElement(get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId()) is Level top
            ? top.Elevation + get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).AsDouble() - BaseZ : _height;
        // The exterior side: the curve's direction turned a quarter left, reversed when flipped.
        public XYZ Orientation
        {
            get
            {
                var d = Curve.GetEndPoint(1) - Curve.GetEndPoint(0);
                var o = new XYZ(-d.Y, d.X, 0).Normalize();
                return Flipped ? -o : o;
            }
        }
        /// <summary>
        /// Only addRectOpenings is read here. The other three flags are ignored, while Revit uses
        /// them to add shadows, embedded walls and shared embedded inserts.
        /// </summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document.Elements.Where(e => e.HostId == Id && (e is FamilyInstance || addRectOpenings && e is Opening)).Select(e => e.Id).ToList();
        /// <summary>
        /// For an arc wall only its two end points are boxed, so the arc's bulge can lie outside
        /// the box; Revit's box takes in the whole wall.
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox ?? Box(Curve == null ? new XYZ[0] : new[] { Curve.GetEndPoint(0), Curve.GetEndPoint(1) }, Width / 2, BaseZ, BaseZ + Height);
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            if (document.GetElement(levelId) is not Level) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            if (document.GetElement(wallTypeId) is not DB.WallType) throw new Autodesk.Revit.Exceptions.ArgumentException("wallTypeId is not a wall type.");
            if (curve == null || curve.Length < document.Application.ShortCurveTolerance) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is too short.");
            var wall = new Wall { _height = height, Flipped = flip, Location = new LocationCurve(curve), Structural = structural };
            wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).Set(offset);
            wall.Place(document, BuiltInCategory.OST_Walls, levelId, wallTypeId);
            return wall;
        }
        public bool Structural { get; private set; }
        internal override void Map(Func<XYZ, XYZ> f, double angle)
        {
            Lift(f, get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId() == ElementId.InvalidElementId
                ? new[] { BuiltInParameter.WALL_BASE_OFFSET } : new[] { BuiltInParameter.WALL_BASE_OFFSET, BuiltInParameter.WALL_TOP_OFFSET });
            base.Map(Flat(f), angle);
        }
    }

    public class Floor : HostObject
    {
        internal List<CurveLoop> Loops = new();
        internal override void Bind()
        {
            AddParameter(BuiltInParameter.LEVEL_PARAM, StorageType.ElementId, get: () => LevelId, set: v => LevelId = (ElementId)v);
            AddParameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM, StorageType.ElementId, readOnly: true, get: () => LevelId);
            AddParameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, StorageType.Double, 0.0);
            AddParameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, StorageType.Double, readOnly: true, get: () => Thickness);
            AddParameter(BuiltInParameter.HOST_AREA_COMPUTED, StorageType.Double, readOnly: true, get: () => Area);
            AddParameter(BuiltInParameter.HOST_VOLUME_COMPUTED, StorageType.Double, readOnly: true, get: () => Area * Thickness);
        }
        public FloorType FloorType => Document?.GetElement(TypeId) as FloorType;
        private double Thickness => FloorType?.Thickness ?? 0;
        private double TopZ => (Lvl?.Elevation ?? 0) + get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble();
        // Outer loop area less the inner loops (openings in the sketch), from the loops' corner points.
        private double Area => Loops.Select((l, i) => (i == 0 ? 1 : -1) * Math.Abs(Shoelace(l))).Sum();
        /// <summary>
        /// Only each curve's start point is used, so an arc edge counts as its straight chord;
        /// Revit measures the true curved area.
        /// </summary>
        private static double Shoelace(CurveLoop loop)
        {
            var p = loop.Select(c => c.GetEndPoint(0)).ToList();
            return p.Select((a, i) => a.X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * a.Y).Sum() / 2;
        }
        public override BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox ?? Box(Loops.SelectMany(l => l).SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }), 0, TopZ - Thickness, TopZ);
        // The slab: its sketch loops extruded from its bottom up to its top.
        internal override GeometryElement Shape() => Thickness <= 0 || Loops.Count == 0 ? null : new(new GeometryObject[] { GeometryCreationUtilities.CreateExtrusionGeometry(
            Loops.Select(l => CurveLoop.CreateViaTransform(l, Transform.CreateTranslation(new XYZ(0, 0, TopZ - Thickness - l.First().GetEndPoint(0).Z)))).ToList(), XYZ.BasisZ, Thickness) });
        internal override void Map(Func<XYZ, XYZ> f, double angle)
        {
            Lift(f, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
            Loops = Loops.Select(l => { var n = new CurveLoop(); foreach (var c in l) n.Append(Location.MapCurve(c, Flat(f))); return n; }).ToList();
        }
        internal override void Added() => Document.AddElement(new Sketch { HostId = Id });
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId) =>
            Create(document, profile, floorTypeId, levelId, false, null, 0);
        /// <summary>
        /// isStructural, slopeArrow and slope are ignored in this stub, so the floor is always flat
        /// and not marked structural, whereas Revit slopes it along the arrow and sets it as
        /// structural.
        /// </summary>
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool isStructural, Line slopeArrow, double slope)
        {
            if (document.GetElement(levelId) is not Level) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            if (document.GetElement(floorTypeId) is not FloorType type) throw new Autodesk.Revit.Exceptions.ArgumentException("floorTypeId is not a floor type.");
            if (profile == null || profile.Count == 0 || profile.Any(l => !l.Any())) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is empty.");
            var floor = new Floor { Loops = profile.ToList() };
            floor.Place(document, type.IsFoundationSlab ? BuiltInCategory.OST_StructuralFoundation : BuiltInCategory.OST_Floors, levelId, floorTypeId);
            floor.Added();
            return floor;
        }
    }

    // A floor's sketch: its profile is the floor's boundary loops.
    public class Sketch : Element
    {
        public CurveArrArray Profile
        {
            get
            {
                var all = new CurveArrArray();
                foreach (var loop in (Document.GetElement(HostId) as Floor)?.Loops ?? new())
                {
                    var a = new CurveArray();
                    foreach (var c in loop) a.Append(c);
                    all.Append(a);
                }
                return all;
            }
        }
    }

    public class Opening : Element
    {
        public CurveArray BoundaryCurves { get; internal set; }
        public Element Host => Document?.GetElement(HostId);
        internal override void Map(Func<XYZ, XYZ> f, double angle)
        {
            var moved = new CurveArray();
            foreach (Curve c in BoundaryCurves) moved.Append(Location.MapCurve(c, f));
            BoundaryCurves = moved;
        }
    }

    public class Family : Element
    {
        internal readonly Dictionary<string, Parameter> InstanceParams = new();
        /// <summary>Stand-in: a parameter every instance of the family gets when placed.</summary>
        public void AddInstanceParameter(string name, StorageType type, object value = null) => InstanceParams[name] = new Parameter(null, new Definition(name), type, value, false);
        public ISet<ElementId> GetFamilySymbolIds() => Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id).ToHashSet();
    }

    /// <summary>A family type. Stand-in: its BoundingBox (if set) is the family's extent around the insertion point.</summary>
    public class FamilySymbol : ElementType
    {
        private Family _family;
        public Family Family { get => _family; set { _family = value; Category = value?.Category; } }
        public override string FamilyName { get => Family?.Name ?? base.FamilyName; set => base.FamilyName = value; }
        public bool IsActive { get; private set; }
        public void Activate() => IsActive = true;
    }

    public class Instance : Element
    {
        // The instance's placement: a move to its point (or its curve's start), with no rotation.
        public Transform GetTotalTransform() => Transform.CreateTranslation((Location as LocationPoint)?.Point ?? (Location as LocationCurve)?.Curve?.GetEndPoint(0) ?? XYZ.Zero);
    }

    public enum FamilyInstanceReferenceType { CenterFrontBack, CenterLeftRight, Left, Right }

    public class FamilyInstance : Instance
    {
        public FamilySymbol Symbol { get => Document?.GetElement(TypeId) as FamilySymbol; set => TypeId = value.Id; }
        public StructuralType StructuralType { get; private set; }
        public Element Host => Document?.GetElement(HostId);
        private double Angle => Location is LocationPoint p ? p.Rotation
            : Location is LocationCurve c ? Math.Atan2((c.Curve.GetEndPoint(1) - c.Curve.GetEndPoint(0)).Y, (c.Curve.GetEndPoint(1) - c.Curve.GetEndPoint(0)).X) : 0;
        public XYZ HandOrientation => new(Math.Cos(Angle), Math.Sin(Angle), 0);
        public XYZ FacingOrientation => new(-Math.Sin(Angle), Math.Cos(Angle), 0);
        // The family's centre reference planes pass through its insertion point; it defines no other named references.
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType) =>
            referenceType is FamilyInstanceReferenceType.CenterLeftRight or FamilyInstanceReferenceType.CenterFrontBack ? new List<Reference> { new(this) } : new List<Reference>();
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (BoundingBox != null || Symbol?.BoundingBox is not { } box) return BoundingBox;
            var at = (Location as LocationPoint)?.Point ?? (Location as LocationCurve).Curve.GetEndPoint(0);
            var corners = new[] { box.Min, box.Max, new XYZ(box.Min.X, box.Max.Y, 0), new XYZ(box.Max.X, box.Min.Y, 0) }
                .Select(p => new XYZ(p.X * Math.Cos(Angle) - p.Y * Math.Sin(Angle), p.X * Math.Sin(Angle) + p.Y * Math.Cos(Angle), 0) + at);
            return Box(corners, 0, at.Z + box.Min.Z, at.Z + box.Max.Z);
        }

        internal override void Bind()
        {
            base.Bind();
            Func<object> level = () => LevelId;
            // A beam's location line sits at its reference level plus its end offsets, so changing either moves it.
            Action<object> setLevel = StructuralType != StructuralType.Beam ? v => LevelId = (ElementId)v
                : v => { Raise(2, ((Document?.GetElement((ElementId)v) as Level)?.Elevation ?? 0) - ((Document?.GetElement(LevelId) as Level)?.Elevation ?? 0)); LevelId = (ElementId)v; };
            AddParameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM, StorageType.ElementId, get: level, set: setLevel);
            if (StructuralType == StructuralType.Beam)
            {
                AddParameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, StorageType.ElementId, get: level, set: setLevel);
                AddParameter(BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION, StorageType.Double, get: () => _end0, set: v => { Raise(0, (double)v - _end0); _end0 = (double)v; });
                AddParameter(BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION, StorageType.Double, get: () => _end1, set: v => { Raise(1, (double)v - _end1); _end1 = (double)v; });
                AddParameter(BuiltInParameter.STRUCTURAL_FRAME_CUT_LENGTH, StorageType.Double, readOnly: true, get: () => (Location as LocationCurve)?.Curve?.Length ?? 0);
            }
            else if (StructuralType == StructuralType.Column)
            {
                AddParameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, StorageType.ElementId, get: level, set: setLevel);
                AddParameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, StorageType.Double, 0.0);
                AddParameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, StorageType.ElementId, ElementId.InvalidElementId);
                AddParameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, StorageType.Double, 0.0);
            }
            else
            {
                AddParameter(BuiltInParameter.LEVEL_PARAM, StorageType.ElementId, get: level, set: setLevel);
                AddParameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM, StorageType.Double, 0.0);
            }
        }

        private double _end0, _end1;
        // Raises one end of the location line (a line's end; half the rise for other curves), or both (end 2).
        private void Raise(int end, double dz)
        {
            if (Math.Abs(dz) < 1e-12 || Location is not LocationCurve { Curve: { } c } lc) return;
            XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1), up = new(0, 0, dz);
            lc.Curve = c is Line && end < 2 ? Line.CreateBound(end == 0 ? a + up : a, end == 1 ? b + up : b)
                : c.CreateTransformed(Transform.CreateTranslation(end < 2 ? up / 2 : up));
        }

        internal override void Map(Func<XYZ, XYZ> f, double angle)
        {
            Lift(f, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM,
                BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION, BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION);
            base.Map(StructuralType == StructuralType.Beam ? Flat(f) : f, angle);
        }

        // Places an instance (NewFamilyInstance checks the symbol is active; a view-owned instance sets OwnerViewId after).
        internal static FamilyInstance Place(Document doc, FamilySymbol symbol, Level level, StructuralType type, Location location)
        {
            var fi = new FamilyInstance { StructuralType = type, Location = location, TypeId = symbol.Id, Category = symbol.Category, LevelId = level?.Id ?? ElementId.InvalidElementId };
            fi.Params.Clear();
            fi.Bind();
            fi.AddParameter(BuiltInParameter.PHASE_CREATED, StorageType.ElementId, doc.Phases.LastOrDefault()?.Id ?? ElementId.InvalidElementId);
            foreach (var p in symbol.Family?.InstanceParams.Values ?? Enumerable.Empty<Parameter>()) fi.Params[p.Definition.Name] = p.CopyFor(fi);
            if (type == StructuralType.Column)
            {
                double lz = level?.Elevation ?? 0;
                fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM).Set(((LocationPoint)location).Point.Z - lz);
                fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM).Set((Level.Above(doc, lz) ?? level)?.Id ?? ElementId.InvalidElementId);
            }
            return doc.AddElement(fi);
        }
    }

    public class ImportInstance : Instance
    {
        public bool IsLinked { get; set; }
    }

    public enum ImportPlacement { Origin, Centered }

    public class DWGImportOptions
    {
        public bool ThisViewOnly { get; set; }
        public ImportPlacement Placement { get; set; }
    }

    // CAD import and link are plain: the instance and its type are recorded, no drawing is read.
    public partial class Document
    {
        public bool Import(string file, DWGImportOptions options, View pDBView, out ElementId elementId) => AddCad(file, options, pDBView, false, out elementId);
        public bool Link(string file, DWGImportOptions options, View pDBView, out ElementId elementId) => AddCad(file, options, pDBView, true, out elementId);
        private bool AddCad(string file, DWGImportOptions options, View view, bool link, out ElementId elementId)
        {
            elementId = ElementId.InvalidElementId;
            if (options.ThisViewOnly && view is View3D) throw new Autodesk.Revit.Exceptions.ArgumentException("ThisViewOnly cannot be set for a 3D view.");
            if (!File.Exists(file)) return false;
            var type = AddElement(new CADLinkType { Name = Path.GetFileName(file), LinkPath = file });
            var cad = AddElement(new ImportInstance { IsLinked = link, TypeId = type.Id, Location = new LocationPoint(XYZ.Zero),
                Category = new Category(this, type.Id, type.Name, CategoryType.Model), OwnerViewId = options.ThisViewOnly ? view.Id : ElementId.InvalidElementId });
            elementId = cad.Id;
            return true;
        }
    }

    public enum LinkLoadResultType { LinkLoaded, LinkNotFound }

    public class LinkLoadResult
    {
        internal LinkLoadResult(LinkLoadResultType result) { LoadResult = result; }
        public LinkLoadResultType LoadResult { get; }
    }

    /// <summary>A linked CAD file's type. Stand-in: LinkPath is the linked file.</summary>
    public class CADLinkType : ElementType
    {
        public string LinkPath { get; set; } = "";
        public LinkLoadResult Reload() => new(File.Exists(LinkPath) ? LinkLoadResultType.LinkLoaded : LinkLoadResultType.LinkNotFound);
    }

    public class ModelPath
    {
        internal ModelPath(string path) { Path = path; }
        internal string Path { get; }
    }

    public class ExternalFileReference
    {
        internal ExternalFileReference(string path) { _path = path; }
        private readonly string _path;
        public ModelPath GetAbsolutePath() => new(Path.GetFullPath(_path));
    }

    public static class ExternalFileUtils
    {
        public static ExternalFileReference GetExternalFileReference(Document document, ElementId elementId) =>
            document.GetElement(elementId) is CADLinkType link ? new ExternalFileReference(link.LinkPath)
            : throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not an external file reference.");
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
    }

    public class CurveElement : Element
    {
        private GraphicsStyle _style;
        public CurveElement() { Location = new LocationCurve(null); }
        public Curve GeometryCurve { get => ((LocationCurve)Location).Curve; set => ((LocationCurve)Location).Curve = value; }
        // Without a style of its own the curve draws in the plain Lines style.
        public Element LineStyle
        {
            get => _style is { IsValidObject: true } ? _style : Category.GetCategory(Document, BuiltInCategory.OST_Lines).GetGraphicsStyle(GraphicsStyleType.Projection);
            set => _style = value as GraphicsStyle ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The line style is not a graphics style.");
        }
    }

    public class ModelCurve : CurveElement { }

    public class SketchPlane : Element
    {
        public static SketchPlane Create(Document document, ElementId levelId) =>
            document.GetElement(levelId) is Level level ? document.AddElement(new SketchPlane { LevelId = levelId, Name = level.Name, Elevation = level.Elevation })
            : throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a level.");
        internal double Elevation;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Stairs : Element
    {
        internal override void Bind()
        {
            AddParameter(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM, StorageType.ElementId, get: () => LevelId, set: v => LevelId = (ElementId)v);
            AddParameter(BuiltInParameter.STAIRS_BASE_OFFSET, StorageType.Double, 0.0);
            AddParameter(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM, StorageType.ElementId, ElementId.InvalidElementId);
            AddParameter(BuiltInParameter.STAIRS_TOP_OFFSET, StorageType.Double, 0.0);
        }
        /// <summary>
        /// Only vertical moves change a stair here, through its offsets. Moves and turns in plan
        /// leave it where it was, unlike Revit, where the stair moves with them.
        /// </summary>
        internal override void Map(Func<XYZ, XYZ> f, double angle) => Lift(f, BuiltInParameter.STAIRS_BASE_OFFSET, BuiltInParameter.STAIRS_TOP_OFFSET);
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Column, Footing }
}

namespace Autodesk.Revit.DB
{
    public enum BeamSystemJustifyType { Center }

    public abstract class LayoutRule
    {
        // Offsets (from the lowest edge, across the span) at which beams run.
        internal abstract IEnumerable<double> Positions(double span);
    }

    public class LayoutRuleFixedDistance : LayoutRule
    {
        public LayoutRuleFixedDistance(double spacing, BeamSystemJustifyType justifyType)
        {
            if (spacing <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The spacing must be positive.");
            Spacing = spacing;
        }
        public double Spacing { get; set; }
        internal override IEnumerable<double> Positions(double span)
        {
            int n = (int)Math.Floor(span / Spacing + 1e-9);
            double start = (span - n * Spacing) / 2;
            return Enumerable.Range(0, n + 1).Select(i => start + i * Spacing).Where(x => x > 1e-9 && x < span - 1e-9);
        }
    }

    public class LayoutRuleFixedNumber : LayoutRule
    {
        public LayoutRuleFixedNumber(int numberOfLines)
        {
            if (numberOfLines < 1) throw new Autodesk.Revit.Exceptions.ArgumentException("At least one line is needed.");
            NumberOfLines = numberOfLines;
        }
        public int NumberOfLines { get; set; }
        internal override IEnumerable<double> Positions(double span) => Enumerable.Range(1, NumberOfLines).Select(i => span * i / (NumberOfLines + 1));
    }

    // A beam system lays beams across its (straight-edged) profile along its direction, per its layout rule.
    public class BeamSystem : Element
    {
        private LayoutRule _rule = new LayoutRuleFixedDistance(6, BeamSystemJustifyType.Center);
        private FamilySymbol _beamType;
        private List<ElementId> _beams = new();
        public CurveArray Profile { get; private set; }
        public XYZ Direction { get; private set; }
        public Level Level => Document?.GetElement(LevelId) as Level;
        public LayoutRule LayoutRule { get => _rule; set { _rule = value; Lay(); } }
        public FamilySymbol BeamType { get => _beamType; set { _beamType = value; Lay(); } }
        public ICollection<ElementId> GetBeamIds() => _beams.Where(Document.Contains).ToList();

        /// <summary>
        /// is3d is ignored in this stub: beams are always laid flat at the level's elevation. Revit
        /// uses is3d to build a three-dimensional beam system that follows the profile's own
        /// heights.
        /// </summary>
        public static BeamSystem Create(Document document, IList<Curve> profile, SketchPlane sketchPlane, XYZ direction, bool is3d)
        {
            if (profile == null || profile.Count < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is not a closed loop.");
            if (sketchPlane == null) throw new Autodesk.Revit.Exceptions.ArgumentException("A sketch plane is needed.");
            var ends = profile.SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
            if (ends.Any(p => ends.Count(q => q.DistanceTo(p) < 1e-6) < 2)) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is not a closed loop.");
            var array = new CurveArray();
            foreach (var c in profile) array.Append(c);
            var system = new BeamSystem { Profile = array, Direction = direction.Normalize(), LevelId = sketchPlane.LevelId,
                Category = Category.GetCategory(document, BuiltInCategory.OST_StructuralFraming) };
            return document.AddElement(system);
        }

        private void Lay()
        {
            if (_beamType == null || Document == null) return;
            foreach (var id in GetBeamIds()) Document.Delete(id);
            _beams = new();
            var across = new XYZ(-Direction.Y, Direction.X, 0);
            var edges = Profile.Cast<Curve>().Select(c => (A: c.GetEndPoint(0), B: c.GetEndPoint(1))).ToList();
            double lo = edges.Min(e => e.A.DotProduct(across)), hi = edges.Max(e => e.A.DotProduct(across));
            double z = Level?.Elevation ?? edges[0].A.Z;
            foreach (double at in _rule.Positions(hi - lo).Select(x => lo + x))
            {
                // Where the line at this offset crosses the edges, sorted along the direction; beams fill the inside spans.
                var hits = edges.Select(e => (a: e.A.DotProduct(across) - at, b: e.B.DotProduct(across) - at, e))
                    .Where(h => h.a * h.b < 0 || h.a == 0 && h.b > 0 || h.b == 0 && h.a > 0)
                    .Select(h => h.e.A + (h.e.B - h.e.A) * (h.a / (h.a - h.b))).OrderBy(p => p.DotProduct(Direction)).ToList();
                for (int i = 0; i + 1 < hits.Count; i += 2)
                {
                    var beam = FamilyInstance.Place(Document, _beamType, Level, StructuralType.Beam,
                        new LocationCurve(Line.CreateBound(new XYZ(hits[i].X, hits[i].Y, z), new XYZ(hits[i + 1].X, hits[i + 1].Y, z))));
                    _beams.Add(beam.Id);
                }
            }
        }
    }
}
