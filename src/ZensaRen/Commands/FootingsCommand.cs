/*
 * Turns closed CAD line loops on a picked layer into structural foundations on one level, inside a
 * single transaction. A modal dialog collects the footing family, the foundation floor type, the
 * level, the thickness and a minimum area. While the dialog is open, a live summary rebuilds
 * groupedLoops every time the picker or the area field changes. Each group that is a single
 * rectangle becomes a family instance through FootingBuilder; any other group becomes a floor.
 * Groups that repeat within the run, or that match foundations already on the level, are counted
 * and skipped. Per-group failures are collected and shown in a final toast or report.
 */
using Localization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace ZensaRen.Commands
{
    /// <summary>
    /// الأسس — Footings. Rectangular closed lines become structural foundation
    /// family instances; anything else falls back to the picked foundation Floor type.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class FootingsCommand : LicensedCommand
    {
        private const string Lyr = "Footings";
        private const string None = "— skip other shapes —";
        /// <summary>
        /// Revit stores lengths in feet, and a foot is 304.8 mm, so multiplying by this value turns
        /// mm into feet and dividing turns feet back into mm; for example, 0.5 ft / FeetPerMm =
        /// 152.4 mm.
        /// </summary>
        private const double FeetPerMm = 0.0032808398950131233;

        protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var app = commandData.Application;
            var uidoc = app.ActiveUIDocument;
            var doc = uidoc?.Document;
            // Placement needs a project document with levels, so family documents are rejected the
            // same way as a missing document.
            if (doc == null || doc.IsFamilyDocument)
            {
                TaskDialog.Show(UiStrings.aE(), UiStrings.RA());
                return Result.Cancelled;
            }

            // Grouping by Family.Id keeps only the first type of each family, so the combo lists
            // families; FootingBuilder later derives sized types from that one type.
            var symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_StructuralFoundation).Cast<FamilySymbol>()
                .GroupBy(s => s.Family.Id).Select(g => new SymbolItem { Symbol = g.First() })
                .OrderBy(x => x.ToString()).ToList();
            var floorTypes = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>()
                .Where(TypeTools.IsFoundationSlab).OrderBy(f => f.Name).Select(f => new FloorTypeItem { FloorType = f }).ToList();
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).Select(l => new LevelItem { Level = l }).ToList();
            // At least one target is required: a footing family for rectangles or a foundation
            // floor type for other shapes.
            if (symbols.Count == 0 && floorTypes.Count == 0)
            {
                TaskDialog.Show(UiStrings.aE(), UiStrings.WW());
                return Result.Cancelled;
            }

            var dlg = new BetaDialog(UiStrings.aE(), UiStrings.Ww(), UiStrings.hK(), UiStrings.aE(), app.MainWindowHandle);

            dlg.AddSection(UiStrings.Sj());
            var layerPicker = new CadLayerPicker(dlg, uidoc, UiStrings.WX(), UiStrings.Wx(), UiStrings.WY(), UiStrings.us(), UiStrings.Wy());
            // The command stops before any other control is built when there is no CAD source to
            // read curves from.
            if (!layerPicker.HasCad) { TaskDialog.Show(UiStrings.aE(), UiStrings.WZ()); return Result.Cancelled; }

            dlg.AddSection(UiStrings.aE());
            var fCombo = dlg.Combo(UiStrings.Wz(), UiStrings.nj());
            // The preselected family is the first whose name contains acs(), then the first
            // containing acT(); if neither exists, null is passed as the default.
            fCombo.SetItems(symbols.Cast<object>(),
                (symbols.FirstOrDefault(s => s.Symbol.FamilyName.IndexOf(UiStrings.acs(), StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? symbols.FirstOrDefault(s => s.Symbol.FamilyName.IndexOf(UiStrings.acT(), StringComparison.OrdinalIgnoreCase) >= 0))?.ToString());
            var tCombo = dlg.Combo(UiStrings.wA(), UiStrings.BG());
            // A leading string entry sits before the floor types and becomes the default when no
            // foundation floor type exists.
            var fitList = new List<object> { UiStrings.wa() };
            fitList.AddRange(floorTypes);
            tCombo.SetItems(fitList, floorTypes.FirstOrDefault()?.ToString() ?? UiStrings.wa());
            dlg.AddRow(fCombo, tCombo);

            var activeLevel = doc.ActiveView?.GenLevel;
            // The hint argument is passed only when the active view has no level; otherwise that
            // view's level is preselected by name.
            var lvlCombo = dlg.Combo(UiStrings.Pi(), activeLevel != null ? null : UiStrings.nK());
            lvlCombo.SetItems(levels.Cast<object>(), activeLevel?.Name);
            // Thickness is entered in mm and converted to feet after the dialog closes; for
            // example, the default 500 becomes about 1.640 ft.
            var thicknessNum = dlg.Number(UiStrings.sA(), UiStrings.RO(), 500, UiStrings.sa());
            dlg.AddRow(lvlCombo, thicknessNum);
            var top = dlg.AddCheck(UiStrings.wB(), UiStrings.wb(), true);

            dlg.AddSection(UiStrings.RN());
            var minAreaField = dlg.Number(UiStrings.wC(), UiStrings.wc(), 0.02, UiStrings.wD());
            dlg.AddRow(minAreaField);
            var summaryText = dlg.AddHint(UiStrings.Cb());

            // Both variables are captured by RefreshSummary and reassigned on every refresh, so
            // the transaction uses whatever the last refresh produced.
            List<List<List<Curve>>> groupedLoops = new List<List<List<Curve>>>();
            int openLoopCount = 0;
            void RefreshSummary()
            {
                // Picked curves are closed into loops; curves that cannot be closed are only
                // counted, through openLoopCount.
                List<List<Curve>> pieces = Loops.Build(layerPicker.Curves(), out openLoopCount);

                // value is typed in m²; areas are in internal square feet
                double minArea = minAreaField.TryGet(out double areaValue) ? areaValue / 0.09290304 : 0;
                // Only the outer loop g[0] is measured, so holes never reduce a group's area; for
                // example, the default 0.02 m² becomes about 0.215 ft². Unparsable input gives a
                // limit of 0, which keeps every group.
                groupedLoops = Loops.GroupWithHoles(pieces).Where(g => Loops.Area(Loops.Polygon(g[0])) >= minArea).ToList();
                // This is the same test the transaction applies, a hole-free group that passes
                // TryRectangle, so the summary predicts the split between footings and floors.
                int rectangles = groupedLoops.Count(g => g.Count == 1 && Loops.TryRectangle(g[0], out _, out _, out _, out _));
                summaryText.Text = groupedLoops.Count + UiStrings.act() + rectangles + UiStrings.acU() + (groupedLoops.Count - rectangles) + UiStrings.acu()
                              + (openLoopCount > 0 ? UiStrings.bV() + openLoopCount + UiStrings.acV() : UiStrings.Cb());
            }
            Action refreshAction = RefreshSummary;
            void OnTextChanged(object sender, TextChangedEventArgs args) => refreshAction();
            // A change to either the CAD picker or the area text re-runs the summary through the
            // same delegate.
            layerPicker.Changed += refreshAction;
            minAreaField.Box.TextChanged += OnTextChanged;
            refreshAction();

            if (!dlg.ShowModal()) return Result.Cancelled;

            // Recompute once more from the final picker/number state so the
            // transaction cannot be out of date after a late CAD change.
            refreshAction();

            Level targetLevel = lvlCombo.Selected<LevelItem>().Level;
            // For example, 500 mm × FeetPerMm ≈ 1.640 ft, which is the thickness used for both
            // footing types and floors.
            double thick = thicknessNum.Value * FeetPerMm;
            var useTop = top.IsChecked == true;
            // Either value may be null, and a null value switches off that placement path in the
            // loop below.
            var symbol = fCombo.Selected<SymbolItem>()?.Symbol;
            var floorType = tCombo.Selected<FloorTypeItem>()?.FloorType;

            int placed = 0, floors = 0, duplicates = 0, skipped = 0, existing = 0, overlaps = 0;
            var reasons = new List<string>();
            // Any reason added here means the final message is the report form instead of the
            // success toast.
            if (openLoopCount > 0) reasons.Add(openLoopCount + UiStrings.wd());
            using (var t = new Transaction(doc, UiStrings.wE()))
            {
                t.Start();
                // The builder is created inside the transaction because its constructor duplicates
                // a type, places a probe instance and deletes both.
                var builder = symbol != null ? new FootingBuilder(doc, symbol, targetLevel, thick) : null;
                // The thickness-adjusted floor type is created once, on the first floor, and
                // reused for every later floor.
                FloorType matched = null;
                var seen = new HashSet<string>();
                int index = 0;
                // Existing footings on the level are gathered through IsNotExcludedInstance;
                // footings placed during this run are added as well, so later groups are also
                // checked against them.
                var existingSt = new Existing.Points(doc, BuiltInCategory.OST_StructuralFoundation, targetLevel, IsNotExcludedInstance);
                var existingAr = Existing.Areas.Floors(doc, targetLevel, true);
                BetaBusy.Total(groupedLoops.Count);
                foreach (var loops in groupedLoops)
                {
                    BetaBusy.Step();
                    index++;
                    try
                    {
                        // The footing path needs a builder and a group with no holes; every other
                        // group falls through to the floor path, or is counted as skipped when no
                        // floor type was picked.
                        if (builder != null && loops.Count == 1
                            && Loops.TryRectangle(loops[0], out var center, out double wx, out double dy, out double rot))
                        {
                            // The key is the centre and size rounded to whole mm, joined by EI();
                            // for example, a 1500 × 2000 mm footing centred at (1000, 0) mm gives
                            // the numbers 1000, 0, 1500, 2000. Rotation is not part of the key.
                            string key = Math.Round(center.X / FeetPerMm) + UiStrings.EI() + Math.Round(center.Y / FeetPerMm) + UiStrings.EI()
                                         + Math.Round(wx / FeetPerMm) + UiStrings.EI() + Math.Round(dy / FeetPerMm);
                            if (!seen.Add(key)) { duplicates++; continue; }
                            Existing.Box(loops[0], out XYZ origin, out double extentX, out double extentY);
                            // Same counts as existing and Different counts as an overlap; in both
                            // cases nothing is placed. None falls through to placement.
                            switch (existingSt.Match(origin, extentX, extentY))
                            {
                                case Existing.Hit.Same: existing++; continue;
                                case Existing.Hit.Different: overlaps++; continue;
                            }
                            existingSt.Add(origin, extentX, extentY);
                            var fi = builder.PlaceFooting(center, wx, dy, rot);
                            // The instance is placed at the level elevation and then moved
                            // vertically so that its top or its bottom sits on that level.
                            Elevate(doc, fi, targetLevel.Elevation, useTop);
                            placed++;
                        }
                        else if (floorType != null)
                        {
                            // The first loop is the outer boundary and the rest are holes, all
                            // projected to the level elevation.
                            var boundary = loops.Select(loop => Loops.ToCurveLoop(loop, targetLevel.Elevation)).ToList();
                            // Matching is only attempted when floors already exist on the level; a
                            // hit of any kind skips the group as existing.
                            if (existingAr.Count > 0 && existingAr.Match(boundary, TypeTools.Mm(thick), double.NaN) != Existing.Hit.None)
                            { existing++; continue; }
                            if (matched == null) matched = TypeTools.WithThickness(floorType, thick, UiStrings.we());
                            var floor = TypeTools.CreateFloor(doc, boundary, matched, targetLevel, true);
                            // Setting the height offset to the thickness raises the floor's top by
                            // that amount, so its bottom rests on the level instead of its top.
                            if (!useTop) floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(thick);
                            floors++;
                        }
                        else skipped++;
                    }
                    catch (Exception ex) { reasons.Add(UiStrings.wF() + index + UiStrings.dy() + ex.Message); }
                }
                builder?.Complete();
                t.Commit();
            }

            string summary = UiStrings.Jq() + placed + UiStrings.wf() + (floors > 0 ? UiStrings.Jr() + floors + UiStrings.wG() : UiStrings.Cb())
                             + UiStrings.Sr() + targetLevel.Name + UiStrings.ci();
            if (duplicates > 0) summary += UiStrings.wg() + duplicates;
            if (existing + overlaps > 0) summary += UiStrings.wH() + (existing + overlaps) + UiStrings.SU();
            if (skipped > 0) reasons.Add(skipped + UiStrings.wh());

            var kept = new List<string>();
            Existing.Notes(kept, reasons, existing, overlaps, UiStrings.ae(), UiStrings.SR());

            // The success toast appears only when there are no reasons; otherwise the report lists
            // the reasons followed by the kept notes.
            if (reasons.Count == 0)
                BetaToast.Show(app.MainWindowHandle, UiStrings.aE(), summary, BetaToast.Kind.Success, kept.Count > 0 ? kept : null);
            else
                BetaToast.Report(app.MainWindowHandle, UiStrings.aE(), summary, reasons.Concat(kept).ToList(), UiStrings.rk(), null);
            return Result.Succeeded;
        }

        /// <summary>
        /// Only family instances whose family name does not contain ah() count as existing
        /// footings. Any other element is rejected, and a missing symbol is treated as an empty
        /// name, so that instance is kept.
        /// </summary>
        private static bool IsNotExcludedInstance(Element element)
        {
            if (element is FamilyInstance instance)
                return (instance.Symbol?.FamilyName ?? UiStrings.Cb()).IndexOf(UiStrings.ah(), StringComparison.OrdinalIgnoreCase) < 0;
            return false;
        }

        private static void Elevate(Document doc, FamilyInstance fi, double target, bool useTop)
        {
            // Regeneration is needed so that the bounding box reflects the new instance and any
            // sizes just set. For example, with useTop, Max.Z = 1.64 and a target of 0, the
            // footing moves down 1.64 ft; shifts under 1e-6 ft are ignored.
            doc.Regenerate();
            var bb = fi.get_BoundingBox(null);
            if (bb == null) return;
            double delta = target - (useTop ? bb.Max.Z : bb.Min.Z);
            if (Math.Abs(delta) > 1e-6) ElementTransformUtils.MoveElement(doc, fi.Id, new XYZ(0, 0, delta));
        }

        /// <summary>
        /// This wrapper and the two below it supply the combo display text, and the default
        /// selections are matched against that same ToString text.
        /// </summary>
        private class SymbolItem
        {
            public FamilySymbol Symbol;
            public override string ToString() => Symbol.FamilyName;
        }

        private class FloorTypeItem
        {
            public FloorType FloorType;
            public override string ToString() => FloorType.Name;
        }

        private class LevelItem
        {
            public Level Level;
            public override string ToString() => Level.Name;
        }

        /// <summary>
        /// One footing type per distinct size set, each one duplicated from the
        /// picked symbol. A symbol without type-level width/length parameters is
        /// used as picked and each footing gets its size on the instance instead.
        /// </summary>
        private sealed class FootingBuilder
        {
            private readonly Document doc;
            private readonly FamilySymbol pattern;
            private readonly Level level;
            private readonly double thick;
            /// <summary>
            /// When true, the pattern type has both the Ft() and VI() parameters, so sizes are
            /// written into duplicated types; otherwise they are written on each instance.
            /// </summary>
            private readonly bool parametric;
            /// <summary>
            /// Set from the probe in the constructor; if the probe fails, the default of true is
            /// kept.
            /// </summary>
            private readonly bool widthAlongX = true;
            /// <summary>
            /// Holds every type of the picked family and grows as Sized duplicates new types, so
            /// later footings with the same sizes reuse them.
            /// </summary>
            private readonly List<FamilySymbol> pool;

            public FootingBuilder(Document doc, FamilySymbol pattern, Level level, double thick)
            {
                this.doc = doc;
                this.pattern = pattern;
                this.level = level;
                this.thick = thick;
                parametric = pattern.LookupParameter(UiStrings.Ft()) != null && pattern.LookupParameter(UiStrings.VI()) != null;
                pool = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>().Where(s => s.Family.Id == pattern.Family.Id).ToList();

                // Probe once with a non-square footing to learn whether the
                // width runs along X, then delete the probe.
                try
                {
                    // A name suffix taken from the first six characters of a new GUID keeps the
                    // probe from clashing with existing type names.
                    var probe = (FamilySymbol)pattern.Duplicate(UiStrings.Uf() + Guid.NewGuid().ToString(UiStrings.UG()).Substring(0, 6));
                    // Different values, 4 ft for VI() and 2 ft for Ft(), make the orientation
                    // visible: if the X extent of the bounding box is at least the Y extent, VI()
                    // runs along X.
                    Set(probe, UiStrings.VI(), 4);
                    Set(probe, UiStrings.Ft(), 2);
                    TypeTools.Activate(probe);
                    var instance = doc.Create.NewFamilyInstance(new XYZ(0, 0, level.Elevation), probe, level, StructuralType.Footing);
                    if (!parametric) { Set(instance, UiStrings.VI(), 4); Set(instance, UiStrings.Ft(), 2); }
                    doc.Regenerate();
                    var bb = instance.get_BoundingBox(null);
                    if (bb != null) widthAlongX = bb.Max.X - bb.Min.X >= bb.Max.Y - bb.Min.Y;
                    // The instance is deleted before its type, because the type is still in use
                    // while the instance exists.
                    doc.Delete(instance.Id);
                    doc.Delete(probe.Id);
                }
                catch { /* keep the default orientation */ }
            }

            /// <summary>One footing, sized and placed from a rectangular loop.</summary>
            public FamilyInstance PlaceFooting(XYZ center, double wx, double dy, double rot)
            {
                // For example, with wx = 3, dy = 2 and widthAlongX false, width becomes 2 and
                // length becomes 3.
                double width = widthAlongX ? wx : dy, length = widthAlongX ? dy : wx;
                var symbol = parametric ? Sized(width, length) : pattern;
                TypeTools.Activate(symbol);
                var at = new XYZ(center.X, center.Y, level.Elevation);
                var fi = doc.Create.NewFamilyInstance(at, symbol, level, StructuralType.Footing);
                if (!parametric)
                {
                    Set(fi, UiStrings.VI(), width);
                    Set(fi, UiStrings.Ft(), length);
                    Set(fi, UiStrings.Vj(), thick);
                }
                // The rotation turns the footing about a vertical axis through the placement
                // point; near-zero angles skip it.
                if (Math.Abs(rot) > 1e-9) ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(at, at + XYZ.BasisZ), rot);
                return fi;
            }

            public void Complete() { }

            /// <summary>
            /// First reuses any type whose three sizes are all within 0.5 mm. Failing that, it
            /// builds a name from the larger side, the smaller side and the thickness in mm, so
            /// 1500 × 1200 and 1200 × 1500 share a name. A type that already has that name is reset
            /// to the new values rather than duplicated.
            /// </summary>
            private FamilySymbol Sized(double width, double length)
            {
                double tol = 0.5 * FeetPerMm;
                var match = pool.FirstOrDefault(s => Close(s, UiStrings.VI(), width, tol) && Close(s, UiStrings.Ft(), length, tol)
                                                     && Close(s, UiStrings.Vj(), thick, tol));
                if (match != null) return match;

                string name = UiStrings.acS() + TypeTools.Mm(Math.Max(width, length)) + UiStrings.qn()
                              + TypeTools.Mm(Math.Min(width, length)) + UiStrings.qn() + TypeTools.Mm(thick) + UiStrings.hJ();
                var existing = pool.FirstOrDefault(s => s.Name == name);
                var fresh = existing ?? (FamilySymbol)pattern.Duplicate(name);
                Set(fresh, UiStrings.VI(), width);
                Set(fresh, UiStrings.Ft(), length);
                Set(fresh, UiStrings.Vj(), thick);
                if (existing == null) pool.Add(fresh);
                return fresh;
            }

            /// <summary>
            /// A missing or non-double parameter returns false, so a type lacking any of the three
            /// sizes is never reused.
            /// </summary>
            private static bool Close(Element e, string name, double value, double tol)
            {
                Parameter p = e.LookupParameter(name);
                return p != null && p.StorageType == StorageType.Double && Math.Abs(p.AsDouble() - value) < tol;
            }

            /// <summary>
            /// A missing, read-only or non-double parameter is left unchanged without any error.
            /// </summary>
            private static void Set(Element e, string name, double value)
            {
                Parameter p = e.LookupParameter(name);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) p.Set(value);
            }
        }
    }
}
