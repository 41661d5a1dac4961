/*
 * Turns floor-slab sketches or closed curves from a CAD layer into rib layouts on a chosen level
 * and creates them as beam systems or as separate beams. ExecuteLicensed drives the whole flow: it
 * builds a dialog with a live preview, then converts the source into panels. A panel is a tuple of
 * curve loops, with the largest (outer) loop first, and the rib direction. The two Outlines
 * overloads, Direction and AsWritten produce these panels, ClipByBeams splits them around beams
 * already on the level using Body and Extrude, and CreateSystem or BuildBeamLines lay the ribs.
 * All creation happens in one transaction, and matches against existing elements are counted
 * rather than duplicated.
 */
namespace ZensaRen.Commands;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using Licensing;
using Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Grid = System.Windows.Controls.Grid;
using Visibility = System.Windows.Visibility;


// "Ribs": one-way or two-way ribs inside a slab's outline, laid either
// as beam systems or as separate family beams.
[Transaction(TransactionMode.Manual)]
public class RibsCommand : LicensedCommand
{
    private const string Tag = "Ribs", OneWay = "Short span (one-way)",
        TwoWay = "Both directions (two-way)", AlongX = "Along X", AlongY = "Along Y",
        AsSystem = "Beam System", AsSeparate = "Separate beams",
        FromCad = "A CAD layer", FromPick = "Slabs in the model (pick)",
        Distance = "Fixed distance", Count = "Fixed number";
    /// <summary>
    /// Revit stores lengths in feet, so multiplying a millimetre value by this converts it, e.g.
    /// 120 * mm ≈ 0.3937 ft.
    /// </summary>
    private const double mm = 1.0 / 304.8;

    /// <summary>
    /// Runs in order: validate the document, build the dialog, read the values, collect panels,
    /// clip them, create the ribs inside one transaction, then report. Each early exit returns
    /// Cancelled, and a run that reaches creation returns Succeeded even when some pieces failed.
    /// </summary>
    protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication app = commandData.Application;
        UIDocument uiDoc = app.ActiveUIDocument;
        Document doc = uiDoc?.Document;
        // A missing active document and a family document are both refused before any dialog is
        // built.
        if (doc == null || doc.IsFamilyDocument)
        {
            TaskDialog.Show(UiStrings.Ba(), UiStrings.RA());
            return Result.Cancelled;
        }

