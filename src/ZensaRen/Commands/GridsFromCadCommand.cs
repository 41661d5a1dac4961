using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using UiStrings = Localization.UiStrings;

namespace ZensaRen.Commands;

/// <summary>
/// Grids from the lines of a CAD layer: each distinct line of at least 1 m becomes a grid, and the
/// new grids are named as RenumberGrids names them by default.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class GridsFromCadCommand : LicensedCommand
{
    protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiApp = commandData.Application;
        UIDocument uiDoc = uiApp.ActiveUIDocument;
        Document doc = uiDoc?.Document;
        if (doc == null || doc.IsFamilyDocument)
        {
            TaskDialog.Show(UiStrings.Ma(), UiStrings.RA());
            return Result.Cancelled;
        }

        var dialog = new BetaDialog(UiStrings.Ma(), UiStrings.GridsTip(), UiStrings.GridsBtn(), UiStrings.n(), uiApp.MainWindowHandle);
        var picker = new CadLayerPicker(dialog, uiDoc, UiStrings.SelectLayer(), UiStrings.GridsBtn());
        if (!picker.HasCad)
        {
            BetaToast.Show(uiApp.MainWindowHandle, UiStrings.Ma(), UiStrings.WD_TOAST_NoLink(), BetaToast.Kind.Warning);
            return Result.Cancelled;
        }
        if (!dialog.ShowModal()) return Result.Cancelled;
        if (picker.SelectedCad is null || picker.SelectedLayer is null)
        {
            BetaToast.Show(uiApp.MainWindowHandle, UiStrings.Ma(), UiStrings.WD_TOAST_NeedLink(), BetaToast.Kind.Warning);
            return Result.Cancelled;
        }

        List<Grid> grids;
        List<string> warnings;
        using (var tx = new Transaction(doc, UiStrings.Ma()))
        {
            tx.Start();
            WarningSwallower swallower = WarningSwallower.Attach(tx);
            grids = Create(doc, picker.Curves(out var closed), closed);
            tx.Commit();
            warnings = swallower.Messages.Take(3).ToList();
        }
        BetaToast.Show(uiApp.MainWindowHandle, UiStrings.Ma(), grids.Count + " " + UiStrings.GridsText(),
            grids.Count > 0 ? BetaToast.Kind.Success : BetaToast.Kind.Warning, warnings.Count > 0 ? warnings : null);
        return grids.Count > 0 ? Result.Succeeded : Result.Cancelled;
    }

    /// <summary>
    /// One grid per distinct CAD line (CompareCad's grid reading: lines of 1 m or more, overlaps
    /// within 5 mm dropped), named by RenumberGrids' default plan. Runs in the caller's transaction.
    /// </summary>
    internal static List<Grid> Create(Document doc, List<Curve> curves, List<List<Curve>> closed)
    {
        var grids = CompareCadCommand.Cad(UiStrings.Compare_OPT_Grids(), curves, closed)
            .Select(item => Grid.Create(doc, Line.CreateBound(item.Start, item.End))).ToList();
        // Temporary names first, as RenumberGrids does, so a target name never meets another new grid's default name.
        foreach (Grid grid in grids) grid.Name = UiStrings.zC() + grid.Id;
        foreach (var entry in RenumberGridsCommand.Compute(grids, true, false, false, false, true, true).AllEntries())
            try { entry.Key.Name = entry.Value; } catch { /* a name taken by an older grid stays Revit's */ }
        return grids;
    }
}
