/*
 * Builds Revit walls from the curves on a picked CAD layer and reports what happened.
 * ExecuteLicensed checks the document, collects basic wall types and levels, and shows a dialog
 * whose preview reruns Collect each time the picked layer changes. When the dialog closes, Collect
 * runs once more and every straight centre line and arc is built as a wall in one transaction,
 * with a wall type made or reused for each measured thickness. Collect turns each outline (with
 * its holes) into walls by trying, in order, orthogonal slicing, single long shapes, curved walls,
 * parallel pairs and a traced centre line. Outlines that none of these can read are written to a
 * log by Dump.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using Localization;

namespace ZensaRen.Commands
{
    // Walls from closed outlines on a CAD layer: straight runs, curved walls and traced
    // centre lines, each built with a wall type of the thickness measured from the drawing.
    [Transaction(TransactionMode.Manual)]
    public class WallsCommand : LicensedCommand
    {
        const string Category = "Walls";
        /// <summary>
        /// Revit stores lengths in feet and a foot is 304.8 mm, so 20 * MmToFeet is about 0.0656
        /// ft.
        /// </summary>
        const double MmToFeet = 1.0 / 304.8;

        /// <summary>
        /// Every early exit returns Cancelled and writes nothing to the model. Once the transaction
        /// has run, the result is Succeeded even if some walls failed; those failures go into the
        /// final report instead.
        /// </summary>
        protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication app = commandData.Application;
            UIDocument uidoc = app.ActiveUIDocument;
            Document document = uidoc?.Document;
            // Walls are placed on project levels, so a missing document or a family document stops
            // here.
            if (document == null || document.IsFamilyDocument)
            {
                TaskDialog.Show(UiStrings.Title(), UiStrings.NoProject());
                return Result.Cancelled;
            }

            // Only WallKind.Basic types are offered, sorted by name; curtain and stacked types are
            // left out.
            List<WallTypeItem> types = new FilteredElementCollector(document).OfClass(typeof(WallType)).Cast<WallType>()
                .Where(t => t.Kind == WallKind.Basic)
                .OrderBy(t => t.Name).Select(t => new WallTypeItem { WallType = t }).ToList();
            // Levels are sorted by elevation, so the index plus one is the next level up, which
            // the ceiling default below relies on.
            List<LevelItem> levels = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).Select(l => new LevelItem { Level = l }).ToList();
            // A wall needs a base level and a higher one for its top, so at least two levels are
            // required.
            if (types.Count == 0 || levels.Count < 2)
            {
                TaskDialog.Show(UiStrings.Title(), types.Count == 0 ? UiStrings.NoBasicWallType() : UiStrings.NeedTwoLevels());
                return Result.Cancelled;
            }

            BetaDialog dialog = new BetaDialog(UiStrings.Title(), UiStrings.WallsTitle(), UiStrings.WallsHint(),
                UiStrings.Title(), app.MainWindowHandle);
            dialog.AddSection(UiStrings.SecGeometry());
            CadLayerPicker picker = new CadLayerPicker(dialog, uidoc, UiStrings.WallsLayerHint(),
                new[] { UiStrings.WallsCategory(), UiStrings.AutoDescCad(), UiStrings.AutoDescArc(), UiStrings.AutoDescCurve() });
            if (!picker.HasCad)
            {
                TaskDialog.Show(UiStrings.Title(), UiStrings.NoDwg());
                return Result.Cancelled;
            }

            dialog.AddSection(UiStrings.Title());
            ComboField type = dialog.Combo(UiStrings.Type(), UiStrings.UsedInModel());
            // The preselected type is the first whose name contains either of two strings,
            // ignoring case. If none matches, FirstOrDefault gives null and null is passed as the
            // preselection.
            type.SetItems(types.Cast<object>(), types.FirstOrDefault(t => t.WallType.Name.IndexOf(UiStrings.AutoWall(), StringComparison.OrdinalIgnoreCase) >= 0
                                                                       || t.WallType.Name.IndexOf(UiStrings.AutoWallCn(), StringComparison.OrdinalIgnoreCase) >= 0)?.ToString());
            dialog.AddRow(type);

            Level viewLevel = document.ActiveView?.GenLevel;
            // FindIndex returns -1 when the view's level is not in the list, and Math.Max turns
            // that into 0. A view without a level also starts from the lowest level.
            int viewLevelIndex = viewLevel != null ? Math.Max(0, levels.FindIndex(l => l.Level.Id == viewLevel.Id)) : 0;
            ComboField from = dialog.Combo(UiStrings.TopOf(), viewLevel != null ? null : UiStrings.AssumedElevation());
            from.SetItems(levels.Cast<object>(), levels[viewLevelIndex].ToString());
            NumberField fromOff = dialog.Number(UiStrings.OffsetFrom(), UiStrings.Mm(), 0, UiStrings.MillimetresFromTop());
            dialog.AddRow(from, fromOff);
            ComboField to = dialog.Combo(UiStrings.Ceiling(), viewLevel != null ? null : UiStrings.ExistingCeilings());
            // The ceiling defaults to the level above the base, clamped to the highest level. With
            // three levels and the view on the top one (index 2), both combos start on index 2,
            // and the height check below will refuse unless the offsets open a gap.
            to.SetItems(levels.Cast<object>(), levels[Math.Min(viewLevelIndex + 1, levels.Count - 1)].ToString());
            NumberField toOff = dialog.Number(UiStrings.OffsetTo(), UiStrings.Mm(), 0, UiStrings.MillimetresAboveLevel());
            dialog.AddRow(to, toOff);

            CheckBox structural = dialog.AddCheck(UiStrings.Structural(), UiStrings.StructuralHint(), true);
            TextBlock preview = dialog.AddHint(UiStrings.Blank());

            // Geometry is harvested again whenever the picked layer changes.
            List<Tuple<XYZ, XYZ, double>> straight = new List<Tuple<XYZ, XYZ, double>>();
            List<Tuple<Arc, double>> arcs = new List<Tuple<Arc, double>>();
            List<string> failures = new List<string>();                // wires that gave no wall at all
            List<string> issues = new List<string>();                  // wires that were closed or traced approximately
            int skippedCount = 0;                                      // pieces that could not be joined into a wire
            string leftOver = null;                                    // where those pieces lie

            // Reads the layer's loose curves and its already closed wires, runs Collect, and
            // writes the preview. The preview gives the wall count, how many are curved, up to
            // eight distinct thicknesses, and how many wires failed or had pieces left open.
            Action refresh = delegate
            {
                List<Curve> lines = picker.Curves(out List<List<Curve>> wires);

                straight = Collect(lines, wires, out arcs, out failures, out issues, out skippedCount, out leftOver);

                // Widths are compared as TypeTools.Mm strings, so two thicknesses that format
                // alike are listed once.
                List<string> widths = straight.Select(h => TypeTools.Mm(h.Item3)).Concat(arcs.Select(h => TypeTools.Mm(h.Item2))).Distinct().ToList();
                preview.Text = (straight.Count + arcs.Count).ToString() + UiStrings.PreviewWalls()
                             + (arcs.Count > 0 ? UiStrings.OpenBracket() + arcs.Count.ToString() + UiStrings.CurvedSuffix() : UiStrings.Blank())
                             + (widths.Count > 0 ? UiStrings.WidthsPrefix() + string.Join(UiStrings.ListSeparator(), widths.Take(8))
                                 + (widths.Count > 8 ? UiStrings.Ellipsis() : UiStrings.Blank()) + UiStrings.WidthsSuffix() : UiStrings.Blank())
                             + UiStrings.FullStop()
                             + (failures.Count > 0 ? UiStrings.LineBreak() + failures.Count.ToString() + UiStrings.FailuresSuffix() : UiStrings.Blank())
                             + (skippedCount > 0 ? UiStrings.LineBreak() + skippedCount.ToString() + UiStrings.SpanSuffix() : UiStrings.Blank());
            };

            // Subscribing and then calling refresh once fills the preview before the dialog first
            // appears.
            picker.Changed += refresh;
            refresh();

            if (!dialog.ShowModal()) return Result.Cancelled;

            Level topLevel = from.Selected<LevelItem>().Level;
            Level ceilingLevel = to.Selected<LevelItem>().Level;
            // Both offsets are entered in millimetres; for example 150 mm becomes about 0.492 ft.
            double fromM = (double)fromOff.Value * MmToFeet;
            double toM = (double)toOff.Value * MmToFeet;

            // The wall's top (ceiling elevation plus top offset) must lie strictly above its base
            // (base elevation plus base offset). With levels at 0 and 3000 mm, a base offset of
            // 3000 mm and a top offset of 0, the two are equal and the command stops.
            if (ceilingLevel.Elevation + toM <= topLevel.Elevation + fromM)
            {
                TaskDialog.Show(UiStrings.Title(), UiStrings.NoVerticalSpace());
                return Result.Cancelled;
            }

            // Collect runs again so that the lists used below come from the picker's state after
            // the dialog has closed.
            refresh();

            if (straight.Count + arcs.Count == 0)
            {
                BetaToast.Show(app.MainWindowHandle, UiStrings.Title(), UiStrings.NoClosedShapesOn() + picker.SelectedLayer + UiStrings.FullStop(), BetaToast.Kind.Warning);
                return Result.Cancelled;
            }

            WallType wallType = type.Selected<WallTypeItem>().WallType;
            bool makeStructural = structural.IsChecked == true;

            // straightened counts walls whose ends Straighten moved. repeated counts walls
            // matching an existing wall as Same, and clashed counts those reported as Different.
            int made = 0, straightened = 0, repeated = 0, clashed = 0;
            List<string> bad = new List<string>();
            List<string> notes = new List<string>();

            // Issues become notes, while failures and open pieces go into bad. Any entry in bad
            // later turns the success toast into a full report.
            if (issues.Count > 0)
                notes.Add(issues.Count.ToString() + UiStrings.GapsWereClosedByMoving()
                          + string.Join(UiStrings.Semicolon(), issues) + UiStrings.FullStop());
            if (failures.Count > 0)
                bad.Add(failures.Count.ToString() + UiStrings.WiresDidNotClose() + string.Join(UiStrings.ListSeparator(), failures.Take(10))
                        + (failures.Count > 10 ? UiStrings.Ellipsis() : UiStrings.Blank()) + UiStrings.FullStop());
            if (skippedCount > 0)
                bad.Add(skippedCount.ToString() + UiStrings.PiecesLeftOpen()
                        + (leftOver != null ? UiStrings.LeftOpenAt() + leftOver : UiStrings.Blank()) + UiStrings.FullStop());

            using (Transaction t = new Transaction(document, UiStrings.CreateWalls()))
            {
                t.Start();

                // Wall types are cached by their formatted millimetre thickness, so each distinct
                // thickness gets one type per run, shared by straight and curved walls.
                Dictionary<string, WallType> byThickness = new Dictionary<string, WallType>();
                // Segments shorter than Revit's short-curve tolerance cannot carry a wall and are
                // skipped.
                double tol = document.Application.ShortCurveTolerance;
                // Each wall is checked with Match before it is created and then registered with
                // Add. Later walls in this run are therefore compared against earlier ones as well
                // as whatever the host starts with.
                Existing.Beams host = Existing.Beams.Walls(document, topLevel);

                // The progress total counts every candidate, and Step is called for each one,
                // including those skipped.
                BetaBusy.Total(straight.Count + arcs.Count);

                foreach (Tuple<XYZ, XYZ, double> h in straight)
                {
                    BetaBusy.Step();
                    try
                    {
                        // Degenerate input is dropped: a centre line shorter than the tolerance,
                        // or a thickness under 20 mm.
                        if (h.Item1.DistanceTo(h.Item2) < tol || h.Item3 < 20 * MmToFeet) continue;
                        string key = TypeTools.Mm(h.Item3);
                        // The thickness is rounded to whole millimetres before the type is made.
                        // For example, 0.4925 ft is 150.1 mm, which becomes 150 mm, or 0.49213 ft.
                        // The new type's name is derived from the chosen type's name through Name.
                        if (!byThickness.TryGetValue(key, out WallType wt))
                        { wt = byThickness[key] = TypeTools.WithThickness(wallType, Math.Round(h.Item3 / MmToFeet) * MmToFeet, Name(wallType.Name)); }

                        XYZ s = h.Item1, e = h.Item2;
                        // Straighten may move the ends; a move larger than 1e-9 ft counts the wall
                        // as straightened.
                        BeamTools.Straighten(ref s, ref e);
                        if (s.DistanceTo(h.Item1) > 1e-9 || e.DistanceTo(h.Item2) > 1e-9) straightened++;

                        // Both ends are placed at the base level's elevation; the base offset is
                        // applied through Wall.Create rather than in the curve.
                        Line curve = Line.CreateBound(Loops.At(s, topLevel.Elevation), Loops.At(e, topLevel.Elevation));
                        Existing.Hit hit = host.Match(curve, Math.Round(h.Item3 / MmToFeet) * MmToFeet, 0, fromM);
                        if (hit == Existing.Hit.Same) { repeated++; continue; }
                        if (hit == Existing.Hit.Different) { clashed++; continue; }
                        host.Add(curve, Math.Round(h.Item3 / MmToFeet) * MmToFeet, 0, fromM);
                        // The unconnected height is (ceiling + toM) − (base + fromM), and the base
                        // offset is fromM. With levels at 0 and 3000 mm and zero offsets this is
                        // 3000 mm. The false argument asks Revit not to flip the wall.
                        Wall wall = Wall.Create(document, curve, wt.Id, topLevel.Id, ceilingLevel.Elevation + toM - topLevel.Elevation - fromM, fromM, false, makeStructural);
                        // The top is then tied to the ceiling level with offset toM, so the wall
                        // follows that level. The null-conditional skips either step if the
                        // parameter is absent.
                        wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(ceilingLevel.Id);
                        wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.Set(toM);
                        made++;
                    }
                    catch (Exception ex) { bad.Add(UiStrings.Line() + (made + bad.Count + 1).ToString() + UiStrings.ColonSpace() + ex.Message); }
                }

                foreach (Tuple<Arc, double> a in arcs)
                {
                    BetaBusy.Step();
                    try
                    {
                        string key = TypeTools.Mm(a.Item2);
                        if (!byThickness.TryGetValue(key, out WallType wt))
                        { wt = byThickness[key] = TypeTools.WithThickness(wallType, Math.Round(a.Item2 / MmToFeet) * MmToFeet, Name(wallType.Name)); }

                        // The arc is shifted vertically so that its centre, and so the whole arc,
                        // sits at the base level's elevation.
                        Curve curve = a.Item1.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, topLevel.Elevation - a.Item1.Center.Z)));
                        Existing.Hit hit = host.Match(curve, Math.Round(a.Item2 / MmToFeet) * MmToFeet, 0, fromM);
                        if (hit == Existing.Hit.Same) { repeated++; continue; }
                        if (hit == Existing.Hit.Different) { clashed++; continue; }
                        host.Add(curve, Math.Round(a.Item2 / MmToFeet) * MmToFeet, 0, fromM);
                        Wall wall = Wall.Create(document, curve, wt.Id, topLevel.Id, ceilingLevel.Elevation + toM - topLevel.Elevation - fromM, fromM, false, makeStructural);
                        wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(ceilingLevel.Id);
                        wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.Set(toM);
                        made++;
                    }
                    catch (Exception ex) { bad.Add(UiStrings.Arc() + (a.Item1.Radius * 0.3048).ToString(UiStrings.NumberFormat()) + UiStrings.ArcColonSpace() + ex.Message); }
                }
                // The swallower is attached before Commit so that warnings raised while committing
                // are caught. The messages it gathers are read after Commit and added as notes.
                WarningSwallower swallower = WarningSwallower.Attach(t);
                swallower.UnjoinOnError = true;
                t.Commit();
                foreach (string m in swallower.Messages) notes.Add(UiStrings.WarningPrefix() + m);
            }

            string summary = UiStrings.Build() + made.ToString() + (made == 1 ? UiStrings.OneWall() : UiStrings.ManyWalls())
                      + UiStrings.FromLevel() + topLevel.Name + UiStrings.ToLevel() + ceilingLevel.Name + UiStrings.FullStop()
                      + (repeated + clashed > 0 ? UiStrings.WallsClashBlock()
                          + (repeated + clashed).ToString() + UiStrings.ExistingWallsCouldNotBePulled() : UiStrings.Blank())
                      + (straightened > 0 ? UiStrings.Straightened() + straightened.ToString()
                          + UiStrings.WallsWereNearlyDeadStraight() + (straightened == 1 ? UiStrings.FullStop() : UiStrings.PluralFullStop()) : UiStrings.Blank());

            Existing.Notes(notes, bad, repeated, clashed, UiStrings.WallsCategory(), UiStrings.WallsOpenings());

            // The success toast needs no bad entries and at least one wall either made or already
            // present. Otherwise the report lists the bad entries first and then the notes.
            if (bad.Count == 0 && made + repeated > 0)
                BetaToast.Show(app.MainWindowHandle, UiStrings.Title(), summary, BetaToast.Kind.Success, notes.Count > 0 ? new[] { UiStrings.NotesHeader() + notes.Count.ToString() }.Concat(notes.Select(n => UiStrings.BulletPrefix() + n)) : null);
            else
                BetaToast.Report(app.MainWindowHandle, UiStrings.Title(), summary, bad.Concat(notes).ToList(), UiStrings.OpenLabel());
            return Result.Succeeded;
        }

        /// <summary>
        /// Turns the picked curves into wall centre lines and curved walls. Pieces that do not close
        /// are tried again with a wider gap; each closed outline is then read as a rectangle, a ring,
        /// pairs of parallel sides, or a traced centre line, in that order.
        /// </summary>
        static List<Tuple<XYZ, XYZ, double>> Collect(List<Curve> lines, List<List<Curve>> wires,
            out List<Tuple<Arc, double>> arcs, out List<string> failures, out List<string> issues,
            out int skippedCount, out string leftOver)
        {
            // The first pass joins loose curves into closed loops, bridging gaps up to 10 mm.
            // Pieces it cannot close come back in odd.
            List<List<Curve>> closed = Loops.Build(lines, 10 * MmToFeet, out skippedCount, out List<Curve> odd);
            arcs = new List<Tuple<Arc, double>>();
            failures = new List<string>();
            issues = new List<string>();
            leftOver = null;

            if (odd.Count > 0)
            {
                // Only the leftovers get a second pass, with a 50 mm gap. This call overwrites
                // skippedCount, so the count reported comes from this pass.
                List<List<Curve>> salvaged = Loops.Build(odd, 50 * MmToFeet, out skippedCount, out List<Curve> orphans);
                closed.AddRange(salvaged);
                if (salvaged.Count > 0)
                    issues.Add(salvaged.Count.ToString() + UiStrings.HadToBeClosedByHand());
                if (orphans.Count > 0)
                {
                    // Up to ten orphan pieces are listed by their chord midpoints in metres,
                    // followed by an ellipsis if there are more.
                    leftOver = string.Join(UiStrings.ListSeparator(), orphans.Take(10).Select(c =>
                    {
                        XYZ mid = (c.GetEndPoint(0) + c.GetEndPoint(1)) / 2;
                        return UiStrings.AtPrefix() + (mid.X * 0.3048).ToString(UiStrings.NumberFormat()) + UiStrings.ListSeparator()
                             + (mid.Y * 0.3048).ToString(UiStrings.NumberFormat()) + UiStrings.CloseParen();
                    })) + (orphans.Count > 10 ? UiStrings.Ellipsis() : UiStrings.Blank()) + UiStrings.LeftOutside();
                    // Orphans are logged with the same list as both the loops and the fitted
                    // version, which keeps Dump's index pairing valid.
                    Dump(new List<List<Curve>> { orphans }, new List<List<Curve>> { orphans });
                }
            }
            // Wires the picker already delivered closed are added as they are, without a joining
            // pass.
            if (wires != null)
                closed.AddRange(wires);

            List<Tuple<XYZ, XYZ, double>> found = new List<Tuple<XYZ, XYZ, double>>();

            // Each group's first loop is treated as the outline and the remaining loops as its
            // holes. A readable reading is taken in order, and the first one that works ends the
            // search for that group.
            foreach (List<List<Curve>> part in Loops.GroupWithHoles(closed))
            {
                List<Tuple<XYZ, XYZ, double>> sliced = Loops.SplitOrthogonal(part[0], part.Skip(1).ToList());
                // SplitOrthogonal returns null when it cannot read the group; any other result,
                // even an empty one, is accepted.
                if (sliced != null) { found.AddRange(sliced); continue; }

                // The long-shape, parallelogram and curved-wall readings apply only to a loop with
                // no holes.
                if (part.Count == 1)
                {
                    if (Loops.TryLongShape(part[0], out XYZ pa, out XYZ pb, out double width) || Loops.TryParallelogram(part[0], out pa, out pb, out width))
                    { found.Add(Tuple.Create(Loops.Flat(pa), Loops.Flat(pb), width)); continue; }
                    if (TryCurvedWall(part[0], out Arc ring, out double ringThickness))
                    { arcs.Add(Tuple.Create(ring, ringThickness)); continue; }
                }

                // Every loop is run through FitArcs. If that yields one loop containing an arc,
                // the curved-wall test is tried again; its second out value is the thickness.
                List<List<Curve>> fitted = part.Select(l => Loops.FitArcs(l)).ToList();
                if (fitted.Count == 1 && fitted[0].Any(c => c is Arc) && TryCurvedWall(fitted[0], out Arc host, out double length))
                { arcs.Add(Tuple.Create(host, length)); continue; }
                // Curves from all loops of the group are paired together, so a hole's sides can
                // pair with the outline's sides.
                if (TryParallelPairs(fitted.SelectMany(f => f).ToList(), out List<Tuple<XYZ, XYZ, double>> paired,
                                     out List<Tuple<Arc, double>> pairedArcs))
                {
                    JoinEnds(ref paired, ref pairedArcs);
                    found.AddRange(paired);
                    arcs.AddRange(pairedArcs);
                }
                else if (TryTrace(part, out List<Tuple<XYZ, XYZ, double>> traced,
                                  out List<Tuple<Arc, double>> tracedArcs, out double tracedThickness))
                {
                    found.AddRange(traced);
                    arcs.AddRange(tracedArcs);
                    // The note locates the outline by the average of its curve ends, in metres.
                    List<XYZ> ends = part[0].SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
                    int count = traced.Count + tracedArcs.Count;
                    issues.Add(UiStrings.AtPrefix() + (ends.Average(p => p.X) * 0.3048).ToString(UiStrings.NumberFormat()) + UiStrings.ListSeparator()
                               + (ends.Average(p => p.Y) * 0.3048).ToString(UiStrings.NumberFormat()) + UiStrings.FitSeparator()
                               + count.ToString() + (count == 1 ? UiStrings.OneSegment() : UiStrings.ManySegments())
                               + TypeTools.Mm(tracedThickness) + UiStrings.ThicknessNote()
                               + (part[0].Any(c => !(c is Line) && !(c is Arc)) ? UiStrings.OtherCurvesNote() : UiStrings.Blank()));
                }
                else
                {
                    // Groups that no reading accepts are logged and listed as failures.
                    Dump(part, fitted);
                    List<XYZ> ends = part[0].SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
                    failures.Add(UiStrings.AtPrefix() + (ends.Average(p => p.X) * 0.3048).ToString(UiStrings.NumberFormat()) + UiStrings.ListSeparator()
                                 + (ends.Average(p => p.Y) * 0.3048).ToString(UiStrings.NumberFormat())
                                 + UiStrings.WireDidNotClose());
                }
            }
            return found;
        }

        /// <summary>
        /// Pairs parallel lines and concentric arcs that lie a wall's thickness apart and keeps the
        /// pairs of the thickness that covers the most length.
        /// </summary>
        static bool TryParallelPairs(List<Curve> curves, out List<Tuple<XYZ, XYZ, double>> straight, out List<Tuple<Arc, double>> arcs)
        {
            straight = new List<Tuple<XYZ, XYZ, double>>();
            arcs = new List<Tuple<Arc, double>>();
            // Wall thickness is accepted only between 50 mm and 1500 mm.
            double minWidth = 50 * MmToFeet;
            double maxWidth = 1500 * MmToFeet;
            // Each candidate holds its width, the length the two sides overlap, and the resulting
            // wall.
            List<Tuple<double, double, object>> candidates = new List<Tuple<double, double, object>>();   // width, overlap, wall

            for (int m = 0; m < curves.Count; m++)
            {
                for (int n = m + 1; n < curves.Count; n++)
                {
                    // Each unordered pair of curves is tried once, and a curve may take part in
                    // several candidates.
                    if (curves[m] is Line first && curves[n] is Line second)
                    {
                        XYZ p0 = Loops.Flat(first.GetEndPoint(0));
                        XYZ p1 = Loops.Flat(first.GetEndPoint(1));
                        XYZ q0 = Loops.Flat(second.GetEndPoint(0));
                        XYZ q1 = Loops.Flat(second.GetEndPoint(1));
                        double length = p0.DistanceTo(p1);
                        if (length < 1e-6 || q0.DistanceTo(q1) < 1e-6) continue;

                        XYZ dir = (p1 - p0) / length;
                        XYZ otherDir = (q1 - q0).Normalize();
                        // Lines count as parallel when the sine of the angle between them is at
                        // most sin(1°), about 0.0175. Because the absolute value is taken, lines
                        // running in opposite directions are accepted.
                        if (Math.Abs(dir.CrossProduct(otherDir).Z) > Math.Sin(Math.PI / 180)) continue;

                        XYZ normal = new XYZ(-dir.Y, dir.X, 0);
                        // offset is the signed distance of the second line's start from the first
                        // line, measured along the first line's left normal.
                        double offset = (q0 - p0).DotProduct(normal);
                        if (Math.Abs(offset) < minWidth || Math.Abs(offset) > maxWidth) continue;

                        // The second line is projected onto the first and clipped to [0, length].
                        // For example, with the first line from (0,0) to (4,0) ft and the second
                        // from (1,0.5) to (6,0.5), lo is 1 and hi is 4. That gives 3 ft of overlap
                        // and a centre line at y = 0.25 from x = 1 to x = 4.
                        double lo = Math.Max(0, Math.Min((q0 - p0).DotProduct(dir), (q1 - p0).DotProduct(dir)));
                        double hi = Math.Min(length, Math.Max((q0 - p0).DotProduct(dir), (q1 - p0).DotProduct(dir)));
                        // Sides that overlap less than 100 mm are not treated as a wall.
                        if (hi - lo < 100 * MmToFeet) continue;

                        XYZ shift = normal * (offset / 2);
                        candidates.Add(Tuple.Create(Math.Abs(offset), hi - lo,
                            (object)Tuple.Create(p0 + dir * lo + shift, p0 + dir * hi + shift, Math.Abs(offset))));
                        continue;
                    }

                    if (curves[m] is Arc outer && curves[n] is Arc inner && outer.IsBound && inner.IsBound)
                    {
                        XYZ center = Loops.Flat(outer.Center);
                        // Arcs pair only when their centres, flattened to the plan, lie within 20
                        // mm of each other.
                        if (Loops.Flat(inner.Center).DistanceTo(center) > 20 * MmToFeet) continue;

                        double width = Math.Abs(outer.Radius - inner.Radius);
                        if (width < minWidth || width > maxWidth) continue;

                        Tuple<double, double> outerRange = AngleRange(outer, center);
                        Tuple<double, double> innerRange = AngleRange(inner, center);
                        double sweep = 0, start = 0;
                        // Both ranges are counter-clockwise from AngleRange, but either may cross
                        // the 0/2π seam, so the inner range is shifted by −2π, 0 and +2π and the
                        // largest overlap is kept. For example, outer 350°–370° and inner 0°–15°
                        // overlap only after the +2π shift, giving 360°–370°.
                        foreach (double turn in new[] { -2 * Math.PI, 0, 2 * Math.PI })
                        {
                            double lo = Math.Max(outerRange.Item1, innerRange.Item1 + turn);
                            double hi = Math.Min(outerRange.Item2, innerRange.Item2 + turn);
                            if (hi - lo > sweep)
                            {
                                sweep = hi - lo;
                                start = lo;
                            }
                        }

                        double radius = (outer.Radius + inner.Radius) / 2;
                        // The overlap, measured as arc length at the mean radius, must reach 100
                        // mm.
                        if (sweep * radius < 100 * MmToFeet) continue;

                        Arc middle;
                        try
                        {
                            // The middle arc is built in the XY plane at z = 0. If Arc.Create
                            // rejects it, the pair is skipped.
                            middle = Arc.Create(new XYZ(center.X, center.Y, 0), radius, start, start + sweep, XYZ.BasisX, XYZ.BasisY);
                        }
                        catch
                        {
                            continue;
                        }
                        candidates.Add(Tuple.Create(width, sweep * radius, (object)Tuple.Create(middle, width)));
                    }
                }
            }

            if (candidates.Count == 0) return false;

            // Widths are grouped in 10 mm bins and the bin with the greatest total overlap wins;
            // its first candidate's width is the target. For example, 8 m of overlap at 200 mm
            // loses to 12 m at 100 mm.
            double target = candidates.GroupBy(k => Math.Round(k.Item1 / (10 * MmToFeet)))
                                      .OrderByDescending(g => g.Sum(k => k.Item2))
                                      .First().First().Item1;
            // Every candidate within 10 mm of the target is kept, so walls differing by up to 10
            // mm survive together.
            foreach (Tuple<double, double, object> candidate in candidates.Where(k => Math.Abs(k.Item1 - target) <= 10 * MmToFeet))
            {
                if (candidate.Item3 is Tuple<XYZ, XYZ, double> line)
                    straight.Add(line);
                else if (candidate.Item3 is Tuple<Arc, double> arc)
                    arcs.Add(arc);
            }
            return straight.Count + arcs.Count > 0;
        }

        /// <summary>
        /// Traces the centre line between the two sides of a wire and fits it with lines and arcs.
        /// </summary>
        static bool TryTrace(List<List<Curve>> loops, out List<Tuple<XYZ, XYZ, double>> straight,
            out List<Tuple<Arc, double>> arcs, out double thickness)
        {
            straight = new List<Tuple<XYZ, XYZ, double>>();
            arcs = new List<Tuple<Arc, double>>();
            thickness = 0;
            try
            {
                Func<Curve, List<XYZ>> tessellate = c => c.Tessellate().Select(p => Loops.Flat(p)).ToList();
                List<XYZ> side, other;
                // Two loops are read as the two sides directly. A single loop is split into two
                // rails by Loops.Rails, and any other count fails.
                if (loops.Count == 2)
                {
                    side = loops[0].SelectMany(c => tessellate(c)).ToList();
                    other = loops[1].SelectMany(c => tessellate(c)).ToList();
                }
                else if (loops.Count != 1 || !Loops.Rails(loops[0], out side, out other))
                {
                    return false;
                }

                // One side is sampled every 200 mm. Each sample's nearest point on the other side
                // gives a width and a centre point halfway between.
                List<XYZ> samples = Loops.Sample(side, 200 * MmToFeet);
                List<XYZ> centre = new List<XYZ>();
                List<double> widths = new List<double>();
                foreach (XYZ p in samples)
                {
                    XYZ q = Loops.Nearest(p, other);
                    widths.Add(p.DistanceTo(q));
                    centre.Add((p + q) / 2);
                }
                List<double> sorted = widths.OrderBy(w => w).ToList();
                // The thickness is the 90th-percentile width, rounded to 10 mm. With 11 samples
                // the index is (int)(0.9 × 10) = 9, the second largest. A width of 187 mm rounds
                // to 190 mm; Math.Round's default to-even rule sends 185 mm to 180. With no
                // samples the indexing throws and the catch returns false.
                thickness = Math.Round(sorted[(int)(0.9 * (sorted.Count - 1))] / MmToFeet / 10) * 10 * MmToFeet;
                // The rounded thickness must be at least 50 mm and the median width at most 1500
                // mm.
                if (thickness < 50 * MmToFeet || sorted[sorted.Count / 2] > 1500 * MmToFeet) return false;

                // Lambdas cannot use out parameters, so the lists and width are copied into locals
                // the recursive lambda can capture.
                List<Tuple<XYZ, XYZ, double>> lineOutput = straight;
                List<Tuple<Arc, double>> arcOutput = arcs;
                double width = thickness;
                Action<int, int> subdivide = null;
                subdivide = (first, last) =>
                {
                    XYZ start = centre[first];
                    XYZ end = centre[last];
                    // A span whose ends lie within 50 mm of each other yields nothing, so very
                    // short stretches of the trace are dropped.
                    if (start.DistanceTo(end) < 50 * MmToFeet) return;

                    // A straight segment is used when every sample lies within 15 mm of the chord,
                    // or when the span has fewer than three samples.
                    if (Enumerable.Range(first, last - first + 1).Max(k => DistanceToChord(centre[k], start, end)) <= 15 * MmToFeet || last - first < 2)
                    {
                        lineOutput.Add(Tuple.Create(start, end, width));
                        return;
                    }

                    Arc fit = null;
                    // Otherwise an arc is tried through the span's ends and its middle sample. It
                    // is accepted if its radius is under 1000 m and every sample lies within 15 mm
                    // of the circle.
                    try { fit = Arc.Create(start, end, centre[(first + last) / 2]); }
                    catch { }
                    if (fit != null && fit.Radius < 1000000 * MmToFeet
                        && Enumerable.Range(first, last - first + 1).Max(k => Math.Abs(centre[k].DistanceTo(fit.Center) - fit.Radius)) <= 15 * MmToFeet)
                    {
                        arcOutput.Add(Tuple.Create(fit, width));
                        return;
                    }

                    // When neither fits, the span is halved at its middle sample, and both halves
                    // share that sample so the pieces meet.
                    int mid = (first + last) / 2;
                    subdivide(first, mid);
                    subdivide(mid, last);
                };
                subdivide(0, centre.Count - 1);
                return straight.Count + arcs.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gives the plan distance from a point to the infinite line through start and end: the z
        /// of the cross product divided by the chord length. For example, with a chord from (0,0)
        /// to (2,0) and the point (1,0.5), the result is 1 / 2 = 0.5. A chord under 1e-9 ft falls
        /// back to the distance to start.
        /// </summary>
        static double DistanceToChord(XYZ point, XYZ start, XYZ end)
        {
            XYZ chord = end - start;
            double length = chord.GetLength();
            if (length < 1e-9) return point.DistanceTo(start);
            return Math.Abs(chord.CrossProduct(point - start).Z) / length;
        }

        // Writes the wires that could not be read to a log in the temp folder.
        static void Dump(List<List<Curve>> loops, List<List<Curve>> fitted)
        {
            // Every exception is swallowed, so a logging problem never stops the command.
            try
            {
                string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), UiStrings.DumpFolder());
                System.IO.Directory.CreateDirectory(folder);
                System.Text.StringBuilder log = new System.Text.StringBuilder();
                log.AppendLine(UiStrings.DumpHeader() + DateTime.Now.ToString(UiStrings.DumpDateFormat()) + UiStrings.DumpLoopsPrefix()
                               + loops.Count.ToString() + UiStrings.DumpLoopsSuffix());
                // fitted is indexed alongside loops, so it must have at least as many entries;
                // both callers pass lists of equal length.
                for (int i = 0; i < loops.Count; i++)
                {
                    log.AppendLine(UiStrings.DumpLoop() + i.ToString() + UiStrings.ColonSpace() + loops[i].Count.ToString()
                                   + UiStrings.DumpCurves() + loops[i].Count(c => c is Line).ToString()
                                   + UiStrings.DumpLines() + loops[i].Count(c => c is Arc).ToString()
                                   + UiStrings.DumpArcs() + fitted[i].Count.ToString()
                                   + UiStrings.OpenBracket() + fitted[i].Count(c => c is Arc).ToString() + UiStrings.DumpFittedArcs());
                    // At most 200 curves are written per loop, with coordinates in millimetres
                    // (feet × 304.8).
                    foreach (Curve curve in loops[i].Take(200))
                    {
                        XYZ s = curve.GetEndPoint(0);
                        XYZ e = curve.GetEndPoint(1);
                        log.AppendLine(string.Concat(
                            UiStrings.DumpIndent(),
                            curve.GetType().Name,
                            UiStrings.DumpFrom(),
                            (s.X * 304.8).ToString(UiStrings.DumpNumberFormat()),
                            UiStrings.DumpComma(),
                            (s.Y * 304.8).ToString(UiStrings.DumpNumberFormat()),
                            UiStrings.DumpTo(),
                            (e.X * 304.8).ToString(UiStrings.DumpNumberFormat()),
                            UiStrings.DumpComma(),
                            (e.Y * 304.8).ToString(UiStrings.DumpNumberFormat()),
                            curve is Arc arc ? UiStrings.DumpRadius() + (arc.Radius * 304.8).ToString(UiStrings.DumpNumberFormat()) : UiStrings.Blank(),
                            UiStrings.DumpLength(),
                            (curve.Length * 304.8).ToString(UiStrings.DumpNumberFormat())));
                    }
                }
                // The log is appended to rather than replaced, so it collects entries across runs.
                System.IO.File.AppendAllText(System.IO.Path.Combine(folder, UiStrings.DumpFile()), log.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Extends or trims the ends of neighbouring walls so that they meet at a common corner.
        /// </summary>
        static void JoinEnds(ref List<Tuple<XYZ, XYZ, double>> straight, ref List<Tuple<Arc, double>> arcs)
        {
            // Walls are copied into mutable WallSegment objects so that TrimTo can move their ends
            // in place.
            List<WallSegment> segments = straight.Select(s => new WallSegment
            {
                StartPoint = Loops.Flat(s.Item1),
                EndPoint = Loops.Flat(s.Item2),
                Thickness = s.Item3
            }).ToList();
            foreach (Tuple<Arc, double> a in arcs)
            {
                XYZ center = Loops.Flat(a.Item1.Center);
                Tuple<double, double> range = AngleRange(a.Item1, center);
                segments.Add(new WallSegment
                {
                    IsArc = true,
                    Center = center,
                    Radius = a.Item1.Radius,
                    StartAngle = range.Item1,
                    EndAngle = range.Item2,
                    Thickness = a.Item2
                });
            }

            // Every end of each segment is paired with every end of each later segment, never with
            // its own. A pair is kept when the gap is under 2.5 times the thicker wall; for 200 mm
            // walls that is 500 mm.
            List<Tuple<double, int, int, int, int>> pairs = new List<Tuple<double, int, int, int, int>>();
            for (int o = 0; o < segments.Count; o++)
            {
                for (int p = o + 1; p < segments.Count; p++)
                {
                    for (int q = 0; q < 2; q++)
                    {
                        for (int r = 0; r < 2; r++)
                        {
                            double gap = segments[o].GetEnd(q).DistanceTo(segments[p].GetEnd(r));
                            if (gap < 2.5 * Math.Max(segments[o].Thickness, segments[p].Thickness))
                                pairs.Add(Tuple.Create(gap, o, q, p, r));
                        }
                    }
                }
            }

            HashSet<string> done = new HashSet<string>();
            // Pairs are handled nearest first. Ends under 1 mm apart already meet and are only
            // marked done. Otherwise both ends must still be free, and the candidate corner must
            // lie within three thicknesses of both ends, choosing the one nearest their midpoint.
            foreach (Tuple<double, int, int, int, int> pair in pairs.OrderBy(x => x.Item1))
            {
                // An end is keyed by its segment index and end number, so each end joins at most
                // one corner.
                string firstKey = pair.Item2.ToString() + UiStrings.KeySeparator() + pair.Item3.ToString();
                string secondKey = pair.Item4.ToString() + UiStrings.KeySeparator() + pair.Item5.ToString();
                if (pair.Item1 < MmToFeet)
                {
                    done.Add(firstKey);
                    done.Add(secondKey);
                }
                else if (!done.Contains(firstKey) && !done.Contains(secondKey))
                {
                    WallSegment first = segments[pair.Item2];
                    WallSegment second = segments[pair.Item4];
                    XYZ startAnchor = first.GetEnd(pair.Item3);
                    XYZ endAnchor = second.GetEnd(pair.Item5);
                    XYZ midpoint = (startAnchor + endAnchor) / 2;
                    double tolerance = Math.Max(first.Thickness, second.Thickness);
                    XYZ corner = Intersections(first, second)
                        .Where(pt => pt.DistanceTo(startAnchor) < 3 * tolerance && pt.DistanceTo(endAnchor) < 3 * tolerance)
                        .OrderBy(pt => pt.DistanceTo(midpoint))
                        .FirstOrDefault();
                    // The ends are marked done only when both trims succeed.
                    if (corner != null && TrimTo(first, pair.Item3, corner) && TrimTo(second, pair.Item5, corner))
                    {
                        done.Add(firstKey);
                        done.Add(secondKey);
                    }
                }
            }

            // The results are rebuilt from the segments. Arcs are recreated at z = 0, and any that
            // Arc.Create rejects are left out.
            straight = segments.Where(s => !s.IsArc).Select(s => Tuple.Create(s.StartPoint, s.EndPoint, s.Thickness)).ToList();
            arcs = new List<Tuple<Arc, double>>();
            foreach (WallSegment segment in segments.Where(s => s.IsArc))
            {
                try
                {
                    arcs.Add(Tuple.Create(Arc.Create(new XYZ(segment.Center.X, segment.Center.Y, 0), segment.Radius,
                        segment.StartAngle, segment.EndAngle, XYZ.BasisX, XYZ.BasisY), segment.Thickness));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Moves one end of a segment to the given point and returns false, changing nothing, if
        /// the result is unusable. A line must stay at least 100 mm long and keep its direction,
        /// which the positive dot product checks.
        /// </summary>
        static bool TrimTo(WallSegment segment, int end, XYZ point)
        {
            if (!segment.IsArc)
            {
                XYZ start = end == 0 ? point : segment.StartPoint;
                XYZ finish = end == 0 ? segment.EndPoint : point;
                if (start.DistanceTo(finish) < 100 * MmToFeet || (finish - start).DotProduct(segment.EndPoint - segment.StartPoint) <= 0)
                    return false;
                segment.StartPoint = start;
                segment.EndPoint = finish;
                return true;
            }

            double angle = Math.Atan2(point.Y - segment.Center.Y, point.X - segment.Center.X);
            double startAngle = segment.StartAngle;
            double endAngle = segment.EndAngle;
            // The new angle is wrapped into the turn that keeps it on the right side of the fixed
            // end. Start goes into (end − 2π, end], and end goes into [start, start + 2π], so the
            // sweep never comes out negative.
            if (end == 0)
            {
                while (angle > endAngle) angle -= 2 * Math.PI;
                while (angle < endAngle - 2 * Math.PI) angle += 2 * Math.PI;
                startAngle = angle;
            }
            else
            {
                while (angle < startAngle) angle += 2 * Math.PI;
                while (angle > startAngle + 2 * Math.PI) angle -= 2 * Math.PI;
                endAngle = angle;
            }
            // An arc trim is refused if the arc becomes shorter than 100 mm or its sweep changes
            // by more than 90°.
            if ((endAngle - startAngle) * segment.Radius < 100 * MmToFeet
                || Math.Abs(endAngle - startAngle - (segment.EndAngle - segment.StartAngle)) > Math.PI / 2)
                return false;
            segment.StartAngle = startAngle;
            segment.EndAngle = endAngle;
            return true;
        }

        /// <summary>
        /// Intersects the infinite lines and full circles that carry the two segments, so a corner
        /// may lie beyond either end. That is what lets TrimTo extend walls as well as shorten
        /// them.
        /// </summary>
        static List<XYZ> Intersections(WallSegment first, WallSegment second)
        {
            List<XYZ> points = new List<XYZ>();
            if (!first.IsArc && !second.IsArc)
            {
                XYZ d1 = first.EndPoint - first.StartPoint;
                XYZ d2 = second.EndPoint - second.StartPoint;
                double cross = d1.X * d2.Y - d1.Y * d2.X;
                // Parallel lines, where the 2D cross product is under 1e-9, give no corner.
                if (Math.Abs(cross) < 1e-9) return points;
                double t = ((second.StartPoint.X - first.StartPoint.X) * d2.Y - (second.StartPoint.Y - first.StartPoint.Y) * d2.X) / cross;
                points.Add(first.StartPoint + d1 * t);
                return points;
            }

            if (first.IsArc && second.IsArc)
            {
                double dx = second.Center.X - first.Center.X;
                double dy = second.Center.Y - first.Center.Y;
                double distance = Math.Sqrt(dx * dx + dy * dy);
                // Circles with the same centre, circles too far apart, or one inside the other
                // give no points. Otherwise the two points are placed symmetrically about the line
                // joining the centres, and tangent circles give the same point twice.
                if (distance < 1e-9 || distance > first.Radius + second.Radius || distance < Math.Abs(first.Radius - second.Radius))
                    return points;
                double along = (first.Radius * first.Radius - second.Radius * second.Radius + distance * distance) / (2 * distance);
                double across = Math.Sqrt(Math.Max(0, first.Radius * first.Radius - along * along));
                double baseX = first.Center.X + along * dx / distance;
                double baseY = first.Center.Y + along * dy / distance;
                points.Add(new XYZ(baseX + across * dy / distance, baseY - across * dx / distance, 0));
                points.Add(new XYZ(baseX - across * dy / distance, baseY + across * dx / distance, 0));
                return points;
            }

            WallSegment line = first.IsArc ? second : first;
            WallSegment arc = first.IsArc ? first : second;
            XYZ dir = (line.EndPoint - line.StartPoint).Normalize();
            XYZ offset = line.StartPoint - arc.Center;
            // With a unit direction, the points solve t² + 2bt + c = 0, so t = −b ± √(b² − c). A
            // negative discriminant means the line misses the circle.
            double b = offset.DotProduct(dir);
            double c = offset.DotProduct(offset) - arc.Radius * arc.Radius;
            double discriminant = b * b - c;
            if (discriminant < 0) return points;
            double root = Math.Sqrt(discriminant);
            points.Add(line.StartPoint + dir * (-b + root));
            points.Add(line.StartPoint + dir * (-b - root));
            return points;
        }

        // Start angle (0..2π) and end angle of an arc around the given centre, counter-clockwise.
        static Tuple<double, double> AngleRange(Arc arc, XYZ center)
        {
            // An arc whose normal points down runs clockwise, so its other end is taken as the
            // counter-clockwise start. The end angle is start plus sweep (length / radius) and may
            // exceed 2π. For example, a start of 350° with a 20° sweep gives 350° to 370°, in
            // radians.
            XYZ start = Loops.Flat(arc.Normal.Z >= 0 ? arc.GetEndPoint(0) : arc.GetEndPoint(1));
            double angle = Math.Atan2(start.Y - center.Y, start.X - center.X);
            if (angle < 0) angle += 2 * Math.PI;
            return Tuple.Create(angle, angle + arc.Length / arc.Radius);
        }

        /// <summary>
        /// Reads a loop of concentric arcs (and at most two straight ends) as one curved wall.
        /// </summary>
        static bool TryCurvedWall(List<Curve> loop, out Arc arc, out double thickness)
        {
            arc = null;
            thickness = 0;
            if (Loops.TryCurvedBeam(loop, out arc, out thickness, false)) return true;

            // If TryCurvedBeam fails, the loop must consist only of bound arcs plus at most two
            // lines, with at least two arcs.
            List<Arc> rims = loop.OfType<Arc>().Where(a => a.IsBound).ToList();
            if (rims.Count < 2 || loop.Count(c => c is Line) > 2 || rims.Count + loop.Count(c => c is Line) != loop.Count)
                return false;

            XYZ center = Loops.Flat(rims[0].Center);
            if (rims.Any(a => Loops.Flat(a.Center).DistanceTo(center) > 20 * MmToFeet)) return false;

            List<double> radii = rims.Select(a => a.Radius).Distinct().OrderBy(r => r).ToList();
            double minRadius = radii[0];
            double maxRadius = radii[radii.Count - 1];
            // Every arc must be within 10 mm of either the smallest or the largest radius, and the
            // two rims must differ by at least 20 mm.
            if (rims.Any(a => Math.Abs(a.Radius - minRadius) > 10 * MmToFeet && Math.Abs(a.Radius - maxRadius) > 10 * MmToFeet)
                || maxRadius - minRadius < 20 * MmToFeet)
                return false;

            // Only the outer rim's angle ranges are used. They are sorted and merged where gaps
            // are at most 0.02 rad.
            List<Tuple<double, double>> ranges = rims.Where(a => Math.Abs(a.Radius - maxRadius) <= 10 * MmToFeet)
                                                     .Select(a => AngleRange(a, center))
                                                     .OrderBy(r => r.Item1).ToList();
            List<Tuple<double, double>> merged = new List<Tuple<double, double>>();
            foreach (Tuple<double, double> range in ranges)
            {
                if (merged.Count > 0 && range.Item1 <= merged[merged.Count - 1].Item2 + 0.02)
                    merged[merged.Count - 1] = Tuple.Create(merged[merged.Count - 1].Item1, Math.Max(merged[merged.Count - 1].Item2, range.Item2));
                else
                    merged.Add(range);
            }
            // Two ranges that wrap across 0 become one. For example, [5.5, 6.38] reaches 0.1 + 2π
            // − 0.02 ≈ 6.363, so together with [0.1, 1.0] it merges into [5.5, 7.28].
            if (merged.Count == 2 && merged[1].Item2 >= merged[0].Item1 + 2 * Math.PI - 0.02)
                merged = new List<Tuple<double, double>> { Tuple.Create(merged[1].Item1, merged[0].Item2 + 2 * Math.PI) };
            if (merged.Count != 1) return false;

            double start = merged[0].Item1;
            double end = merged[0].Item2;
            // A full ring, one sweep within 0.01 rad of 2π, is rejected; so is a rim that still
            // splits into several spans.
            if (end - start >= 2 * Math.PI - 0.01) return false;

            thickness = maxRadius - minRadius;
            try
            {
                // The wall follows the mean radius at z = 0, and the thickness is the difference
                // between the outer and inner radius.
                arc = Arc.Create(new XYZ(center.X, center.Y, 0), (minRadius + maxRadius) / 2, start, end, XYZ.BasisX, XYZ.BasisY);
            }
            catch
            {
                return false;
            }
            return true;
        }

        static string Name(string name)
        {
            // Matches of the pattern are removed ignoring case and the result is trimmed; if
            // nothing remains, UiStrings.Basic() is used instead.
            string stripped = System.Text.RegularExpressions.Regex.Replace(name,
                UiStrings.TypeSuffixPattern(), UiStrings.Blank(), System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
            return stripped.Length == 0 ? UiStrings.Basic() : stripped;
        }

        /// <summary>
        /// The combos display these items through ToString, so each shows its type or level name.
        /// </summary>
        sealed class WallTypeItem { public WallType WallType; public override string ToString() { return WallType.Name; } }
        sealed class LevelItem { public Level Level; public override string ToString() { return Level.Name; } }

        /// <summary>
        /// A line uses StartPoint and EndPoint, while an arc uses Center, Radius and
        /// counter-clockwise angles. End 0 is the start in both cases and any other value is the
        /// end.
        /// </summary>
        class WallSegment
        {
            public bool IsArc;
            public XYZ StartPoint;
            public XYZ EndPoint;
            public XYZ Center;
            public double Radius;
            public double StartAngle;
            public double EndAngle;
            public double Thickness;

            public XYZ GetEnd(int end)
            {
                if (IsArc)
                    return new XYZ(Center.X + Radius * Math.Cos(end == 0 ? StartAngle : EndAngle),
                                   Center.Y + Radius * Math.Sin(end == 0 ? StartAngle : EndAngle), 0);
                return end != 0 ? EndPoint : StartPoint;
            }
        }
    }
}