        var items = BeamTools.Families(doc);
        // Without at least one beam family in the model there is nothing to type the ribs with, so
        // the command stops here.
        if (items.Count == 0) { TaskDialog.Show(UiStrings.Ba(), UiStrings.Sh()); return Result.Cancelled; }
        // Levels are sorted by elevation and wrapped so the combo shows their names.
        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation).Select(l => new LevelOption { Target = l }).ToList();

        // Slabs selected beforehand are used as they are; otherwise they
        // are picked after the dialog.
        var preselected = uiDoc.Selection.GetElementIds()
            .Select(doc.GetElement).OfType<Floor>().ToList();
        // Counts every slab in the model, not just the selection; it decides whether picking slabs
        // is offered as a source.
        bool hasSlabs = new FilteredElementCollector(doc).OfClass(typeof(Floor)).GetElementCount() > 0;

        var dialog = new BetaDialog(UiStrings.Ba(), UiStrings.zm(), UiStrings.hK(), UiStrings.Ba(), app.MainWindowHandle);
        dialog.AddSection(UiStrings.yQ());
        var source = dialog.Combo(UiStrings.yS(), UiStrings.Lh());
        Level viewLevel = doc.ActiveView?.GenLevel;
        var level = dialog.Combo(UiStrings.Pi(), viewLevel != null ? null : UiStrings.nK());
        // The default level is the level of the first preselected slab, or else the active view's
        // level.
        level.SetItems(levels.Cast<object>(), (preselected.Count > 0
            ? doc.GetElement(preselected[0].LevelId) as Level : viewLevel)?.Name);
        dialog.AddRow(source, level);

        var cad = new CadLayerPicker(dialog, uiDoc, UiStrings.zN(),
            new[] { UiStrings.ZN(), UiStrings.ZO(), UiStrings.BB(), UiStrings.Zo(), UiStrings.zn(), UiStrings.BG() });
        var options = new List<object>();
        // A source is offered only when it can supply geometry: the CAD option needs a CAD link or
        // import, and the model option needs at least one slab.
        if (cad.HasCad) options.Add(UiStrings.ys());
        if (hasSlabs) options.Add(UiStrings.zO());
        if (options.Count == 0) { TaskDialog.Show(UiStrings.Ba(), UiStrings.zo()); return Result.Cancelled; }
        // With slabs preselected, the model option is chosen by default; otherwise the first
        // offered option is.
        source.SetItems(options, preselected.Count > 0 && hasSlabs ? UiStrings.zO() : options[0].ToString());
        // From here on, a null cad stands for "no CAD available", and later code tests that
        // instead of HasCad.
        if (!cad.HasCad) cad = null;

        var straighten = dialog.AddCheck(UiStrings.zP(), UiStrings.zp(), false);

        dialog.AddSection(UiStrings.Ba());
        var type = dialog.Combo(UiStrings.Sl(), UiStrings.nj());
        // The default family is the first one whose family name contains the tX text, ignoring
        // case.
        type.SetItems(items.Cast<object>(), items.FirstOrDefault(f => f.Base.FamilyName.IndexOf(UiStrings.tX(), StringComparison.OrdinalIgnoreCase) >= 0)?.ToString());
        var direction = dialog.Combo(UiStrings.zQ(), UiStrings.zq());
        direction.SetItems([UiStrings.zR(), UiStrings.zr(), UiStrings.zS(), UiStrings.zs()], UiStrings.zR());
        dialog.AddRow(type, direction);
        var length = dialog.Number(UiStrings.zT(), UiStrings.RO(), 120, UiStrings.zt());
        // Despite its name, this returns the thickness field; its value becomes the rib height at
        // the type step below.
        NumberField floor = AddSpacingField(dialog, doc, true);
        dialog.AddRow(length);

        dialog.AddSection(UiStrings.zU());
        var arrange = dialog.Combo(UiStrings.zu(), UiStrings.io());
        arrange.SetItems([UiStrings.zV(), UiStrings.zv()], UiStrings.zV());
        var mode = dialog.Combo(UiStrings.zW(), UiStrings.zw());
        mode.SetItems([UiStrings.zX(), UiStrings.zx()], UiStrings.zX());
        var spacing = dialog.Number(UiStrings.zY(), UiStrings.RO(), 520, UiStrings.zy());
        var numRibs = dialog.Number(UiStrings.zZ(), UiStrings.Cb(), 8, UiStrings.JL());
        dialog.AddRow(arrange, mode, spacing, numRibs);
        // When the row grid has seven columns, the last two are removed and the count field is
        // moved into column 4. Spacing and count are never visible together, so they only need one
        // slot.
        if (numRibs.Root.Parent is Grid pattern && pattern.ColumnDefinitions.Count == 7)
        {
            pattern.ColumnDefinitions.RemoveAt(6);
            pattern.ColumnDefinitions.RemoveAt(5);
            Grid.SetColumn(numRibs.Root, 4);
        }

        // Shows the spacing field in spacing mode and the count field in count mode; it runs once
        // now and again on every mode change.
        Action sync = () =>
        {
            bool countMode = mode.SelectedText == UiStrings.zx();
            spacing.Root.Visibility = countMode ? Visibility.Collapsed : Visibility.Visible;
            numRibs.Root.Visibility = countMode ? Visibility.Visible : Visibility.Collapsed;
        };
        sync();
        mode.Box.SelectionChanged += (_, _) => sync();

        // A live preview so the user sees the piece count they will get
        // before committing.
        var hint = dialog.AddHint(UiStrings.Cb());
        // Written by update through its out parameter, so after the dialog it holds the value from
        // the last CAD preview.
        int missedOpenings = 0;

        // Reads the combo each time it is called, so after ShowModal it reflects the user's final
        // choice.
        Func<bool> fromModel = () => source.SelectedText == UiStrings.zO();
        // Hides the rows holding the CAD file and layer pickers while the model source is
        // selected.
        Action sync2 = () =>
        {
            if (cad == null) return;
            var visibility = fromModel() ? Visibility.Collapsed : Visibility.Visible;
            foreach (Field f in new Field[] { cad.Cad, cad.Layer })
                if (f.Root.Parent is FrameworkElement e) e.Visibility = visibility;
        };
        // A CAD layer whose name hints at beams switches to two-way ribs;
        // the switch is undone when another layer is chosen.
        bool crossAuto = false;
        // When the layer name matches the aDR pattern, this selects the two-way option and sets
        // crossAuto. A later layer that does not match restores the default only if crossAuto is
        // still set, so a direction the user picked by hand is left alone.
        Action syncDirection = () =>
        {
            if (cad == null || fromModel()) return;
            // A null layer name is matched as the Cb text so the regex call always gets a string.
            bool cross = Regex.IsMatch(cad.SelectedLayer ?? UiStrings.Cb(), UiStrings.aDR(), RegexOptions.IgnoreCase);
            if (cross && direction.SelectedText != UiStrings.zr())
            {
                direction.Box.SelectedItem = UiStrings.zr();
                crossAuto = true;
                return;
            }
            if (!cross && crossAuto)
            {
                direction.Box.SelectedItem = UiStrings.zR();
                crossAuto = false;
            }
        };
        // Rebuilds the hint text. For slabs from the model it only counts the preselected ones,
        // because their geometry is read after the dialog. For CAD it recomputes all panels on
        // every call.
        Action update = () =>
        {
            bool fixedNumber = mode.SelectedText == UiStrings.zx();
            if (fromModel())
            {
                hint.Text = preselected.Count > 0
                    ? preselected.Count + UiStrings.aDS() + (preselected.Count == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.aDs()
                    : UiStrings.aDr();
                return;
            }
            var curves = cad == null ? new List<Tuple<List<List<Curve>>, XYZ>>()
                : Outlines(cad.Curves(), direction.SelectedText, out missedOpenings);
            double ribWidth = length.Value * mm;
            double ribPitch = spacing.Value * mm;
            // Count mode adds the typed count per panel, clamped at zero, and spacing mode adds
            // Pieces per panel; two-way panels come doubled, so both directions are included.
            int n = curves.Sum(t => fixedNumber ? Math.Max(0, (int)numRibs.Value) : Pieces(t, ribPitch));
            bool pairs = direction.SelectedText == UiStrings.zr();
            // Two-way layouts list each panel twice, so the shown panel count is halved: 3 panels
            // give 6 entries and 3 are shown.
            int shown = pairs ? curves.Count / 2 : curves.Count;
            hint.Text = shown + UiStrings.aDT() + (shown == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.aDt() + n + UiStrings.aAI()
                + (pairs ? UiStrings.aDU() : UiStrings.ci())
                + (!fixedNumber && ribPitch <= ribWidth ? UiStrings.aDu() : UiStrings.Cb())
                + (missedOpenings > 0 ? UiStrings.bV() + missedOpenings + UiStrings.acV() : UiStrings.Cb());
        };
        if (cad != null) cad.Changed += () => { syncDirection(); update(); };
        // Any change away from the two-way option clears crossAuto, so the CAD layer logic stops
        // undoing it. This handler is registered before the update handler.
        direction.Box.SelectionChanged += (_, _) =>
        {
            if (direction.SelectedText != UiStrings.zr()) crossAuto = false;
        };
        source.Box.SelectionChanged += (_, _) => { sync2(); update(); };
        sync2();
        syncDirection();
        mode.Box.SelectionChanged += (_, _) => update();
        direction.Box.SelectionChanged += (_, _) => update();
        // Number fields refresh the preview when they lose focus, not on each keystroke.
        length.Box.LostFocus += (_, _) => update();
        spacing.Box.LostFocus += (_, _) => update();
        numRibs.Box.LostFocus += (_, _) => update();
        update();

        if (!dialog.ShowModal()) return Result.Cancelled;
        bool fixedCount = mode.SelectedText == UiStrings.zx();
        // The count is rounded and kept at least 1, so 0 becomes 1 and 3.6 becomes 4.
        int ribs = Math.Max(1, (int)Math.Round(numRibs.Value));
        // Sizes are rounded to whole millimetres before converting, e.g. 120.4 becomes 120 and
        // then ≈ 0.3937 ft.
        double width = Math.Round(length.Value) * mm;
        double height = Math.Round(floor.Value) * mm;
        double pitch = Math.Round(spacing.Value) * mm;
        // In spacing mode, ribs no farther apart than their own width would touch or overlap (e.g.
        // width 120 with spacing 100), so the run stops with a warning.
        if (!fixedCount && pitch <= width)
        {
            BetaToast.Show(app.MainWindowHandle, UiStrings.Ba(), UiStrings.zz(), BetaToast.Kind.Warning);
            return Result.Cancelled;
        }

        List<Tuple<List<List<Curve>>, XYZ>> outlines;
        if (fromModel())
        {
            // Slabs: the selection, or a pick when nothing was selected.
            List<Floor> slabs = preselected;
            if (slabs.Count == 0)
            {
                // The busy indicator is stopped while the user picks in the model and resumed
                // after; pressing Escape raises OperationCanceledException, which ends the
                // command.
                BetaBusy.Stop();
                try
                {
                    slabs = uiDoc.Selection.PickObjects(ObjectType.Element, new FloorSelectionFilter(), UiStrings.aAA())
                        .Select(r => doc.GetElement(r)).OfType<Floor>().ToList();
                    BetaBusy.Resume();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            }
            // Each slab yields its sketch loops. Slabs without loops are dropped, the rib
            // direction is judged from the largest loop, and AsWritten doubles the panels for
            // two-way layouts.
            outlines = AsWritten(
                slabs.Select(f => Outlines(doc, f)).Where(p => p != null && p.Count > 0)
                    .Select(p => Tuple.Create(p, Direction(Loops.Polygon(p[0]), direction.SelectedText))).ToList(),
                direction.SelectedText);
        }
        else
        {
            // The CAD path reads the layer curves again and also refreshes missedOpenings for the
            // notes below.
            outlines = Outlines(cad.Curves(), direction.SelectedText, out missedOpenings);
        }
        if (outlines.Count == 0)
        {
            // In CAD mode the warning names the selected layer.
            BetaToast.Show(app.MainWindowHandle, UiStrings.Ba(),
                fromModel() ? UiStrings.aAB() : UiStrings.aAa() + cad.SelectedLayer + UiStrings.ci(),
                BetaToast.Kind.Warning);
            return Result.Cancelled;
        }

        Level target = level.Selected<LevelOption>().Target;
        FamilySymbol family = type.Selected<BeamTools.FamilyItem>().Base;
        int placed = 0, systems = 0, found = 0, conflicted = 0;
        var errors = new List<string>();
        var notes = new List<string>();
        // The missed-openings note is only relevant to CAD input, since missedOpenings may still
        // hold an earlier preview value in model mode.
        if (missedOpenings > 0 && !fromModel())
            notes.Add(missedOpenings + UiStrings.wd());
        // Straightening is applied to every loop before clipping, so the beam cuts work on the
        // straightened shapes.
        if (straighten.IsChecked == true)
            outlines = outlines.Select(o => Tuple.Create(
                o.Item1.Select(loop => Loops.Straighten(loop, out _, true)).ToList(), o.Item2)).ToList();
        // Taken before clipping, so the summary counts panels as drawn and not the pieces that
        // clipping leaves.
        int panelCount = outlines.Count;
        outlines = ClipByBeams(doc, target, outlines, notes, out int clipped);
        if (clipped > 0)
        {
            // In two-way layouts each clipped panel is counted once per direction, so the count is
            // halved. Math.Max keeps a single clip visible, since 1 / 2 is 0.
            int clippedPanels = direction.SelectedText == UiStrings.zr() ? clipped / 2 : clipped;
            notes.Add(Math.Max(clippedPanels, 1) + UiStrings.aAb()
                + (clippedPanels == 1 ? UiStrings.aAc() : UiStrings.aAC()) + UiStrings.aAD()
                + (clippedPanels == 1 ? UiStrings.aAE() : UiStrings.aAd()) + UiStrings.aAe());
        }
        bool asSystem = arrange.SelectedText == UiStrings.zV();

        // Declared outside the using block so HasSizeParams can still be read after the
        // transaction ends.
        BeamTools.TypeMaker maker;
        using (var transaction = new Transaction(doc, UiStrings.aAF()))
        {
            transaction.Start();
            // A matching type is reused, never duplicated.
            maker = new BeamTools.TypeMaker(doc, family, UiStrings.fp(), false);
            FamilySymbol ribType = maker.Get(width, height);
            if (asSystem)
            {
                // One sketch plane on the target level is shared by every beam system created in
                // this run.
                SketchPlane plane = SketchPlane.Create(doc, target.Id);
                // Beam systems already on the level, grouped by direction.
                var existing = new Dictionary<string, Existing.Areas>();
                // Collects beam systems already on the target level into areas keyed by
                // DirectionKey, so a new panel is only compared with systems that run the same
                // way. A system that throws while being read is skipped.
                foreach (BeamSystem system in new FilteredElementCollector(doc).OfClass(typeof(BeamSystem)).Cast<BeamSystem>())
                {
                    try
                    {
                        if (system.Level == null || system.Level.Id != target.Id) continue;
                        var profile = new CurveLoop();
                        foreach (Curve c in system.Profile) profile.Append(c);
                        string key = DirectionKey(system.Direction);
                        if (!existing.TryGetValue(key, out Existing.Areas areas))
                            existing[key] = areas = new Existing.Areas();
                        areas.AddLoops(new List<CurveLoop> { profile }, system.BeamType?.Name ?? UiStrings.Cb(), double.NaN);
                    }
                    catch { }
                }
                BetaBusy.Total(outlines.Count);
                foreach (var outline in outlines)
                {
                    BetaBusy.Step();
                    // Same means an equal system already exists and Different means one overlaps
                    // with another type. Both are counted and skipped; if matching itself throws,
                    // the panel is created anyway.
                    if (existing.TryGetValue(DirectionKey(outline.Item2), out Existing.Areas areas))
                    {
                        try
                        {
                            var loops = outline.Item1.Select(loop => Loops.ToCurveLoop(loop, target.Elevation)).ToList();
                            Existing.Hit hit = areas.Match(loops, ribType.Name, double.NaN);
                            if (hit == Existing.Hit.Same) { found++; continue; }
                            if (hit == Existing.Hit.Different) { conflicted++; continue; }
                        }
                        catch { }
                    }
                    try
                    {
                        BeamSystem system = CreateSystem(doc, outline.Item1, outline.Item2, plane, target, notes);
                        if (system == null) continue;
                        LayoutRule rule;
                        // Spacing mode centres the ribs in the panel at the given pitch; count
                        // mode spreads the given number of ribs.
                        if (!fixedCount) rule = new LayoutRuleFixedDistance(pitch, BeamSystemJustifyType.Center);
                        else rule = new LayoutRuleFixedNumber(ribs);
                        system.LayoutRule = rule;
                        system.BeamType = ribType;
                        systems++;
                        // The beams a layout rule produces exist only after regeneration, so
                        // GetBeamIds would otherwise come up short.
                        doc.Regenerate();
                        placed += system.GetBeamIds().Count;
                    }
                    catch (Exception error)
                    {
                        // The failed panel is numbered as the count of systems created so far plus
                        // one.
                        errors.Add(UiStrings.aAf() + (systems + 1) + UiStrings.dy() + error.Message);
                    }
                }
            }
            else
            {
                // Tracks beams on the level, and each new run is added as it is accepted, so
                // repeated runs within this same command are also caught as duplicates.
                var beams = new Existing.Beams(doc, target);
                BetaBusy.Total(outlines.Count);
                foreach (var outline in outlines)
                {
                    BetaBusy.Step();
                    // Count mode passes spacing 0 with the count; spacing mode passes the pitch
                    // with count 0, which is how BuildBeamLines tells the two apart.
                    foreach (var run in BuildBeamLines(outline, width, fixedCount ? 0 : pitch, fixedCount ? ribs : 0))
                    {
                        // Line.CreateBound needs two distinct points, so matching is only done for
                        // runs longer than 1e-6 ft.
                        if (run.Item1.DistanceTo(run.Item2) > 1e-6)
                        {
                            var curve = Line.CreateBound(run.Item1, run.Item2);
                            var hit = beams.Match(curve, width, height, target.ProjectElevation);
                            if (hit == Existing.Hit.Same) { found++; continue; }
                            if (hit == Existing.Hit.Different) { conflicted++; continue; }
                            beams.Add(curve, width, height, target.ProjectElevation);
                        }
                        try { BeamTools.Place(doc, run.Item1, run.Item2, ribType, target, true, 0); placed++; }
                        catch (Exception error) { errors.Add(UiStrings.aAG() + (placed + errors.Count + 1) + UiStrings.dy() + error.Message); }
                    }
                }
            }

            // Attached before Commit so warnings raised while committing are collected and then
            // passed on as notes.
            var silencer = WarningSwallower.Attach(transaction);
            transaction.Commit();
            foreach (string line in silencer.Messages) notes.Add(UiStrings.rl() + line);
        }

        // This note goes first in the list when the type maker could not set size parameters on
        // the family.
        if (!maker.HasSizeParams) notes.Insert(0, UiStrings.Sp() + family.FamilyName + UiStrings.aAg());
        Existing.Notes(notes, errors, found, conflicted,
            asSystem ? UiStrings.aAH() : UiStrings.BB(), asSystem ? UiStrings.aAh() : UiStrings.SR());

        bool twoWay = direction.SelectedText == UiStrings.zr();
        // Two-way panel counts are halved for the same reason as in the preview.
        int panels = twoWay ? panelCount / 2 : panelCount;
        string summary = (asSystem
                ? UiStrings.Jq() + systems + UiStrings.aAi() + (systems == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.ov() + placed + UiStrings.aAI()
                : UiStrings.Jq() + placed + UiStrings.aAI())
            + UiStrings.aAJ() + TypeTools.Mm(width) + UiStrings.qn() + TypeTools.Mm(height) + UiStrings.aAj()
            + panels + UiStrings.aAb() + (panels == 1 ? UiStrings.Cb() : UiStrings.DZ())
            + (twoWay ? UiStrings.aAK() : UiStrings.Cb())
            + UiStrings.Sr() + target.Name
            + (fixedCount ? UiStrings.dU() + ribs + UiStrings.aAl() : UiStrings.aAk() + TypeTools.Mm(pitch) + UiStrings.aAL())
            + (found + conflicted > 0 ? UiStrings.St() + (found + conflicted) + UiStrings.SU() : UiStrings.Cb())
            + (asSystem ? UiStrings.aAM() : UiStrings.Cb());
        // With no errors a success toast is shown, headed by the note count when there are notes.
        // Otherwise a report lists the errors first, then the notes.
        if (errors.Count == 0)
            BetaToast.Show(app.MainWindowHandle, UiStrings.Ba(), summary, BetaToast.Kind.Success,
                notes.Count > 0 ? new[] { UiStrings.vH() + notes.Count }.Concat(notes.Select(n => UiStrings.Qh() + n)) : null);
        else
            BetaToast.Report(app.MainWindowHandle, UiStrings.Ba(), summary, errors.Concat(notes).ToList(), UiStrings.rk());
        return Result.Succeeded;
    }

    // The slab's sketch loops, largest first; null when there is none.
    private static List<List<Curve>> Outlines(Document doc, Floor slab)
    {
        try
        {
            // The slab's sketch is found among its dependent elements; a slab with none yields
            // null.
            var sketch = slab.GetDependentElements(new ElementClassFilter(typeof(Sketch)))
                .Select(doc.GetElement).OfType<Sketch>().FirstOrDefault();
            if (sketch == null) return null;
            var groups = new List<List<Curve>>();
            // Each CurveArray in the sketch profile is one loop, and empty ones are skipped.
            foreach (CurveArray loop in sketch.Profile)
            {
                var group = new List<Curve>();
                foreach (Curve c in loop) group.Add(c);
                if (group.Count > 0) groups.Add(group);
            }
            // Sorting by area puts the outer boundary first; callers treat index 0 as the outer
            // loop.
            return groups.OrderByDescending(g => Loops.Area(Loops.Polygon(g))).ToList();
        }
        catch { return null; }
    }

    // Preview count for one panel at a fixed spacing.
    private static int Pieces(Tuple<List<List<Curve>>, XYZ> outline, double spacing)
    {
        // A zero or negative spacing gives 0 instead of dividing by it.
        if (spacing <= 0) return 0;
        var polygon = Loops.Polygon(outline.Item1[0]);
        XYZ along = outline.Item2;
        // across is along turned a quarter counter-clockwise in plan, so the stations are spaced
        // along it.
        var across = new XYZ(-along.Y, along.X, 0);
        var offsets = polygon.Select(p => p.DotProduct(across)).ToList();
        // The outer loop's width across the ribs divided by the spacing, rounded down: a span of
        // 4.2 ft at 1.5 ft gives 2.
        return Math.Max(0, (int)Math.Floor((offsets.Max() - offsets.Min()) / spacing));
    }

    // Rib runs inside a panel: stations across the panel, either a fixed
    // count spread evenly or a fixed spacing centred on the panel, each
    // cut against the outline and its openings.
    internal static List<Tuple<XYZ, XYZ>> BuildBeamLines(Tuple<List<List<Curve>>, XYZ> outline, double width, double spacing, int count)
    {
        var runs = new List<Tuple<XYZ, XYZ>>();
        // Loops with fewer than three points cannot bound an area and are dropped; the first
        // remaining one sets the extents.
        var polygons = outline.Item1.Select(loop => Loops.Polygon(loop)).Where(p => p.Count >= 3).ToList();
        if (polygons.Count == 0) return runs;
        XYZ along = outline.Item2;
        var across = new XYZ(-along.Y, along.X, 0);
        var offsets = polygons[0].Select(p => p.DotProduct(across)).ToList();
        double min = offsets.Min();
        double max = offsets.Max();
        double span = max - min;
        double middle = (min + max) / 2;
        var stations = new List<double>();
        if (count > 0)
        {
            // Count mode places stations at i / (count + 1) of the span, so none falls on an edge:
            // 3 ribs across 8 ft sit 2, 4 and 6 ft from min.
            for (int i = 1; i <= count; i++)
                stations.Add(min + span * i / (count + 1));
        }
        else
        {
            // Spacing mode fits floor(span / spacing) stations centred on the middle: span 10 at
            // spacing 3 gives 3 stations at middle − 3, middle and middle + 3.
            int n = (int)Math.Floor(span / spacing);
            // A panel narrower than one spacing still gets a single middle rib when its span is
            // more than twice the rib width.
            if (n < 1) n = span > 2 * width ? 1 : 0;
            for (int i = 0; i < n; i++)
                stations.Add(middle + (i - (n - 1) / 2.0) * spacing);
        }
        foreach (double station in stations)
        {
            var hits = new List<double>();
            foreach (var polygon in polygons)
            {
                for (int i = 0; i < polygon.Count; i++)
                {
                    XYZ a = polygon[i];
                    XYZ b = polygon[(i + 1) % polygon.Count];
                    double da = a.DotProduct(across) - station;
                    double db = b.DotProduct(across) - station;
                    // An edge crosses the station line when its ends fall on opposite sides; t
                    // interpolates the crossing point, and its position along the rib is recorded.
                    if ((da > 0) != (db > 0))
                    {
                        double t = da / (da - db);
                        hits.Add((a + (b - a) * t).DotProduct(along));
                    }
                }
            }
            // Hits from the outer loop and the openings are sorted together and paired as entry
            // and exit. Hits 0, 3, 5, 9 give runs 0–3 and 5–9, leaving the opening between 3 and
            // 5, and an unpaired last hit is ignored.
            hits.Sort();
            for (int i = 0; i + 1 < hits.Count; i += 2)
            {
                double start = hits[i];
                double end = hits[i + 1];
                // Runs shorter than twice the rib width or the fixed minimum length, whichever is
                // larger, are dropped.
                if (end - start < Math.Max(2 * width, 0.6561679790026247)) continue;
                // Each end point is rebuilt from its station across the panel and its position
                // along it.
                runs.Add(Tuple.Create(across * station + along * start, across * station + along * end));
            }
        }
        return runs;
    }

    // The slab field: an existing slab type or a thickness typed in.
    internal static NumberField AddSpacingField(BetaDialog dialog, Document doc, bool thickOnly = false)
    {
        var types = BeamTools.SlabTypes(doc);
        if (thickOnly)
        {
            // In thick-only mode, only slab types at least as thick as the constant are listed.
            types = types.Where(t => t.Thickness >= 0.49212498425196854).ToList();
        }
        var height = dialog.Number(UiStrings.FW(), UiStrings.RO(), 300, UiStrings.SM());
        // Without slab types only the typed thickness field is shown, with its default of 300.
        if (types.Count == 0) { dialog.AddRow(height); return height; }
        var pick = dialog.Combo(thickOnly ? UiStrings.aAN() : UiStrings.aAm(), thickOnly ? UiStrings.aAn() : UiStrings.BG());
        if (thickOnly)
        {
            // The default is the first type whose name contains the ZN or ZO text ignoring case,
            // or the Zo text with case.
            pick.SetItems(types.Select(t => (object)new FloorLabel { Item = t }), types.FirstOrDefault(t =>
                t.Type.Name.IndexOf(UiStrings.ZN(), StringComparison.OrdinalIgnoreCase) >= 0
                || t.Type.Name.IndexOf(UiStrings.ZO(), StringComparison.OrdinalIgnoreCase) >= 0
                || t.Type.Name.IndexOf(UiStrings.Zo(), StringComparison.Ordinal) >= 0) is { } z
                ? new FloorLabel { Item = z }.ToString() : null);
        }
        else
        {
            pick.SetItems(types.Cast<object>(), null);
        }
        dialog.AddRow(pick, height);
        // Choosing a slab type copies its thickness, in whole millimetres, into the field: 0.82 ft
        // becomes 250. The field can still be edited afterwards.
        Action fill = () =>
        {
            // The combo holds either FloorItem or FloorLabel entries depending on the mode, so
            // both are tried.
            var picked = pick.Selected<BeamTools.FloorItem>() ?? pick.Selected<FloorLabel>()?.Item;
            if (picked != null) height.Box.Text = Math.Round(picked.Thickness / mm).ToString(CultureInfo.InvariantCulture);
        };
        pick.Box.SelectionChanged += (_, _) => fill();
        fill();
        return height;
    }

    // Panels crossed by beams already on the level are split into the
    // pieces the beams leave; a panel that cannot be split stays whole.
    private static List<Tuple<List<List<Curve>>, XYZ>> ClipByBeams(Document doc, Level level,
        List<Tuple<List<List<Curve>>, XYZ>> outlines, List<string> notes, out int clipped)
    {
        // clipped counts the panels that were split, not the pieces they produced.
        clipped = 0;
        var beams = new List<Tuple<Solid, XYZ, XYZ>>();
        // Only structural beams whose reference level is the target level are collected. Types
        // whose names start with the aAO or aAo text are left out, and any beam that throws is
        // skipped.
        foreach (FamilyInstance beam in new FilteredElementCollector(doc)
                     .OfCategory(BuiltInCategory.OST_StructuralFraming)
                     .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
        {
            try
            {
                if (beam.StructuralType != StructuralType.Beam) continue;
                ElementId host = beam.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)?.AsElementId();
                if (host == null || host != level.Id) continue;
                string name = beam.Symbol?.Name ?? UiStrings.Cb();
                if (name.StartsWith(UiStrings.aAO(), StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith(UiStrings.aAo(), StringComparison.OrdinalIgnoreCase)) continue;
                Solid body = Body(beam);
                if (body == null) continue;
                BoundingBoxXYZ box = body.GetBoundingBox();
                // The bounding box corners are taken to model coordinates for the quick overlap
                // test below.
                beams.Add(Tuple.Create(body, box.Transform.OfPoint(box.Min), box.Transform.OfPoint(box.Max)));
            }
            catch { }
        }
        if (beams.Count == 0) return outlines;

        var result = new List<Tuple<List<List<Curve>>, XYZ>>();
        // A piece whose net area, outer loop minus its holes, is below this constant in square
        // feet is discarded.
        const double minArea = 1.0763910416709723;
        const double tolerance = mm;
        int failures = 0;
        foreach (var outline in outlines)
        {
            try
            {
                // The panel's height is kept so the pieces, which are cut at zero, can be moved
                // back to it.
                double rootZ = outline.Item1[0][0].GetEndPoint(0).Z;
                // Panels and beam bodies are both prisms from zero up, so they overlap vertically
                // and the difference can cut through.
                Solid area = Extrude(outline.Item1.Select(loop => Loops.ToCurveLoop(loop, 0)).ToList());
                if (area == null) { result.Add(outline); continue; }
                BoundingBoxXYZ box = area.GetBoundingBox();
                XYZ low = box.Transform.OfPoint(box.Min);
                XYZ high = box.Transform.OfPoint(box.Max);
                // Boxes are shrunk by a millimetre so a beam merely touching the panel edge does
                // not count as crossing it.
                var near = beams.Where(b => b.Item2.X < high.X - tolerance && b.Item3.X > low.X + tolerance
                    && b.Item2.Y < high.Y - tolerance && b.Item3.Y > low.Y + tolerance).ToList();
                if (near.Count == 0) { result.Add(outline); continue; }
                Solid cut = area;
                foreach (var crossing in near)
                    cut = BooleanOperationsUtils.ExecuteBooleanOperation(cut, crossing.Item1, BooleanOperationsType.Difference);
                // Only the upward-facing planar faces of the cut solid are kept; each one outlines
                // one remaining piece.
                var tops = cut.Faces.OfType<PlanarFace>().Where(f => f.FaceNormal.Z > 0.999).ToList();
                var pieces = tops.Select(f => f.GetEdgesAsCurveLoops().OrderByDescending(l => Area(l)).ToList())
                    .Where(p => p.Count > 0 && Area(p[0]) - p.Skip(1).Sum(l => Area(l)) >= minArea).ToList();
                int holes = tops.Sum(f => f.GetEdgesAsCurveLoops().Count - 1);
                // The panel stays whole unless the beams left at least two pieces or more holes
                // than it had before, and whenever no piece is large enough.
                if (!(pieces.Count >= 2 || holes > outline.Item1.Count - 1) || pieces.Count == 0)
                { result.Add(outline); continue; }
                // Each curve is moved back to the panel's original height before the piece
                // replaces the panel, and the piece keeps the panel's rib direction.
                foreach (var piece in pieces)
                    result.Add(Tuple.Create(piece.Select(loop => loop.Select(c =>
                        c.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, rootZ - c.GetEndPoint(0).Z))))
                        .ToList()).ToList(), outline.Item2));
                clipped++;
            }
            catch { failures++; result.Add(outline); }
        }
        if (failures > 0)
            notes.Add(failures + UiStrings.aAP());
        return result;
    }

    // A beam's body as a prism at zero: from its location line and
    // width where known, otherwise from its horizontal faces.
    private static Solid Body(Element element)
    {
        // Fast path: for a beam with a location curve, its width comes from the first positive
        // length among five parameter names, looked up on the type first and then on the instance.
        if (element is FamilyInstance instance && instance.Location is LocationCurve location && location.Curve != null)
        {
            double size = 0;
            foreach (string name in new[] { UiStrings.FT(), UiStrings.Ft(), UiStrings.FU(), UiStrings.Fu(), UiStrings.FV() })
            {
                Parameter parameter = instance.Symbol?.LookupParameter(name) ?? instance.LookupParameter(name);
                if (parameter != null && parameter.StorageType == StorageType.Double && parameter.AsDouble() > 0)
                {
                    size = parameter.AsDouble();
                    break;
                }
            }
            if (size > 0)
            {
                try
                {
                    Curve curve = location.Curve;
                    double z = curve.GetEndPoint(0).Z;
                    // The curve is dropped to zero so its prism lines up with the panel prisms.
                    if (Math.Abs(z) > 1e-9)
                        curve = curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, -z)));
                    // Only a curve that is flat after the move is thickened; a sloped one falls
                    // through to the face-based path.
                    if (Math.Abs(curve.GetEndPoint(1).Z) < 1e-6)
                    {
                        // A straight beam is lengthened by half its width at each end, so the
                        // prism covers its full ends: 0.15 ft each for a 0.3 ft beam.
                        if (curve is Line line)
                        {
                            XYZ extra = line.Direction * (size / 2);
                            curve = Line.CreateBound(line.GetEndPoint(0) - extra, line.GetEndPoint(1) + extra);
                        }
                        Solid thick = Extrude(new List<CurveLoop> { CurveLoop.CreateViaThicken(curve, size, XYZ.BasisZ) });
                        if (thick != null) return thick;
                    }
                }
                catch { }
            }
        }

        // Fallback: solids with volume are taken from coarse geometry, including nested instance
        // geometry.
        GeometryElement geometry = element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Coarse });
        if (geometry == null) return null;
        var solids = new List<Solid>();
        foreach (GeometryObject item in geometry)
        {
            if (item is Solid solid && solid.Volume > 1e-9)
                solids.Add(solid);
            else if (item is GeometryInstance nested)
                solids.AddRange(nested.GetInstanceGeometry().OfType<Solid>().Where(s => s.Volume > 1e-9));
        }
        Solid body = null;
        foreach (Solid part in solids)
        {
            // The largest horizontal face of each solid is extruded and the prisms are united; a
            // part whose union fails is left out.
            PlanarFace face = part.Faces.OfType<PlanarFace>()
                .Where(f => Math.Abs(f.FaceNormal.Z) > 0.999)
                .OrderByDescending(f => f.Area).FirstOrDefault();
            if (face == null) continue;
            Solid prism = Extrude(face.GetEdgesAsCurveLoops().ToList());
            if (prism == null) continue;
            try
            {
                body = body == null ? prism : BooleanOperationsUtils.ExecuteBooleanOperation(body, prism, BooleanOperationsType.Union);
            }
            catch { }
        }
        return body;
    }

    // Loops moved to zero, outer loop counter-clockwise, extruded one foot up.
    internal static Solid Extrude(List<CurveLoop> loops)
    {
        try
        {
            // Each loop is moved to zero separately, so loops at mixed heights end up in one
            // plane.
            var flat = loops.Select(loop =>
                {
                    double z = loop.First().GetEndPoint(0).Z;
                    return Math.Abs(z) < 1e-9
                        ? CurveLoop.CreateViaCopy(loop)
                        : CurveLoop.CreateViaTransform(loop, Transform.CreateTranslation(new XYZ(0, 0, -z)));
                })
                .OrderByDescending(loop => Area(loop)).ToList();
            // After sorting by area, the largest loop is made counter-clockwise and the others
            // clockwise, so they are taken as the outer boundary and its openings.
            for (int i = 0; i < flat.Count; i++)
                if (flat[i].IsCounterclockwise(XYZ.BasisZ) != (i == 0)) flat[i].Flip();
            // Any failure, such as loops that do not form a valid profile, returns null instead of
            // throwing.
            return GeometryCreationUtilities.CreateExtrusionGeometry(flat, XYZ.BasisZ, 1);
        }
        catch { return null; }
    }

    /// <summary>
    /// Plan area by the shoelace formula over tessellated points, ignoring Z. The last point of
    /// each curve is dropped because the next curve starts there.
    /// </summary>
    internal static double Area(CurveLoop loop)
    {
        var points = new List<XYZ>();
        foreach (Curve curve in loop)
        {
            IList<XYZ> tessellated = curve.Tessellate();
            for (int i = 0; i < tessellated.Count - 1; i++) points.Add(tessellated[i]);
        }
        double sum = 0;
        for (int i = 0; i < points.Count; i++)
        {
            XYZ a = points[i];
            XYZ b = points[(i + 1) % points.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }
        return Math.Abs(sum) / 2;
    }

    // A direction as a whole-degree angle in [0, 180).
    private static string DirectionKey(XYZ direction)
    {
        // Rounded to whole degrees and folded into [0, 180), so opposite directions share a key:
        // (−1, 0) gives 180, which becomes 0, and (0, −1) gives −90, which becomes 90.
        double angle = Math.Atan2(direction.Y, direction.X) * 180 / Math.PI;
        angle = (Math.Round(angle) % 180 + 180) % 180;
        return angle.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// CAD curves are built into loops, with curves that could not be used counted into missed.
    /// Openings are grouped with their outer loops, groups whose outer polygon has fewer than three
    /// points are skipped, and AsWritten doubles the panels for two-way layouts.
    /// </summary>
    private static List<Tuple<List<List<Curve>>, XYZ>> Outlines(
        List<Curve> curves, string layout, out int missed)
    {
        var items = new List<Tuple<List<List<Curve>>, XYZ>>();
        foreach (var group in Loops.GroupWithHoles(Loops.Build(curves, out missed)))
        {
            var polygon = Loops.Polygon(group[0]);
            if (polygon.Count < 3) continue;
            items.Add(Tuple.Create(group, Direction(polygon, layout)));
        }
        return AsWritten(items, layout);
    }

    // Two-way ribs: each panel comes twice, the second time turned a
    // quarter.
    private static List<Tuple<List<List<Curve>>, XYZ>> AsWritten(
        List<Tuple<List<List<Curve>>, XYZ>> outlines, string layout)
    {
        // Any layout other than two-way is returned unchanged.
        if (layout != UiStrings.zr()) return outlines;
        var doubled = new List<Tuple<List<List<Curve>>, XYZ>>();
        foreach (var o in outlines)
        {
            doubled.Add(o);
            // The second copy shares the same loop list and only turns the direction a quarter
            // counter-clockwise.
            doubled.Add(Tuple.Create(o.Item1, new XYZ(-o.Item2.Y, o.Item2.X, 0)));
        }
        return doubled;
    }

    // One panel as a beam system at the level; with openings the whole
    // boundary is tried first, then the outer loop alone.
    private static BeamSystem CreateSystem(Document doc, List<List<Curve>> loops, XYZ direction,
        SketchPlane plane, Level level, List<string> notes)
    {
        // Loops are rebuilt at the level's elevation before becoming the system boundary.
        Func<List<Curve>, IEnumerable<Curve>> atLevel = loop => Loops.ToCurveLoop(loop, level.Elevation).Cast<Curve>();
        // Beam systems take a horizontal direction, so any Z part is removed and the vector
        // normalised.
        XYZ flat = new XYZ(direction.X, direction.Y, 0).Normalize();
        if (loops.Count > 1)
        {
            try
            {
                // With openings, all loops go in as one curve list; if Revit rejects it, a note is
                // added and the outer loop alone is used.
                return BeamSystem.Create(doc, loops.SelectMany(atLevel).ToList(), plane, flat, false);
            }
            catch
            {
                notes.Add(UiStrings.aAp());
            }
        }
        // Failures here are not caught and reach the per-panel handler in ExecuteLicensed.
        return BeamSystem.Create(doc, atLevel(loops[0]).ToList(), plane, flat, false);
    }

    // Rib direction: along X, along Y, or across the short span judged by
    // the panel's longest edge.
    private static XYZ Direction(List<XYZ> polygon, string layout)
    {
        // The fixed X and Y options skip the short-span analysis.
        if (layout == UiStrings.zS()) return XYZ.BasisX;
        if (layout == UiStrings.zs()) return XYZ.BasisY;
        XYZ primary = XYZ.BasisX;
        double longest = 0;
        // The longest edge gives the primary axis; an empty polygon leaves it as X.
        for (int i = 0; i < polygon.Count; i++)
        {
            XYZ edge = polygon[(i + 1) % polygon.Count] - polygon[i];
            double edgeLength = edge.GetLength();
            if (edgeLength > longest)
            {
                longest = edgeLength;
                primary = edge / edgeLength;
            }
        }
        var perpendicular = new XYZ(-primary.Y, primary.X, 0);
        double primaryExtent = polygon.Max(p => p.DotProduct(primary)) - polygon.Min(p => p.DotProduct(primary));
        double perpendicularExtent = polygon.Max(p => p.DotProduct(perpendicular)) - polygon.Min(p => p.DotProduct(perpendicular));
        // The axis with the smaller extent is returned so ribs span the short way: for an 8 × 3 ft
        // panel with its long edge along X, the extents are 8 and 3, so the ribs run along Y.
        return primaryExtent < perpendicularExtent ? primary : perpendicular;
    }

    private class LevelOption { public Level Target; public override string ToString() => Target.Name; }

    private class FloorSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Only slab elements can be picked; references to faces or edges are refused.
        /// </summary>
        public bool AllowElement(Element e) => e is Floor;
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    // Slab types listed with their thickness in mm.
    private class FloorLabel
    {
        public BeamTools.FloorItem Item;
        /// <summary>
        /// Shows the type name followed by its thickness rounded to whole millimetres.
        /// </summary>
        public override string ToString() => Item.Type.Name + UiStrings.aDq()
            + Math.Round(Item.Thickness / mm).ToString(CultureInfo.InvariantCulture) + UiStrings.Zm();
    }
}
