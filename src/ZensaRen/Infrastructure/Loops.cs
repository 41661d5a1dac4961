using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZensaRen.Infrastructure;

public static class Loops {
    // Default joining tolerance: 1 cm, in feet.
    public const double JoinTol = 0.03280839895013123;
    private const double MinSegment = 0.003;
    /// <summary>Chains curves (in the XY plane) whose endpoints coincide within JoinTol into closed loops.</summary>
    public static List<List<Curve>> Build(IEnumerable<Curve> curves, out int open)
        => Build(curves, JoinTol, out open, out _);

    public static List<List<Curve>> Build(IEnumerable<Curve> curves, double joinTol, out int open, out List<Curve> leftover) {
        leftover = new List<Curve>();
        var rest = new List<Curve>();
        var loops = new List<List<Curve>>();
        foreach (Curve geometryObject in curves) {
            if (geometryObject == null) continue;
            // Unbound curves and bound curves whose ends coincide are whole loops and never enter
            // the chaining.
            if (!geometryObject.IsBound || geometryObject.GetEndPoint(0).DistanceTo(geometryObject.GetEndPoint(1)) < 1e-9) {
                // A closed curve (circle / ellipse) stays a loop on its own; a degenerate one shorter than `joinTol` is dropped.
                if (!geometryObject.IsBound || geometryObject.Length >= joinTol) loops.Add(new List<Curve> { geometryObject });
                continue;
            }
            // Near-zero curves are dropped without being counted as open.
            if (geometryObject.Length < 1e-6) continue;
            rest.Add(geometryObject);
        }
        open = 0;
        while (rest.Count > 0) {
            var chain = new List<Curve> { rest[0] };
            rest.RemoveAt(0);
            // Ends are matched in the XY plane only; Z is ignored.
            var start = Flat(chain[0].GetEndPoint(0));
            bool closed = false;
            // The chain grows only at its tip, never before its first curve.
            while (true) {
                var tip = Flat(chain[chain.Count - 1].GetEndPoint(1));
                // A single curve never closes itself here; closed single curves were handled
                // above.
                if (chain.Count > 1 && tip.DistanceTo(start) < joinTol) {
                    closed = true;
                    break;
                }
                var bestIndex = -1;
                var flipped = false;
                // Only ends strictly closer than joinTol qualify, and the nearest one wins.
                var best = joinTol;
                for (var i = 0; i < rest.Count; i++) {
                    var d0 = Flat(rest[i].GetEndPoint(0)).DistanceTo(tip);
                    var d1 = Flat(rest[i].GetEndPoint(1)).DistanceTo(tip);
                    if (d0 < best) { best = d0; bestIndex = i; flipped = false; }
                    if (d1 < best) { best = d1; bestIndex = i; flipped = true; }
                }
                if (bestIndex < 0) break;
                // A candidate matched by its far end is reversed, so the chain always runs head to
                // tail.
                chain.Add(flipped ? rest[bestIndex].CreateReversed() : rest[bestIndex]);
                rest.RemoveAt(bestIndex);
            }
            if (closed) loops.Add(chain);
            else {
                // open counts curves, not chains.
                open += chain.Count;
                // Keep the dead-ended curves so a caller can still account for them.
                leftover.AddRange(chain);
            }
        }
        return loops;
    }
    /// <summary>
    /// Replaces runs of three or more short Line segments (each shorter than 2 m, every corner turning the same way
    /// by less than 20 deg) by the arc through the run's start, middle and end junction, when every junction of the
    /// run lies within 5 mm of that arc. The loop is first rotated to start at a long edge or a sharp (&gt; 25 deg) corner.
    /// Returns the loop untouched when it has fewer than four edges or contains curves other than lines and arcs.
    /// </summary>
    public static List<Curve> FitArcs(List<Curve> loop) {
        if (loop.Count < 4 || loop.Any(k => !(k is Line) && !(k is Arc))) return loop;
        // 2 m, 20 deg and 25 deg.
        const double maxSegment = 6.561679790026246;
        const double maxBend = 0.3490658503988659;
        const double maxCorner = 0.4363323129985824;
        bool IsShortLine(int k) => loop[k] is Line && loop[k].Length < maxSegment;
        double TurnAngle(int k) {
            var next = loop[(k + 1) % loop.Count];
            var a = Flat(loop[k].GetEndPoint(1) - loop[k].GetEndPoint(0));
            var b = Flat(next.GetEndPoint(1) - next.GetEndPoint(0));
            if (a.GetLength() < 1e-9 || b.GetLength() < 1e-9) return 0;
            return Math.Atan2(a.CrossProduct(b).Z, a.DotProduct(b));
        }
        // Rotate the loop so a faceted run is not cut at the list's seam. FirstOrDefault gives 0
        // when every edge is a short, gently turning line, as on a fully faceted circle.
        var startIndex = Enumerable.Range(0, loop.Count).FirstOrDefault(k => !IsShortLine(k) || Math.Abs(TurnAngle((k + loop.Count - 1) % loop.Count)) > maxCorner);
        var curves = Enumerable.Range(0, loop.Count).Select(k => loop[(startIndex + k) % loop.Count]).ToList();
        var out_ = new List<Curve>();
        var i = 0;
        while (i < curves.Count) {
            var first = i;
            if (curves[i] is Line && curves[i].Length < maxSegment) {
                var sign = 0.0;
                while (first + 1 < curves.Count && curves[first + 1] is Line && curves[first + 1].Length < maxSegment) {
                    var a = Flat(curves[first].GetEndPoint(1) - curves[first].GetEndPoint(0));
                    var b = Flat(curves[first + 1].GetEndPoint(1) - curves[first + 1].GetEndPoint(0));
                    var turn = Math.Atan2(a.CrossProduct(b).Z, a.DotProduct(b));
                    // A turn near zero (collinear edges) or above 20 deg ends the run.
                    if (Math.Abs(turn) < 1e-4 || Math.Abs(turn) > maxBend) break;
                    // A change of turning direction ends the run, so S-shaped runs are never
                    // fitted by one arc.
                    if (sign != 0.0 && Math.Sign(turn) != sign) break;
                    sign = Math.Sign(turn);
                    first++;
                }
                // first - i >= 2 means the run has at least three segments.
                if (first - i >= 2) {
                    var start = curves[i].GetEndPoint(0);
                    var end = curves[first].GetEndPoint(1);
                    // The end of the run's middle segment. Example: a run over curves 0 to 3 takes
                    // the end of curves[1].
                    var mid = curves[(i + first) / 2].GetEndPoint(1);
                    Arc arc = null;
                    try { arc = Arc.Create(start, end, mid); }
                    catch { /* collinear run - keep the polyline */ }
                    // Every junction of the run, its end included, must lie within 0.0164 ft (5
                    // mm) of the arc. The run's start lies on the arc by construction.
                    if (arc != null && Enumerable.Range(i, first - i + 1).All(k => Math.Abs(Flat(curves[k].GetEndPoint(1)).DistanceTo(Flat(arc.Center)) - arc.Radius) < 0.016404199475065617)) {
                        out_.Add(arc);
                        i = first + 1;
                        continue;
                    }
                }
            }
            out_.Add(curves[i]);
            i++;
        }
        return out_;
    }
    /// <summary>
    /// Splits a closed loop at its sharp corners (&gt; 45 deg turn) into runs and returns the two longest runs as
    /// rails: <paramref name="r1"/> the longest, <paramref name="r2"/> the next one. False (r1/r2 null) when there
    /// are fewer than two runs, or when the second is shorter than half the first or than 1 m.
    /// </summary>
    public static bool Rails(List<Curve> loop, out List<XYZ> r1, out List<XYZ> r2) {
        r1 = r2 = null;
        if (loop.Count < 3) return false;
        List<XYZ> Tess(Curve k) => k.Tessellate().Select(Flat).ToList();
        var n = loop.Count;
        double Turn(int k) {
            var before = Tess(loop[k]);
            var after = Tess(loop[(k + 1) % n]);
            // The direction at a joint comes from the last and first tessellation chords, so arcs
            // compare by their end tangents.
            var d = before[before.Count - 1] - before[before.Count - 2];
            var e = after[1] - after[0];
            if (d.GetLength() < 1e-9 || e.GetLength() < 1e-9) return 0;
            return Math.Abs(Math.Atan2(d.CrossProduct(e).Z, d.DotProduct(e)));
        }
        // Start right after a sharp corner so no run is cut at the loop's seam.
        var start = Enumerable.Range(0, n).FirstOrDefault(k => Turn((k + n - 1) % n) > Math.PI / 4);
        var runs = new List<List<XYZ>>();
        var current = new List<XYZ>();
        for (var i = 0; i < n; i++) {
            var index = (start + i) % n;
            var pts = Tess(loop[index]);
            // Skip the first point of the following curve because it repeats the shared joint.
            current.AddRange(current.Count == 0 ? pts : pts.Skip(1));
            if (Turn(index) > Math.PI / 4) {
                runs.Add(current);
                current = new List<XYZ>();
            }
        }
        // A run with no sharp corner at its end, for instance when the loop has none.
        if (current.Count > 0) runs.Add(current);

        var rails = runs
            .Where(k => k.Count >= 2)
            .OrderByDescending(Length)
            .Take(2)
            .ToList();
        // 3.2808 ft is 1 m.
        if (rails.Count < 2 || Length(rails[1]) < 0.5 * Length(rails[0]) || Length(rails[1]) < 3.280839895013123) return false;
        r1 = rails[0];
        r2 = rails[1];
        return true;
    }
    /// <summary>
    /// Needs at least one point: an empty list makes Enumerable.Range get a count of -1 and throw.
    /// A single point gives 0.
    /// </summary>
    public static double Length(List<XYZ> c) => Enumerable.Range(1, c.Count - 1).Sum(k => c[k].DistanceTo(c[k - 1]));
    public static XYZ Nearest(XYZ p, List<XYZ> rail) {
        var best = rail[0];
        var bestLength = double.MaxValue;
        for (var i = 1; i < rail.Count; i++) {
            var a = rail[i - 1];
            var d = rail[i] - a;
            var L2 = d.DotProduct(d);
            // Projection parameter clamped to the segment. A degenerate segment uses its start
            // point, and a one-point rail returns rail[0].
            var t = L2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (p - a).DotProduct(d) / L2));
            var q = a + d * t;
            var length = q.DistanceTo(p);
            if (length < bestLength) { bestLength = length; best = q; }
        }
        return best;
    }
    /// <summary>
    /// Samples <paramref name="rail"/> at regular arc-length intervals (every <paramref name="step"/> ft), always
    /// keeping both endpoints. Returns the sampled points in order.</summary>
    public static List<XYZ> Sample(List<XYZ> rail, double step) {
        var points = new List<XYZ> { rail[0] };
        double walked = 0;
        for (var i = 1; i < rail.Count; i++) {
            var a = rail[i - 1];
            var b = rail[i];
            double L = a.DistanceTo(b);
            // Zero-length segments are skipped and leave walked unchanged.
            if (L < 1e-9) continue;
            var d = step - walked;
            while (d <= L) { points.Add(a + (b - a) * (d / L)); d += step; }
            // walked is the distance from the last sample to the segment end, carried into the
            // next segment. Example: step 1 over segments 2.5 and 1 samples at 1, 2 and 3 along
            // the rail, then adds the end at 3.5.
            walked = L - (d - step);
        }
        if (points[points.Count - 1].DistanceTo(rail[rail.Count - 1]) > 1e-6) points.Add(rail[rail.Count - 1]);
        return points;
    }
    /// <summary>Orthogonalises a loop: corners joined by an edge within 0.5 deg of horizontal (vertical) share their
    /// averaged Y (X), and diagonal edges within 0.5 deg of 45 deg are turned onto it, sliding their ends along the
    /// neighbouring edges where that stays close, else rotating about their midpoint.
    /// Returns <paramref name="loop"/> unchanged when it has fewer than three edges, contains curves that cannot be
    /// rebuilt, when nothing needed fixing or when rebuilding fails. <paramref name="fixedEdges"/> counts the corrected edges.</summary>
    public static List<Curve> Straighten(List<Curve> loop, out int fixedEdges, bool extended = false) {
        fixedEdges = 0;
        var walk = 0;
        extended = true;
        if (loop.Any(k => !(k is Line) && !(k is Arc))) {
            // Other curves become chains of Lines along their tessellation, skipping chords of 3 mm or less.
            const double splineChord = 0.003;
            var walls = new List<Curve>();
            foreach (var k in loop) {
                if (k is Line || k is Arc) { walls.Add(k); continue; }
                var t = k.Tessellate();
                var prev = t[0];
                for (var i = 1; i < t.Count; i++) {
                    var last = i == t.Count - 1;
                    if (prev.DistanceTo(t[i]) <= splineChord && !last) continue;
                    if (prev.DistanceTo(t[i]) > splineChord) walls.Add(Line.CreateBound(prev, t[i]));
                    prev = t[i];
                }
            }
            if (walls.Count >= 3) loop = walls;
        }
        if (loop.Count < 3 || loop.Any(k => !(k is Line) && (!extended || !(k is Arc) || !k.IsBound))) {
            if (TestHooks.Active) TestHooks.Log(Localization.UiStrings.FO(), Localization.UiStrings.fL() + loop.Count.ToString() + Localization.UiStrings.fl() + string.Join(Localization.UiStrings.fM(), loop.Select(k => k.GetType().Name).Distinct()));
            return loop;
        }
        var vertices = new List<XYZ>();
        for (var k = 0; k < loop.Count; k++) {
            var before = loop[k];
            var after = loop[(k + 1) % loop.Count];
            XYZ best = null;
            var bestLength = double.MaxValue;
            foreach (var a in new[] { before.GetEndPoint(0), before.GetEndPoint(1) })
            foreach (var b in new[] { after.GetEndPoint(0), after.GetEndPoint(1) }) {
                var distance = a.DistanceTo(b);
                if (distance < bestLength) { bestLength = distance; best = a; }
            }
            vertices.Add(best);
        }
        var n = vertices.Count;
        // Vertex k is the corner between loop[k] and loop[k + 1], so the edge from vertex k to
        // vertex k + 1 is the curve loop[k + 1]. That is why every edge test and rebuild below
        // reads loop[(k + 1) % n].
        bool IsNextLine(int k) => loop[(k + 1) % n] is Line;
        // 0.5 degree.
        var tan = Math.Tan(0.008726646259971648);
        // 20 mm with extended, else 10 mm, converted at 304.8 mm per foot.
        var minShift = (extended ? 20 : 10) / 304.8;
        var xParent = Enumerable.Range(0, n).ToArray();
        var yParent = Enumerable.Range(0, n).ToArray();
        Func<int[], int, int> findRoot = null;
        // Union-find root lookup with path compression: each visited entry is repointed to its
        // root. Corners joined through nearly horizontal edges share a set in yParent, and through
        // nearly vertical edges in xParent; every set later gets one averaged coordinate.
        findRoot = (p, k) => p[k] != k ? (p[k] = findRoot(p, p[k])) : k;
        for (var k = 0; k < n; k++) {
            var a = (k + 1) % n;
            if (!IsNextLine(k)) continue;
            var dx = Math.Abs(vertices[a].X - vertices[k].X);
            var dy = Math.Abs(vertices[a].Y - vertices[k].Y);
            // The edge is within 0.5 deg of horizontal when dy <= dx·tan. Example: a 5 ft edge may
            // rise up to 5 × 0.00873 = 0.0436 ft. Exactly level edges are still joined so their
            // corners join the average, but they are not counted as fixed.
            if (dy <= dx * tan) { if (dy > 1e-9) fixedEdges++; yParent[findRoot(yParent, k)] = findRoot(yParent, a); }
            else if (dx <= dy * tan) { if (dx > 1e-9) fixedEdges++; xParent[findRoot(xParent, k)] = findRoot(xParent, a); }
        }
        // A corner that is not on the next curve's ends forces a rebuild; it is not counted in the result.
        for (var k = 0; k < n; k++) {
            var curve = loop[(k + 1) % n];
            if (Math.Min(curve.GetEndPoint(0).DistanceTo(vertices[k]), curve.GetEndPoint(1).DistanceTo(vertices[k])) > 1e-6) { fixedEdges++; walk++; }
        }
        // Deviation of an edge from the nearest diagonal (odd multiple of 45 degree); MaxValue near an axis.
        double DiagonalError(XYZ a, XYZ b) {
            var angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
            var snapped = Math.Round(angle / (Math.PI / 4)) * (Math.PI / 4);
            // Only odd multiples of 45 deg are diagonals. An edge snapping to 0, 90 or 180 deg
            // returns MaxValue, so axis-parallel edges are never rotated here.
            if (Math.Abs(Math.Round(snapped / (Math.PI / 4))) % 2 != 1) return double.MaxValue;
            return Math.Abs(angle - snapped);
        }
        for (var k = 0; k < n; k++) {
            var error = IsNextLine(k) ? DiagonalError(vertices[k], vertices[(k + 1) % n]) : double.MaxValue;
            if (extended && error > 1e-12 && error < 0.008726646259971648) fixedEdges++;
        }
        if (TestHooks.Active) TestHooks.Log(Localization.UiStrings.FO(), Localization.UiStrings.fm() + n.ToString() + Localization.UiStrings.fN() + fixedEdges.ToString());
        if (fixedEdges == 0) return loop;
        var xMeans = Enumerable.Range(0, n).GroupBy(k => findRoot(xParent, k)).ToDictionary(g => g.Key, g => g.Average(i => vertices[i].X));
        var yMeans = Enumerable.Range(0, n).GroupBy(k => findRoot(yParent, k)).ToDictionary(g => g.Key, g => g.Average(i => vertices[i].Y));
        // A corner not joined to any other is its own root, so it keeps its own X or Y.
        vertices = Enumerable.Range(0, n).Select(k => new XYZ(xMeans[findRoot(xParent, k)], yMeans[findRoot(yParent, k)], vertices[k].Z)).ToList();
        for (var k = 0; k < n; k++) {
            var a = (k + 1) % n;
            var p = (k + n - 1) % n;
            var u = (a + 1) % n;
            var p0 = vertices[k];
            var p1 = vertices[a];
            if (!IsNextLine(k)) continue;
            var error = DiagonalError(p0, p1);
            if (extended && error > 1e-12 && error < 0.008726646259971648) {
                var target = Math.Round(Math.Atan2(p1.Y - p0.Y, p1.X - p0.X) / (Math.PI / 4)) * (Math.PI / 4);
                var center = (p0 + p1) / 2;
                var axis = new XYZ(Math.Cos(target), Math.Sin(target), 0);
                // Where the snapped diagonal through the edge midpoint meets the previous edge's
                // line. Sliding the corner there keeps that neighbour straight.
                var back = Intersect(center, axis, vertices[p], p0 - vertices[p]);
                // Same meeting point with the following edge's line.
                var forward = Intersect(center, axis, p1, vertices[u] - p1);
                // Ends may slide by the larger of minShift and the offset a 0.5 deg tilt makes
                // over the edge. Example: a 10 ft edge gives 10 × 0.00873 = 0.087 ft, about 27 mm,
                // which beats the 20 mm floor.
                var reach = Math.Max(minShift, p0.DistanceTo(p1) * tan);
                if (back != null && forward != null && back.DistanceTo(p0) < reach && forward.DistanceTo(p1) < reach) {
                    vertices[k] = new XYZ(back.X, back.Y, p0.Z);
                    vertices[a] = new XYZ(forward.X, forward.Y, p1.Z);
                } else {
                    var half = p0.DistanceTo(p1) / 2;
                    // Orient the axis along p0→p1 so the rotated edge keeps its direction and p0
                    // stays at the start.
                    if ((p1 - p0).DotProduct(axis) < 0) axis = -axis;
                    vertices[k] = new XYZ(center.X - axis.X * half, center.Y - axis.Y * half, p0.Z);
                    vertices[a] = new XYZ(center.X + axis.X * half, center.Y + axis.Y * half, p1.Z);
                }
            }
        }
        var output = new List<Curve>();
        try {
            for (var k = 0; k < n; k++) {
                var curve = loop[(k + 1) % n];
                // Arcs are rebuilt through their old midpoint so their bulge is kept. If any
                // rebuild throws, the catch returns the input loop with zero fixed edges.
                output.Add(!(curve is Arc) ? Line.CreateBound(vertices[k], vertices[(k + 1) % n]) : Arc.Create(vertices[k], vertices[(k + 1) % n], curve.Evaluate(0.5, true)));
            }
        } catch (Exception ex) {
            if (TestHooks.Active) TestHooks.Log(Localization.UiStrings.FO(), Localization.UiStrings.fn() + ex.Message);
            fixedEdges = 0;
            return loop;
        }
        fixedEdges -= walk;
        return output;
    }
    // Intersection of the line through `point` along `direction` with the line through `linePoint` along `lineDirection`; null when parallel.
    private static XYZ Intersect(XYZ point, XYZ direction, XYZ linePoint, XYZ lineDirection) {
        var denominator = direction.X * lineDirection.Y - direction.Y * lineDirection.X;
        if (Math.Abs(denominator) < 1e-12) return null;
        var t = ((linePoint.X - point.X) * lineDirection.Y - (linePoint.Y - point.Y) * lineDirection.X) / denominator;
        return new XYZ(point.X + t * direction.X, point.Y + t * direction.Y, point.Z);
    }
    public static CurveLoop ToCurveLoop(List<Curve> loop, double z) {
        var output = new CurveLoop();
        // A single full circle is written as two half arcs meeting at the points on either side of
        // the centre along XDirection.
        if (loop.Count == 1 && loop[0] is Arc closedArc) {
            var c = At(closedArc.Center, z);
            var x = closedArc.XDirection;
            var y = closedArc.YDirection;
            var radius = closedArc.Radius;
            var p = c + x * radius;
            var n = c - x * radius;
            output.Append(Arc.Create(p, n, c + y * radius));
            output.Append(Arc.Create(n, p, c - y * radius));
            return output;
        }
        if (loop.Count == 1) { foreach (var line in LinesOf(loop[0], z)) output.Append(line); return output; }
        {
        var n = loop.Count;
        var vertices = new XYZ[n];
        for (var k = 0; k < n; k++) {
            // Each vertex is the midpoint of the previous curve's end and this curve's start. This
            // closes the small gaps left by joining, so neighbours share exact ends.
            var before = loop[(k + n - 1) % n].GetEndPoint(1);
            var after = loop[k].GetEndPoint(0);
            vertices[k] = At((before + after) / 2, z);
        }
        for (var k = 0; k < n; k++) {
            var a = vertices[k];
            var b = vertices[(k + 1) % n];
            if (a.DistanceTo(b) < MinSegment) continue;
            var curve = loop[k];
            if (curve is Line) output.Append(Line.CreateBound(a, b));
            else if (curve is Arc) output.Append(Arc.Create(a, b, At(curve.Evaluate(0.5, true), z)));
            else {
                var t = curve.Tessellate().Select(point => At(point, z)).ToList();
                // Tessellation ends are replaced by the shared vertices so the polyline meets its
                // neighbours.
                t[0] = a;
                t[t.Count - 1] = b;
                for (var i = 0; i < t.Count - 1; i++) if (t[i].DistanceTo(t[i + 1]) > MinSegment) output.Append(Line.CreateBound(t[i], t[i + 1]));
            }
        }
        }
        return output;
    }
    public static List<XYZ> Polygon(List<Curve> loop) {
        var polygon = new List<XYZ>();
        if (loop.Count == 1 && loop[0] is Arc circle) {
            // A full circle becomes 48 points, one every 7.5 deg.
            for (var i = 0; i < 48; i++) { var a = 2 * Math.PI * i / 48; polygon.Add(Flat(circle.Center + circle.XDirection * (circle.Radius * Math.Cos(a)) + circle.YDirection * (circle.Radius * Math.Sin(a)))); }
            return polygon;
        }
        foreach (var curve in loop) {
            var tessellation = curve.Tessellate();
            // The last tessellation point is skipped because it repeats the next curve's first. A
            // single curve keeps all of its points.
            for (var i = 0; i < tessellation.Count - (loop.Count == 1 ? 0 : 1); i++) polygon.Add(Flat(tessellation[i]));
        }
        return polygon;
    }
    public static List<Curve> Unique(IEnumerable<Curve> curves, double tol) {
        var output = new List<Curve>();
        var lines = new List<Line>();
        foreach (var curve in curves) {
            if (curve is Line line) {
                var a = Flat(line.GetEndPoint(0));
                var b = Flat(line.GetEndPoint(1));
                // Only Lines are deduplicated, in either direction, and the first one wins. Other
                // curves are always kept.
                if (lines.Any(k => { var c = Flat(k.GetEndPoint(0)); var d = Flat(k.GetEndPoint(1)); return a.DistanceTo(c) < tol && b.DistanceTo(d) < tol || a.DistanceTo(d) < tol && b.DistanceTo(c) < tol; })) continue;
                lines.Add(line);
            }
            output.Add(curve);
        }
        return output;
    }
    public static Func<List<Curve>, List<Curve>> Welder(IEnumerable<List<Curve>> loops, double tol) {
        var points = loops.SelectMany(k => k).Where(k => k.IsBound).SelectMany(k => new[] { k.GetEndPoint(0), k.GetEndPoint(1) }).ToList();
        var keysX = BuildValueMap(points.Select(k => k.X));
        var keysY = BuildValueMap(points.Select(k => k.Y));
        // Sorted distinct values are chained while each gap is at most tol, and every value in a
        // chain maps to the chain's mean. A chain can be wider than tol. Example: with tol 0.01,
        // the values 1.000, 1.006 and 1.012 all map to 1.006.
        Dictionary<double, double> BuildValueMap(IEnumerable<double> keys) { var dictionary = new Dictionary<double, double>(); var cluster = new List<double>(); Action flush = () => { var average = cluster.Average(); foreach (var k in cluster) dictionary[k] = average; cluster.Clear(); }; foreach (var k in keys.Distinct().OrderBy(x => x)) { if (cluster.Count > 0 && k - cluster[cluster.Count - 1] > tol) flush(); cluster.Add(k); } if (cluster.Count > 0) flush(); return dictionary; }
        XYZ MapPoint(XYZ k) { double x, y;
            // Exact key lookup: coordinates not among the input loops' endpoints keep their value.
            return new XYZ(keysX.TryGetValue(k.X, out x) ? x : k.X, keysY.TryGetValue(k.Y, out y) ? y : k.Y, k.Z); }
        return loop => {
            var curves = new List<Curve>();
            foreach (var curve in loop) {
                if (!curve.IsBound) { curves.Add(curve); continue; }
                var a = MapPoint(curve.GetEndPoint(0));
                var b = MapPoint(curve.GetEndPoint(1));
                // Curves that collapse below MinSegment after welding are dropped.
                if (a.DistanceTo(b) < MinSegment) continue;
                if (curve is Line) curves.Add(Line.CreateBound(a, b));
                else if (curve is Arc) curves.Add(Arc.Create(a, b, curve.Evaluate(0.5, true)));
                else curves.Add(curve);
            }
            return curves; }; }
    /// <summary>
    /// Shoelace formula, made positive so winding direction does not matter.
    /// </summary>
    public static double Area(List<XYZ> poly) { double sum = 0; for (var i = 0; i < poly.Count; i++) { var a = poly[i]; var b = poly[(i + 1) % poly.Count]; sum += a.X * b.Y - b.X * a.Y; } return Math.Abs(sum) / 2; }
    /// <summary>
    /// Even-odd ray cast towards +X; the polygon is closed implicitly.
    /// </summary>
    public static bool Contains(List<XYZ> poly, XYZ p) { var inside = false; int i = 0, j = poly.Count - 1; for (; i < poly.Count; j = i++) if (poly[i].Y > p.Y != poly[j].Y > p.Y && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside; return inside; }
    private static XYZ Interior(List<XYZ> poly) {
        if (poly.Count == 0) return XYZ.Zero;
        // The mean of the vertices is tried first. Failing that, a point 0.01 ft to either side of
        // an edge midpoint, and finally the first vertex.
        var centroid = new XYZ(poly.Average(k => k.X), poly.Average(k => k.Y), 0);
        if (Contains(poly, centroid)) return centroid;
        for (var i = 0; i < poly.Count; i++) {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Count];
            var mid = (a + b) / 2;
            var edge = b - a;
            if (edge.GetLength() < 1e-9) continue;
            var normal = new XYZ(-edge.Y, edge.X, 0).Normalize() * (0.01);
            if (Contains(poly, mid + normal)) return mid + normal;
            if (Contains(poly, mid - normal)) return mid - normal;
        }
        return poly[0];
    }

    /// <summary>Groups the loops of a face into boundaries with their holes: each loop's parent is the smallest larger
    /// loop that contains an interior point of it. Loops at an even nesting depth start a group; loops at an odd depth
    /// are added to their parent's group as holes.</summary>
    public static List<List<List<Curve>>> GroupWithHoles(List<List<Curve>> loops)
    {
        var polygons = loops.Select(Polygon).ToList();
        var areas = polygons.Select(Area).ToList();
        var interiors = polygons.Select(Interior).ToList();
        var parent = new int[loops.Count];
        for (var i = 0; i < loops.Count; i++) {
            parent[i] = -1;
            var best = double.MaxValue;
            for (var j = 0; j < loops.Count; j++) {
                if (i == j) continue;
                // A parent must have strictly larger area, so equal-area loops never nest in each
                // other.
                if (areas[j] <= areas[i] || areas[j] >= best) continue;
                if (!Contains(polygons[j], interiors[i])) continue;
                parent[i] = j;
                best = areas[j];
            }
        }
        Func<int, int> depth = k => { var d = 0; k = parent[k]; while (k >= 0) { d++; k = parent[k]; } return d; };
        var output = new List<List<List<Curve>>>();
        var byOuter = new Dictionary<int, List<List<Curve>>>();
        // Even depth means an outer boundary; an island inside a hole starts its own group.
        for (var i = 0; i < loops.Count; i++) if (depth(i) % 2 == 0) {
            var group = new List<List<Curve>> { loops[i] };
            output.Add(group);
            byOuter[i] = group;
        }
        for (var i = 0; i < loops.Count; i++) if (depth(i) % 2 == 1 && byOuter.TryGetValue(parent[i], out var group)) group.Add(loops[i]);
        return output;
    }
    /// <summary>
    /// A loop of lines whose corners (after dropping collinear ones) form a rectangle: returns its centre, the
    /// longer and shorter side lengths and the direction of the longer side, in (-90, 90] degrees.
    /// </summary>
    public static bool TryRectangle(List<Curve> loop, out XYZ center, out double length, out double width, out double angle) {
        center = null;
        length = width = angle = 0;
        if (loop.Any(k => !(k is Line))) return false;
        var corners = loop.Select(k => Flat(k.GetEndPoint(0))).ToList();
        bool reduced;
        do {
            reduced = false;
            for (var k = 0; k < corners.Count; k++) {
                var a = corners[(k + corners.Count - 1) % corners.Count];
                var b = corners[k];
                var c = corners[(k + 1) % corners.Count];
                var u = b - a;
                var v = c - b;
                // A corner with a zero-length neighbour edge, or whose turn has a sine below
                // 0.001, is removed. The scan then restarts; it stops at three corners.
                if (u.GetLength() < 1e-6 || v.GetLength() < 1e-6 || Math.Abs(u.CrossProduct(v).Z) / (u.GetLength() * v.GetLength()) < 0.001) {
                    corners.RemoveAt(k);
                    reduced = true;
                    break;
                }
            }
        } while (reduced && corners.Count > 3);
        if (corners.Count != 4) return false;
        var edges = Enumerable.Range(0, 4).Select(k => corners[(k + 1) % 4] - corners[k]).ToList();
        var length_ = edges.Select(k => k.GetLength()).ToList();
        // Rejects any corner whose cosine exceeds 0.02, about 1.15 deg from square.
        for (var k = 0; k < 4; k++) if (Math.Abs(edges[k].DotProduct(edges[(k + 1) % 4]) / (length_[k] * length_[(k + 1) % 4])) > 0.02) return false;
        center = new XYZ(corners.Average(k => k.X), corners.Average(k => k.Y), 0);
        var longerEdge = length_[0] >= length_[1] ? edges[0] : edges[1];
        length = Math.Max(length_[0], length_[1]);
        width = Math.Min(length_[0], length_[1]);
        angle = Math.Atan2(longerEdge.Y, longerEdge.X);
        if (angle > 1.5707963277948966) angle -= Math.PI;
        if (angle <= -1.5707963257948965) angle += Math.PI;
        return true;
    }
    /// <summary>A loop of four to eight corners with two nearly parallel, non-adjacent edges that are longer than every
    /// other edge and, on average, at least 1.5 times the width between them: returns the centre line (start/end)
    /// along their axis and that width.</summary>
    public static bool TryLongShape(List<Curve> loop, out XYZ start, out XYZ end, out double width)
    {
        start = end = null;
        width = 0;
        if (loop.Any(k => !(k is Line)) || loop.Count < 4) return false;
        var corners = new List<XYZ>();
        for (var k = 0; k < loop.Count; k++)
        {
            var curve = loop[k];
            var next = loop[(k + 1) % loop.Count];
            XYZ best = null;
            var bestLength = double.MaxValue;
            foreach (var p in new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) })
            foreach (var q in new[] { next.GetEndPoint(0), next.GetEndPoint(1) })
                if (p.DistanceTo(q) < bestLength) { bestLength = p.DistanceTo(q); best = p; }
            corners.Add(Flat(best));
        }
        bool reduced;
        do
        {
            reduced = false;
            for (var k = 0; k < corners.Count; k++)
            {
                var prev = corners[(k + corners.Count - 1) % corners.Count];
                var pk = corners[k];
                var next = corners[(k + 1) % corners.Count];
                var u = pk - prev;
                var v = next - pk;
                if (u.GetLength() < 1e-6 || v.GetLength() < 1e-6 || Math.Abs(u.CrossProduct(v).Z) / (u.GetLength() * v.GetLength()) < 0.001)
                {
                    corners.RemoveAt(k);
                    reduced = true;
                    break;
                }
            }
        } while (reduced && corners.Count > 3);
        var n = corners.Count;
        if (n < 4 || n > 8) return false;
        var edges = Enumerable.Range(0, n).Select(k => corners[(k + 1) % n] - corners[k]).ToList();
        var length = edges.Select(k => k.GetLength()).ToList();
        int sideIndex = -1, oppositeIndex = -1;
        double bestScore = 0;
        for (var i = 0; i < n; i++)
        for (var j = i + 2; j < n; j++)
        {
            // Edges 0 and n - 1 are adjacent across the wrap; j starts at i + 2 for the same
            // reason.
            if (i == 0 && j == n - 1) continue;
            if (Math.Abs(edges[i].Normalize().CrossProduct(edges[j].Normalize()).Z) > 0.05) continue;
            var score = length[i] + length[j];
            if (score > bestScore) { bestScore = score; sideIndex = i; oppositeIndex = j; }
        }
        if (sideIndex < 0) return false;
        // Opposite edges of a loop run in opposite directions, so subtracting their unit vectors
        // averages them into one axis.
        var axis = (edges[sideIndex].Normalize() - edges[oppositeIndex].Normalize()).Normalize();
        // Distance across the axis between the starts of the two long edges.
        width = Math.Abs((corners[oppositeIndex] - corners[sideIndex]).CrossProduct(axis).Z);
        if (width < 1e-6 || (length[sideIndex] + length[oppositeIndex]) / 2 < 1.5 * width) return false;
        for (var k = 0; k < n; k++)
            if (k != sideIndex && k != oppositeIndex && length[k] > Math.Min(length[sideIndex], length[oppositeIndex])) return false;
        var origin = ((corners[sideIndex] + corners[(sideIndex + 1) % n]) / 2 + (corners[oppositeIndex] + corners[(oppositeIndex + 1) % n]) / 2) / 2;
        var firstEnd = new List<XYZ>();
        // Corners from the end of the first long edge up to the start of the second form one end
        // cap. The mean of their projections on the axis places the centre line's start.
        for (var k = (sideIndex + 1) % n; ; k = (k + 1) % n)
        {
            firstEnd.Add(corners[k]);
            if (k == oppositeIndex) break;
        }
        var secondEnd = new List<XYZ>();
        for (var k = (oppositeIndex + 1) % n; ; k = (k + 1) % n)
        {
            secondEnd.Add(corners[k]);
            if (k == sideIndex) break;
        }
        start = origin + axis * firstEnd.Average(p => (p - origin).DotProduct(axis));
        end = origin + axis * secondEnd.Average(p => (p - origin).DotProduct(axis));
        return start.DistanceTo(end) > 1e-6;
    }
    /// <summary>A loop of two bound arcs about (nearly) the same centre joined by two lines: a curved beam.
    /// <paramref name="axis"/> is the arc of mean radius between the midpoints of the two lines, passing by the
    /// arcs' middle; <paramref name="width"/> the difference of the radii. With <paramref name="straighten"/>, end
    /// angles within 0.5 deg of a right angle are snapped onto it.</summary>
    public static bool TryCurvedBeam(List<Curve> loop, out Arc axis, out double width, bool straighten = false) {
        axis = null;
        width = 0;
        var arcs = loop.OfType<Arc>().Where(k => k.IsBound).ToList();
        var lines = loop.OfType<Line>().ToList();
        if (arcs.Count != 2 || lines.Count != 2 || loop.Count != 4) return false;
        var arc = arcs[0];
        var b2 = arcs[1];
        // The arc centres must lie within 5% of the larger radius of each other.
        if (Flat(arc.Center).DistanceTo(Flat(b2.Center)) > 0.05 * Math.Max(arc.Radius, b2.Radius)) return false;
        width = Math.Abs(arc.Radius - b2.Radius);
        if (width < 1e-6) return false;
        var start = Flat((lines[0].GetEndPoint(0) + lines[0].GetEndPoint(1)) / 2);
        var end = Flat((lines[1].GetEndPoint(0) + lines[1].GetEndPoint(1)) / 2);
        var far = Flat((arc.Evaluate(0.5, true) + b2.Evaluate(0.5, true)) / 2);
        var center = Flat((arc.Center + b2.Center) / 2);
        var radius = (arc.Radius + b2.Radius) / 2;
        double Angle(XYZ p) => Math.Atan2(p.Y - center.Y, p.X - center.X);
        double SnapToRightAngle(double angle) {
            var snapped = Math.Round(angle / (Math.PI / 2)) * (Math.PI / 2);
            if (!straighten || !(Math.Abs(angle - snapped) < 0.008726646259971648)) return angle;
            return snapped;
        }
        // Reduce each angle to [0, 2π) before comparing.
        double PositiveAngle(double angle) { while (angle < 0) angle += 2 * Math.PI; while (angle >= 2 * Math.PI) angle -= 2 * Math.PI; return angle; }
        var angleA = PositiveAngle(SnapToRightAngle(Angle(start)));
        var angleB = PositiveAngle(SnapToRightAngle(Angle(end)));
        var angleC = PositiveAngle(Angle(far));
        // True when turning counterclockwise from A reaches the far point before B. Then the axis
        // runs A→B, otherwise B→A. Example: A 0 deg, B 90 deg, far 45 deg gives low 0, high 90.
        var throughFar = PositiveAngle(angleC - angleA) < PositiveAngle(angleB - angleA);
        var low = throughFar ? angleA : angleB;
        var high = throughFar ? angleB : angleA;
        // Wraps across 0 deg so the sweep stays counterclockwise.
        if (high <= low) high += 2 * Math.PI;
        try { axis = Arc.Create(center, radius, low, high, XYZ.BasisX, XYZ.BasisY); }
        catch {
            // Fallback: a three-point arc through the line midpoints and the far point.
            try { axis = Arc.Create(start, end, far); }
            catch { return false; }
        }
        return true;
    }
    /// <summary>
    /// A loop of lines whose corners (after dropping collinear ones) are exactly four, with the longer pair of
    /// opposite edges parallel (unit cross product at most 0.05) and at least three times the mean width between
    /// them: returns the midpoints of the two other edges as the centre line, and that width.
    /// </summary>
    public static bool TryParallelogram(List<Curve> loop, out XYZ start, out XYZ end, out double width) {
        start = end = null;
        width = 0;
        if (loop.Any(k => !(k is Line)) || loop.Count < 3) return false;
        var corners = new List<XYZ>();
        for (var k = 0; k < loop.Count; k++) {
            var curve = loop[k];
            var next = loop[(k + 1) % loop.Count];
            XYZ best = null;
            var bestLength = double.MaxValue;
            foreach (var p in new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) })
            foreach (var q in new[] { next.GetEndPoint(0), next.GetEndPoint(1) })
                if (p.DistanceTo(q) < bestLength) { bestLength = p.DistanceTo(q); best = p; }
            corners.Add(Flat(best));
        }
        bool reduced;
        do {
            reduced = false;
            for (var k = 0; k < corners.Count; k++) {
                var a = corners[(k + corners.Count - 1) % corners.Count];
                var b = corners[k];
                var c = corners[(k + 1) % corners.Count];
                var u = b - a;
                var v = c - b;
                if (u.GetLength() < 1e-6 || v.GetLength() < 1e-6 || Math.Abs(u.CrossProduct(v).Z) / (u.GetLength() * v.GetLength()) < 0.001) {
                    corners.RemoveAt(k);
                    reduced = true;
                    break;
                }
            }
        } while (reduced && corners.Count > 3);
        if (corners.Count != 4) return false;
        var edges = Enumerable.Range(0, 4).Select(k => corners[(k + 1) % 4] - corners[k]).ToList();
        // Edges 0 and 2, or 1 and 3, are opposite in a four-corner loop.
        int pair = edges[0].GetLength() + edges[2].GetLength() >= edges[1].GetLength() + edges[3].GetLength() ? 0 : 1; // top/bottom = the longer pair
        var far = 1 - pair;
        if (Math.Abs(edges[pair].Normalize().CrossProduct(edges[pair + 2].Normalize()).Z) > 0.05) return false;
        var axis = (edges[pair].Normalize() - edges[pair + 2].Normalize()).Normalize();
        // Width averaged over both ends of the long pair.
        width = (Math.Abs((corners[(pair + 2) % 4] - corners[pair]).CrossProduct(axis).Z)
            + Math.Abs((corners[(pair + 3) % 4] - corners[(pair + 1) % 4]).CrossProduct(axis).Z)) / 2;
        var longEdge = Math.Min(edges[pair].GetLength(), edges[pair + 2].GetLength());
        if (width < 1e-6 || longEdge < 3 * width) return false;
        // far is the short pair: the centre line joins the midpoints of edge far and edge far + 2.
        start = (corners[far] + corners[(far + 1) % 4]) / 2;
        end = (corners[(far + 2) % 4] + corners[(far + 3) % 4]) / 2;
        return true;
    }
    /// <summary>
    /// Decomposes an orthogonal outer loop, minus its holes, into rectangles on the grid of the loops' corner
    /// coordinates, taken in the frame of the outer loop's longest edge. Cells whose centre lies inside the outer
    /// loop and outside every hole are merged along rows and then stacked when they share the same column span.
    /// Returns <c>null</c> when a loop has curved edges, fewer than four corners or an edge that is not orthogonal.
    /// Each entry is the centre line of one rectangle along its longer side, with its width.
    /// </summary>
    public static List<Tuple<XYZ, XYZ, double>> SplitOrthogonal(List<Curve> loop, List<List<Curve>> holes = null) {
        // Corners closer than 0.0016 ft, about 0.5 mm, are merged.
        var outer = Split(loop, 0.0016);
        if (outer == null || outer.Count < 4) return null;
        var rawHoles = new List<List<XYZ>>();
        foreach (var hole in holes ?? new List<List<Curve>>()) {
            var rail = Split(hole, 0.0016);
            if (rail == null || rail.Count < 4) return null;
            rawHoles.Add(rail);
        }
        var n = outer.Count;
        // Global rotation of the loop: the direction of its longest edge.
        var longest = Enumerable.Range(0, n).OrderByDescending(k => outer[k].DistanceTo(outer[(k + 1) % n])).First();
        var lengthAxis = (outer[(longest + 1) % n] - outer[longest]).Normalize();
        // rotate turns points into a frame where the longest edge runs along +X; unrotate is its
        // inverse. Both drop Z.
        Func<XYZ, XYZ> rotate = p => new XYZ(p.X * lengthAxis.X + p.Y * lengthAxis.Y, -p.X * lengthAxis.Y + p.Y * lengthAxis.X, 0);
        Func<double, double, XYZ> unrotate = (u, v) => new XYZ(u * lengthAxis.X - v * lengthAxis.Y, u * lengthAxis.Y + v * lengthAxis.X, 0);
        var all = new List<List<XYZ>> { outer.Select(rotate).ToList() };
        all.AddRange(rawHoles.Select(ring => ring.Select(rotate).ToList()));
        foreach (var ring in all)
            for (var k = 0; k < ring.Count; k++) {
                var dx = Math.Abs(ring[(k + 1) % ring.Count].X - ring[k].X);
                var dy = Math.Abs(ring[(k + 1) % ring.Count].Y - ring[k].Y);
                // An edge may stray across by 1% of its length plus 0.0016 ft. Example: 0.1016 ft
                // over a 10 ft edge.
                if (Math.Min(dx, dy) > 0.01 * Math.Max(dx, dy) + 0.0016) return null;
            }
        // Grid lines: coordinates closer than 1.6 mm collapse onto the first one.
        Func<IEnumerable<double>, List<double>> InducedKeys = values => {
            var keys = new List<double>();
            foreach (var v in values.OrderBy(x => x)) {
                // Each key is the first value of its cluster. A new key starts only more than
                // 0.0016 beyond the last key.
                if (keys.Count == 0 || v - keys[keys.Count - 1] > 0.0016) keys.Add(v);
            }
            return keys;
        };
        var points = all.SelectMany(ring => ring).ToList();
        var keysX = InducedKeys(points.Select(p => p.X));
        var keysY = InducedKeys(points.Select(p => p.Y));
        Func<double, List<double>, double> snap = (value, keys) => keys.OrderBy(k => Math.Abs(k - value)).First();
        var snapped = all.Select(ring => ring.Select(p => new XYZ(snap(p.X, keysX), snap(p.Y, keysY), 0)).ToList()).ToList();
        // A cell belongs to the shape only when its centre lies inside the outer loop and outside every hole.
        Func<int, int, bool> realizable = (column, row) => {
            var mid = new XYZ((keysX[column] + keysX[column + 1]) / 2, (keysY[row] + keysY[row + 1]) / 2, 0);
            if (!Contains(snapped[0], mid)) return false;
            for (var h = 1; h < snapped.Count; h++) if (Contains(snapped[h], mid)) return false;
            return true;
        };
        var cells = new List<double[]>();
        for (var j = 0; j < keysY.Count - 1; j++) {
            var i = 0;
            while (i < keysX.Count - 1) {
                if (!realizable(i, j)) { i++; continue; }
                var start = i;
                while (i < keysX.Count - 1 && realizable(i, j)) i++;
                // One rectangle per horizontal run of inside cells in this row.
                cells.Add(new[] { keysX[start], keysX[i], keysY[j], keysY[j + 1] });
            }
        }
        // Sorting by column span and then row bottom puts rectangles that can stack next to each
        // other.
        var sorted = cells.OrderBy(k => k[0]).ThenBy(k => k[1]).ThenBy(k => k[2]).ToArray();
        var merged = new List<double[]>();
        foreach (var cell in sorted) {
            var last = merged.Count > 0 ? merged[merged.Count - 1] : null;
            // Exact equality holds because every x bound is taken from keysX.
            if (last != null && last[0] == cell[0] && last[1] == cell[1] && Math.Abs(last[3] - cell[2]) <= 0.0016) { last[3] = cell[3]; continue; }
            merged.Add((double[])cell.Clone());
        }
        var output = new List<Tuple<XYZ, XYZ, double>>();
        foreach (var cell in merged) {
            var x = cell[1] - cell[0];
            var y = cell[3] - cell[2];
            // The centre line runs along the longer side; a square runs along X.
            if (x >= y) { var v = (cell[2] + cell[3]) / 2; output.Add(Tuple.Create(unrotate(cell[0], v), unrotate(cell[1], v), y)); continue; }
            if (x < y) { var u = (cell[0] + cell[1]) / 2; output.Add(Tuple.Create(unrotate(u, cell[2]), unrotate(u, cell[3]), x)); continue; }
        }
        return output;
    }
    /// <summary>
    /// Corners of a loop of lines in the XY plane: start points closer than <paramref name="tol"/> to the previous
    /// one are dropped, as are collinear corners. Returns <c>null</c> when the loop has other curves than lines.
    /// </summary>
    private static List<XYZ> Split(List<Curve> loop, double tol) {
        if (loop.Any(k => !(k is Line))) return null;
        var output = new List<XYZ>();
        foreach (var curve in loop) {
            var p = Flat(curve.GetEndPoint(0));
            if (output.Count == 0 || output[output.Count - 1].DistanceTo(p) > tol) output.Add(p);
        }
        // Drops a closing corner that repeats the first one.
        if (output.Count > 1 && output[0].DistanceTo(output[output.Count - 1]) <= tol) output.RemoveAt(output.Count - 1);
        var reduced = true;
        while (reduced && output.Count > 3) {
            reduced = false;
            for (var q = 0; q < output.Count; q++) {
                var prev = output[(q + output.Count - 1) % output.Count];
                var current = output[q];
                var next = output[(q + 1) % output.Count];
                var before = prev.DistanceTo(current);
                var after = current.DistanceTo(next);
                var cross = (current.X - prev.X) * (next.Y - current.Y) - (current.Y - prev.Y) * (next.X - current.X);
                if (before > 0 && after > 0 && Math.Abs(cross) / (before * after) < 0.001) {
                    output.RemoveAt(q);
                    reduced = true;
                    break;
                }
            }
        }
        return output;
    }
    public static XYZ Flat(XYZ p) => new XYZ(p.X, p.Y, 0);
    public static XYZ At(XYZ p, double z) => new XYZ(p.X, p.Y, z);
    // Chord polyline of a curve at height z, closed back to its start when it has more than two points.
    private static IEnumerable<Line> LinesOf(Curve curve, double z) {
        var segments = curve.Tessellate().Select(k => At(k, z)).ToList();
        for (var i = 0; i < segments.Count - 1; i++)
            if (segments[i].DistanceTo(segments[i + 1]) > MinSegment) yield return Line.CreateBound(segments[i], segments[i + 1]);
        if (segments.Count > 2) {
            var start = segments[0];
            var end = segments[segments.Count - 1];
            if (end.DistanceTo(start) > MinSegment) yield return Line.CreateBound(end, start);
        }
    }
}
