// RevitHost: stands in for Revit so the AI connection can be tried on Linux. Like App.OnStartup, it first loads
// the licence (LicenseManager.LoadLicense()); when that is not valid it prints the licence's message, starts
// nothing and exits with 1. With a valid licence it opens a stand-in document (3 levels, 2 grids, 3 walls),
// starts the MCP server on the pipe "ZensaRen-Mcp" and runs Revit's idle loop, which executes the tool calls
// the server raises as ExternalEvents, until Ctrl+C or standard input closes. It makes or fakes no licence.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Licensing;
using ZensaRen.Ai;

var licence = LicenseManager.LoadLicense();
if (!licence.IsValid)
{
    Console.Error.WriteLine("RevitHost: no valid licence, the MCP server does not start: " + licence.Message);
    return 1;
}
var doc = new Document { Title = "RevitHost" };
var levels = new[] { 0.0, 10, 20 }.Select(z => Level.Create(doc, z)).ToList();
Grid.Create(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(0, 40, 0)));
Grid.Create(doc, Line.CreateBound(new XYZ(30, 0, 0), new XYZ(30, 40, 0)));
var wallType = doc.AddElement(new WallType { Name = "Generic 200mm" });
wallType.SetCompoundStructure(new CompoundStructure(0.656));
foreach (var (a, b) in new[] { (new XYZ(0, 0, 0), new XYZ(30, 0, 0)), (new XYZ(30, 0, 0), new XYZ(30, 40, 0)), (new XYZ(30, 40, 0), new XYZ(0, 40, 0)) })
    Wall.Create(doc, Line.CreateBound(a, b), wallType.Id, levels[0].Id, 10, 0, false, false);
// Revit hands the add-in its UIApplication; the idle loop passes it to every ExternalEvent handler.
var uiApp = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };

McpServer.Start(AiRevitBridge.Create());
Console.WriteLine("RevitHost: MCP server on pipe '" + McpServer.PipeName + "'; Ctrl+C or end of input stops it.");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
while (!stop.IsSet) { uiApp.Idle(); stop.Wait(20); }
McpServer.Stop();
Console.WriteLine("RevitHost: stopped.");
return 0;
