/*
 * Turns curves on a chosen CAD layer into column footprints and places structural column instances
 * between two levels, all inside one transaction. Rectangles come from closed loops and circles
 * from arcs grouped by centre and radius. ExecuteLicensed builds the dialog and wires a rescan
 * closure to CAD, family and level changes so the hint stays current, then reads the CAD once more
 * after the dialog closes. For each footprint it skips occupied spots, reuses or duplicates a type
 * whose size parameters match, rotates rectangles where needed, and gathers failures into a
 * closing report. The duplicates field is written by ReadCad and read afterwards by the hint and
 * the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;

namespace ZensaRen.Commands;

// Shared engine for the rectangular and the round columns-from-CAD commands: one dialog, one
// CAD read, one placement loop. Rectangles come from closed loops on the chosen layer, round
// columns from full circles (arc lengths summed per centre).
public abstract class ColumnsFromCadCommand : LicensedCommand
{
    // Size parameters by intent; the first writable length parameter found on the family wins.
    static readonly string[] WidthParams =
    {
        "Width", "Foundation Width", "b", "B", "Footing Width",
    };
    static readonly string[] LengthParams =
    {
        "Length", "Foundation Length", "h", "H", "Depth",
    };
    /// <summary>
    /// "Width" comes first here, so a round family that exposes a writable Width gets the diameter
    /// written there rather than into Diameter.
    /// </summary>
    static readonly string[] DiameterParams =
    {
        "Width", "Diameter", "Depth", "D", "d",
    };

    /// <summary>
    /// One millimetre in feet, Revit's internal length unit; dividing by it gives millimetres, and
    /// Math.Round(x / Mm) * Mm snaps a length to whole millimetres, e.g. 0.98431 ft → 300.02 mm →
    /// 300 → 0.98425 ft.
    /// </summary>
    const double Mm = 0.0032808398950131233;
    /// <summary>
    /// Only ReadCad resets and fills this; ReadCadRound leaves it alone, so on a round command it
    /// stays 0 and every reader also checks !Round.
    /// </summary>
    int duplicates;
    protected abstract bool Round { get; }

    /// <summary>
    /// Case-insensitive substring test against each listed fragment, so any family name containing
    /// one of them counts as round.
    /// </summary>
    static bool IsRound(string name)
        => new[] { "Geneic_Round_footing", "דיר מעגלי", "Geneic_Round", "F1 Beam footing Round" }.Any(n => name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);

    List<ColumnPlacement> ReadCad(List<Curve> cad, out int skipped)
    {
        // skipped starts with whatever Loops.Build reports and then grows by the curve count of
        // every loop that is not a rectangle.
        var loops = Loops.Build(cad, out skipped);
        duplicates = 0;
        var found = new List<ColumnPlacement>();
        foreach (var loop in loops)
        {
            if (!Loops.TryRectangle(loop, out var centre, out var a, out var b, out var angle)) { skipped += loop.Count; continue; }
            // Both sides are snapped to whole millimetres so near-equal drawn sizes share one type
            // later.
            found.Add(new ColumnPlacement { Location = centre, Width = Math.Round(a / Mm) * Mm, Depth = Math.Round(b / Mm) * Mm, Rotation = angle });
        }

        // Double-drawn outlines on the same centre: keep the largest, count the rest.
        var kept = new List<ColumnPlacement>();
        // Largest area first, so of two outlines whose centres lie within 5 mm (e.g. 400×400 and
        // 398×398), the 400 one is kept and the other only raises duplicates.
        foreach (var f in found.OrderByDescending(x => x.Width * x.Depth))
        {
            if (kept.Any(k => k.Location.DistanceTo(f.Location) < 5 * Mm)) duplicates++;
            else kept.Add(f);
        }
        return kept;
    }

    // Round column = circular ARC, not a drawn polygon. Sum stroke per centre (circle in two
    // half-arcs). Diameter snaps to whole millimetres.
    static List<ColumnPlacement> ReadCadRound(List<Curve> cad, out int skipped)
    {
        // Every curve that is not an arc, lines included, counts as one skipped piece.
        skipped = 0;
        var groups = new List<KeyValuePair<Arc, double>>();
        foreach (var c in cad)
        {
            if (c is not Arc arc) { skipped++; continue; }
            // An unbound arc is a full circle, so its stroke is the whole circumference.
            double stroke = arc.IsBound ? arc.Length : 2 * Math.PI * arc.Radius;
            // Arcs join a group when their plan centres (via Loops.Flat) and radii each agree
            // within 1 mm; the group keeps its first arc and sums the strokes.
            int i = groups.FindIndex(g => Loops.Flat(g.Key.Center).DistanceTo(Loops.Flat(arc.Center)) < Mm
                                       && Math.Abs(g.Key.Radius - arc.Radius) < Mm);
            if (i < 0) groups.Add(new KeyValuePair<Arc, double>(arc, stroke));
            else groups[i] = new KeyValuePair<Arc, double>(groups[i].Key, groups[i].Value + stroke);
        }

        var found = new List<ColumnPlacement>();
        foreach (var g in groups)
        {
            // A group needs at least 98% of a full circumference; with r = 0.5 ft the bar is 3.079
            // ft, so a lone half-arc (1.571 ft) is dropped and counted as one skip.
            if (g.Value < 2 * Math.PI * g.Key.Radius * 0.98) { skipped++; continue; }
            double d = Math.Round((2 * g.Key.Radius) / Mm) * Mm;
            // Round placements keep Rotation at 0, since a circle needs no turning.
            found.Add(new ColumnPlacement { Location = Loops.Flat(g.Key.Center), Width = d, Depth = d });
        }
        return found;
    }

    // Places a throwaway copy with the first parameter at 2 and the second at 4 and reports
    // whether the first one sizes the family along its X axis.
    static bool CompatTypeMatches(Document doc, FamilySymbol candidate, string wantWidth, string wantDepth, Level lv)
    {
        // With no parameter names to test, X alignment is assumed.
        if (wantWidth is null || wantDepth is null) return true;
        try
        {
            // The random suffix keeps the probe type name from colliding with an existing type.
            var probe = (FamilySymbol)candidate.Duplicate($"—bb-TYPE-PROBE-{Guid.NewGuid().ToString("N").Substring(0, 6)}");
            Set(probe, wantWidth, 2.0);
            Set(probe, wantDepth, 4.0);
            TypeTools.Activate(probe);
            var probeInst = doc.Create.NewFamilyInstance(new XYZ(0, 0, lv.Elevation), probe, lv, StructuralType.Column);
            doc.Regenerate();
            var bb = probeInst.get_BoundingBox(null);
            // With the first parameter at 2 and the second at 4, a narrower X extent means the
            // first one drives X; a missing bounding box also gives true.
            bool wideInPlan = bb == null || (bb.Max.X - bb.Min.X) < (bb.Max.Y - bb.Min.Y);
            // Both probe instance and probe type are deleted so nothing of the test remains; any
            // exception falls back to true.
            doc.Delete(probeInst.Id);
            doc.Delete(probe.Id);
            return wideInPlan;
        }
        catch { return true; }
    }

    // Duplicate for a missing column size; a taken name gets a counting suffix.
    static FamilySymbol DuplicateUnused(FamilySymbol baseSym, List<FamilySymbol> pool, string newName)
    {
        string candidate = newName;
        int n = 2;
        while (pool.Any(p => p.Name == candidate)) candidate = $"{newName}_{n++}";
        var dup = (FamilySymbol)baseSym.Duplicate(candidate);
        // Adding the new type to the pool lets later footprints of the same size find it through
        // Has instead of duplicating again.
        pool.Add(dup);
        return dup;
    }

    static string FindExisting(FamilySymbol s, string[] cands)
        => cands.FirstOrDefault(c => { var p = s.LookupParameter(c); return p != null && !p.IsReadOnly && p.StorageType == StorageType.Double; });

    static bool Has(Element e, string name, double value)
    {
        var p = name is null ? null : e.LookupParameter(name);
        // Matches within half a millimetre; a null name or a missing or non-double parameter gives
        // false.
        return p is not null && p.StorageType == StorageType.Double && Math.Abs(p.AsDouble() - value) < Mm / 2;
    }

    /// <summary>
    /// A missing parameter reads as 0.
    /// </summary>
    static double Num(Element e, string name) => e.LookupParameter(name)?.AsDouble() ?? 0;

    static void Set(Element e, string name, double value)
    {
        var p = name is null ? null : e.LookupParameter(name);
        // Missing, read-only or non-double parameters are left untouched without an error.
        if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) p.Set(value);
    }

    class SymbolChoice
    {
        public FamilySymbol Symbol;
        /// <summary>
        /// ToString feeds the combo display, and SetItems picks its preselection by that same text.
        /// </summary>
        public override string ToString() => Symbol.FamilyName;
    }

    class LevelChoice
    {
        public Level Level;
        public override string ToString() => Level.Name;
    }

    class ColumnPlacement
    {
        /// <summary>
        /// Location and sizes are in feet; Rotation is in radians, as used by Math.Cos and
        /// RotateElement below.
        /// </summary>
        public XYZ Location;
        public double Width;
        public double Depth;
        public double Rotation;
    }

    protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        string title = Round ? Text.t("Footings from CAD") : Text.t("Columns from CAD");
        var uiApp = commandData.Application;
        var uidoc = uiApp.ActiveUIDocument;
        var doc = uidoc?.Document;
        if (doc is null || doc.IsFamilyDocument) { TaskDialog.Show(title, Text.t("Open a project file first")); return Result.Cancelled; }

        // One entry per family, represented by its first type, sorted by family name.
        var symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_StructuralColumns).Cast<FamilySymbol>()
            .GroupBy(s => s.Family.Id).Select(g => new SymbolChoice { Symbol = g.First() })
            .OrderBy(o => o.Symbol.FamilyName).ToList();
        if (symbols.Count == 0) { TaskDialog.Show(title, Text.t("This project has no foundation family")); return Result.Cancelled; }

        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation).Select(l => new LevelChoice { Level = l }).ToList();
        if (levels.Count < 2) { TaskDialog.Show(title, Text.t("Two levels at continuous heights are needed to bound the column")); return Result.Cancelled; }

        var dlg = new BetaDialog(title, Round ? Text.t("One round footing per CAD circle") : Text.t("One footing per wall, under the slab side of the wall"),
            Text.t("Create"), Round ? Text.t("Create round footings") : Text.t("Create footings"), uiApp.MainWindowHandle);
        dlg.AddSection(Text.t("Read"));
        var cad = new CadLayerPicker(dlg, uidoc, Text.t("Type the layer name and click Scan"),
            new[] { Text.t("Geneic_Rectangular_footing"), Text.t("קורה"), "Geneic_Rectangular", "F1_Beam_footing_Rectangular" });
        if (!cad.HasCad) { TaskDialog.Show(title, Text.t("This project has no DWG/DXF file linked or imported")); return Result.Cancelled; }

        dlg.AddSection(Text.t("Sections and levels"));
        var fs = dlg.Combo(Text.t("Family"), Text.t("Column family to place"));
        // Preselect the first family whose name carries the expected fragment.
        string generFrag = Round ? Text.t("Geneic_Round_footing") : Text.t("Geneic_Rectangular_footing");
        fs.SetItems(symbols.Cast<object>(), symbols.FirstOrDefault(o => o.Symbol.FamilyName.IndexOf(generFrag, StringComparison.OrdinalIgnoreCase) >= 0)?.ToString());
        dlg.AddRow(fs);

        var viewLevel = doc.ActiveView?.GenLevel;
        // Math.Max turns a not-found index of -1 into 0, the lowest level.
        int viewIdx = viewLevel != null ? Math.Max(0, levels.FindIndex(l => l.Level.Id == viewLevel.Id)) : 0;
        var baseLv = dlg.Combo(Text.t("Base level"), viewLevel != null ? null : Text.t(" — from the current view — "));
        baseLv.SetItems(levels.Cast<object>(), levels[viewIdx].ToString());
        var baseOff = dlg.Number(Text.t("Base offset (mm)"), Text.t("mm"), 0, Text.t("Above the base level"));
        dlg.AddRow(baseLv, baseOff);

        var topLv = dlg.Combo(Text.t("Top level"), viewLevel != null ? null : Text.t(" — from the size field below — "));
        // Top defaults to the level above the base; when the base is already the highest, both
        // combos show the same level and the rescan hint warns.
        topLv.SetItems(levels.Cast<object>(), levels[Math.Min(viewIdx + 1, levels.Count - 1)].ToString());
        var topOff = dlg.Number(Text.t("Top offset (mm)"), Text.t("mm"), 0, Text.t("Floors lower, measured from the top level"));
        dlg.AddRow(topLv, topOff);

        var helpText = dlg.AddHint(Text.t(""));

        var found = new List<ColumnPlacement>();
        int skipped = 0;
        // The closure reassigns the captured found and skipped, so code after ShowModal sees the
        // latest read.
        Action rescan = () =>
        {
            found = Round ? ReadCadRound(cad.Curves(), out skipped) : ReadCad(cad.Curves(), out skipped);
            helpText.Text = $"{found.Count}{(Round ? Text.t(" round footings") : Text.t(" footings"))}{Text.t(" — click Create to place them; the wall is matched by location, nothing happens to it before creating")}" +
                (skipped > 0 ? $"{Text.t(" · ")}{skipped}{Text.t(" pieces skipped (round footing pass)")}" : Text.t("")) +
                (!Round && duplicates > 0 ? $"{Text.t("  · ")}{duplicates}{Text.t(" double")}" : Text.t("")) +
                (Round && (fs.Selected<SymbolChoice>() is { } rf && !IsRound(rf.Symbol.FamilyName)) ? Text.t(" — choose a round (Geneic_Round_footing) family") : Text.t(""));
            var base_ = baseLv.Selected<LevelChoice>();
            var topLv_ = topLv.Selected<LevelChoice>();
            // This is only a hint; the blocking check, offsets included, comes after the dialog
            // closes.
            if (base_ != null && topLv_ != null && topLv_.Level.Elevation <= base_.Level.Elevation) helpText.Text += Text.t(" — Top level must be above the base level");
        };
        cad.Changed += rescan;
        fs.Box.SelectionChanged += (_, _) => rescan();
        baseLv.Box.SelectionChanged += (_, _) => rescan();
        topLv.Box.SelectionChanged += (_, _) => rescan();
        // Runs once so the hint is filled before the dialog opens.
        rescan();
        if (!dlg.ShowModal()) return Result.Cancelled;
        var levelA = baseLv.Selected<LevelChoice>().Level;
        var levelB = topLv.Selected<LevelChoice>().Level;
        double offA = baseOff.Value * Mm, offB = topOff.Value * Mm;
        // Offsets count here, e.g. base L1 + 3000 mm against top L2 at 2800 mm with offset 0 is
        // refused.
        if (levelB.Elevation + offB <= levelA.Elevation + offA) { TaskDialog.Show(title, Text.t("Top level must be above the base level, with its offset applied")); return Result.Cancelled; }
        rescan();   // once more, after any changes the user made since opening
        if (found.Count == 0)
        {
            BetaToast.Show(uiApp.MainWindowHandle, title, Text.t("No ") + (Round ? Text.t("round") : Text.t("rectangular")) + Text.t(" loop found on layer ") + cad.SelectedLayer + Text.t(" — picked an empty layer?"), BetaToast.Kind.Warning);
            return Result.Cancelled;
        }

        int ok = 0, inserted = 0, same = 0, different = 0;
        var hidden = new List<string>();
        // For rectangular runs, outlines merged by ReadCad are listed in the report.
        if (!Round && duplicates > 0) hidden.Add($"{duplicates}{Text.t(" corner bend")}");
        var chosen = fs.Selected<SymbolChoice>().Symbol;
        if (Round && !IsRound(chosen.FamilyName))
            hidden.Add($"{Text.t("family ")}{chosen.FamilyName}{Text.t(" has no sized parameter")}");
        using (var t = new Transaction(doc, Text.t("BIM tools: ") + title))
        {
            t.Start();
            // The pool holds every type of the chosen family; new duplicates are added to it as
            // the loop goes.
            var pool = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Where(s => s.Family.Id == chosen.Family.Id).ToList();
            string pA = FindExisting(chosen, Round ? DiameterParams : WidthParams);
            string pB = Round ? null
                              : FindExisting(chosen, LengthParams);
            if (pA == null || (!Round && pB == null))
            {
                // Rolled back before returning so the transaction is not left open.
                t.RollBack();
                TaskDialog.Show(title, Text.t("family ") + chosen.FamilyName + Text.t(" has no writable ") + (Round ? Text.t("diameter") : Text.t("width and length")) + Text.t(" parameter"));
                return Result.Cancelled;
            }
            // True when the first size parameter runs along the family's X axis.
            bool primaryAlongX = Round || CompatTypeMatches(doc, chosen, pA, pB, levelA);
            var dups = new ZensaRen.Infrastructure.Existing.Points(doc, BuiltInCategory.OST_StructuralColumns, levelA, null);
            BetaBusy.Total(found.Count);
            foreach (var f in found)
            {
                BetaBusy.Step();
                // Plan extents of a rotated rectangle, e.g. 0.6 × 0.3 at 30°: long = 0.6·0.866 +
                // 0.3·0.5 = 0.670, short = 0.6·0.5 + 0.3·0.866 = 0.560.
                double dA = Math.Abs(Math.Cos(f.Rotation)), dB = Math.Abs(Math.Sin(f.Rotation));
                double longExt = Round ? f.Width : f.Width * dA + f.Depth * dB;
                double shortExt = Round ? f.Width : f.Width * dB + f.Depth * dA;
                var dup = dups.Match(f.Location, Math.Max(longExt, shortExt), Math.Min(longExt, shortExt));
                if (dup == ZensaRen.Infrastructure.Existing.Hit.Same) { same++; continue; }
                if (dup == ZensaRen.Infrastructure.Existing.Hit.Different) { different++; continue; }
                // The footprint is recorded before placement, so it stays recorded even if
                // placement then throws.
                dups.Add(f.Location, Math.Max(longExt, shortExt), Math.Min(longExt, shortExt));
                try
                {
                    FamilySymbol use;
                    double angle = f.Rotation;
                    if (Round)
                    {
                        use = pool.FirstOrDefault(s => Has(s, pA, f.Width));
                        if (use == null)
                        {
                            use = DuplicateUnused(chosen, pool, Text.t("Round ") + TypeTools.Mm(f.Width) + Text.t(" mm"));
                            Set(use, pA, f.Width); inserted++;
                        }
                    }
                    else
                    {
                        // A type with pA = Depth and pB = Width is tried first, then the swapped
                        // pairing, so one type serves both orientations.
                        use = pool.FirstOrDefault(s => Has(s, pA, f.Depth) && Has(s, pB, f.Width))
                              ?? pool.FirstOrDefault(s => Has(s, pA, f.Width) && Has(s, pB, f.Depth));
                        if (use == null)
                        {
                            use = DuplicateUnused(chosen, pool,
                                Text.t("Rectangular ") + TypeTools.Mm(f.Depth) + Text.t(" × ")
                                + TypeTools.Mm(f.Width) + Text.t(" mm"));
                            Set(use, pA, f.Depth);
                            Set(use, pB, f.Width); inserted++;
                        }
                        // If the parameter running along X does not hold the footprint Width, the
                        // instance turns a quarter turn; e.g. pA = 300 along X while Width is 600
                        // adds π/2.
                        if (Math.Abs((primaryAlongX ? Num(use, pA) : Num(use, pB)) - f.Width) > Mm / 2) angle += Math.PI / 2;
                    }

                    TypeTools.Activate(use);
                    var pt = new XYZ(f.Location.X, f.Location.Y, levelA.Elevation);
                    var fi = doc.Create.NewFamilyInstance(pt, use, levelA, StructuralType.Column);
                    // Each level parameter is set only when the instance exposes it.
                    fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(levelB.Id);
                    fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(offA);
                    fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(offB);
                    // Round columns and near-zero angles are not rotated.
                    if (!Round && Math.Abs(angle) > 1e-9)
                        ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(pt, pt + XYZ.BasisZ), angle);
                    ok++;
                }
                catch (Exception ex)
                {
                    // Feet become metres (×0.3048) with two decimals; the prefix must match the
                    // StartsWith test at the end, which picks the failure footer.
                    hidden.Add($"{Text.t("Type refused at {")}{(f.Location.X * 0.3048):0.##}{Text.t(",")}{(f.Location.Y * 0.3048):0.##}{Text.t("} — ")}{ex.Message}");
                }
            }
            // A failed footprint only adds a report line, so every successful placement is
            // committed together.
            t.Commit();
        }
        var rows = new List<string>();
        ZensaRen.Infrastructure.Existing.Notes(rows, hidden, same, different, Text.t("footing"), Text.t("footings"));
        string head = Text.t("Made ") + ok + Text.t(" of footing") + levelA.Name + " — " + levelB.Name + Text.t("") + (same + different > 0 ? Text.t(" · ") + (same + different) + Text.t(" already there") : Text.t("")) + (inserted > 0 ? $"{Text.t(" · types created: ")}{inserted}" : Text.t(""));
        // With nothing in hidden a plain success toast is shown; otherwise a report lists hidden
        // items before the notes rows.
        if (hidden.Count == 0)
            BetaToast.Show(uiApp.MainWindowHandle, title, head, BetaToast.Kind.Success, rows.Count > 0 ? rows : null);
        else
            BetaToast.Report(uiApp.MainWindowHandle, title, head, hidden.Concat(rows).ToList(), hidden.Any(h => h.StartsWith(Text.t("Type refused at {"))) ? Text.t("some columns could not be placed — see the list above") : Text.t("not every width matches an existing type — the built footings sit at the lengths you asked for, but you may want to set them to real widths later"));
        return Result.Succeeded;
    }
}
