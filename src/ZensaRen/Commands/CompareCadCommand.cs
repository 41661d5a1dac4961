/*
 * Compares the line work on one layer of an imported CAD drawing with model members and reports
 * the differences in a toast. ExecuteLicensed reads the dialog choices and gets CAD curves from
 * the layer picker. Cad turns those curves into CompareItems, and Dwg turns model elements into
 * CompareItems. Every pair is tested with Same, which sets IsMatched on both sides. The unmatched
 * CAD items then get detail-curve outlines through Notes, and the unmatched model items get colour
 * overrides through Marks, both inside one transaction. ClearMarks finds earlier results again by
 * the shared mark line style and by HighlightColor, so those two must stay the same between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using ZensaRen.Ai;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using R = global::Localization.UiStrings;
using UI = Autodesk.Revit.UI;

namespace ZensaRen.Commands;

// COMPARE — compares one layer of an imported CAD drawing with the model's columns, beams, walls or grids
// in the drawing's own view (view-specific import) or else the active view. CAD members without a model
// counterpart get detail-line marks; model members without a CAD counterpart are overridden orange and
// selected. The footer button clears the marks instead of comparing. Columns match by center distance;
// beams, walls and grids by overlapping parallel segments.
[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public partial class CompareCadCommand : LicensedCommand
{
    private const string MarkKey = "CompareCad";
    private const string ColumnsKey = "Columns";
    private const string BeamsKey = "Beams";
    private const string WallsKey = "Walls";
    private const string GridsKey = "Grids";
    private const string MarkStyleName = "RALRITIA Compare";
    /// <summary>
    /// This is 1/304.8, feet per millimetre. The other literals in feet are multiples of it:
    /// 0.0164… is 5 mm, 3.28… is 1 m, 1.31… is 400 mm and 0.82… is 250 mm.
    /// </summary>
    private const double MmToFt = 0.0032808398950131233;
    /// <summary>
    /// ClearMarks recognises this command's overrides only by this exact RGB value. If it changes,
    /// overrides left by earlier runs are no longer reset.
    /// </summary>
    private static readonly Color HighlightColor = new Color(255, 140, 0);
    private static readonly Color MarkColor = new Color(220, 30, 30);

    protected override UI.Result ExecuteLicensed(UI.ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiapp = commandData.Application; var uidoc = uiapp.ActiveUIDocument; var doc = uidoc?.Document;
        if (doc is null || doc.IsFamilyDocument) { UI.TaskDialog.Show(R.AppName(), R.Msg_PRJ_ONLY()); return UI.Result.Cancelled; }
        var dialog = new BetaDialog(R.AppName(), R.Compare_Title(), R.Compare_SubTitle(), R.Compare_Topic(), uiapp.MainWindowHandle);
        dialog.AddSection(R.Compare_SubTitle());
        var element = dialog.Combo(R.Compare_LBL_Element(), R.Compare_HINT_Element());
        element.SetItems(new object[] { R.Compare_OPT_Columns(), R.Compare_OPT_Beams(), R.Compare_OPT_Walls(), R.Compare_OPT_Grids() }, R.Compare_OPT_Columns());
        // The tolerance is entered in millimetres, with 50 as the default. It is turned into feet
        // further down.
        var coincidence = dialog.Number(R.Compare_LBL_Tolerance(), R.Compare_HINT_Tolerance(), 50, R.Compare_UNIT_Tolerance());
        dialog.AddRow(new Field[] { element, coincidence });
        dialog.AddSection(R.WD_Section_Source());
        var picker = new CadLayerPicker(dialog, uidoc, R.Compare_LBL_ImportCad(), new[] { R.Compare_CadHint1(), R.Compare_CadHint2(), R.Compare_CadHint3(), R.Compare_CadHint4(), R.Compare_CadHint5() });
        // The command stops before the dialog opens when the picker has no CAD to offer, so later
        // code can rely on a CAD being selectable.
        if (!picker.HasCad)
        {
            BetaToast.Show(uiapp.MainWindowHandle, R.AppName(), R.WD_TOAST_NoLink(), BetaToast.Kind.Warning);
            return UI.Result.Cancelled;
        }

        dialog.AddSection(R.HDR_SETTINGS());
        var highlight = dialog.AddCheck(R.Compare_LBL_UpdateNote(), R.Compare_HINT_UpdateNote(), true);
        var clearPrevious = dialog.AddCheck(R.Compare_LBL_ClearPrevious(), R.WALLS_HINT_ClearPrevious(), true);
        dialog.AddHint(R.Dialog_HINT_ApplyToView());
        dialog.AddFooterButton(R.Compare_BTN_ClearMarks());
        if (!dialog.ShowModal()) return UI.Result.Cancelled;

        var targetCad = picker.SelectedCad;
        // A view-specific import lives in its owner view, so that view is used so the marks land
        // where the drawing is shown. Otherwise the active view is used.
        var activeView = targetCad is { ViewSpecific: true } && doc.GetElement(targetCad.OwnerViewId) is View cadView ? cadView : doc.ActiveView;

        // The clear action is handled before the layer check, so marks can be cleared even when no
        // layer is selected.
        if (dialog.Choice == R.Compare_BTN_ClearMarks())
        {
            int cleared;
            using (var tx = new Transaction(doc, R.TR_Compare_Clear())) { tx.Start(); cleared = ClearMarks(doc, activeView); tx.Commit(); }
            BetaToast.Show(uiapp.MainWindowHandle, R.AppName(), R.Toast_Compare_Cleared() + cleared + R.Toast_Compare_ClearedMarks() + (cleared == 1 ? R.Word_None() : R.Word_Plural()) + R.Toast_Compare_ClearedIn() + activeView.Name + R.Word_End(), BetaToast.Kind.Success);
            return UI.Result.Succeeded;
        }

        if (targetCad is null || picker.SelectedLayer is null)
        {
            BetaToast.Show(uiapp.MainWindowHandle, R.AppName(), R.WD_TOAST_NeedLink(), BetaToast.Kind.Warning);
            return UI.Result.Cancelled;
        }

        string target = element.SelectedText;
        // A 50 mm entry gives about 0.164 ft. Zero or negative entries are raised to 1 mm, so the
        // gap is never below 1 mm.
        double gap = Math.Max(1, coincidence.Value) * MmToFt;
        var cadItems = Cad(target, picker.Curves(out var holes), holes);
        var dwgItems = Dwg(doc, activeView, target);
        // Only an empty CAD side aborts. An empty model side is allowed, and then every CAD item
        // is reported as missing.
        if (cadItems.Count == 0) { BetaToast.Show(uiapp.MainWindowHandle, R.AppName(), R.Msg_Compare_NoCadMembers() + target.ToLowerInvariant() + R.Msg_Compare_NoCadMembersLayer() + picker.SelectedLayer + R.Word_End(), BetaToast.Kind.Warning); return UI.Result.Cancelled; }

        // Every pair is tested and there is no one-to-one pairing. One model member can match
        // several CAD items, so the matched count does not imply equal totals.
        foreach (var cadItem in cadItems)
            foreach (var dwgItem in dwgItems)
                if (Same(cadItem, dwgItem, gap)) { cadItem.IsMatched = true; dwgItem.IsMatched = true; }
        var missing = cadItems.Where(item => !item.IsMatched).ToList();
        var shown = dwgItems.Where(item => !item.IsMatched).ToList();
        var notes = new List<string>();
        bool liveNote = IsModelView(activeView);
        // The transaction is opened only when something will be changed. With both boxes unchecked
        // the run only reports.
        if (highlight.IsChecked == true || clearPrevious.IsChecked == true)
            using (var tx = new Transaction(doc, R.TR_Compare()))
            {
                tx.Start();
                // Old marks are cleared first so a repeat run does not stack new lines on earlier
                // ones.
                if (clearPrevious.IsChecked == true) ClearMarks(doc, activeView);

                if (highlight.IsChecked == true)
                {
                    // Detail curves are drawn only in views that pass IsModelView. For any other
                    // view a note is added instead.
                    if (liveNote && missing.Count > 0) Notes(doc, activeView, missing, targetCad, notes);
                    else if (!liveNote && missing.Count > 0) notes.Add(R.Note_Compare_NotesSkippedNonLive() + activeView.Name + R.Note_Compare_NotesSkippedNonLiveEnd());
                    // Overrides are applied whenever highlighting is on, even in views where no
                    // detail curves could be drawn.
                    Marks(doc, activeView, shown);
                }

                tx.Commit();
            }

        if (shown.Count > 0)
            try { uidoc.Selection.SetElementIds(shown.Select(item => item.SourceId).ToList()); }
            catch { /* selection is cosmetic */ }

        // This counts CAD items that matched at least one model member.
        int matched = cadItems.Count(item => item.IsMatched);
        var body = new List<string>();
        // Each list is capped at 25 entries to keep the toast short. The full counts still appear
        // in the headline.
        foreach (var item in missing.Take(25)) body.Add(R.Comp_Body_MissingCad() + Frame(item));
        foreach (var item in shown.Take(25)) body.Add(R.Comp_Body_MissingModel() + AiTools.ToInt64Id(item.SourceId).ToString() + R.Comp_Body_Separator() + Frame(item));
        body.AddRange(notes);
        string line = target + R.Toast_CompareCad_Layer() + picker.SelectedLayer + R.Toast_CompareCad_View() + activeView.Name
            + R.Word_Separator() + matched + R.Toast_CompareCad_MatchedOf() + cadItems.Count + R.Toast_CompareCad_CadMembers()
            + (missing.Count <= 0 ? R.Word_None() : R.Word_Separator() + missing.Count + R.Toast_CompareCad_Missing() + (highlight.IsChecked == true && liveNote ? R.Toast_CompareCad_Marked() : R.Word_End()))
            + (shown.Count <= 0 ? R.Word_None() : R.Word_Separator() + shown.Count + R.Toast_CompareCad_Extra() + (highlight.IsChecked == true ? R.Toast_CompareCad_Highlighted() : R.Toast_CompareCad_NotHighlighted()))
            + (missing.Count + shown.Count == 0 ? R.Msg_CompareCad_NoMissing() : R.Word_None());
        // When nothing differs, the toast shows only the notes. Otherwise it shows the listing,
        // which already includes the notes.
        BetaToast.Show(uiapp.MainWindowHandle, R.AppName(), line, missing.Count + shown.Count == 0 ? BetaToast.Kind.Success : BetaToast.Kind.Warning, missing.Count + shown.Count == 0 ? notes : body);
        return UI.Result.Succeeded;
    }

    /// <summary>
    /// An item is either a point (Anchor set, used for columns) or a segment (Start and End, used
    /// for beams, walls and grids). SourceId is set only on model items. IsMatched is set by the
    /// pairing loop.
    /// </summary>
    internal class CompareItem
    {
        public XYZ Anchor;
        public XYZ Start;
        public XYZ End;
        public ElementId SourceId;
        public bool IsMatched;
        public bool HasAnchor() => Anchor is not null;
    }

    private static string Frame(CompareItem item) => item.HasAnchor()
        ? R.Format_PointOpen() + FormatPoint(item.Anchor) + R.Format_Close()
        : R.Format_SegmentOpen() + FormatPoint(item.Start) + R.Format_Arrow() + FormatPoint(item.End) + R.Format_Close();

    /// <summary>
    /// Coordinates are converted from internal feet to metres (×0.3048) for display.
    /// </summary>
    private static string FormatPoint(XYZ point) =>
        R.Format_CoordOpen() + (point.X * 0.3048).ToString(R.Format_CoordNumber()) + R.Format_CoordSeparator() + (point.Y * 0.3048).ToString(R.Format_CoordNumber()) + R.Format_CoordClose();

    internal static List<CompareItem> Cad(string target, List<Curve> curves, List<List<Curve>> holes)
    {
        var items = new List<CompareItem>();
        if (target == R.Compare_OPT_Columns())
        {
            // Only straight lines are joined into loops here, because arcs are handled below as
            // circular columns. Hole loops from the picker are added unchanged.
            var loops = Loops.Build(curves.Where(curve => curve is Line), out _); loops.AddRange(holes);
            var centers = new List<Tuple<XYZ, double>>();
            foreach (var loop in loops) if (Loops.TryRectangle(loop, out var center, out double width, out double depth, out _)) centers.Add(Tuple.Create(center, width * depth));
            // Centres are taken largest area first, and any centre within 5 mm of one already kept
            // is dropped. Nested outlines of one column therefore give a single item at the outer
            // outline's centre.
            foreach (var center in centers.OrderByDescending(v => v.Item2))
                if (!items.Any(existing => existing.Anchor.DistanceTo(center.Item1) < 0.016404199475065617)) items.Add(new CompareItem { Anchor = center.Item1 });
            var circle = new List<KeyValuePair<Arc, double>>();
            foreach (var arc in curves.OfType<Arc>())
            {
                double length = arc.IsBound ? arc.Length : 2 * Math.PI * arc.Radius;
                // Arcs whose centres and radii agree within 1 mm are treated as pieces of one
                // circle, and their lengths are summed. An unbound arc counts as a full
                // circumference.
                int index = circle.FindIndex(rec => Loops.Flat(rec.Key.Center).DistanceTo(Loops.Flat(arc.Center)) < MmToFt && Math.Abs(rec.Key.Radius - arc.Radius) < MmToFt);
                if (index < 0) circle.Add(new KeyValuePair<Arc, double>(arc, length)); else circle[index] = new KeyValuePair<Arc, double>(circle[index].Key, circle[index].Value + length);
            }
            // Only near-complete circles count. For radius 1 ft, two half arcs of 3.14 ft sum to
            // 6.28, which is at least 98% of 6.28, so it passes. A lone quarter arc of 1.57 ft
            // fails.
            foreach (var arc in circle.Where(pair => pair.Value >= 2 * Math.PI * pair.Key.Radius * 0.98))
            {
                var center = Loops.Flat(arc.Key.Center);
                if (!items.Any(existing => existing.Anchor.DistanceTo(center) < 0.016404199475065617)) items.Add(new CompareItem { Anchor = center });
            }
        }
        else if (target == R.Compare_OPT_Grids())
            foreach (var line in curves.OfType<Line>().Concat(holes.SelectMany(hole => hole).OfType<Line>()))
            {
                // Lines shorter than 1 m are ignored as grid candidates.
                if (line.Length < 3.280839895013123) continue;
                var item = new CompareItem { Start = Loops.Flat(line.GetEndPoint(0)), End = Loops.Flat(line.GetEndPoint(1)) };
                // Overlapping duplicates within 5 mm, such as the same grid drawn twice, are kept
                // once.
                if (!items.Any(existing => Overlap(existing, item, 0.016404199475065617))) items.Add(item);
            }
        else foreach (var stick in BeamTools.Axes(curves, holes, out _, false)) items.Add(new CompareItem { Start = Loops.Flat(stick.Item1.GetEndPoint(0)), End = Loops.Flat(stick.Item1.GetEndPoint(1)) });
        return items;
    }

    private static List<CompareItem> Dwg(Document doc, View sourceView, string target)
    {
        var items = new List<CompareItem>();
        if (target == R.Compare_OPT_Grids())
        {
            // The collector is limited to this view, so only grids visible in it are compared.
            foreach (Grid grid in new FilteredElementCollector(doc, sourceView.Id).OfClass(typeof(Grid)))
                try
                {
                    items.Add(new CompareItem { SourceId = grid.Id, Start = Loops.Flat(grid.Curve.GetEndPoint(0)), End = Loops.Flat(grid.Curve.GetEndPoint(1)) });
                }
                catch { }

            return items;
        }

        // Any target that is not Columns or Beams is treated as Walls.
        var category = target == R.Compare_OPT_Columns() ? BuiltInCategory.OST_StructuralColumns : target == R.Compare_OPT_Beams() ? BuiltInCategory.OST_StructuralFraming : BuiltInCategory.OST_Walls;
        foreach (var element in new FilteredElementCollector(doc, sourceView.Id).OfCategory(category).WhereElementIsNotElementType())
        {
            var point = element.Location as LocationPoint;
            // A vertical column is compared by its location point.
            if (point is not null && target == R.Compare_OPT_Columns()) { items.Add(new CompareItem { SourceId = element.Id, Anchor = Loops.Flat(point.Point) }); continue; }

            var curve = element.Location as LocationCurve;
            if (curve?.Curve is null) continue;
            if (target == R.Compare_OPT_Columns())
            {
                var a = curve.Curve.GetEndPoint(0);
                var b = curve.Curve.GetEndPoint(1);
                // A column placed along a curve is compared at its lower end, whichever endpoint
                // that is.
                items.Add(new CompareItem { SourceId = element.Id, Anchor = Loops.Flat(a.Z <= b.Z ? a : b) });
            }
            else items.Add(new CompareItem { SourceId = element.Id, Start = Loops.Flat(curve.Curve.GetEndPoint(0)), End = Loops.Flat(curve.Curve.GetEndPoint(1)) });
        }

        return items;
    }

    private static bool Same(CompareItem a, CompareItem b, double gap)
    {
        // Only items of the same shape can match, point with point or segment with segment.
        if (a.HasAnchor() != b.HasAnchor()) return false; // column-vs-grid (or beam-vs-column) pair is never same
        if (!a.HasAnchor()) return Overlap(a, b, gap);
        // For example, with a 50 mm gap, centres 40 mm apart match and centres 60 mm apart do not.
        return a.Anchor.DistanceTo(b.Anchor) <= gap;
    }

    private static bool Overlap(CompareItem a, CompareItem b, double gap)
    {
        // Segments shorter than 1e-6 ft have no direction and never overlap.
        var f1 = a.End - a.Start; var f2 = b.End - b.Start;
        double l1 = f1.GetLength(); double l2 = f2.GetLength();
        if (l1 < 1e-6 || l2 < 1e-6) return false;
        var d1 = f1 / l1; var d2 = f2 / l2;
        // Directions count as parallel when the angle between them is under 2°. The absolute cross
        // product also accepts opposite directions.
        if (Math.Abs(d1.CrossProduct(d2).Z) > Math.Sin(2 * Math.PI / 180)) return false; // not parallel
        var offset = (a.Start + a.End) / 2 - b.Start;
        // This is the perpendicular distance from the midpoint of a to the infinite line through
        // b, measured in plan.
        if (Math.Abs(offset.X * d2.Y - offset.Y * d2.X) > gap) return false; // not close enough
        double p0 = (a.Start - b.Start).DotProduct(d2);
        double p1 = (a.End - b.Start).DotProduct(d2);
        // The projection of a onto b is clipped to b's length and must cover at least half the
        // shorter segment. For b from 0 to 10 and a from 5 to 20, the overlap is 10−5=5, which is
        // at least 0.5×10, so it matches.
        return Math.Min(Math.Max(p0, p1), l2) - Math.Max(Math.Min(p0, p1), 0) >= 0.5 * Math.Min(l1, l2);
    }

    /// <summary>
    /// Detail curves are drawn only in views that pass this test.
    /// </summary>
    private static bool IsModelView(View v) => !v.IsTemplate && (v is ViewPlan || v is ViewSection || v is ViewDrafting) && v.ViewType != ViewType.ThreeD;
    private static GraphicsStyle Graphic(Document doc)
    {
        var model = Category.GetCategory(doc, BuiltInCategory.OST_Lines);
        Category sub = MarkStyle(doc);
        // The subcategory is created on first use, so this must run inside an open transaction. It
        // gets the mark colour and line weight 6.
        if (sub is null) { sub = doc.Settings.Categories.NewSubcategory(model, R.Compare_MarkStyle()); sub.LineColor = MarkColor; sub.SetLineWeight(6, GraphicsStyleType.Projection); }
        return sub.GetGraphicsStyle(GraphicsStyleType.Projection);
    }

    /// <summary>The Lines subcategory named by Compare_MarkStyle, or null when none was made yet.</summary>
    private static Category MarkStyle(Document doc)
    {
        foreach (Category candidate in Category.GetCategory(doc, BuiltInCategory.OST_Lines).SubCategories)
            if (candidate.Name == R.Compare_MarkStyle()) return candidate;
        return null;
    }

    /// <summary>
    /// Deletes the mark lines drawn in this view and resets the highlight overrides set there.
    /// Runs in the caller's transaction and creates no style. Returns how many marks were deleted.
    /// </summary>
    private static int ClearMarks(Document doc, View view)
    {
        int cleared = 0;
        // When the style does not exist yet, no lines are deleted, but overrides are still reset.
        var style = MarkStyle(doc)?.GetGraphicsStyle(GraphicsStyleType.Projection);
        if (style is not null)
        {
            var marks = new FilteredElementCollector(doc, view.Id).OfClass(typeof(CurveElement)).Cast<CurveElement>()
                .Where(c => c.LineStyle?.Id == style.Id).Select(c => c.Id).ToList();
            if (marks.Count > 0) { doc.Delete(marks); cleared = marks.Count; }
        }
        // The collector is materialised before overrides are changed inside the loop.
        foreach (var e in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToList())
        {
            var line = view.GetElementOverrides(e.Id).ProjectionLineColor;
            // An element whose projection line colour equals HighlightColor gets its whole
            // override replaced with defaults, and any other overrides on it are dropped too.
            if (line.IsValid && line.Red == HighlightColor.Red && line.Green == HighlightColor.Green && line.Blue == HighlightColor.Blue)
                view.SetElementOverrides(e.Id, new OverrideGraphicSettings());
        }
        return cleared;
    }

    private static void Notes(Document doc, View sourceView, List<CompareItem> missing, ImportInstance cad, List<string> notes)
    {
        var graphics = Graphic(doc);
        var origins = new List<double>();
        // candidate elevations for the marks: the CAD insertion, the plan's level, then zero
        try { origins.Add(cad.GetTotalTransform().Origin.Z); } catch { }
        // Both the project-relative and the raw level elevation are tried. Zero is added last as a
        // final fallback.
        if (sourceView is ViewPlan plan && plan.GenLevel is not null) { origins.Add(plan.GenLevel.ProjectElevation); origins.Add(plan.GenLevel.Elevation); }
        origins.Add(0);
        double? worked = null;
        int skipped = 0;
        BetaBusy.Total(missing.Count);
        foreach (var item in missing)
        {
            BetaBusy.Step();
            bool placed = false;
            // Once an elevation has worked, later items try only that one. If it then fails for an
            // item, that item is skipped without retrying the other candidates.
            var elevations = worked is { } remembered ? new List<double> { remembered } : origins;
            foreach (double elevation in elevations)
                try
                {
                    foreach (var seg in Frame(item, elevation))
                        ((CurveElement)doc.Create.NewDetailCurve(sourceView, seg)).LineStyle = graphics;
                    worked = elevation; placed = true; break;
                }
                catch { /* try the next datum */ }

            // Skipped items are counted and reported as one note, not as an error.
            if (!placed) skipped++;
        }

        if (skipped > 0) notes.Add(skipped + R.Note_Compare_NotesSkippedRegen() + sourceView.Name + R.Word_End());
    }

    // outline of one missing member at elevation z: a circle for a point member, a line with end ticks for a segment
    private static IEnumerable<Curve> Frame(CompareItem item, double z)
    {
        if (item.HasAnchor())
        {
            var center = new XYZ(item.Anchor.X, item.Anchor.Y, z); double reach = 1.3123359580052494;
            // The circle is drawn as two half arcs, because a single bound arc cannot close on
            // itself. The radius is 400 mm.
            yield return Arc.Create(center, reach, 0, Math.PI, XYZ.BasisX, XYZ.BasisY); yield return Arc.Create(center, reach, Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY);
            yield break;
        }

        var a = new XYZ(item.Start.X, item.Start.Y, z); var b = new XYZ(item.End.X, item.End.Y, z);
        yield return Line.CreateBound(a, b);
        // The end ticks run perpendicular to the segment, 250 mm to each side, so each tick is 500
        // mm long.
        var cross = new XYZ(-(b - a).Normalize().Y, (b - a).Normalize().X, 0) * 0.8202099737532809;
        yield return Line.CreateBound(a - cross, a + cross);
        yield return Line.CreateBound(b - cross, b + cross);
    }

    private static OverrideGraphicSettings Override(Document doc)
    {
        var over = new OverrideGraphicSettings();
        over.SetProjectionLineColor(HighlightColor); over.SetCutLineColor(HighlightColor);
        // The first fill pattern that reports solid fill is used. Patterns that throw while being
        // read are passed over.
        var solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().FirstOrDefault(fp => { try { return fp.GetFillPattern().IsSolidFill; } catch { return false; } });
        if (solid is not null) { over.SetSurfaceForegroundPatternId(solid.Id); over.SetCutForegroundPatternId(solid.Id); }
        // The foreground colours are set even without a solid pattern, in which case the line
        // colours still show the highlight.
        over.SetSurfaceForegroundPatternColor(HighlightColor); over.SetCutForegroundPatternColor(HighlightColor);
        return over;
    }

    private static void Marks(Document doc, View sourceView, List<CompareItem> shown)
    {
        if (shown.Count == 0) return;

        var over = Override(doc);
        foreach (var item in shown)
            try { sourceView.SetElementOverrides(item.SourceId, over); } catch { /* member not redrawable in this view — skip it */ }
    }
}
