using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZensaRen.Ai;

namespace ZensaRen.Infrastructure;

/// <summary>
/// Makes sure newly created elements are visible in the view they were put in — by
/// un-hiding their categories — and reports why elements still can not be seen there.
/// </summary>
public static class ViewVisibility
{
    /// <summary>
    /// Un-hides the categories <paramref name="cats"/> in <paramref name="active"/> and in the matching 3-D views,
    /// then diagnoses why created elements of the primary category (<c>cats[0]</c>) are still unseen in
    /// <paramref name="active"/>. Problems of the active view are <b>prepended</b> to <paramref name="problems"/>,
    /// those of the other views appended; settings applied along the way are prepended to <paramref name="infos"/>.
    /// </summary>
    public static void Reveal(Document doc, View active, IList<BuiltInCategory> cats, string plural, string singular,
                              List<ElementId>? created, List<string> problems, List<string> infos)
    {
        // Without a view or created ids, no view is touched and both lists stay unchanged.
        if (active is null || created is null || created.Count == 0) return;

        AddResult(Show(doc, active, cats, plural), problems, infos, true);                     // the active view is listed first

        // Each message goes to index 0, so these end up ahead of the active view's Show problem,
        // in reverse order. cats must hold at least one entry.
        foreach (string p in WhyNotVisible(doc, active, created, cats[0], plural, singular))
            problems.Insert(0, p);

        // Templates and the active view are excluded, so no view is processed twice. Problems from
        // these views are appended after the active view's.
        foreach (View3D v in new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                     .Where(v => !v.IsTemplate && v.Name.StartsWith(V.AivView) && v.Id != active.Id))
        {
            AddResult(Show(doc, v, cats, plural), problems, infos, false);                      // the matching 3-D views as well
        }
    }

    /// <summary>Files a <see cref="Show"/> result: problems go to <paramref name="problems"/> (at the front when <paramref name="first"/>), notes to the front of <paramref name="infos"/>.</summary>
    private static void AddResult(string? r, List<string> problems, List<string> infos, bool first)
    {
        // A null result means nothing is hidden, so there is nothing to file.
        if (r is null) return;
        if (r.StartsWith(V.Prob))
        {
            // The leading character is dropped before the problem is listed.
            if (first) problems.Insert(0, r[1..]); else problems.Add(r[1..]);
        }
        else infos.Insert(0, r);
    }

    /// <returns><c>null</c> (visible), a note (visibility was altered), or a <c>"∟..."</c> problem.</returns>
    public static string? Show(Document doc, View view, IList<BuiltInCategory> bics, string plural)
    {
        try
        {
            // Categories that do not resolve are skipped. Any error while reading the hidden state
            // counts as "not hidden".
            List<Category> cats = bics
                .Select(e => Category.GetCategory(doc, e))
                .Where(e => e is not null).Cast<Category>()
                .Where(e =>
                {
                    try { return view.CanCategoryBeHidden(e.Id) && view.GetCategoryHidden(e.Id); }
                    catch { return false; }
                })
                .ToList();
            if (cats.Count == 0) return null;       // nothing hidden — already visible

            // A category shown only through a View Template that says this is not changeable resists
            // changes until the active view has its own (non-template) visibility state.
            View? template = doc.GetElement(view.ViewTemplateId) as View;
            // When the template controls model-category visibility, nothing is changed, and the
            // message names only the first hidden category.
            if (template is not null &&
                !template.GetNonControlledTemplateParameterIds().Contains(new ElementId(BuiltInParameter.VIS_GRAPHICS_MODEL)))
            {
                return $"{V.Prob}{plural} hidden in view by the template \"{template.Name}\" of \"{view.Name}\": uncheck the template's Visibility/Graphics Overrides → Model Categories → {cats[0].Name}";
            }

            // Starting a transaction requires that none is open on doc. If one is, the catch below
            // returns the failure as text.
            using (Transaction t = new(doc, $"Show {plural.ToLowerInvariant()}"))
            {
                t.Start();
                foreach (Category c in cats) view.SetCategoryHidden(c.Id, false);
                t.Commit();
            }
            return $"{plural} were hidden in view \"{view.Name}\" — un-hidden the {string.Join(", ", cats.Select(e => e.Name))} category (no warning now)";
        }
        catch (Exception ex) { return $"could not show the {plural} in view \"{view.Name}\": {ex.Message}"; }
    }

