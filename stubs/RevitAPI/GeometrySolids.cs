// Stand-in for the Revit API (RevitAPI.dll): only what ZensaRen calls.
// Geometry containers and plain solids: a Solid is a set of faces from an extrusion; boolean
// operations combine faces and measure overlap by the solids' bounding boxes.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
        public View View { get; set; }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> items;
        /// <summary>
        /// Revit's GeometryElement has no public constructor and is only obtained from elements,
        /// but here any list of geometry objects can be wrapped.
        /// </summary>
        public GeometryElement(IEnumerable<GeometryObject> objects) { items = objects.ToList(); }
        public GeometryElement GetTransformed(Transform transform) => new(items.Select(o => o.CopyTransformed(transform)));
        internal override GeometryObject Transformed(Transform transform) => GetTransformed(transform);
        public IEnumerator<GeometryObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement symbol;
        public GeometryInstance(GeometryElement symbolGeometry, Transform transform) { symbol = symbolGeometry; Transform = transform; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => symbol;
        public GeometryElement GetInstanceGeometry() => symbol.GetTransformed(Transform);
        internal override GeometryObject Transformed(Transform transform) => new GeometryInstance(symbol, transform.Multiply(Transform));
    }

    /// <summary>
    /// Revit's Face is abstract and always comes as a subclass such as PlanarFace or
    /// CylindricalFace, but here a bare Face is built for every curved face.
    /// </summary>
    public class Face : GeometryObject
    {
        internal readonly List<CurveLoop> Loops;
        internal Face(IEnumerable<CurveLoop> loops, double area) { Loops = loops.ToList(); Area = area; }
        public double Area { get; }
        public Reference Reference { get; internal set; }
        public IList<CurveLoop> GetEdgesAsCurveLoops() => Loops.Select(CurveLoop.CreateViaCopy).ToList();
        internal virtual Face Moved(Transform t) => new(Loops.Select(l => CurveLoop.CreateViaTransform(l, t)), Area * Math.Pow(Math.Abs(t.Determinant), 2.0 / 3));
    }

    public class PlanarFace : Face
    {
        // Outer loop counter-clockwise about the normal, holes clockwise.
        internal PlanarFace(XYZ normal, List<CurveLoop> loops)
            : base(loops, Math.Abs(loops.Aggregate(XYZ.Zero, (s, l) => s + l.Newell()).DotProduct(normal.Normalize())) / 2) { FaceNormal = normal.Normalize(); }
        public XYZ FaceNormal { get; }
        public XYZ Origin => Loops[0].First().GetEndPoint(0);
        internal override Face Moved(Transform t) => new PlanarFace(t.OfVector(FaceNormal), Loops.Select(l => CurveLoop.CreateViaTransform(l, t)).ToList());

        // Where the line origin + t * direction meets the face, or NaN.
        internal double Hit(XYZ origin, XYZ direction)
        {
            double den = FaceNormal.DotProduct(direction);
            if (Math.Abs(den) < 1e-12) return double.NaN;
            double t = FaceNormal.DotProduct(Origin - origin) / den;
            XYZ q = origin + direction * t;
            XYZ u = (Math.Abs(FaceNormal.X) < 0.9 ? XYZ.BasisX : XYZ.BasisY).CrossProduct(FaceNormal).Normalize(), v = FaceNormal.CrossProduct(u);
            bool inside = false;
            foreach (var p in Loops.Select(l => l.Points()))
                for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                {
                    double yi = (p[i] - q).DotProduct(v), yj = (p[j] - q).DotProduct(v);
                    if (yi > 0 != yj > 0 && 0 < (p[i] - q).DotProduct(u) + ((p[j] - q).DotProduct(u) - (p[i] - q).DotProduct(u)) * yi / (yi - yj))
                        inside = !inside;
                }
            return inside ? t : double.NaN;
        }
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> items;
        internal FaceArray(IEnumerable<Face> faces) { items = faces.ToList(); }
        public int Size => items.Count;
        public IEnumerator<Face> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Solid : GeometryObject
    {
        internal Solid(IEnumerable<Face> faces, double volume) { Faces = new FaceArray(faces); Volume = volume; }
        public FaceArray Faces { get; }
        public double Volume { get; }
        internal override GeometryObject Transformed(Transform transform) => SolidUtils.CreateTransformed(this, transform);

        // World-axis extent of the faces' edges.
        internal (XYZ Min, XYZ Max) Box()
        {
            var p = Faces.SelectMany(f => f.Loops).SelectMany(l => l.Points()).ToList();
            if (p.Count == 0) return (XYZ.Zero, XYZ.Zero);
            return (new XYZ(p.Min(a => a.X), p.Min(a => a.Y), p.Min(a => a.Z)), new XYZ(p.Max(a => a.X), p.Max(a => a.Y), p.Max(a => a.Z)));
        }

        // As in Revit, the box is centred on its own transform's origin.
        public BoundingBoxXYZ GetBoundingBox()
        {
            var (lo, hi) = Box();
            XYZ c = (lo + hi) / 2;
            return new BoundingBoxXYZ { Transform = Transform.CreateTranslation(c), Min = lo - c, Max = hi - c };
        }

        // Inside when a ray crosses the planar faces an odd number of times.
        internal bool Contains(XYZ point)
        {
            XYZ ray = new XYZ(0.2718281, 0.3141592, 0.9092974).Normalize();
            return Faces.OfType<PlanarFace>().Select(f => f.Hit(point, ray)).Count(t => t > 1e-9) % 2 == 1;
        }

        // The parts of the curve (as tessellated) inside the solid; only planar faces are crossed.
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            // The options argument is ignored and only the inside parts are returned, which is
            // Revit's default mode. Revit can also return the outside parts, and its results are
            // pieces of the given curve, so an arc gives arcs there but straight chords here.
            var result = new SolidCurveIntersection();
            var pts = curve.Tessellate();
            for (int k = 0; k < pts.Count - 1; k++)
            {
                XYZ a = pts[k], d = pts[k + 1] - pts[k];
                var ts = Faces.OfType<PlanarFace>().Select(f => f.Hit(a, d)).Where(t => t > 0 && t < 1).Append(0).Append(1).OrderBy(t => t).ToList();
                double? open = null;
                for (int i = 0; i + 1 < ts.Count; i++)
                {
                    bool inside = ts[i + 1] - ts[i] > 1e-9 && Contains(a + d * ((ts[i] + ts[i + 1]) / 2));
                    if (inside) open ??= ts[i];
                    if ((!inside || i + 2 == ts.Count) && open is double s)
                    {
                        double e = inside ? ts[i + 1] : ts[i];
                        if ((e - s) * d.GetLength() >= Curve.ShortCurve) result.Segments.Add(Line.CreateBound(a + d * s, a + d * e));
                        open = null;
                    }
                }
            }
            return result;
        }
    }

    public class SolidCurveIntersectionOptions { }

    public class SolidCurveIntersection
    {
        internal readonly List<Curve> Segments = new();
        public int SegmentCount => Segments.Count;
        public Curve GetCurveSegment(int index) => Segments[index];
    }

    public static class SolidUtils
    {
        /// <summary>
        /// The clone reuses the original's Face objects, whereas Revit's Clone makes an independent
        /// copy of the solid.
        /// </summary>
        public static Solid Clone(Solid solid) => new(solid.Faces, solid.Volume);
        public static Solid CreateTransformed(Solid solid, Transform transform)
            => new(solid.Faces.Select(f => f.Moved(transform)), solid.Volume * Math.Abs(transform.Determinant));
    }

    public static class GeometryCreationUtilities
    {
        // Bottom and top faces from the profile, one side face per profile curve (planar for lines).
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (profileLoops.Count == 0 || profileLoops.Any(l => l.IsOpen()) || extrusionDist <= 0 || extrusionDir.IsZeroLength())
                throw new ArgumentException("The profile must be closed loops and the distance positive.");
            XYZ dir = extrusionDir.Normalize(), move = dir * extrusionDist;
            var outer = profileLoops.OrderByDescending(l => l.Newell().GetLength()).First();
            XYZ n = outer.Newell().Normalize();
            if (n.IsZeroLength()) throw new ArgumentException("The profile has no area.");
            if (n.DotProduct(dir) < 0) n = -n;
            if (Math.Abs(n.DotProduct(dir)) < 1e-9) throw new ArgumentException("The direction lies in the profile plane.");
            var loops = profileLoops.Select(l =>
            {
                var copy = CurveLoop.CreateViaCopy(l);
                if (copy.IsCounterclockwise(n) != (l == outer)) copy.Flip();
                return copy;
            }).ToList();
            var up = Transform.CreateTranslation(move);
            var faces = new List<Face>
            {
                new PlanarFace(-n, loops.Select(l => { var f = CurveLoop.CreateViaCopy(l); f.Flip(); return f; }).ToList()),
                new PlanarFace(n, loops.Select(l => CurveLoop.CreateViaTransform(l, up)).ToList()),
            };
            foreach (Curve c in loops.SelectMany(l => l))
            {
                Curve top = c.CreateTransformed(up);
                var side = new CurveLoop();
                foreach (var piece in new[] { c, Line.CreateBound(c.GetEndPoint(1), top.GetEndPoint(1)), top.CreateReversed(), Line.CreateBound(top.GetEndPoint(0), c.GetEndPoint(0)) })
                    side.Append(piece);
                // An arc's side becomes a plain Face whose area is arc length times height,
                // whereas Revit gives a CylindricalFace.
                faces.Add(c is Line line ? new PlanarFace(line.Direction.CrossProduct(dir), new List<CurveLoop> { side }) : new Face(new[] { side }, c.Length * extrusionDist));
            }
            double area = faces[0].Area;
            return new Solid(faces, area * extrusionDist * n.DotProduct(dir));
        }
    }

    public enum BooleanOperationsType { Union, Difference, Intersect }

    public static class BooleanOperationsUtils
    {
        // Plain: Union keeps both face sets, Difference the first's, Intersect gives the box
        // overlap; volumes are corrected by the bounding-box overlap (exact for boxes).
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            var (a0, a1) = solid0.Box();
            var (b0, b1) = solid1.Box();
            XYZ lo = new(Math.Max(a0.X, b0.X), Math.Max(a0.Y, b0.Y), Math.Max(a0.Z, b0.Z)), hi = new(Math.Min(a1.X, b1.X), Math.Min(a1.Y, b1.Y), Math.Min(a1.Z, b1.Z));
            XYZ size = hi - lo;
            double overlap = Math.Min(Math.Min(solid0.Volume, solid1.Volume), Math.Max(0, size.X) * Math.Max(0, size.Y) * Math.Max(0, size.Z));
            if (booleanType == BooleanOperationsType.Union) return new Solid(solid0.Faces.Concat(solid1.Faces), solid0.Volume + solid1.Volume - overlap);
            if (booleanType == BooleanOperationsType.Difference) return new Solid(solid0.Faces, solid0.Volume - overlap);
            if (overlap <= 0 || size.X < Curve.ShortCurve || size.Y < Curve.ShortCurve || size.Z <= 0) return new Solid(Array.Empty<Face>(), 0);
            var box = new CurveLoop();
            var corners = new[] { lo, new XYZ(hi.X, lo.Y, lo.Z), new XYZ(hi.X, hi.Y, lo.Z), new XYZ(lo.X, hi.Y, lo.Z) };
            for (int i = 0; i < 4; i++) box.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
            var cut = GeometryCreationUtilities.CreateExtrusionGeometry(new[] { box }, XYZ.BasisZ, size.Z);
            return new Solid(cut.Faces, overlap);
        }
    }
}
