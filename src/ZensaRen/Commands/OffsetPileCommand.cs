using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;

namespace ZensaRen.Commands;

/// <summary>
/// Offsets the selected piles relative to the foundation slab that hosts them.
/// </summary>
[Transaction(TransactionMode.Manual)]
public partial class OffsetPileCommand : LicensedCommand
{
    private const string CommandTitle = "Offset Pile";
    /// <summary>
    /// Revit stores lengths in feet, and 1 / 304.8 gives this value, so 500 mm is about 1.6404 ft.
    /// </summary>
    private const double MillimetreInFeet = 0.0032808398950131233;

    protected override Result ExecuteLicensed(ExternalCommandData commandData,
        ref string message, ElementSet elements)
    {
        var uiApp = commandData.Application;
        var uiDoc = uiApp.ActiveUIDocument;
        Document doc = uiDoc?.Document;
        if (doc == null || doc.IsFamilyDocument)
        {
            TaskDialog.Show("ZensaRen", "Открой проектный файл (Revit RU).");
            return Result.Cancelled;
        }

        var pileCategoryId = new ElementId(BuiltInCategory.OST_StructuralFoundation);
        List<FamilyInstance> selected = Pick.Elements<FamilyInstance>(uiDoc, "выбери сваи для смещения");
        if (selected is null) return Result.Cancelled;

        // Piles with a curve location are dropped along with other categories.
        List<FamilyInstance> picked = selected
            .Where(f => f.Category != null && f.Category.Id.Equals(pileCategoryId)
                        && f.Location is LocationPoint).ToList();
        if (picked.Count == 0)
        {
            BetaToast.Show(uiApp.MainWindowHandle, "ZensaRen",
                "Среди выбранных элементов нет свай.",
                BetaToast.Kind.Warning);
            return Result.Cancelled;
        }

        // Foundation slabs and their bounding boxes, gathered once so the per-pile
        // host lookup is fast.
        var floors = new FilteredElementCollector(doc)
            .OfClass(typeof(Floor))
            .OfCategory(BuiltInCategory.OST_StructuralFoundation)
            .Cast<Floor>()
            .Select(f => new KeyValuePair<Floor, BoundingBoxXYZ>(f, f.get_BoundingBox(null)))
            .Where(kvp => kvp.Value != null)
            .ToList();
        if (floors.Count == 0)
        {
            BetaToast.Show(uiApp.MainWindowHandle, "ZensaRen",
                "В проекте нет перекрытий, к которым могли бы привязываться сваи.",
                BetaToast.Kind.Warning);
            return Result.Cancelled;
        }

        int okCount = 0, skipped = 0, failed = 0;
        var errors = new List<string>();

        // Progress toast (Stop works - the transaction is rolled back on stop) + capture
        // of framework warnings raised while the parameters are written.
        using (var progress = new BetaProgress(uiApp.MainWindowHandle, "ZensaRen", picked.Count, 700))
        using (var tx = new Transaction(doc, "ZensaRen: Offset Pile"))
        {
            tx.Start();
            WarningSwallower warnings = WarningSwallower.Attach(tx);

            int done = 0;
            foreach (FamilyInstance pile in picked)
            {
                // Step returns false once Stop is pressed; the remaining piles are left untouched
                // and the whole transaction is rolled back below.
                if (!progress.Step("Свая " + (++done) + " из " + picked.Count))
                    break;
                try
                {
                    // 0 means a missing or non-numeric parameter, 1 means no suitable slab, and
                    // anything else means the pile was adjusted.
                    int outcome = OffsetOne(doc, pile, floors);
                    if (outcome == 0) failed++;
                    else if (outcome == 1) skipped++;
                    else okCount++;
                }
                catch (Exception ex)
                {
                    // A thrown pile counts in none of the three totals, and the piles already
                    // changed are still committed.
                    errors.Add("Элемент " + pile.Id + ": " + ex.Message);
                }
            }

            if (progress.Cancelled)
            {
                tx.RollBack();
                BetaToast.Show(uiApp.MainWindowHandle, "ZensaRen",
                    "Операция прервана — ничего не изменено.", BetaToast.Kind.Warning);
                return Result.Cancelled;
            }
            tx.Commit();

            // Only the first three warnings are listed, so the report stays short.
            foreach (string w in warnings.Messages.Take(3))
                errors.Add("· " + w);
        }

        // Summary + notice list.
        var noticeLines = new List<string>();
        if (skipped > 0) noticeLines.Add(skipped + " — нет подходящего перекрытия.");
        if (failed > 0) noticeLines.Add(failed + " — не удалось (нет/нечисловой параметр).");
        string summary = "Обработано: " + okCount + " "
                         + (okCount == 1 ? "свая" : "свай") + ".";
        if (errors.Count == 0)
        {
            BetaToast.Show(uiApp.MainWindowHandle, "ZensaRen", summary,
                okCount > 0 || skipped > 0 ? BetaToast.Kind.Success : BetaToast.Kind.Warning,
                noticeLines.Count > 0 ? noticeLines : null);
        }
        else
        {
            BetaToast.Report(uiApp.MainWindowHandle, "ZensaRen", summary,
                errors.Concat(noticeLines).ToList(),
                "ZensaRen: результат операции");
        }

        // Failed is returned only when every pile failed or threw.
        return okCount + skipped > 0 ? Result.Succeeded : Result.Failed;
    }

