// Stand-in for the Revit API (RevitAPI.dll): only what ZensaRen calls.
// Curves (Line, Arc), PolyLine and the curve collections.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public abstract class GeometryObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
        internal virtual GeometryObject Transformed(Transform transform) => this;
        internal GeometryObject CopyTransformed(Transform transform)
        {
            var copy = Transformed(transform);
            copy.GraphicsStyleId = GraphicsStyleId;
            return copy;
        }
    }

    public abstract class Curve : GeometryObject
    {
        internal const double ShortCurve = 0.00256, VertexTolerance = 0.0005;
        public bool IsBound { get; private set; } = true;
        public void MakeUnbound() => IsBound = false;
        internal abstract double Start { get; }
        internal abstract double End { get; }
        internal abstract XYZ At(double parameter);
        internal abstract Curve Moved(Transform transform);
        internal abstract Curve Offset(double distance, XYZ normal);
        public abstract double Length { get; }
        public abstract IList<XYZ> Tessellate();
        public abstract Curve CreateReversed();
        /// <summary>
        /// The index is not checked here, so any value but 0 gives the end point, whereas Revit
        /// throws ArgumentOutOfRangeException for an index other than 0 or 1.
        /// </summary>
        public XYZ GetEndPoint(int index) => IsBound ? At(index == 0 ? Start : End) : throw new InvalidOperationException("The curve is unbound.");
        public XYZ Evaluate(double parameter, bool normalized) => At(normalized ? Start + parameter * (End - Start) : parameter);
        public Curve CreateTransformed(Transform transform) { var c = Moved(transform); if (!IsBound) c.MakeUnbound(); return c; }
        internal override GeometryObject Transformed(Transform transform) => CreateTransformed(transform);
    }

    public class Line : Curve
    {
        private readonly XYZ end0, end1;
        private Line(XYZ a, XYZ b) { end0 = a; end1 = b; }
        /// <summary>
        /// A line that is too short throws System.ArgumentException here, whereas Revit throws its
        /// own ArgumentsInconsistentException, so a catch written for the Revit exception type will
        /// not see this one.
        /// </summary>
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => endpoint1.DistanceTo(endpoint2) < ShortCurve
            ? throw new ArgumentException("Curve length is too small for Revit's tolerance.") : new Line(endpoint1, endpoint2);
        public XYZ Origin => end0;
        public XYZ Direction => (end1 - end0).Normalize();
        public override double Length => IsBound ? end0.DistanceTo(end1) : double.PositiveInfinity;
        internal override double Start => 0;
        internal override double End => end0.DistanceTo(end1);
        internal override XYZ At(double parameter) => end0 + Direction * parameter;
        public override IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
        public override Curve CreateReversed() => new Line(end1, end0);
        internal override Curve Moved(Transform t) => new Line(t.OfPoint(end0), t.OfPoint(end1));
        internal override Curve Offset(double distance, XYZ normal)
        {
            XYZ shift = Direction.CrossProduct(normal).Normalize() * distance;
            return CreateBound(end0 + shift, end1 + shift);
        }
    }

    public class Arc : Curve
    {
        private readonly double a0, a1;
        private Arc(XYZ center, double radius, XYZ x, XYZ y, double start, double end)
        { Center = center; Radius = radius; XDirection = x; YDirection = y; a0 = start; a1 = end; }
        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);
        internal override double Start => a0;
        internal override double End => IsBound ? a1 : a0 + 2 * Math.PI;
        public override double Length => Radius * (End - Start);
        internal override XYZ At(double angle) => Center + XDirection * (Radius * Math.Cos(angle)) + YDirection * (Radius * Math.Sin(angle));

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            // Bad radius, angles or axes throw System.ArgumentException, whereas Revit throws
            // exceptions from the Autodesk.Revit.Exceptions namespace.
            if (radius <= 0 || endAngle - startAngle < 1e-9 || endAngle - startAngle > 2 * Math.PI + 1e-9 || Math.Abs(xAxis.Normalize().DotProduct(yAxis.Normalize())) > 1e-9)
                throw new ArgumentException("Invalid arc radius, angles or axes.");
            return new Arc(center, radius, xAxis.Normalize(), yAxis.Normalize(), startAngle, endAngle);
        }

        // The arc runs from end0 to end1 through pointOnArc, counter-clockwise about its Normal.
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ u = end1 - end0, v = pointOnArc - end0, w = u.CrossProduct(v);
            if (u.GetLength() < ShortCurve || v.GetLength() < ShortCurve || (pointOnArc - end1).GetLength() < ShortCurve || w.GetLength() < 1e-9 * u.GetLength() * v.GetLength())
                throw new ArgumentException("The points are too close or collinear.");
            XYZ center = end0 + (v.CrossProduct(w) * u.DotProduct(u) + w.CrossProduct(u) * v.DotProduct(v)) / (2 * w.DotProduct(w));
            double r = center.DistanceTo(end0);
            XYZ x = (end0 - center).Normalize(), n = w.Normalize();
            double Angle(XYZ p, XYZ y) { double a = Math.Atan2((p - center).DotProduct(y), (p - center).DotProduct(x)); return a < 0 ? a + 2 * Math.PI : a; }
            if (Angle(pointOnArc, n.CrossProduct(x)) > Angle(end1, n.CrossProduct(x))) n = -n;
            XYZ yAxis = n.CrossProduct(x);
            return new Arc(center, r, x, yAxis, 0, Angle(end1, yAxis));
        }

        private int Pieces => Math.Max(2, (int)Math.Ceiling((End - Start) / (Math.PI / 36)));
        public override IList<XYZ> Tessellate() => Enumerable.Range(0, Pieces + 1).Select(i => At(Start + (End - Start) * i / Pieces)).ToList();
        // Twice the area between the tessellation's chords and the arc, as a vector along Normal.
        internal XYZ ChordExcess() { double d = (End - Start) / Pieces; return Normal * (Radius * Radius * Pieces * (d - Math.Sin(d))); }
        public override Curve CreateReversed() => new Arc(Center, Radius, XDirection, -YDirection, -End, -Start);
        internal override Curve Moved(Transform t)
        {
            XYZ x = t.OfVector(XDirection);
            return new Arc(t.OfPoint(Center), Radius * x.GetLength(), x.Normalize(), t.OfVector(YDirection).Normalize(), a0, a1);
        }
        internal override Curve Offset(double distance, XYZ normal)
        {
            double r = Radius + (Normal.DotProduct(normal) >= 0 ? distance : -distance);
            return r < ShortCurve ? throw new ArgumentException("The offset collapses the arc.") : new Arc(Center, r, XDirection, YDirection, a0, a1);
        }
    }

    public class PolyLine : GeometryObject
    {
        private readonly List<XYZ> points;
        private PolyLine(IEnumerable<XYZ> coordinates) { points = coordinates.ToList(); }
        public static PolyLine Create(IList<XYZ> coordinates) => coordinates.Count < 2 ? throw new ArgumentException("A polyline needs two points.") : new PolyLine(coordinates);
        public IList<XYZ> GetCoordinates() => points.ToList();
        internal override GeometryObject Transformed(Transform t) => new PolyLine(points.Select(t.OfPoint));
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new();
        public void Append(Curve curve)
        {
            // A curve that does not start where the loop ends throws System.ArgumentException
            // here, whereas Revit throws Autodesk.Revit.Exceptions.ArgumentException for the same
            // case.
            if (curves.Count > 0 && curves[^1].GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) > Curve.VertexTolerance)
                throw new ArgumentException("The curve is not contiguous with the loop.");
            curves.Add(curve);
        }
        public bool IsOpen() => curves.Count == 0 || curves[^1].GetEndPoint(1).DistanceTo(curves[0].GetEndPoint(0)) > Curve.VertexTolerance;
        public bool IsCounterclockwise(XYZ normal) => Newell().DotProduct(normal) > 0;
        public void Flip()
        {
            var reversed = curves.Select(c => c.CreateReversed()).Reverse().ToList();
            curves.Clear();
            curves.AddRange(reversed);
        }
        public static CurveLoop CreateViaCopy(CurveLoop original) => Of(original);
        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform) => Of(loop.Select(c => c.CreateTransformed(transform)));
        public static CurveLoop CreateViaThicken(Curve pathCurve, double thickness, XYZ normal)
        {
            if (thickness < Curve.ShortCurve) throw new ArgumentException("The thickness is too small.");
            Curve a = pathCurve.Offset(thickness / 2, normal), b = pathCurve.Offset(-thickness / 2, normal).CreateReversed();
            return Of(new[] { a, Line.CreateBound(a.GetEndPoint(1), b.GetEndPoint(0)), b, Line.CreateBound(b.GetEndPoint(1), a.GetEndPoint(0)) });
        }

        // Each curve moves along tangent x normal; neighbouring lines meet at their new corner,
        // other joints that open up are bridged by a line.
        public static CurveLoop CreateViaOffset(CurveLoop original, double offsetDist, XYZ normal)
        {
            if (original.IsOpen()) throw new ArgumentException("The loop is open.");
            var moved = original.Select(c => c.Offset(offsetDist, normal)).ToList();
            int n = moved.Count;
            var from = moved.Select(c => c.GetEndPoint(0)).ToArray();
            var to = moved.Select(c => c.GetEndPoint(1)).ToArray();
            for (int i = 0; i < n; i++)
            {
                if (moved[i] is not Line p || moved[(i + 1) % n] is not Line q) continue;
                XYZ cross = p.Direction.CrossProduct(q.Direction);
                if (cross.GetLength() < 1e-9) continue;
                double s = (q.Origin - p.Origin).CrossProduct(q.Direction).DotProduct(cross) / cross.DotProduct(cross);
                to[i] = from[(i + 1) % n] = p.Origin + p.Direction * s;
            }
            var result = new CurveLoop();
            for (int i = 0; i < n; i++)
            {
                result.curves.Add(moved[i] is Line ? Line.CreateBound(from[i], to[i]) : moved[i]);
                XYZ next = from[(i + 1) % n];
                if (result.curves[^1].GetEndPoint(1).DistanceTo(next) > Curve.VertexTolerance)
                    result.curves.Add(Line.CreateBound(result.curves[^1].GetEndPoint(1), next));
            }
            return result;
        }

        private static CurveLoop Of(IEnumerable<Curve> items) { var loop = new CurveLoop(); loop.curves.AddRange(items); return loop; }
        // Vertices in order, each curve's tessellation without its last point.
        internal List<XYZ> Points() => curves.SelectMany(c => c.Tessellate().SkipLast(1)).ToList();
        // Twice the loop's vector area (arcs counted exactly): the normal about which the loop runs counter-clockwise.
        internal XYZ Newell()
        {
            var p = Points();
            return Enumerable.Range(0, p.Count).Aggregate(XYZ.Zero, (s, i) => s + p[i].CrossProduct(p[(i + 1) % p.Count]))
                + curves.OfType<Arc>().Aggregate(XYZ.Zero, (s, a) => s + a.ChordExcess());
        }
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> items = new();
        public void Append(Curve curve) => items.Add(curve);
        public IEnumerator<Curve> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArrArray : IEnumerable<CurveArray>
    {
        private readonly List<CurveArray> items = new();
        public void Append(CurveArray curveArray) => items.Add(curveArray);
        public int Size => items.Count;
        public IEnumerator<CurveArray> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
