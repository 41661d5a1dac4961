/*
 * Tests the slab, type, storey-copy and pile helpers on the Revit test model, using TestModel
 * builders for floor types, rectangles, CAD imports and loops. Private helpers of the commands are
 * reached by name through Call, so each test repeats one command's pipeline step by step. CAD
 * layers give loops, and loops are grouped with holes, turned into floors and matched against
 * existing floors so a rerun adds nothing. Workbook rows become duplicated types whose sizes go
 * into the first writable listed parameter. Copied elements are mapped back to their originals and
 * shifted up by whole storeys, and piles take the bottom of the nearest foundation slab as their
 * offset.
 */
using System.IO.Compression;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;
using ZensaRen.Commands;
using ZensaRen.Infrastructure;
using static ZensaRen.Tests.TestModel;

namespace ZensaRen.Tests;

public class SlabsAndTypesTests
{
    /// <summary>
    /// Reads the floor's computed area, so the asserts compare it with plan areas of the source
    /// loops.
    /// </summary>
    static double SlabArea(Floor f) => f.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble();

    [Fact]
    public void SlabsAreBuiltFromACadLayerWithHolesFromHoleLayersAndNotTwice()
    {
        var doc = new Document();
        var level = Level.Create(doc, 4);
        var baseType = NewFloorType(doc, "Floor 250", 250);
        // Builds a layer name that contains the first entry of the private holeLayerMarkers array,
        // so AddHolesFromOtherLayers treats this layer as a hole layer.
        string holes = "Holes " + ((string[])typeof(SlabFromLinesCommand).GetField("holeLayerMarkers", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null))[0];
        // A 4 × 4 square whose first edge is shortened by 0.1. Loop building must still close it,
        // and the floor built from it later measures 15.9 rather than 16.
        var gapped = Rect(30, 0, 34, 4);
        gapped[0] = Line.CreateBound(gapped[0].GetEndPoint(0), gapped[0].GetEndPoint(1) - new XYZ(0.1, 0, 0));
        // SLAB holds a 10 × 8 outline with a 2 × 2 square inside it, a separate 4 × 4, the gapped
        // square and one open line that forms no loop. The hole layer has one square inside the
        // outline, one far away, and one inside the existing 2 × 2 hole. OTHER has a square inside
        // the separate 4 × 4 but is not a hole layer.
        var cad = Cad(doc,
            ("SLAB", Rect(0, 0, 10, 8).Concat(Rect(1, 1, 3, 3)).Concat(Rect(20, 0, 24, 4)).Concat(gapped)
                .Append(Line.CreateBound(new XYZ(0, 20, 0), new XYZ(5, 20, 0)))),
            (holes, Rect(6, 4, 8, 6).Concat(Rect(50, 0, 52, 2)).Concat(Rect(1.5, 1.5, 2.5, 2.5))),
            ("OTHER", Rect(21, 1, 22, 2)));

        // BuildLoops gets null for its second argument. GroupWithHoles nests the inner squares
        // under the loops that enclose them.
        var groups = Loops.GroupWithHoles(Call<List<List<Curve>>>(typeof(SlabFromLinesCommand), "BuildLoops", CadGeometry.Curves(cad, "SLAB"), null));
        var args = new object[] { cad, "SLAB", groups, null };
        // The out argument in slot 3 receives the hole layer used. Only the 2 × 2 square at (6, 4)
        // is added: the far square lies under no slab, and the one at (1.5, 1.5) falls inside an
        // existing hole. OTHER's square is ignored because of its layer name, so the count is 1.
        Assert.Equal(1, Call<int>(typeof(SlabFromLinesCommand), "AddHolesFromOtherLayers", args));
        Assert.Equal(holes, args[3]);
        // Group sizes are 1, 1 and 3: the separate square, the gapped square, and the outline with
        // its two holes.
        Assert.Equal(new[] { 1, 1, 3 }, groups.Select(g => g.Count).OrderBy(n => n));

        void Build()
        {
            // Runs on every Build, so the second call must reuse the "Slab" type rather than add a
            // third FloorType.
            var type = TypeTools.WithThickness(baseType, 200 * Mm, "Slab");
            var existing = Existing.Areas.Floors(doc, level, false);
            foreach (var group in groups)
            {
                var loops = group.Select(loop => Loops.ToCurveLoop(loop, level.Elevation)).ToList();
                // Floors already on this level that match these loops, the type name and the
                // lowered elevation are skipped. This is what makes the second Build add nothing.
                if (existing.Count > 0 && existing.Match(loops, type.Name, level.ProjectElevation - 0.5) != Existing.Hit.None) continue;
                var floor = TypeTools.CreateFloor(doc, loops, type, level, true);
                // Lowers each floor by 0.5 below the level, which the bounding-box assert checks.
                floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).Set(-0.5);
            }
        }
        Build();
        var floors = new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().ToList();
        // Areas: the gapped square at 15.9, the 4 × 4 at 16, and the outline at 80 less the two 2
        // × 2 holes, which is 72.
        Assert.Equal(new[] { 15.9, 16, 80 - 4 - 4 }, floors.Select(SlabArea).Select(a => Math.Round(a, 6)).OrderBy(a => a));
        Assert.All(floors, f => Assert.Equal(200, Math.Round(TypeTools.Thickness(f.FloorType) / Mm, 6)));
        // The level sits at 4 and the floors are lowered by 0.5, so their tops are at 3.5 and
        // their bottoms one 200 thickness lower.
        Assert.All(floors, f => Assert.Equal(3.5 - 200 * Mm, f.get_BoundingBox(null).Min.Z, 9));
        // A second pass must find every loop already built: three floors remain, and there are two
        // floor types, the base and "Slab".
        Build();
        Assert.Equal(3, new FilteredElementCollector(doc).OfClass(typeof(Floor)).GetElementCount());
        Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(FloorType)).GetElementCount());
    }

    [Fact]
    public void LayerTableLoopsAreDeduplicatedTypedPerRowAndCutInPlan()
    {
        var doc = new Document();
        var baseType = NewFloorType(doc, "Floor 250", 250);
        var outline = new[] { new XYZ(0, 0, 0), new XYZ(10, 0, 0), new XYZ(10, 8, 0), new XYZ(0, 8, 0) };
        var gapped = Rect(20, 0, 24, 4);
        gapped[0] = Line.CreateBound(gapped[0].GetEndPoint(0), gapped[0].GetEndPoint(1) - new XYZ(0.1, 0, 0));
        // Two closed polylines trace the same 10 × 8 outline, the second starting at another
        // corner and running the other way. An open three-point polyline and the gapped square's
        // loose lines complete the layer.
        var cad = Cad(doc, ("ROW", new GeometryObject[]
        {
            PolyLine.Create(outline.Append(outline[0]).ToList()),
            PolyLine.Create(new[] { outline[2], outline[1], outline[0], outline[3], outline[2] }),
            PolyLine.Create(new[] { new XYZ(0, 20, 0), new XYZ(3, 20, 0), new XYZ(3, 23, 0) }),
        }.Concat(gapped)));

        // Split separates closed polylines from loose curves. Only the two outline polylines count
        // as closed.
        CadGeometry.Split(cad, "ROW", out var loose, out var closed);
        Assert.Equal(2, closed.Count);
        // The reversed polyline with its shifted start is recognised as the same loop, so one
        // outline remains.
        var loops = Call<List<List<Curve>>>(typeof(SlabFromLinesCommand), "RemoveDuplicateLoops", closed);
        Assert.Single(loops);
        // Slot 1 receives the curves that BuildLoops could not use. The gapped square closes into
        // one loop, and the open polyline's two segments are handed back.
        var args = new object[] { Loops.Unique(loose, Mm), null };
        loops.AddRange(Call<List<List<Curve>>>(typeof(SlabFromLinesCommand), "BuildLoops", args));
        Assert.Equal(2, loops.Count);
        Assert.Equal(2, ((List<Curve>)args[1]).Count);

        var types = new Dictionary<string, FloorType> { [baseType.Name] = baseType };
        // ResolveRowType returns the base type when the row adds nothing. Otherwise it finds or
        // creates a type by name and thickness, caching it in types.
        FloorType Resolve(string name, double mm) => Call<FloorType>(typeof(SlabFromLinesCommand), "ResolveRowType", types, baseType, name, mm);
        Assert.Same(baseType, Resolve("", 0));
        Assert.Same(baseType, Resolve("Floor 250", 250));
        Assert.Equal(200, Math.Round(TypeTools.Thickness(Resolve("", 200)) / Mm, 6));
        // A thickness of 150.4 rounds to 150, and asking for 150 again returns the same cached
        // "Custom" type.
        var custom = Resolve("Custom", 150.4);
        Assert.Equal("Custom", custom.Name);
        Assert.Equal(150, Math.Round(TypeTools.Thickness(custom) / Mm, 6));
        Assert.Same(custom, Resolve("Custom", 150));
        // The same name with another thickness yields a separate type, which is itself reused on
        // the next request.
        var thicker = Resolve("Custom", 180);
        Assert.NotSame(custom, thicker);
        Assert.Equal(180, Math.Round(TypeTools.Thickness(thicker) / Mm, 6));
        Assert.Same(thicker, Resolve("Custom", 180));
        // Four floor types: the base, the unnamed 200, Custom at 150 and Custom at 180.
        Assert.Equal(4, new FilteredElementCollector(doc).OfClass(typeof(FloorType)).GetElementCount());

        var group = new List<List<Curve>> { loops[0] };
        // Moves the loops to Z 3. The single group resolves to one set of loops.
        var resolved = SlabCut.Resolve(group, 3);
        Assert.Single(resolved);
        Assert.All(resolved[0].SelectMany(l => l), c => Assert.Equal(3, c.GetEndPoint(0).Z, 9));
        // The cutter grows the 10 × 8 outline by 0.5 on every side, so its minimum corner is at
        // (-0.5, -0.5, 0) and its volume equals the 11 × 9 footprint.
        var cutter = Assert.Single(SlabCut.Cutters(group, 3, 0.5));
        var box = cutter.GetBoundingBox();
        Assert.Equal(new[] { -0.5, -0.5, 0 }, new[] { box.Transform.OfPoint(box.Min).X, box.Transform.OfPoint(box.Min).Y, box.Transform.OfPoint(box.Min).Z }.Select(v => Math.Round(v, 9)));
        Assert.Equal(11 * 9, cutter.Volume, 6);

        // A cutter far from the outline leaves one piece of area 80 at Z 3 and drops nothing.
        var far = SlabCut.Cutters(new List<List<Curve>> { Rect(50, 50, 52, 52) }, 3, 0);
        var pieces = SlabCut.Subtract(resolved[0], far, out int dropped);
        Assert.Equal(0, dropped);
        Assert.Equal(80, RibsCommand.Area(Assert.Single(pieces)[0]), 6);
        Assert.Equal(3, pieces[0][0].First().GetEndPoint(0).Z, 9);
        // A 0.9 × 0.9 loop yields no piece even though the cutter does not touch it, and it is
        // counted in dropped.
        Assert.Empty(SlabCut.Subtract(SlabCut.Resolve(new List<List<Curve>> { Rect(0, 0, 0.9, 0.9) }, 3)[0], far, out dropped));
        Assert.Equal(1, dropped);
    }

    /// <summary>
    /// Creates an activated family type in the given category with a unit bounding box, enough to
    /// place columns and beams.
    /// </summary>
    static FamilySymbol SlabSymbol(Document doc, BuiltInCategory cat, string name)
    {
        var fam = doc.AddElement(new Family { Name = name, Category = Category.GetCategory(doc, cat) });
        var sym = doc.AddElement(new FamilySymbol { Family = fam, Name = name });
        sym.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(-0.5, -0.5, 0), Max = new XYZ(0.5, 0.5, 1) };
        sym.Activate();
        return sym;
    }

    [Fact]
    public void FloorsAreCopiedUpStoreysWithTheirLevelsShiftedAndOffsetsKept()
    {
        var doc = new Document();
        var l0 = Level.Create(doc, 0);
        var l1 = Level.Create(doc, 10);
        var l2 = Level.Create(doc, 20);
        var levels = new List<Level> { l0, l1, l2 };
        // Everything except the upper floor sits on l0. The beam ends are lowered by 0.3 and 0.4,
        // the floor is offset by -0.2, and the wall's top is tied to l1. The floor on l1 checks
        // that Elements keeps only one level.
        var column = doc.Create.NewFamilyInstance(new XYZ(1, 1, 0.5), SlabSymbol(doc, BuiltInCategory.OST_StructuralColumns, "C"), l0, StructuralType.Column);
        var beam = doc.Create.NewFamilyInstance(Line.CreateBound(new XYZ(0, 5, 0), new XYZ(8, 5, 0)), SlabSymbol(doc, BuiltInCategory.OST_StructuralFraming, "B"), l0, StructuralType.Beam);
        beam.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION).Set(-0.3);
        beam.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION).Set(-0.4);
        var floor = Floor.Create(doc, new List<CurveLoop> { Loop(Rect(0, 0, 8, 8)) }, NewFloorType(doc, "F", 200).Id, l0.Id);
        floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).Set(-0.2);
        var wallType = doc.AddElement(new WallType { Name = "W" });
        wallType.SetCompoundStructure(new CompoundStructure(0.8));
        var wall = Wall.Create(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(0, 8, 0)), wallType.Id, l0.Id, 10, 0, false, true);
        wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(l1.Id);
        Floor.Create(doc, new List<CurveLoop> { Loop(Rect(0, 0, 8, 8, 10)) }, NewFloorType(doc, "G", 200).Id, l1.Id);

        // Elements groups the l0 elements into lists keyed by UiStrings texts, one key each for
        // the column, beam, floor and wall.
        var byCategory = Call<Dictionary<string, List<Element>>>(typeof(CopyFloorsCommand), "Elements", doc, l0, levels);
        Assert.Equal(new[] { column.Id }, byCategory[Localization.UiStrings.ak()].Select(e => e.Id));
        Assert.Equal(new[] { beam.Id }, byCategory[Localization.UiStrings.at()].Select(e => e.Id));
        Assert.Equal(new[] { floor.Id }, byCategory[Localization.UiStrings.Bf()].Select(e => e.Id));
        Assert.Equal(new[] { wall.Id }, byCategory[Localization.UiStrings.BE()].Select(e => e.Id));
        // StoreyHeight is the gap to the next level up: 10 for l0. The top level has no level
        // above and the index -1 is out of range, so both give NaN.
        Assert.Equal(10, Call<double>(typeof(CopyFloorsCommand), "StoreyHeight", levels, 0));
        Assert.True(double.IsNaN(Call<double>(typeof(CopyFloorsCommand), "StoreyHeight", levels, 2)));
        Assert.True(double.IsNaN(Call<double>(typeof(CopyFloorsCommand), "StoreyHeight", levels, -1)));

        var items = byCategory.Values.SelectMany(v => v).ToList();
        // Before copying, none of the items has a copy 20 above it. After the copy every item
        // does, as the last assert shows.
        Assert.Empty(Call<HashSet<ElementId>>(typeof(CopyFloorsCommand), "HostsCopied", doc, items, 20.0));
        var copied = ElementTransformUtils.CopyElements(doc, items.Select(e => e.Id).ToList(), new XYZ(0, 0, 20));
        // Originals maps each copy's id back to the source element found 20 below it, giving four
        // pairs.
        var originals = Call<Dictionary<ElementId, Element>>(typeof(CopyFloorsCommand), "Originals", doc, items, copied, 20.0);
        Assert.Equal(4, originals.Count);
        var outOfRange = new List<BuiltInParameter>();
        foreach (var id in copied)
        {
            var copy = doc.GetElement(id);
            var original = originals[id];
            // For the beam, the reference level is paired with END0, and END1 is passed as an
            // extra parameter so both end offsets carry over.
            if (copy.Category.Id == new ElementId(BuiltInCategory.OST_StructuralFraming))
            {
                Assert.True(Call<bool>(typeof(CopyFloorsCommand), "UpdateProperty", doc, original, copy, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION, levels, 2, BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION));
                continue;
            }
            // Properties lists pairs of level parameter and offset parameter for the copy.
            // UpdateProperty moves the level two entries up the list and returns false when no
            // such level exists.
            foreach (var pair in Call<IEnumerable<BuiltInParameter[]>>(typeof(CopyFloorsCommand), "Properties", copy))
                if (!Call<bool>(typeof(CopyFloorsCommand), "UpdateProperty", doc, original, copy, pair[0], pair[1], levels, 2, null))
                    outOfRange.Add(pair[0]);
        }
        // The column's top level and the wall's top constraint, which is l1, have no level two
        // storeys higher, so only these two fail.
        Assert.Equal(new[] { BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, BuiltInParameter.WALL_HEIGHT_TYPE }, outOfRange.OrderBy(p => p.ToString()));
        Element Copy(Element source) => doc.GetElement(originals.Single(o => o.Value == source).Key);
        Assert.Equal(l2.Id, Copy(floor).LevelId);
        // The level moves from l0 to l2 while the offsets stay as they were: -0.2 for the floor,
        // -0.4 at the beam end, 0.5 at the column base and 0 at the wall base.
        Assert.Equal(-0.2, Copy(floor).get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble(), 9);
        Assert.Equal(l2.Id, Copy(beam).get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM).AsElementId());
        Assert.Equal(-0.4, Copy(beam).get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION).AsDouble(), 9);
        Assert.Equal(l2.Id, Copy(column).get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM).AsElementId());
        Assert.Equal(0.5, Copy(column).get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM).AsDouble(), 9);
        Assert.Equal(l2.Id, Copy(wall).get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).AsElementId());
        Assert.Equal(0, Copy(wall).get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble(), 9);
        // The copied beam end sits at l2's 20 less its kept 0.4 offset.
        Assert.Equal(20 - 0.4, ((LocationCurve)Copy(beam).Location).Curve.GetEndPoint(1).Z, 9);
        Assert.Equal(items.Count, Call<HashSet<ElementId>>(typeof(CopyFloorsCommand), "HostsCopied", doc, items, 20.0).Count);
    }

    static string SlabXlsx()
    {
        // "Beams" is found through rId1, while "Slabs" has no r:id and must be found as
        // worksheets/sheet2.xml by its sheetId. Shared string 1 is split into the runs "B" and
        // "1", row 4 is absent, " B2 " needs trimming, B3 uses a decimal comma, and row 5 has no B
        // cell.
        const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
        var parts = new Dictionary<string, string>
        {
            ["xl/workbook.xml"] = $"<workbook {ns} xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Beams\" sheetId=\"1\" r:id=\"rId1\"/><sheet name=\"Slabs\" sheetId=\"2\"/></sheets></workbook>",
            ["xl/_rels/workbook.xml.rels"] = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"worksheets/beams.xml\"/></Relationships>",
            ["xl/sharedStrings.xml"] = $"<sst {ns}><si><t>Name</t></si><si><r><t>B</t></r><r><t>1</t></r></si></sst>",
            ["xl/worksheets/beams.xml"] = $"<worksheet {ns}><sheetData>" +
                "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"inlineStr\"><is><t>b</t></is></c><c r=\"C1\" t=\"inlineStr\"><is><t>h</t></is></c></row>" +
                "<row r=\"2\"><c r=\"A2\" t=\"s\"><v>1</v></c><c r=\"B2\"><v>300</v></c><c r=\"C2\"><v>600</v></c></row>" +
                "<row r=\"3\"><c r=\"A3\" t=\"inlineStr\"><is><t> B2 </t></is></c><c r=\"B3\" t=\"inlineStr\"><is><t>250,5</t></is></c><c r=\"C3\"><v>500</v></c></row>" +
                "<row r=\"5\"><c r=\"A5\" t=\"inlineStr\"><is><t>Bad</t></is></c><c r=\"C5\"><v>400</v></c></row>" +
                "</sheetData></worksheet>",
            ["xl/worksheets/sheet2.xml"] = $"<worksheet {ns}><sheetData><row><c t=\"inlineStr\"><is><t>S1</t></is></c><c><v>0.2</v></c></row></sheetData></worksheet>",
        };
        string path = Path.Combine(Path.GetTempPath(), "zensaren-types-" + Guid.NewGuid().ToString("N") + ".xlsx");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each entry writer is disposed before the next entry is created, because a zip in Create
        // mode allows one open entry stream at a time.
        foreach (var (name, xml) in parts)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write(xml);
        }
        return path;
    }

    [Fact]
    public void TypesAreDefinedFromAWorkbookAndTheirSizesSetThroughTheFirstWritableParameter()
    {
        string path = SlabXlsx();
        try
        {
            Assert.Equal(new[] { "Beams", "Slabs" }, XlsxReader.SheetNames(path));
            var cells = XlsxReader.ReadSheet(path, "Beams");
            // The missing row 4 comes back as an empty row, so there are 5 rows, and every row is
            // padded to the widest row's 3 cells. Row 5's missing B cell reads as "".
            Assert.Equal(5, cells.Count);
            Assert.All(cells, row => Assert.Equal(3, row.Length));
            Assert.Equal(new[] { "Name", "b", "h" }, cells[0]);
            Assert.Equal(new[] { "B1", "300", "600" }, cells[1]);
            Assert.Equal(new[] { "", "", "" }, cells[3]);
            Assert.Equal(new[] { "Bad", "", "400" }, cells[4]);
            Assert.Equal(new[] { "S1", "0.2" }, XlsxReader.ReadSheet(path, "Slabs")[0]);
            // Sheet names are matched exactly, so the lowercase "beams" is not found and throws.
            Assert.Throws<InvalidOperationException>(() => XlsxReader.ReadSheet(path, "beams"));

            var doc = new Document();
            var fam = doc.AddElement(new Family { Name = "Beam", Category = Category.GetCategory(doc, BuiltInCategory.OST_StructuralFraming) });
            var baseBeam = doc.AddElement(new FamilySymbol { Family = fam, Name = "Base" });
            // FT is read-only, so SetParam has to pass it over and write the first writable name
            // in the list.
            baseBeam.AddParameter("FT", StorageType.Double, 1.0, readOnly: true);
            baseBeam.AddParameter("FV", StorageType.Double, 1.0);
            baseBeam.AddParameter("Fw", StorageType.Double, 1.0);
            // Field reads a private static name list from DefineTypesCommand. Set converts
            // millimetres to feet by dividing by 304.8 before calling SetParam.
            string[] Field(string name) => (string[])typeof(DefineTypesCommand).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
            void Set(Element e, string[] names, double mm, string label) => Call<object>(typeof(DefineTypesCommand), "SetParam", e, names, mm / 304.8, label);
            string Fmt(double mm) => Call<string>(typeof(DefineTypesCommand), "Fmt", mm);

            var byName = new Dictionary<string, ElementType>(StringComparer.OrdinalIgnoreCase);
            int created = 0;
            // Repeats the command's row loop. Rows with a blank name are skipped, and so are rows
            // where any size fails to parse or is not positive.
            foreach (var row in cells.Skip(1).Where(r => r[0].Trim().Length > 0))
            {
                var values = row.Skip(1).Select(c => XlsxReader.TryNumber(c, out var v) && v > 0 ? v : double.NaN).ToArray();
                if (values.Any(double.IsNaN)) continue;
                // The name is built from the trimmed row name and the formatted sizes, joined by
                // the UiStrings separators, so an identical repeat row maps to the existing type.
                string name = row[0].Trim() + Localization.UiStrings.hi() + string.Join(Localization.UiStrings.qn(), values.Select(Fmt)) + Localization.UiStrings.hJ();
                if (byName.ContainsKey(name)) continue;
                var et = byName[name] = baseBeam.Duplicate(name);
                created++;
                Set(et, Field("DDim"), values[0], name);
                Set(et, Field("BHint"), values[1], name);
            }
            // Only B1 and B2 qualify. The empty row has no name, and Bad's missing b gives NaN.
            // B2's "250,5" parses as 250.5, which shows that TryNumber accepts a decimal comma.
            Assert.Equal(2, created);
            var b2 = byName.Values.Single(t => t.Name.StartsWith("B2"));
            Assert.Contains(Fmt(250.5), b2.Name);
            Assert.Equal(250.5, b2.LookupParameter("FV").AsDouble() * 304.8, 9);
            Assert.Equal(500, b2.LookupParameter("Fw").AsDouble() * 304.8, 9);
            Assert.Equal(1.0, b2.LookupParameter("FT").AsDouble());
            // Fmt drops floating-point noise: 300.0000004 is written as "300".
            Assert.Equal("300", Fmt(300.0000004));
            // Duplicate gives the new type its own parameter values, so writing to B2 leaves the
            // base type's FV at 1.
            Assert.Equal(1, baseBeam.LookupParameter("FV").AsDouble());

            var slab = doc.AddElement(new FloorType { Name = "Slab" });
            slab.AddParameter("Core " + Localization.UiStrings.VG(), StorageType.Double, 0.0);
            // The DName list reaches the slab's "Core " parameter and stores 200 in feet.
            Set(slab, Field("DName"), 200, "S1");
            Assert.Equal(200, slab.LookupParameter("Core " + Localization.UiStrings.VG()).AsDouble() * 304.8, 9);
            // SDim finds no parameter on the slab, and SetParam throws InvalidOperationException.
            // Reflection wraps it in TargetInvocationException.
            var error = Assert.Throws<TargetInvocationException>(() => Set(slab, Field("SDim"), 200, "S1"));
            Assert.IsType<InvalidOperationException>(error.InnerException);
            Assert.Throws<TargetInvocationException>(() => Set(slab, Field("DName").ToArray(), 200, "S1"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void PilesAreOffsetToTheBottomOfTheNearestFoundationSlabOverThem()
    {
        var doc = new Document();
        var level = Level.Create(doc, 1);
        // The raft has a 2 × 2 hole at (6, 6), its top is 1 below the level, and it has a
        // thickness of 600. The cap covers only (0, 0)–(4, 4) and sits 4 below the level with a
        // thickness of 500. The plain floor is not a foundation, so only the raft and the cap are
        // collected.
        var raft = NewFloorType(doc, "Raft", 600, true);
        var upper = Floor.Create(doc, new List<CurveLoop> { Loop(Rect(0, 0, 10, 10)), Loop(Rect(6, 6, 8, 8)) }, raft.Id, level.Id);
        upper.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).Set(-1.0);
        var lower = Floor.Create(doc, new List<CurveLoop> { Loop(Rect(0, 0, 4, 4)) }, NewFloorType(doc, "Cap", 500, true).Id, level.Id);
        lower.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).Set(-4.0);
        Floor.Create(doc, new List<CurveLoop> { Loop(Rect(20, 0, 30, 10)) }, NewFloorType(doc, "Plain", 200).Id, level.Id);
        var floors = new FilteredElementCollector(doc).OfClass(typeof(Floor)).OfCategory(BuiltInCategory.OST_StructuralFoundation).Cast<Floor>()
            .Select(f => new KeyValuePair<Floor, BoundingBoxXYZ>(f, f.get_BoundingBox(null))).ToList();
        Assert.Equal(2, floors.Count);

        var pileFamily = doc.AddElement(new Family { Name = "Pile", Category = Category.GetCategory(doc, BuiltInCategory.OST_StructuralFoundation) });
        var pileType = doc.AddElement(new FamilySymbol { Family = pileFamily, Name = "P" });
        pileType.Activate();
        FamilyInstance Pile(double x, double y, double z, StructuralType kind = StructuralType.Footing) =>
            doc.Create.NewFamilyInstance(new XYZ(x, y, z), pileType, level, kind);
        // OffsetOne returns 2 when it sets an offset, 1 when no foundation slab applies, and 0 for
        // an instance placed as a column rather than a footing.
        int Offset(FamilyInstance pile) => Call<int>(typeof(OffsetPileCommand), "OffsetOne", doc, pile, floors);
        double OffsetOf(FamilyInstance pile) => pile.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM).AsDouble();

        // At (5, 5) only the raft covers the pile, so its offset becomes the raft's bottom
        // relative to the level: -1 less one raft thickness.
        var mid = Pile(5, 5, -3);
        Assert.Equal(2, Offset(mid));
        Assert.Equal(-1 - 600 * Mm, OffsetOf(mid), 6);
        // At (2, 2) and Z -6 both slabs cover the pile, and the nearer one, the cap, wins: -4 less
        // one cap thickness.
        var deep = Pile(2, 2, -6);
        Assert.Equal(2, Offset(deep));
        Assert.Equal(-4 - 500 * Mm, OffsetOf(deep), 6);
        // At the same spot but at Z 0 the pile is above the cap, so the raft's bottom is used
        // instead.
        var high = Pile(2, 2, 0);
        Assert.Equal(2, Offset(high));
        Assert.Equal(-1 - 600 * Mm, OffsetOf(high), 6);
        // Inside the raft's hole no slab bottom is found, GetFloorBottomZ returns null, and the
        // offset stays 0.
        var inHole = Pile(7, 7, -3);
        Assert.Equal(1, Offset(inHole));
        Assert.Equal(0, OffsetOf(inHole));
        Assert.Null(Call<double?>(typeof(OffsetPileCommand), "GetFloorBottomZ", upper, new XYZ(7, 7, -3), floors[0].Value));
        // A pile under the plain floor finds no foundation slab and returns 1. A column-type
        // instance is not handled at all and returns 0.
        Assert.Equal(1, Offset(Pile(25, 5, -3)));
        Assert.Equal(0, Offset(Pile(5, 5, -3, StructuralType.Column)));
    }
}
