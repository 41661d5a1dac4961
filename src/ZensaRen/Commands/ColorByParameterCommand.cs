/*
 * Colours the elements of one model category by the value of a chosen instance or type parameter,
 * in the active view and in any other views ticked in the dialog, or undoes that colouring.
 * ExecuteLicensed groups the active view's elements by category and builds the dialog. Changing
 * the category or parameter refills the parameter list through CollectSources and the colour table
 * through CollectValues. After the dialog closes, one transaction colours each view, either with
 * per-element overrides or with ApplyViewFilters, which falls back to element overrides when it
 * returns -1. It can then draw a key with BuildColourKeySheet. The ParameterGroup stored in each
 * ColorRow.Tag links a table row back to its value, its elements and its representative parameter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Ui;
using Localization;

namespace ZensaRen.Commands
{
    /// <summary>
    /// Manual mode is needed because the command starts and commits its own Transaction objects
    /// instead of running inside one that Revit opens.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ColorByParameterCommand : LicensedCommand
    {
        // "Color by Parameter": pick a category and a parameter of the elements in the active view,
        // give each distinct value a colour, and every element of that category is coloured by its
        // value, in this view and in every other view ticked in the list. A value with no colour
        // to its right is left out. Optionally a colour key is drawn in a legend or drafting view.

        private const string title = "Color by Parameter";
        private const string featureKey = "ColorByParameter";
        private const string betaTag = "BETA ";
        private const string noValue = "(no value)";

        // solid foreground (projection/cut surface) fill, applied as an element override per view
        private const string colorElementOverride = "Colours on the elements (this view)";
        // the same colouring, but done through view filters: one filter per distinct value
        private const string colorViewFilters = "View filters (kept with the view)";
        private const string colorReset = "Reset all colours";

        private const double oneMmInFeet = 1.0 / 304.8;

        /// <summary>
        /// These categories are never offered in the category list, because the gather loop drops
        /// any element whose category id is in this set.
        /// </summary>
        private static readonly BuiltInCategory[] hostCategories =
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows
        };

        /// <summary>
        /// Checks the active view, gathers its colourable categories, shows the dialog, then either
        /// resets or colours all selected views in one transaction and reports the outcome. It
        /// returns Cancelled when a guard fails, the dialog is dismissed, no parameter is chosen,
        /// or the progress window is cancelled.
        /// </summary>
        protected override Result ExecuteLicensed(ExternalCommandData commandData,
            ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            Document doc = uiApp.ActiveUIDocument?.Document;
            View view = doc?.ActiveView;
            // Family documents and sessions with no active view stop here, before any collector
            // runs.
            if (doc == null || doc.IsFamilyDocument || view == null)
            {
                TaskDialog.Show(UiStrings.ColorByParameterTitle(), UiStrings.ColorByParameterOpenProject());
                return Result.Cancelled;
            }
            // Templates and views that refuse graphics overrides are rejected up front, because
            // SetElementOverrides and SetFilterOverrides would fail on them later.
            if (view.IsTemplate || !view.AreGraphicsOverridesAllowed())
            {
                TaskDialog.Show(UiStrings.ColorByParameterTitle(), UiStrings.ColorByParameterNeedGraphicsView());
                return Result.Cancelled;
            }

            // Model categories shown in this view, each with its elements; imports and the
            // excluded categories are left out.
            var excluded = new HashSet<ElementId>(hostCategories.Select(c => new ElementId(c)));
            // An element is skipped when its category, or that category's parent, has this id.
            var skippedCategoryId = new ElementId((BuiltInCategory)(-2000196));
            var byCategory = new Dictionary<ElementId, CategoryGroup>();
            // The collector is scoped to the active view, so each CategoryGroup holds only
            // elements visible there. The parameter list and the value table are built from these
            // elements alone, while the colouring pass collects each target view's elements again.
            foreach (Element el in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType())
            {
                Category cat = el.Category;
                if (cat == null || cat.CategoryType != CategoryType.Model || excluded.Contains(cat.Id)
                    || el is ImportInstance || cat.Id == skippedCategoryId)
                    continue;
                // Catches subcategories of the skipped category, which the id test on the
                // element's own category misses.
                if (cat.Parent?.Id == skippedCategoryId)
                    continue;
                // Elements are bucketed by category id, and the first element of a category
                // creates its group.
                if (!byCategory.TryGetValue(cat.Id, out CategoryGroup group))
                {
                    group = new CategoryGroup { Category = cat };
                    byCategory[cat.Id] = group;
                }
                group.Elements.Add(el);
            }
            // Sorting by name gives the category combo a stable alphabetical order.
            List<CategoryGroup> categories = byCategory.Values.OrderBy(g => g.Category.Name).ToList();

            // An empty list means every element was filtered out, so there is nothing to offer in
            // the dialog.
            if (categories.Count == 0)
            {
                TaskDialog.Show(UiStrings.ColorByParameterTitle(), UiStrings.ColorByParameterNothingColorable());
                return Result.Cancelled;
            }

            var dialog = new BetaDialog(UiStrings.ColorByParameterTitle(), UiStrings.ColorByParameterHeader(),
                UiStrings.ColorByParameterSubtitle(), UiStrings.BetaTag(),
                uiApp.MainWindowHandle);

            dialog.AddSection(UiStrings.CommonWhat());
            dialog.AddHint(UiStrings.ColorByParameterHintView() + view.Name);
            ComboField categoryBox = dialog.Combo(UiStrings.CommonCategory(), UiStrings.ColorByParameterCategoryHint());
            ComboField parameterBox = dialog.Combo(UiStrings.ColorByParameterParameter(), UiStrings.ColorByParameterParameterHint());
            // The parameter combo is made editable so typing can jump to a parameter in a long
            // list.
            parameterBox.Box.IsEditable = true;
            parameterBox.Box.IsTextSearchEnabled = true;   // type-selects the parameter that starts with what's typed
            dialog.AddRow(categoryBox, parameterBox);

            dialog.AddSection(UiStrings.ColorByParameterColoursSection());
            var colorField = new ColorListField(UiStrings.ColorByParameterEveryValue(), 190);
            dialog.AddRow(colorField);

            dialog.AddSection(UiStrings.ColorByParameterSubtitle());
            // element overrides (default) or view filters
            ComboField applyMode = dialog.Combo(UiStrings.ColorByParameterApplyMode(), UiStrings.ColorByParameterApplyModeHint());
            // Element overrides are preselected. Later code compares SelectedText with the
            // filter-mode string to choose the path.
            applyMode.SetItems(new object[] { UiStrings.ColorByParameterModeOverrides(), UiStrings.ColorByParameterModeFilters() }, UiStrings.ColorByParameterModeOverrides());
            dialog.AddRow(applyMode);

            // Other views that can be coloured too; the active view is always coloured and every
            // other view starts unticked.
            var targetViews = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate
                         && v.Id != view.Id
                         && v.AreGraphicsOverridesAllowed()
                         && (v.ViewType == ViewType.FloorPlan
                             || v.ViewType == ViewType.CeilingPlan
                             || v.ViewType == ViewType.Elevation
                             || v.ViewType == ViewType.Section
                             || v.ViewType == ViewType.ThreeD
                             || v.ViewType == ViewType.EngineeringPlan))
                .OrderBy(v => v.ViewType.ToString())
                .ThenBy(v => v.Name)
                .ToList();

            // Every view listed here passed the template, override and view-type checks above, so
            // colouring it later cannot fail on those grounds.
            ChecklistField alsoColourSheets = dialog.Checklist(UiStrings.ColorByParameterOtherViews(), 100);
            foreach (View other in targetViews)
                alsoColourSheets.Add(other.Name, other, other.ViewType.ToString(), false, true);
            if (targetViews.Count == 0)
                alsoColourSheets.AddEmptyNote(UiStrings.ColorByParameterNoOtherViews());
            dialog.AddRow(alsoColourSheets);

            // Ticked: projection lines keep their own colour.
            CheckBox keepLines = dialog.AddCheck(UiStrings.ColorByParameterKeepLines(),
                UiStrings.ColorByParameterKeepLinesNote(), true);
            CheckBox buildKeySheet = dialog.AddCheck(UiStrings.ColorByParameterKeySheet(),
                UiStrings.ColorByParameterKeySheetNote(), false);
            dialog.AddHint(UiStrings.ColorByParameterUndoHint());
            dialog.AddFooterButton(UiStrings.ColorByParameterResetAll());

            // Refill the parameter lists and the colour table whenever their inputs change.
            var cache = new List<ParameterGroup>();
            // Recomputes the value groups for the current category and parameter and rebuilds the
            // colour table. Each row's Tag is its ParameterGroup, which the apply step casts back.
            // When either selection is missing, the table is emptied.
            Action refreshColors = () =>
            {
                CategoryGroup cat = categoryBox.Selected<CategoryGroup>();
                ColorParameter ps = parameterBox.Selected<ColorParameter>();
                cache = cat == null || ps == null
                    ? new List<ParameterGroup>()
                    : CollectValues(doc, cat, ps);
                colorField.SetRows(cache.Select(pc => new ColorRow { Text = pc.Value, Count = pc.ElementIds.Count, Tag = pc }).ToList());
            };
            // A new category invalidates the parameter list, so the list is refilled first and the
            // colour table is rebuilt after it.
            categoryBox.Box.SelectionChanged += (o, e) =>
            {
                CategoryGroup cat = categoryBox.Selected<CategoryGroup>();
                parameterBox.SetItems(cat == null ? new List<object>() : CollectSources(doc, cat).Cast<object>(), UiStrings.NoParametersFound());
                refreshColors();
            };
            parameterBox.Box.SelectionChanged += (o, e) => refreshColors();

            // Items are set only after both handlers are attached, so a selection made here runs
            // the same refresh path as a user's choice.
            categoryBox.SetItems(categories.Cast<object>(), null);

            // ShowModal returns a nullable bool, and only an explicit true goes on, so closing the
            // window counts as cancel.
            if (dialog.ShowModal() != true)
                return Result.Cancelled;

            CategoryGroup chosenCat = categoryBox.Selected<CategoryGroup>();

            // The footer button is recognised by comparing dialog.Choice with its label text.
            // Reset uses only the view selection and ignores the category and parameter.
            if (dialog.Choice == UiStrings.ColorByParameterResetAll())
            {
                var resetViews = new List<View> { view };
                resetViews.AddRange(alsoColourSheets.CheckedTags().Cast<View>());
                return Reset(uiApp, doc, resetViews);
            }

            // Without a parameter there are no values to match, so nothing is changed.
            ColorParameter chosenParam = parameterBox.Selected<ColorParameter>();
            if (chosenParam == null)
                return Result.Cancelled;
            List<ColorRow> rows = colorField.Rows;

            var badManual = new List<string>();      // problems to report
            var badViews = new List<string>();       // values that view filters could not reach
            string colourKey = null;                 // key view, if one was drawn
            int coloured = 0;
            int viewFilterCount = 0;
            // This is null when the project has no solid fill pattern. RGBAsGraphicsStyle then
            // sets colours without a pattern, and BuildColourKeySheet declines to draw.
            ElementId legendFill = SolidForegroundFill(doc);
            // An unticked "keep lines" box means the projection lines are coloured along with the
            // surfaces.
            bool generalLimit = !keepLines.IsChecked.GetValueOrDefault();

            // Which views to colour: this view first, plus every view ticked in the list.
            var selectedViews = new List<View> { view };
            selectedViews.AddRange(alsoColourSheets.CheckedTags().Cast<View>());

            // Captured here for the summary, which mentions the view count only when more than one
            // view was processed.
            int viewsTotal = selectedViews.Count;
            bool cancelled;

            // The progress window counts one step per selected view. Both the progress window and
            // the transaction are disposed when the block ends.
            using (var progress = new BetaProgress(uiApp.MainWindowHandle, UiStrings.ColorByParameterTitle(), selectedViews.Count, 700))
            using (Transaction tx = new Transaction(doc, UiStrings.ColorByParameterTransaction()))
            {
                tx.Start();

                // Maps each value's text to its override. ToDictionary needs the values to be
                // unique, which holds because CollectValues builds its groups from a dictionary
                // keyed by value.
                var previews = rows.ToDictionary(r => ((ParameterGroup)r.Tag).Value, r => RGBAsGraphicsStyle(r.Color, legendFill, generalLimit));
                bool rejected = false;
                foreach (View target in selectedViews)
                {
                    // Step returns false once the user cancels, which ends the view loop.
                    // progress.Cancelled is read after the loop to decide whether to roll back.
                    if (!progress.Step(UiStrings.ProgressColouring() + target.Name)) break;

                    // View filters first; where the parameter can't be filtered on, fall back to
                    // per-element overrides.
                    if (applyMode.SelectedText == UiStrings.ColorByParameterModeFilters())
                    {
                        // Only the active view's filter problems reach the report. Problems in
                        // other views go to a throwaway list, so each value is reported once.
                        int filterResult = ApplyViewFilters(doc, target, chosenCat, chosenParam, rows,
                            legendFill, generalLimit, target == view ? badManual : new List<string>());
                        if (filterResult >= 0)
                        {
                            if (target == view)
                            {
                                viewFilterCount = filterResult;
                                continue;
                            }
                            if (filterResult != 0)
                                continue;       // filters carry the colour; no per-element loop needed
                            badManual.Add(target.Name + UiStrings.ColorByParameterNoFiltersSuffix());
                            continue;
                        }
                        rejected = true;
                    }

                    // Collects the chosen category in the target view itself, so other views
                    // colour their own elements, including ones not shown in the active view,
                    // whenever their value matches a row.
                    foreach (Element el in new FilteredElementCollector(doc, target.Id)
                        .OfCategoryId(chosenCat.Category.Id)
                        .WhereElementIsNotElementType())
                    {
                        // Cancelling here ends only this view's element loop.
                        if (!progress.Report(null)) break;

                        string value = ValueOf(doc, el, chosenParam);
                        // A null value means the element lacks the parameter. A value with no row
                        // in the table is also left uncoloured.
                        if (value == null || !previews.TryGetValue(value, out var style)) continue;
                        try
                        {
                            // Any element Revit refuses to override is skipped silently and not
                            // counted in coloured.
                            target.SetElementOverrides(el.Id, style);
                            coloured++;
                        }
                        catch { }
                    }
                }

                // Set when at least one view had to fall back from filters to per-element
                // overrides. It is reported as a separate line.
                if (rejected)
                    badViews.Add(UiStrings.ColorByParameterElementOnlyPrefix() + chosenParam.Name + UiStrings.ColorByParameterElementOnlySuffix());

                cancelled = progress.Cancelled;
                if (buildKeySheet.IsChecked.GetValueOrDefault() && !cancelled)
                {
                    // The key is drawn inside the same transaction, so a cancel would undo it with
                    // everything else. A failure only adds a problem line and does not stop the
                    // commit.
                    try { colourKey = BuildColourKeySheet(doc, chosenCat.Category.Name + UiStrings.NameSeparator() + chosenParam.Name, rows, legendFill, badManual); }
                    catch (Exception ex) { badManual.Add(UiStrings.ColorByParameterKeySheetFailed() + ex.Message); }
                }
                // Rolling back discards every change of the run: overrides, filters created or
                // applied, and any key view.
                if (cancelled) tx.RollBack(); else tx.Commit();
            }
            if (cancelled)
            {
                BetaToast.Show(uiApp.MainWindowHandle, UiStrings.ColorByParameterTitle(), UiStrings.ToastCancelled(), BetaToast.Kind.Warning, null);
                return Result.Cancelled;
            }

            // The filter-count message is used only in filter mode when no element overrides were
            // set. viewFilterCount covers the active view alone. If any view fell back to element
            // overrides, the element-count message is shown.
            string what = applyMode.SelectedText == UiStrings.ColorByParameterModeFilters() && coloured == 0
                ? viewFilterCount + UiStrings.ColorByParameterFiltersCreated() + (viewFilterCount == 1 ? UiStrings.Blank() : UiStrings.PluralSuffix())
                    + UiStrings.ColorByParameterForCategory() + chosenCat.Category.Name + UiStrings.ColorByParameterByParameter() + chosenParam.Name + UiStrings.SentenceEnd()
                : UiStrings.ColorByParameterColoured() + coloured + UiStrings.ColorByParameterElementsOf() + chosenCat.Category.Name + UiStrings.InSeparator()
                    + rows.Count + UiStrings.ColorByParameterValueCount() + (rows.Count == 1 ? UiStrings.Blank() : UiStrings.PluralSuffix())
                    + UiStrings.ColorByParameterOfParameter() + chosenParam.Name + UiStrings.SentenceEnd();
            if (viewsTotal > 1)
                what += UiStrings.ColorByParameterOnViewsPrefix() + viewsTotal + UiStrings.ColorByParameterOnViewsSuffix();
            if (colourKey != null)
                what += UiStrings.ColorByParameterKeyDrawn() + colourKey;
            // Problems from badManual and the fallback notes in badViews are passed alongside the
            // summary text.
            BetaToast.Report(uiApp.MainWindowHandle, UiStrings.ColorByParameterTitle(), what,
                badManual, UiStrings.ReportProblemsHeader(), badViews);

            return Result.Succeeded;
        }

        // ---- gather ---------------------------------------------------------------------------

        private class CategoryGroup
        {
            public Category Category;
            public List<Element> Elements = new List<Element>();
            /// <summary>
            /// Supplies the category name as the display text wherever the item is shown through
            /// ToString.
            /// </summary>
            public override string ToString() => Category.Name;
        }

        // Where a parameter lives: an instance parameter is read off the element itself, a type
        // parameter off the element's type.
        private class ColorParameter
        {
            public string Name;
            public bool IsTypeParameter;
            /// <summary>
            /// The type suffix keeps an instance parameter and a type parameter with the same name
            /// apart in the list.
            /// </summary>
            public override string ToString() => IsTypeParameter ? Name + UiStrings.ColorByParameterTypeSuffix() : Name;
        }

        // One distinct value and the elements that carry it.
        private class ParameterGroup
        {
            public string Value;
            /// <summary>
            /// Marks the single group that gathers blank or missing values. ApplyViewFilters skips
            /// it, and CollectValues sorts it last.
            /// </summary>
            public bool HasNoValue;

            // The parameter whose value was used — for the "Equals" filter rule on view filters.
            public Parameter Representative;

            /// <summary>
            /// Ids of every element in the active view that carries this value. The table shows
            /// their count.
            /// </summary>
            public List<ElementId> ElementIds = new List<ElementId>();
            /// <summary>
            /// Raw internal double values, filled only for Double parameters that have a value.
            /// EqualsRule turns them into a tolerance range.
            /// </summary>
            public List<double> Numbers = new List<double>();
        }

        // Instance and type parameters of the first 40 elements of the category.
        private static List<ColorParameter> CollectSources(Document doc, CategoryGroup group)
        {
            // Keys combine an instance or type marker with the name, so a name found on both an
            // element and its type gives two entries, while repeats across elements collapse to
            // one.
            var seen = new HashSet<string>();
            var sources = new List<ColorParameter>();

            void Add(Element el, bool fromType)
            {
                foreach (Parameter param in el.Parameters)
                {
                    // Parameters with no definition or with StorageType.None cannot yield a value,
                    // so they are never offered.
                    if (param.Definition == null || param.StorageType == StorageType.None) continue;
                    string name = param.Definition.Name;
                    if (string.IsNullOrEmpty(name)) continue;
                    if (seen.Add((fromType ? UiStrings.ColorByParameterTypeKey() : UiStrings.ColorByParameterInstanceKey()) + name))
                        sources.Add(new ColorParameter { Name = name, IsTypeParameter = fromType });
                }
            }

            // Only the first 40 elements are sampled, so a parameter that exists only on later
            // elements is not listed.
            foreach (Element el in group.Elements.Take(40))
            {
                Add(el, false);
                // GetElement returns null for an element without a type, and then only instance
                // parameters are added.
                Element type = doc.GetElement(el.GetTypeId());
                if (type != null)
                    Add(type, true);
            }

            // Sorted by name ignoring case, and an instance parameter comes before a type
            // parameter of the same name because false orders before true.
            return sources
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.IsTypeParameter)
                .ToList();
        }

        // Groups the category's elements by their value; numeric values sort by number, the rest by
        // text, and the "(no value)" group comes last.
        private static List<ParameterGroup> CollectValues(Document doc, CategoryGroup group, ColorParameter ps)
        {
            // One group per distinct display text, so elements whose values format the same way
            // share a group and a colour.
            var byValue = new Dictionary<string, ParameterGroup>();
            foreach (Element el in group.Elements)
            {
                Parameter p = SourceParameter(doc, el, ps);
                // Elements that lack the parameter are left out of every group, including the
                // no-value group.
                if (p == null) continue;
                string value = ValueOf(doc, el, ps);
                // ValueOf is non-null here because the parameter exists, so a blank value arrives
                // as the no-value text and is recognised by that text.
                bool none = value == UiStrings.ColorByParameterNoValue();
                if (!byValue.TryGetValue(value, out ParameterGroup pg))
                {
                    pg = new ParameterGroup { Value = value, HasNoValue = none, Representative = p };
                    byValue[value] = pg;
                }
                pg.ElementIds.Add(el.Id);
                // Only stored doubles are kept, because a view-filter rule needs internal values
                // rather than formatted text.
                if (p.StorageType == StorageType.Double && p.HasValue)
                    pg.Numbers.Add(p.AsDouble());
            }

            // Numeric order is used only when every non-blank value yields a number through
            // Numeric. For example, values holding 2.5 and 10 sort 2.5 first, where text order
            // would put 10 first. One value without a number switches the whole list to text
            // order.
            List<ParameterGroup> result = byValue.Values.Where(g => !g.HasNoValue).ToList();
            result = result.Count > 0 && result.All(g => Numeric(g.Value).HasValue)
                ? result.OrderBy(g => Numeric(g.Value).Value).ToList()
                : result.OrderBy(g => g.Value, StringComparer.OrdinalIgnoreCase).ToList();
            // The no-value group is appended after sorting, so it is always the last row.
            result.AddRange(byValue.Values.Where(g => g.HasNoValue));
            return result;
        }

        // The parameter for one element. For a type parameter the element is replaced by its type.
        private static Parameter SourceParameter(Document doc, Element el, ColorParameter ps)
        {
            // For a type parameter the lookup moves to the element's type. A missing type leaves
            // owner null, and the method returns null.
            Element owner = ps.IsTypeParameter ? doc.GetElement(el.GetTypeId()) : el;
            // LookupParameter matches by name, so the first parameter with that name is the one
            // used.
            return owner?.LookupParameter(ps.Name);
        }

        private static string ValueOf(Document doc, Element el, ColorParameter ps)
        {
            // Null is kept distinct from a blank value: null means the parameter is absent, so the
            // element is skipped rather than grouped.
            Parameter p = SourceParameter(doc, el, ps);
            if (p == null) return null;
            string s = TextOf(doc, p);
            // blank becomes "(no value)" — groups every element without a value into one row
            return string.IsNullOrWhiteSpace(s) ? UiStrings.ColorByParameterNoValue() : s;
        }

        private static string TextOf(Document doc, Parameter p)
        {
            // A parameter without a value yields null, which ValueOf turns into the no-value text.
            if (!p.HasValue) return null;
            switch (p.StorageType)
            {
                case StorageType.String:
                    return p.AsString();
                case StorageType.ElementId:
                    Element e = doc.GetElement(p.AsElementId());
                    // The formatted text is preferred, and the referenced element's name is the
                    // fallback.
                    return p.AsValueString() ?? e?.Name;
                case StorageType.Integer:
                    // Formatted text comes first, and the raw integer in invariant culture is the
                    // fallback.
                    return p.AsValueString() ?? p.AsInteger().ToString(CultureInfo.InvariantCulture);
                default:
                    // Doubles use the formatted text with units when Revit provides it, and
                    // otherwise the raw internal number in a fixed invariant format.
                    return p.AsValueString()
                        ?? p.AsDouble().ToString(UiStrings.DoubleFormat(), CultureInfo.InvariantCulture);
            }
        }

        // The first number in the value, if any.
        private static double? Numeric(string s)
        {
            // A null string is matched as blank, so it yields null rather than throwing.
            Match m = Regex.Match(s ?? UiStrings.Blank(), UiStrings.ColorByParameterNumberPattern());
            if (!m.Success) return null;
            // A comma is replaced by a dot before invariant parsing, so text such as "2,5" reads
            // as 2.5.
            return double.TryParse(m.Value.Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : (double?)null;
        }

        private static Color Win(System.Windows.Media.Color c)
        {
            // Only red, green and blue are copied, so any alpha in the picked colour is dropped.
            return new Color(c.R, c.G, c.B);
        }

        // Solid foreground fill on projection and cut surfaces; generalLimit also colours the
        // projection lines.
        private static OverrideGraphicSettings RGBAsGraphicsStyle(System.Windows.Media.Color c, ElementId solidFillId, bool generalLimit)
        {
            var g = new OverrideGraphicSettings();
            Color rev = Win(c);
            // Projection lines take the colour only when lines are not kept. Surface and cut
            // patterns always take it.
            if (generalLimit) g.SetProjectionLineColor(rev);
            g.SetSurfaceForegroundPatternColor(rev);
            g.SetCutForegroundPatternColor(rev);
            // Without a solid fill id only the pattern colours are set, so the elements' existing
            // patterns are tinted instead of filled.
            if (solidFillId != null)
            {
                g.SetSurfaceForegroundPatternId(solidFillId);
                g.SetCutForegroundPatternId(solidFillId);
            }
            return g;
        }

        private static ElementId SolidForegroundFill(Document doc)
        {
            // Returns the first solid fill pattern found, or null when the project has none.
            return new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>().FirstOrDefault(p => p.GetFillPattern().IsSolidFill)?.Id;
        }

        // ---- view filters ---------------------------------------------------------------------

        // One filter per value, reused by name when it already exists. Returns the number of
        // filters applied, or -1 when the parameter can't be used in a view filter.
        private static int ApplyViewFilters(Document doc, View view, CategoryGroup cat, ColorParameter ps,
                                            List<ColorRow> rows, ElementId solidFillId, bool generalLimit, List<string> report)
        {
            // Every filter created here applies to this single category.
            var categoryIds = new List<ElementId> { cat.Category.Id };
            // The first row's representative decides the parameter id and whether the parameter
            // can be filtered at all.
            Parameter sample = rows.Select(r => ((ParameterGroup)r.Tag).Representative).FirstOrDefault(p => p != null);
            // No rows means nothing to filter, which returns 0 rather than -1, so the caller does
            // not fall back to element overrides.
            if (sample == null) return 0;

            ElementId parameterId = sample.Id;
            // Lists the parameters Revit allows in filter rules for this category. The chosen
            // parameter must be among them unless the type-name route below applies.
            ICollection<ElementId> filterable = ParameterFilterUtilities.GetFilterableParametersInCommon(doc, categoryIds);
            ElementId typeNameId = null;
            ElementId familyNameId = null;
            // Filtering is rejected here unless the value refers to an element type, which can
            // instead be matched through the type's name.
            if (!filterable.Contains(parameterId))
            {
                // A parameter holding an element type can still be filtered on through the type's
                // name (and family name where shared).
                if (!(sample.StorageType == StorageType.ElementId && doc.GetElement(sample.AsElementId()) is ElementType))
                    return -1;
                // Takes the first of the two type-name parameters that is filterable for the
                // category.
                typeNameId = new[] { BuiltInParameter.SYMBOL_NAME_PARAM, BuiltInParameter.ALL_MODEL_TYPE_NAME }
                    .Select(b => new ElementId(b))
                    .FirstOrDefault(id => filterable.Contains(id));
                if (typeNameId == null)
                    return -1;
                var familyId = new ElementId(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM);
                if (filterable.Contains(familyId)) familyNameId = familyId;
            }

            // Indexes existing filters by name, keeping the first of any duplicates, so reruns
            // reuse them instead of failing on a taken name.
            Dictionary<string, ParameterFilterElement> filtersByName = new FilteredElementCollector(doc)
                .OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>()
                .GroupBy(pf => pf.Name)
                .ToDictionary(g => g.Key, g => g.First());

            int applied = 0;
            foreach (ColorRow row in rows)
            {
                var group = (ParameterGroup)row.Tag;
                // A blank value cannot be expressed as an equals rule, so its elements are only
                // counted and reported.
                if (group.HasNoValue)
                {
                    report.Add(UiStrings.ColorByParameterNoValueSkipped() + group.ElementIds.Count + UiStrings.ColorByParameterNoValueSkippedSuffix());
                    continue;
                }

                // The name contains the category, parameter and value. A reused filter keeps the
                // rules it was created with, and only its colour overrides are set again.
                string filterName = SafeName(UiStrings.ColorByParameterFilterPrefix() + cat.Category.Name + UiStrings.NameSeparator()
                    + ps.Name + UiStrings.NameSeparator() + group.Value);
                try
                {
                    if (!filtersByName.TryGetValue(filterName, out ParameterFilterElement filter))
                    {
                        var rules = new List<FilterRule>();
                        if (typeNameId != null)
                        {
                            // Each group's own representative gives the type that its rule must
                            // name.
                            var type = doc.GetElement(group.Representative.AsElementId()) as ElementType;
                            if (type == null)
                            {
                                report.Add(group.Value + UiStrings.ColorByParameterNoFilterRule());
                                continue;
                            }
                            rules.Add(StringEqualsRule(typeNameId, type.Name));
                            // The family name rule is added only when it is filterable and known,
                            // which narrows matches where several families share a type name.
                            if (familyNameId != null && !string.IsNullOrEmpty(type.FamilyName))
                                rules.Add(StringEqualsRule(familyNameId, type.FamilyName));
                        }
                        else
                        {
                            FilterRule rule = EqualsRule(parameterId, group);
                            if (rule == null)
                            {
                                report.Add(group.Value + UiStrings.ColorByParameterNoFilterRule());
                                continue;
                            }
                            rules.Add(rule);
                        }
                        // New filters are cached immediately, so the next view in the same run
                        // reuses them.
                        filter = ParameterFilterElement.Create(doc, filterName, categoryIds, new ElementParameterFilter(rules));
                        filtersByName[filterName] = filter;
                    }
                    // AddFilter runs only when the filter is not already applied to the view.
                    if (!view.IsFilterApplied(filter.Id))
                        view.AddFilter(filter.Id);
                    // Overrides are set on every run, so a recoloured row replaces the filter's
                    // previous colour.
                    view.SetFilterOverrides(filter.Id, RGBAsGraphicsStyle(row.Color, solidFillId, generalLimit));
                    applied++;
                }
                catch (Exception ex)
                {
                    // A failure on one value is reported and the loop continues, so applied counts
                    // only the values that succeeded.
                    report.Add(group.Value + UiStrings.ErrorSeparator() + ex.Message);
                }
            }
            return applied;
        }

        // An "equals" rule for the group's value; a length is matched across the range of values
        // in the group.
        private static FilterRule EqualsRule(ElementId parameterId, ParameterGroup group)
        {
            // The rule uses the group's representative value, except for doubles, which use the
            // whole range of the group.
            Parameter p = group.Representative;
            switch (p.StorageType)
            {
                case StorageType.Double:
                    if (group.Numbers.Count == 0) return null;
                    double min = group.Numbers.Min();
                    double max = group.Numbers.Max();
                    // Matches every number in the group by centring the rule on the range. For
                    // example, 3.0 and 3.2 give a value of 3.1 and a tolerance of 0.1 plus 1e-6,
                    // which covers both ends. The numbers are internal units.
                    return ParameterFilterRuleFactory.CreateEqualsRule(parameterId, (min + max) / 2, (max - min) / 2 + 1e-6);
                case StorageType.Integer:
                    return ParameterFilterRuleFactory.CreateEqualsRule(parameterId, p.AsInteger());
                case StorageType.ElementId:
                    return ParameterFilterRuleFactory.CreateEqualsRule(parameterId, p.AsElementId());
                case StorageType.String:
                    // A null string is matched as blank.
                    return StringEqualsRule(parameterId, p.AsString() ?? UiStrings.Blank());
                default:
                    return null;
            }
        }

        // The string overload differs between Revit versions (with or without case sensitivity).
        private static FilterRule StringEqualsRule(ElementId parameterId, string value)
        {
            Type factory = typeof(ParameterFilterRuleFactory);
            // The method name comes from UiStrings and is resolved at run time. The two-argument
            // overload is tried first.
            MethodInfo method = factory.GetMethod(UiStrings.ColorByParameterEqualsRuleMethod(), new[] { typeof(ElementId), typeof(string) });
            if (method != null)
                return (FilterRule)method.Invoke(null, new object[] { parameterId, value });
            // The three-argument overload receives true for its flag. If neither overload exists,
            // the call throws, which ApplyViewFilters catches and reports for that value.
            return (FilterRule)factory.GetMethod(UiStrings.ColorByParameterEqualsRuleMethod(), new[] { typeof(ElementId), typeof(string), typeof(bool) })
                .Invoke(null, new object[] { parameterId, value, true });
        }

        private static string SafeName(string name)
        {
            // Characters matched by the invalid-character pattern are replaced, and the result is
            // cut to 120 characters, so long values can produce names that collide.
            string cleaned = Regex.Replace(name, UiStrings.ColorByParameterInvalidNameChars(), UiStrings.NameCharReplacement());
            return cleaned.Length <= 120 ? cleaned : cleaned.Substring(0, 120);
        }

        // ---- colour key -----------------------------------------------------------------------

        // Draws a swatch and a label per value in a copy of the first legend view, or in a new
        // drafting view when the project has no legend. Returns the view's name.
        private static string BuildColourKeySheet(Document doc, string keyTitle, List<ColorRow> rows, ElementId solidFillId, List<string> report)
        {
            // The first non-template legend, if any, is used as the source to copy.
            View legend = new FilteredElementCollector(doc).OfClass(typeof(View))
                .Cast<View>().FirstOrDefault(v => v.ViewType == ViewType.Legend && !v.IsTemplate);
            // Any filled region type serves as the base that swatch types are duplicated from.
            FilledRegionType baseType = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>().FirstOrDefault();
            // With no base type or no solid fill no swatch can be made, so it reports and returns
            // null, and the caller adds no key to its message.
            if (baseType == null || solidFillId == null)
            {
                report.Add(UiStrings.ColorByParameterNoFilledRegionType());
                return null;
            }

            View keyView;
            if (legend != null)
            {
                // The legend is duplicated rather than edited, so the original legend view is left
                // as it was.
                keyView = (View)doc.GetElement(legend.Duplicate(ViewDuplicateOption.Duplicate));
            }
            else
            {
                ViewFamilyType draftingType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
                if (draftingType == null)
                {
                    report.Add(UiStrings.ColorByParameterNoDraftingType());
                    return null;
                }
                keyView = ViewDrafting.Create(doc, draftingType.Id);
                // A new drafting view is set to scale 50 before the paper sizes below are
                // multiplied by its scale.
                keyView.Scale = 50;
                report.Add(UiStrings.ColorByParameterDraftingViewCreated());
            }

            string baseName = UiStrings.ColorByParameterKeyViewPrefix() + SafeName(keyTitle);
            // Tries the plain name, then numbered variants up to 199. A taken name raises
            // ArgumentException and moves on to the next number. If all are taken, the view keeps
            // the name Revit gave it.
            for (int n = 1; n < 200; n++)
            {
                try
                {
                    keyView.Name = n == 1 ? baseName : baseName + UiStrings.OpenParenthesis() + n + UiStrings.CloseParenthesis();
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    continue;
                }
                break;
            }

            // clear what the copied legend brought along
            List<ElementId> copied = new FilteredElementCollector(doc, keyView.Id).WhereElementIsNotElementType()
                .Where(e => e.OwnerViewId == keyView.Id
                    && (e is TextNote || e is FilledRegion || e is DetailCurve
                        || e.Category?.Id == new ElementId(BuiltInCategory.OST_LegendComponents)))
                .Select(e => e.Id)
                .ToList();
            // Deletions that fail are ignored, because a deleted element may already have removed
            // others along with it.
            foreach (ElementId id in copied)
            {
                try { doc.Delete(id); }
                catch { }
            }
            // The view is checked after the deletions, and the caller catches this exception and
            // reports it.
            if (!keyView.IsValidObject)
                throw new InvalidOperationException(UiStrings.ColorByParameterKeyViewLost());

            // Paper sizes are multiplied by the scale to get model lengths. At a scale of 50 a
            // swatch is about 1.64 ft wide, and each row advances about 1.23 ft.
            double scale = keyView.Scale;
            double swatchWidth = 0.03280839895013123 * scale;    // 10 mm on paper
            double rowHeight = 0.016404199475065617 * scale;     // 5 mm on paper
            double gap = 0.008202099737532808 * scale;           // 2.5 mm on paper
            ElementId textType = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            // Swatch types are indexed by name, so a colour used before reuses its existing type.
            Dictionary<string, FilledRegionType> regionTypes = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .GroupBy(t => t.Name)
                .ToDictionary(g => g.Key, g => g.First());

            // The title sits two row heights above the first swatch, whose top edge is at y = 0.
            TextNote.Create(doc, keyView.Id, new XYZ(0, rowHeight * 2, 0), keyTitle, textType);
            double y = 0;
            foreach (ColorRow row in rows)
            {
                // The type name holds the colour as hexadecimal, so the name alone identifies
                // which colour a swatch type carries.
                string typeName = UiStrings.ColorByParameterSwatchPrefix() + row.Color.R.ToString(UiStrings.HexByteFormat())
                    + row.Color.G.ToString(UiStrings.HexByteFormat()) + row.Color.B.ToString(UiStrings.HexByteFormat());
                if (!regionTypes.TryGetValue(typeName, out FilledRegionType regionType))
                {
                    // A new swatch type gets a solid foreground in the row's colour and an invalid
                    // background pattern, so no background pattern is drawn behind it.
                    regionType = (FilledRegionType)baseType.Duplicate(typeName);
                    regionType.ForegroundPatternId = solidFillId;
                    regionType.ForegroundPatternColor = Win(row.Color);
                    regionType.BackgroundPatternId = ElementId.InvalidElementId;
                    regionTypes[typeName] = regionType;
                }

                // The four bounded lines join end to end into a closed rectangle, which
                // FilledRegion.Create needs.
                var loop = new CurveLoop();
                var topLeft = new XYZ(0, y, 0);
                var topRight = new XYZ(swatchWidth, y, 0);
                var bottomRight = new XYZ(swatchWidth, y - rowHeight, 0);
                var bottomLeft = new XYZ(0, y - rowHeight, 0);
                loop.Append(Line.CreateBound(topLeft, topRight));
                loop.Append(Line.CreateBound(topRight, bottomRight));
                loop.Append(Line.CreateBound(bottomRight, bottomLeft));
                loop.Append(Line.CreateBound(bottomLeft, topLeft));
                FilledRegion.Create(doc, regionType.Id, keyView.Id, new List<CurveLoop> { loop });
                // The label starts one gap to the right of the swatch, level with its top edge,
                // and shows the value and its element count.
                TextNote.Create(doc, keyView.Id, new XYZ(swatchWidth + gap, y, 0),
                    row.Text + UiStrings.ColorByParameterCountSeparator() + row.Count + UiStrings.CloseParenthesis(), textType);
                // Rows go downward. Each step is one row height plus one gap, so swatches do not
                // touch.
                y -= rowHeight + gap;
            }
            // The name may carry a number suffix from the naming loop.
            return keyView.Name;
        }

        // ---- reset ----------------------------------------------------------------------------

        // Clears the solid-fill element overrides and removes this command's view filters.
        private static Result Reset(UIApplication uiApp, Document doc, List<View> views)
        {
            // Clears element overrides that use the solid fill pattern and removes filters whose
            // names carry this command's prefix, in every given view, in one committed
            // transaction.
            int cleared = 0;
            int removed = 0;
            ElementId solidFillId = SolidForegroundFill(doc);
            // Setting an empty OverrideGraphicSettings removes all of an element's overrides in
            // that view, not only the colour.
            var blank = new OverrideGraphicSettings();

            using (Transaction tx = new Transaction(doc, UiStrings.ColorByParameterResetTransaction()))
            {
                tx.Start();
                foreach (View target in views)
                {
                    foreach (ElementId id in new FilteredElementCollector(doc, target.Id).WhereElementIsNotElementType().ToElementIds())
                    {
                        try
                        {
                            OverrideGraphicSettings current = target.GetElementOverrides(id);
                            // Only overrides whose surface pattern is the solid fill are cleared,
                            // whoever set them. With no solid fill pattern in the project, no
                            // override is cleared.
                            if (solidFillId == null || current.SurfaceForegroundPatternId != solidFillId) continue;
                            // An override with the solid pattern but no valid surface colour is
                            // left in place.
                            if (!current.SurfaceForegroundPatternColor.IsValid) continue;
                            target.SetElementOverrides(id, blank);
                            cleared++;
                        }
                        catch { }
                    }
                    // The filter list is copied with ToList before the loop, because RemoveFilter
                    // changes the view's filters during it.
                    foreach (ElementId filterId in target.GetFilters().ToList())
                    {
                        Element filter = doc.GetElement(filterId);
                        // Filters are only removed from the view. The filter elements stay in the
                        // document and are reused by name on the next run.
                        if (filter != null && filter.Name.StartsWith(UiStrings.ColorByParameterFilterPrefix(), StringComparison.Ordinal))
                        {
                            try
                            {
                                target.RemoveFilter(filterId);
                                removed++;
                            }
                            catch { }
                        }
                    }
                }
                tx.Commit();
            }

            // Names the view when there is only one, and otherwise gives the count of views.
            string where = views.Count == 1 ? views[0].Name : views.Count + UiStrings.ViewsSuffix();
            // When nothing was cleared or removed, a warning is shown, but the result is still
            // Succeeded.
            if (cleared == 0 && removed == 0)
            {
                BetaToast.Show(uiApp.MainWindowHandle, UiStrings.ColorByParameterTitle(),
                    UiStrings.ColorByParameterNothingToReset() + where + UiStrings.SentenceEnd(), BetaToast.Kind.Warning, null);
                return Result.Succeeded;
            }
            BetaToast.Show(uiApp.MainWindowHandle, UiStrings.ColorByParameterTitle(),
                UiStrings.ColorByParameterResetCleared() + cleared + UiStrings.OverridesWord() + (cleared == 1 ? UiStrings.Blank() : UiStrings.PluralSuffix())
                + (removed > 0
                    ? UiStrings.ColorByParameterResetFiltersPrefix() + removed + UiStrings.ColorByParameterFiltersWord() + (removed == 1 ? UiStrings.Blank() : UiStrings.PluralSuffix())
                    : UiStrings.Blank())
                + UiStrings.InSeparator() + where + UiStrings.SentenceEnd(), BetaToast.Kind.Success, null);
            return Result.Succeeded;
        }
    }
}
