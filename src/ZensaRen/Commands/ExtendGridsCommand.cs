/*
 * Sets the vertical (3D) extents of a chosen set of Revit grids from a top and bottom level, each
 * with a millimetre offset. The method checks for a project with levels, then builds a settings
 * dialog whose hint line re-runs the same extents calculation on every edit. After the dialog
 * closes, it recomputes the range, gathers grids by the chosen scope, and applies the extents in
 * one transaction. Per-grid failures are collected and reported rather than aborting the run.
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
using ViewType = Autodesk.Revit.DB.ViewType;
using UiStrings = Localization.UiStrings;

namespace ZensaRen.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class ExtendGridsCommand : LicensedCommand
    {
        const string CommandName = "ExtendGrids";
        const string Current = "All grids in the active view", Project = "All grids in the project",
                     Selected = "Selected grids";

        /// <summary>
        /// Each exit before the transaction returns Cancelled, so nothing is written unless the
        /// dialog is accepted, the range is valid and at least one grid is found.
        /// </summary>
        protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // ---- document + levels ----
            UIApplication app = commandData.Application;
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc?.Document;

            // Family documents are rejected along with a missing document, because the command
            // works on project levels and grids.
            if (doc == null || doc.IsFamilyDocument)
            {
                TaskDialog.Show(UiStrings.Extend_grids_(), UiStrings.A_project_is_not_open());
                return Result.Cancelled;
            }

            // Levels are sorted by ascending elevation and wrapped in GridLevel so the combos list
            // them by name and hand back the wrapper through Selected<GridLevel>().
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level))
                .Cast<Level>().OrderBy(l => l.Elevation)
                .Select(l => new GridLevel { Level = l }).ToList();
            if (levels.Count == 0)
            {
                TaskDialog.Show(UiStrings.Extend_grids_(), UiStrings.There_are_no_levels_in_this_project_());
                return Result.Cancelled;
            }

            // The count of already-selected grids is taken before the dialog opens. It decides the
            // default scope and the hint text.
            int SelectedGridCount = Pick.SelectedCount<Grid>(uidoc);

            // ---- dialog ----
            var dialog = new BetaDialog(UiStrings.Extend_grids_(), UiStrings.set_the_vertical_extents_of_the_grids_(),
                                        UiStrings.Settings(), UiStrings.Grids_icon(), app.MainWindowHandle);

            dialog.AddSection(UiStrings.Top_());
            var StartLevelCombo = dialog.Combo(UiStrings.Top_Level(), UiStrings.the_level_whose_extents_set_the_top_of_the_grids());
            // The default is matched by display text, so it is the name of the first level in
            // elevation order. The bottom combo uses the last.
            StartLevelCombo.SetItems(levels.Cast<object>(), levels[0].ToString());
            var StartOffsetField = dialog.Number(UiStrings.Offset(), UiStrings.mm(), -2000, UiStrings.above_the_top_level_or_below_when_negative());
            dialog.AddRow(StartLevelCombo, StartOffsetField);

            dialog.AddSection(UiStrings.Bottom());
            var EndLevelCombo = dialog.Combo(UiStrings.Bottom_level(), UiStrings.the_level_whose_extents_set_the_bottom_of_the_grids());
            EndLevelCombo.SetItems(levels.Cast<object>(), levels[levels.Count - 1].ToString());
            var EndOffsetField = dialog.Number(UiStrings.Offset(), UiStrings.mm(), 2000, UiStrings.above_the_bottom_level_or_below_when_negative());
            dialog.AddRow(EndLevelCombo, EndOffsetField);

            dialog.AddSection(UiStrings.Scope());
            // The hint argument is null when grids are already selected, so the scope note only
            // appears when a selection is still needed.
            var ScopeCombo = dialog.Combo(UiStrings.Apply_to(), SelectedGridCount > 0 ? null : UiStrings.Requires_a_selection());
            ScopeCombo.SetItems(new object[] { UiStrings.All_grids_in_the_active_view(), UiStrings.All_grids_in_the_project(), UiStrings.Selected_grids() }, SelectedGridCount > 0 ? UiStrings.Selected_grids() : UiStrings.All_grids_in_the_active_view());
            dialog.AddRow(ScopeCombo);
            var HintText = dialog.AddHint(UiStrings.Empty());

            // recompute the live preview
            System.Func<double?[]> ExtentsProvider = () =>
            {
                // The provider returns null when either combo has no choice or either offset field
                // does not parse. Callers treat null as "no range yet".
                var t = StartLevelCombo.Selected<GridLevel>(); var bo = EndLevelCombo.Selected<GridLevel>();
                double to, bmm;
                if (t == null || bo == null || !StartOffsetField.TryGet(out to) || !EndOffsetField.TryGet(out bmm)) return null;
                // Offsets are entered in millimetres and divided by 304.8 to get feet, the unit of
                // Level.Elevation. For example, a 10 ft top level with -2000 mm gives 10 - 6.5617
                // ≈ 3.438 ft.
                return new double?[] { t.Level.Elevation + to / 304.8, bo.Level.Elevation + bmm / 304.8 };
            };
            System.Action RefreshAction = () =>
            {
                // The scope note is built first so it can follow either the range or the error. It
                // is empty unless "Selected grids" is chosen.
                var v = ExtentsProvider(); string o = ScopeCombo.SelectedText == UiStrings.Selected_grids() ? (SelectedGridCount > 0 ? SelectedGridCount + UiStrings._selected_in_the_project() : UiStrings.Click_Pick_and_select_the_grids_in_the_view()) : UiStrings.Empty();
                if (v == null) { HintText.Text = o; return; }
                // Equal top and bottom values count as an error, the same test used after the
                // dialog closes. Otherwise the hint shows both ends converted to metres.
                HintText.Text = (v[0] >= v[1] ? UiStrings._The_top_must_be_higher_than_the_bottom_() : UiStrings.Range_prefix() + Fmt(v[0].Value) + UiStrings.Range_separator() + Fmt(v[1].Value) + UiStrings.Range_suffix()) + (o.Length > 0 ? UiStrings.Separator() + o : UiStrings.Empty());
                HintText.Foreground = v[0] >= v[1] ? BetaDialog.Error : BetaDialog.Muted;
            };
            StartLevelCombo.Box.SelectionChanged += (s, e) => RefreshAction();
            EndLevelCombo.Box.SelectionChanged += (s, e) => RefreshAction();
            ScopeCombo.Box.SelectionChanged += (s, e) => RefreshAction();
            StartOffsetField.Box.TextChanged += (s, e) => RefreshAction();
            EndOffsetField.Box.TextChanged += (s, e) => RefreshAction();
            // One call fills the hint for the default selections before any control event fires.
            RefreshAction();

            if (!dialog.ShowModal()) return Result.Cancelled;
            // ---- values ----
            var range = ExtentsProvider();
            // The range is recomputed from the final dialog values rather than reusing a preview
            // result.
            if (range == null || range[0] >= range[1]) { TaskDialog.Show(UiStrings.Extend_grids_(), UiStrings.The_top_must_be_higher_than_the_bottom_()); return Result.Cancelled; }
            double top = range[0].Value, bottom = range[1].Value;

            // ---- gather grids ----
            List<Grid> grids;
            // Scope is chosen by comparing the combo text with the same localized strings used to
            // fill it, so both places must use matching strings.
            if (ScopeCombo.SelectedText == UiStrings.Selected_grids())
            {
                // A null result from the pick ends the command as cancelled, while an empty list
                // falls through to the no-grids message.
                grids = Pick.Elements<Grid>(uidoc, UiStrings.Select_grids_to_extend_in_the_model_then_press_Finish__());
                if (grids == null) return Result.Cancelled;
            }
            else if (ScopeCombo.SelectedText == UiStrings.All_grids_in_the_project())
            {
                grids = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().ToList();
            }
            else
            {
                // Passing the active view's id limits the collector to grids in that view.
                grids = new FilteredElementCollector(doc, doc.ActiveView.Id).OfClass(typeof(Grid)).Cast<Grid>().ToList();
            }
            if (grids.Count == 0)
            {
                BetaToast.Show(app.MainWindowHandle, UiStrings.Extend_grids_(), UiStrings.there_were_no_grids_in_the_selected_elements(), BetaToast.Kind.Warning);
                return Result.Cancelled;
            }

            // ---- apply ----
            int done = 0;
            List<string> problems = new List<string>();
            // Every grid is changed inside this single transaction, so the whole run is one undo
            // step.
            using (Transaction tx = new Transaction(doc, UiStrings.Extend_grids_to_levels_()))
            {
                tx.Start();
                BetaBusy.Total(grids.Count);
                foreach (Grid grid in grids)
                {
                    BetaBusy.Step();
                    // Each grid is tried separately, so one failing grid adds a "name + message"
                    // entry and the loop continues.
                    try { grid.SetVerticalExtents(top, bottom); done++; }
                    catch (Exception ex) { problems.Add(grid.Name + UiStrings.Error_separator() + ex.Message); }
                }
                // The commit runs even when some grids failed, keeping the ones that succeeded.
                tx.Commit();
            }

            // Fmt multiplies feet by 0.3048 for the metre text. For example, 3.438 ft shows as
            // about 1.048 m.
            BetaToast.Report(app.MainWindowHandle, UiStrings.Extend_grids_(),
                UiStrings.Extended() + done + UiStrings.grids_() + Fmt(top) + UiStrings.Range_separator() + Fmt(bottom) + UiStrings.Range_suffix(), problems,
                UiStrings.If_the_grids_were_already_to_those_levels_thats_all(), null);
            return Result.Succeeded;
        }

        sealed class GridLevel
        {
            public Level Level;
            /// <summary>
            /// The level name doubles as the combo's display text and the key that SetItems uses to
            /// preselect an item.
            /// </summary>
            public override string ToString() { return Level.Name; }
        }

        /// <summary>Decimal feet → metres text.</summary>
        static string Fmt(double ft) { return (ft * 0.3048).ToString(UiStrings.Number_format()) + UiStrings.Metre_unit(); }
    }
}
