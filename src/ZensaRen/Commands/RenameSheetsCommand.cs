using Localization;
using ZensaRen.Ui;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZensaRen.Commands
{
    /// <summary>Rename Sheets: the editable number/name grid. The window does its own
    /// per-row apply; the command just seeds the rows, shows the window, and reports
    /// the result toast.</summary>
    [Transaction(TransactionMode.Manual)]
    public class RenameSheetsCommand : LicensedCommand
    {
        protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document doc = uiDoc?.Document;
            // Stops before the window opens when no project is active or a family is open.
            if (doc == null || doc.IsFamilyDocument)
            {
                TaskDialog.Show(UiStrings.ba(), UiStrings.RA());
                return Result.Cancelled;
            }
            RenameSheetsWindow window = new RenameSheetsWindow(doc, Helpers.SheetHelpers.GetSheets(doc, true), Helpers.SheetHelpers.GetSelectedSheetIds(uiDoc), uiApp.MainWindowHandle);
            window.ShowModal();
            // Cancelled only when nothing was renamed and no problems were recorded, so a run that
            // renamed nothing but hit problems still shows the report.
            if (window.Renamed == 0 && window.Problems.Count == 0)
                return Result.Cancelled;
            // Picks the singular wording only when exactly one sheet was renamed.
            BetaToast.Report(uiApp.MainWindowHandle, UiStrings.ba(), UiStrings.jY() + window.Renamed.ToString() + UiStrings.JR() + (window.Renamed == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.ci(), window.Problems, UiStrings.aAu(), null);
            // Problems alone give Failed; any renamed sheet gives Succeeded, even if other rows
            // hit problems.
            return window.Renamed > 0 ? Result.Succeeded : Result.Failed;
        }
    }

    /// <summary>One editable row in the Rename Sheets grid.</summary>
    public class RenameRow
    {
        internal ViewSheet Sheet;
        /// <summary>The number before editing.</summary>
        public string OldNumber { get; set; }
        public string Number { get; set; }
        /// <summary>The name before editing.</summary>
        public string OldName { get; set; }
        public string Name { get; set; }
        /// <summary>True while this row's number collides with another sheet.</summary>
        public bool Conflict { get; set; }
    }
}
