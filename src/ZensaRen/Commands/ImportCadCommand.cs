using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using UiStrings = Localization.UiStrings;

namespace ZensaRen.Commands;

/// <summary>Imports or links CAD files, chosen one by one or as a whole folder, into the active view.</summary>
[Transaction(TransactionMode.Manual)]
public class ImportCadCommand : LicensedCommand
{
    private const string CadFilter = "CAD (*.dwg;*.dxf)|*.dwg;*.dxf";

    protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiApp = commandData.Application;
        Document doc = uiApp.ActiveUIDocument?.Document;
        if (doc == null || doc.IsFamilyDocument)
        {
            TaskDialog.Show(UiStrings.lx(), UiStrings.RA());
            return Result.Cancelled;
        }

        var dialog = new BetaDialog(UiStrings.lx(), UiStrings.ImportCadTip(), UiStrings.ImportCadBtn(), UiStrings.H(), uiApp.MainWindowHandle);
        // Either field may stay empty, so neither goes through AddRow's validation.
        var files = dialog.Files(UiStrings.CadFile(), CadFilter);
        var folder = dialog.Folder(UiStrings.aCg());
        dialog.AddElement(files.Root);
        dialog.AddElement(folder.Root);
        var link = dialog.AddCheck(UiStrings.ImportCadText(), "link", false);
        if (!dialog.ShowModal()) return Result.Cancelled;

        List<string> paths = Collect(files.Paths, folder.Path);
        if (paths.Count == 0)
        {
            BetaToast.Show(uiApp.MainWindowHandle, UiStrings.lx(), UiStrings.aCf(), BetaToast.Kind.Warning);
            return Result.Cancelled;
        }

        var errors = new List<string>();
        List<ImportInstance> placed;
        using (var progress = new BetaProgress(uiApp.MainWindowHandle, UiStrings.lx(), paths.Count, BetaProgress.DelayForFiles(paths)))
        using (var tx = new Transaction(doc, UiStrings.lx()))
        {
            tx.Start();
            WarningSwallower.Attach(tx);
            placed = Place(doc, doc.ActiveView, paths, link.IsChecked == true, errors, path => progress.Step(Path.GetFileName(path)));
            if (progress.Cancelled) { tx.RollBack(); return Result.Cancelled; }
            tx.Commit();
        }
        BetaToast.Show(uiApp.MainWindowHandle, UiStrings.lx(), placed.Count + " / " + paths.Count,
            errors.Count == 0 ? BetaToast.Kind.Success : BetaToast.Kind.Warning,
            placed.Select(CadGeometry.DisplayName).Concat(errors).ToList());
        return placed.Count > 0 ? Result.Succeeded : Result.Failed;
    }

    /// <summary>The chosen files, then the CAD files of the folder, each once.</summary>
    internal static List<string> Collect(IEnumerable<string> files, string folder)
        => files.Concat(Directory.Exists(folder)
                ? Directory.GetFiles(folder).Where(f => f.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f)
                : Enumerable.Empty<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Imports (or links) each file into the view at the project origin, in the caller's
    /// transaction; into that view only, unless it is a 3D view, where Revit refuses view-only CAD.
    /// A file Revit refuses is named in <paramref name="errors"/> with the reason;
    /// <paramref name="step"/> is told of each file and stops the run by answering false.
    /// </summary>
    internal static List<ImportInstance> Place(Document doc, View view, List<string> paths, bool link, List<string> errors, Func<string, bool> step)
    {
        var placed = new List<ImportInstance>();
        foreach (string path in paths)
        {
            if (!step(path)) break;
            try
            {
                var options = new DWGImportOptions { ThisViewOnly = !(view is View3D), Placement = ImportPlacement.Origin };
                ElementId id;
                bool ok = link ? doc.Link(path, options, view, out id) : doc.Import(path, options, view, out id);
                if (ok && doc.GetElement(id) is ImportInstance cad) placed.Add(cad);
                else errors.Add(Path.GetFileName(path));
            }
            catch (Exception ex) { errors.Add(Path.GetFileName(path) + ": " + ex.Message); }
        }
        return placed;
    }
}
