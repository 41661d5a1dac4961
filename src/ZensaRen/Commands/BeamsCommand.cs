/*
 * Builds beam elements from curves on a chosen CAD layer. ExecuteLicensed checks the document,
 * then gathers families and levels. It builds a modal dialog whose layer picker drives a live
 * preview that turns the curves into axes. Once the dialog is accepted, the axes are recomputed.
 * Inside one transaction, each axis is matched against beams already on the chosen level and
 * either skipped or placed with a type from TypeMaker. Errors and collected warnings go into a
 * report toast; otherwise a success toast shows the counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Infrastructure;
using static ZensaRen.Infrastructure.BeamTools;
using static ZensaRen.Infrastructure.Existing;
using ZensaRen.Ui;

namespace ZensaRen.Commands
{
    // Structural beams from a floorplan layer: pick layer → family + Z → Accept.

    [Transaction(TransactionMode.Manual)]
    public class BeamsCommand : LicensedCommand
    {
        /// <summary>
        /// Overridable labels and switches; Hidden and Inverted pick other dialog fields, offset
        /// rules and TypeMaker settings further down.
        /// </summary>
        protected virtual string Title { get { return Localization.UiStrings.at(); } }
        protected virtual string Noun { get { return Localization.UiStrings.av(); } }
        protected virtual string Prefix { get { return Localization.UiStrings.FU(); } }
        protected virtual bool Hidden { get { return false; } }
        protected virtual string[] LayerGuesses { get { return new[] { Localization.UiStrings.av(), Localization.UiStrings.Sg(), Localization.UiStrings.SH() }; } }
        protected virtual bool Inverted { get { return false; } }

        /// <summary>
        /// Feet per millimetre (1 / 304.8). Revit keeps lengths in feet internally, so millimetre
        /// values from the dialog are multiplied by this and feet are divided by it.
        /// </summary>
        private const double MmToFt = 0.0032808398950131233;

        // The most common floor thickness on the level, 300 when there is none.

        private static double SlabThickness(Document doc, Level level)
        {
            // Thicknesses are rounded to whole millimetres before grouping so nearly equal values
            // count together. Floors without a positive thickness are ignored. When two
            // thicknesses are equally common, the thicker wins: 200, 200, 250, 250 gives 250.
            return (from floor in new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>()
                    where floor.LevelId == level.Id
                    let p = floor.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)
                    where p != null && p.HasValue && p.AsDouble() > 0.0
                    select Math.Round(p.AsDouble() / MmToFt))
                   .GroupBy(t => t).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key)
                   .FirstOrDefault()?.Key ?? 300.0;
        }

        /// <summary>
        /// Returns Failed when there is no project document, no beam family, no CAD to pick, the
        /// dialog is cancelled or no axes are found. Otherwise it returns Succeeded, even when some
        /// placements failed and were only reported.
        /// </summary>
        protected override Result ExecuteLicensed(
          ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication ui = commandData.Application;
            UIDocument ui2 = ui.ActiveUIDocument;
            Document document = ui2 != null ? ui2.Document : null;
            if (document == null || document.IsFamilyDocument)
            {
                TaskDialog.Show(Title, Localization.UiStrings.RA());
                return Result.Failed;
            }
            List<FamilyItem> families = Infrastructure.BeamTools.Families(document);
            if (families.Count == 0)
            {
                TaskDialog.Show(Title, Localization.UiStrings.Sh());
                return Result.Failed;
            }
            // Levels are sorted by elevation and wrapped so the combo shows each level's name.
            var levels = (from Level l in new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
                orderby l.Elevation
                select new LevelItem
                {
                    Level = l
                }).ToList();
            // When choosing the dialog subtitle, Hidden is checked before Inverted.
            var betaDialog = new ZensaRen.Ui.BetaDialog(Title, Hidden ? Localization.UiStrings.SJ() : Inverted ? Localization.UiStrings.Si() : Localization.UiStrings.SI(), Localization.UiStrings.hK(), Title.Replace(Localization.UiStrings.Ej(), Localization.UiStrings.Cb()), ui.MainWindowHandle);
            betaDialog.AddSection(Localization.UiStrings.Sj());
            var cadLayerPicker = new CadLayerPicker(betaDialog, ui2, Title + Localization.UiStrings.SK(), LayerGuesses);
            // Without any CAD in the picker there is nothing to trace, so the command stops before
            // showing the dialog.
            if (!cadLayerPicker.HasCad)
            {
                TaskDialog.Show(Title, Localization.UiStrings.Sk() + Noun + Localization.UiStrings.SL());
                return Result.Failed;
            }
            betaDialog.AddSection(Title);
            var betaField = betaDialog.Combo(Localization.UiStrings.Sl(), Localization.UiStrings.nj());
            // Preselects the first family whose name contains the given text, compared
            // case-insensitively; with no match, null is passed.
            betaField.SetItems(families.Cast<object>(), (families.FirstOrDefault((FamilyItem f) => f.Base.FamilyName.IndexOf(Localization.UiStrings.tX(), StringComparison.OrdinalIgnoreCase) >= 0))?.ToString());
            NumberField numberField;
            // Hidden puts the family combo on its own row and uses the spacing field shared with
            // RibsCommand instead of the default 600 size field.
            if (Hidden)
            {
                betaDialog.AddRow(betaField);
                numberField = RibsCommand.AddSpacingField(betaDialog, document, false);
            }
            else
            {
                numberField = betaDialog.Number(Localization.UiStrings.FW(), Localization.UiStrings.RO(), 600.0, Localization.UiStrings.SM());
                betaDialog.AddRow(betaField, numberField);
            }
            // Preselects the active view's level; a prompt text is given to the combo only when
            // that view has no level.
            Level level = document.ActiveView?.GenLevel;
            ComboField elevationField = betaDialog.Combo(Localization.UiStrings.Pi(), ((level != null) ? null : Localization.UiStrings.nK()));
            elevationField.SetItems(levels.Cast<object>(), (level != null) ? level.Name : null);
            NumberField field = betaDialog.Number(Localization.UiStrings.Sm(), Localization.UiStrings.RO(), 0.0, (Inverted ? null : Localization.UiStrings.SN()));
            betaDialog.AddRow(elevationField, field);

            // For Inverted, gapManual starts true: the offset field is filled with the size minus
            // the most common slab thickness on the selected level. Typing a value turns it false,
            // and clearing the field turns it back on. For example, size 600 with a 200 slab fills
            // 400.
            bool gapManual = Inverted;
            if (Inverted)
            {
                bool syncingGap = false;
                Action syncGap = delegate
                {
                    if (gapManual)
                    {
                        if (elevationField.Selected<LevelItem>() != null
                            && numberField.TryGet(out double value))
                        {
                            // syncingGap keeps this programmatic Text change from reaching the
                            // TextChanged handler below. That handler would otherwise see a
                            // non-empty field and switch gapManual off.
                            syncingGap = true;
                            field.Box.Text = Math.Round(value - SlabThickness(document, elevationField.Selected<LevelItem>().Level)).ToString(CultureInfo.InvariantCulture);
                            syncingGap = false;
                        }
                    }
                };
                // The offset may be left empty so the automatic value can be used when the dialog
                // is accepted.
                field.AllowEmpty = true;
                field.Box.TextChanged += delegate
                {
                    if (!syncingGap) gapManual = field.IsEmpty;
                };
                numberField.Box.TextChanged += delegate { syncGap(); };
                elevationField.Box.SelectionChanged += delegate { syncGap(); };
                // Fills the offset once right away, before any edit.
                syncGap();
            }
            System.Windows.Controls.TextBlock textBlock = betaDialog.AddHint(Localization.UiStrings.Cb());
            // Shared with the preview closure and read again after the dialog closes.
            var axes = new List<Tuple<Curve, double>>();
            var linesCount = 0;
            Action action = delegate
            {
                // Rebuilds the axes from the picker's curves. Curves that are not straight lines
                // are counted separately. Up to eight distinct converted second values are listed,
                // with a trailing marker when there are more.
                var curves = cadLayerPicker.Curves(out var lines);
                axes = Infrastructure.BeamTools.Axes(curves, lines, out linesCount, true);
                var source = (from x in axes
                              select TypeTools.Mm(x.Item2)).Distinct().ToList();
                int count = axes.Count(x => !(x.Item1 is Line));
                textBlock.Text = (axes.Count + Localization.UiStrings.Ej() + Noun + Localization.UiStrings.aCl() + ((count > 0) ? (Localization.UiStrings.dU() + count + Localization.UiStrings.aCM()) : Localization.UiStrings.Cb()) + ((source.Count > 0) ? (Localization.UiStrings.aCm() + string.Join(Localization.UiStrings.ct(), source.Take(8)) + ((source.Count > 8) ? Localization.UiStrings.cO() : Localization.UiStrings.Cb()) + Localization.UiStrings.Zm()) : Localization.UiStrings.Cb())) + Localization.UiStrings.ci() + ((linesCount > 0) ? (Localization.UiStrings.bV() + linesCount + Localization.UiStrings.aCN()) : Localization.UiStrings.Cb());
            };
            cadLayerPicker.Changed += action;
            // The preview runs on every layer change and once now.
            action();
            if (!betaDialog.ShowModal()) return Result.Failed;
            // Recomputed after acceptance so placement uses the picker's final state even if no
            // Changed event followed the last edit.
            action();
            if (axes.Count == 0)
            {
                ZensaRen.Ui.BetaToast.Show(
                    ui.MainWindowHandle,
                    Title,
                    Localization.UiStrings.Sn() + cadLayerPicker.SelectedLayer + Localization.UiStrings.ci(),
                    ZensaRen.Ui.BetaToast.Kind.Warning,
                    null);
                return Result.Failed;
            }
            Level level2 = elevationField.Selected<LevelItem>().Level;
            // The size is rounded to whole millimetres and then converted to feet.
            double num = Math.Round(numberField.Value) * MmToFt;
            // With Inverted and an empty or auto-filled offset, the value is recomputed here
            // rather than read from the field. Size 600 and slab 250 give 350 mm, about 1.148 ft.
            double num2 = ((Inverted && (gapManual || field.IsEmpty)) ? Math.Round(numberField.Value - SlabThickness(document, level2)) : Math.Round(field.Value));
            double num3 = num2 * MmToFt;
            FamilyItem familyItem = betaField.Selected<FamilyItem>();
            int num4 = 0;
            int num5 = 0;
            int num6 = 0;
            var list = new List<string>();
            var list2 = new List<string>();
            Infrastructure.BeamTools.TypeMaker typeMaker;
            using (var transaction = new Transaction(document, Localization.UiStrings.hq() + Title))
            {
                transaction.Start();
                // The last argument is true only in the base command, where neither Hidden nor
                // Inverted is set.
                typeMaker = new TypeMaker(document, familyItem.Base, Prefix, !Hidden && !Inverted);
                // Beams already on the level are loaded once. Each new beam is added back, so
                // repeated axes within this run are caught too.
                var existingBeams = new Infrastructure.Existing.Beams(document, level2);
                ZensaRen.Ui.BetaBusy.Total(axes.Count);
                foreach (var tuple in axes)
                {
                    ZensaRen.Ui.BetaBusy.Step();
                    var curve = tuple.Item1;
                    var x = tuple.Item2;
                    // Match is given the curve, the axis value, the size and the absolute
                    // elevation (level elevation plus offset). Same and Different results are
                    // counted separately and never placed.
                    var hit = existingBeams.Match(curve, x, num, level2.ProjectElevation + num3);
                    if (hit == Hit.Same) { num5++; continue; }
                    if (hit == Hit.Different) { num6++; continue; }
                    // A failed placement is recorded and the loop goes on. Its number counts
                    // attempts so far: after 3 placed and 1 earlier failure, the next failure is
                    // numbered 5.
                    try
                    {
                        Infrastructure.BeamTools.Place(document, curve, typeMaker.Get(x, num), level2, true, num3);
                        existingBeams.Add(curve, x, num, level2.ProjectElevation + num3);
                        num4++;
                    }
                    catch (Exception ex)
                    {
                        list.Add(Title + Localization.UiStrings.Ej() + (num4 + list.Count + 1) + Localization.UiStrings.dy() + ex.Message);
                    }
                }
                // Attached just before Commit; the messages it collects are appended to the report
                // afterwards.
                var warningSwallower = WarningSwallower.Attach(transaction);
                transaction.Commit();
                list.AddRange(warningSwallower.Messages.Select(label => Localization.UiStrings.rl() + label));
            }
            // Inserted at the front; the family message below is inserted after it and so ends up
            // first.
            if (Inverted && num3 <= 0.0) list.Insert(0, Localization.UiStrings.SO() + num2 + Localization.UiStrings.So() + Noun + Localization.UiStrings.SP());
            if (!typeMaker.HasSizeParams) list.Insert(0, (Localization.UiStrings.Sp() + familyItem.Base.FamilyName + Localization.UiStrings.SQ() + Noun + Localization.UiStrings.Sq()));
            Infrastructure.Existing.Notes(list2, list, num5, num6, Noun, Localization.UiStrings.SR());
            // The summary uses the plural form unless exactly one beam was placed. It shows the
            // offset only when it differs from zero by more than 1e-9 ft, with an extra marker for
            // positive values. Skipped and new-type counts appear only when non-zero.
            string head = Localization.UiStrings.Jq() + num4 + Localization.UiStrings.Ej() + Noun + ((num4 == 1) ? Localization.UiStrings.Cb() : Localization.UiStrings.DZ()) + Localization.UiStrings.Sr() + level2.Name + ((Math.Abs(num3) > 1E-09) ? (Localization.UiStrings.SS() + ((num2 > 0.0) ? Localization.UiStrings.Ss() : Localization.UiStrings.Cb()) + num2 + Localization.UiStrings.ST()) : Localization.UiStrings.Cb()) + Localization.UiStrings.ci() + ((num5 + num6 > 0) ? Localization.UiStrings.St() + (num5 + num6) + Localization.UiStrings.SU() : Localization.UiStrings.Cb()) + ((typeMaker.NewTypes > 0) ? Localization.UiStrings.Su() + typeMaker.NewTypes : Localization.UiStrings.Cb());
            // With no errors or warnings, a success toast shows the notes; otherwise the notes
            // follow the errors in one report.
            if (list.Count == 0)
            {
                ZensaRen.Ui.BetaToast.Show(
                    ui.MainWindowHandle,
                    Title,
                    head,
                    ZensaRen.Ui.BetaToast.Kind.Success,
                    ((list2.Count > 0) ? list2 : null));
            }
            else
            {
                ZensaRen.Ui.BetaToast.Report(ui.MainWindowHandle, Title, head, list.Concat(list2).ToList(), Localization.UiStrings.rk(), null);
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Wraps a Level for the combo; ToString gives the name, the same string used to preselect
        /// the active view's level.
        /// </summary>
        private class LevelItem
        {
            public Level Level;

            public override string ToString()
            {
                return Level.Name;
            }
        }
    }
}
