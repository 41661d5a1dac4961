/*
 * Checks four command helpers against the Revit test model. Levels read from a generated workbook
 * are created or moved, CAD paths are gathered from a chosen list and a folder and then placed
 * into a view, grids come from CAD curves and closed loops, and the licence commands fail without
 * writing anything. Each test builds its own Document and starts and commits a Transaction around
 * the call that changes the model. Workbooks and CAD files live in a fresh temporary folder that
 * is deleted in finally. The licence test runs inside the shared app-data root, so the class joins
 * JoinsAppDataCollection, and xUnit runs tests in one collection one at a time.
 */
using System.Diagnostics;
using System.IO.Compression;
using Autodesk.Revit.DB;
using Licensing;
using Xunit;
using ZensaRen.Commands;
using ZensaRen.Infrastructure;

namespace ZensaRen.Tests;

[Collection(JoinsAppDataCollection.Name)]
public class NewCommandsTests
{
    /// <summary>
    /// Converts metres to Revit's internal feet: 1 / 0.3048 ≈ 3.28084, so the 4 m level created
    /// below sits at about 13.12 ft.
    /// </summary>
    private const double FeetPerMetre = 1 / 0.3048;

    /// <summary>
    /// A GUID suffix gives every call its own directory, so tests never share files, and each
    /// caller deletes the folder recursively in finally.
    /// </summary>
    private static string NewCommandsTempFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "zensaren-d-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A minimal workbook: a first sheet, then "Levels" reached through the workbook relations.</summary>
    private static void NewCommandsWriteLevelsWorkbook(string path)
    {
        // The Levels sheet sits in worksheets/levels.xml rather than a name matching its index, so
        // the reader has to follow rId2 through the relationships. Shared string 3 is split into
        // the runs "Base" and "ment" and must read back as one name. Row 3 is absent, " Roof "
        // needs trimming, row 7 has a text elevation, and Roof appears twice.
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var parts = new Dictionary<string, string>
        {
            ["xl/workbook.xml"] = $"<workbook xmlns=\"{main}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>"
                + "<sheet name=\"Notes\" sheetId=\"1\" r:id=\"rId1\"/><sheet name=\"Levels\" sheetId=\"2\" r:id=\"rId2\"/></sheets></workbook>",
            ["xl/_rels/workbook.xml.rels"] = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId2\" Target=\"worksheets/levels.xml\"/></Relationships>",
            ["xl/sharedStrings.xml"] = $"<sst xmlns=\"{main}\"><si><t>Name</t></si><si><t>Elevation (m)</t></si><si><t>Level 1</t></si><si><r><t>Base</t></r><r><t>ment</t></r></si></sst>",
            ["xl/worksheets/sheet1.xml"] = $"<worksheet xmlns=\"{main}\"><sheetData><row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>Ignored</t></is></c><c r=\"B1\"><v>99</v></c></row></sheetData></worksheet>",
            ["xl/worksheets/levels.xml"] = $"<worksheet xmlns=\"{main}\"><sheetData>"
                + "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c></row>"
                + "<row r=\"2\"><c r=\"A2\" t=\"s\"><v>2</v></c><c r=\"B2\"><v>3.5</v></c></row>"
                + "<row r=\"4\"><c r=\"A4\" t=\"inlineStr\"><is><t> Roof </t></is></c><c r=\"B4\"><v>7.25</v></c></row>"
                + "<row r=\"5\"><c r=\"A5\" t=\"s\"><v>3</v></c><c r=\"B5\"><v>-3</v></c></row>"
                + "<row r=\"6\"><c r=\"A6\" t=\"inlineStr\"><is><t>Level 2</t></is></c><c r=\"B6\"><v>4</v></c></row>"
                + "<row r=\"7\"><c r=\"A7\" t=\"inlineStr\"><is><t>Remark</t></is></c><c r=\"B7\" t=\"inlineStr\"><is><t>n/a</t></is></c></row>"
                + "<row r=\"8\"><c r=\"A8\" t=\"inlineStr\"><is><t>Roof</t></is></c><c r=\"B8\"><v>8</v></c></row>"
                + "</sheetData></worksheet>",
        };
        // Each StreamWriter is disposed inside the loop because a ZipArchive in Create mode allows
        // only one open entry stream at a time.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var part in parts)
            using (var writer = new StreamWriter(zip.CreateEntry(part.Key).Open()))
                writer.Write(part.Value);
    }