    /// <summary>
    /// Sets the pile's offset so that it reaches the bottom of the foundation slab over it.
    /// Returns 0 when the offset parameter is missing or not numeric, 1 when no slab lies over the
    /// pile, and 2 when the pile was adjusted.
    /// </summary>
    private static int OffsetOne(Document doc, FamilyInstance pile, List<KeyValuePair<Floor, BoundingBoxXYZ>> floors)
    {
        Parameter offset = pile.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM);
        if (offset is null || offset.StorageType != StorageType.Double) return 0;
        XYZ point = ((LocationPoint)pile.Location).Point;
        double? bottom = null;
        foreach (var floor in floors)
        {
            BoundingBoxXYZ box = floor.Value;
            if (point.X < box.Min.X || point.X > box.Max.X || point.Y < box.Min.Y || point.Y > box.Max.Y) continue;
            double? z = GetFloorBottomZ(floor.Key, point, box);
            // The slab bottom nearest to the pile's head wins.
            if (z != null && (bottom == null || Math.Abs(z.Value - point.Z) < Math.Abs(bottom.Value - point.Z))) bottom = z;
        }
        if (bottom == null) return 1;
        double levelZ = (doc.GetElement(pile.LevelId) as Level)?.Elevation ?? 0;
        offset.Set(bottom.Value - levelZ);
        return 2;
    }

    /// Casts a vertical line through the point across the floor's bounding box and returns
    /// the lowest Z where it meets the floor's solids, or null when it misses them.
    private static double? GetFloorBottomZ(Autodesk.Revit.DB.Element floor, XYZ point, BoundingBoxXYZ bounds)
    {
        // The line runs 1 ft past the box on both sides, so neither end sits on a slab face and
        // every crossing is a full interior segment.
        var line = Line.CreateBound(
            new XYZ(point.X, point.Y, bounds.Min.Z - 1.0),
            new XYZ(point.X, point.Y, bounds.Max.Z + 1.0));

        double? bottomZ = null;
        foreach (Solid solid in Solids(floor.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine })))
        {
            try
            {
                var inter = solid.IntersectWithCurve(line, new SolidCurveIntersectionOptions());
                for (int i = 0; i < inter.SegmentCount; i++)
                {
                    Curve seg = inter.GetCurveSegment(i);
                    // A segment's direction isn't fixed, so its lower end is taken from both
                    // endpoints.
                    double z = Math.Min(seg.GetEndPoint(0).Z, seg.GetEndPoint(1).Z);
                    if (bottomZ == null || z < bottomZ) bottomZ = z;
                }
            }
            catch
            {
                // Some solid types don't support this intersection - skip them.
            }
        }
        return bottomZ;
    }

    /// Flattens a GeometryElement into its solids (instances are expanded).
    private static IEnumerable<Solid> Solids(GeometryElement? ge)
    {
        if (ge is null) yield break;
        foreach (GeometryObject obj in ge)
        {
            // Zero-volume solids are skipped because they have no faces to intersect.
            if (obj is Solid solid && solid.Volume > 1e-9)
            {
                yield return solid;
                continue;
            }
            if (obj is GeometryInstance gi)
                foreach (Solid s in Solids(gi.GetInstanceGeometry()))
                    yield return s;
        }
    }
}
