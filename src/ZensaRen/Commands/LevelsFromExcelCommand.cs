using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using UiStrings = Localization.UiStrings;

namespace ZensaRen.Commands;

/// <summary>
/// Levels from a worksheet: each row with a name in the first column and an elevation in metres in
/// the second creates that level, or moves the level of that name to the elevation.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class LevelsFromExcelCommand : LicensedCommand
{
    private const double FeetPerMetre = 1 / 0.3048;

    protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiApp = commandData.Application;
        Document doc = uiApp.ActiveUIDocument?.Document;
        if (doc == null || doc.IsFamilyDocument)
        {
            TaskDialog.Show(UiStrings.lw(), UiStrings.RA());
            return Result.Cancelled;
        }

        var dialog = new BetaDialog(UiStrings.lw(), UiStrings.LevelsTip(), UiStrings.LevelsBtn(), UiStrings.F(), uiApp.MainWindowHandle);
        var file = dialog.File(UiStrings.uV(), UiStrings.uv(), UiStrings.uW());
        dialog.AddRow(file);
        var sheet = dialog.Combo(UiStrings.LevelsText(), "sheet");
        dialog.AddRow(sheet);
        file.Changed += path =>
        {
            try { sheet.SetItems(XlsxReader.SheetNames(path).Cast<object>()); } catch { /* not a workbook: no sheets */ }
        };
        file.RaiseInitial();
        if (!dialog.ShowModal()) return Result.Cancelled;

        int[] counts;
        var warnings = new List<string>();
        try
        {
            List<string[]> rows = XlsxReader.ReadSheet(file.Path, sheet.SelectedText);
            using (var tx = new Transaction(doc, UiStrings.lw()))
            {
                tx.Start();
                WarningSwallower swallower = WarningSwallower.Attach(tx);
                counts = Apply(doc, rows);
                tx.Commit();
                warnings.AddRange(swallower.Messages.Take(3));
            }
        }
        catch (Exception ex)
        {
            BetaToast.Show(uiApp.MainWindowHandle, UiStrings.lw(), UiStrings.eF() + ex.Message, BetaToast.Kind.Error);
            return Result.Failed;
        }
        BetaToast.Show(uiApp.MainWindowHandle, UiStrings.lw(), "+" + counts[0] + " / " + counts[1],
            counts[0] + counts[1] > 0 ? BetaToast.Kind.Success : BetaToast.Kind.Warning, warnings.Count > 0 ? warnings : null);
        return Result.Succeeded;
    }

    /// <summary>
    /// Creates or moves the levels of the rows (name, elevation in metres), in the caller's
    /// transaction, as AiTools.CreateLevel makes them; rows without a name or a number are passed
    /// over. Returns the counts of created and of moved levels.
    /// </summary>
    internal static int[] Apply(Document doc, List<string[]> rows)
    {
        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
        int created = 0, moved = 0;
        foreach (string[] row in rows)
        {
            if (row.Length < 2 || string.IsNullOrWhiteSpace(row[0]) || !XlsxReader.TryNumber(row[1], out double metres)) continue;
            string name = row[0].Trim();
            double elevation = metres * FeetPerMetre;
            Level level = levels.FirstOrDefault(l => l.Name == name);
            if (level == null)
            {
                level = Level.Create(doc, elevation);
                // A name Revit rejects keeps the default name, as in AiTools.CreateLevel.
                try { level.Name = name; } catch { }
                levels.Add(level);
                created++;
            }
            else if (Math.Abs(level.Elevation - elevation) > 1e-9)
            {
                level.Elevation = elevation;
                moved++;
            }
        }
        return new[] { created, moved };
    }
}
