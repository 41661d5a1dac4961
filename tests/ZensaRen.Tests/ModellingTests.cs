/*
 * Drives the structural modelling commands against an in-memory document, following each step the
 * commands take: read drawn or hosted outlines, derive axes, sizes and loops from them, pick or
 * duplicate a sized family or compound type, place the element, then read it back. Each test first
 * checks the derived geometry and types with worked numbers. It then re-runs placement against
 * `Existing` matchers rebuilt from the document to show that a second pass adds nothing.
 * Non-public helpers are reached by name through reflection, so renaming or re-signaturing them in
 * the commands breaks these tests without a compile error.
 */
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;
using ZensaRen.Commands;
using ZensaRen.Infrastructure;
using static ZensaRen.Tests.TestModel;

namespace ZensaRen.Tests;

/// <summary>
/// Each fact builds its own `Document`, so element counts taken with `FilteredElementCollector`
/// only see what that fact created.
/// </summary>
public class ModellingTests
{
    /// <summary>
    /// Builds a family of the given category plus one symbol with double parameters, so tests can
    /// control which size parameter names a type carries; with no sizes the symbol has no size
    /// parameters at all.
    /// </summary>
    static FamilySymbol ModSymbol(Document doc, BuiltInCategory cat, string family, string name, params (string Name, double Value)[] sizes)
    {
        var fam = doc.AddElement(new Family { Name = family, Category = Category.GetCategory(doc, cat) });
        var sym = doc.AddElement(new FamilySymbol { Family = fam, Name = name });
        foreach (var (n, v) in sizes) sym.AddParameter(n, StorageType.Double, v);
        return sym;
    }

    /// <summary>
    /// Level 10 with two axes, one of them off square by 0.001 in Y, shows that placement
    /// straightens the axis, sets its Z to the level, and writes width and depth into the type.
    /// </summary>
    [Fact]
    public void BeamsFromOutlinesArePlacedSizedAndMatchedOnTheirLevel()
    {
        // A fresh document keeps the beam count and the new-type count limited to this fact.
        var doc = new Document();
        var level = Level.Create(doc, 10);
        var sym = ModSymbol(doc, BuiltInCategory.OST_StructuralFraming, "Beam", "Base", ("FV", 0.5), ("Fw", 1.0));
        var axes = new List<Tuple<Curve, double>>
        {
            Tuple.Create((Curve)Line.CreateBound(new XYZ(0, 0, 0), new XYZ(4000 * Mm, 0.001, 0)), 300 * Mm),
            Tuple.Create((Curve)Line.CreateBound(new XYZ(0, 2000 * Mm, 0), new XYZ(0, 5000 * Mm, 0)), 250 * Mm),
        };
        // The `true` flag makes `TypeMaker` look types up by their size values; the second fact
        // shows that `false` looks them up by name instead.
        var maker = new BeamTools.TypeMaker(doc, sym, "B", true);
        var existing = new Existing.Beams(doc, level);
        foreach (var (axis, width) in axes)
        {
            // Each axis is checked before placement and recorded right after it, so the matcher
            // stays in step with the document and would catch a repeat within the same run.
            Assert.Equal(Existing.Hit.None, existing.Match(axis, width, 600 * Mm, level.ProjectElevation));
            BeamTools.Place(doc, axis, maker.Get(width, 600 * Mm), level, true, 0);
            existing.Add(axis, width, 600 * Mm, level.ProjectElevation);
        }
        // Widths 300 and 250 at one depth of 600 give two distinct sizes, so two types are
        // created.
        Assert.Equal(2, maker.NewTypes);
        var beams = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
        Assert.Equal(2, beams.Count);
        Assert.All(beams, b => Assert.Equal(level.Id, b.LevelId));
        // The width passed to `Get` lands in `FV` and the depth lands in `Fw`, overwriting the
        // base values 0.5 and 1.0.
        Assert.Equal(300 * Mm, beams[0].Symbol.LookupParameter("FV").AsDouble(), 6);
        Assert.Equal(600 * Mm, beams[0].Symbol.LookupParameter("Fw").AsDouble(), 6);
        var placed = ((LocationCurve)beams[0].Location).Curve;
        // Offset 0 on a level at elevation 10 puts the axis at Z = 10, and the 0.001 Y drift is
        // gone because both ends share one Y.
        Assert.Equal(10, placed.GetEndPoint(0).Z, 9);
        Assert.Equal(placed.GetEndPoint(0).Y, placed.GetEndPoint(1).Y, 9);

        // A second run reads the placed beams back: the same size matches, another size on that axis differs.
        var again = new Existing.Beams(doc, level);
        Assert.Equal(2, again.Count);
        Assert.Equal(Existing.Hit.Same, again.Match(axes[0].Item1, 300 * Mm, 600 * Mm, 10));
        Assert.Equal(Existing.Hit.Different, again.Match(axes[0].Item1, 400 * Mm, 600 * Mm, 10));
        Assert.Equal(Existing.Hit.Different, again.Match(axes[0].Item1, 300 * Mm, 800 * Mm, 10));
        // A new matcher built from the document reads both beams back. An elevation of 12, or 10 −
        // 0.4, is treated as another beam altogether (None), whereas a size change at the same
        // place and height gives Different.
        Assert.Equal(Existing.Hit.None, again.Match(axes[0].Item1, 300 * Mm, 600 * Mm, 12));
        Assert.Equal(Existing.Hit.None, again.Match(axes[0].Item1, 300 * Mm, 600 * Mm, 10 - 0.4));
        // Beams are collected per level, so a new level at elevation 20 starts with an empty
        // matcher.
        Assert.Equal(0, new Existing.Beams(doc, Level.Create(doc, 20)).Count);
    }

