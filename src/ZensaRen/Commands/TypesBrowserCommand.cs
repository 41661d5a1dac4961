/*
 * Keeps at most one TypesBrowserWindow open, parented to Revit's main window handle; running the
 * command again brings the open window forward.
 */
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using ZensaRen.Infrastructure;

namespace ZensaRen.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class TypesBrowserCommand : LicensedCommand
    {
        private static TypesBrowserWindow _win;

        protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Under test hooks the command succeeds without opening any UI.
            if (TestHooks.Active) return Result.Succeeded;
            if (commandData.Application.ActiveUIDocument == null)
            {
                TaskDialog.Show(Localization.UiStrings.KQ(), Localization.UiStrings.RA());
                return Result.Failed;
            }

            if (_win != null)
            {
                _win.Activate();
                return Result.Succeeded;
            }

            _win = new TypesBrowserWindow(commandData.Application.MainWindowHandle);
            // Clearing the static reference on close lets the next run build a fresh window rather
            // than activate a closed one.
            _win.Closed += (s, a) => _win = null;
            _win.Show();
            return Result.Succeeded;
        }
    }
}
