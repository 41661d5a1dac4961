using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;
using ZensaRen.Commands;
using ZensaRen.Infrastructure;

namespace ZensaRen.Tests;

public class ModellingTests
{
    const double Mm = 1 / 304.8;

    static List<Curve> ModRect(double x0, double y0, double x1, double y1, double z = 0)
    {
        var p = new[] { new XYZ(x0, y0, z), new XYZ(x1, y0, z), new XYZ(x1, y1, z), new XYZ(x0, y1, z) };
        return Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(p[i], p[(i + 1) % 4])).ToList();
    }

    static CurveLoop ModLoop(IEnumerable<Curve> curves)
    {
        var loop = new CurveLoop();
        foreach (var c in curves) loop.Append(c);
        return loop;
    }

    static FamilySymbol ModSymbol(Document doc, BuiltInCategory cat, string family, string name, params (string Name, double Value)[] sizes)
    {
        var fam = doc.AddElement(new Family { Name = family, Category = Category.GetCategory(doc, cat) });
        var sym = doc.AddElement(new FamilySymbol { Family = fam, Name = name });
        foreach (var (n, v) in sizes) sym.AddParameter(n, StorageType.Double, v);
        return sym;
    }

    static FloorType ModFloorType(Document doc, string name, double mm, bool foundation = false)
    {
        var t = doc.AddElement(new FloorType { Name = name, IsFoundationSlab = foundation });
        t.SetCompoundStructure(new CompoundStructure(mm * Mm));
        return t;
    }

    static T ModCall<T>(Type type, string name, params object[] args) =>
        (T)type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)!.Invoke(null, args);

    [Fact]
    public void BeamsFromOutlinesArePlacedSizedAndMatchedOnTheirLevel()
    {
        var doc = new Document();
        var level = Level.Create(doc, 10);
        var sym = ModSymbol(doc, BuiltInCategory.OST_StructuralFraming, "Beam", "Base", ("FV", 0.5), ("Fw", 1.0));
        var axes = new List<Tuple<Curve, double>>
        {
            Tuple.Create((Curve)Line.CreateBound(new XYZ(0, 0, 0), new XYZ(4000 * Mm, 0.001, 0)), 300 * Mm),
            Tuple.Create((Curve)Line.CreateBound(new XYZ(0, 2000 * Mm, 0), new XYZ(0, 5000 * Mm, 0)), 250 * Mm),
        };
        var maker = new BeamTools.TypeMaker(doc, sym, "B", true);
        var existing = new Existing.Beams(doc, level);
        foreach (var (axis, width) in axes)
        {
            Assert.Equal(Existing.Hit.None, existing.Match(axis, width, 600 * Mm, level.ProjectElevation));
            BeamTools.Place(doc, axis, maker.Get(width, 600 * Mm), level, true, 0);
            existing.Add(axis, width, 600 * Mm, level.ProjectElevation);
        }
        Assert.Equal(2, maker.NewTypes);
        var beams = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
        Assert.Equal(2, beams.Count);
        Assert.All(beams, b => Assert.Equal(level.Id, b.LevelId));
        Assert.Equal(300 * Mm, beams[0].Symbol.LookupParameter("FV").AsDouble(), 6);
        Assert.Equal(600 * Mm, beams[0].Symbol.LookupParameter("Fw").AsDouble(), 6);
        var placed = ((LocationCurve)beams[0].Location).Curve;
        Assert.Equal(10, placed.GetEndPoint(0).Z, 9);
        Assert.Equal(placed.GetEndPoint(0).Y, placed.GetEndPoint(1).Y, 9);

        // A second run reads the placed beams back: the same size matches, another size on that axis differs.
        var again = new Existing.Beams(doc, level);
        Assert.Equal(2, again.Count);
        Assert.Equal(Existing.Hit.Same, again.Match(axes[0].Item1, 300 * Mm, 600 * Mm, 10));
        Assert.Equal(Existing.Hit.Different, again.Match(axes[0].Item1, 400 * Mm, 600 * Mm, 10));
        Assert.Equal(Existing.Hit.Different, again.Match(axes[0].Item1, 300 * Mm, 800 * Mm, 10));
        Assert.Equal(Existing.Hit.None, again.Match(axes[0].Item1, 300 * Mm, 600 * Mm, 12));
        Assert.Equal(0, new Existing.Beams(doc, Level.Create(doc, 20)).Count);
    }

    [Fact]
    public void BeamTypesAreReusedByNameOrSizeAndSlabThicknessIsTheCommonestOnTheLevel()
    {
        var doc = new Document();
        var level = Level.Create(doc, 0);
        var sym = ModSymbol(doc, BuiltInCategory.OST_StructuralFraming, "Beam", "Base", ("FT", 0.5), ("Fv", 1.0));
        var sized = (FamilySymbol)sym.Duplicate("Any name");
        sized.LookupParameter("FT").Set(200 * Mm);
        sized.LookupParameter("Fv").Set(400 * Mm);

        var byDims = new BeamTools.TypeMaker(doc, sym, "B", true);
        Assert.Same(sized, byDims.Get(200 * Mm, 400 * Mm));
        var fresh = byDims.Get(200 * Mm, 500 * Mm);
        Assert.NotSame(sized, fresh);
        Assert.Same(fresh, byDims.Get(200 * Mm, 500 * Mm));
        Assert.Equal(1, byDims.NewTypes);
        Assert.True(fresh.IsActive);

        var byName = new BeamTools.TypeMaker(doc, sym, "B", false);
        Assert.Same(fresh, byName.Get(200 * Mm, 500 * Mm));
        Assert.NotSame(sized, byName.Get(200 * Mm, 400 * Mm));
        Assert.Equal(1, byName.NewTypes);

        var plain = ModSymbol(doc, BuiltInCategory.OST_StructuralFraming, "Plain", "Only");
        var none = new BeamTools.TypeMaker(doc, plain, "B", true);
        Assert.False(none.HasSizeParams);
        Assert.Same(plain, none.Get(300 * Mm, 600 * Mm));
        Assert.Equal(0, none.NewTypes);

        var beam = BeamTools.Place(doc, new XYZ(0, 0, 5), new XYZ(10, 0.05, 5), fresh, level, true, 0.5);
        Assert.Equal(0.5, beam.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION).AsDouble());
        Assert.Equal(0.5, beam.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION).AsDouble());
        var axis = ((LocationCurve)beam.Location).Curve;
        Assert.Equal(0.025, axis.GetEndPoint(0).Y, 9);
        Assert.Equal(0.025, axis.GetEndPoint(1).Y, 9);
        Assert.Equal(0, axis.GetEndPoint(0).Z, 9);

        Assert.Equal(300.0, ModCall<double>(typeof(BeamsCommand), "SlabThickness", doc, level));
        var other = Level.Create(doc, 12);
        var square = new List<CurveLoop> { ModLoop(ModRect(0, 0, 5, 5)) };
        foreach (var mm in new[] { 200, 200, 250, 250 })
            Floor.Create(doc, square, ModFloorType(doc, "F" + doc.Elements.Count(), mm).Id, level.Id);
        foreach (var mm in new[] { 180, 180, 180 })
            Floor.Create(doc, square, ModFloorType(doc, "G" + doc.Elements.Count(), mm).Id, other.Id);
        Assert.Equal(250.0, ModCall<double>(typeof(BeamsCommand), "SlabThickness", doc, level));
        Assert.Equal(180.0, ModCall<double>(typeof(BeamsCommand), "SlabThickness", doc, other));
    }

    static object ModPrivate(Type type, string name, Type[] types, params object[] args) =>
        (types == null ? type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static) : type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static, types))!.Invoke(null, args);

    [Fact]
    public void RibsRunAcrossASlabAroundItsOpeningAndAsBeamSystems()
    {
        var doc = new Document();
        var level = Level.Create(doc, 3);
        var slab = Floor.Create(doc, new List<CurveLoop> { ModLoop(ModRect(0, 0, 20, 10)), ModLoop(ModRect(8, 4, 12, 6)) }, ModFloorType(doc, "S", 250).Id, level.Id);
        var sym = ModSymbol(doc, BuiltInCategory.OST_StructuralFraming, "Rib", "Base", ("FT", 0.5), ("Fv", 1.0));

        var loops = (List<List<Curve>>)ModPrivate(typeof(RibsCommand), "Outlines", new[] { typeof(Document), typeof(Floor) }, doc, slab);
        Assert.Equal(2, loops.Count);
        Assert.Equal(200, Loops.Area(Loops.Polygon(loops[0])), 6);
        var outline = Tuple.Create(loops, XYZ.BasisX);

        var runs = RibsCommand.BuildBeamLines(outline, 0.5, 2, 0);
        Assert.Equal(6, runs.Count);
        Assert.Equal(new[] { 1.0, 3, 5, 5, 7, 9 }, runs.Select(r => Math.Round(r.Item1.Y, 9)).OrderBy(y => y));
        var cut = runs.Where(r => Math.Abs(r.Item1.Y - 5) < 1e-9).OrderBy(r => r.Item1.X).ToList();
        Assert.Equal(new[] { 0.0, 8, 12, 20 }, new[] { cut[0].Item1.X, cut[0].Item2.X, cut[1].Item1.X, cut[1].Item2.X }.Select(x => Math.Round(x, 9)));
        Assert.Equal(new[] { 2.5, 7.5 }, RibsCommand.BuildBeamLines(outline, 0.5, 0, 3).Where(r => r.Item1.X < 1e-9).Select(r => Math.Round(r.Item1.Y, 9)).Where(y => y != 5).OrderBy(y => y));
        Assert.Equal(2, RibsCommand.BuildBeamLines(outline, 0.5, 50, 0).Count);
        Assert.Empty(RibsCommand.BuildBeamLines(Tuple.Create(new List<List<Curve>> { ModRect(0, 0, 20, 0.8) }, XYZ.BasisX), 0.5, 50, 0));
        Assert.Single(RibsCommand.BuildBeamLines(Tuple.Create(new List<List<Curve>> { ModRect(0, 0, 0.5, 10) }, XYZ.BasisY), 0.2, 5, 0));

        var maker = new BeamTools.TypeMaker(doc, sym, "R", false);
        var existing = new Existing.Beams(doc, level);
        foreach (var run in runs)
        {
            var curve = Line.CreateBound(run.Item1, run.Item2);
            Assert.Equal(Existing.Hit.None, existing.Match(curve, 0.5, 1.0, level.ProjectElevation));
            existing.Add(curve, 0.5, 1.0, level.ProjectElevation);
            BeamTools.Place(doc, run.Item1, run.Item2, maker.Get(0.5, 1.0), level, true, 0);
        }
        Assert.Equal(6, new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).GetElementCount());

        var notes = new List<string>();
        var outlines = new List<Tuple<List<List<Curve>>, XYZ>> { outline };
        var other = Level.Create(doc, 9);
        var kept = ModPrivate(typeof(RibsCommand), "ClipByBeams", null, doc, other, outlines, notes, 0);
        Assert.Same(outlines, kept);

        var plane = SketchPlane.Create(doc, level.Id);
        var system = (BeamSystem)ModPrivate(typeof(RibsCommand), "CreateSystem", null, doc, loops, new XYZ(2, 0, 5), plane, level, notes);
        Assert.Empty(notes);
        Assert.Equal(8, system.Profile.Cast<Curve>().Count());
        Assert.Equal(XYZ.BasisX.X, system.Direction.X, 9);
        Assert.All(system.Profile.Cast<Curve>(), c => Assert.Equal(3, c.GetEndPoint(0).Z, 9));
        system.LayoutRule = new LayoutRuleFixedNumber(4);
        system.BeamType = maker.Get(0.5, 1.0);
        Assert.NotEmpty(system.GetBeamIds());

    }
}