    /// <summary>
    /// Diagnoses why the elements <paramref name="ids"/> of <paramref name="bic"/> are not collected in
    /// <paramref name="view"/>: elements created in a phase later than the view's are moved to the view's
    /// phase, then the remaining causes (hiding filters, plan view range, view discipline, hidden category,
    /// elements hidden in view) are listed. Returns the messages.
    /// </summary>
    public static List<string> WhyNotVisible(Document doc, View view, List<ElementId> ids, BuiltInCategory bic, string plural, string singular)
    {
        List<string> problems = new();
        try
        {
            // Invalid or deleted ids are dropped. If none remain, no messages are returned.
            ids = ids.Where(e => e != ElementId.InvalidElementId && doc.GetElement(e) is not null).ToList();
            if (ids.Count == 0) return problems;

            // This collects only bic in the view, so an id of another category always counts as
            // unseen.
            List<ElementId> Vis()
            {
                HashSet<ElementId> shown = new(new FilteredElementCollector(doc, view.Id).OfCategory(bic).ToElementIds());
                return ids.Where(id => !shown.Contains(id)).ToList();
            }
            List<ElementId> hidden = Vis();
            if (hidden.Count == 0) return problems;

            // a view only shows elements created in its phase or earlier — move the later ones to the view's phase.
            ElementId? phaseId = view.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId();
            if (phaseId is not null && phaseId != ElementId.InvalidElementId)
            {
                // Phase order follows doc.Phases. An element whose phase is not in the list has
                // index -1 and is never treated as late.
                List<ElementId> phaseOrder = doc.Phases.Cast<Phase>().Select(e => e.Id).ToList();
                List<Element> latePhase = hidden.Select(doc.GetElement)
                    .Where(e => e.get_Parameter(BuiltInParameter.PHASE_CREATED)?.AsElementId() is { } used && phaseOrder.IndexOf(used) > phaseOrder.IndexOf(phaseId)).ToList();
                if (latePhase.Count > 0)
                {
                    using (Transaction t = new(doc, $"Set {plural} to the view's phase"))
                    {
                        t.Start();
                        foreach (Element e in latePhase)
                            try { e.get_Parameter(BuiltInParameter.PHASE_CREATED)!.Set(phaseId); } catch { /* some categories keep their phase-created */ }
                        t.Commit();
                    }
                    problems.Add($"These {plural.ToLowerInvariant()} were created in a phase later than that of view {view.Name}; reassigned to its phase ({doc.GetElement(phaseId)?.Name})");
                    // Re-collecting decides whether any causes remain to report.
                    hidden = Vis();
                    if (hidden.Count == 0) return problems;
                }
            }

            // ── remaining causes (filters, view range, discipline, categories, hidden elements) ────────────
            List<string> reasons = new();
            ElementId catId = new(bic);
            // A filter is reported only if it is set invisible in this view and covers bic.
            foreach (ElementId fid in view.GetFilters())
            {
                try
                {
                    if (view.GetFilterVisibility(fid)) continue;
                    if (doc.GetElement(fid) is not ParameterFilterElement pf || !pf.GetCategories().Contains(catId)) continue;
                    reasons.Add($"its parameter filter \"{pf.Name}\" hides {plural.ToLowerInvariant()}");
                }
                catch { /* filter removed meanwhile, etc. — not this use-case */ }
            }

            if (view is ViewPlan vp)
            {
                try
                {
                    // A plane's height is its level's elevation plus its offset. It is null when
                    // the plane has no level. For example, a level at 10 ft with a 4 ft cut offset
                    // puts the cut at 14 ft.
                    PlanViewRange r = vp.GetViewRange();
                    double? levelElev(PlanViewPlane p)
                        => doc.GetElement(r.GetLevelId(p)) is Level l ? l.ProjectElevation + r.GetOffset(p) : null;
                    double? cut = levelElev(PlanViewPlane.CutPlane);
                    // View depth falls back to the bottom clip plane when it has no level.
                    double? depth = levelElev(PlanViewPlane.ViewDepthPlane) ?? levelElev(PlanViewPlane.BottomClipPlane);
                    foreach (ElementId id in hidden)
                    {
                        // Elements with no bounding box cannot be tested and are skipped.
                        BoundingBoxXYZ? ebb = doc.GetElement(id).get_BoundingBox(null);    // model bounding box
                        if (ebb is null) continue;
                        // A 1e-6 ft tolerance applies. The loop stops at the first element that is
                        // out of range, so at most one view-range reason is added.
                        if (cut is not null && ebb.Min.Z > cut.Value + 1e-6)     { reasons.Add($"the {singular} sits entirely above {vp.Name}'s cut plane"); break; }
                        if (depth is not null && ebb.Max.Z < depth.Value - 1e-6) { reasons.Add($"the {singular} sits entirely below {vp.Name}'s view depth"); break; }
                    }
                }
                catch { /* ignore */ }
            }

            Parameter? per = view.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE);
            if (per is not null && per.AsInteger() == 2)
                reasons.Add("the view is a skeleton view (its View Template / 'Foundation Slab: Model Categories' shows rebar etc. by link state / Referenced Only — fix: View Properties → Apply Template Properties → Unlink)");

            // the active view's own state, independent of templates — e.g. the category hidden in visibility graphics
            if (view.GetCategoryHidden(catId))
                reasons.Add($"the {Category.GetCategory(doc, bic)?.Name ?? plural} category is hidden in view visibility graphics");

            if (hidden.Any(e => doc.GetElement(e).IsHidden(view)))
                reasons.Add($"the {singular} is 'hidden' in view");

            // A message is added even when no cause was found. Ids are listed as 64-bit integers.
            problems.Add($"{hidden.Count} {singular} unseen in {view.Name}{(reasons.Count > 0 ? $": {string.Join("; ", reasons)}" : " (cause unknown)")}; ids: {string.Join(", ", hidden.Select(ZensaRen.Ai.AiTools.ToInt64Id))}");
        }
        catch (Exception ex) { problems.Add($"could not diagnose why the {plural.ToLowerInvariant()} are unseen in {view.Name}: {ex.Message}"); }
        return problems;
    }
}
