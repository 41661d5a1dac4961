/*
 * Creates blinding concrete slabs under structural footings and tie beams. Source elements come
 * from one level or from the user's selection. Each element's lowest downward-facing faces become
 * prisms that are extended outward and grouped by the elevation of their top. Existing slab floors
 * at those elevations are absorbed into the groups and deleted. Each group is then split into
 * plan-connected clusters, unioned, cut by overlapping source solids and rebuilt as floors in one
 * transaction. A shared bounding-box cache serves the overlap tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using UiStrings = Localization.UiStrings;

namespace ZensaRen.Commands
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for the command, so every model change below
    /// must sit inside the Transaction opened in ExecuteLicensed.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public class BlindingCommand : LicensedCommand
    {
        const string Stamp = "Blinding";
        /// <summary>
        /// Revit stores lengths in feet and one foot is 304.8 mm, so the 100 mm dialog default
        /// becomes about 0.328 ft.
        /// </summary>
        const double MmToFt = 1.0 / 304.8;
        const string ModeAll = "All on the level";
        const string ModeSel = "Pick footings and tie beams";
        const string SlabPrefix = "PC";

        /// <summary>
        /// The prefix tested here is the same one EnsureFloorType puts at the start of the type
        /// names it builds, so floors this command creates count as existing slab concrete on a
        /// later run.
        /// </summary>
        static bool IsSlabConcrete(Element i) => i is Floor f && TypeName(f).StartsWith(UiStrings.qQ(), StringComparison.OrdinalIgnoreCase);
        static string TypeName(Element i) => i.Document.GetElement(i.GetTypeId())?.Name ?? UiStrings.Cb();
        static bool IsFootingOrTie(Element i)
        {
            // Only structural foundation elements qualify, and floors already typed as slab
            // concrete are excluded so existing blinding never becomes a source.
            if (i?.Category is null || !i.Category.Id.Equals(new ElementId(BuiltInCategory.OST_StructuralFoundation)))
                return false;
            if (IsSlabConcrete(i)) return false;
            if (i is FamilyInstance fi)
            {
                // The family name and type name are joined and tested twice: ah() is matched
                // ignoring case, Sf() is matched case-sensitively, and either match rejects the
                // instance.
                var full = fi.Symbol?.FamilyName + UiStrings.Ej() + fi.Name;
                return full.IndexOf(UiStrings.ah(), StringComparison.OrdinalIgnoreCase) < 0
                    && full.IndexOf(UiStrings.Sf(), StringComparison.Ordinal) < 0;
            }
            // A foundation element that is not a family instance qualifies only when it is a
            // floor.
            return i is Floor;
        }
        static bool IsTieBeam(Element i)
            => i is FamilyInstance fi && fi.Category is not null && fi.Category.Id.Equals(new ElementId(BuiltInCategory.OST_StructuralFraming)) && fi.StructuralType == StructuralType.Beam;

        static ElementId HostLevelId(Element i)
        {
            // The schedule level parameter is preferred, and Element.LevelId is the fallback when
            // that parameter is absent or holds InvalidElementId.
            var p = i.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);
            return p is not null && p.AsElementId() != ElementId.InvalidElementId ? p.AsElementId() : i.LevelId;
        }

        /// <summary>
        /// The two flags work independently, so with both false the result is empty. Footings are
        /// added before tie beams.
        /// </summary>
        static List<Element> OnLevel(Document doc, Level lvl, bool footings, bool ties)
        {
            var all = new List<Element>();
            if (footings)
                all.AddRange(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFoundation).WhereElementIsNotElementType()
                    .Where(i => IsFootingOrTie(i) && HostLevelId(i) == lvl.Id));
            if (ties)
                all.AddRange(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType()
                    .Where(i => IsTieBeam(i) && HostLevelId(i) == lvl.Id));
            return all;
        }

        protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            var app = commandData.Application;
            var uiDoc = app.ActiveUIDocument;
            var doc = uiDoc?.Document;
            // Without an open project document there is nothing to build, so family documents are
            // refused as well.
            if (doc is null || doc.IsFamilyDocument)
            {
                TaskDialog.Show(UiStrings.af(), UiStrings.RA());
                return Result.Cancelled;
            }
            // Levels are sorted by ascending elevation. The group lookup relies on this order:
            // LastOrDefault finds the highest level at or below a height, and levels[0] is the
            // lowest.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).Select(l => new LvlItem { Lvl = l }).ToList();
            // At least one foundation slab type is required because EnsureFloorType duplicates
            // from this list and falls back to its first entry.
            var slabTypes = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().Where(TypeTools.IsFoundationSlab).ToList();
            if (levels.Count == 0 || slabTypes.Count == 0)
            {
                TaskDialog.Show(UiStrings.af(), levels.Count == 0 ? UiStrings.Sv() : UiStrings.SV());
                return Result.Cancelled;
            }

            // Footings and tie beams already selected when the command starts.
            var preSel = uiDoc.Selection.GetElementIds().Select(doc.GetElement).Where(e => new SelFilter().AllowElement(e)).ToList();
            var dlg = new BetaDialog(UiStrings.af(), UiStrings.SW(), UiStrings.hK(), UiStrings.af(), app.MainWindowHandle);
            dlg.AddSection(UiStrings.RJ());
            // When elements were preselected, the scope defaults to Sx() and no hint is shown;
            // otherwise it defaults to SX() with the Lh() hint.
            var scope = dlg.Combo(UiStrings.Sw(), preSel.Count > 0 ? null : UiStrings.Lh());
            scope.SetItems(new object[] { UiStrings.SX(), UiStrings.Sx() }, preSel.Count > 0 ? UiStrings.Sx() : UiStrings.SX());
            // The active view's level is offered as the default level; views without one get the
            // nK() hint instead.
            var refLv = doc.ActiveView?.GenLevel;
            var lv = dlg.Combo(UiStrings.Pi(), refLv is null ? UiStrings.nK() : null);
            lv.SetItems(levels.Cast<object>(), refLv?.Name);
            dlg.AddRow(scope, lv);
            var chkFoot = dlg.AddCheck(UiStrings.SY(), UiStrings.Sy(), true);
            var chkTie = dlg.AddCheck(UiStrings.SZ(), UiStrings.Sz(), true);
            dlg.AddSection(UiStrings.af());
            var thick  = dlg.Number(UiStrings.sA(), UiStrings.RO(), 100, UiStrings.sa());
            var extend = dlg.Number(UiStrings.sB(), UiStrings.RO(), 100, UiStrings.sb());
            dlg.AddRow(thick, extend);
            var result = dlg.AddHint(UiStrings.Cb());

            // refresh rewrites the preview hint. In Sx() mode it reports the preselection count
            // and disables the level box. Otherwise it queries the document through OnLevel on
            // every call, counts footings with IsFootingOrTie and treats the remainder as tie
            // beams, so 3 footings and 2 beams give f=3, tc=2.
            Action refresh = () =>
            {
                // The thickness is shown rounded to whole millimetres, and GF() replaces it while
                // the box holds no readable number.
                var valTxt = UiStrings.qQ() + (thick.TryGet(out var tv) ? Math.Round(tv).ToString() : UiStrings.GF()) + UiStrings.hJ();
                if (scope.SelectedText == UiStrings.Sx())
                {
                    lv.Box.IsEnabled = false;
                    result.Text = (preSel.Count > 0 ? preSel.Count + UiStrings.aCt() + (preSel.Count == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.aCU() : UiStrings.aCT()) + UiStrings.aCu() + valTxt + UiStrings.ci();
                }
                else
                {
                    lv.Box.IsEnabled = true;
                    var selLvl = lv.Selected<LvlItem>()?.Lvl;
                    if (selLvl is null) { result.Text = UiStrings.Cb(); return; }
                    var fp = OnLevel(doc, selLvl, chkFoot.IsChecked == true, chkTie.IsChecked == true);
                    int f = fp.Count(IsFootingOrTie), tc = fp.Count - f;
                    result.Text = f + UiStrings.sh() + (f == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.Jr() + tc + UiStrings.sI() + (tc == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.aCV() + selLvl.Name + UiStrings.aCv() + valTxt + UiStrings.ci();
                }
            };
            scope.Box.SelectionChanged += (_, _) => refresh();
            lv.Box.SelectionChanged += (_, _) => refresh();
            chkFoot.Click += (_, _) => refresh(); chkTie.Click += (_, _) => refresh();
            // Thickness updates the preview only on LostFocus. The trailing refresh() fills the
            // hint once before the dialog opens.
            thick.Box.LostFocus += (_, _) => refresh(); refresh();

            if (!dlg.ShowModal()) return Result.Cancelled;
            // The thickness is rounded and then clamped to at least 10 mm, so an entry of 4.6
            // becomes 5, then 10 mm, which is about 0.0328 ft.
            double thickFt = Math.Max(10, Math.Round(thick.Value)) * MmToFt;    // Slab thickness in feet.
            // A negative extension is treated as 0, which skips the offset step in MakeSlab.
            double extFt   = Math.Max(0, Math.Round(extend.Value)) * MmToFt;     // Blinding extension (offset) in feet.

            bool doFoot = chkFoot.IsChecked == true, doTie = chkTie.IsChecked == true;
            // selLevel can be null in selection mode; it is then skipped in the group level
            // fallback chain.
            Level selLevel = lv.Selected<LvlItem>()?.Lvl;

            List<Element> source;
            if (scope.SelectedText == UiStrings.Sx())
            {
                source = preSel;
                // With no preselection the user picks now, filtered by SelFilter; cancelling the
                // pick ends the command.
                if (source.Count == 0)
                {
                    BetaBusy.Stop();    // Hide the overlay while the user picks.
                    try { source = uiDoc.Selection.PickObjects(ObjectType.Element, new SelFilter(), UiStrings.sC()).Select(doc.GetElement).ToList(); BetaBusy.Resume(); }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
                }
                // The checkboxes also apply to picked elements, so unticking footings drops picked
                // footings even though the pick filter allowed them. && binds tighter than ||.
                source = source.Where(e => doFoot && IsFootingOrTie(e) || doTie && IsTieBeam(e)).ToList();
            }
            else
                source = OnLevel(doc, selLevel, doFoot, doTie);

            // With no source elements a warning toast is shown and nothing is changed.
            if (source.Count == 0)
            {
                BetaToast.Show(app.MainWindowHandle, UiStrings.af(), UiStrings.sc(), BetaToast.Kind.Warning);
                return Result.Cancelled;
            }

            // log gathers per-element and per-cluster failures. allSolids keeps every source solid
            // so the blinding can later be cut around them. noGeometry holds the ids of elements
            // that yielded no solid.
            var log = new List<string>();
            var groups = new List<Group>();
            var allSolids = new List<Solid>();
            var noGeometry = new List<string>();
            // Finds or creates the group at elevation z; its level is the host's, the chosen one, or the highest level at or below z.
            Func<double, Element, Group> group = (z, host) =>
            {
                // Tops within 2 mm (about 0.00656 ft) share a group. For example, faces at 0 ft
                // and 0.005 ft, which are 1.5 mm apart, join one group, and the group keeps the
                // first top it was given.
                var g = groups.FirstOrDefault(x => Math.Abs(x.Top - z) < 2 * MmToFt);
                if (g is null)
                {
                    // The level comes from the host element first, then the dialog's level, then
                    // the highest level at or below z, then the lowest level.
                    var lvl = doc.GetElement(HostLevelId(host)) as Level
                              ?? selLevel
                              ?? levels.Select(l => l.Lvl).LastOrDefault(l => l.ProjectElevation <= z + 1e-6)
                              ?? levels[0].Lvl;
                    g = new Group { Top = z, Lvl = lvl };
                    groups.Add(g);
                }
                return g;
            };

            int nFoot = 0, nTies = 0;
            BetaBusy.Phase(UiStrings.sD(), source.Count, true);
            foreach (var inst in source)
            {
                BetaBusy.Step();
                try
                {
                    // Solids are kept as cutting tools before the empty check, so geometry from
                    // every element still cuts the blinding.
                    var sols = SolidsOf(inst);
                    allSolids.AddRange(sols);
                    if (sols.Count == 0) { noGeometry.Add(inst.Id.ToString()); continue; }
                    // A normal Z below -0.999 selects downward-facing undersides. topZ is the
                    // lowest of them, and only undersides within 2 mm of it receive a slab, so
                    // higher steps are ignored.
                    var faces = sols.SelectMany(s => s.Faces.OfType<PlanarFace>())
                                    .Where(f => f.FaceNormal.Z < -0.999).ToList();
                    if (faces.Count == 0) { log.Add(Name(inst) + UiStrings.sd()); continue; }
                    var topZ = faces.Min(f => f.Origin.Z);
                    foreach (var f in faces.Where(f => Math.Abs(f.Origin.Z - topZ) < 2 * MmToFt))
                    {
                        // Only the largest loop of the face is used, so holes in an underside are
                        // not carried into the prism.
                        var loop = f.GetEdgesAsCurveLoops().OrderByDescending(Area).FirstOrDefault();
                        if (loop is null) continue;
                        var slab = MakeSlab(loop, f.Origin.Z, thickFt, extFt);
                        if (slab != null) group(f.Origin.Z, inst).Solids.Add(slab);
                    }
                    // An element is counted once processing reaches this point, even if none of
                    // its faces produced a slab.
                    if (IsTieBeam(inst)) nTies++; else nFoot++;
                }
                catch (Exception x) { log.Add(Name(inst) + UiStrings.dy() + x.Message); }
            }

            var exclude = new List<ElementId>();
            var reused = new HashSet<Solid>();
            // Existing slab floors whose box top lies within 2 mm of a group top are absorbed when
            // one of their solids touches the group in plan. Absorbed solids join the group, so a
            // later floor can also connect through an earlier absorbed one.
            var existing = new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().Where(IsSlabConcrete).ToList();
            BetaBusy.Phase(UiStrings.sE(), existing.Count, false);
            foreach (var fl in existing)
            {
                BetaBusy.Step();
                var bb = fl.get_BoundingBox(null);
                if (bb is null || !groups.Any(g => Math.Abs(bb.Max.Z - g.Top) < 2 * MmToFt)) continue;
                foreach (var s in SolidsOf(fl))
                {
                    var g = groups.FirstOrDefault(x => Math.Abs(SolidTop(s) - x.Top) < 2 * MmToFt);
                    if (g is null || !AnyBoxOverlap(s, g.Solids)) continue;
                    g.Solids.Add(s);
                    reused.Add(s);
                    // One floor may contribute several solids, so its id is recorded only once.
                    if (!exclude.Contains(fl.Id)) exclude.Add(fl.Id);
                }
            }

            int made = 0;
            double vol = 0;
            bool lost = false;
            // Type setup, deletion of absorbed floors and creation of new floors share one
            // transaction, so a rollback undoes all of them together.
            using (var tx = new Transaction(doc, UiStrings.se()))
            {
                tx.Start();
                var ft = EnsureFloorType(doc, slabTypes, thickFt);
                // Absorbed floors are deleted before the new floors are made; their solids were
                // already gathered into the groups.
                if (exclude.Count > 0) doc.Delete(exclude);
                // Each group is split into plan-connected clusters and every cluster is merged on
                // its own, so separate footings at one elevation produce separate floors.
                var work = groups.SelectMany(g => Cluster(g.Solids).Select(c => Tuple.Create(g, c))).ToList();
                BetaBusy.Phase(UiStrings.sF(), work.Count, false);
                foreach (var piece in work)
                {
                    BetaBusy.Step();
                    var grp = piece.Item1; Solid blind = null;
                    // If a cluster holding an absorbed solid fails, lost is set because that
                    // deleted floor would not be rebuilt; the whole transaction is then rolled
                    // back.
                    try
                    {
                        blind = MergeGroup(piece.Item2);
                        foreach (var s in allSolids)
                        {
                            // Every source solid whose box overlaps the blinding by more than 1 mm
                            // is subtracted. A subtraction that throws is skipped and the uncut
                            // solid is kept.
                            if (!SolidsOverlap(s, blind)) continue;
                            try { blind = BooleanOperationsUtils.ExecuteBooleanOperation(blind, s, BooleanOperationsType.Difference); } catch { }
                        }
                        // Each upward face at the group's top becomes one floor.
                        var bigTop = blind.Faces.OfType<PlanarFace>()
                                         .Where(f => f.FaceNormal.Z > 0.999 && Math.Abs(f.Origin.Z - grp.Top) < 2 * MmToFt).ToList();
                        foreach (var f in bigTop)
                        {
                            var loops = f.GetEdgesAsCurveLoops().OrderByDescending(Area).ToList();
                            // Loops are sorted by area; the largest is taken as the outline and
                            // the rest as openings.
                            if (loops.Count == 0 || Area(loops[0]) < 0.005381955208354861) continue;   // skip slivers (under 500 mm²)
                            // The outline is moved to the level's elevation and then raised or
                            // lowered by the height offset. For example, with the level at 0 ft
                            // and the top at -1.5 ft, the loops shift +1.5 ft to z=0 and the
                            // offset becomes -1.5 ft.
                            var flrLoops = loops.Select(l => Local(l, grp.Lvl.ProjectElevation - grp.Top)).ToList();
                            var flr = TypeTools.CreateFloor(doc, flrLoops, ft, grp.Lvl, true);
                            flr.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(grp.Top - grp.Lvl.ProjectElevation);
                            made++;
                            // Volume is the outline area minus the opening areas, times the
                            // thickness, in cubic feet.
                            vol += (Area(loops[0]) - loops.Skip(1).Sum(Area)) * thickFt;
                        }
                    }
                    catch (Exception x) { log.Add(UiStrings.sf() + Math.Round(grp.Top / MmToFt) + UiStrings.sG() + x.Message); if (piece.Item2.Any(reused.Contains)) lost = true; }
                }
                // The swallower is attached before commit or rollback, and its messages are added
                // to the log afterwards.
                var swallow = WarningSwallower.Attach(tx);
                // After a rollback nothing was made or deleted, so the counters are reset and the
                // exclude list is cleared for the summary.
                if (lost) { tx.RollBack(); made = 0; vol = 0; exclude.Clear(); }
                else tx.Commit();
                foreach (var w in swallow.Messages) log.Add(UiStrings.rl() + w);
            }

            string where = scope.SelectedText == UiStrings.Sx() ? UiStrings.Cb() : UiStrings.Sr() + selLevel.Name;
            // Multiplying by 0.0283168 converts cubic feet to cubic metres, so 10 ft³ is reported
            // as about 0.283 m³.
            string ok = UiStrings.Jq() + made + UiStrings.sg() + (made == 1 ? UiStrings.Cb() : UiStrings.DZ()) + where + UiStrings.sH() + nFoot + UiStrings.sh() + (nFoot == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.Jr() + nTies + UiStrings.sI() + (nTies == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.si() + (vol * 0.0283168).ToString(UiStrings.sJ()) + UiStrings.sj() + (exclude.Count > 0 ? UiStrings.sK() + exclude.Count + UiStrings.sk() + (exclude.Count == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.ci() : UiStrings.Cb());
            var detail = new List<string>();
            // At most ten ids are listed, followed by cO() when there are more.
            if (noGeometry.Count > 0) detail.Add(noGeometry.Count + UiStrings.sL() + string.Join(UiStrings.ct(), noGeometry.Take(10)) + (noGeometry.Count > 10 ? UiStrings.cO() : UiStrings.Cb()) + UiStrings.sl());
            // A plain success toast appears only when nothing was logged; otherwise a report shows
            // the log together with the geometry details.
            if (log.Count == 0) BetaToast.Show(app.MainWindowHandle, UiStrings.af(), ok, BetaToast.Kind.Success, detail.Count > 0 ? detail : null);
            else BetaToast.Report(app.MainWindowHandle, UiStrings.af(), ok, log.Concat(detail).ToList(), UiStrings.rk());
            return Result.Succeeded;
        }

        static string Name(Element i) => (i.Category?.Name ?? UiStrings.sM()) + UiStrings.Ej() + i.Id?.ToString();

        static List<Solid> SolidsOf(Element i)
        {
            var res = new List<Solid>();
            // Fine detail requests the full modelled geometry; references are not needed for
            // reading faces.
            var geo = i.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false });
            if (geo != null) Collect(geo, res);
            return res;
        }

        static void Collect(GeometryElement geo, List<Solid> res)
        {
            foreach (var obj in geo)
            {
                // Solids of 1e-6 ft³ or less are dropped. Nested instances are read recursively
                // through GetInstanceGeometry, which places their geometry at the instance's
                // position in the model.
                if (obj is Solid s && s.Volume > 1e-6) res.Add(s);
                else if (obj is GeometryInstance gi) Collect(gi.GetInstanceGeometry(), res);
            }
        }

        /// <summary>
        /// Each curve is tessellated and its last point dropped because it repeats the next curve's
        /// start. The shoelace formula then gives the plan area, and the absolute value ignores the
        /// loop's direction; a 1 by 1 ft square gives 1 ft².
        /// </summary>
        static double Area(CurveLoop loop)
        {
            var pts = new List<XYZ>();
            foreach (var c in loop) { var tess = c.Tessellate(); for (int i = 0; i < tess.Count - 1; i++) pts.Add(tess[i]); }
            double a = 0;
            for (int i = 0; i < pts.Count; i++) { var p1 = pts[i]; var p2 = pts[(i + 1) % pts.Count]; a += p1.X * p2.Y - p2.X * p1.Y; }
            return Math.Abs(a) / 2.0;
        }

        /// <summary>
        /// When the shift is negligible, the original loop is returned unchanged.
        /// </summary>
        static CurveLoop Local(CurveLoop loop, double dz)
            => Math.Abs(dz) < 1e-9 ? loop : CurveLoop.CreateViaTransform(loop, Transform.CreateTranslation(new XYZ(0, 0, dz)));

        // Builds a slab prism under the face: the loop offset by `ext` in whichever
        // direction gives the larger area, `thick` deep, top flush at z.
        static Solid MakeSlab(CurveLoop loop, double z, double thick, double ext)
        {
            // The loop is moved so it sits thick below z, and extruding it upward by thick puts
            // its top at z. For example, z=-1.0 and thick=0.328 place the loop at -1.328.
            var loc = Local(loop, z - thick - loop.First().GetEndPoint(0).Z);
            // The loop is made counterclockwise about +Z both before and after the offset.
            if (!loc.IsCounterclockwise(XYZ.BasisZ)) loc.Flip();
            if (ext > 1e-9)
            {
                CurveLoop grown = null;
                // Both offset signs are tried and the larger area kept, because which sign grows
                // the loop depends on its orientation. An offset that throws is ignored; if both
                // fail, the unextended loop is used.
                foreach (double d in new[] { ext, -ext })
                    try { var g = CurveLoop.CreateViaOffset(loc, d, XYZ.BasisZ); if (grown is null || Area(g) > Area(grown)) grown = g; } catch { }
                if (grown != null) loc = grown;
                if (!loc.IsCounterclockwise(XYZ.BasisZ)) loc.Flip();
            }
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loc }, XYZ.BasisZ, thick);
        }

        // Groups solids whose bounding boxes meet in plan (within 1 mm) into one connected piece each.
        static List<List<Solid>> Cluster(List<Solid> solids)
        {
            // Clustering uses union-find over all pairs and compares only X and Y. Joining is
            // transitive: if A touches B and B touches C, all three form one cluster even when A
            // and C are apart.
            int n = solids.Count;
            var bb = solids.Select(solid =>
            {
                var b = solid.GetBoundingBox();
                return Tuple.Create(b.Transform.OfPoint(b.Min), b.Transform.OfPoint(b.Max));
            }).ToList();
            var parent = Enumerable.ToArray(Enumerable.Range(0, n));
            Func<int, int> find = null;
            // Path compression repoints each visited entry at its root, which keeps later lookups
            // short.
            find = x => parent[x] == x ? x : (parent[x] = find(parent[x]));
            const double Eps = MmToFt;
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    if (bb[i].Item1.X <= bb[j].Item2.X + Eps && bb[j].Item1.X <= bb[i].Item2.X + Eps
                        && bb[i].Item1.Y <= bb[j].Item2.Y + Eps && bb[j].Item1.Y <= bb[i].Item2.Y + Eps)
                        parent[find(i)] = find(j);
            return Enumerable.Range(0, n).GroupBy(find).Select(r => r.Select(li => solids[li]).ToList()).ToList();
        }

        // Unions connected solids into one — boolean first, nudged copy if it degenerates.
        static Solid MergeGroup(List<Solid> group)
        {
            // Solids are unioned one after another. A failed union is retried with the solid
            // shifted 0.01 mm in X and Y; if the retry also throws, the exception reaches the
            // caller, which fails the whole cluster.
            Solid merged = null;
            foreach (var s in group)
                if (merged is null)
                    merged = SolidUtils.Clone(s);
                else
                {
                    try { merged = BooleanOperationsUtils.ExecuteBooleanOperation(merged, s, BooleanOperationsType.Union); }
                    catch { merged = BooleanOperationsUtils.ExecuteBooleanOperation(merged, Nudge(s), BooleanOperationsType.Union); }
                }
            return merged;
        }

        static Solid Nudge(Solid s) => SolidUtils.CreateTransformed(s, Transform.CreateTranslation(new XYZ(0.01 * MmToFt, 0.01 * MmToFt, 0)));

        // The cut pass tests every candidate against every slab, so bounding boxes are read
        // once per solid. Boxes must overlap by more than 1 mm on every axis to count.
        static Tuple<XYZ, XYZ> BoxOf(Solid x) { var b = x.GetBoundingBox(); return Tuple.Create(b.Transform.OfPoint(b.Min), b.Transform.OfPoint(b.Max)); }
        /// <summary>
        /// The cache is keyed by Solid instance. Each Difference in the cut pass creates a new
        /// blinding solid, so its box is computed again.
        /// </summary>
        static readonly ConditionalWeakTable<Solid, Tuple<XYZ, XYZ>> Boxes = new ConditionalWeakTable<Solid, Tuple<XYZ, XYZ>>();

        static bool SolidsOverlap(Solid i, Solid j)
        {
            var A = Boxes.GetValue(i, BoxOf); var B = Boxes.GetValue(j, BoxOf);
            const double E = MmToFt;
            // The test is strict with a 1 mm margin, so boxes that only touch, or overlap by 0.5
            // mm on some axis, do not count.
            return A.Item1.X < B.Item2.X - E && B.Item1.X < A.Item2.X - E && A.Item1.Y < B.Item2.Y - E && B.Item1.Y < A.Item2.Y - E && A.Item1.Z < B.Item2.Z - E && B.Item1.Z < A.Item2.Z - E;
        }

        /// <summary>
        /// A solid's top is taken from the maximum Z of its cached box.
        /// </summary>
        static double SolidTop(Solid x) => Boxes.GetValue(x, BoxOf).Item2.Z;

        static bool AnyBoxOverlap(Solid s, List<Solid> cuts)
        {
            var b = Boxes.GetValue(s, BoxOf);
            // Eps is 0.0001 ft, about 0.03 mm, so boxes that merely touch in plan count. Z is not
            // compared here because the caller has already matched the tops.
            const double Eps = 0.0001;
            return cuts.Any(x =>
            {
                var box = Boxes.GetValue(x, BoxOf);
                return b.Item1.X <= box.Item2.X + Eps && box.Item1.X <= b.Item2.X + Eps
                    && b.Item1.Y <= box.Item2.Y + Eps && box.Item1.Y <= b.Item2.Y + Eps;
            });
        }

        // Finds the floor type named after the thickness or duplicates one, then sets its thickness.
        static FloorType EnsureFloorType(Document doc, List<FloorType> existing, double thickFt)
        {
            // The type name is built from qQ(), TypeTools.Mm(thickFt) and hJ().
            string name = UiStrings.qQ() + TypeTools.Mm(thickFt) + UiStrings.hJ();
            var hit = existing.FirstOrDefault(t => t.Name == name);
            // When no type has that exact name, the first type whose name contains aCs() (ignoring
            // case) is duplicated, or failing that the first listed type.
            if (hit is null) hit = (FloorType)(existing.FirstOrDefault(t => t.Name.IndexOf(UiStrings.aCs(), StringComparison.OrdinalIgnoreCase) >= 0) ?? existing[0]).Duplicate(name);
            // The thickness is rewritten only when it differs from the requested value by more
            // than 1e-6 ft.
            if (Math.Abs(TypeTools.Thickness(hit) - thickFt) > 1e-6) TypeTools.SetSlabThickness(hit, thickFt);
            return hit;
        }

        class LvlItem
        {
            public Level Lvl;
            /// <summary>
            /// The combo box shows the level's name through this override.
            /// </summary>
            public override string ToString() => Lvl.Name;
        }

        class SelFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) => IsFootingOrTie(e) || IsTieBeam(e);
            /// <summary>
            /// References are refused, so only whole elements can be picked.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        // An elevation group: its elevation, the level it builds on, its solids.
        class Group
        {
            /// <summary>
            /// Top keeps the elevation of the face that created the group; later faces within 2 mm
            /// join the group without changing it.
            /// </summary>
            public double Top;
            public Level Lvl;
            public List<Solid> Solids = new List<Solid>();
        }
    }
}
