/*
 * Opens the connection window for one AI bridge, kept in a static field so later runs reuse the
 * same bridge.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Ai;
using ZensaRen.Ui;

namespace ZensaRen.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class BetaConnectionCommand : LicensedCommand
    {
        // One bridge for the session, reused on later runs.
        private static AiRevitBridge SharedBridge;
        protected override Result ExecuteLicensed(
          ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication from = commandData.Application;
            if (SharedBridge == null)
            {
                // Prefers the bridge McpServer already holds and creates one only when that is
                // null; once set, the field is never replaced.
                SharedBridge = McpServer.Bridge ?? AiRevitBridge.Create();
            }
            BetaConnectionWindow.ShowFor(from.MainWindowHandle, SharedBridge);
            return Result.Succeeded;
        }
    }
}
