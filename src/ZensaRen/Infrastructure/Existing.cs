/*
 * Indexes existing Revit elements on one level so that a proposed element can be checked against
 * what is already there. The indexes cover beam or wall axes, bounding-box centres, and floor or
 * beam-system outlines. Each index is filled from a Document and Level when it is built. Match
 * answers with a Hit: None when nothing occupies that place, Same when size (or type, for
 * outlines) agrees within tolerance, and Different otherwise. Add and AddLoops append entries so
 * later Match calls see them. All geometry is pushed down to z = 0 before comparison, and Notes
 * turns the resulting counts into message lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace ZensaRen.Infrastructure;

public static partial class Existing
{
    /// <summary>
    /// Feet per millimetre: Revit stores lengths in feet, so a millimetre value times this gives
    /// internal units.
    /// </summary>
    private const double FT = 1.0 / 304.8;

    /// <summary>
    /// Serves as both the point-distance and the length/elevation tolerance in feet; every
    /// comparison against it is strict (&lt; Tol).
    /// </summary>
    public const double Tol = 0.03280839895013123; // ~10 mm

    // First positive length among the named parameters, type before instance.
    private static double GetLength(FamilyInstance instance, params string[] names)
    {
        // Names are tried in the order given and the first positive double wins.
        foreach (var n in names)
        {
            // If the type has the parameter but it is not a positive double, the instance
            // parameter of that name is not consulted.
            var size = instance.Symbol?.LookupParameter(n) ?? instance.LookupParameter(n);
            if (size != null && size.StorageType == StorageType.Double && size.AsDouble() > 0)
                return size.AsDouble();
        }
        // Zero means "unknown"; Beams.Match treats a stored width or depth of zero or less as
        // matching anything.
        return 0;
    }

    // Shapes project to the ground plane regardless of elevation
    private static Curve Flatten(Curve curve)
    {
        // Only the start point is moved to z = 0; a sloped curve keeps its rise, so its end stays
        // off the plane.
        double z = curve.GetEndPoint(0).Z;
        return Math.Abs(z) < 1e-9
            ? curve
            : curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, -z)));
    }

    private static XYZ Flatten(XYZ point) => new XYZ(point.X, point.Y, 0);

    /// <summary>The element's level: its schedule level, else its family base level, else LevelId.</summary>
    internal static ElementId LevelOf(Element e)
    {
        // Schedule level is checked before family base level; the LevelId fallback may itself be
        // InvalidElementId.
        foreach (var bip in new[] { BuiltInParameter.SCHEDULE_LEVEL_PARAM, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM })
        {
            var id = e.get_Parameter(bip)?.AsElementId();
            if (id != null && id != ElementId.InvalidElementId) return id;
        }
        return e.LevelId;
    }

    /// <summary>Whether the element stands on that level.</summary>
    internal static bool StandsOn(Element e, Level lvl) => LevelOf(e) == lvl.Id;

    // An existing line may be generated in the opposite direction
    private static bool SameAxis(Curve first, Curve second)
    {
        // Endpoints are compared in both pairings, so reversed curves still count as the same
        // axis.
        var p = Flatten(first.GetEndPoint(0));
        var q = Flatten(first.GetEndPoint(1));
        var r = Flatten(second.GetEndPoint(0));
        var s = Flatten(second.GetEndPoint(1));
        if (!(p.DistanceTo(r) < Tol && q.DistanceTo(s) < Tol || p.DistanceTo(s) < Tol && q.DistanceTo(r) < Tol)) return false;
        // Two lines are fixed by their endpoints, but two arcs can share endpoints and bulge
        // differently; the normalized midpoint is the same point whatever the direction, so it
        // settles that case.
        if (first is Line && second is Line) return true;
        return Flatten(first.Evaluate(0.5, true)).DistanceTo(Flatten(second.Evaluate(0.5, true))) < Tol;
    }

    // Axis aligned extent of a closed loop, for comparing rectangles written as different lines.
    public static void Box(IEnumerable<Curve> loop, out XYZ center, out double major, out double minor)
    {
        // Tessellation adds points along arcs, so the box includes their bulge. An empty loop
        // makes Min throw. A rectangle from (0,0) to (3,1) gives centre (1.5,0.5), major 3 and
        // minor 1, whatever corner it starts from. A rotated rectangle gives its axis-aligned box,
        // not its true sides.
        var pts = loop.SelectMany(a => a.Tessellate()).ToList();
        double x0 = pts.Min(a => a.X), x1 = pts.Max(a => a.X), y0 = pts.Min(a => a.Y), y1 = pts.Max(a => a.Y);
        center = new XYZ((x0 + x1) / 2, (y0 + y1) / 2, 0);
        major = Math.Max(x1 - x0, y1 - y0);
        minor = Math.Min(x1 - x0, y1 - y0);
    }

    // Plan area of a loop from its tessellated points.
    private static double LoopArea(CurveLoop loop)
    {
        // Each segment's last point is dropped because it repeats the next segment's first point.
        var pts = new List<XYZ>();
        foreach (Curve c in loop)
        {
            var seg = c.Tessellate();
            for (int i = 0; i < seg.Count - 1; i++)
                pts.Add(seg[i]);
        }
        // Shoelace formula over X and Y only, wrapping to the first point. For a unit square
        // (0,0),(1,0),(1,1),(0,1) the terms are 0,1,1,0, so sum 2 and area 1; Abs makes
        // orientation irrelevant.
        double sum = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            var q = pts[(i + 1) % pts.Count];
            sum += p.X * q.Y - q.X * p.Y;
        }
        return Math.Abs(sum) / 2;
    }

    /// <summary>Beam and wall axes on a level, with their width, depth and elevation.</summary>
    public class Beams
    {
        /// <summary>
        /// Only framing with StructuralType.Beam whose reference level is lvl is kept. Width and
        /// depth each come from the first positive of five parameter names. The stored z is the
        /// mean of the unflattened endpoint elevations. An exception skips just that element.
        /// </summary>
        public Beams(Document doc, Level lvl)
        {
            foreach (var a in new FilteredElementCollector(doc)
                         .OfCategory(BuiltInCategory.OST_StructuralFraming).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                try
                {
                    if (a.StructuralType != StructuralType.Beam) continue;
                    var lid = a.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)?.AsElementId();
                    if (lid == null || lid != lvl.Id) continue;
                    if (!(a.Location is LocationCurve loc) || loc.Curve == null) continue;
                    m.Add(Tuple.Create(Existing.Flatten(loc.Curve),
                        Existing.GetLength(a, Localization.UiStrings.FT(), Localization.UiStrings.Ft(), Localization.UiStrings.FU(), Localization.UiStrings.Fu(), Localization.UiStrings.FV()),
                        Existing.GetLength(a, Localization.UiStrings.Fv(), Localization.UiStrings.FW(), Localization.UiStrings.Fw(), Localization.UiStrings.FX(), Localization.UiStrings.Fx()),
                        (loc.Curve.GetEndPoint(0).Z + loc.Curve.GetEndPoint(1).Z) / 2));
                }
                catch { }
            }
        }

        private Beams()
        {
        }

        /// <summary>
        /// Walls reuse the beam store. Depth is 0, so depth is never compared, and Item4 holds the
        /// base offset (0 if the parameter is missing) rather than a curve elevation.
        /// </summary>
        public static Beams Walls(Document doc, Level lvl)
        {
            var a = new Beams();
            foreach (var w in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                try
                {
                    if (w.LevelId != lvl.Id || !(w.Location is LocationCurve loc) || loc.Curve == null) continue;
                    a.m.Add(Tuple.Create(Existing.Flatten(loc.Curve), w.Width, 0.0,
                        w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0));
                }
                catch { }
            }
            return a;
        }

        /// <summary>
        /// Flattened axis, width, depth and z; a width or depth of zero or less stands for unknown.
        /// </summary>
        private readonly List<Tuple<Curve, double, double, double>> m = new List<Tuple<Curve, double, double, double>>();

        public int Count => m.Count;

        /// <summary>
        /// The first entry at the same z and on the same axis decides; later entries are not looked
        /// at. With 3 mm tolerance, an existing 300 mm beam matches a 302 mm candidate as Same but
        /// a 305 mm one as Different.
        /// </summary>
        public Hit Match(Curve axis, double width, double depth, double z)
        {
            var l = Existing.Flatten(axis);
            foreach (var loc in m)
            {
                if (Math.Abs(loc.Item4 - z) >= Tol) continue;
                if (!Existing.SameAxis(l, loc.Item1)) continue;
                bool wide = loc.Item2 <= 0 || Math.Abs(loc.Item2 - width) < 3.0 / 304.8;
                // Depth is skipped when either side is unknown, while width is skipped only when
                // the stored one is.
                bool deep = loc.Item3 <= 0 || depth <= 0 || Math.Abs(loc.Item3 - depth) < 3.0 / 304.8;
                return wide && deep ? Hit.Same : Hit.Different;
            }
            return Hit.None;
        }

        public void Add(Curve axis, double width, double depth, double z) =>
            m.Add(Tuple.Create(Existing.Flatten(axis), width, depth, z));
    }

    /// <summary>Plan centres and extents of elements on a level, taken from their bounding boxes.</summary>
    public class Points
    {
        private readonly List<Tuple<XYZ, double, double>> m;

        /// <summary>
        /// Membership follows StandsOn plus the optional filter. The model-space bounding box gives
        /// a plan centre and sorted extents, so a rotated element records its larger axis-aligned
        /// box.
        /// </summary>
        public Points(Document doc, BuiltInCategory cat, Level lvl, Func<Element, bool> where = null)
        {
            m = new List<Tuple<XYZ, double, double>>();
            foreach (var a in new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType())
            {
                try
                {
                    if (!Existing.StandsOn(a, lvl) || where != null && !where(a)) continue;
                    var bb = a.get_BoundingBox(null);
                    // Elements without geometry have no bounding box and are left out.
                    if (bb == null) continue;
                    var c = (bb.Min + bb.Max) / 2;
                    double dx = bb.Max.X - bb.Min.X, dy = bb.Max.Y - bb.Min.Y;
                    m.Add(Tuple.Create(new XYZ(c.X, c.Y, 0), Math.Max(dx, dy), Math.Min(dx, dy)));
                }
                catch { }
            }
        }

        public int Count => m.Count;

        /// <summary>
        /// The first entry within Tol of the centre decides. Orientation is dropped, so an existing
        /// 400×600 element matches a 600×400 candidate as Same.
        /// </summary>
        public Hit Match(XYZ center, double major, double minor)
        {
            var z = new XYZ(center.X, center.Y, 0);
            foreach (var loc in m)
            {
                if (loc.Item1.DistanceTo(z) >= Tol) continue;
                return Math.Abs(loc.Item2 - major) < Tol && Math.Abs(loc.Item3 - minor) < Tol
                    ? Hit.Same : Hit.Different;
            }
            return Hit.None;
        }

        public void Add(XYZ center, double major, double minor) =>
            m.Add(Tuple.Create(new XYZ(center.X, center.Y, 0), major, minor));
    }

    public enum Hit { None, Same, Different }

    /// <summary>Floor and beam system outlines on a level, kept as unit height extrusions
    /// so that overlaps can be measured by volume.</summary>
    public class Areas
    {
        /// <summary>
        /// Unit-height solid, its bounding box, the type name used as tag, and top elevation (NaN
        /// when unknown).
        /// </summary>
        private readonly List<Tuple<Solid, BoundingBoxXYZ, string, double>> m = new List<Tuple<Solid, BoundingBoxXYZ, string, double>>();

        public int Count => m.Count;

        public static Areas Floors(Document doc, Level lvl, bool foundation)
        {
            var areas = new Areas();
            foreach (var f in new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>())
            {
                try
                {
                    if (f.LevelId != lvl.Id) continue;
                    var ft = doc.GetElement(f.GetTypeId()) as FloorType;
                    // Only types whose foundation flag equals the requested one are kept, and
                    // names starting with the UiStrings prefix are skipped.
                    if (ft == null || TypeTools.IsFoundationSlab(ft) != foundation) continue;
                    if (ft.Name.StartsWith(Localization.UiStrings.qQ(), StringComparison.OrdinalIgnoreCase)) continue;
                    areas.AddElement(f, ft.Name);
                }
                catch { }
            }
            return areas;
        }

        public static Areas BeamSystems(Document doc, Level lvl)
        {
            var areas = new Areas();
            foreach (var bs in new FilteredElementCollector(doc).OfClass(typeof(BeamSystem)).Cast<BeamSystem>())
            {
                try
                {
                    // Profile curves become one flattened loop. No top elevation is stored, so the
                    // elevation check in Match never filters these.
                    if (bs.Level == null || bs.Level.Id != lvl.Id) continue;
                    var curves = bs.Profile.Cast<Curve>().ToList();
                    var loop = new CurveLoop();
                    foreach (var c in curves)
                        loop.Append(Existing.Flatten(c));
                    areas.AddLoops(new List<CurveLoop> { loop }, bs.BeamType?.Name ?? Localization.UiStrings.Cb());
                }
                catch { }
            }
            return areas;
        }

        private void AddElement(Element e, string tag)
        {
            // Only solids directly in the coarse geometry are read. For each one, the largest
            // upward planar face is its top, and its edge loops plus origin z become an entry.
            var ge = e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Coarse });
            if (ge == null) return;

            foreach (var solid in ge.OfType<Solid>().Where(a => a.Volume > 1e-9))
            {
                var top = solid.Faces.OfType<PlanarFace>().Where(a => a.FaceNormal.Z > 0.99);
                var pf = top.OrderByDescending(a => a.Area).FirstOrDefault();
                if (pf == null) continue;
                AddLoops(pf.GetEdgesAsCurveLoops().ToList(), tag, pf.Origin.Z);
            }
        }

        public void AddLoops(List<CurveLoop> loops, string tag, double topZ = double.NaN)
        {
            var solid = ToSolid(loops);
            // A loop set that ToSolid cannot extrude is dropped without notice.
            if (solid != null) m.Add(Tuple.Create(solid, solid.GetBoundingBox(), tag, topZ));
        }

        public Hit Match(List<CurveLoop> loops, string tag, double topZ = double.NaN)
        {
            var target = ToSolid(loops);
            if (target == null || target.Volume < 1e-9) return Hit.None;
            var tbb = target.GetBoundingBox();
            var tmin = tbb.Transform.OfPoint(tbb.Min);
            var tmax = tbb.Transform.OfPoint(tbb.Max);

            double overlap = 0;
            var tags = new Dictionary<string, double>();
            foreach (var e in m)
            {
                var bb = e.Item2.Transform.OfPoint(e.Item2.Min);
                var bm = e.Item2.Transform.OfPoint(e.Item2.Max);
                // A cheap box test first: entries whose plan box does not overlap the target's by
                // more than Tol on both axes are skipped before any Boolean.
                if (bb.X > tmax.X - Tol || bm.X < tmin.X + Tol ||
                    bb.Y > tmax.Y - Tol || bm.Y < tmin.Y + Tol) continue;
                // Elevations are compared only when both are known.
                if (!double.IsNaN(topZ) && !double.IsNaN(e.Item4) && Math.Abs(e.Item4 - topZ) >= Tol) continue;
                try
                {
                    var inter = BooleanOperationsUtils.ExecuteBooleanOperation(target, e.Item1, BooleanOperationsType.Intersect);
                    if (inter == null || inter.Volume < 1e-9) continue;
                    overlap += inter.Volume;
                    tags[e.Item3] = (tags.TryGetValue(e.Item3, out var t0) ? t0 : 0) + inter.Volume;
                }
                catch { }
            }
            // At least 90% of the target must be covered. For a 100 ft² target covered 60 by type
            // A and 35 by B, the total is 95, so A decides; at 85 total the result is None.
            // Overlapping existing entries are each counted, so the sum can exceed the target.
            // Past this test the overlap is positive, so tags has an entry for First.
            if (overlap < 0.9 * target.Volume) return Hit.None;
            // The type with the largest overlap decides.
            var dominant = tags.OrderByDescending(a => a.Value).First().Key;
            return string.Equals(dominant, tag, StringComparison.OrdinalIgnoreCase) ? Hit.Same : Hit.Different;
        }

        private static Solid ToSolid(List<CurveLoop> loops)
        {
            try
            {
                // Largest loop is the outer one and runs counterclockwise; the others are holes.
                var ordered = loops
                    .Select(a => { var z = a.First().GetEndPoint(0).Z; return Math.Abs(z) < 1e-9 ? CurveLoop.CreateViaCopy(a) : CurveLoop.CreateViaTransform(a, Transform.CreateTranslation(new XYZ(0, 0, -z))); })
                    .OrderByDescending(a => LoopArea(a))
                    .ToList();
                // The extrusion call needs the outer loop counterclockwise and holes the other
                // way. Height 1 ft makes the volume numerically equal to plan area in ft².
                for (int i = 0; i < ordered.Count; i++)
                    if (ordered[i].IsCounterclockwise(XYZ.BasisZ) != (i == 0)) ordered[i].Flip();
                return GeometryCreationUtilities.CreateExtrusionGeometry(ordered, XYZ.BasisZ, 1.0);
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Appends nothing for zero counts. The singular or plural piece is chosen by whether the count
    /// is 1, and sizeWord appears only in the Different message.
    /// </summary>
    public static void Notes(List<string> info, List<string> check, int same, int different, string noun, string sizeWord = "size")
    {
        if (same > 0) info.Add($"{same}{Localization.UiStrings.Ej()}{noun}{(same == 1 ? Localization.UiStrings.Cb() : Localization.UiStrings.DZ())}{Localization.UiStrings.fI()}{(same == 1 ? Localization.UiStrings.fJ() : Localization.UiStrings.fi())}{Localization.UiStrings.fj()}");
        if (different > 0) check.Add($"{different}{Localization.UiStrings.Ej()}{noun}{(different == 1 ? Localization.UiStrings.Cb() : Localization.UiStrings.DZ())}{Localization.UiStrings.fK()}{sizeWord}{Localization.UiStrings.fk()}");
    }
}
