/*
 * Realigns the 2D (view-specific) ends of levels in elevation and, optionally, section views. The
 * new ends lie a set distance beyond either the outermost grids in each view or the level's
 * current ends. A settings dialog chooses the distances, the basis, the views and the levels. The
 * method then walks every view and, within it, every level in one transaction. Each level's first
 * view curve is rebuilt along the view's right direction. Views with no grids under the grid basis
 * are skipped and counted, and per-level failures are collected for the final report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using FilteredElementCollector = Autodesk.Revit.DB.FilteredElementCollector;
using View = Autodesk.Revit.DB.View;
using ViewType = Autodesk.Revit.DB.ViewType;
using UiStrings = Localization.UiStrings;

namespace ZensaRen.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class ExtendLevelsCommand : LicensedCommand
    {
        const string CommandName = "ExtendLevels";
        const string AllElevations = "All elevation views", AllElevAndSecs = "All elevation and section views", ActiveOnly = "Active view only";
        const string Everything = "All levels", Selected = "Selected levels";
        const string FirstLast = "First and last grid in each view", Current = "Current ends of each level";

        /// <summary>
        /// This returns Succeeded once the transaction has run, even if some level ends failed.
        /// Earlier exits return Cancelled without changing the model.
        /// </summary>
        protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // ---- document ----
            UIApplication app = commandData.Application;
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc?.Document;

            if (doc == null || doc.IsFamilyDocument)
            {
                TaskDialog.Show(UiStrings.Extend_levels_(), UiStrings.A_project_is_not_open());
                return Result.Cancelled;
            }

            // ---- settings dialog ----
            int SelectedLevelCount = Pick.SelectedCount<Level>(uidoc);
            // Any non-template ViewSection counts here, which in the Revit API covers elevation
            // views as well as sections.
            bool IsSectionView = doc.ActiveView is ViewSection && !doc.ActiveView.IsTemplate;

            var dialog = new BetaDialog(UiStrings.Extend_levels_(), UiStrings.extend_every_levels_2d_end_markers_so_they_line_up_at_both_ends(),
                                        UiStrings.Settings(), UiStrings.Levels_icon(), app.MainWindowHandle);

            dialog.AddSection(UiStrings.Extend());
            // Both distances are in millimetres, and their defaults are 2000 mm each.
            var down = dialog.Number(UiStrings.DOWN(), UiStrings.mm(), 2000, UiStrings.Distance_below_the_lowest_grid_in_the_view_());
            var up = dialog.Number(UiStrings.UP(), UiStrings.mm(), 2000, UiStrings.Distance_above_the_highest_grid_in_the_view_());
            dialog.AddRow(down, up);
            var basis = dialog.Combo(UiStrings.Measured_from(), UiStrings.how_down_and_up_are_measured());
            // The first option measures from the outermost grids in each view. The second measures
            // from the level's existing ends.
            basis.SetItems(new object[] { UiStrings.First_and_last_grid_in_each_view(), UiStrings.Current_ends_of_each_level() }, UiStrings.First_and_last_grid_in_each_view());
            dialog.AddRow(basis);

            dialog.AddSection(UiStrings.Level_scope());
            var ViewScopeCombo = dialog.Combo(UiStrings.Apply_to_views(), UiStrings.View_scope_hint());
            // When the active view qualifies, "Active view only" is preselected. Otherwise the
            // default is all elevation views.
            ViewScopeCombo.SetItems(new object[] { UiStrings.All_elevation_views(), UiStrings.All_elevation_and_section_views(), UiStrings.Active_view_only() }, IsSectionView ? UiStrings.Active_view_only() : UiStrings.All_elevation_views());
            var LevelScopeCombo = dialog.Combo(UiStrings.On(), SelectedLevelCount > 0 ? null : UiStrings.Levels_you_pick());
            LevelScopeCombo.SetItems(new object[] { UiStrings.All_levels(), UiStrings.Selected_levels() }, SelectedLevelCount > 0 ? UiStrings.Selected_levels() : UiStrings.All_levels());
            dialog.AddRow(ViewScopeCombo, LevelScopeCombo);
            var HintText = dialog.AddHint(UiStrings.Empty());

            // The hint is rebuilt only on scope changes. It warns when "Active view only" is
            // chosen but the active view can't be used, and reports the selected-level count or
            // asks for a pick.
            System.Action RefreshAction = () => {
                var parts = new List<string>();
                if (ViewScopeCombo.SelectedText == UiStrings.Active_view_only() && !IsSectionView) parts.Add(UiStrings.Needs_active_section_view());
                if (LevelScopeCombo.SelectedText == UiStrings.Selected_levels()) parts.Add(SelectedLevelCount > 0 ? SelectedLevelCount + UiStrings._levels_selected_in_the_project() : UiStrings.Click_Pick_and_select_levels_in_the_view());
                HintText.Text = string.Join(UiStrings.Separator(), parts.ToArray());
            };
            ViewScopeCombo.Box.SelectionChanged += (s, e) => RefreshAction();
            LevelScopeCombo.Box.SelectionChanged += (s, e) => RefreshAction();
            RefreshAction();

            if (!dialog.ShowModal()) return Result.Cancelled;
            // Dividing by 304.8 turns millimetres into feet, so despite their names both values
            // are in feet. For example, 2000 mm becomes about 6.5617 ft.
            double mmDown = down.Value / 304.8, mmUp = up.Value / 304.8;
            bool usePerView = basis.SelectedText == UiStrings.First_and_last_grid_in_each_view();

            // ---- gather views and levels ----
            List<View> sectionViews;
            // If "Active view only" is chosen on an unusable view, the list is empty and the
            // command stops at the check below.
            if (ViewScopeCombo.SelectedText == UiStrings.Active_view_only()) sectionViews = IsSectionView ? new List<View> { doc.ActiveView } : new List<View>();
            else
            {
                bool IncludeSectionViews = ViewScopeCombo.SelectedText == UiStrings.All_elevation_and_section_views();
                // Elevations are always included. Section-type views are added only for the
                // combined option, and templates are excluded. Sorting by name fixes the
                // processing order.
                sectionViews = new FilteredElementCollector(doc).OfClass(typeof(ViewSection)).Cast<View>()
                    .Where(v => !v.IsTemplate && (v.ViewType == ViewType.Elevation || (IncludeSectionViews && v.ViewType == ViewType.Section)))
                    .OrderBy(v => v.Name).ToList();
            }
            if (sectionViews.Count == 0)
            {
                BetaToast.Show(app.MainWindowHandle, UiStrings.Extend_levels_(), UiStrings.there_were_no_elevation_views_to_change(), BetaToast.Kind.Warning);
                return Result.Cancelled;
            }

            List<Level> levelsList;
            // As with views, the level choice is made by matching the localized combo text.
            if (LevelScopeCombo.SelectedText == UiStrings.Selected_levels())
            {
                // A null pick cancels the command, while an empty pick reaches the no-levels
                // warning.
                levelsList = Pick.Elements<Level>(uidoc, UiStrings.Select_levels_to_extend_in_the_model_then_press_Finish_());
                if (levelsList == null) return Result.Cancelled;
            }
            else levelsList = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            if (levelsList.Count == 0)
            {
                BetaToast.Show(app.MainWindowHandle, UiStrings.Extend_levels_(), UiStrings.there_were_no_levels_in_the_selected_elements(), BetaToast.Kind.Warning);
                return Result.Cancelled;
            }

            // ---- apply - every view and level in one transaction ----
            int moved = 0, viewsUsed = 0, skipped = 0;
            List<string> problems = new List<string>();
            // All views and levels share one transaction, which is committed even after individual
            // failures.
            using (Transaction tx = new Transaction(doc, UiStrings.Extend_level_ends_()))
            {
                tx.Start();
                BetaBusy.Total(sectionViews.Count);
                foreach (View sectionView in sectionViews)
                {
                    BetaBusy.Step();
                    // RightDirection is the view's horizontal unit vector in model space. Dot
                    // products with it give positions along the view's width.
                    var across = sectionView.RightDirection;                 // unit, in model
                    var range = usePerView ? FirstLastGridRange(doc, sectionView, across) : null;
                    // Under the grid basis, a view with no grid curves cannot give a range, so it
                    // is counted as skipped and none of its levels change.
                    if (usePerView && range == null) { skipped++; continue; }
                    int movedHere = 0;
                    foreach (Level level in levelsList)
                    {
                        IList<Curve> ends;
                        // A level with no view-specific curve in this view is passed over silently
                        // and is not reported as a problem.
                        try { ends = level.GetCurvesInView(DatumExtentType.ViewSpecific, sectionView); } catch { continue; }
                        if (ends == null || ends.Count == 0) continue;
                        // Any exception while rebuilding or setting the curve is recorded as
                        // "view, level, message" and the next level is tried.
                        try
                        {
                            var curve = ends[0];
                            var a = curve.GetEndPoint(0); var b = curve.GetEndPoint(1);
                            // ta and tb are each end's position across the view, and they may come
                            // in either order.
                            double ta = a.DotProduct(across), tb = b.DotProduct(across);
                            // minT and maxT come from the view's grid range under the grid basis,
                            // otherwise from the level's own two ends.
                            double minT = range != null ? range[0] : Math.Min(ta, tb), maxT = range != null ? range[1] : Math.Max(ta, tb);
                            // Both new points start from a and move only along the unit vector, so
                            // they keep a's height and depth, and their positions become exactly
                            // minT - down and maxT + up. For example, with ta = 5, grids at 10..40
                            // and 6.5617 ft each way, the ends land at 3.438 and 46.562.
                            var newA = a + across * (minT - mmDown - ta);
                            var newB = a + across * (maxT + mmUp - ta);
                            // If the original curve ran against RightDirection (tb < ta), the
                            // points are swapped so the new line keeps the original direction.
                            level.SetCurveInView(DatumExtentType.ViewSpecific, sectionView, tb >= ta ? Line.CreateBound(newA, newB) : Line.CreateBound(newB, newA));
                            moved++; movedHere++;
                        }
                        catch (Exception ex) { problems.Add(sectionView.Name + UiStrings.View_level_separator() + level.Name + UiStrings.Error_separator() + ex.Message); }
                    }
                    // A view counts as used only if at least one level end in it was set.
                    if (movedHere > 0) viewsUsed++;
                }
                tx.Commit();
            }

            List<string> info = new List<string>();
            // The skipped-view note is kept apart from failures so it appears in either form of
            // the report.
            if (skipped > 0) info.Add(skipped + UiStrings.view_s_without_grids_were_skipped());
            string summary = UiStrings.Extended() + moved + UiStrings._level_ends_in_() + viewsUsed + UiStrings.view_s_();

            // With no failures, a success toast is shown, passing the notes only when there are
            // any.
            if (problems.Count == 0)
                BetaToast.Show(app.MainWindowHandle, UiStrings.Extend_levels_(), summary, BetaToast.Kind.Success, info.Count > 0 ? info : null);
            else
            {
                // On failure, the skipped-view note is placed ahead of the error entries in the
                // report list.
                problems.InsertRange(0, info);
                BetaToast.Report(app.MainWindowHandle, UiStrings.Extend_levels_(), summary, problems, UiStrings._Some_extents_were_not_changed_(), null);
            }
            return Result.Succeeded;
        }

        /// <summary>Across-coordinates of the outermost grids in the view.</summary>
        static double[] FirstLastGridRange(Document doc, View view, XYZ across)
        {
            // Every grid end that appears in the view is projected onto the across direction. The
            // smallest and largest positions form the range.
            var values = new List<double>();
            // Grid curves use Model extents in the view. A grid whose curves can't be read is
            // skipped without affecting the others.
            foreach (Grid grid in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Grid)).Cast<Grid>())
                try { foreach (var c in grid.GetCurvesInView(DatumExtentType.Model, view)) { values.Add(c.GetEndPoint(0).DotProduct(across)); values.Add(c.GetEndPoint(1).DotProduct(across)); } }
                catch { }
            // With no projected points, null is returned, which makes the caller skip the view.
            return values.Count == 0 ? null : new double[] { values.Min(), values.Max() };
        }
    }
}