    [Fact]
    public void LevelsFromWorkbookCreateNewLevelsAndMoveExistingOnes()
    {
        string folder = NewCommandsTempFolder();
        try
        {
            string path = Path.Combine(folder, "levels.xlsx");
            NewCommandsWriteLevelsWorkbook(path);
            var doc = new Document();
            // Level.Create names the levels "Level 1" and "Level 2" by itself, and the assert pins
            // this so the sheet rows with those names hit existing levels instead of creating new
            // ones.
            Level first = Level.Create(doc, 0);
            Level second = Level.Create(doc, 4 * FeetPerMetre);
            Assert.Equal(new[] { "Level 1", "Level 2" }, new[] { first.Name, second.Name });

            int[] counts;
            using (var tx = new Transaction(doc, "levels"))
            {
                tx.Start();
                // ReadSheet returns the sheet's rows as string arrays, header row included, and
                // Apply works on them inside the open transaction.
                counts = LevelsFromExcelCommand.Apply(doc, XlsxReader.ReadSheet(path, "Levels"));
                tx.Commit();
            }

            // Both counts come to 2. Roof and Basement are new. Level 1 moves from 0 to 3.5 m,
            // Level 2 already sits at 4 m, and the later Roof row leaves Roof at 8 m rather than
            // 7.25. The header row and the Remark row, whose elevation is text, produce no level,
            // so four levels remain.
            Assert.Equal(new[] { 2, 2 }, counts);
            // Dividing by FeetPerMetre turns the elevations back into metres. ToDictionary would
            // throw on a repeated name, so this line also proves the two Roof rows made one level.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToDictionary(l => l.Name, l => l.Elevation / FeetPerMetre);
            Assert.Equal(4, levels.Count);
            Assert.Equal(3.5, levels["Level 1"], 9);
            Assert.Equal(4, levels["Level 2"], 9);
            Assert.Equal(8, levels["Roof"], 9);
            Assert.Equal(-3, levels["Basement"], 9);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void ImportCadPlacesTheChosenAndFolderFilesOnceEachIntoTheView()
    {
        string folder = NewCommandsTempFolder();
        try
        {
            string cadFolder = Directory.CreateDirectory(Path.Combine(folder, "cad")).FullName;
            // Extensions differ in case, and notes.txt must be ignored by Collect. The empty file
            // contents do not matter for collecting.
            foreach (string name in new[] { "b.dxf", "a.DWG", "notes.txt" }) File.WriteAllText(Path.Combine(cadFolder, name), "");
            string chosen = Path.Combine(folder, "site.dwg"), missing = Path.Combine(folder, "missing.dwg");
            File.WriteAllText(chosen, "");

            // The chosen paths come first in their given order, including the missing file, which
            // Collect does not check. Folder files follow, but only those not already chosen:
            // b.dxf is skipped and a.DWG is appended, so ".dwg" matches regardless of case. With a
            // null folder only the chosen list comes back.
            List<string> paths = ImportCadCommand.Collect(new[] { chosen, Path.Combine(cadFolder, "b.dxf"), missing }, cadFolder);
            Assert.Equal(new[] { chosen, Path.Combine(cadFolder, "b.dxf"), missing, Path.Combine(cadFolder, "a.DWG") }, paths);
            Assert.Equal(new[] { chosen }, ImportCadCommand.Collect(new[] { chosen }, null));

            var doc = new Document();
            var view = doc.AddElement(new ViewPlan { Name = "Plan" });
            var errors = new List<string>();
            var seen = new List<string>();
            List<ImportInstance> placed;
            using (var tx = new Transaction(doc, "import"))
            {
                tx.Start();
                // The callback sees every path in order, as the seen list shows, and returning
                // true keeps going. The missing file is not placed, and only its file name is
                // added to errors, giving 3 placed instances out of 4 paths.
                placed = ImportCadCommand.Place(doc, view, paths, false, errors, p => { seen.Add(p); return true; });
                tx.Commit();
            }
            Assert.Equal(paths, seen);
            Assert.Equal(3, placed.Count);
            Assert.All(placed, cad => Assert.True(!cad.IsLinked && cad.OwnerViewId == view.Id && doc.GetElement(cad.Id) == cad));
            Assert.Equal(3, new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).GetElementCount());
            Assert.Equal(new[] { "missing.dwg" }, errors);

            errors.Clear();
            int steps = 0;
            // ++steps == 1 is true only on the first call. The second call returns false and stops
            // the run, so steps ends at 2 and a single linked instance is placed.
            List<ImportInstance> linked = ImportCadCommand.Place(doc, view, paths, true, errors, p => ++steps == 1);
            Assert.Equal(2, steps);
            Assert.True(linked.Single().IsLinked);
            Assert.Empty(errors);

            // Revit refuses view-only CAD in a 3D view, so there it goes into the model.
            var view3D = doc.AddElement(new View3D { Name = "3D" });
            List<ImportInstance> in3D = ImportCadCommand.Place(doc, view3D, [chosen], false, errors, p => true);
            Assert.Equal(ElementId.InvalidElementId, in3D.Single().OwnerViewId);
            Assert.Empty(errors);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void GridsFromCadMakeOneGridPerDistinctLongLineNamedByTheRenumberPlan()
    {
        // Takes plan coordinates in metres and places every point at Z 2 ft, so the assert on Z
        // below shows grids are flattened to zero.
        XYZ P(double x, double y) => new XYZ(x * FeetPerMetre, y * FeetPerMetre, 2);
        var curves = new List<Curve>
        {
            Line.CreateBound(P(0, 0), P(10, 0)),
            Line.CreateBound(P(2, 0.001), P(6, 0.001)),
            Line.CreateBound(P(0, 5), P(10, 5)),
            Line.CreateBound(P(6, -1), P(6, 6)),
            Line.CreateBound(P(3, 3), P(3.5, 3)),
            Arc.Create(P(0, 0), 2 * FeetPerMetre, 0, Math.PI, XYZ.BasisX, XYZ.BasisY),
        };
        // The single vertical edge of this closed loop at x 0 supplies the fourth grid, so loop
        // curves become grid candidates as well.
        var closed = new List<List<Curve>> { new() { Line.CreateBound(P(0, -1), P(0, 6)) } };
        var doc = new Document();

        List<Grid> grids;
        using (var tx = new Transaction(doc, "grids"))
        {
            tx.Start();
            grids = GridsFromCadCommand.Create(doc, curves, closed);
            tx.Commit();
        }

        Assert.Equal(4, grids.Count);
        Assert.Equal(4, new FilteredElementCollector(doc).OfClass(typeof(Grid)).GetElementCount());
        Assert.All(grids, g => Assert.True(g.Curve.GetEndPoint(0).Z == 0 && g.Curve.GetEndPoint(1).Z == 0));
        // A vertical line has a direction X of about zero. Ordering the vertical grids by X gives
        // x 0 and then x 6, which must be named "1" and "2".
        var vertical = grids.Where(g => Math.Abs(((Line)g.Curve).Direction.X) < 1e-9).OrderBy(g => g.Curve.GetEndPoint(0).X).ToList();
        Assert.Equal(new[] { "1", "2" }, vertical.Select(g => g.Name));
        Assert.Equal(0, vertical[0].Curve.GetEndPoint(0).X, 9);
        Assert.Equal(4, grids.Select(g => g.Name).Distinct().Count());
        // With the six flags passed here, the renumber plan maps every grid to the name it already
        // has, so the created names already follow the renumber scheme.
        var plan = RenumberGridsCommand.Compute(grids, true, false, false, false, true, true);
        Assert.All(plan.AllEntries(), entry => Assert.Equal(entry.Value, entry.Key.Name));
    }

    [Fact]
    public void LicenceCommandsReportAnInvalidLicenceAndReachNoServer()
    {
        // WithAppData runs the body against a temporary app-data root. The last assert checks that
        // this root stays empty.
        JoinsTests.WithAppData(root =>
        {
            // The endpoint is a placeholder, not an address: no request can leave the machine.
            Assert.False(Uri.TryCreate(EndpointTable.ResolveEndpoint("ABCD-1234"), UriKind.Absolute, out _));
            // The five-second bound on both calls shows that activation and deactivation return
            // without waiting on a network timeout.
            var clock = Stopwatch.StartNew();
            KeyValuePair<bool, string> activated = OnlineLicenseCommand.Run("ABCD-1234", false);
            // Deactivation is called with an empty key and the flag set to true. With no licence
            // present it reports failure as well.
            KeyValuePair<bool, string> deactivated = OnlineLicenseCommand.Run("", true);
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5));
            Assert.False(activated.Key);
            Assert.False(deactivated.Key);
            Assert.False(string.IsNullOrEmpty(activated.Value));

            // Status yields exactly one line: the message of the licence loaded from the empty
            // app-data root.
            List<string> status = OnlineLicenseCommand.Status();
            Assert.Equal(new[] { LicenseManager.LoadLicense().Message }, status);
            // Describe gives two lines. The first ends with the assembly version cut to three
            // parts by ToString(3), and the second repeats the licence status line.
            string[] info = InfoCommand.Describe().Split(Environment.NewLine);
            Assert.Equal(2, info.Length);
            Assert.EndsWith(" " + typeof(InfoCommand).Assembly.GetName().Version.ToString(3), info[0]);
            Assert.Equal(status[0], info[1]);

            // Two pasted texts: plain words, and two dot-joined base64 segments with the right
            // shape but no valid content. TryValidate must reject both and still give a message.
            foreach (string pasted in new[] { "not a licence", Convert.ToBase64String(new byte[] { 1, 2, 3 }) + "." + Convert.ToBase64String(new byte[] { 4, 5 }) })
            {
                Assert.False(LicenseManager.TryValidate(pasted, out string message));
                Assert.False(string.IsNullOrEmpty(message));
            }
            Assert.False(LicenseManager.LoadLicense().IsValid);
            // Neither the failed activation nor the rejected validations may leave any file or
            // folder under the root.
            Assert.Empty(Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories));
        });
    }
}
