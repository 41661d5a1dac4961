/*
 * Finds the pairs of collected elements that intersect or are already joined, then joins, reorders
 * or unjoins them. The scope, category ranking and mode come from a modal dialog, and these
 * choices decide which elements go into a dictionary keyed by id string. Each element is then
 * paired with the collected elements that intersect it or are joined to it. A seen-set of
 * order-independent pair keys makes sure each pair is handled once. All changes run in one
 * transaction that commits silently through FailureResolver, or rolls back if the progress window
 * is cancelled.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using System.Windows.Controls;

namespace ZensaRen.Commands;

/// <summary>
/// Finds intersecting element pairs and joins them, fixes their cut order via
/// JoinGeometryUtils, or unjoins them. The scope is the current selection, the
/// active view or the views checked in the dialog; the priority list ranks the
/// categories (first = highest). When the two categories of a pair differ, the
/// higher-ranked element is made the cutting one.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class JoinElementsCommand : LicensedCommand {
    /// <summary>
    /// Wraps a view as a checklist tag so the checked views can be read back, and ToString supplies
    /// the view name.
    /// </summary>
    private class ViewTag {
        public View TaggedView;
        public override string ToString() => TaggedView.Name;
    }

    /// <summary>
    /// Deletes warnings raised during Transaction.Commit and resolves failures that
    /// offer a resolution, so the commit proceeds without dialogs.
    /// </summary>
    private class FailureResolver : IFailuresPreprocessor {
        /// <summary>
        /// Warnings are deleted and failures that have resolutions are resolved, which switches the
        /// result to ProceedWithCommit. Failures without a resolution are left alone, and the
        /// result stays Continue if nothing was resolved.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa) {
            var r = FailureProcessingResult.Continue;
            foreach (var m in fa.GetFailureMessages()) {
                if (m.GetSeverity() == FailureSeverity.Warning) fa.DeleteWarning(m);
                else if (m.HasResolutions()) { fa.ResolveFailure(m); r = FailureProcessingResult.ProceedWithCommit; }
            }
            return r;
        }
    }

    private const string Title = "Join Elements";
    private const string CommandId = "JoinElements";
    private const string ScopeActiveView = "Elements in the active view", ScopeSelection = "Selected elements",
        ScopeCheckedViews = "Elements in the views checked below", ModeJoin = "Join, then fix the cut order",
        ModeFixOrder = "Fix the cut order only (already joined)", ModeUnjoin = "Unjoin";

    // Ordered from highest to lowest priority; tags are BuiltInCategory.
    static readonly KeyValuePair<string, object>[] CategoryPriority = {
        new(Localization.UiStrings.XY(), BuiltInCategory.OST_StructuralColumns),
        new(Localization.UiStrings.Xy(), BuiltInCategory.OST_StructuralFraming),
        new(Localization.UiStrings.BE(), BuiltInCategory.OST_Walls),
        new(Localization.UiStrings.XZ(), BuiltInCategory.OST_Floors),
        new(Localization.UiStrings.Xz(), BuiltInCategory.OST_StructuralFoundation),
        new(Localization.UiStrings.xA(), BuiltInCategory.OST_Roofs),
    };

    /// <summary>
    /// Returns Cancelled for a missing or family document, a dismissed dialog, a cancelled pick,
    /// fewer than two collected elements, or a cancelled progress run. Otherwise it reports counts
    /// and returns Succeeded.
    /// </summary>
    protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements) {
        var uiApp = commandData.Application;
        var uiDoc = uiApp.ActiveUIDocument;
        var document = uiDoc?.Document;
        if (document is null || document.IsFamilyDocument) {
            TaskDialog.Show(Localization.UiStrings.Bp(), Localization.UiStrings.RA());
            return Result.Cancelled;
        }
        // A non-empty selection makes the second scope item the default and clears the combo's
        // second argument.
        var selCount = uiDoc.Selection.GetElementIds().Count;

        // plan, ceiling, elevation, 3D and section views can be checked
        var views = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
            .Where(v => !v.IsTemplate && (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.EngineeringPlan
                     || v.ViewType == ViewType.CeilingPlan || v.ViewType == ViewType.ThreeD || v.ViewType == ViewType.Section
                     || v.ViewType == ViewType.Elevation))
            .OrderBy(v => v.ViewType.ToString()).ThenBy(v => v.Name).ToList();

        var dlg = new BetaDialog(Localization.UiStrings.Bp(), Localization.UiStrings.Xk(),
            Localization.UiStrings.XL(), Localization.UiStrings.BP(), uiApp.MainWindowHandle);

        dlg.AddSection(Localization.UiStrings.RJ());
        var scopeCombo = dlg.Combo(Localization.UiStrings.Xl(),
            selCount > 0 ? null : Localization.UiStrings.id());
        scopeCombo.SetItems([Localization.UiStrings.XM(), Localization.UiStrings.Xm(), Localization.UiStrings.XN()],
            selCount > 0 ? Localization.UiStrings.Xm() : Localization.UiStrings.XM());
        dlg.AddRow(scopeCombo);

        // Each view appears under its view type with its ViewTag, so CheckedTags later gives back
        // the View objects.
        var viewChecklist = dlg.Checklist(Localization.UiStrings.RH(), 110);
        foreach (var v in views) viewChecklist.Add(v.Name, new ViewTag { TaggedView = v }, v.ViewType.ToString(), false, true);
        viewChecklist.RequireOne(Localization.UiStrings.rb());
        dlg.AddRow(viewChecklist);

        // only the checked-views scope is needed; otherwise disable it
        Action refreshChecklistState = () => viewChecklist.Root.IsEnabled = scopeCombo.SelectedText == Localization.UiStrings.XN();
        scopeCombo.Box.SelectionChanged += (_, _) => refreshChecklistState();
        refreshChecklistState();

        // priority ranking — every checked category
        dlg.AddSection(Localization.UiStrings.Xn());
        // Seeded with CategoryPriority; the order and checked state the user leaves in it become
        // the ranking read after the dialog closes.
        var priority = new PriorityListField(Localization.UiStrings.XO(), Localization.UiStrings.BP(), Localization.UiStrings.Xo(), CategoryPriority, 132);
        dlg.AddRow(priority);

        dlg.AddSection(Localization.UiStrings.XP());
        var mode = dlg.Combo(Localization.UiStrings.XP(), Localization.UiStrings.Xp());
        mode.SetItems([Localization.UiStrings.XQ(), Localization.UiStrings.Xq(), Localization.UiStrings.XR()], Localization.UiStrings.XQ());
        dlg.AddRow(mode);

        // Nothing has been collected or changed yet, so closing the dialog just cancels.
        if (!dlg.ShowModal()) return Result.Cancelled;

        // the checked categories become the ranking, most important first; priority
        // is the list POSITION (lower = higher)
        var cats = priority.Checked().Cast<BuiltInCategory>().Select(b => new ElementId(b)).ToList();
        // Maps each checked category to its list position. For example, if columns, walls and
        // floors are checked, they get 0, 1 and 2.
        var elementOrder = new Dictionary<ElementId, int>();
        for (int i = 0; i < cats.Count; i++) elementOrder[cats[i]] = i;

        // Multicategory filter lets the per-view queries return any of the checked categories.
        var multiCatFilter = new ElementMulticategoryFilter(cats);

        // The pairing works against a dictionary keyed by ElementId.
        var collectedElements = new Dictionary<string, Element>();

        // Skips elements with no category or an unchecked category. Keying by id string means an
        // element found in several views is stored once.
        void Collect(IEnumerable<Element> es) {
            foreach (var e in es) {
                if (e.Category is null || !elementOrder.ContainsKey(e.Category.Id)) continue;
                collectedElements[e.Id.ToString()] = e;
            }
        }

        // In the second scope item, the current selection is used as is; an empty selection falls
        // back to an interactive pick.
        if (scopeCombo.SelectedText == Localization.UiStrings.Xm()) {
            var ids = uiDoc.Selection.GetElementIds();
            if (ids.Count > 0) {
                Collect(ids.Select(id => document.GetElement(id)).Where(e => e is not null)!);
            } else {
                // The prompt text changes when the third mode item is chosen; a null result means
                // the pick was abandoned.
                var sel = Pick.Elements<Element>(uiDoc,
                    Localization.UiStrings.Xr() + (mode.SelectedText == Localization.UiStrings.XR() ? Localization.UiStrings.XS() : Localization.UiStrings.wL()) + Localization.UiStrings.Xs());
                if (sel is null) return Result.Cancelled;
                Collect(sel);
            }
        } else {
            // In the third scope item, every checked view is queried; otherwise only the active
            // view is.
            var scope = scopeCombo.SelectedText == Localization.UiStrings.XN() ? viewChecklist.CheckedTags().Cast<ViewTag>().Select(t => t.TaggedView).ToList()
                      : new List<View> { document.ActiveView };
            foreach (var v in scope) {
                // A view whose query throws is skipped, so the remaining views are still
                // collected.
                try { Collect(new FilteredElementCollector(document, v.Id).WherePasses(multiCatFilter).WhereElementIsNotElementType().ToElements()); }
                catch { /* view can't host these elements */ }
            }
        }

        // With fewer than two elements no pair can exist, so the user is warned and nothing is
        // changed.
        if (collectedElements.Count < 2) {
            BetaToast.Show(uiApp.MainWindowHandle, Localization.UiStrings.Bp(), Localization.UiStrings.XT(), BetaToast.Kind.Warning);
            return Result.Cancelled;
        }

        var list = collectedElements.Values.ToList();
        var ids2 = list.Select(e => e.Id).ToList();
        var seen = new HashSet<string>();
        int joined = 0, reordered = 0, unjoined = 0, failed = 0;
        string sel2 = mode.SelectedText;
        bool cancelled;
        // One progress step per collected element, and one transaction around every join change.
        using (var prog = new BetaProgress(uiApp.MainWindowHandle, Localization.UiStrings.Bp(), list.Count, 700)) using (var t = new Transaction(document, Localization.UiStrings.Xt())) {
            // Warnings and resolvable failures are handled silently instead of
            // popping a dialog per pair.
            var fho = t.GetFailureHandlingOptions();
            // Without this preprocessor, warnings raised at commit would surface to the user
            // instead of being cleared.
            fho.SetFailuresPreprocessor(new FailureResolver());
            t.SetFailureHandlingOptions(fho);
            t.Start();
            foreach (var el in list) {
                // Step returning false stops the loop; prog.Cancelled then decides between
                // rollback and commit.
                if (!prog.Step((sel2 == Localization.UiStrings.XR() ? Localization.UiStrings.Xu() : Localization.UiStrings.XU()) + el.Category.Name)) break;
                IEnumerable<Element> others;
                try {
                    // In the first mode item, candidates are the collected elements whose geometry
                    // intersects el, found through ids2.
                    if (sel2 == Localization.UiStrings.XQ()) {
                        // Element intersection filter, restricted to the collected
                        // elements; returns own-category and cross-category pairs.
                        others = new FilteredElementCollector(document, ids2)
                            .WherePasses(new ElementIntersectsElementFilter(el))
                            .ToElements();
                    } else {
                        // In the other modes, candidates are the elements already joined to el,
                        // limited to the collected ones; this also guarantees the priority lookup
                        // below finds their category.
                        others = Autodesk.Revit.DB.JoinGeometryUtils.GetJoinedElements(document, el)
                            .Where(id => collectedElements.ContainsKey(id.ToString()))
                            .Select(id => collectedElements[id.ToString()])
                            .ToList();
                    }
                } catch { continue; }

                // Both elements of a pair meet here twice, once from each side, so the seen key
                // drops the second visit.
                foreach (var other in others) {
                    if (other.Id == el.Id) continue;
                    // The smaller id string goes first by ordinal comparison, so either visiting
                    // order gives the same key. With ids 12 and 7, "12" sorts before "7", so the
                    // key starts with 12 both times.
                    var key = string.CompareOrdinal(el.Id.ToString(), other.Id.ToString()) < 0
                        ? $"{el.Id}{Localization.UiStrings.EI()}{other.Id}" : $"{other.Id}{Localization.UiStrings.EI()}{el.Id}";
                    if (!seen.Add(key)) continue;
                    try {
                        // The join state is read before any change, so each mode can decide per
                        // pair.
                        bool alreadyJoined = Autodesk.Revit.DB.JoinGeometryUtils.AreElementsJoined(document, el, other);
                        // In the third mode item, only existing joins are removed, and no
                        // reordering follows.
                        if (sel2 == Localization.UiStrings.XR()) {
                            if (alreadyJoined) { Autodesk.Revit.DB.JoinGeometryUtils.UnjoinGeometry(document, el, other); unjoined++; }
                            continue;
                        }
                        // Unjoined pairs are skipped in the second mode item, so that mode only
                        // reorders existing joins.
                        if (!alreadyJoined) {
                            // only the join mode creates new joins
                            if (sel2 != Localization.UiStrings.XQ()) continue;
                            Autodesk.Revit.DB.JoinGeometryUtils.JoinGeometry(document, el, other);
                            joined++;
                        }
                        // Both lookups succeed because every candidate is a collected element, and
                        // collected elements have checked categories.
                        int pEl = elementOrder[el.Category.Id], pOth = elementOrder[other.Category.Id];
                        // Pairs from the same category have no ranking between them, so their cut
                        // order is left as it is.
                        if (pEl == pOth) continue;
                        // `high` (lower list position) wants to cut; `low` is the cut.
                        var high = pEl < pOth ? el : other;
                        var low  = pEl < pOth ? other : el;

                        // With walls at position 1 and floors at 2, the wall is high. If the wall
                        // is not already cutting the floor, one switch makes it the cutting
                        // element.
                        if (!Autodesk.Revit.DB.JoinGeometryUtils.IsCuttingElementInJoin(document, high, low)) {
                            // SwitchJoinOrder toggles the relationship once.
                            Autodesk.Revit.DB.JoinGeometryUtils.SwitchJoinOrder(document, high, low);
                            reordered++;
                        }
                    }
                    catch { failed++; }  // the pair can't be joined
                }
            }
            // On a cancelled run every join, unjoin and switch made so far is rolled back
            // together.
            cancelled = prog.Cancelled;
            if (cancelled) t.RollBack(); else t.Commit();
        }
        if (cancelled) {
            BetaToast.Show(uiApp.MainWindowHandle, Localization.UiStrings.Bp(), Localization.UiStrings.rF(), BetaToast.Kind.Warning);
            return Result.Cancelled;
        }

        // The count text uses the singular fragment when a count is exactly 1. The second mode
        // item starts the reorder sentence with an empty join prefix, and every form ends with the
        // number of collected elements.
        var head = sel2 == Localization.UiStrings.XR() ? Localization.UiStrings.XX() + unjoined + Localization.UiStrings.Xv() + (unjoined == 1 ? Localization.UiStrings.Cb() : Localization.UiStrings.DZ()) + Localization.UiStrings.hp() + list.Count + Localization.UiStrings.Xw()
            : (sel2 == Localization.UiStrings.XQ() ? Localization.UiStrings.XV() + joined + Localization.UiStrings.Xv() + (joined == 1 ? Localization.UiStrings.Cb() : Localization.UiStrings.DZ()) + Localization.UiStrings.ct()
                : Localization.UiStrings.Cb()) + Localization.UiStrings.XW() + reordered + Localization.UiStrings.Xv() + (reordered == 1 ? Localization.UiStrings.Cb() : Localization.UiStrings.DZ()) + Localization.UiStrings.hp() + list.Count + Localization.UiStrings.Xw();
        var sub = new List<string>();
        // Failures are counted per pair from exceptions thrown by the join calls, and appear as a
        // sub-line only when there were any.
        if (failed > 0) sub.Add(failed + Localization.UiStrings.Xx());
        // The first character is upper-cased because the head may open with a lower-case fragment.
        BetaToast.Report(uiApp.MainWindowHandle, Localization.UiStrings.Bp(), char.ToUpper(head[0]) + head[1..], sub, Localization.UiStrings.rk());
        return Result.Succeeded;
    }
}
