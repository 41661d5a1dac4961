/*
 * Builds a dialog that creates structural types in bulk from the sheets of an Excel workbook, then
 * duplicates and sizes those types inside one Revit transaction. Each product row pairs a sheet
 * with a base type: the sheet's first column gives the type name and the next numeric columns give
 * its dimensions. When the chosen file changes, the sheet lists are refilled and the preview
 * recounts the rows it can read. Once the dialog is accepted, ReadSheet scales and validates each
 * enabled sheet, each result is named from its values, and the base type is either duplicated or
 * reused by name. SetParam then writes the values in feet, and the collected results and errors
 * are shown in a toast or a report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using Localization;
using CheckBox = System.Windows.Controls.CheckBox;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using Grid = System.Windows.Controls.Grid;
using GridLength = System.Windows.GridLength;
using GridUnitType = System.Windows.GridUnitType;
using Thickness = System.Windows.Thickness;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Visibility = System.Windows.Visibility;

namespace ZensaRen.Commands;

/// <summary>
/// Creates structural types in bulk from Excel sheets: for each enabled product it
/// duplicates a chosen base type per named row and sets its dimension parameters.
/// One dialog handles columns, beams, foundations, foundation slabs and walls.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class DefineTypesCommand : LicensedCommand
{
    /// <summary>
    /// Configuration and live controls for one product row in the dialog; the rows are filled in
    /// ExecuteLicensed and read again after the dialog closes.
    /// </summary>
    private sealed class TypeRow
    {
        public string Title = null!;
        public string MatchName = null!;
        public string Subtitle = null!;
        /// <summary>
        /// How many numeric sheet columns after the name are required; the values array gets one
        /// extra slot when OptionalParamNames is set.
        /// </summary>
        public int DimensionCount;
        /// <summary>
        /// One candidate parameter-name list per dimension, indexed like the values array; slab
        /// rows never read it, because they call SetSlabThickness instead.
        /// </summary>
        public string[][] ParamNameLists = null!;
        /// <summary>
        /// Order in which values appear in a generated type name; it does not affect which
        /// parameter receives which value.
        /// </summary>
        public int[] ColumnIndexes = null!;
        public bool IsSlab;
        public CheckBox EnableCheck = null!;
        /// <summary>
        /// An extra parameter written only when the sheet gives a positive value after the required
        /// dimensions.
        /// </summary>
        public string[]? OptionalParamNames;
        /// <summary>
        /// Replaces the default name suffix built from ColumnIndexes when set.
        /// </summary>
        public Func<double[], string>? FormatValues;
        public string[]? MatchKeywords;
        /// <summary>
        /// Candidate base types, with TypeItem as the element; the same list feeds the combo and
        /// the name lookup for existing types.
        /// </summary>
        public List<object> Items = null!;
        public ComboField SheetCombo = null!;
        public ComboField TypeCombo = null!;
    }

    /// <summary>Combo item backed by a type that has no custom <c>ToString</c>.</summary>
    private sealed class TypeItem
    {
        /// <summary>
        /// Wraps the element so the combo can show it and so Selected&lt;TypeItem&gt;() can recover
        /// it after the dialog closes.
        /// </summary>
        public ElementType Element = null!;

        /// <summary>
        /// For family symbols the text is the family name, a separator and the type name;
        /// PreferredBase searches this exact text and returns it as the preselected entry.
        /// </summary>
        public override string ToString()
            => $"{(Element is FamilySymbol f ? f.FamilyName + UiStrings.acM() : UiStrings.Cb())}{Element.Name}";
    }

    /// <summary>
    /// The unit choices; the factor computed after the dialog compares the selection against two of
    /// these entries.
    /// </summary>
    private static readonly string[] LenUnits = { UiStrings.RO(), UiStrings.VC(), UiStrings.Vb() };
    /// <summary>
    /// Candidate parameter names for the first dimension of column and beam rows, tried in order by
    /// SetParam.
    /// </summary>
    private static readonly string[] DDim = { UiStrings.FT(), UiStrings.Ft(), UiStrings.FU(), UiStrings.Fu(), UiStrings.FV() };
    private static readonly string[] BHint = { UiStrings.Fv(), UiStrings.FW(), UiStrings.Fw(), UiStrings.FX(), UiStrings.Fx(), UiStrings.UH() };
    private static readonly string[] CBHint = { UiStrings.Ft(), UiStrings.FU(), UiStrings.FT(), UiStrings.FV() };
    private static readonly string[] WBHint = { UiStrings.VI(), UiStrings.rs(), UiStrings.Vi(), UiStrings.VJ() };
    private static readonly string[] GBHint = { UiStrings.Vj(), UiStrings.sA(), UiStrings.Fv(), UiStrings.FX(), UiStrings.tM() };
    /// <summary>
    /// Besides listing names, this array instance is what SetParam compares by reference to enable
    /// its fallback search.
    /// </summary>
    private static readonly string[] DName = { UiStrings.Ug(), UiStrings.Ub(), UiStrings.UH(), UiStrings.Fx(), UiStrings.VK(), UiStrings.FT(), UiStrings.Uh(), UiStrings.Vk(), UiStrings.Vg() };
    private static readonly string[] SDim = { UiStrings.VI(), UiStrings.VL(), UiStrings.rs(), UiStrings.Vi(), UiStrings.Vl(), UiStrings.VM() };

    /// <summary>
    /// Builds the rows, shows the dialog, and after OK processes each enabled row inside a single
    /// transaction. It returns Cancelled when there is no project document, when the dialog is
    /// cancelled, or when no row ran.
    /// </summary>
    protected override Result ExecuteLicensed(ExternalCommandData commandData,
                                              ref string message, ElementSet elements)
    {
        var uiApp = commandData.Application;
        var doc = uiApp.ActiveUIDocument?.Document;
        // Family documents are rejected, because the rows collect project types such as floor and
        // wall types.
        if (doc == null || doc.IsFamilyDocument)
        {
            TaskDialog.Show(UiStrings.uo(), UiStrings.RA());
            return Result.Cancelled;
        }

        // List order sets both the order of the dialog rows and the order in which rows are
        // processed and reported.
        var Rows = new List<TypeRow>();

        Rows.Add(new TypeRow
        {
            Title = UiStrings.ak(), MatchName = UiStrings.aL(),
            Subtitle = UiStrings.TR(),
            DimensionCount = 2, ParamNameLists = new[] { DDim, BHint }, ColumnIndexes = new[] { 0, 1 },
            Items = Symbols(doc, BuiltInCategory.OST_StructuralColumns),
        });
        // A one-dimension column row: its name suffix comes from FormatValues, and its default
        // base type comes from keyword matching.
        Rows.Add(new TypeRow
        {
            Title = UiStrings.uP(), MatchName = UiStrings.up(),
            Subtitle = UiStrings.uQ(),
            DimensionCount = 1, ParamNameLists = new[] { DName }, ColumnIndexes = new[] { 0 },
            FormatValues = v => UiStrings.UH() + Fmt(v[0]),
            MatchKeywords = new[] { UiStrings.ap(), UiStrings.uq(), UiStrings.uR() },
            Items = Symbols(doc, BuiltInCategory.OST_StructuralColumns),
        });
        Rows.Add(new TypeRow
        {
            Title = UiStrings.at(), MatchName = UiStrings.ur(),
            Subtitle = UiStrings.av(),
            DimensionCount = 2, ParamNameLists = new[] { DDim, BHint }, ColumnIndexes = new[] { 0, 1 },
            Items = Symbols(doc, BuiltInCategory.OST_StructuralFraming),
        });
        // The only row with an optional value, so its values arrays have two slots and a missing
        // second value stays 0.
        Rows.Add(new TypeRow
        {
            Title = UiStrings.aH(), MatchName = UiStrings.uS(),
            Subtitle = UiStrings.ah(),
            DimensionCount = 1, ParamNameLists = new[] { DName }, ColumnIndexes = new[] { 0 },
            OptionalParamNames = SDim, FormatValues = v => UiStrings.UH() + Fmt(v[0]),
            MatchKeywords = new[] { UiStrings.uS(), UiStrings.Sf() },
            Items = Symbols(doc, BuiltInCategory.OST_StructuralFoundation),
        });
        // ColumnIndexes {1,0,2} lists the second sheet value first in the name. For example,
        // values [2000,1500,600] give name parts 1500, 2000, 600, while the parameters are still
        // set in order: 2000 to the first list, 1500 to the second, 600 to the third.
        Rows.Add(new TypeRow
        {
            Title = UiStrings.aE(), MatchName = UiStrings.aA(), Subtitle = UiStrings.us(),
            DimensionCount = 3,
            ParamNameLists = new[] { CBHint, WBHint, GBHint },
            ColumnIndexes = new[] { 1, 0, 2 },
            Items = Symbols(doc, BuiltInCategory.OST_StructuralFoundation),
        });
        // Floor types are limited to those TypeTools.IsFoundationSlab accepts. The null
        // ParamNameLists entry is never read, because IsSlab routes the value to SetSlabThickness.
        Rows.Add(new TypeRow
        {
            Title = UiStrings.uT(), MatchName = UiStrings.ut(), Subtitle = UiStrings.BG(), IsSlab = true,
            DimensionCount = 1, ParamNameLists = new string[1][], ColumnIndexes = new[] { 0 },
            Items = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(FloorType)).Cast<FloorType>()
                .Where(TypeTools.IsFoundationSlab)
                .OrderBy(f => f.Name)
                .Select(f => (object)new TypeItem { Element = f }).ToList(),
        });
        // Only basic walls are offered, so curtain and stacked wall types never act as a base.
        Rows.Add(new TypeRow
        {
            Title = UiStrings.BE(), MatchName = UiStrings.uU(), Subtitle = UiStrings.Be(), IsSlab = true,
            DimensionCount = 1, ParamNameLists = new string[1][], ColumnIndexes = new[] { 0 },
            Items = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(WallType)).Cast<WallType>()
                .Where(w => w.Kind == WallKind.Basic)
                .OrderBy(w => w.Name)
                .Select(w => (object)new TypeItem { Element = w }).ToList(),
        });

        var dlg = new BetaDialog(UiStrings.uo(), UiStrings.uu(), UiStrings.hK(), UiStrings.W(), uiApp.MainWindowHandle)
        {
            Width = 640,
        };
        dlg.AddSection(UiStrings.Sj());
        var FileInput = dlg.File(UiStrings.uV(), UiStrings.uv(), UiStrings.uW());
        dlg.AddRow(FileInput);
        var unit = dlg.Combo(UiStrings.uw(), UiStrings.Gn());
        unit.SetItems(LenUnits, UiStrings.RO());
        dlg.AddRow(unit);
        // Checked by default, which makes ReadSheet skip the first sheet row.
        var HasHeaderRow = dlg.AddCheck(UiStrings.uX(), UiStrings.ux(), true);

        dlg.AddSection(UiStrings.RJ());

        // Shared four-column layout, used for both the header and every product row: a fixed 140
        // px check box column, the sheet combo, an 8 px spacer, and a wider base-type combo.
        Grid NewPanelRow()
        {
            var heads = new Grid { Margin = new Thickness(0, 0, 0, 3) };
            heads.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            heads.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            heads.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            heads.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.8, GridUnitType.Star) });
            return heads;
        }
        var headRow = NewPanelRow();
        // Header labels go into columns 0, 1 and 3; column 2 stays empty as the spacer.
        foreach (var (h, col) in new[]
                 { (UiStrings.sM(), 0), (UiStrings.uY(), 1), (UiStrings.uy(), 3) })
        {
            var tb = new System.Windows.Controls.TextBlock
            {
                Text = h,
                Foreground = BetaDialog.Muted,
                FontSize = 11,
            };
            Grid.SetColumn(tb, col);
            headRow.Children.Add(tb);
        }
        dlg.AddElement(headRow);

        foreach (var sp in Rows)
        {
            var panelRow = NewPanelRow();
            var block = new System.Windows.Controls.StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
            };
            panelRow.Children.Add(block);
            dlg.AddElement(panelRow);

            // The check box is created between AddTo(block) and AddTo(null), which point the
            // dialog at this row's stack panel and then reset that target.
            dlg.AddTo(block);
            sp.EnableCheck = dlg.AddCheck(sp.Title, sp.Subtitle + UiStrings.qb(), true);
            sp.EnableCheck.Margin = new Thickness(0);
            dlg.AddTo(null);

            sp.SheetCombo = dlg.Combo(sp.Title + UiStrings.JR(), sp.Subtitle + UiStrings.uY());
            // The first child of each combo root is collapsed below, since the header row already
            // labels these columns.
            sp.TypeCombo = dlg.Combo(sp.Title + UiStrings.uZ(), sp.Subtitle + UiStrings.uz());
            ((System.Windows.Controls.StackPanel)sp.SheetCombo.Root).Children[0].Visibility
                = Visibility.Collapsed;
            ((System.Windows.Controls.StackPanel)sp.TypeCombo.Root).Children[0].Visibility
                = Visibility.Collapsed;

            // The placeholder entry comes first. Choosing it in either combo later means the row
            // is skipped, because it is not a TypeItem and the sheet check tests for it.
            var bases = new List<object> { UiStrings.VA() };
            bases.AddRange(sp.Items);
            sp.TypeCombo.SetItems(bases, PreferredBase(sp));
            Grid.SetColumn(sp.SheetCombo.Root, 1);
            Grid.SetColumn(sp.TypeCombo.Root, 3);
            panelRow.Children.Add(sp.SheetCombo.Root);
            panelRow.Children.Add(sp.TypeCombo.Root);
        }

        // Starts empty and is overwritten by UpdateSampleText or by a sheet-list error.
        var PreviewText = dlg.AddHint(UiStrings.Cb());
        // When unchecked, a type whose generated name already exists is left untouched and not
        // counted.
        var keepParams = dlg.AddCheck(UiStrings.Va(), UiStrings.VB(), true);

        // Rereads every eligible sheet with factor 1 just to count its valid rows; the unit does
        // not matter here because only the count is shown. A sheet that throws is left out of the
        // preview rather than stopping the refresh.
        void UpdateSampleText()
        {
            var done = new List<string>();
            foreach (var sp in Rows)
            {
                if (sp.EnableCheck.IsChecked == true
                    && sp.SheetCombo.SelectedText != null && sp.SheetCombo.SelectedText != UiStrings.VA()
                    && sp.TypeCombo.SelectedText != UiStrings.VA())
                {
                    try
                    {
                        var rows = ReadSheet(FileInput.Path, sp, HasHeaderRow.IsChecked == true, 1, out _);
                        done.Add(sp.Title + UiStrings.dy() + rows.Count);
                    }
                    catch
                    {
                    }
                }
            }
            PreviewText.Text = done.Count == 0
                ? UiStrings.acO()
                : string.Join(UiStrings.Cm(), done) + UiStrings.acn();
        }

        // Runs when the file path changes. It rebuilds every sheet combo and preselects a sheet:
        // first an exact trimmed, case-insensitive match of MatchName, then a trimmed prefix
        // match. For example, with MatchName "Abc" and sheets "Abc-old" and " abc ", the exact
        // match " abc " wins even though it is listed later.
        void RefreshSheetChoices(string path)
        {
            List<string> names;
            // If the workbook cannot be opened, the error goes to the preview and the combos keep
            // their earlier items.
            try { names = XlsxReader.SheetNames(path); }
            catch (Exception e) { PreviewText.Text = UiStrings.eF() + e.Message; return; }
            foreach (var Row in Rows)
            {
                var items = new List<object> { UiStrings.VA() };
                items.AddRange(names);
                var match = names.FirstOrDefault(n => string.Equals(n.Trim(), Row.MatchName,
                                StringComparison.OrdinalIgnoreCase))
                            ?? names.FirstOrDefault(n => n.Trim().StartsWith(
                                Row.MatchName, StringComparison.OrdinalIgnoreCase));
                Row.SheetCombo.SetItems(items, match ?? UiStrings.VA());
            }
            UpdateSampleText();
        }
        FileInput.Changed += RefreshSheetChoices;

        foreach (var Row in Rows)
        {
            Row.SheetCombo.Box.SelectionChanged += (_, __) => UpdateSampleText();
            Row.TypeCombo.Box.SelectionChanged += (_, __) => UpdateSampleText();
            // Enables or disables a row's combos together with its check box and refreshes the
            // preview, so disabled rows drop out of the count.
            void SyncRowControls()
            {
                var on = Row.EnableCheck.IsChecked == true;
                Row.SheetCombo.Box.IsEnabled = Row.TypeCombo.Box.IsEnabled = on;
                UpdateSampleText();
            }
            Row.EnableCheck.Checked += (_, __) => SyncRowControls();
            Row.EnableCheck.Unchecked += (_, __) => SyncRowControls();
            // Sets the initial enabled state, because the Checked and Unchecked handlers only fire
            // on later changes.
            Row.SheetCombo.Box.IsEnabled = Row.TypeCombo.Box.IsEnabled = Row.EnableCheck.IsChecked == true;
        }
        HasHeaderRow.Click += (_, __) => UpdateSampleText();
        // Raises the initial file notification, so the handlers above run before the dialog is
        // shown.
        FileInput.RaiseInitial();
        if (!dlg.ShowModal()) return Result.Cancelled;

        // Values are multiplied by this factor before the division by 304.8. For example, a cell
        // of 0.4 with factor 1000 becomes 400, and 400 / 304.8 ≈ 1.312 feet in Revit's internal
        // units.
        double factor = unit.SelectedText == UiStrings.Vb() ? 1000.0
                      : unit.SelectedText == UiStrings.VC() ? 10.0
                      : 1.0;
        bool keep = keepParams.IsChecked == true;

        var done2 = new List<string>();
        var bad = new List<string>();
        // Counts types whose optional value had no matching parameter; those types are still
        // created.
        int noSlot = 0;
        // Progress advances once per row, including rows that are skipped.
        BetaBusy.Total(Rows.Count);
        // All rows share one transaction, which is committed even if some entries failed, so every
        // type that succeeded is kept.
        using (var tx = new Transaction(doc, UiStrings.Vc()))
        {
            tx.Start();
            foreach (var Row in Rows)
            {
                BetaBusy.Step();
                // A row runs only if it is enabled, its base combo holds a real TypeItem, and a
                // sheet other than the placeholder is chosen.
                if (Row.EnableCheck.IsChecked != true
                    || !(Row.TypeCombo.Selected<TypeItem>() is { } refBase)
                    || Row.SheetCombo.SelectedText == null || Row.SheetCombo.SelectedText == UiStrings.VA())
                    continue;
                List<KeyValuePair<string, double[]>> rows;
                Dictionary<string, ElementType> byName;
                try
                {
                    // A read failure for the whole sheet is recorded under the row title and skips
                    // only this row.
                    rows = ReadSheet(FileInput.Path, Row, HasHeaderRow.IsChecked == true, factor, out var locBad);
                    bad.AddRange(locBad.Select(m => Row.Title + UiStrings.ce() + m));
                }
                catch (Exception ex)
                {
                    bad.Add(Row.Title + UiStrings.dy() + ex.Message);
                    continue;
                }
                // Existing names are matched case-insensitively. Family rows consider only types
                // of the base type's family, while slab and wall rows consider every listed type.
                // Names created below are added too, so a repeated sheet name reaches the keep
                // branch instead of duplicating again.
                byName = new Dictionary<string, ElementType>(StringComparer.OrdinalIgnoreCase);
                foreach (var o in Row.Items.OfType<TypeItem>())
                    if (Row.IsSlab || ((FamilySymbol)o.Element).Family.Id == ((FamilySymbol)refBase.Element).Family.Id)
                        byName[o.Element.Name] = o.Element;
                int created = 0, changed = 0;
                foreach (var Entry in rows)
                {
                    // For example, key "C1" with values [400,600] and no FormatValues gives "C1",
                    // the separator, "400", the joiner, "600" and the closing text.
                    var name = Entry.Key + UiStrings.hi()
                        + (Row.FormatValues != null ? Row.FormatValues(Entry.Value)
                           : string.Join(UiStrings.qn(), Row.ColumnIndexes.Select(i => Fmt(Entry.Value[i]))))
                        + UiStrings.hJ();
                    try
                    {
                        // Duplicate creates the new type from the chosen base. An existing name is
                        // either skipped or counted as changed, depending on keep.
                        if (!byName.TryGetValue(name, out var et))
                        {
                            et = refBase.Element.Duplicate(name);
                            byName[name] = et; created++;
                        }
                        else if (!keep) continue;
                        else changed++;

                        // Sheet values are in millimetres after the factor, so dividing by 304.8
                        // gives feet.
                        if (Row.IsSlab)
                            TypeTools.SetSlabThickness((HostObjAttributes)et, Entry.Value[0] / 304.8);
                        else
                            for (int d = 0; d < Row.DimensionCount; d++)
                                SetParam(et, Row.ParamNameLists[d], Entry.Value[d] / 304.8, name);
                        // A zero means the optional cell was missing, non-numeric or not positive,
                        // so nothing is written.
                        if (Row.OptionalParamNames != null && Entry.Value[Row.DimensionCount] > 0)
                        {
                            try { SetParam(et, Row.OptionalParamNames, Entry.Value[Row.DimensionCount] / 304.8, name); }
                            catch (InvalidOperationException) { noSlot++; }
                        }
                    }
                    catch (Exception ex) { bad.Add(name + UiStrings.dy() + ex.Message); }
                }
                // Each processed row adds a created count, plus a changed count only when some
                // existing types were updated.
                done2.Add(Row.Title + UiStrings.dy() + created + UiStrings.VD()
                    + (changed > 0 ? UiStrings.ct() + changed + UiStrings.Vd() : UiStrings.Cb()));
            }
            tx.Commit();
        }

        // No row got past the skip checks, so nothing was attempted and the command reports a
        // warning instead of success.
        if (done2.Count == 0)
        {
            Ui.BetaToast.Show(uiApp.MainWindowHandle, UiStrings.uo(), UiStrings.VE(), Ui.BetaToast.Kind.Warning);
            return Result.Cancelled;
        }

        var layerNote = noSlot > 0 ? noSlot + UiStrings.Ve() : null;
        // With no errors, a success toast shows the summary and the optional note; otherwise a
        // report lists the errors with the note appended.
        if (bad.Count == 0)
            Ui.BetaToast.Show(uiApp.MainWindowHandle, UiStrings.uo(),
                string.Join(UiStrings.bV(), done2), Ui.BetaToast.Kind.Success,
                layerNote is null ? null : new[] { layerNote });
        else
            Ui.BetaToast.Report(uiApp.MainWindowHandle, UiStrings.uo(),
                string.Join(UiStrings.bV(), done2),
                layerNote is null ? bad : bad.Concat(new[] { layerNote }).ToList(),
                UiStrings.rk());
        return Result.Succeeded;
    }

    /// <summary>Reads a sheet: first cell = name, next numeric cells in order = dims
    /// (+ one optional value when the row declares optional parameters). Returns kept rows
    /// and reports the rejected ones.</summary>
    private static List<KeyValuePair<string, double[]>> ReadSheet(string file, TypeRow sp,
        bool keepHeaders, double factor, out List<string> bad)
    {
        // Reads the whole sheet chosen in the row's combo. A row whose name cell is empty is
        // skipped without being reported.
        bad = new List<string>();
        var rows = new List<KeyValuePair<string, double[]>>();
        var cells = XlsxReader.ReadSheet(file, sp.SheetCombo.SelectedText!);
        // With a header row, reading starts at index 1.
        for (int r = keepHeaders ? 1 : 0; r < cells.Count; r++)
        {
            var row = cells[r];
            var name = row.Length > 0 ? (row[0] ?? UiStrings.Cb()).Trim() : UiStrings.Cb();
            if (name.Length == 0) continue;
            // Unfilled slots stay 0, which the optional-value check relies on.
            var dims = new double[sp.DimensionCount + (sp.OptionalParamNames != null ? 1 : 0)];
            bool ok = true;
            for (int d = 0; d < sp.DimensionCount && ok; d++)
            {
                // A missing, non-numeric or non-positive required value rejects the whole row.
                // Values are scaled and rounded to 3 decimals, so 0.4567 with factor 1000 becomes
                // 456.7.
                if (row.Length <= d + 1 || !XlsxReader.TryNumber(row[d + 1], out var v) || v <= 0)
                { ok = false; break; }
                dims[d] = Math.Round(v * factor, 3);
            }
            // An invalid optional value does not reject the row; its slot simply stays 0.
            if (ok && sp.OptionalParamNames != null && row.Length > sp.DimensionCount + 1
                && XlsxReader.TryNumber(row[sp.DimensionCount + 1], out var lp) && lp > 0)
                dims[sp.DimensionCount] = Math.Round(lp * factor, 3);
            // A rejected row is reported with a 1-based sheet row number (r + 1) and its name.
            if (ok) rows.Add(new KeyValuePair<string, double[]>(name, dims));
            else bad.Add(UiStrings.VF() + (r + 1) + UiStrings.dU() + name + UiStrings.Vf());
        }
        return rows;
    }

    /// <summary>Sets the first writable length parameter from the candidate list; for the
    /// slab name list it falls back to any writable length parameter with a matching name.</summary>
    private static void SetParam(Element el, string[] candidates, double value, string label)
    {
        // Writes to the first candidate that exists on the element, is writable and stores a
        // double; the list order sets the priority.
        foreach (var n in candidates)
        {
            var q = el.LookupParameter(n);
            if (q != null && !q.IsReadOnly && q.StorageType == StorageType.Double)
            { q.Set(value); return; }
        }
        // A reference comparison, so the fallback runs only for the DName array itself, not for
        // another array with the same names.
        if (candidates == DName)
            foreach (Parameter q in el.Parameters)
            {
                var qn = q.Definition?.Name ?? UiStrings.Cb();
                // The first text is matched without regard to case, the second with exact ordinal
                // comparison; the first writable double parameter that matches either one is set.
                bool match = qn.IndexOf(UiStrings.VG(), StringComparison.OrdinalIgnoreCase) >= 0
                          || qn.IndexOf(UiStrings.Vg(), StringComparison.Ordinal) >= 0;
                if (q.IsReadOnly || q.StorageType != StorageType.Double || !match) continue;
                q.Set(value); return;
            }
        // Callers rely on this exception type to tell a missing parameter apart from other
        // failures. The message lists the first candidate and then the rest, so candidates must
        // not be empty.
        throw new InvalidOperationException(UiStrings.VH() + candidates[0] + UiStrings.Vh()
            + string.Join(UiStrings.ct(), candidates.Skip(1)) + UiStrings.du());
    }

    /// <summary>
    /// Sorted by family and then type name, so the combo groups the types of each family together.
    /// </summary>
    private static List<object> Symbols(Document doc, BuiltInCategory cat)
        => new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(cat)
            .Cast<FamilySymbol>()
            .OrderBy(f => f.FamilyName)
            .ThenBy(f => f.Name)
            .Select(f => (object)new TypeItem { Element = f }).ToList();

    /// <summary>Prefills the base-type combo with the best family for the product.</summary>
    private static string PreferredBase(TypeRow Row)
    {
        // Rows with keywords preselect the first item whose display text contains any keyword, or
        // the placeholder when none does.
        if (Row.MatchKeywords != null)
            return Row.Items.OfType<TypeItem>()
                       .FirstOrDefault(Type => Row.MatchKeywords.Any(h =>
                           Type.ToString().IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0))?.ToString()
                   ?? UiStrings.VA();
        // Otherwise three search texts are tried in turn, and the first item is the last resort;
        // an empty list yields the placeholder.
        TypeItem? Find(Func<TypeItem, bool> f) => Row.Items.OfType<TypeItem>().FirstOrDefault(f);
        var ref_ = Find(o => o.ToString().IndexOf(UiStrings.tX(), StringComparison.OrdinalIgnoreCase) >= 0)
                   ?? Find(o => o.ToString().IndexOf(UiStrings.acm(), StringComparison.OrdinalIgnoreCase) >= 0)
                   ?? Find(o => o.ToString().IndexOf(UiStrings.acN(), StringComparison.OrdinalIgnoreCase) >= 0)
                   ?? Find(_ => true);
        return ref_?.ToString() ?? UiStrings.VA();
    }

    /// <summary>
    /// Values within 1e-6 of a whole number print without decimals, so 400.0000001 gives "400";
    /// other values use the format string with the invariant culture, so the decimal separator does
    /// not depend on the system culture.
    /// </summary>
    private static string Fmt(double mm)
    {
        if (Math.Abs(mm - Math.Round(mm)) < 1e-6)
            return Math.Round(mm).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return mm.ToString(UiStrings.hj(), System.Globalization.CultureInfo.InvariantCulture);
    }
}
