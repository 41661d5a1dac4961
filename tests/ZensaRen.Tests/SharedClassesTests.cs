/*
 * Checks the shared pieces that commands rely on. LicensedCommand gates ExecuteLicensed behind the
 * licence check. MiniJson reads and writes JSON with culture-independent numbers, and its Str,
 * Num, Bool and List readers return null or false when a value is missing. Pick prefers
 * preselected elements of a type and otherwise takes queued picks, and TestRunner stays idle
 * unless a values file exists. The UI is simulated: Selection.Picks is a queue of pick results,
 * and an empty queue acts as a cancelled pick.
 */
using System.Globalization;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Licensing;
using Xunit;
using ZensaRen.Commands;
using ZensaRen.Infrastructure;

namespace ZensaRen.Tests;

[Collection(JoinsAppDataCollection.Name)]
public class SharedClassesTests
{
    /// <summary>
    /// Records whether the licensed body ran, so the test can prove that the licence gate stops
    /// execution before it starts.
    /// </summary>
    private sealed class SharedClassesProbeCommand : LicensedCommand
    {
        public bool Ran;
        protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Ran = true;
            return Result.Succeeded;
        }
    }

    [Fact]
    public void CommandWithoutLicenceFailsWithTheLicenceMessageAndNeverRunsItsWork()
    {
        JoinsTests.WithAppData(root =>
        {
            var app = new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(new Document()) };
            IExternalCommand command = new SharedClassesProbeCommand();
            string message = "";
            // Execute goes through LicensedCommand. In a fresh app-data root there is no licence,
            // so it must return Failed, copy the licence message into message, skip
            // ExecuteLicensed and write no files.
            Result result = command.Execute(TestRunner.CreateCommandData(app), ref message, new ElementSet());
            Assert.Equal(Result.Failed, result);
            Assert.False(((SharedClassesProbeCommand)command).Ran);
            Assert.False(string.IsNullOrEmpty(message));
            Assert.Equal(LicenseManager.LoadLicense().Message, message);
            Assert.Empty(Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories));
        });
    }

    [Fact]
    public void MiniJsonParsesEveryValueKindAndRefusesBadText()
    {
        var doc = (Dictionary<string, object>)MiniJson.Parse(
            " { \"list\": [1, -2.5e2, \"q\\\"b\\\\s\\n\\t\\u00e9\\/\"], \"yes\": true, \"no\": false, \"none\": null, \"obj\": {\"k\": {}}, \"empty\": [] } ");
        Assert.Equal(new object[] { 1.0, -250.0, "q\"b\\s\n\té/" }, MiniJson.List(doc, "list"));
        Assert.Equal(true, doc["yes"]);
        Assert.Equal(false, doc["no"]);
        Assert.True(doc.ContainsKey("none") && doc["none"] == null);
        Assert.Empty((Dictionary<string, object>)((Dictionary<string, object>)doc["obj"])["k"]);
        Assert.Empty(MiniJson.List(doc, "empty"));

        // Each of these must throw FormatException: empty text, an unclosed object, a trailing
        // comma, an unquoted key, a cut-off literal, extra text after a value, an unterminated
        // string, a missing colon, and a lone minus sign.
        foreach (string bad in new[] { "", "{\"a\":1", "[1,]", "{a:1}", "tru", "1 2", "\"open", "{\"a\" 1}", "-" })
            Assert.Throws<FormatException>(() => MiniJson.Parse(bad));
    }

    [Fact]
    public void MiniJsonWritesCompactInvariantTextAndItsReadersTolerateMissingValues()
    {
        var culture = CultureInfo.CurrentCulture;
        // de-DE writes 1,5 for one and a half, so running under it shows that Write, Str and Num
        // use invariant formatting. The culture is restored in finally.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var value = new Dictionary<string, object>
            {
                ["n"] = 1.5, ["i"] = 3, ["s"] = "a\"b\\c\n\t\u0001", ["b"] = false, ["z"] = null,
                ["l"] = new List<object> { 2L, 0.25f, "x" }, ["e"] = DayOfWeek.Monday, ["inf"] = double.PositiveInfinity,
            };
            string text = MiniJson.Write(value);
            Assert.Equal("{\"n\":1.5,\"i\":3,\"s\":\"a\\\"b\\\\c\\n\\t\\u0001\",\"b\":false,\"z\":null,\"l\":[2,0.25,\"x\"],\"e\":\"Monday\",\"inf\":null}", text);

            var back = (Dictionary<string, object>)MiniJson.Parse(text);
            Assert.Equal("a\"b\\c\n\t\u0001", MiniJson.Str(back, "s"));
            // Str turns scalars into invariant text: the parsed number gives "1.5" and the bool
            // gives lowercase "false".
            Assert.Equal("1.5", MiniJson.Str(back, "n"));
            Assert.Equal("false", MiniJson.Str(back, "b"));
            Assert.Equal(3.0, MiniJson.Num(back, "i"));
            // Num also parses numeric strings, so "2.5" gives 2.5 even under de-DE.
            Assert.Equal(2.5, MiniJson.Num(new Dictionary<string, object> { ["t"] = "2.5" }, "t"));
            Assert.Equal(3, MiniJson.List(back, "l").Count);
            Assert.True(MiniJson.Bool(new Dictionary<string, object> { ["t"] = true }, "t"));
        }
        finally { CultureInfo.CurrentCulture = culture; }

        // The readers tolerate gaps: a null or missing value, or a null dictionary, gives null, or
        // false for Bool. Num returns null for a bool, Bool is false for the string "true", and
        // List is null for anything that is not a list.
        var d = new Dictionary<string, object> { ["null"] = null, ["text"] = "true", ["flag"] = true };
        Assert.Null(MiniJson.Str(d, "null"));
        Assert.Null(MiniJson.Str(d, "missing"));
        Assert.Null(MiniJson.Str(null, "text"));
        Assert.Null(MiniJson.Num(d, "null"));
        Assert.Null(MiniJson.Num(d, "flag"));
        Assert.Null(MiniJson.Num(null, "text"));
        Assert.False(MiniJson.Bool(d, "text"));
        Assert.False(MiniJson.Bool(d, "missing"));
        Assert.False(MiniJson.Bool(null, "flag"));
        Assert.Null(MiniJson.List(d, "text"));
        Assert.Null(MiniJson.List(null, "text"));
    }

    [Fact]
    public void PickTakesPreselectedElementsOfTheTypeElsePicksThroughTheFilterAndIsNullWhenCancelled()
    {
        var doc = new Document();
        Level level = Level.Create(doc, 0);
        Grid a = Grid.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)));
        Grid b = Grid.Create(doc, Line.CreateBound(new XYZ(0, 5, 0), new XYZ(10, 5, 0)));
        var uidoc = new UIDocument(doc);

        // The selection holds a level and grid b, and a pick of grid a is queued. Only the grid
        // counts as preselected, so Elements returns b without touching the pick queue.
        uidoc.Selection.SetElementIds(new List<ElementId> { level.Id, b.Id });
        uidoc.Selection.Picks.Enqueue(a.Id);
        Assert.Equal(1, Pick.SelectedCount<Grid>(uidoc));
        Assert.Equal(new[] { b }, Pick.Elements<Grid>(uidoc, "grids"));
        Assert.Single(uidoc.Selection.Picks);

        // Now no grid is preselected, so Elements picks. The queue holds a, left over from before,
        // then the level, then b. The level is passed over because it is not a Grid, so the result
        // is a and b.
        uidoc.Selection.SetElementIds(new List<ElementId> { level.Id });
        uidoc.Selection.Picks.Enqueue(level.Id);
        uidoc.Selection.Picks.Enqueue(b.Id);
        Assert.Equal(0, Pick.SelectedCount<Grid>(uidoc));
        Assert.Equal(new[] { a, b }, Pick.Elements<Grid>(uidoc, "grids"));

        // The queue is now empty, which counts as a cancelled pick, so Elements returns null.
        Assert.Null(Pick.Elements<Grid>(uidoc, "grids"));
    }

    [Fact]
    public void TestRunnerStaysOffWithoutAValuesFile()
    {
        string folder = Path.Combine(Path.GetTempPath(), "zensaren-d-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string before = Environment.GetEnvironmentVariable("ZENSAREN_TEST");
        // Idling is read through reflection as a private instance field. A null value means Init
        // attached no handler.
        var idling = typeof(UIApplication).GetField("Idling", BindingFlags.NonPublic | BindingFlags.Instance);
        try
        {
            // An unset variable, an empty one and a folder with no values file must all leave
            // Idling unhooked and create nothing in the folder.
            foreach (string setting in new[] { null, "", folder })
            {
                Environment.SetEnvironmentVariable("ZENSAREN_TEST", setting);
                var app = new UIApplication(new Application());
                TestRunner.Init(new UIControlledApplication(app));
                Assert.Null(idling.GetValue(app));
            }
            Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZENSAREN_TEST", before);
            Directory.Delete(folder, true);
        }
    }
}