    /// <summary>
    /// Shows both `TypeMaker` lookup modes, the fallback for a family without size parameters, the
    /// two-point `Place` overload, and how the slab thickness for a level is picked.
    /// </summary>
    [Fact]
    public void BeamTypesAreReusedByNameOrSizeAndSlabThicknessIsTheCommonestOnTheLevel()
    {
        var doc = new Document();
        var level = Level.Create(doc, 0);
        var sym = ModSymbol(doc, BuiltInCategory.OST_StructuralFraming, "Beam", "Base", ("FT", 0.5), ("Fv", 1.0));
        // A duplicate under an unrelated name with sizes 200 × 400 tells the two lookup modes
        // apart: only the size lookup can find it.
        var sized = (FamilySymbol)sym.Duplicate("Any name");
        sized.LookupParameter("FT").Set(200 * Mm);
        sized.LookupParameter("Fv").Set(400 * Mm);

        var byDims = new BeamTools.TypeMaker(doc, sym, "B", true);
        // The size lookup returns the existing "Any name" type because its `FT` and `Fv` values
        // already equal 200 and 400.
        Assert.Same(sized, byDims.Get(200 * Mm, 400 * Mm));
        // 200 × 500 exists nowhere, so a type is duplicated. Asking again returns that same
        // instance, which shows the maker caches or refinds what it made, and `NewTypes` counts it
        // once.
        var fresh = byDims.Get(200 * Mm, 500 * Mm);
        Assert.NotSame(sized, fresh);
        Assert.Same(fresh, byDims.Get(200 * Mm, 500 * Mm));
        Assert.Equal(1, byDims.NewTypes);
        Assert.True(fresh.IsActive);

        // The name lookup finds `fresh` again because its name is the one this maker would
        // generate. It ignores `sized` and makes one new type for 200 × 400 instead.
        var byName = new BeamTools.TypeMaker(doc, sym, "B", false);
        Assert.Same(fresh, byName.Get(200 * Mm, 500 * Mm));
        Assert.NotSame(sized, byName.Get(200 * Mm, 400 * Mm));
        Assert.Equal(1, byName.NewTypes);

        var plain = ModSymbol(doc, BuiltInCategory.OST_StructuralFraming, "Plain", "Only");
        var none = new BeamTools.TypeMaker(doc, plain, "B", true);
        // With neither size parameter present, `Get` hands back the base symbol for any size and
        // never duplicates.
        Assert.False(none.HasSizeParams);
        Assert.Same(plain, none.Get(300 * Mm, 600 * Mm));
        Assert.Equal(0, none.NewTypes);

        // The point Z of 5 is ignored. The axis is built at level elevation 0 plus the 0.5 offset,
        // so both ends sit at Z = 0.5, both end-elevation parameters read 0.5, and the Y values 0
        // and 0.05 are evened to 0.025.
        var beam = BeamTools.Place(doc, new XYZ(0, 0, 5), new XYZ(10, 0.05, 5), fresh, level, true, 0.5);
        Assert.Equal(0.5, beam.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION).AsDouble());
        Assert.Equal(0.5, beam.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION).AsDouble());
        var axis = ((LocationCurve)beam.Location).Curve;
        Assert.Equal(0.025, axis.GetEndPoint(0).Y, 9);
        Assert.Equal(0.025, axis.GetEndPoint(1).Y, 9);
        Assert.Equal(0.5, axis.GetEndPoint(0).Z, 9);
        // Matching at `ProjectElevation + 0.5` gives Same, so the matcher reads the offset beam at
        // its true height.
        Assert.Equal(Existing.Hit.Same, new Existing.Beams(doc, level).Match(axis, 200 * Mm, 500 * Mm, level.ProjectElevation + 0.5));

        // With no floors on the level, `SlabThickness` falls back to 300.
        Assert.Equal(300.0, Call<double>(typeof(BeamsCommand), "SlabThickness", doc, level));
        var other = Level.Create(doc, 12);
        var square = new List<CurveLoop> { Loop(Rect(0, 0, 5, 5)) };
        // Unique type names are built from the running element count, so every floor gets its own
        // type.
        foreach (var mm in new[] { 200, 200, 250, 250 })
            Floor.Create(doc, square, NewFloorType(doc, "F" + doc.Elements.Count(), mm).Id, level.Id);
        foreach (var mm in new[] { 180, 180, 180 })
            Floor.Create(doc, square, NewFloorType(doc, "G" + doc.Elements.Count(), mm).Id, other.Id);
        // Floors of 200, 200, 250 and 250 on one level tie two against two and the result is 250;
        // the three 180 floors on the other level are counted only for that level.
        Assert.Equal(250.0, Call<double>(typeof(BeamsCommand), "SlabThickness", doc, level));
        Assert.Equal(180.0, Call<double>(typeof(BeamsCommand), "SlabThickness", doc, other));
    }

    /// <summary>
    /// Finds a non-public static method and calls it without a target. Passing parameter types
    /// picks among overloads that share a name; with null types the name must be unambiguous. Out
    /// and ref values are written back into the `args` array.
    /// </summary>
    static object ModPrivate(Type type, string name, Type[] types, params object[] args) =>
        (types == null ? type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static) : type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static, types))!.Invoke(null, args);

    /// <summary>
    /// A 20 × 10 slab with an 8..12 × 4..6 opening checks rib runs, drawn-outline grouping and span
    /// direction, the rib body, clipping against beams, and beam-system creation.
    /// </summary>
    [Fact]
    public void RibsRunAcrossASlabAroundItsOpeningAndAsBeamSystems()
    {
        var doc = new Document();
        var level = Level.Create(doc, 3);
        var slab = Floor.Create(doc, new List<CurveLoop> { Loop(Rect(0, 0, 20, 10)), Loop(Rect(8, 4, 12, 6)) }, NewFloorType(doc, "S", 250).Id, level.Id);
        var sym = ModSymbol(doc, BuiltInCategory.OST_StructuralFraming, "Rib", "Base", ("FT", 0.5), ("Fv", 1.0));

        // Reads the slab back as loops, outer loop first: 20 × 10 gives area 200, and the opening
        // comes second.
        var loops = (List<List<Curve>>)ModPrivate(typeof(RibsCommand), "Outlines", new[] { typeof(Document), typeof(Floor) }, doc, slab);
        Assert.Equal(2, loops.Count);
        Assert.Equal(200, Loops.Area(Loops.Polygon(loops[0])), 6);
        var outline = Tuple.Create(loops, XYZ.BasisX);

        // Spacing 2 across a depth of 10 gives runs at Y = 1, 3, 5, 7 and 9. The run at Y = 5
        // crosses the opening (Y 4..6) and splits at X = 8 and X = 12, which makes six runs.
        var runs = RibsCommand.BuildBeamLines(outline, 0.5, 2, 0);
        Assert.Equal(6, runs.Count);
        Assert.Equal(new[] { 1.0, 3, 5, 5, 7, 9 }, runs.Select(r => Math.Round(r.Item1.Y, 9)).OrderBy(y => y));
        var cut = runs.Where(r => Math.Abs(r.Item1.Y - 5) < 1e-9).OrderBy(r => r.Item1.X).ToList();
        Assert.Equal(new[] { 0.0, 8, 12, 20 }, new[] { cut[0].Item1.X, cut[0].Item2.X, cut[1].Item1.X, cut[1].Item2.X }.Select(x => Math.Round(x, 9)));
        // With spacing 0 and a count of 3, the runs divide the depth of 10 into four equal parts:
        // 2.5, 5 and 7.5. The Y = 5 run is filtered out because it is split by the opening.
        Assert.Equal(new[] { 2.5, 7.5 }, RibsCommand.BuildBeamLines(outline, 0.5, 0, 3).Where(r => r.Item1.X < 1e-9).Select(r => Math.Round(r.Item1.Y, 9)).Where(y => y != 5).OrderBy(y => y));
        // Spacing 50 is larger than the slab depth, so only the middle run at Y = 5 remains, still
        // cut in two by the opening.
        Assert.Equal(2, RibsCommand.BuildBeamLines(outline, 0.5, 50, 0).Count);
        // A strip 0.8 deep with width 0.5 yields no run at all, while a strip 0.5 across with
        // width 0.2 along Y yields exactly one.
        Assert.Empty(RibsCommand.BuildBeamLines(Tuple.Create(new List<List<Curve>> { Rect(0, 0, 20, 0.8) }, XYZ.BasisX), 0.5, 50, 0));
        Assert.Single(RibsCommand.BuildBeamLines(Tuple.Create(new List<List<Curve>> { Rect(0, 0, 0.5, 10) }, XYZ.BasisY), 0.2, 5, 0));

        // The drawing holds an 8 × 5 rectangle with a 1 × 1 hole, a separate 3 × 9 rectangle, and
        // one open line at Y = 30 that closes no loop.
        var drawn = Rect(0, 0, 8, 5).Concat(Rect(3, 1, 4, 2)).Concat(Rect(20, 0, 23, 9)).Append(Line.CreateBound(new XYZ(0, 30, 0), new XYZ(4, 30, 0))).ToList();
        // Calls the drawn-curve overload of `Outlines`. The third argument is a by-ref int, so the
        // count of unused curves is read back from `args[2]`.
        List<Tuple<List<List<Curve>>, XYZ>> Drawn(string layout, out int missed)
        {
            var args = new object[] { drawn, layout, 0 };
            var result = (List<Tuple<List<List<Curve>>, XYZ>>)ModPrivate(typeof(RibsCommand), "Outlines", new[] { typeof(List<Curve>), typeof(string), typeof(int).MakeByRefType() }, args);
            missed = (int)args[2];
            return result;
        }
        var shortSpan = Drawn("", out int missed);
        // With the empty layout, the open line is the one missed curve. The first outline keeps
        // its hole as a second loop.
        Assert.Equal(1, missed);
        Assert.Equal(new[] { 2, 1 }, shortSpan.Select(o => o.Item1.Count));
        // Runs follow the short span. For the 8 × 5 rectangle that is Y (span 5), and for the 3 ×
        // 9 rectangle it is X (span 3).
        Assert.Equal(1, Math.Abs(shortSpan[0].Item2.Y), 9);
        Assert.Equal(1, Math.Abs(shortSpan[1].Item2.X), 9);
        // The layout named by `zS` forces every outline to `BasisX`.
        Assert.All(Drawn(Localization.UiStrings.zS(), out _), o => Assert.Equal(XYZ.BasisX.ToString(), o.Item2.ToString()));
        // The layout named by `zr` returns each outline twice: both entries share the same loop
        // list and have perpendicular directions, so two outlines become four.
        var twoWay = Drawn(Localization.UiStrings.zr(), out _);
        Assert.Equal(4, twoWay.Count);
        Assert.Same(twoWay[0].Item1, twoWay[1].Item1);
        Assert.Equal(0, twoWay[0].Item2.DotProduct(twoWay[1].Item2), 9);

        var maker = new BeamTools.TypeMaker(doc, sym, "R", false);
        var existing = new Existing.Beams(doc, level);
        // The six runs never overlap, so each one matches None before being recorded and placed,
        // and six instances result.
        foreach (var run in runs)
        {
            var curve = Line.CreateBound(run.Item1, run.Item2);
            Assert.Equal(Existing.Hit.None, existing.Match(curve, 0.5, 1.0, level.ProjectElevation));
            existing.Add(curve, 0.5, 1.0, level.ProjectElevation);
            BeamTools.Place(doc, run.Item1, run.Item2, maker.Get(0.5, 1.0), level, true, 0);
        }
        Assert.Equal(6, new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).GetElementCount());
        // A beam sized through the FV width name gets its body from its axis and width, as TypeMaker sizes it.
        var fvSym = ModSymbol(doc, BuiltInCategory.OST_StructuralFraming, "FvBeam", "Base", (Localization.UiStrings.FV(), 0.4), (Localization.UiStrings.Fw(), 0.8));
        TypeTools.Activate(fvSym);
        // Places a beam 10 long on `fvSym` with width 0.4 and reads its body back. The expected
        // volume 10.4 × 0.4 is larger than axis length × width.
        var body = (Solid)ModPrivate(typeof(RibsCommand), "Body", null, BeamTools.Place(doc, new XYZ(0, 20, 3), new XYZ(10, 20, 3), fvSym, level, true, 0));
        Assert.Equal(10.4 * 0.4, body.Volume, 6);

        var notes = new List<string>();
        var outlines = new List<Tuple<List<List<Curve>>, XYZ>> { outline };
        var other = Level.Create(doc, 9);
        // Level 9 holds no beams, so `ClipByBeams` returns the very list it was given, untouched.
        var kept = ModPrivate(typeof(RibsCommand), "ClipByBeams", null, doc, other, outlines, notes, 0);
        Assert.Same(outlines, kept);

        var plane = SketchPlane.Create(doc, level.Id);
        // The profile takes all eight edges (outer loop and opening). The direction (2, 0, 5)
        // comes out along X, and the profile sits at the level's elevation 3 whatever Z the input
        // had.
        var system = (BeamSystem)ModPrivate(typeof(RibsCommand), "CreateSystem", null, doc, loops, new XYZ(2, 0, 5), plane, level, notes);
        Assert.Empty(notes);
        Assert.Equal(8, system.Profile.Cast<Curve>().Count());
        Assert.Equal(XYZ.BasisX.X, system.Direction.X, 9);
        Assert.All(system.Profile.Cast<Curve>(), c => Assert.Equal(3, c.GetEndPoint(0).Z, 9));
        // Setting a fixed count of 4 and a type from `maker` is enough for the system to report
        // beam ids.
        system.LayoutRule = new LayoutRuleFixedNumber(4);
        system.BeamType = maker.Get(0.5, 1.0);
        Assert.NotEmpty(system.GetBeamIds());

    }

    /// <summary>
    /// Reads flat X, Y pairs given in millimetres and joins consecutive points into lines. The
    /// modulo links the last point back to the first, so the polygon is always closed; an odd
    /// trailing value is dropped by the integer division.
    /// </summary>
    static List<Curve> ModPoly(params double[] mm)
    {
        var p = Enumerable.Range(0, mm.Length / 2).Select(i => new XYZ(mm[2 * i] * Mm, mm[2 * i + 1] * Mm, 0)).ToList();
        return Enumerable.Range(0, p.Count).Select(i => (Curve)Line.CreateBound(p[i], p[(i + 1) % p.Count])).ToList();
    }

    /// <summary>
    /// Calls `WallsCommand.Collect` with `lines` in slot 0 and out values in the other slots. It
    /// reads arcs from slot 2, issues from slot 4 and the skipped count from slot 5, and requires
    /// slot 3 to come back empty.
    /// </summary>
    static List<Tuple<XYZ, XYZ, double>> ModCollect(List<Curve> lines, out List<Tuple<Arc, double>> arcs, out List<string> issues, out int skipped)
    {
        var args = new object[] { lines, null, null, null, null, 0, null };
        var found = (List<Tuple<XYZ, XYZ, double>>)ModPrivate(typeof(WallsCommand), "Collect", null, args);
        (arcs, issues, skipped) = ((List<Tuple<Arc, double>>)args[2], (List<string>)args[4], (int)args[5]);
        Assert.Empty((List<string>)args[3]);
        return found;
    }

    /// <summary>
    /// Checks wall centrelines read from closed outlines, and wall creation with one type per
    /// thickness. A second build must add nothing.
    /// </summary>
    [Fact]
    public void WallsAreReadFromOutlinesAndBuiltBetweenLevelsOncePerThickness()
    {
        var doc = new Document();
        var level = Level.Create(doc, 0);
        var ceiling = Level.Create(doc, 10);
        var baseType = doc.AddElement(new WallType { Name = "Wall 300" });
        baseType.SetCompoundStructure(new CompoundStructure(300 * Mm));

        // The L is 4000 × 3000 with legs 200 thick. It is turned 0.5 rad about the origin and
        // shifted 10000 mm in X to check that rotated outlines are read too.
        double c = Math.Cos(0.5), s = Math.Sin(0.5);
        var l = new[] { 0, 0, 4000, 0, 4000, 3000, 3800, 3000, 3800, 200, 0, 200.0 };
        var turnedL = ModPoly(Enumerable.Range(0, 6).SelectMany(i => new[] { 10000 + l[2 * i] * c - l[2 * i + 1] * s, l[2 * i] * s + l[2 * i + 1] * c }).ToArray());
        // Outer arc of radius 5000 and inner arc of radius 4750 about (0, −9000), joined by 250 mm
        // ends: one curved wall with centre radius 4875 and thickness 250.
        var ring = new List<Curve>
        {
            Arc.Create(new XYZ(5000 * Mm, -9000 * Mm, 0), new XYZ(-5000 * Mm, -9000 * Mm, 0), new XYZ(0, -4000 * Mm, 0)),
            Line.CreateBound(new XYZ(-5000 * Mm, -9000 * Mm, 0), new XYZ(-4750 * Mm, -9000 * Mm, 0)),
            Arc.Create(new XYZ(-4750 * Mm, -9000 * Mm, 0), new XYZ(4750 * Mm, -9000 * Mm, 0), new XYZ(0, -4250 * Mm, 0)),
            Line.CreateBound(new XYZ(4750 * Mm, -9000 * Mm, 0), new XYZ(5000 * Mm, -9000 * Mm, 0)),
        };
        var rect = ModPoly(0, 0, 4000, 0, 4000, 200, 0, 200);
        // Shortening the rectangle's first edge by 30 mm leaves a small gap at a corner; the wall
        // below still comes out 4000 long on its centreline.
        rect[0] = Line.CreateBound(rect[0].GetEndPoint(0), rect[0].GetEndPoint(1) - new XYZ(30 * Mm, 0, 0));
        var stray = Line.CreateBound(new XYZ(0, 20, 0), new XYZ(5, 20, 0));
        // A four-sided outline 4000 long whose depth runs from 400 at one end to 150 at the other.
        var taper = ModPoly(0, 30000, 4000, 30000, 4000, 30400, 0, 30150);

        // Inputs are the gapped rectangle, the L, the ring, the taper and a stray line. The result
        // is four straight walls, one arc and one skipped curve.
        var straight = ModCollect(rect.Concat(turnedL).Concat(ring).Concat(taper).Append(stray).ToList(), out var arcs, out var issues, out int skipped);
        Assert.Equal(4, straight.Count);
        var traced = straight.Single(w => w.Item1.Y > 20000 * Mm);
        // The taper is read as one wall 4000 long and 360 thick.
        Assert.Equal(360 * Mm, traced.Item3, 6);
        Assert.Equal(4000 * Mm, Math.Abs(traced.Item2.X - traced.Item1.X), 6);
        straight.Remove(traced);
        Assert.All(straight, w => Assert.Equal(200 * Mm, w.Item3, 6));
        var first = straight.Single(w => w.Item1.X < 1);
        // The rectangle's centreline sits halfway up its 200 mm depth, at Y = 100 mm.
        Assert.Equal(100 * Mm, first.Item1.Y, 6);
        Assert.Equal(4000 * Mm, first.Item1.DistanceTo(first.Item2), 6);
        var legs = straight.Where(w => w != first).Select(w => w.Item1.DistanceTo(w.Item2) / Mm).OrderBy(x => x).ToList();
        // The L splits at its corner. One leg keeps the full 4000, and the other runs from 200 to
        // 3000, giving 2800.
        Assert.Equal(2800, legs[0], 0);
        Assert.Equal(4000, legs[1], 0);
        Assert.Single(arcs);
        Assert.Equal(4875 * Mm, arcs[0].Item1.Radius, 6);
        Assert.Equal(250 * Mm, arcs[0].Item2, 6);
        Assert.Equal(2, issues.Count);
        Assert.Equal(1, skipped);

        straight.Add(traced);
        // Rebuilds the matcher from the walls already on the level, then creates each wall not
        // found. Calling it twice shows the match by curve and rounded width stops the second
        // pass.
        void Build()
        {
            var byThickness = new Dictionary<string, WallType>();
            var host = Existing.Beams.Walls(doc, level);
            foreach (var (from, to, width) in straight.Select(w => (w.Item1, w.Item2, w.Item3)).Concat(arcs.Select(a => (a.Item1.GetEndPoint(0), a.Item1.GetEndPoint(1), a.Item2))))
            {
                // Arc entries are found again by their width and start point, so they are built on
                // their arc instead of a chord.
                var arc = arcs.FirstOrDefault(a => a.Item2 == width && a.Item1.GetEndPoint(0) == from)?.Item1;
                // Types are keyed by a string form of the width, so each thickness creates or
                // finds a type at most once per build.
                string key = TypeTools.Mm(width);
                if (!byThickness.TryGetValue(key, out var wt))
                    wt = byThickness[key] = TypeTools.WithThickness(baseType, Math.Round(width / Mm) * Mm, Call<string>(typeof(WallsCommand), "Name", baseType.Name));
                XYZ a0 = from, a1 = to;
                BeamTools.Straighten(ref a0, ref a1);
                // Straight walls are rebuilt at the level's elevation after `Straighten` adjusts
                // both ends in place.
                Curve curve = arc != null ? arc : Line.CreateBound(Loops.At(a0, level.Elevation), Loops.At(a1, level.Elevation));
                if (host.Match(curve, Math.Round(width / Mm) * Mm, 0, 0) != Existing.Hit.None) continue;
                host.Add(curve, Math.Round(width / Mm) * Mm, 0, 0);
                // The unconnected height is the level gap, 10 − 0 = 10. `WALL_HEIGHT_TYPE` then
                // ties the top to the ceiling level.
                var wall = Wall.Create(doc, curve, wt.Id, level.Id, ceiling.Elevation - level.Elevation, 0, false, true);
                wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(ceiling.Id);
            }
        }
        Build();
        var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();
        Assert.Equal(5, walls.Count);
        // Three 200 walls come from the rectangle and the two L legs, then the 250 ring and the
        // 360 taper. Three new thicknesses plus the base give four wall types.
        Assert.Equal(new[] { 200.0, 200, 200, 250, 360 }, walls.Select(w => Math.Round(w.Width / Mm)).OrderBy(x => x));
        Assert.Equal(4, new FilteredElementCollector(doc).OfClass(typeof(WallType)).GetElementCount());
        Assert.All(walls, w => Assert.Equal(ceiling.Id, w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId()));
        Build();
        Assert.Equal(5, new FilteredElementCollector(doc).OfClass(typeof(Wall)).GetElementCount());
    }

    /// <summary>
    /// Checks when `WithThickness` keeps a type, when it reuses one by name, and which compound
    /// layer it resizes.
    /// </summary>
    [Fact]
    public void WithThicknessKeepsAMatchingTypeReusesANamedOneOrSetsTheStructuralLayer()
    {
        var doc = new Document();
        var floor = NewFloorType(doc, "Slab", 200);
        // 200.04 mm is close enough to 200 that the same floor type comes back.
        Assert.Same(floor, TypeTools.WithThickness(floor, 200.04 * Mm, "Slab"));

        var layered = doc.AddElement(new FloorType { Name = "Layered" });
        // Layers of 20, 150 and 30 with index 2 marked structural add up to 200.
        layered.SetCompoundStructure(new CompoundStructure(20 * Mm, 150 * Mm, 30 * Mm) { StructuralMaterialIndex = 2 });
        // For a 250 target, only the structural layer grows: 30 + 50 = 80, layer 1 stays 150, and
        // the source type keeps 200.
        var made = TypeTools.WithThickness(layered, 250 * Mm, "Deck");
        Assert.NotSame(layered, made);
        Assert.Equal(250, Math.Round(TypeTools.Thickness(made) / Mm, 6));
        Assert.Equal(80, Math.Round(made.GetCompoundStructure().GetLayerWidth(2) / Mm, 6));
        Assert.Equal(150, Math.Round(made.GetCompoundStructure().GetLayerWidth(1) / Mm, 6));
        Assert.Equal(200, Math.Round(TypeTools.Thickness(layered) / Mm, 6));
        // A type named "Deck" already exists, so it is returned even though a different source
        // type is passed in.
        Assert.Same(made, TypeTools.WithThickness(floor, 250 * Mm, "Deck"));

        var widest = doc.AddElement(new FloorType { Name = "Widest" });
        widest.SetCompoundStructure(new CompoundStructure(20 * Mm, 150 * Mm, 30 * Mm));
        // With no structural index, the widest layer (150) absorbs the change: 100 − 20 − 30
        // leaves 50.
        var thin = TypeTools.WithThickness(widest, 100 * Mm, "Thin");
        Assert.Equal(new[] { 20.0, 50, 30 }, Enumerable.Range(0, 3).Select(i => Math.Round(thin.GetCompoundStructure().GetLayerWidth(i) / Mm, 6)));
        // A floor type with no compound structure layers cannot be resized and throws.
        Assert.Throws<InvalidOperationException>(() => TypeTools.WithThickness(doc.AddElement(new FloorType { Name = "Solid" }), 100 * Mm, "Solid"));
    }

    /// <summary>
    /// Puts the three sizes either on the type or as instance parameters on the family. The
    /// bounding box runs from Z −1 to 0, so the body hangs below its insertion point.
    /// </summary>
    static FamilySymbol ModFooting(Document doc, string family, bool typeSizes)
    {
        var sym = ModSymbol(doc, BuiltInCategory.OST_StructuralFoundation, family, "Pad", typeSizes ? new[] { ("VI", 1.0), ("Ft", 1.0), ("Vj", 1.0) } : new (string, double)[0]);
        if (!typeSizes) foreach (var n in new[] { "VI", "Ft", "Vj" }) sym.Family.AddInstanceParameter(n, StorageType.Double, 0.0);
        sym.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(-1, -0.5, -1), Max = new XYZ(1, 0.5, 0) };
        return sym;
    }

    /// <summary>
    /// Three rectangles become footings, and the non-rectangular L-shaped strip becomes a thickened
    /// floor. A second run must add nothing.
    /// </summary>
    [Fact]
    public void FootingsArePlacedFromRectanglesSizedPerTypeAndHungFromTheLevel()
    {
        var doc = new Document();
        var level = Level.Create(doc, 2);
        var sym = ModFooting(doc, "Footing", true);
        var builderType = typeof(FootingsCommand).GetNestedType("FootingBuilder", BindingFlags.NonPublic)!;
        // Builds the nested non-public `FootingBuilder` with depth 500 mm, used for every footing
        // below.
        var builder = Activator.CreateInstance(builderType, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, new object[] { doc, sym, level, 500 * Mm }, null);
        var place = builderType.GetMethod("PlaceFooting")!;
        Func<Element, bool> notExcluded = e => Call<bool>(typeof(FootingsCommand), "IsNotExcludedInstance", e);

        var raft = NewFloorType(doc, "Raft", 300, true);
        var strip = new List<Curve> { Line.CreateBound(new XYZ(0, 10, 0), new XYZ(6, 10, 0)), Line.CreateBound(new XYZ(6, 10, 0), new XYZ(6, 14, 0)),
            Line.CreateBound(new XYZ(6, 14, 0), new XYZ(4, 14, 0)), Line.CreateBound(new XYZ(4, 14, 0), new XYZ(4, 12, 0)),
            Line.CreateBound(new XYZ(4, 12, 0), new XYZ(0, 12, 0)), Line.CreateBound(new XYZ(0, 12, 0), new XYZ(0, 10, 0)) };
        // Loops are 2000 × 1000, 1000 × 2000, 1500 × 1500 and the L strip. The first two differ
        // only by a quarter turn.
        var loops = new[] { Rect(0, 0, 2000 * Mm, 1000 * Mm), Rect(5000 * Mm, 0, 6000 * Mm, 2000 * Mm), Rect(9000 * Mm, 0, 10500 * Mm, 1500 * Mm), strip };
        void Run()
        {
            var existing = new Existing.Points(doc, BuiltInCategory.OST_StructuralFoundation, level, notExcluded);
            var areas = Existing.Areas.Floors(doc, level, true);
            foreach (var loop in loops)
            {
                // Any loop that is not a rectangle falls through to a floor of 500 thickness
                // raised 500 above the level, unless a matching floor area is already there.
                if (!Loops.TryRectangle(loop, out var center, out double wx, out double dy, out double rot))
                {
                    var boundary = new List<CurveLoop> { Loops.ToCurveLoop(loop, level.Elevation) };
                    if (areas.Count > 0 && areas.Match(boundary, TypeTools.Mm(500 * Mm), double.NaN) != Existing.Hit.None) continue;
                    var slab = TypeTools.CreateFloor(doc, boundary, TypeTools.WithThickness(raft, 500 * Mm, "Strip"), level, true);
                    slab.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).Set(500 * Mm);
                    continue;
                }
                // The footing matcher works on the loop's box origin and extents, so a re-run
                // finds the same rectangles.
                Existing.Box(loop, out var origin, out double ex, out double ey);
                if (existing.Match(origin, ex, ey) != Existing.Hit.None) continue;
                existing.Add(origin, ex, ey);
                var fi = (FamilyInstance)place.Invoke(builder, new object[] { center, wx, dy, rot });
                // Lifts the footing so its box bottom sits on the level. With the box reaching −1
                // below the point on a level at 2, the point ends up at Z = 3.
                Call<object>(typeof(FootingsCommand), "Elevate", doc, fi, level.Elevation, false);
            }
        }
        Run();
        var footings = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
        Assert.Equal(3, footings.Count);
        // 2000 × 1000 and 1000 × 2000 share one type turned by π/2. Together with the 1500 square
        // type and the base, that makes three symbols.
        Assert.Equal(3, new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).GetElementCount());
        Assert.Same(footings[0].Symbol, footings[1].Symbol);
        // The sizes read 2000, 1000 and 500, the last being the builder's depth.
        Assert.Equal(new[] { 2000.0, 1000, 500 }, new[] { "VI", "Ft", "Vj" }.Select(n => Math.Round(footings[0].Symbol.LookupParameter(n).AsDouble() / Mm, 6)));
        Assert.Equal(1500, Math.Round(footings[2].Symbol.LookupParameter("Ft").AsDouble() / Mm, 6));
        Assert.Equal(0, ((LocationPoint)footings[0].Location).Rotation, 9);
        Assert.Equal(Math.PI / 2, ((LocationPoint)footings[1].Location).Rotation, 9);
        Assert.Equal(new XYZ(5500 * Mm, 1000 * Mm, 3).ToString(), ((LocationPoint)footings[1].Location).Point.ToString());
        Assert.Equal(level.Elevation, footings[2].get_BoundingBox(null).Min.Z, 9);
        var strips = new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().ToList();
        // The L strip is 6 × 4 minus 4 × 2, giving area 16. Its bottom sits on the level because
        // the raise equals the thickness.
        Assert.Equal(16, Assert.Single(strips).get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble(), 9);
        Assert.Equal(500, Math.Round(TypeTools.Thickness(strips[0].FloorType) / Mm, 6));
        Assert.Equal(level.Elevation, strips[0].get_BoundingBox(null).Min.Z, 9);
        Run();
        Assert.Equal(3, new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).GetElementCount());
        Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Floor)).ToElements());

        // Sizes held on the instance mean no type is duplicated: the symbol stays the same, the
        // instance gets 3, 2 and 400 mm, and only the new family's symbol adds to the count.
        var plain = ModFooting(doc, "Loose", false);
        var loose = Activator.CreateInstance(builderType, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, new object[] { doc, plain, level, 400 * Mm }, null);
        var one = (FamilyInstance)place.Invoke(loose, new object[] { new XYZ(0, 20, 0), 3.0, 2.0, 0.0 });
        Assert.Same(plain, one.Symbol);
        Assert.Equal(new[] { 3.0, 2.0, 400 * Mm }, new[] { "VI", "Ft", "Vj" }.Select(n => one.LookupParameter(n).AsDouble()));
        Assert.Equal(4, new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).GetElementCount());
    }

    /// <summary>
    /// A box solid extruded up from `z0` by `z1 − z0` over the given rectangle.
    /// </summary>
    static Solid ModBox(double x0, double y0, double x1, double y1, double z0, double z1) =>
        GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { Loop(Rect(x0, y0, x1, y1, z0)) }, XYZ.BasisZ, z1 - z0);

    /// <summary>
    /// Places an instance at the body's box origin, on the level's elevation, then swaps its
    /// geometry for `body`. Beams get a 2-long line through that point, and everything else gets a
    /// point.
    /// </summary>
    static FamilyInstance ModPlaced(Document doc, FamilySymbol sym, Level level, StructuralType kind, Solid body)
    {
        sym.Activate();
        var at = (body.GetBoundingBox().Transform.Origin);
        var fi = kind == StructuralType.Beam
            ? doc.Create.NewFamilyInstance(Line.CreateBound(new XYZ(at.X - 1, at.Y, level.Elevation), new XYZ(at.X + 1, at.Y, level.Elevation)), sym, level, kind)
            : doc.Create.NewFamilyInstance(new XYZ(at.X, at.Y, level.Elevation), sym, level, kind);
        fi.Geometry = new GeometryElement(new GeometryObject[] { body });
        return fi;
    }

    /// <summary>
    /// Checks which elements need blinding, the slab under each soffit, merging of touching slabs,
    /// the floor type, and the final floor.
    /// </summary>
    [Fact]
    public void BlindingIsBuiltUnderTheSoffitsOfFootingsAndTiesOnALevel()
    {
        var doc = new Document();
        var level = Level.Create(doc, 0);
        var lower = Level.Create(doc, -10);
        var pad = ModSymbol(doc, BuiltInCategory.OST_StructuralFoundation, "Pad", "P");
        var tie = ModSymbol(doc, BuiltInCategory.OST_StructuralFraming, "Tie", "T");
        var a = ModPlaced(doc, pad, level, StructuralType.Footing, ModBox(0, 0, 2, 2, -1, 0));
        var b = ModPlaced(doc, pad, level, StructuralType.Footing, ModBox(2, 0, 4, 2, -1, 0));
        // `a` and `b` touch at X = 2, and `far` stands alone with a soffit at −2. The pad on
        // `lower` must never be picked for `level`.
        var far = ModPlaced(doc, pad, level, StructuralType.Footing, ModBox(20, 0, 22, 3, -2, 0));
        var beam = ModPlaced(doc, tie, level, StructuralType.Beam, ModBox(4, 0.5, 10, 1.5, -1, 0));
        ModPlaced(doc, pad, lower, StructuralType.Footing, ModBox(0, 0, 2, 2, -11, -10));
        var blindingType = NewFloorType(doc, "Foundation 300", 300, true);

        // The two flags select footings and framing: (true, true) gives all four in creation
        // order, and (false, true) gives only the tie beam.
        var onLevel = Call<List<Element>>(typeof(BlindingCommand), "OnLevel", doc, level, true, true);
        Assert.Equal(new[] { a.Id, b.Id, far.Id, beam.Id }, onLevel.Select(e => e.Id));
        Assert.Equal(new[] { beam.Id }, Call<List<Element>>(typeof(BlindingCommand), "OnLevel", doc, level, false, true).Select(e => e.Id));

        double thick = 100 * Mm, ext = 0.25;
        var slabs = new List<(double Top, Solid Slab)>();
        foreach (var e in onLevel.Take(3))
        {
            // The soffit is the single planar face pointing straight down.
            var soffit = Call<List<Solid>>(typeof(BlindingCommand), "SolidsOf", e).SelectMany(x => x.Faces.OfType<PlanarFace>()).Single(f => f.FaceNormal.Z < -0.999);
            slabs.Add((soffit.Origin.Z, Call<Solid>(typeof(BlindingCommand), "MakeSlab", soffit.GetEdgesAsCurveLoops()[0], soffit.Origin.Z, thick, ext)));
        }
        var box = slabs[2].Slab.GetBoundingBox();
        var lo = box.Transform.OfPoint(box.Min);
        var hi = box.Transform.OfPoint(box.Max);
        // `far`'s soffit spans 20..22 × 0..3 at −2. Grown by 0.25 on every side and dropped by
        // `thick`, it spans 19.75..22.25 × −0.25..3.25 and Z −2.1..−2.
        Assert.Equal(new[] { 19.75, -0.25, Math.Round(-2 - thick, 9) }, new[] { lo.X, lo.Y, lo.Z }.Select(v => Math.Round(v, 9)));
        Assert.Equal(new[] { 22.25, 3.25, -2.0 }, new[] { hi.X, hi.Y, hi.Z }.Select(v => Math.Round(v, 9)));
        Assert.Equal(2.5 * 3.5 * thick, slabs[2].Slab.Volume, 9);

        // The grown slabs of `a` and `b` overlap, so they form one cluster of two, with `far` on
        // its own.
        var clusters = Call<List<List<Solid>>>(typeof(BlindingCommand), "Cluster", slabs.Select(x => x.Slab).ToList());
        Assert.Equal(new[] { 1, 2 }, clusters.Select(c => c.Count).OrderBy(n => n));
        var pair = Call<Solid>(typeof(BlindingCommand), "MergeGroup", clusters.Single(c => c.Count == 2));
        // The union spans X −0.25..4.25 and Y −0.25..2.25, so 4.5 × 2.5 × `thick`.
        Assert.Equal((4.5 * 2.5) * thick, pair.Volume, 9);

        var types = new List<FloorType> { blindingType };
        // Only a 300 type is offered, so a new 100 type is made and the 300 type stays as it was.
        // Once the new type is in the list, it is returned as is.
        var ft = Call<FloorType>(typeof(BlindingCommand), "EnsureFloorType", doc, types, thick);
        Assert.NotSame(blindingType, ft);
        Assert.Equal(100, Math.Round(TypeTools.Thickness(ft) / Mm, 6));
        Assert.Equal(300, Math.Round(TypeTools.Thickness(blindingType) / Mm, 6));
        types.Add(ft);
        Assert.Same(ft, Call<FloorType>(typeof(BlindingCommand), "EnsureFloorType", doc, types, thick));

        var single = Call<Solid>(typeof(BlindingCommand), "MergeGroup", clusters.Single(c => c.Count == 1));
        var top = single.Faces.OfType<PlanarFace>().Single(f => f.FaceNormal.Z > 0.999 && Math.Abs(f.Origin.Z - slabs[2].Top) < 2 * Mm);
        // `Local` shifts the top loop by 0 − (−2) = 2 onto the level plane. The floor is then
        // offset down by −2, which puts its bottom at −2 − `thick`.
        var loops = top.GetEdgesAsCurveLoops().Select(l => Call<CurveLoop>(typeof(BlindingCommand), "Local", l, level.ProjectElevation - slabs[2].Top)).ToList();
        var floor = TypeTools.CreateFloor(doc, loops, ft, level, true);
        floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).Set(slabs[2].Top - level.ProjectElevation);
        Assert.Equal(2.5 * 3.5, floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble(), 9);
        Assert.Equal(-2 - thick, floor.get_BoundingBox(null).Min.Z, 9);
        // The floor counts as standing on `level`, where it was created, and not on `lower`.
        Assert.True(Existing.StandsOn(floor, level));
        Assert.False(Existing.StandsOn(floor, lower));
        var laid = Assert.Single(Call<List<Solid>>(typeof(BlindingCommand), "SolidsOf", floor));
        Assert.Equal(slabs[2].Top, Call<double>(typeof(BlindingCommand), "SolidTop", laid), 9);
        Assert.True(Call<bool>(typeof(BlindingCommand), "AnyBoxOverlap", laid, new List<Solid> { slabs[2].Slab }));
        Assert.False(Call<bool>(typeof(BlindingCommand), "AnyBoxOverlap", laid, new List<Solid> { slabs[0].Slab, slabs[1].Slab }));
        // A box reaching from Z −1.5 to −0.5 cuts into slab 0, which spans −1.1 to −1. The pad's
        // own box only touches that slab at Z = −1, and touching does not count as overlap.
        Assert.True(Call<bool>(typeof(BlindingCommand), "SolidsOverlap", slabs[0].Slab, ModBox(1, 1, 3, 3, -1.5, -0.5)));
        Assert.False(Call<bool>(typeof(BlindingCommand), "SolidsOverlap", slabs[0].Slab, ModBox(0, 0, 2, 2, -1, 0)));

        ModPlaced(doc, ModSymbol(doc, BuiltInCategory.OST_StructuralFoundation, "Pile " + Localization.UiStrings.ah(), "K"), level, StructuralType.Footing, ModBox(30, 0, 31, 1, -1, 0));
        var raft = Floor.Create(doc, new List<CurveLoop> { Loop(Rect(40, 0, 45, 5)) }, NewFloorType(doc, "Raft", 400, true).Id, level.Id);
        // With framing off, the raft floor joins the pads. The pile, whose family name contains
        // `ah()`, and the tie beam are left out.
        var after = Call<List<Element>>(typeof(BlindingCommand), "OnLevel", doc, level, true, false).Select(e => e.Id).ToList();
        Assert.Equal(new[] { a.Id, b.Id, far.Id, raft.Id }, after);
    }

    /// <summary>
    /// Reads rectangles and circles from CAD layers, finds the size parameter names, and places
    /// three columns on one duplicated type.
    /// </summary>
    [Fact]
    public void ColumnsAreReadFromCadRectanglesAndCirclesAndPlacedWithSizedTypes()
    {
        var doc = new Document();
        var level = Level.Create(doc, 0);
        var top = Level.Create(doc, 10);
        var sym = ModSymbol(doc, BuiltInCategory.OST_StructuralColumns, "Column", "Base", ("b", 1.0), ("h", 1.0));
        sym.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(-0.5, -1, 0), Max = new XYZ(0.5, 1, 1) };
        // A full circle of radius 250 mm made unbound, beside one circle drawn as two half arcs
        // and a lone half arc.
        var circle = Arc.Create(new XYZ(30, 0, 0), 250 * Mm, 0, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY);
        circle.MakeUnbound();
        // Layer COL holds a 600 × 300 rectangle with a smaller one inside, a 300 × 600 rectangle,
        // another 600 × 300 rectangle and a stray line.
        var cad = Cad(doc,
            ("COL", Rect(0, 0, 600 * Mm, 300 * Mm).Concat(Rect(100 * Mm, 50 * Mm, 500 * Mm, 250 * Mm))
                .Concat(Rect(10, 0, 10 + 300 * Mm, 600 * Mm)).Concat(Rect(20, 0, 20 + 600 * Mm, 300 * Mm))
                .Append(Line.CreateBound(new XYZ(0, 5, 0), new XYZ(1, 5, 0)))),
            ("ROUND", new GeometryObject[] {
                Arc.Create(new XYZ(20.5, 0, 0), new XYZ(19.5, 0, 0), new XYZ(20, 0.5, 0)),
                Arc.Create(new XYZ(19.5, 0, 0), new XYZ(20.5, 0, 0), new XYZ(20, -0.5, 0)),
                circle,
                Arc.Create(new XYZ(41, 0, 0), new XYZ(39, 0, 0), new XYZ(40, 1, 0)),
                Line.CreateBound(new XYZ(0, 9, 0), new XYZ(1, 9, 0)) }));
        Assert.Equal(new[] { "COL", "ROUND" }, CadGeometry.Layers(cad));

        var command = new ColumnsRectCommand();
        // The lower-case "col" still selects layer COL. Slot 1 of `readArgs` receives the by-ref
        // count.
        var readArgs = new object[] { CadGeometry.Curves(cad, "col"), 0 };
        var rects = ((System.Collections.IEnumerable)typeof(ColumnsFromCadCommand).GetMethod("ReadCad", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(command, readArgs)).Cast<object>().ToList();
        Assert.Equal(3, rects.Count);
        // Three placements come back, with the out count at 1 and the `duplicates` field at 1.
        Assert.Equal(1, (int)readArgs[1]);
        Assert.Equal(1, typeof(ColumnsFromCadCommand).GetField("duplicates", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(command));
        T Of<T>(object placement, string field) => (T)placement.GetType().GetField(field)!.GetValue(placement);
        Assert.All(rects, r => Assert.Equal(new[] { 600.0, 300 }, new[] { Of<double>(r, "Width"), Of<double>(r, "Depth") }.Select(v => Math.Round(v / Mm, 9))));
        // All three read as 600 × 300. The upright 300 × 600 one becomes a π/2 rotation rather
        // than a swapped size.
        Assert.Equal(new[] { 0.0, 0, Math.Round(Math.PI / 2, 9) }, rects.Select(r => Math.Round(Of<double>(r, "Rotation"), 9)).OrderBy(a => a));

        var roundArgs = new object[] { CadGeometry.Curves(cad, "ROUND"), 0 };
        var rounds = ((System.Collections.IEnumerable)ModPrivate(typeof(ColumnsFromCadCommand), "ReadCadRound", null, roundArgs)).Cast<object>().ToList();
        // The paired half arcs and the full circle give two round columns. The lone half arc and
        // the line are not read, and the out count comes back 2.
        Assert.Equal(new[] { 305.0, 500 }, rounds.Select(r => Math.Round(Of<double>(r, "Width") / Mm, 9)));
        Assert.Equal(2, (int)roundArgs[1]);

        string[] widths = { "Width", "Foundation Width", "b", "B", "Footing Width" }, lengths = { "Length", "Foundation Length", "h", "H", "Depth" };
        // Returns the first name from each list found on `sym`, so "b" from the widths and "h"
        // from the lengths. No matching name gives null.
        string pA = Call<string>(typeof(ColumnsFromCadCommand), "FindExisting", sym, widths);
        string pB = Call<string>(typeof(ColumnsFromCadCommand), "FindExisting", sym, lengths);
        Assert.Equal(("b", "h"), (pA, pB));
        Assert.Null(Call<string>(typeof(ColumnsFromCadCommand), "FindExisting", sym, new[] { "Diameter" }));
        // Checking type compatibility leaves the symbol count at one.
        Assert.True(Call<bool>(typeof(ColumnsFromCadCommand), "CompatTypeMatches", doc, sym, pA, pB, level));
        Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).ToElements());

        var pool = new List<FamilySymbol> { sym };
        var existing = new Existing.Points(doc, BuiltInCategory.OST_StructuralColumns, level);
        foreach (var f in rects)
        {
            double w = Of<double>(f, "Width"), d = Of<double>(f, "Depth");
            var at = Of<XYZ>(f, "Location");
            if (existing.Match(at, w, d) != Existing.Hit.None) continue;
            existing.Add(at, w, d);
            bool Has(FamilySymbol t, string n, double v) => Call<bool>(typeof(ColumnsFromCadCommand), "Has", t, n, v);
            // Tries the depth in `pA` and the width in `pB` first, then the swapped pair. The base
            // type, at 1 × 1, matches neither way.
            var use = pool.FirstOrDefault(t => Has(t, pA, d) && Has(t, pB, w)) ?? pool.FirstOrDefault(t => Has(t, pA, w) && Has(t, pB, d));
            if (use == null)
            {
                // The first column duplicates an unused "Base_2" with `b` = 300 and `h` = 600. The
                // other two then find it through the first lookup, including the rotated one.
                use = Call<FamilySymbol>(typeof(ColumnsFromCadCommand), "DuplicateUnused", sym, pool, "Base");
                Call<object>(typeof(ColumnsFromCadCommand), "Set", use, pA, d);
                Call<object>(typeof(ColumnsFromCadCommand), "Set", use, pB, w);
            }
            TypeTools.Activate(use);
            var fi = doc.Create.NewFamilyInstance(new XYZ(at.X, at.Y, level.Elevation), use, level, StructuralType.Column);
            // Columns run from `level` up to `top`.
            fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM).Set(top.Id);
        }
        Assert.Equal(new[] { "Base", "Base_2" }, pool.Select(t => t.Name));
        var columns = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
        Assert.Equal(3, columns.Count);
        Assert.All(columns, c => Assert.Same(pool[1], c.Symbol));
        Assert.Equal(300 * Mm, pool[1].LookupParameter("b").AsDouble(), 9);
        // The three columns are read back on their base level, and none on `top`.
        Assert.Equal(3, new Existing.Points(doc, BuiltInCategory.OST_StructuralColumns, level).Count);
        Assert.Equal(0, new Existing.Points(doc, BuiltInCategory.OST_StructuralColumns, top).Count);
    }
}
