/*
 * Runs the manage-views-on-sheet dialog, but only in a project document. It gathers the sheets
 * that hold at least one viewport and starts on the first selected sheet, or else on the first
 * sheet in the list. It then opens the window modally. After the window closes, it reads the
 * window's Changed count and Problems list to decide whether to report and which Result to return.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Ui;
using Helpers;
using Licensing;
using System.Linq;

namespace ZensaRen.Commands;

[Transaction(TransactionMode.Manual)]
public class ManageViewsOnSheetCommand : LicensedCommand
{
    protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiApp = commandData.Application;
        var uiDoc = uiApp.ActiveUIDocument;
        var doc = uiDoc?.Document;
        if (doc is null || doc.IsFamilyDocument)
        {
            TaskDialog.Show(Localization.UiStrings.E(), "Quản lý view trên sheet chỉ dùng ở project, không dùng ở family.");
            return Result.Cancelled;
        }

        var sheets = SheetHelpers.GetSheets(doc, false)
            .Where(s => s.GetAllViewports().Count > 0)
            .ToList();
        if (sheets.Count == 0)
        {
            BetaToast.Show(uiApp.MainWindowHandle, Localization.UiStrings.E(), "Không có sheet nào có viewport để quản lý.", BetaToast.Kind.Warning);
            return Result.Cancelled;
        }

        var sel = SheetHelpers.GetSelectedSheetIds(uiDoc);
        var start = sheets.FirstOrDefault(s => sel.Contains(s.Id)) ?? sheets[0];
        var window = new ManageViewsOnSheetWindow(doc, sheets, start, uiApp.MainWindowHandle);
        window.ShowDialog();
        if (window.Changed == 0 && window.Problems.Count == 0) return Result.Cancelled;

        BetaToast.Report(uiApp.MainWindowHandle, Localization.UiStrings.E(),
            "Đã đổi " + window.Changed + " view.", window.Problems, "Quản lý view trên sheet");
        // Gives Failed when problems were recorded but nothing changed, for example Changed 0 with
        // two problems; the case where both are zero already returned Cancelled.
        return window.Changed > 0 ? Result.Succeeded : Result.Failed;
    }
}
