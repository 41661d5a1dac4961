/*
 * Drives AiTools.Run against a small in-memory project and checks the dictionaries and lists each
 * tool returns. Read tools report the project, warnings, category counts, elements and parameters.
 * Write tools create levels, grids, views, sheets and schedules or change given elements,
 * alongside the batch tool's checks and the takeoff totals. AiBuild makes a fresh model for every
 * test, so no test sees another's changes. Lengths given to tools are in metres and stored in feet
 * (7 becomes 7 × 3.2808… ft), which several assertions check.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Xunit;
using ZensaRen.Ai;
using S = Localization.UiStrings;

namespace ZensaRen.Tests;

public class AiToolsTests
{
    /// <summary>
    /// Keeps the elements AiBuild makes so tests can compare tool replies with their ids and names.
    /// </summary>
    private sealed class AiModel
    {
        public Document Doc = new() { Title = "Tower" };
        public UIApplication App;
        public UIDocument UiDoc;
        public Level L1, L2;
        public ViewPlan Plan;
        public WallType W1, W2;
        public Wall Wall1, Wall2;
        public Floor Slab;
    }

    // Two levels, a plan, two walls on level 2 and a slab on level 1.
    private static AiModel AiBuild()
    {
        var m = new AiModel();
        var doc = m.Doc;
        m.L1 = Level.Create(doc, 0);
        m.L2 = Level.Create(doc, 10);
        var planType = doc.AddElement(new ViewFamilyType { ViewFamily = ViewFamily.FloorPlan, Name = "Floor Plan" });
        m.Plan = ViewPlan.Create(doc, planType.Id, m.L1.Id);
        var walls = Category.GetCategory(doc, BuiltInCategory.OST_Walls);
        m.W1 = doc.AddElement(new WallType { Name = "W1", Category = walls });
        m.W1.SetCompoundStructure(new CompoundStructure(1.0));
        m.W2 = doc.AddElement(new WallType { Name = "W2", Category = walls });
        // Both walls use W1 and sit on level 2; W2 stays unused until the retype test.
        m.Wall1 = Wall.Create(doc, Line.CreateBound(new XYZ(0, 0, 10), new XYZ(10, 0, 10)), m.W1.Id, m.L2.Id, 10, 0, false, true);
        m.Wall2 = Wall.Create(doc, Line.CreateBound(new XYZ(0, 5, 10), new XYZ(10, 5, 10)), m.W1.Id, m.L2.Id, 10, 0, false, true);
        // Only Wall1 gets a Mark on the instance, while Fire Rating sits on the type W1; the
        // parameter tests rely on this split.
        m.Wall1.AddParameter("Mark", StorageType.String, "A-1");
        m.W1.AddParameter("Fire Rating", StorageType.String, "2h");
        var slabType = doc.AddElement(new FloorType { Name = "S200", Category = Category.GetCategory(doc, BuiltInCategory.OST_Floors) });
        slabType.SetCompoundStructure(new CompoundStructure(1.0));
        var loop = new CurveLoop();
        var p = new[] { new XYZ(0, 0, 0), new XYZ(10, 0, 0), new XYZ(10, 10, 0), new XYZ(0, 10, 0) };
        // (i + 1) % 4 closes the loop: the last edge runs from the fourth corner back to the
        // first, giving a 10 × 10 square.
        for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
        m.Slab = Floor.Create(doc, new[] { loop }, slabType.Id, m.L1.Id);
        m.UiDoc = new UIDocument(doc);
        // The level 1 plan is the active view, which the project-info reply names.
        m.UiDoc.ActiveView = m.Plan;
        m.App = new UIApplication(doc.Application) { ActiveUIDocument = m.UiDoc };
        return m;
    }

    /// <summary>
    /// allowChanges defaults to true so write tools run unless a test passes false.
    /// </summary>
    private static object AiRun(AiModel m, string tool, Dictionary<string, object> args = null, bool allowChanges = true) =>
        AiTools.Run(m.App, tool, args, allowChanges);

    /// <summary>
    /// Fails the test unless the reply is exactly a Dictionary&lt;string, object&gt;, and returns
    /// it typed.
    /// </summary>
    private static Dictionary<string, object> AiDict(object o) => Assert.IsType<Dictionary<string, object>>(o);

    /// <summary>
    /// Boxed long id values; some tests append a double id matching no element, so tools receive
    /// both numeric types.
    /// </summary>
    private static List<object> AiIds(params Element[] elements) => elements.Select(e => (object)e.Id.Value).ToList();

    [Fact]
    public void ReadToolsReportTheProjectItsWarningsAndCounts()
    {
        var m = AiBuild();
        using (var t = new Transaction(m.Doc, "warn"))
        {
            t.Start();
            // Three warnings: two with the same text, one naming both walls and one naming Wall2
            // only, plus one with no elements.
            m.Doc.PostFailure(new FailureMessage("Walls overlap", FailureSeverity.Warning).SetFailingElements(new[] { m.Wall1.Id, m.Wall2.Id }));
            m.Doc.PostFailure(new FailureMessage("Walls overlap", FailureSeverity.Warning).SetFailingElements(new[] { m.Wall2.Id }));
            m.Doc.PostFailure(new FailureMessage("Room not enclosed", FailureSeverity.Warning));
            t.Commit();
        }
        m.UiDoc.Selection.SetElementIds(new[] { m.Wall1.Id });

        var info = AiDict(AiRun(m, S.Nr()));
        Assert.Equal("Tower", info[S.kY()]);
        // 1 matches the single wall selected above.
        Assert.Equal(1, info[S.nM()]);
        Assert.Equal(m.Plan.Name, AiDict(info[S.nl()])[S.Ik()]);
        var levels = ((List<object>)info[S.G()]).Select(AiDict).ToList();
        Assert.Equal(new[] { m.L1.Name, m.L2.Name }, levels.Select(l => l[S.Ik()]));
        // Level 2 sits at 10 ft, reported as 10 × 0.3048 = 3.048.
        Assert.Equal(3.048, levels[1][S.OF()]);

        var warnings = AiDict(AiRun(m, S.Ns()));
        // All three warnings are counted. The first entry groups the two with the same text, so
        // its S.gn() is 2 and its id list keeps Wall2 twice, once per warning.
        Assert.Equal(3, warnings[S.nn()]);
        var first = AiDict(((List<object>)warnings[S.nO()])[0]);
        Assert.Equal("Walls overlap", first[S.Nn()]);
        Assert.Equal(2, first[S.gn()]);
        Assert.Equal(new object[] { m.Wall1.Id.Value, m.Wall2.Id.Value, m.Wall2.Id.Value }, (List<object>)first[S.gw()]);

        var counts = ((List<object>)AiRun(m, S.Nt())).Select(AiDict).ToDictionary(c => (string)c[S.NL()], c => c[S.gn()]);
        Assert.Equal(2, counts["Walls"]);
        Assert.Equal(1, counts["Floors"]);
        // Levels are left out of the counts even though the model has two.
        Assert.False(counts.ContainsKey("Levels"));
    }

    [Fact]
    public void ReadToolsListSelectedElementsAndTheirParameters()
    {
        var m = AiBuild();
        // "walls" finds Walls, so case doesn't matter. S.no() counts both walls while the
        // described list, with S.Nw() at 1.0, holds one entry.
        var list = AiDict(AiRun(m, S.Nu(), new() { [S.NL()] = "walls", [S.Nw()] = 1.0 }));
        Assert.Equal("Walls", list[S.NL()]);
        Assert.Equal(2, list[S.no()]);
        Assert.Equal(1, list[S.nP()]);
        var described = AiDict(((List<object>)list[S.np()]).Single());
        Assert.Equal(m.Wall1.Id.Value, described[S.IL()]);
        Assert.Equal("W1", described[S.kJ()]);
        Assert.Equal(m.L2.Name, described[S.nK()]);
        // An unknown category yields a dictionary carrying S.gx() rather than an exception.
        Assert.True(AiDict(AiRun(m, S.Nu(), new() { [S.NL()] = "no such thing" })).ContainsKey(S.gx()));

        m.UiDoc.Selection.SetElementIds(new[] { m.Wall2.Id, m.Slab.Id });
        var selection = AiDict(AiRun(m, S.Nx()));
        Assert.Equal(2, selection[S.gn()]);
        // Elements come back in selection order.
        Assert.Equal(new object[] { m.Wall2.Id.Value, m.Slab.Id.Value }, ((List<object>)selection[S.np()]).Select(d => AiDict(d)[S.IL()]));

        // 'mark' finds Mark, and the reply keys it by the spelling asked for. The type's Fire
        // Rating is found through the instance, and the unknown id gets its own entry with S.gx().
        var named = ((List<object>)AiRun(m, S.Ny(), new() { [S.gw()] = AiIds(m.Wall1).Append(123456789.0).ToList(), [S.Nz()] = new List<object> { "mark", "Fire Rating" } })).Select(AiDict).ToList();
        Assert.Equal("A-1", named[0]["mark"]);
        Assert.Equal("2h", named[0]["Fire Rating"]);
        Assert.True(named[1].ContainsKey(S.gx()));
        // With no names given, instance parameters come under S.nq(), the type name under S.nR()
        // and type parameters under S.nr().
        var all = AiDict(((List<object>)AiRun(m, S.Ny(), new() { [S.gw()] = AiIds(m.Wall1) })).Single());
        Assert.Equal("A-1", AiDict(all[S.nq()])["Mark"]);
        Assert.Equal("W1", all[S.nR()]);
        Assert.Equal("2h", AiDict(all[S.nr()])["Fire Rating"]);
    }

    [Fact]
    public void WriteToolsCreateLevelsGridsViewsSheetsAndSchedulesWithoutAsking()
    {
        // Static, so the false set here stays for the rest of the process.
        AiTools.AskBeforeChanges = false;
        var m = AiBuild();
        var doc = m.Doc;
        int levels = doc.Elements.OfType<Level>().Count();
        // With allowChanges false the level tool answers with S.gx() and the level count is
        // unchanged.
        Assert.True(AiDict(AiRun(m, S.OE(), new() { [S.Ik()] = "Roof", [S.OF()] = 7.0 }, allowChanges: false)).ContainsKey(S.gx()));
        Assert.Equal(levels, doc.Elements.OfType<Level>().Count());

        var level = AiDict(AiRun(m, S.OE(), new() { [S.Ik()] = "Roof", [S.OF()] = 7.0 }));
        var roof = (Level)doc.GetElement(new ElementId((long)level[S.IL()]));
        Assert.Equal("Roof", roof.Name);
        // 7 m stored as 7 × 3.280839895013123 ft, compared to nine decimal places.
        Assert.Equal(7.0 * 3.280839895013123, roof.Elevation, 9);

        var grid = AiDict(AiRun(m, S.Of(), new() { [S.Og()] = 0.0, [S.OH()] = 0.0, [S.Oh()] = 10.0, [S.OI()] = 0.0, [S.Ik()] = "A" }));
        var made = (Grid)doc.GetElement(new ElementId((long)grid[S.IL()]));
        Assert.Equal("A", made.Name);
        Assert.Equal(10 * 3.280839895013123, made.Curve.Length, 9);
        // A call giving only S.Oh() = 0.01 is refused, leaving just the first grid.
        Assert.True(AiDict(AiRun(m, S.Of(), new() { [S.Oh()] = 0.01 })).ContainsKey(S.gx()));
        Assert.Single(doc.Elements.OfType<Grid>());

        // The level is found regardless of case, and the new plan also becomes the active view.
        var plan = AiDict(AiRun(m, S.ON(), new() { [S.nK()] = "roof", [S.Ik()] = "Roof plan" }));
        var roofPlan = (ViewPlan)doc.GetElement(new ElementId((long)plan[S.IL()]));
        Assert.Equal(roof, roofPlan.GenLevel);
        Assert.Equal(roofPlan, m.UiDoc.ActiveView);

        // View names that match nothing are listed under S.oX() instead of failing the sheet; only
        // the roof plan is placed.
        var sheet = AiDict(AiRun(m, S.OP(), new() { [S.JL()] = "S-01", [S.Ik()] = "General", [S.iW()] = new List<object> { "Roof plan", "nowhere" } }));
        var made2 = (ViewSheet)doc.GetElement(new ElementId((long)sheet[S.IL()]));
        Assert.Equal(("S-01", "General"), (made2.SheetNumber, made2.Name));
        Assert.Equal(new[] { roofPlan.Id }, made2.GetAllViewports().Select(id => ((Viewport)doc.GetElement(id)).ViewId));
        Assert.Equal(new object[] { "nowhere" }, (List<object>)sheet[S.oX()]);

        // 'mark' becomes the field Mark, and the unknown Colour is listed under S.lW() without
        // adding a field.
        var schedule = AiDict(AiRun(m, S.OR(), new() { [S.NL()] = "Walls", [S.Ik()] = "Wall list", [S.lt()] = new List<object> { "mark", "Colour" } }));
        var made3 = (ViewSchedule)doc.GetElement(new ElementId((long)schedule[S.IL()]));
        Assert.Equal("Wall list", made3.Name);
        Assert.Equal("Mark", made3.Definition.GetField(0).GetName());
        Assert.Equal(1, made3.Definition.GetFieldCount());
        Assert.Equal(new object[] { "Colour" }, (List<object>)schedule[S.lW()]);
    }

    [Fact]
    public void WriteToolsMoveRetypeAndSetParametersOfTheGivenElements()
    {
        AiTools.AskBeforeChanges = false;
        var m = AiBuild();
        // A move of 1.0 shifts Wall1's start from x = 0 to 3.2808… ft; Wall2, not listed, stays at
        // 0.
        var moved = AiDict(AiRun(m, S.Oi(), new() { [S.gw()] = AiIds(m.Wall1), [S.Oj()] = 1.0 }));
        Assert.Equal(1, moved[S.oL()]);
        Assert.Equal(3.280839895013123, ((LocationCurve)m.Wall1.Location).Curve.GetEndPoint(0).X, 9);
        Assert.Equal(0, ((LocationCurve)m.Wall2.Location).Curve.GetEndPoint(0).X);

        // 'w2' finds W2, so both walls change type.
        var retyped = AiDict(AiRun(m, S.OM(), new() { [S.gw()] = AiIds(m.Wall1, m.Wall2), [S.nR()] = "w2" }));
        Assert.Equal(2, retyped[S.oR()]);
        Assert.All(new[] { m.Wall1, m.Wall2 }, w => Assert.Equal(m.W2.Id, w.GetTypeId()));
        // An unknown type name is refused and Wall1 keeps W2.
        Assert.True(AiDict(AiRun(m, S.OM(), new() { [S.gw()] = AiIds(m.Wall1), [S.nR()] = "W9" })).ContainsKey(S.gx()));
        Assert.Equal(m.W2.Id, m.Wall1.GetTypeId());

        m.Wall2.AddParameter("Mark", StorageType.String, "old");
        // Four ids: two walls with Mark, the slab without one, and an id matching no element. Two
        // are set and the other two are listed under S.lU().
        var set = AiDict(AiRun(m, S.nF(), new() { [S.gw()] = AiIds(m.Wall1, m.Wall2, m.Slab).Append(123456789.0).ToList(), [S.nG()] = "mark", [S.GL()] = "B-2" }));
        Assert.Equal(2, set[S.ns()]);
        Assert.Equal(2, ((List<object>)set[S.lU()]).Count);
        Assert.Equal("B-2", m.Wall1.LookupParameter("Mark").AsString());
        Assert.Equal("B-2", m.Wall2.LookupParameter("Mark").AsString());
        // When nothing can be set the reply carries S.gx().
        Assert.True(AiDict(AiRun(m, S.nF(), new() { [S.gw()] = new List<object> { 123456789.0 }, [S.nG()] = "Mark", [S.GL()] = "C" })).ContainsKey(S.gx()));
    }

    [Fact]
    public void BatchWithAStepOutsideTheBatchToolsIsRefusedBeforeAnyChange()
    {
        var m = AiBuild();
        int levels = m.Doc.Elements.OfType<Level>().Count();
        // Every step carries the level tool's arguments, whatever tool it names.
        Dictionary<string, object> Step(string tool) => new() { [S.Lv()] = tool, [S.kM()] = new Dictionary<string, object> { [S.Ik()] = "B1", [S.OF()] = 3.0 } };

        // The unknown tool is named in the error; the valid level step before it must not have
        // run, as the final count checks.
        var refused = AiDict(AiRun(m, S.Ov(), new() { [S.Ox()] = new List<object> { Step(S.OE()), Step("erase_everything") } }));
        Assert.Contains("erase_everything", (string)refused[S.gx()]);
        // A read tool is not accepted as a batch step, and an empty step list is refused too.
        var readStep = AiDict(AiRun(m, S.Ov(), new() { [S.Ox()] = new List<object> { Step(S.OE()), Step(S.Nr()) } }));
        Assert.True(readStep.ContainsKey(S.gx()));
        Assert.True(AiDict(AiRun(m, S.Ov(), new() { [S.Ox()] = new List<object>() })).ContainsKey(S.gx()));
        // No batch created a level, so every step is checked before any runs.
        Assert.Equal(levels, m.Doc.Elements.OfType<Level>().Count());
    }

    [Fact]
    public void TakeoffRowsSumEachCategoryPerLevelAndType()
    {
        var m = AiBuild();
        m.L2.Name = "Level" + S.fz() + "2";
        var column = new FamilySymbol { Name = "C40" };
        m.Doc.AddElement(column);
        column.Family = m.Doc.AddElement(new Family { Name = "Concrete column" });
        column.Category = Category.GetCategory(m.Doc, BuiltInCategory.OST_StructuralColumns);
        // A family symbol must be activated before instances of it are placed.
        column.Activate();
        m.Doc.Create.NewFamilyInstance(new XYZ(0, 0, 0), column, m.L1, StructuralType.Column);

        var takeoff = AiDict(AiRun(m, S.Os()));
        Assert.False(takeoff.ContainsKey(S.gx()));
        var rows = ((List<object>)takeoff[S.oa()]).Select(AiDict).ToDictionary(r => (string)r[S.NL()]);
        Assert.Equal(("Level 2", 2), ((string)rows["Walls"][S.nK()], (int)rows["Walls"][S.gn()]));
        Assert.EndsWith("W1", (string)rows["Walls"][S.kJ()]);
        // Two 10 × 10 × 1 ft walls make 200 ft³, and 200 × 0.0283168 gives 5.663 m³.
        Assert.Equal(5.663, rows["Walls"][S.aCa()]);
        Assert.Equal("Level 1", rows["Floors"][S.nK()]);
        // The 10 × 10 ft slab is 100 ft², and 100 × 0.0929 gives 9.29 m².
        Assert.Equal(9.29, rows["Floors"][S.aCB()]);
        Assert.Equal("Level 1", rows["Structural Columns"][S.nK()]);
        Assert.StartsWith("Concrete column", (string)rows["Structural Columns"][S.kJ()]);
        Assert.EndsWith("C40", (string)rows["Structural Columns"][S.kJ()]);
        // 8.495 equals the walls' 200 ft³ plus the slab's 100 ft³, converted: 300 ft³ ≈ 8.495 m³.
        Assert.Equal(8.495, takeoff[S.Pg()]);
        // Groups come sorted by category name.
        Assert.Equal(new[] { "Floors", "Structural Columns", "Walls" }, ((List<object>)takeoff[S.PH()]).Select(g => (string)AiDict(g)[S.NL()]));
    }
}
