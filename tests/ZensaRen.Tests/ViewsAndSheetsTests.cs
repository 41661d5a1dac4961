/*
 * Exercises the view, sheet and annotation commands through their private members, reached by
 * reflection instead of running each command end to end. Each test builds a small document in
 * code, with levels, plans, grids, columns, walls or sheets, then calls one or two command helpers
 * and checks the returned plan objects, created dimensions, overrides or parameter values. Nested
 * private types are made with VsNew and their fields filled by name, so a renamed field or a
 * changed parameter count fails at run time, not at compile time. Every test makes its own
 * Document, so no state is shared between them.
 */
using System.Collections;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Helpers;
using Localization;
using Xunit;
using ZensaRen.Commands;
using ZensaRen.Infrastructure;

namespace ZensaRen.Tests;

public class ViewsAndSheetsTests
{
    // ---- helpers -------------------------------------------------------------------------------

    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    /// <summary>
    /// Picks the method by name and argument count only; Single throws when no method or more than
    /// one overload matches, so two overloads with the same count cannot be told apart. A null
    /// target calls a static method.
    /// </summary>
    private static object VsCallOn(Type type, string name, object target, params object[] args) =>
        type.GetMethods(Any).Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target, args);

    private static object VsCall(Type type, string name, params object[] args) => VsCallOn(type, name, null, args);

    /// <summary>
    /// GetField returns null for an unknown name, so a misspelt field ends in a
    /// NullReferenceException instead of a clear message.
    /// </summary>
    private static T VsGet<T>(object o, string field) => (T)o.GetType().GetField(field, Any).GetValue(o);

    private static void VsSet(object o, string field, object value) => o.GetType().GetField(field, Any).SetValue(o, value);

    /// <summary>
    /// The true argument lets Activator use a non-public parameterless constructor, so the nested
    /// type needs one; the fields are then set one by one.
    /// </summary>
    private static object VsNew(Type owner, string nested, params (string Field, object Value)[] fields)
    {
        var o = Activator.CreateInstance(owner.GetNestedType(nested, Any), true);
        foreach (var (f, v) in fields) VsSet(o, f, v);
        return o;
    }

    /// <summary>
    /// The level sits at the given elevation and the plan comes from a floor-plan view family type
    /// made here, so each call yields a fresh document with exactly one plan.
    /// </summary>
    private static (Document Doc, Level Level, ViewPlan Plan) VsPlanDoc(double scaleElevation = 0)
    {
        var doc = new Document();
        var level = Level.Create(doc, scaleElevation);
        var type = doc.AddElement(new ViewFamilyType { ViewFamily = ViewFamily.FloorPlan, Name = "Floor Plan" });
        return (doc, level, ViewPlan.Create(doc, type.Id, level.Id));
    }

    private static Grid VsGrid(Document doc, double x0, double y0, double x1, double y1) =>
        Grid.Create(doc, Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)));

    private static FamilySymbol VsSymbol(Document doc, BuiltInCategory category, string name)
    {
        var family = doc.AddElement(new Family { Name = name + " family" });
        var symbol = doc.AddElement(new FamilySymbol { Family = family, Name = name, Category = Category.GetCategory(doc, category) });
        symbol.Activate();
        return symbol;
    }

    /// <summary>
    /// A box from (x0, y0) to (x1, y1), extruded upward from z0 by h; the defaults give a solid 3
    /// units tall standing on z 0.
    /// </summary>
    private static Solid VsBox(double x0, double y0, double x1, double y1, double z0 = 0, double h = 3)
    {
        var loop = new CurveLoop();
        var p = new[] { new XYZ(x0, y0, z0), new XYZ(x1, y0, z0), new XYZ(x1, y1, z0), new XYZ(x0, y1, z0) };
        for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
        return GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, XYZ.BasisZ, h);
    }

    /// <summary>
    /// A square of side 2 × half centred on (cx, cy) at z 0; (0, 0, 0.5) gives corners at ±0.5.
    /// </summary>
    private static List<Curve> VsRect(double cx, double cy, double half)
    {
        var p = new[] { new XYZ(cx - half, cy - half, 0), new XYZ(cx + half, cy - half, 0), new XYZ(cx + half, cy + half, 0), new XYZ(cx - half, cy + half, 0) };
        return Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(p[i], p[(i + 1) % 4])).ToList();
    }

    /// <summary>
    /// Every dimension in the document, in the order it was added.
    /// </summary>
    private static List<Dimension> VsDims(Document doc) => doc.Elements.OfType<Dimension>().ToList();

    // ---- renumber grids ------------------------------------------------------------------------

    [Fact]
    public void RenumberGridsPlanNumbersEachDirectionByPosition()
    {
        var doc = new Document();
        var h0 = VsGrid(doc, 0, 10, 50, 10);
        var h1 = VsGrid(doc, 50, 0, 0, 0);          // drawn backwards: still the X direction
        var h2 = VsGrid(doc, 0, 20, 50, 20);
        var v0 = VsGrid(doc, 5, 0, 5, 30);
        var v1 = VsGrid(doc, -5, 30, -5, 0);
        // d0 and d1 are parallel at 30°, with d1 offset by 5 in Y; lone runs at 60° and has no
        // parallel partner.
        var d0 = VsGrid(doc, 0, 0, 10 * Math.Cos(Math.PI / 6), 10 * Math.Sin(Math.PI / 6));
        var d1 = VsGrid(doc, 0, 5, 10 * Math.Cos(Math.PI / 6), 5 + 10 * Math.Sin(Math.PI / 6));
        var lone = VsGrid(doc, 0, 0, 10 * Math.Cos(Math.PI / 3), 10 * Math.Sin(Math.PI / 3));
        // A curved grid; it is expected to be counted in SkippedCount and kept out of every label
        // list.
        var arc = Grid.Create(doc, Arc.Create(new XYZ(0, 0, 0), 10, 0, Math.PI / 2, XYZ.BasisX, XYZ.BasisY));
        var pool = new List<Grid> { h0, h1, h2, v0, v1, d0, d1, lone, arc };

        // All five flags false and ownSeries left at its default: axis-aligned grids are labelled
        // per direction and off-axis ones get their own labels.
        var plan = RenumberGridsCommand.Compute(pool, false, false, false, false, false);
        // Labels follow position along Y, not drawing direction: h1 at y 0 gets "1" though it is
        // drawn from x 50 to 0, then h0 at 10 and h2 at 20.
        Assert.Equal(new[] { (h1, "1"), (h0, "2"), (h2, "3") }, plan.PrimaryLabels.Select(kv => (kv.Key, kv.Value)));
        // Vertical grids are ordered by X: v1 at -5 comes before v0 at 5.
        Assert.Equal(new[] { (v1, "1"), (v0, "2") }, plan.SecondaryLabels.Select(kv => (kv.Key, kv.Value)));
        Assert.Equal(1, plan.SkippedCount);
        // Both off-axis directions land in GroupLabels, the 30° pair ahead of the lone 60° grid,
        // and within the pair d1 comes before d0.
        Assert.Equal(new[] { d1, d0, lone }, plan.GroupLabels.Select(kv => kv.Key));
        // Each of the three off-axis grids gets a label of its own; none is shared.
        Assert.Equal(3, plan.GroupLabels.Select(kv => kv.Value).Distinct().Count());
        // Two notes are expected for this pool.
        Assert.Equal(2, plan.Notes.Count);
        Assert.DoesNotContain(arc, plan.AllEntries().Select(kv => kv.Key));

        // Reversed order on both axes; without own series the off-axis groups join the nearer axis.
        var reversed = RenumberGridsCommand.Compute(pool, false, true, false, true, false, ownSeries: false);
        // The filter keeps only the horizontal grids, because the primary list now also holds the
        // 30° grids; among them the order runs from y 20 down to 0.
        Assert.Equal(new[] { h2, h0, h1 }, reversed.PrimaryLabels.Select(kv => kv.Key).Where(g => g == h0 || g == h1 || g == h2));
        // Five entries: the three horizontal grids plus d0 and d1, whose 30° lies nearer X than Y.
        Assert.Equal(5, reversed.PrimaryLabels.Count);
        // Three entries: v0, v1 and lone, whose 60° lies nearer Y.
        Assert.Equal(3, reversed.SecondaryLabels.Count);
        Assert.Empty(reversed.GroupLabels);
        // With the order reversed, v0 at x 5 now comes before v1 at x -5.
        Assert.Equal(v0, reversed.SecondaryLabels.First(kv => kv.Key == v0 || kv.Key == v1).Key);
    }

    [Fact]
    public void GridLabelsCountLikeBijectiveNumbers()
    {
        // Label takes a zero-based index, whether to use letters, and a further flag that these
        // checks leave false.
        string Label(int i, bool letters, bool alt = false) => (string)VsCall(typeof(RenumberGridsCommand), "Label", i, letters, alt);
        // Numeric labels are one-based: index 0 gives "1" and index 26 gives "27".
        Assert.Equal("1", Label(0, false));
        Assert.Equal("27", Label(26, false));
        // n is the length of the letter series the labels are drawn from.
        int n = UiStrings.zI().Length;
        // Every index below n yields a label of the same length, the run of single symbols.
        Assert.Equal(Label(0, true).Length, Label(n - 1, true).Length);
        // Past the last single label, counting carries as in bijective numbering. Index n repeats
        // the first symbol, n + 1 pairs the first symbol with the second, and 2n starts the run
        // led by the second symbol.
        Assert.Equal(Label(0, true)[0] + Label(0, true), Label(n, true));
        Assert.Equal(Label(0, true)[0] + Label(1, true), Label(n + 1, true));
        Assert.Equal(Label(1, true)[0] + Label(0, true), Label(2 * n, true));
    }

    // ---- extend levels -------------------------------------------------------------------------

    [Fact]
    public void ExtendLevelsTakesItsRangeFromTheOutermostGridsShownInTheSection()
    {
        var doc = new Document();
        var section = doc.AddElement(new ViewSection { Name = "Section 1" });
        // Reads the range along the section's RightDirection from the grids the section shows; it
        // is null while no grid exists.
        double[] Range() => (double[])VsCall(typeof(ExtendLevelsCommand), "FirstLastGridRange", doc, section, section.RightDirection);

        Assert.Null(Range());
        VsGrid(doc, 4, -10, 4, 10);
        VsGrid(doc, 30, -10, 30, 10);
        // A grid running across the section's direction; its start at x -2 becomes the lower
        // bound, since both vertical grids lie further right.
        VsGrid(doc, -2, 5, 12, 5);
        var hidden = VsGrid(doc, 80, -10, 80, 10);
        // Hidden in the section, so its x of 80 must not widen the range.
        section.HideElements(new[] { hidden.Id });
        // The expected pair is the smallest and largest position reached: -2 from the horizontal
        // grid and 30 from the farther vertical grid.
        Assert.Equal(new[] { -2.0, 30.0 }, Range());
    }

    // ---- colour by parameter -------------------------------------------------------------------

    [Fact]
    public void ColourByParameterGroupsTheCategoryByTheChosenValue()
    {
        var (doc, level, plan) = VsPlanDoc();
        var t = typeof(ColorByParameterCommand);
        var symbol = VsSymbol(doc, BuiltInCategory.OST_StructuralColumns, "C1");
        // Material lives on the type, so it has to be read through each column's symbol.
        symbol.AddParameter("Material", StorageType.String, "Concrete");
        var cols = Enumerable.Range(0, 4).Select(i => doc.Create.NewFamilyInstance(new XYZ(i * 10, 0, 0), symbol, level, StructuralType.Column)).ToList();
        cols[0].AddParameter("Mark", StorageType.String, "b-7");
        cols[1].AddParameter("Mark", StorageType.String, "A-1");
        cols[2].AddParameter("Mark", StorageType.String, "b-7");
        // A mark made only of whitespace, expected to fall into the no-value group and not to form
        // a value of its own.
        cols[3].AddParameter("Mark", StorageType.String, " ");
        // StorageType.None carries no readable value, so this parameter must not be offered as a
        // source.
        cols[3].AddParameter("Blank", StorageType.None);
        // The four columns as the plan shows them; every Collect call below works on this group.
        var shown = new FilteredElementCollector(doc, plan.Id).WhereElementIsNotElementType().Where(e => e.Category?.Id == cols[0].Category.Id).ToList();
        var group = VsNew(t, "CategoryGroup", ("Category", cols[0].Category), ("Elements", shown));

        // Each source is reduced to its name and whether it comes from the type, so the list can
        // be compared as tuples.
        var sources = ((IEnumerable)VsCall(t, "CollectSources", doc, group)).Cast<object>()
            .Select(s => (VsGet<string>(s, "Name"), VsGet<bool>(s, "IsTypeParameter"))).ToList();
        Assert.Contains(("Mark", false), sources);
        Assert.Contains(("Material", true), sources);
        Assert.DoesNotContain(sources, s => s.Item1 == "Blank");
        // Sources are ordered by name ignoring case, then instance parameters (false) before type
        // parameters (true).
        Assert.Equal(sources.OrderBy(s => s.Item1, StringComparer.OrdinalIgnoreCase).ThenBy(s => s.Item2), sources);
        // Mark sits on three columns yet must appear only once.
        Assert.Equal(sources.Count, sources.Distinct().Count());

        var mark = VsNew(t, "ColorParameter", ("Name", "Mark"), ("IsTypeParameter", false));
        var values = ((IEnumerable)VsCall(t, "CollectValues", doc, group, mark)).Cast<object>().ToList();
        // Values with text come first in name order, and the no-value group comes last.
        Assert.Equal(new[] { "A-1", "b-7" }, values.Take(2).Select(v => VsGet<string>(v, "Value")));
        // Counts: "A-1" on one column, "b-7" on two and the blank mark on one.
        Assert.Equal(new[] { 1, 2, 1 }, values.Select(v => VsGet<List<ElementId>>(v, "ElementIds").Count));
        Assert.True(VsGet<bool>(values[2], "HasNoValue"));
        // Element ids keep their collection order within a value.
        Assert.Equal(new[] { cols[0].Id, cols[2].Id }, VsGet<List<ElementId>>(values[1], "ElementIds"));

        var material = VsNew(t, "ColorParameter", ("Name", "Material"), ("IsTypeParameter", true));
        // A type parameter read for an instance resolves through its symbol, giving "Concrete".
        Assert.Equal("Concrete", VsCall(t, "ValueOf", doc, cols[1], material));
    }

    [Fact]
    public void ColourValuesReadEachStorageTypeAndSkipElementsWithoutTheParameter()
    {
        var doc = new Document();
        var t = typeof(ColorByParameterCommand);
        var target = doc.AddElement(new Element { Name = "Phase 2" });
        var e = doc.AddElement(new Element());
        e.AddParameter("Ref", StorageType.ElementId, target.Id);
        e.AddParameter("Count", StorageType.Integer, 4);
        e.AddParameter("Depth", StorageType.Double, 2.5);
        string Value(string name, bool type = false, Element el = null) =>
            (string)VsCall(t, "ValueOf", doc, el ?? e, VsNew(t, "ColorParameter", ("Name", name), ("IsTypeParameter", type)));

        // An element-id value shows as the referenced element's name, not as the id.
        Assert.Equal("Phase 2", Value("Ref"));
        Assert.Equal("4", Value("Count"));
        // Doubles come back as their plain value text: 2.5 becomes "2.5".
        Assert.Equal("2.5", Value("Depth"));
        // A parameter the element lacks yields null, not an empty string.
        Assert.Null(Value("Missing"));
        // Asking for Ref as a type parameter looks on the element's type, and this bare element
        // has none, so the result is null.
        Assert.Null(Value("Ref", true));
        Assert.Null(VsCall(t, "Numeric", new object[] { null }));

        // The second element lacks Depth; it must be left out and must not form a no-value group.
        var group = VsNew(t, "CategoryGroup", ("Elements", new List<Element> { e, doc.AddElement(new Element()) }));
        var depth = ((IEnumerable)VsCall(t, "CollectValues", doc, group, VsNew(t, "ColorParameter", ("Name", "Depth"), ("IsTypeParameter", false)))).Cast<object>().Single();
        // Numbers holds the raw doubles behind a value, the input the numeric filter rules are
        // built from.
        Assert.Equal(new[] { 2.5 }, VsGet<List<double>>(depth, "Numbers"));
    }

    [Fact]
    public void ColourFilterRulesMatchTheGroupsValueAndNamesAreCut()
    {
        var doc = new Document();
        var t = typeof(ColorByParameterCommand);
        var e = doc.AddElement(new Element());
        var pid = new ElementId(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
        // EqualsRule builds a rule for the given parameter id from a group's representative
        // parameter and its numbers.
        FilterRule Rule(Parameter p, params double[] numbers) =>
            (FilterRule)VsCall(t, "EqualsRule", pid, VsNew(t, "ParameterGroup", ("Representative", p), ("Numbers", numbers.ToList())));
        object Field(FilterRule r, string name) => typeof(FilterRule).GetField(name, Any).GetValue(r);

        // A double rule centres on the group's numbers. 3.0 and 3.5 give the value 3.25 and a
        // tolerance of half the spread, 0.25, plus 0.000001, so both ends still match.
        var depth = Rule(e.AddParameter("D", StorageType.Double, 3.0), 3.0, 3.5);
        Assert.Equal(3.25, (double)Field(depth, "Value"), 9);
        Assert.Equal(0.250001, (double)Field(depth, "Epsilon"), 9);
        Assert.Equal(pid, depth.GetRuleParameter());
        // A double group with no numbers has nothing to centre on, so no rule is made.
        Assert.Null(Rule(e.AddParameter("D2", StorageType.Double, 3.0)));
        // Integer and element-id rules take the representative's own value.
        Assert.Equal(7, Field(Rule(e.AddParameter("I", StorageType.Integer, 7)), "Value"));
        Assert.Equal(e.Id, Field(Rule(e.AddParameter("R", StorageType.ElementId, e.Id)), "Value"));
        // StorageType.None gives no rule.
        Assert.Null(Rule(e.AddParameter("N", StorageType.None)));

        // Names longer than the limit are cut: 200 characters come back as 120.
        Assert.Equal(120, ((string)VsCall(t, "SafeName", new string('a', 200))).Length);
    }

    // ---- override graphics ---------------------------------------------------------------------

    [Fact]
    public void OverrideClearingFindsOnlyElementsThatCarryAnOverride()
    {
        var (doc, level, plan) = VsPlanDoc();
        bool Has(OverrideGraphicSettings o) => (bool)VsCall(typeof(OverrideGraphicsCommand), "HasAnyGraphicOverride", o);
        var wallType = doc.AddElement(new WallType { Name = "W" });
        var walls = Enumerable.Range(0, 3).Select(i => Wall.Create(doc, Line.CreateBound(new XYZ(0, i * 5, 0), new XYZ(10, i * 5, 0)), wallType.Id, level.Id, 10, 0, false, false)).ToList();
        // Three walls: one with a projection line colour, one with a cut pattern and one with
        // empty settings.
        plan.SetElementOverrides(walls[0].Id, new OverrideGraphicSettings().SetProjectionLineColor(new Color(1, 2, 3)));
        plan.SetElementOverrides(walls[1].Id, new OverrideGraphicSettings().SetCutForegroundPatternId(new ElementId(77)));
        plan.SetElementOverrides(walls[2].Id, new OverrideGraphicSettings());

        // Mirrors the clearing pass: every non-type element in the plan, kept only when its
        // overrides carry something.
        var carrying = new FilteredElementCollector(doc, plan.Id).WhereElementIsNotElementType().ToElementIds()
            .Where(id => Has(plan.GetElementOverrides(id))).ToList();
        // The empty settings on walls[2] count as no override.
        Assert.Equal(new[] { walls[0].Id, walls[1].Id }, carrying);
        // Black is still a set colour; zero channels do not mean absent.
        Assert.True(Has(new OverrideGraphicSettings().SetSurfaceForegroundPatternColor(new Color(0, 0, 0))));
        // Setting the invalid colour value is treated as leaving the colour unset.
        Assert.False(Has(new OverrideGraphicSettings().SetProjectionLineColor(Color.InvalidColorValue)));
    }

    // ---- compare CAD ---------------------------------------------------------------------------

    private static CompareCadCommand.CompareItem VsSeg(double x0, double y0, double x1, double y1) =>
        new() { Start = new XYZ(x0, y0, 0), End = new XYZ(x1, y1, 0) };

    [Fact]
    public void CompareCadMatchesDrawnColumnsWithModelColumnsAndMarksTheExtraOnes()
    {
        var (doc, level, plan) = VsPlanDoc();
        var t = typeof(CompareCadCommand);
        string columns = UiStrings.Compare_OPT_Columns();
        var symbol = VsSymbol(doc, BuiltInCategory.OST_StructuralColumns, "C");
        // 0.05 ft off the drawn square's centre, well inside the 50 mm gap used below.
        var near = doc.Create.NewFamilyInstance(new XYZ(0.05, 0, 0), symbol, level, StructuralType.Column);
        // No drawn square sits at x 40, so this column must stay unmatched.
        var extra = doc.Create.NewFamilyInstance(new XYZ(40, 0, 0), symbol, level, StructuralType.Column);

        // Two 1 × 1 squares centred at x 0 and 20 are expected to become two column items anchored
        // at their centres.
        var cad = CompareCadCommand.Cad(columns, VsRect(0, 0, 0.5).Concat(VsRect(20, 0, 0.5)).ToList(), new List<List<Curve>>());
        // The model columns visible in the plan, in creation order, each tagged with its element
        // id.
        var model = (List<CompareCadCommand.CompareItem>)VsCall(t, "Dwg", doc, plan, columns);
        Assert.Equal(2, cad.Count);
        Assert.Equal(new[] { near.Id, extra.Id }, model.Select(m => m.SourceId));
        // 50 mm in feet, about 0.164 ft.
        double gap = 50 * 0.0032808398950131233;
        // Pairs every drawn item with every model item and flags both sides of each match, so the
        // leftovers can be checked.
        foreach (var c in cad)
            foreach (var m in model)
                if ((bool)VsCall(t, "Same", c, m, gap)) { c.IsMatched = true; m.IsMatched = true; }
        Assert.Equal(new[] { false, true }, cad.Select(c => c.IsMatched).OrderBy(b => b));
        // The unmatched drawn square is the one at x 20, where no column stands.
        Assert.Equal(20, cad.Single(c => !c.IsMatched).Anchor.X, 6);
        var shown = model.Where(m => !m.IsMatched).ToList();
        Assert.Equal(extra.Id, shown.Single().SourceId);

        // Marks highlights the model items it is given, here only the extra column, with a
        // projection line colour override.
        VsCall(t, "Marks", doc, plan, shown);
        Assert.True(plan.GetElementOverrides(extra.Id).ProjectionLineColor.IsValid);
        // The matched column gets no colour override.
        Assert.False(plan.GetElementOverrides(near.Id).ProjectionLineColor.IsValid);
    }

    [Fact]
    public void CompareCadReadsColumnsGridsAndSegmentMatchesByItsRules()
    {
        var t = typeof(CompareCadCommand);
        var none = new List<List<Curve>>();
        // A larger and a nested outline with one centre, a circle in two halves, a 3/4 arc, and a circle on a rectangle's centre.
        var curves = VsRect(0, 0, 1).Concat(VsRect(0, 0, 0.5)).ToList();
        curves.Add(Arc.Create(new XYZ(10, 0, 0), 1, 0, Math.PI, XYZ.BasisX, XYZ.BasisY));
        curves.Add(Arc.Create(new XYZ(10, 0, 0), 1, Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY));
        curves.Add(Arc.Create(new XYZ(20, 0, 0), 1, 0, 1.5 * Math.PI, XYZ.BasisX, XYZ.BasisY));
        // Nearly a full circle, 0.001 short of 2π, sitting on the squares' shared centre.
        curves.Add(Arc.Create(new XYZ(0, 0, 0), 0.3, 0, 2 * Math.PI - 1e-3, XYZ.BasisX, XYZ.BasisY));
        var cols = CompareCadCommand.Cad(UiStrings.Compare_OPT_Columns(), curves, none);
        // Only two anchors are expected. The nested squares and the near-circle at the origin
        // collapse into one column, the two half arcs at x 10 make another, and the three-quarter
        // arc at x 20 yields none.
        Assert.Equal(new[] { 0.0, 10.0 }, cols.Select(c => Math.Round(c.Anchor.X, 6)));

        var grids = CompareCadCommand.Cad(UiStrings.Compare_OPT_Grids(), new List<Curve>
        {
            Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0)),
            Line.CreateBound(new XYZ(20, 0.01, 0), new XYZ(0, 0.01, 0)),
            Line.CreateBound(new XYZ(0, 5, 0), new XYZ(2, 5, 0)),
            Line.CreateBound(new XYZ(0, 9, 0), new XYZ(20, 9, 0)),
        }, none);
        Assert.Equal(new[] { 0.0, 9.0 }, grids.Select(g => g.Start.Y));

        // Same measures distance between points against the given gap; Overlap is always called
        // with 0.2.
        bool Same(CompareCadCommand.CompareItem a, CompareCadCommand.CompareItem b, double gap) => (bool)VsCall(t, "Same", a, b, gap);
        bool Overlap(CompareCadCommand.CompareItem a, CompareCadCommand.CompareItem b) => (bool)VsCall(t, "Overlap", a, b, 0.2);
        var point = new CompareCadCommand.CompareItem { Anchor = XYZ.Zero };
        // A point never matches a segment, even with a gap of 100.
        Assert.False(Same(point, VsSeg(0, 0, 10, 0), 100));
        // Points 0.1 apart match within 0.2; points 0.3 apart do not.
        Assert.True(Same(point, new CompareCadCommand.CompareItem { Anchor = new XYZ(0.1, 0, 0) }, 0.2));
        Assert.False(Same(point, new CompareCadCommand.CompareItem { Anchor = new XYZ(0.3, 0, 0) }, 0.2));
        // Direction is ignored: the reversed segment 0.1 away still overlaps.
        Assert.True(Overlap(VsSeg(10, 0.1, 0, 0.1), VsSeg(0, 0, 10, 0)));
        // A tilt of 1.5° still overlaps; a tilt of 3° does not.
        Assert.True(Overlap(VsSeg(0, 0, 10, 10 * Math.Tan(Math.PI / 180 * 1.5)), VsSeg(0, 0, 10, 0)));
        Assert.False(Overlap(VsSeg(0, 0, 10, 10 * Math.Tan(Math.PI / 180 * 3)), VsSeg(0, 0, 10, 0)));
        // Parallel but 0.5 apart, which is beyond 0.2.
        Assert.False(Overlap(VsSeg(0, 0.5, 10, 0.5), VsSeg(0, 0, 10, 0)));
        // 8–12 shares 2 of its 4 units with 0–10 and counts; 9–13 shares only 1 unit and does not.
        Assert.True(Overlap(VsSeg(8, 0, 12, 0), VsSeg(0, 0, 10, 0)));
        Assert.False(Overlap(VsSeg(9, 0, 13, 0), VsSeg(0, 0, 10, 0)));
        // A zero-length segment has no direction and never overlaps.
        Assert.False(Overlap(VsSeg(1, 0, 1, 0), VsSeg(0, 0, 10, 0)));
    }

    [Fact]
    public void CompareCadClearsOnlyItsOwnMarksAndHighlightsInTheView()
    {
        var (doc, level, plan) = VsPlanDoc();
        var t = typeof(CompareCadCommand);
        // A second plan on the same level, to show that clearing stays within one view.
        var other = ViewPlan.Create(doc, plan.GetTypeId(), level.Id);
        int Clear(View v) => (int)VsCall(t, "ClearMarks", doc, v);
        var lines = Category.GetCategory(doc, BuiltInCategory.OST_Lines);

        // Clearing an untouched view removes nothing and must not create the mark line style along
        // the way.
        Assert.Equal(0, Clear(plan));
        Assert.Empty(lines.SubCategories);

        // Graphic returns the line style the marks are drawn with and makes its subcategory under
        // Lines when it is missing.
        var style = (GraphicsStyle)VsCall(t, "Graphic", doc);
        DetailCurve Draw(View v, double y) => doc.Create.NewDetailCurve(v, Line.CreateBound(new XYZ(0, y, 0), new XYZ(5, y, 0)));
        var marks = new[] { Draw(plan, 0), Draw(plan, 1) };
        foreach (var m in marks) m.LineStyle = style;
        var plain = Draw(plan, 2);
        // Styled as a mark but drawn in the other view, so clearing the plan must leave it.
        var elsewhere = Draw(other, 3);
        elsewhere.LineStyle = style;
        var symbol = VsSymbol(doc, BuiltInCategory.OST_StructuralColumns, "C");
        var highlighted = doc.Create.NewFamilyInstance(new XYZ(0, 0, 0), symbol, level, StructuralType.Column);
        var coloured = doc.Create.NewFamilyInstance(new XYZ(9, 0, 0), symbol, level, StructuralType.Column);
        // The command's own highlight, placed on one column.
        VsCall(t, "Marks", doc, plan, new List<CompareCadCommand.CompareItem> { new() { SourceId = highlighted.Id } });
        // A colour set by hand, which clearing must keep.
        plan.SetElementOverrides(coloured.Id, new OverrideGraphicSettings().SetProjectionLineColor(new Color(1, 2, 3)));

        // Two is the number of mark curves deleted from the plan; resetting the column's highlight
        // is not counted.
        Assert.Equal(2, Clear(plan));
        Assert.All(marks, m => Assert.Null(doc.GetElement(m.Id)));
        Assert.NotNull(doc.GetElement(plain.Id));
        Assert.NotNull(doc.GetElement(elsewhere.Id));
        Assert.False(plan.GetElementOverrides(highlighted.Id).ProjectionLineColor.IsValid);
        // The hand-set red channel of 1 survives.
        Assert.Equal(1, plan.GetElementOverrides(coloured.Id).ProjectionLineColor.Red);
        // The mark style is made once and reused, so Lines still has a single subcategory.
        Assert.Single(lines.SubCategories);
        Assert.Same(style, VsCall(t, "Graphic", doc));
    }

    // ---- manage CAD ----------------------------------------------------------------------------

    [Fact]
    public void ManageCadGroupsImportedLineStylesAndTheTextNearThemPerView()
    {
        var (doc, level, planA) = VsPlanDoc();
        var t = typeof(ManageCadCommand);
        var planB = ViewPlan.Create(doc, planA.GetTypeId(), level.Id);
        var planC = ViewPlan.Create(doc, planA.GetTypeId(), level.Id);
        // A subcategory of Lines named like a CAD layer; curves drawn with its style form the
        // groups.
        var layer = doc.Settings.Categories.NewSubcategory(Category.GetCategory(doc, BuiltInCategory.OST_Lines), "A-WALL");
        var style = layer.GetGraphicsStyle(GraphicsStyleType.Projection);
        DetailCurve Draw(View v, bool styled)
        {
            var c = doc.Create.NewDetailCurve(v, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(5, 0, 0)));
            if (styled) c.LineStyle = style;
            return c;
        }
        var a1 = Draw(planA, true);
        var a2 = Draw(planA, true);
        var b1 = Draw(planB, true);
        // An unstyled curve, which no group should take.
        Draw(planA, false);
        var textType = doc.AddElement(new TextNoteType { Name = "2.5mm" });
        var nearA = TextNote.Create(doc, planA.Id, XYZ.Zero, "NOTE", textType.Id);
        // A note in a view that has no styled curves.
        var inC = TextNote.Create(doc, planC.Id, XYZ.Zero, "NOTE", textType.Id);

        var styles = ((IList)VsCall(t, "CollectLineStyleGroups", doc)).Cast<object>().ToList();
        // One group per view holding styled curves, planA then planB; planC has none.
        Assert.Equal(new[] { planA.Name, planB.Name }, styles.Select(g => VsGet<string>(g, "ViewName")));
        Assert.All(styles, g => Assert.Equal("A-WALL", VsGet<string>(g, "LayerName")));
        // Curves keep their creation order within a group.
        Assert.Equal(new[] { a1.Id, a2.Id }, VsGet<List<ElementId>>(styles[0], "ElementIds"));
        Assert.Equal(new[] { b1.Id }, VsGet<List<ElementId>>(styles[1], "ElementIds"));
        Assert.Equal(layer.Id, VsGet<ElementId>(styles[0], "LayerId"));

        // Passed on as returned, because the styles list above is a new list of object and would
        // not fit the method's parameter type.
        var typedList = VsCall(t, "CollectLineStyleGroups", doc);
        var notes = ((IList)VsCall(t, "CollectTextNoteGroups", doc, typedList)).Cast<object>().ToList();
        // The note in planA, where the styled curves lie, is in range; the note in planC is not.
        Assert.Equal(new[] { true, false }, notes.Select(n => VsGet<bool>(n, "InRange")));
        Assert.Equal(new[] { nearA.Id }, VsGet<List<ElementId>>(notes[0], "ElementIds"));
        Assert.Equal(new[] { inC.Id }, VsGet<List<ElementId>>(notes[1], "ElementIds"));
        Assert.All(notes, n => Assert.Equal("2.5mm", VsGet<string>(n, "TypeName")));
    }

    // ---- explode view --------------------------------------------------------------------------

    [Fact]
    public void ExplodeViewKeysElementsByLevelAndRestoreUndoesItsLayout()
    {
        var doc = new Document();
        var t = typeof(ExplodeViewCommand);
        var view = doc.AddElement(new View3D { Name = "3D View" });
        var l1 = Level.Create(doc, 0);
        var l2 = Level.Create(doc, 12);
        var wallType = doc.AddElement(new WallType { Name = "W" });
        var lower = Wall.Create(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, 0)), wallType.Id, l1.Id, 10, 0, false, false);
        var upper = Wall.Create(doc, Line.CreateBound(new XYZ(0, 0, 12), new XYZ(10, 0, 12)), wallType.Id, l2.Id, 10, 0, false, false);
        // An element with a category but no level, so its key is null.
        var loose = doc.AddElement(new Element { Category = Category.GetCategory(doc, BuiltInCategory.OST_Roofs) });
        // A beam system on a sketch plane of l2, which is expected to key to l2.
        var system = BeamSystem.Create(doc, VsRect(0, 0, 5), SketchPlane.Create(doc, l2.Id), XYZ.BasisX, false);
        // GetLevelKey returns the level id as text, the key the layout groups elements by.
        string Key(Element e) => (string)VsCall(t, "GetLevelKey", e);

        Assert.Equal(l1.Id.ToString(), Key(lower));
        Assert.Equal(l2.Id.ToString(), Key(upper));
        Assert.Equal(l2.Id.ToString(), Key(system));
        Assert.Null(Key(loose));

        // The unknown name is skipped without an exception; the last argument hides (true) or
        // shows (false).
        VsCall(t, "Hide", doc, view, new[] { "OST_Walls", "not a category" }, true);
        Assert.True(view.GetCategoryHidden(new ElementId(BuiltInCategory.OST_Walls)));
        VsCall(t, "Hide", doc, view, new[] { "OST_Walls" }, false);
        Assert.False(view.GetCategoryHidden(new ElementId(BuiltInCategory.OST_Walls)));

        // The layout the command leaves: the upper level displaced, level-less elements and beam systems hidden.
        DisplacementElement.Create(doc, new[] { upper.Id }, new XYZ(0, 0, 20), view, null);
        view.HideElements(new[] { loose.Id, lower.Id, system.Id });
        // One displacement is removed, and that count is what Restore returns.
        Assert.Equal(1, VsCall(t, "Restore", doc, view));
        Assert.Empty(doc.Elements.OfType<DisplacementElement>());
        // Level-less elements and beam systems hidden by the layout are shown again.
        Assert.False(loose.IsHidden(view));
        Assert.False(system.IsHidden(view));
        // The wall hidden here is not one of the kinds the layout hides, so Restore leaves it
        // hidden.
        Assert.True(lower.IsHidden(view));
        // A second Restore finds no displacement and returns 0.
        Assert.Equal(0, VsCall(t, "Restore", doc, view));
    }

    // ---- auto dimension ------------------------------------------------------------------------

    private static AutoDimensionCommand VsAutoDim(Document doc, View view)
    {
        // Sets the private document and view fields directly, so the instance helpers can run
        // without the command's Execute.
        var cmd = new AutoDimensionCommand();
        VsSet(cmd, "_doc", doc);
        VsSet(cmd, "_view", view);
        return cmd;
    }

    [Fact]
    public void AutoDimensionChainsParallelGridsWithAnOverallLine()
    {
        var (doc, level, plan) = VsPlanDoc();
        var t = typeof(AutoDimensionCommand);
        var g0 = VsGrid(doc, 0, 0, 0, 30);
        // Drawn from top to bottom; its direction should not affect its place in the chain.
        var g1 = VsGrid(doc, 10, 30, 10, 0);
        var g2 = VsGrid(doc, 25, 0, 25, 30);
        // Runs across the other three grids and has no parallel grid to pair with.
        var cross = VsGrid(doc, -5, 40, 35, 40);
        // An import carrying the grid category, which must not be taken for a grid.
        var import = doc.AddElement(new ImportInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_Grids) });
        var cmd = VsAutoDim(doc, plan);

        // The selection for UiStrings.Rc() also brings in the level, as the expected id set shows.
        var items = (List<Element>)VsCallOn(t, "CollectElements", cmd, plan, UiStrings.Rc());
        Assert.Equal(new Element[] { level, g0, g1, g2, cross }.Select(e => e.Id).OrderBy(i => i.Value), items.Select(e => e.Id).OrderBy(i => i.Value));
        Assert.DoesNotContain(import, items);

        VsCallOn(t, "DimensionDatums", cmd, items.OfType<DatumPlane>().ToList());
        var dims = VsDims(doc);
        // One overall dimension and one chain over the three parallel grids.
        Assert.Equal(2, dims.Count);
        // The overall dimension spans x 0 to 25.
        Assert.Equal(25, dims.Single(d => d.Segments.Size == 0).Value.Value, 6);
        // The chain segments are 15 (25 to 10) and 10 (10 to 0), in that order.
        Assert.Equal(new[] { 15.0, 10.0 }, dims.Single(d => d.Segments.Size == 2).Segments.Cast<DimensionSegment>().Select(s => Math.Round(s.Value.Value, 6)));
        Assert.All(dims, d => Assert.Equal(plan.Id, d.OwnerViewId));
        // Two warnings are recorded for this selection.
        Assert.Equal(2, VsGet<List<string>>(cmd, "_warnings").Count);

        // A single datum dimensions every parallel datum of its kind in the view.
        VsCallOn(t, "DimensionDatums", cmd, new List<DatumPlane> { g1 });
        // Passing g1 alone adds another overall-and-chain pair over all three parallel grids,
        // which brings the count to 4.
        Assert.Equal(4, VsDims(doc).Count);
    }

    [Fact]
    public void AutoDimensionChainsColumnFacesToTheGridsThroughThem()
    {
        var (doc, level, plan) = VsPlanDoc();
        var t = typeof(AutoDimensionCommand);
        VsGrid(doc, 0, -20, 0, 20);
        // A grid through the column at y 0.5, off its centre, so the two directions give different
        // chains.
        VsGrid(doc, -20, 0.5, 20, 0.5);
        var symbol = VsSymbol(doc, BuiltInCategory.OST_StructuralColumns, "C");
        var column = doc.Create.NewFamilyInstance(new XYZ(0, 0, 0), symbol, level, StructuralType.Column);
        // Geometry and bounding box are assigned by hand, so the column has faces at ±1 on both
        // axes.
        column.Geometry = new GeometryElement(new GeometryObject[] { VsBox(-1, -1, 1, 1) });
        column.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(-1, -1, 0), Max = new XYZ(1, 1, 3) };
        // Far from both grids, so it should get no dimension.
        var lonely = doc.Create.NewFamilyInstance(new XYZ(50, 50, 0), symbol, level, StructuralType.Column);
        lonely.Geometry = new GeometryElement(new GeometryObject[] { VsBox(49, 49, 51, 51) });
        lonely.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(49, 49, 0), Max = new XYZ(51, 51, 3) };
        var cmd = VsAutoDim(doc, plan);

        var items = (List<Element>)VsCallOn(t, "CollectElements", cmd, plan, UiStrings.RD());
        Assert.Equal(new[] { column.Id, lonely.Id }, items.Select(e => e.Id));
        VsCallOn(t, "DimensionColumnsAndWalls", cmd, items, 0.5, true);
        var dims = VsDims(doc);
        // Two chains and two overall widths, all for the column at the origin.
        Assert.Equal(4, dims.Count);
        var chains = dims.Where(d => d.Segments.Size == 2).Select(d => d.Segments.Cast<DimensionSegment>().Select(s => Math.Round(s.Value.Value, 6)).ToArray()).ToList();
        // Along X, face -1 to grid 0 to face 1 gives 1 and 1.
        Assert.Contains(new[] { 1.0, 1.0 }, chains);
        // Along Y, face -1 to the grid at 0.5 is 1.5, then 0.5 more to face 1.
        Assert.Contains(new[] { 1.5, 0.5 }, chains);
        // Each overall dimension is the column's width of 2.
        Assert.All(dims.Where(d => d.Segments.Size == 0), d => Assert.Equal(2, d.Value.Value, 6));
        // Each placed chain reserves a band, so there are two here.
        Assert.Equal(2, ((List<XYZ[]>)VsCallOn(t, "OccupiedBands", cmd)).Count);
    }

    [Fact]
    public void AutoDimensionChainsPilesAndSlabFoundationsToTheirGrids()
    {
        var (doc, level, plan) = VsPlanDoc();
        var t = typeof(AutoDimensionCommand);
        VsGrid(doc, 1, -20, 1, 20);
        VsGrid(doc, -20, 1, 20, 1);
        var pile = VsSymbol(doc, BuiltInCategory.OST_StructuralFoundation, "P1");
        // Two piles on y 0 at x 0 and x 3, with grids at x 1 and y 1.
        var piles = new[] { 0.0, 3.0 }.Select(x => (Element)doc.Create.NewFamilyInstance(new XYZ(x, 0, 0), pile, level, StructuralType.Footing)).ToList();
        var cmd = VsAutoDim(doc, plan);
        Assert.Equal(2, ((List<Element>)VsCallOn(t, "CollectElements", cmd, plan, UiStrings.RE())).Count);

        VsCallOn(t, "DimensionPiles", cmd, piles, 1.0, false);
        var dims = VsDims(doc);
        Assert.Equal(2, dims.Count);
        // Along X, pile 0 to grid 1 is 1, and grid 1 to pile 3 is 2.
        Assert.Equal(new[] { 1.0, 2.0 }, dims.Single(d => d.Segments.Size == 2).Segments.Cast<DimensionSegment>().Select(s => Math.Round(s.Value.Value, 6)));
        // The lone dimension of 1 matches the distance from the piles' row at y 0 to the grid at y
        // 1.
        Assert.Equal(1, dims.Single(d => d.Segments.Size == 0).Value.Value, 6);

        var (doc2, level2, plan2) = VsPlanDoc();
        VsGrid(doc2, 5, -20, 5, 20);
        var raftType = doc2.AddElement(new FloorType { Name = "Raft", IsFoundationSlab = true });
        var loop = new CurveLoop();
        foreach (var c in VsRect(5, 4, 4).Select(c => c)) loop.Append(c);
        // Raft outline from x 1 to 9 and y 0 to 8, centred on (5, 4) with a half-size of 4.
        var raft = Floor.Create(doc2, new[] { loop }, raftType.Id, level2.Id);
        // Geometry spans z -1 to 0 and matches the outline in plan.
        raft.Geometry = new GeometryElement(new GeometryObject[] { VsBox(1, 0, 9, 8, -1, 1) });
        var cmd2 = VsAutoDim(doc2, plan2);
        var slabs = (List<Element>)VsCallOn(t, "CollectElements", cmd2, plan2, UiStrings.Re());
        Assert.Equal(new[] { raft.Id }, slabs.Select(e => e.Id));
        VsCallOn(t, "DimensionSlabFoundations", cmd2, slabs);
        var raftDims = VsDims(doc2);
        Assert.Equal(2, raftDims.Count);
        // The grid at x 5 splits the 8-unit width into 4 and 4.
        Assert.Equal(new[] { 4.0, 4.0 }, raftDims.Single(d => d.Segments.Size == 2).Segments.Cast<DimensionSegment>().Select(s => Math.Round(s.Value.Value, 6)));
        // In Y no grid crosses the raft, so only the overall 8 is placed.
        Assert.Equal(8, raftDims.Single(d => d.Segments.Size == 0).Value.Value, 6);
    }

    [Fact]
    public void AutoDimensionKeepsOneReferencePerPositionAndMovesCrowdedChainsOut()
    {
        var (doc, level, plan) = VsPlanDoc();
        var t = typeof(AutoDimensionCommand);
        // DistancedReference pairs a distance along the chain with a reference; the list is built
        // with its real generic type so DistinctSorted accepts it.
        var refType = t.GetNestedType("DistancedReference", Any);
        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(refType));
        var mm = 1 / 304.8;
        var grids = Enumerable.Range(0, 5).Select(i => VsGrid(doc, i * 10, 0, i * 10, 10)).ToList();
        // Distances of 1.6 mm, 0, 0.8 mm, 5 with no reference, and 3.
        foreach (var (d, r) in new (double, Reference)[] { (1.6 * mm, new Reference(grids[0])), (0, new Reference(grids[1])), (0.8 * mm, new Reference(grids[2])), (5, null), (3, new Reference(grids[3])) })
            list.Add(Activator.CreateInstance(refType, d, r));
        var kept = ((IEnumerable)VsCall(t, "DistinctSorted", list)).Cast<object>().ToList();
        // Sorted by distance and thinned. 0 is kept, 0.8 mm is dropped as the same position, 1.6
        // mm is kept, the entry without a reference is dropped, and 3 follows.
        Assert.Equal(new[] { grids[1].Id, grids[0].Id, grids[3].Id }, kept.Select(k => VsGet<Reference>(k, "Reference").ElementId));

        var cmd = VsAutoDim(doc, plan);
        // The band list starts empty and is made only once; later calls return the same instance.
        var bands = (List<XYZ[]>)VsCallOn(t, "OccupiedBands", cmd);
        Assert.Empty(bands);
        Assert.Same(bands, VsCallOn(t, "OccupiedBands", cmd));
        var two = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(refType));
        two.Add(Activator.CreateInstance(refType, 0.0, new Reference(grids[0])));
        two.Add(Activator.CreateInstance(refType, 10.0, new Reference(grids[1])));
        // Places a two-point chain along X from 0 to 10, offset 1 to the side; the same call is
        // then repeated so the two chains clash.
        VsCallOn(t, "PlaceChain", cmd, two, XYZ.BasisX, XYZ.Zero, XYZ.BasisY, 1.0, false);
        VsCallOn(t, "PlaceChain", cmd, two, XYZ.BasisX, XYZ.Zero, XYZ.BasisY, 1.0, false);
        Assert.Equal(2, bands.Count);
        // The second chain's band lies wholly below the first, so the two never overlap.
        Assert.True(bands[1].Max(p => p.Y) < bands[0].Min(p => p.Y));
        var lines = VsDims(doc).Select(d => d.Origin.Y).ToList();
        Assert.Equal(2, lines.Count);
        // The first dimension line sits at y -1, one unit off the chain on the negative Y side.
        Assert.Equal(-1.0, lines[0], 6);
        Assert.True(lines[1] < lines[0]);
        // Moving the chain out is not counted as crowded.
        Assert.Equal(0, VsGet<int>(cmd, "_crowdedLines"));
    }

    // ---- duplicate sheets ----------------------------------------------------------------------

    [Fact]
    public void DuplicateSheetCopiesViewsLegendsAndSchedulesOntoANewSheet()
    {
        var (doc, level, plan) = VsPlanDoc();
        plan.Name = "Level 1";
        var legend = doc.AddElement(new View { ViewType = ViewType.Legend, Name = "Key" });
        var schedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Walls));
        // Source sheet holding a plan, a legend and a schedule.
        var src = ViewSheet.Create(doc, ElementId.InvalidElementId);
        src.Name = "Plans";
        Viewport.Create(doc, src.Id, plan.Id, new XYZ(1, 1, 0));
        Viewport.Create(doc, src.Id, legend.Id, new XYZ(2, 0.5, 0));
        ScheduleSheetInstance.Create(doc, src.Id, schedule.Id, new XYZ(0.2, 0.2, 0));
        var problems = new List<string>();

        // Only the second of the four strings, " B", is set, and it ends up as the suffix of the
        // copied view's name.
        int made = DuplicateSheetsCommand.DuplicateSheet(doc, src, "A201", "Plans copy", null, ViewDuplicateOption.WithDetailing,
            true, true, true, false, false, "", " B", "", "", problems);
        var copy = doc.Elements.OfType<ViewSheet>().Single(s => s.SheetNumber == "A201");
        // One view is duplicated; the legend is placed again as it is and is not counted.
        Assert.Equal(1, made);
        Assert.Empty(problems);
        Assert.Equal("Plans copy", copy.Name);
        var ports = copy.GetAllViewports().Select(id => (Viewport)doc.GetElement(id)).ToList();
        // The legend is placed on the copy at its original centre.
        Assert.Contains(ports, p => p.ViewId == legend.Id && p.GetBoxCenter().DistanceTo(new XYZ(2, 0.5, 0)) < 1e-9);
        var dup = (View)doc.GetElement(ports.Single(p => p.ViewId != legend.Id).ViewId);
        Assert.NotEqual(plan.Id, dup.Id);
        // The duplicate is named from the source view plus the suffix: "Level 1" + " B".
        Assert.Equal("Level 1 B", dup.Name);
        // The schedule is placed once on the new sheet and still points at the same schedule.
        Assert.Single(doc.Elements.OfType<ScheduleSheetInstance>(), s => s.OwnerViewId == copy.Id && s.ScheduleId == schedule.Id);

        // The same suffix again clashes, so the sheet number is added; without view copies only the legend goes across.
        DuplicateSheetsCommand.DuplicateSheet(doc, src, "A202", "Again", null, ViewDuplicateOption.Duplicate,
            true, true, false, false, false, "", " B", "", "", problems);
        // "Level 1 B" is already taken, so the new sheet's number is added in brackets.
        Assert.Contains(doc.Elements.OfType<View>(), v => v.Name == "Level 1 B (Sheet A202)");
        // With the first and third flags off, no view is duplicated, so the count is 0.
        Assert.Equal(0, DuplicateSheetsCommand.DuplicateSheet(doc, src, "A203", "Legend only", null, ViewDuplicateOption.Duplicate,
            false, true, false, false, false, "", "", "", "", problems));
        var third = doc.Elements.OfType<ViewSheet>().Single(s => s.SheetNumber == "A203");
        Assert.Equal(new[] { legend.Id }, third.GetAllViewports().Select(id => ((Viewport)doc.GetElement(id)).ViewId));
        // No schedule instance goes to the third sheet.
        Assert.DoesNotContain(doc.Elements.OfType<ScheduleSheetInstance>(), s => s.OwnerViewId == third.Id);
        Assert.Empty(problems);
    }

    [Fact]
    public void SheetParametersAreCopiedWhereTheTargetCanTakeThem()
    {
        var doc = new Document();
        var src = ViewSheet.Create(doc, ElementId.InvalidElementId);
        var dst = ViewSheet.Create(doc, ElementId.InvalidElementId);
        src.AddParameter("Drawn By", StorageType.String, "JS");
        src.AddParameter("Revision", StorageType.Integer, 3);
        src.AddParameter("Scale Factor", StorageType.Double, 2.5);
        src.AddParameter("Checker", StorageType.ElementId, src.Id);
        // No value is given, so this empty source value must not overwrite the target's "old".
        src.AddParameter("Empty", StorageType.String);
        // Read-only on the source.
        src.AddParameter("Locked", StorageType.String, "src", readOnly: true);
        // Exists only on the source; copying must not add it.
        src.AddParameter("Only Here", StorageType.String, "x");
        src.AddParameter("Fixed", StorageType.String, "src");
        foreach (var (name, type) in new[] { ("Drawn By", StorageType.String), ("Revision", StorageType.Integer), ("Scale Factor", StorageType.Double), ("Checker", StorageType.ElementId), ("Empty", StorageType.String), ("Locked", StorageType.String) })
            dst.AddParameter(name, type, type == StorageType.String ? "old" : null);
        // Read-only on the target, so its "dst" must stay.
        dst.AddParameter("Fixed", StorageType.String, "dst", readOnly: true);

        // Parameters are matched by name.
        VsCall(typeof(DuplicateSheetsCommand), "CopyMatchingParameters", src, dst);
        Assert.Equal("JS", dst.LookupParameter("Drawn By").AsString());
        Assert.Equal(3, dst.LookupParameter("Revision").AsInteger());
        Assert.Equal(2.5, dst.LookupParameter("Scale Factor").AsDouble());
        Assert.Equal(src.Id, dst.LookupParameter("Checker").AsElementId());
        // The empty source value leaves the target unchanged.
        Assert.Equal("old", dst.LookupParameter("Empty").AsString());
        // The read-only source parameter is not copied either.
        Assert.Equal("old", dst.LookupParameter("Locked").AsString());
        Assert.Equal("dst", dst.LookupParameter("Fixed").AsString());
        // No parameter is created on the target.
        Assert.Null(dst.LookupParameter("Only Here"));
    }

    [Fact]
    public void SheetNamesStepPastTheirEndsAndCompareNumbersByValue()
    {
        // A step of 0 returns the name unchanged.
        Assert.Equal("A-5", SheetHelpers.IncrementName("A-5", 0));
        // The number keeps its width when stepping down: 10 - 1 gives "09".
        Assert.Equal("Sheet 09", SheetHelpers.IncrementName("Sheet 10", -1));
        // A trailing letter steps through the alphabet: b + 2 is d.
        Assert.Equal("d", SheetHelpers.IncrementName("b", 2));
        // Past a final Z or z the name grows, "Plan Z" + 1 becoming "Plan ZA2", and the letter
        // keeps its case.
        Assert.Equal("Plan ZA2", SheetHelpers.IncrementName("Plan Z", 1));
        Assert.Equal("Plan zA2", SheetHelpers.IncrementName("Plan z", 1));
        // An empty name becomes "A2".
        Assert.Equal("A2", SheetHelpers.IncrementName("", 1));
        // The set uses the default case-sensitive comparer, so "cover" does not clash and "Cover"
        // comes back unchanged.
        Assert.Equal("Cover", SheetHelpers.MakeUniqueName("Cover", new HashSet<string> { "cover" }));

        var cmp = NaturalSheetComparer.Instance;
        // Case is ignored and numbers compare by value, so "A01" equals "a1".
        Assert.Equal(0, cmp.Compare("A01", "a1"));
        // A shorter prefix sorts first.
        Assert.True(cmp.Compare("A", "A1") < 0);
        // 2 is less than 10 by value, so "A2b" comes before "A10", though plain text order would
        // reverse them.
        Assert.True(cmp.Compare("A2b", "A10") < 0);
        // null compares equal to an empty string.
        Assert.Equal(0, cmp.Compare(null, ""));
    }

    // ---- rename sheets / views on a sheet ------------------------------------------------------

    [Fact]
    public void SheetListsAreNaturallyOrderedAndLabelledAndRowsSeeTheirEdits()
    {
        var doc = new Document();
        foreach (var n in new[] { "A10", "A2", "a1" }) ViewSheet.Create(doc, ElementId.InvalidElementId).SheetNumber = n;
        // A placeholder, listed only when the flag is true.
        doc.AddElement(new ViewSheet { IsPlaceholder = true }).SheetNumber = "A3";
        // A template, expected in neither list.
        doc.AddElement(new ViewSheet { IsTemplate = true }).SheetNumber = "A0";
        doc.Elements.OfType<ViewSheet>().Single(s => s.SheetNumber == "A2").Name = "Plans";

        // Natural order gives a1, A2, A10, where plain text order would put A10 before A2.
        Assert.Equal(new[] { "a1", "A2", "A10" }, SheetHelpers.GetSheets(doc, false).Select(s => s.SheetNumber));
        Assert.Equal(new[] { "a1", "A2", "A3", "A10" }, SheetHelpers.GetSheets(doc, true).Select(s => s.SheetNumber));
        // The label joins number and name with an em dash.
        Assert.Equal("A2 — Plans", SheetHelpers.SheetLabel(SheetHelpers.GetSheets(doc, false)[1]));

        // A row whose edited values equal its originals; a null original title against an empty
        // title counts as unchanged.
        var row = new ViewportRow { OriginalViewName = "L1", ViewName = "L1", OriginalTitle = null, Title = "", OriginalDetail = "1", Detail = "1" };
        Assert.False(row.HasChanges());
        // A trailing space counts as a change; values are not trimmed.
        row.Detail = "1 ";
        Assert.True(row.HasChanges());
        row.Detail = "1";
        row.Title = "Plan";
        Assert.True(row.HasChanges());
        // The title goes back to null, so only the view name differs next.
        row.Title = null;
        row.ViewName = "L1a";
        Assert.True(row.HasChanges());
    }

    // ---- view visibility -----------------------------------------------------------------------

    [Fact]
    public void RevealUnhidesTheCategoryInTheViewAndTheDefault3dViews()
    {
        var (doc, level, plan) = VsPlanDoc();
        var walls = new ElementId(BuiltInCategory.OST_Walls);
        var default3d = doc.AddElement(new View3D());
        // Written to the private name field directly, bypassing the Name setter, to give the view
        // the default 3D name.
        typeof(Element).GetField("_name", Any).SetValue(default3d, "{3D}");   // Revit's own default 3D view name
        var other3d = doc.AddElement(new View3D { Name = "Model" });
        foreach (var v in new View[] { plan, default3d, other3d }) v.SetCategoryHidden(walls, true);
        var wallType = doc.AddElement(new WallType { Name = "W" });
        var wall = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), wallType.Id, level.Id, 10, 0, false, false);
        var problems = new List<string>();
        var infos = new List<string>();

        // Reveals walls for one wall in the plan; the default 3D view is unhidden too, while other
        // 3D views are left alone.
        ViewVisibility.Reveal(doc, plan, new[] { BuiltInCategory.OST_Walls }, "Walls", "wall", new List<ElementId> { wall.Id }, problems, infos);
        Assert.False(plan.GetCategoryHidden(walls));
        Assert.False(default3d.GetCategoryHidden(walls));
        Assert.True(other3d.GetCategoryHidden(walls));
        Assert.Empty(problems);
        // Two info lines are expected for this reveal.
        Assert.Equal(2, infos.Count);

        // With no elements, nothing further is reported.
        ViewVisibility.Reveal(doc, plan, new[] { BuiltInCategory.OST_Walls }, "Walls", "wall", new List<ElementId>(), problems, infos);
        Assert.Equal(2, infos.Count);
    }

    [Fact]
    public void ShowLeavesTemplateControlledViewsAndDiagnosesWhatStillHides()
    {
        var (doc, level, plan) = VsPlanDoc();
        var walls = new ElementId(BuiltInCategory.OST_Walls);
        var template = doc.AddElement(new ViewPlan { IsTemplate = true, Name = "Structural" });
        // With a template assigned, the plan's visibility is expected to be left to the template.
        plan.ViewTemplateId = template.Id;
        plan.SetCategoryHidden(walls, true);
        var wallType = doc.AddElement(new WallType { Name = "W" });
        var wall = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), wallType.Id, level.Id, 10, 0, false, false);

        // Floors are not hidden, so Show has nothing to report and returns null.
        Assert.Null(ViewVisibility.Show(doc, plan, new[] { BuiltInCategory.OST_Floors }, "Floors"));
        // Walls are hidden but the template controls the view, so Show reports a problem and
        // changes nothing.
        Assert.StartsWith(V.Prob, ViewVisibility.Show(doc, plan, new[] { BuiltInCategory.OST_Walls }, "Walls"));
        Assert.True(plan.GetCategoryHidden(walls));
        // The invalid id is skipped, which leaves one reason, for the wall.
        var why = ViewVisibility.WhyNotVisible(doc, plan, new List<ElementId> { wall.Id, ElementId.InvalidElementId }, BuiltInCategory.OST_Walls, "Walls", "wall");
        Assert.Single(why);
        Assert.Contains("category is hidden", why[0]);
        // The cause is known here, so the unknown-cause text must not appear.
        Assert.DoesNotContain("cause unknown", why[0]);

        plan.ViewTemplateId = ElementId.InvalidElementId;
        // Show runs inside a transaction that is already open; it must not change the category and
        // must not report a problem either.
        using (var open = new Transaction(doc, "busy"))
        {
            open.Start();
            Assert.DoesNotContain(V.Prob, ViewVisibility.Show(doc, plan, new[] { BuiltInCategory.OST_Walls }, "Walls"));
            Assert.True(plan.GetCategoryHidden(walls));
            open.RollBack();
        }
        // After the rollback, with no template, Show succeeds and unhides walls.
        Assert.NotNull(ViewVisibility.Show(doc, plan, new[] { BuiltInCategory.OST_Walls }, "Walls"));
        Assert.False(plan.GetCategoryHidden(walls));

        // Shown category, but the wall is hidden on its own and lies above the cut plane.
        plan.HideElements(new[] { wall.Id });
        // A box from z 20 to 30, expected to sit above the plan's cut plane.
        wall.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 20), Max = new XYZ(10, 1, 30) };
        why = ViewVisibility.WhyNotVisible(doc, plan, new List<ElementId> { wall.Id }, BuiltInCategory.OST_Walls, "Walls", "wall");
        // Both causes are reported in a single message for the one wall.
        Assert.Single(why);
        Assert.Contains("cut plane", why[0]);
        Assert.Contains("'hidden' in view", why[0]);
        plan.UnhideElements(new[] { wall.Id });
        // Once the wall is unhidden no reason is expected, though its box still sits at z 20 to
        // 30.
        Assert.Empty(ViewVisibility.WhyNotVisible(doc, plan, new List<ElementId> { wall.Id }, BuiltInCategory.OST_Walls, "Walls", "wall"));
    }
}
