/*
 * Runs a Revit command that pulls the model elements of a 3D view apart level by level, and can
 * also undo that. A modal dialog collects the view, the levels, X/Y/Z step values, a unit choice
 * and four options, and remembers the view and level choice in Prefs. In one transaction the
 * command clears earlier displacements, hides categories and unleveled elements, and groups
 * elements by level key. It then creates one DisplacementElement per target level. The footer
 * button takes a separate path that only runs Restore, which removes displacements and unhides
 * what explode hid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Ui;

namespace ZensaRen.Commands
{
    /// <summary>
    /// Explode View: for a chosen 3D view, moves the model elements of the selected levels
    /// apart with displacement elements, one displacement per target level.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ExplodeViewCommand : LicensedCommand
    {
        /// <summary>
        /// Unit choices for the offset fields, each mapped to a factor that multiplies the entered
        /// steps. A factor of 0.0 does not scale anything: it selects the elevation-proportional
        /// branch in the offset calculation.
        /// </summary>
        private static readonly KeyValuePair<string, double>[] Units = new[]
        {
            new KeyValuePair<string, double>(Localization.UiStrings.vh(), 3.280839895013123),
            new KeyValuePair<string, double>(Localization.UiStrings.vI(), 0.0032808398950131233),
            new KeyValuePair<string, double>(Localization.UiStrings.vi(), 1.0),
            new KeyValuePair<string, double>(Localization.UiStrings.vJ(), 0.0)
        };

        /// <summary>
        /// Category names that are always hidden before exploding. Categories parses them as
        /// BuiltInCategory names, and any name that does not parse is ignored.
        /// </summary>
        private static readonly string[] HiddenCategories = new[]
        {
            Localization.UiStrings.vj(), Localization.UiStrings.vK(), Localization.UiStrings.vk(),
            Localization.UiStrings.vL(), Localization.UiStrings.vl(), Localization.UiStrings.vM(),
            Localization.UiStrings.vm(), Localization.UiStrings.vN(), Localization.UiStrings.vn()
        };

        /// <summary>
        /// Category names that are hidden only when the matching dialog option is checked. Restore
        /// unhides them in every case.
        /// </summary>
        private static readonly string[] OptionalCategories = new[]
        {
            Localization.UiStrings.vO(), Localization.UiStrings.vo(), Localization.UiStrings.vP(),
            Localization.UiStrings.vp(), Localization.UiStrings.vQ(), Localization.UiStrings.vq(),
            Localization.UiStrings.vR(), Localization.UiStrings.vr(), Localization.UiStrings.vS(),
            Localization.UiStrings.vs(), Localization.UiStrings.vT(), Localization.UiStrings.vt(),
            Localization.UiStrings.vU(), Localization.UiStrings.vu(), Localization.UiStrings.vV(),
            Localization.UiStrings.vv(), Localization.UiStrings.vW(), Localization.UiStrings.vw(),
            Localization.UiStrings.vX(), Localization.UiStrings.vx()
        };

        /// <summary>
        /// Category names that are hidden only when the extra-hide option is checked.
        /// </summary>
        private static readonly string[] ExtraCategories = new[] { Localization.UiStrings.vY() };

        /// <summary>
        /// BuiltInParameter names that GetLevelKey tries in order when an element has no usable
        /// LevelId. The first one holding a valid ElementId wins.
        /// </summary>
        private static readonly string[] LevelParameters = new[]
        {
            Localization.UiStrings.vy(), Localization.UiStrings.vZ(), Localization.UiStrings.vz(),
            Localization.UiStrings.WA(), Localization.UiStrings.Wa()
        };

        /// <summary>
        /// Wraps a view for the combo box; ToString supplies the text that is displayed and matched
        /// when the item is preselected.
        /// </summary>
        private class ViewItem
        {
            public View3D View;

            public override string ToString()
            {
                return View.Name;
            }
        }

        /// <summary>
        /// Validates the document, runs the dialog, saves preferences, and then either restores the
        /// view or explodes it. After a change that is not rolled back, it activates the view and
        /// reports counts in a toast.
        /// </summary>
        protected override Result ExecuteLicensed(ExternalCommandData commandData,
            ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document doc = uiDoc?.Document;
            // A family document or no open document ends the command with a message and no
            // changes.
            if (doc == null || doc.IsFamilyDocument)
            {
                TaskDialog.Show(Localization.UiStrings.Bt(), Localization.UiStrings.RA());
                return Result.Cancelled;
            }

            // Only non-template, non-perspective 3D views are offered, sorted by name.
            List<ViewItem> views = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .Where(v => !v.IsTemplate && !v.IsPerspective).OrderBy(v => v.Name)
                .Select(v => new ViewItem { View = v }).ToList();
            // Levels are sorted by ascending elevation. The assignment loop depends on this order,
            // and so does `bottom = levels[0]`.
            List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).ToList();
            if (views.Count == 0 || levels.Count == 0)
            {
                TaskDialog.Show(Localization.UiStrings.Bt(), views.Count == 0 ? Localization.UiStrings.VN() : Localization.UiStrings.Vm());
                return Result.Cancelled;
            }

            BetaDialog dialog = new BetaDialog(Localization.UiStrings.Bt(), Localization.UiStrings.Vn(), Localization.UiStrings.VO(), Localization.UiStrings.BT(), uiApp.MainWindowHandle);

            dialog.AddSection(Localization.UiStrings.Vo());
            ComboField viewField = dialog.Combo(Localization.UiStrings.VP(), null);
            View3D activeView = doc.ActiveView as View3D;
            // The active view is preselected when it is an orthographic 3D view; otherwise the
            // view name saved by the last run is used.
            viewField.SetItems(views.Cast<object>(), activeView != null && !activeView.IsPerspective ? activeView.Name
                : Prefs.Get(Localization.UiStrings.BT(), Localization.UiStrings.gH(), null));
            dialog.AddRow(viewField);
            string storedLevels = Prefs.Get(Localization.UiStrings.BT(), Localization.UiStrings.G(), null);
            // A null stored value means nothing was saved yet, so every level starts checked.
            HashSet<string> storedSelection = storedLevels == null ? null : new HashSet<string>(storedLevels.Split(Localization.UiStrings.EI()));
            ChecklistField levelList = dialog.Checklist(Localization.UiStrings.Vp(), 170);
            // Levels are listed highest first. Each entry shows its elevation multiplied by 0.3048
            // and rounded to two decimals.
            foreach (Level l in levels.AsEnumerable().Reverse()) levelList.Add(l.Name, l,
                Localization.UiStrings.VQ() + Math.Round(l.Elevation * 0.3048, 2) + Localization.UiStrings.uA(),
                storedSelection == null || storedSelection.Contains(l.Name), true);
            levelList.RequireOne(Localization.UiStrings.Vq());
            dialog.AddRow(levelList);

            dialog.AddSection(Localization.UiStrings.VR());
            NumberField offsetX = dialog.Number(Localization.UiStrings.Vr(), null, 0, Localization.UiStrings.qn());
            NumberField offsetY = dialog.Number(Localization.UiStrings.VS(), null, 0, Localization.UiStrings.Vs());
            NumberField offsetZ = dialog.Number(Localization.UiStrings.tl(), null, 9, Localization.UiStrings.VT());
            dialog.AddRow(offsetX, offsetY, offsetZ);
            ComboField unitField = dialog.Combo(Localization.UiStrings.Vt(), Localization.UiStrings.Gn());
            unitField.SetItems(Units.Select(u => (object)u.Key), Units[0].Key);
            dialog.AddRow(unitField);

            dialog.AddSection(Localization.UiStrings.RN());
            CheckBox fillLevels = dialog.AddCheck(Localization.UiStrings.VU(), Localization.UiStrings.Vu(), true);
            CheckBox hideExtra = dialog.AddCheck(Localization.UiStrings.VV(), Localization.UiStrings.Vv(), true);
            CheckBox hideUnleveled = dialog.AddCheck(Localization.UiStrings.VW(), Localization.UiStrings.Vw(), true);
            CheckBox hideOptional = dialog.AddCheck(Localization.UiStrings.VX(), Localization.UiStrings.Vx(), true);
            dialog.AddHint(Localization.UiStrings.VY());
            dialog.AddFooterButton(Localization.UiStrings.Vy());
            if (!dialog.ShowModal()) return Result.Cancelled;

            View3D view = viewField.Selected<ViewItem>()?.View;
            if (view == null) return Result.Cancelled;
            Prefs.Set(Localization.UiStrings.BT(), Localization.UiStrings.gH(), view.Name);
            // The checked levels are saved before the branch, so both restore and explode keep the
            // selection.
            List<Level> chosen = levelList.CheckedTags().Cast<Level>().ToList();
            Prefs.Set(Localization.UiStrings.BT(), Localization.UiStrings.G(), string.Join(Localization.UiStrings.EI(),
                chosen.Select(l => l.Name)));

            // The footer button only undoes an earlier explode in this view. No offsets are
            // applied.
            if (dialog.Choice == Localization.UiStrings.Vy())
            {
                using (Transaction trans = new Transaction(doc, Localization.UiStrings.VZ()))
                {
                    trans.Start();
                    int removed = Restore(doc, view);
                    trans.Commit();
                    BetaToast.Show(uiApp.MainWindowHandle, Localization.UiStrings.Bt(), removed > 0
                        ? Localization.UiStrings.vA() + view.Name + Localization.UiStrings.va()
                        : Localization.UiStrings.Vz() + view.Name + Localization.UiStrings.ci(),
                        removed > 0 ? BetaToast.Kind.Success : BetaToast.Kind.Warning, null);
                }
                OpenView(uiDoc, view);
                return Result.Succeeded;
            }

            Stopwatch timer = Stopwatch.StartNew();
            // The factor is looked up by the displayed text of the selected unit.
            double factor = Units.First(u => u.Key == unitField.SelectedText).Value;
            double stepX = offsetX.Value, stepY = offsetY.Value, stepZ = offsetZ.Value;

            // Level membership is compared through the string form of the element id.
            HashSet<string> checkedIds = new HashSet<string>(chosen.Select(l => l.Id.ToString()));
            // Maps each level id to a pair holding a group index and a target level. Every element
            // on that level moves with the target level's offset.
            Dictionary<string, KeyValuePair<int, Level>> assignment = new Dictionary<string, KeyValuePair<int, Level>>();
            // Starts at -1 so that the lowest checked level becomes group 0 and gets a zero offset
            // in the factor branch.
            int group = -1;
            Level proposed = null;
            // Example with L1 to L4 in ascending order and L1 and L3 checked, with filling on: L1
            // and L2 map to (0, L1) and L3 and L4 map to (1, L3). With filling off, L2 and L4 get
            // no entry and stay in place. Levels below the first checked level never get an entry,
            // because `proposed` is still null there.
            foreach (Level current in levels)
            {
                string id = current.Id.ToString();
                if (checkedIds.Contains(id))
                {
                    group++;
                    proposed = current;
                    assignment[id] = new KeyValuePair<int, Level>(group, proposed);
                }
                else if (fillLevels.IsChecked == true && proposed != null) assignment[id] = new KeyValuePair<int, Level>(group, proposed);
            }
            int displaced = 0, skipped = 0, hidden = 0, groups = 0, hiddenBeams = 0;
            var beams = new List<ElementId>();
            // One progress step per distinct target level, plus two more for the restore and hide
            // phases.
            int steps = assignment.Values.Select(v => v.Value.Id.ToString()).Distinct().Count() + 2;
            bool cancelled;
            using (BetaProgress progress = new BetaProgress(uiApp.MainWindowHandle, Localization.UiStrings.Bt(), steps, 400))
            using (Transaction trans = new Transaction(doc, Localization.UiStrings.vB()))
            {
                trans.Start();
                progress.Report(Localization.UiStrings.vb());
                // Earlier displacements are cleared first, so running the command again replaces
                // them instead of stacking offsets.
                Restore(doc, view);
                progress.Step(Localization.UiStrings.vC() + view.Name + Localization.UiStrings.cO());
                var categories = new List<string>(HiddenCategories);
                if (hideOptional.IsChecked == true) categories.AddRange(OptionalCategories);
                if (hideExtra.IsChecked == true) categories.AddRange(ExtraCategories);
                Hide(doc, view, categories, true);
                // Ids of the hidden categories, used to skip their elements when the view's
                // elements are bucketed.
                var hiddenCategories = new HashSet<string>(Categories(doc, categories).Select(c => c.Id.ToString()));
                var levelHosts = new Dictionary<string, List<Element>>();
                var active = new List<ElementId>();
                foreach (Element element in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType())
                {
                    // Skips displacement elements, elements without a category, non-model
                    // elements, view-specific elements and elements in hidden categories.
                    if (!Ready(element) || hiddenCategories.Contains(element.Category.Id.ToString())) continue;
                    string levelId = GetLevelKey(element);
                    // Elements without a level key cannot be placed in any group and are collected
                    // for optional hiding.
                    if (levelId == null) active.Add(element.Id);
                    else
                    {
                        List<Element> bucket;
                        if (!levelHosts.TryGetValue(levelId, out bucket)) levelHosts[levelId] = bucket = new List<Element>();
                        bucket.Add(element);
                    }
                }
                if (hideUnleveled.IsChecked == true && active.Count > 0)
                {
                    // Hides everything in one call first. If that throws, it hides elements one at
                    // a time and counts only those that succeed.
                    try { view.HideElements(active); hidden = active.Count; }
                    catch { foreach (ElementId id in active) try { view.HideElements(new List<ElementId> { id }); hidden++; } catch { } }
                }
                // The lowest level's elevation is the base for the elevation-proportional offset.
                double bottom = levels[0].Elevation;
                // Groups the assignment entries by target level, so each group collects the source
                // levels that move together.
                foreach (var buildingGroup in assignment.GroupBy(kv => kv.Value.Value.Id.ToString()))
                {
                    // All entries in a group share the same pair, because the group index and the
                    // target level change together in the assignment loop.
                    var first = buildingGroup.First();
                    KeyValuePair<int, Level> value = first.Value;
                    // When Step returns false the loop stops. The cancelled flag is checked later
                    // and rolls everything back.
                    if (!progress.Step(Localization.UiStrings.vc() + value.Value.Name)) break;
                    int position = value.Key;
                    Level levelObject = value.Value;
                    // With factor > 0 the offset is position × step × factor; for example,
                    // position 2, stepZ 9 and factor 1.0 give Z = 18. With factor 0 the offset
                    // grows with height above the bottom level. A level 10 above it with stepZ 3
                    // moves up 20 in Z, which ends at 30, three times its original height.
                    XYZ offset = factor > 0 ? new XYZ(position * stepX * factor, position * stepY * factor, position * stepZ * factor)
                        : new XYZ((levelObject.Elevation - bottom) * stepX, (levelObject.Elevation - bottom) * stepY, (levelObject.Elevation - bottom) * (stepZ - 1));
                    // A zero offset, such as the lowest group in the factor branch, would create a
                    // displacement with no effect, so it is skipped.
                    if (offset.IsZeroLength()) continue;
                    List<ElementId> full = new List<ElementId>();
                    foreach (var source in buildingGroup)
                    {
                        List<Element> hosted;
                        if (!levelHosts.TryGetValue(source.Key, out hosted)) continue;
                        foreach (Element element in hosted)
                        {
                            bool allowed;
                            // If the check itself throws, the element is treated as allowed, and
                            // the creation attempt below decides its fate.
                            try { allowed = DisplacementElement.IsAllowedAsDisplacedElement(element); }
                            catch { allowed = true; }
                            if (allowed) full.Add(element.Id);
                            else if (element is BeamSystem) beams.Add(element.Id);
                            else skipped++;
                        }
                    }
                    if (full.Count == 0) continue;
                    // Tries one displacement for the whole group first. If that fails, it falls
                    // back to one displacement per element, so a single rejected element does not
                    // block the rest.
                    try { DisplacementElement.Create(doc, full, offset, view, null); displaced += full.Count; groups++; }
                    catch
                    {
                        bool any = false;
                        foreach (ElementId id in full)
                        {
                            try { DisplacementElement.Create(doc, new List<ElementId> { id }, offset, view, null); displaced++; any = true; }
                            catch { if (doc.GetElement(id) is BeamSystem) beams.Add(id); else skipped++; }
                        }
                        // A group is counted only when at least one element in it was displaced.
                        if (any) groups++;
                    }
                }
                if (beams.Count > 0) { try { view.HideElements(beams); hiddenBeams = beams.Count; } catch { } }
                cancelled = progress.Cancelled;
                // A rollback also undoes the restore and the category hiding done in this
                // transaction.
                if (cancelled) trans.RollBack();
                else trans.Commit();
            }
            if (cancelled)
            {
                BetaToast.Show(uiApp.MainWindowHandle, Localization.UiStrings.Bt(), Localization.UiStrings.rF(), BetaToast.Kind.Warning, null);
                return Result.Cancelled;
            }
            OpenView(uiDoc, view);

            // Builds the summary from the displaced and group counts, choosing singular or plural
            // text, plus the view name and the elapsed seconds.
            string result = displaced == 0 ? Localization.UiStrings.vF()
                : Localization.UiStrings.vD() + displaced + Localization.UiStrings.oD() + (displaced == 1 ? Localization.UiStrings.Cb() : Localization.UiStrings.DZ()) + Localization.UiStrings.vd() +
                    groups + Localization.UiStrings.vE() + (groups == 1 ? Localization.UiStrings.Cb() : Localization.UiStrings.DZ()) + Localization.UiStrings.hp() + view.Name + Localization.UiStrings.dU() + timer.Elapsed.TotalSeconds.ToString(Localization.UiStrings.sJ()) + Localization.UiStrings.ve();
            var detail = new List<string>();
            if (skipped > 0) detail.Add(skipped + Localization.UiStrings.vf());
            if (hidden > 0) detail.Add(hidden + Localization.UiStrings.vG());
            if (hiddenBeams > 0) detail.Add(hiddenBeams + Localization.UiStrings.vg());
            // Shows a warning when nothing moved and a report when elements were skipped;
            // otherwise a success toast whose detail lines are prefixed by a count header.
            if (displaced == 0) BetaToast.Show(uiApp.MainWindowHandle, Localization.UiStrings.Bt(), result, BetaToast.Kind.Warning, detail);
            else if (skipped > 0)
                BetaToast.Report(uiApp.MainWindowHandle, Localization.UiStrings.Bt(), result, detail, Localization.UiStrings.rk(), null);
            else BetaToast.Show(uiApp.MainWindowHandle, Localization.UiStrings.Bt(), result, BetaToast.Kind.Success,
                detail.Count > 0 ? new[] { Localization.UiStrings.vH() + detail.Count }.Concat(detail.Select(line => Localization.UiStrings.Qh() + line)).ToList() : null);
            return Result.Succeeded;
        }

        static void OpenView(UIDocument uiDoc, View view)
        {
            // Activation and refresh failures are ignored, so a failed view switch never fails the
            // command.
            try { if (uiDoc.ActiveView.Id != view.Id) uiDoc.ActiveView = view; } catch { }
            try { uiDoc.RefreshActiveView(); } catch { }
        }

        static List<Category> Categories(Document doc, IEnumerable<string> names)
        {
            // Names that are not BuiltInCategory names, and categories missing from the document,
            // are dropped without error.
            var result = new List<Category>();
            foreach (string name in names)
            {
                BuiltInCategory builtIn;
                if (!Enum.TryParse(name, out builtIn)) continue;
                try { Category category = Category.GetCategory(doc, builtIn); if (category != null) result.Add(category); } catch { }
            }
            return result;
        }

        static void Hide(Document doc, View view, IEnumerable<string> names, bool hidden)
        {
            // Shared by explode (hidden = true) and Restore (hidden = false). Categories the view
            // cannot hide are skipped.
            foreach (Category category in Categories(doc, names))
            {
                try { if (view.CanCategoryBeHidden(category.Id)) view.SetCategoryHidden(category.Id, hidden); } catch { }
            }
        }

        static bool Ready(Element element)
        {
            // Accepts only model-category elements that are not view-specific and are not
            // displacement elements. Any exception makes the element not ready.
            try { return !(element is DisplacementElement) && element.Category != null
                && element.Category.CategoryType == CategoryType.Model && !element.ViewSpecific; }
            catch { return false; }
        }

        static string GetLevelKey(Element element)
        {
            // A beam system's own Level is tried before LevelId, and an invalid id falls through
            // to the parameter list.
            try { if (element is BeamSystem beam && beam.Level != null) return beam.Level.Id.ToString(); ElementId id = element.LevelId; if (id != null && id != ElementId.InvalidElementId) return id.ToString(); }
            catch { }
            foreach (string key in LevelParameters)
            {
                BuiltInParameter parameter;
                if (!Enum.TryParse(key, out parameter)) continue;
                // Only ElementId-typed parameters with a value and a valid id count as a level
                // key.
                try { Parameter p = element.get_Parameter(parameter); if (p != null && p.HasValue && p.StorageType == StorageType.ElementId) { ElementId id = p.AsElementId(); if (id != null && id != ElementId.InvalidElementId) return id.ToString(); } }
                catch { }
            }
            // Null means the element counts as unleveled.
            return null;
        }

        // Deletes the displacements in the view, shows the hidden categories again and
        // unhides the elements without a level and the beam systems; returns the number of
        // deleted displacements.
        static int Restore(Document doc, View3D view)
        {
            // The ids are copied into a list before any deletion starts.
            var expected = new List<ElementId>(new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(DisplacementElement)).ToElementIds());
            int removed = 0;
            foreach (ElementId id in expected)
            {
                // Ids that no longer resolve to an element are skipped without being counted.
                try { if (doc.GetElement(id) != null) { doc.Delete(id); removed++; } }
                catch { }
            }
            // Unhides every category list, whichever options were used in the explode.
            Hide(doc, view, HiddenCategories.Concat(OptionalCategories).Concat(ExtraCategories), false);
            var shown = new List<ElementId>();
            foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                // Only model elements without a level and beam systems are unhidden, matching what
                // the explode step hides by element.
                try { if (Ready(element) && element.IsHidden(view) && (element is BeamSystem || GetLevelKey(element) == null)) shown.Add(element.Id); } catch { }
            }
            // All matching elements are unhidden in one call, and a failure is ignored.
            if (shown.Count > 0) { try { view.UnhideElements(shown); } catch { } }
            return removed;
        }
    }
}
