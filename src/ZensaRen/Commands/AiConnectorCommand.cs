/*
 * Opens one modeless AI chat window for the active Revit document, or restores and focuses the
 * open one. The bridge and window live in static fields across command runs, so repeated clicks
 * reuse them instead of stacking windows.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZensaRen.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class AiConnectorCommand : LicensedCommand
    {
        static ZensaRen.Ai.AiRevitBridge _bridge;
        static ZensaRen.Ui.AiChatWindow _window;

        protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiapp = commandData.Application;
            if (uiapp.ActiveUIDocument == null) { TaskDialog.Show("BIM Startool", "Oeffne zuerst ein Projekt in Revit."); return Result.Cancelled; }
            if (_window != null)
            {
                if (_window.WindowState == System.Windows.WindowState.Minimized)
                    _window.WindowState = System.Windows.WindowState.Normal;
                _window.Activate();
                return Result.Succeeded;
            }
            // The bridge is created once and then shared by every later window.
            _bridge ??= ZensaRen.Ai.AiRevitBridge.Create();
            _window = new ZensaRen.Ui.AiChatWindow(_bridge, uiapp.MainWindowHandle, uiapp.ActiveUIDocument.Document.Title);
            // Clearing the field on close lets the next run build a new window.
            _window.Closed += (s, a) => _window = null;
            _window.Show();
            return Result.Succeeded;
        }
    }
}
