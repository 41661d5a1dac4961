/*
 * Adds linear dimension strings to Revit views for grids and levels, columns and walls, whole
 * walls, piles and slab foundations, after a settings dialog. ExecuteLicensed collects the choices
 * and builds a list of view-and-category jobs. Then, in one transaction, it walks each view: it
 * deletes the command's earlier dimensions there, calls the matching Dimension* method for each
 * job and shifts texts that do not fit. Those methods share run state in instance fields, which
 * ExecuteLicensed resets at the start and again per view. All of them end in CreateDimension, most
 * of them through PlaceChain, which first looks for a free band.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZensaRen.Ui;
using L = Localization.UiStrings;

namespace ZensaRen.Commands
{
    /// <summary>
    /// Auto Dimension: creates dimension strings for grids, levels, columns, walls and foundations
    /// in the chosen views, with a settings dialog.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public partial class AutoDimensionCommand : LicensedCommand
    {
        private const string ToolTitle = "Auto Dimension";
        private const string GroupTag = "AutoDimension";
        private const string GroupSeparator = " (AutoDim)";

        private const string CategoryGrids = "Grids / Levels";
        private const string CategoryColumnsWalls = "Columns / Walls";
        private const string CategoryPileFoundations = "Pile foundations";
        private const string CategorySlabFoundations = "Slab foundations (footings / rafts)";
        private const string CategoryWallOpenings = "Walls (entire): openings / intersections";

        private const string DimOptionCenters = "Centers";
        private const string DimOptionWidths = "Widths";

        private const string DimModeSingle = "One line (each part)";
        private const string DimModeDouble = "Two lines (each part + overall)";
        private const string FaceSideLeftBottom = "Below / left";
        private const string FaceSideRightTop = "Above / right";

        /// <summary>
        /// 304.8 mm make one foot, so a millimetre value times this gives Revit's internal feet;
        /// 700 mm becomes about 2.297 ft. The same value also serves as a 1 mm tolerance in the
        /// distance comparisons below.
        /// </summary>
        private const double MmFeet = 1.0 / 304.8;

        private const double DefaultLineStep = 5000.0;
        private const double DefaultLineOffset = 300.0;
        private const double TextOffsetText = 7.0;
        private const double TextOffsetDim = 12.0;
        private const double ElementMargin = 6.0;

        // State for the current run.
        private Document _doc;
        /// <summary>
        /// The view being dimensioned right now. The view loop switches it, and it is restored
        /// afterwards; PaperToModel, CreateDimension, GetSolids, GetExtent and the datum helpers
        /// all read it, so it must be set before any of them is called.
        /// </summary>
        private View _view;
        /// <summary>
        /// Null means the empty item was chosen, and GetOwnedType then starts from the document's
        /// default linear dimension type.
        /// </summary>
        private DimensionType _chosenType;
        /// <summary>
        /// Built lazily by GetGrids from every straight grid in the document and kept for the whole
        /// run, across all views, because it is reset only when a run starts.
        /// </summary>
        private List<Tuple<Grid, XYZ, XYZ>> _gridCache;
        /// <summary>
        /// Counts exceptions thrown by NewDimension across the run; only the first five messages go
        /// into the warnings.
        /// </summary>
        private int _failed;
        /// <summary>
        /// Set only while the transaction is open, so that Step can report to it; it is null before
        /// and after.
        /// </summary>
        private BetaProgress _progress;

        // Scope options.
        private const string ScopeActive = "Active view only";
        private const string ScopeChecked = "The views checked below";
        private const string ScopePick = "Pick them in the view";
        private const string ScopeAll = "All of them in the view";

        // Annotation bands already taken in the current view, and the count of lines that found no free band.
        private List<XYZ[]> _occupiedBands;
        private ElementId _wallExcludeId;
        /// <summary>
        /// Counts PlaceChain calls where none of the 13 tried offsets gave a free band, so the line
        /// was placed at the minimum offset anyway.
        /// </summary>
        private int _crowdedLines;

        /// <summary>
        /// With no progress dialog this always returns true, so the Dimension* methods also run
        /// outside the transaction block. A false result means the user cancelled, and the callers
        /// then return at once.
        /// </summary>
        private bool Step(string detail) =>
            _progress == null || _progress.Step(detail);

        protected override Autodesk.Revit.UI.Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Every piece of run state is reset first, so that nothing from an earlier call on
            // this instance leaks into the counts, the notes or the type cache.
            _warnings.Clear();
            _notes.Clear();
            _created.Clear();
            _typeCache.Clear();
            _gridCache = null;
            _failed = 0;
            _occupiedBands = null;
            _crowdedLines = 0;

            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            _doc = uiDoc?.Document;
            _view = _doc?.ActiveView;
            // Only plan, section and other 2D model views can be dimensioned; with no document, or
            // in a 3D view, a template, a schedule or a sheet, the command shows a message and
            // cancels.
            if (_doc == null || _view == null || _view is View3D || _view.IsTemplate ||
                _view.ViewType == ViewType.Schedule || _view.ViewType == ViewType.DrawingSheet)
            {
                TaskDialog.Show(L.Br(), L.Ra());
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            // Decides which category is checked by default: L.RD() in plan views, L.Rc() in every
            // other view.
            bool planView = _view is ViewPlan;

            // Available linear dimension types.
            var types = new FilteredElementCollector(_doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .Where(t => t.StyleType == DimensionStyleType.Linear
                    && !string.IsNullOrEmpty(t.Name)
                    && !t.Name.EndsWith(L.rM()))
                .OrderBy(t => t.Name).Select(t => new DimensionTypeItem { DimensionType = t }).ToList();
            // With no usable type, a single empty item is offered; its null DimensionType later
            // makes GetOwnedType fall back to the document default.
            if (types.Count == 0)
            {
                types.Add(new DimensionTypeItem());
            }

            // Selection dialog.
            var dlg = new BetaDialog(L.Br(), L.RB(), L.Rb(), L.BR(), uiApp.MainWindowHandle);
            dlg.AddSection(L.RC());
            string[] categoryNames = { L.Rc(), L.RD(), L.Rd(), L.RE(), L.Re() };
            var categoryChecks = new Dictionary<string, System.Windows.Controls.CheckBox>();
            foreach (string cat in categoryNames)
            {
                // Each category gets a checkbox whose tag is L.RF() followed by only the letters
                // of its label. The order of categoryNames is kept later, both in chosenCategories
                // and in the run summary.
                categoryChecks[cat] = dlg.AddCheck(cat, L.RF() + new string(cat.Where(char.IsLetter).ToArray()), cat == (planView ? L.RD() : L.Rc()));
            }
            var typeCombo = dlg.Combo(L.Rf(), L.RG());
            typeCombo.SetItems(types.Cast<object>(), null);
            dlg.AddRow(typeCombo);

            dlg.AddSection(L.Rg());
            var dimScopeCombo = dlg.Combo(L.RH(), L.Rh());
            // Of the two scope options, L.Ri() means "use the views checked in the list";
            // everything else in this method tests for that exact text.
            dimScopeCombo.SetItems(new object[] { L.RI(), L.Ri() }, L.RI());
            var dimArrangeCombo = dlg.Combo(L.RJ(), L.id());
            dimArrangeCombo.SetItems(new object[] { L.Rj(), L.RK() }, L.Rj());
            dlg.AddRow(dimScopeCombo, dimArrangeCombo);

            // The project's plan and section views.
            var viewChecks = dlg.Checklist(L.Rk(), 130);
            // Lists the non-template plan and section views, plans first and then by name, with
            // the active view pre-checked. Each view object is stored as the item's tag, and
            // CheckedTags later returns those tags.
            foreach (View v in new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                .Where(w => !w.IsTemplate && (w is ViewPlan || w is ViewSection) && w.ViewType != ViewType.DrawingSheet)
                .OrderBy(w => w is ViewPlan ? 0 : 1).ThenBy(w => w.Name))
            {
                viewChecks.Add(v.Name, v, v is ViewPlan ? L.Rl() : L.RL() + v.ViewType.ToString().ToLowerInvariant(), v.Id == _view.Id, true);
            }
            dlg.AddRow(viewChecks);

            // Checked by default, so that a new run first deletes the dimensions the command
            // placed earlier in each view.
            var replaceCheck = dlg.AddCheck(L.RM(), L.Rm(), true);

            dlg.AddSection(L.RN());
            // The offset boxes hold model millimetres: the caller multiplies them by MmFeet
            // without applying the view scale. The defaults are 700 mm for columns and walls and
            // 1000 mm for piles.
            var colOffsetBox = dlg.Number(L.Rn(), L.RO(), 700, L.Ro());
            var colSideCombo = dlg.Combo(L.RP(), L.Rp());
            colSideCombo.SetItems(new object[] { L.RQ(), L.Rq() }, L.Rq());
            dlg.AddRow(colOffsetBox, colSideCombo);

            var pileOffsetBox = dlg.Number(L.RR(), L.RO(), 1000, L.Rr());
            var pileSideCombo = dlg.Combo(L.RS(), L.Rs());
            pileSideCombo.SetItems(new object[] { L.RT(), L.Rt() }, L.RT());
            dlg.AddRow(pileOffsetBox, pileSideCombo);

            var wallOpeningsCheck = dlg.AddCheck(L.RU(), L.Ru(), true);
            var wallDimCombo = dlg.Combo(L.RV(), L.Rv());
            wallDimCombo.SetItems(new object[] { L.RW(), L.Rw() }, L.RW());
            var wallOffsetBox = dlg.Number(L.RX(), L.RO(), 700, L.Rx());
            dlg.AddRow(wallDimCombo, wallOffsetBox);
            var wallCrossCheck = dlg.AddCheck(L.RY(), L.Ry(), false);
            var wallGridsCheck = dlg.AddCheck(L.RZ(), L.Rz(), true);
            var wallSideCombo = dlg.Combo(L.rA(), L.ra());
            wallSideCombo.SetItems(new object[] { L.RT(), L.Rt() }, L.RT());
            dlg.AddRow(wallSideCombo);

            var hintText = dlg.AddHint(L.Cb());

            Func<string, bool> CategorySelected = cat => categoryChecks[cat].IsChecked == true;
            // Keeps the dialog consistent. The checked-views scope forces the arrangement to
            // L.RK() and locks it, and unlocks the view list. Options for categories that are off
            // are hidden and disabled. The hint text is rebuilt from the current choices.
            Action updateHint = () =>
            {
                bool usingChecked = dimScopeCombo.SelectedText == L.Ri();
                if (usingChecked) dimArrangeCombo.Box.SelectedItem = L.RK();
                dimArrangeCombo.Root.IsEnabled = !usingChecked;
                viewChecks.Root.IsEnabled = usingChecked;

                // Maps a flag to a WPF visibility; Collapsed also frees the space the hidden row
                // would take.
                Func<bool, System.Windows.Visibility> V = k => k ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                bool columnsOn = CategorySelected(L.RD());
                bool pilesOn = CategorySelected(L.RE());
                bool wallsOn = CategorySelected(L.Rd());

                wallOffsetBox.Root.Visibility = wallSideCombo.Root.Visibility = wallDimCombo.Root.Visibility = V(wallsOn);
                wallGridsCheck.Visibility = wallCrossCheck.Visibility = wallOpeningsCheck.Visibility = wallDimCombo.Root.Visibility;
                wallOffsetBox.Root.IsEnabled = wallSideCombo.Root.IsEnabled = wallDimCombo.Root.IsEnabled = wallsOn;
                colOffsetBox.Root.Visibility = colSideCombo.Root.Visibility = V(columnsOn);
                pileOffsetBox.Root.Visibility = pileSideCombo.Root.Visibility = V(pilesOn);
                colOffsetBox.Root.IsEnabled = colSideCombo.Root.IsEnabled = columnsOn;
                pileOffsetBox.Root.IsEnabled = pileSideCombo.Root.IsEnabled = pilesOn;

                // Summary of what the run will do.
                var notes = new List<string>();
                if (dimArrangeCombo.SelectedText == L.RK())
                {
                    notes.Add(L.aCh() + (usingChecked ? L.aCi() : L.aCI()) + L.aCJ());
                }
                else
                {
                    if (CategorySelected(L.Rc())) notes.Add(L.aCj());
                    // Skip(1) leaves out the first category, L.Rc(), so this note appears when any
                    // non-datum category is checked.
                    if (categoryNames.Skip(1).Any(CategorySelected)) notes.Add(L.aCK());
                    notes.Add(L.aCk());
                }
                if (usingChecked) notes.Add(L.aCL());
                hintText.Text = string.Join(L.bV(), notes);
            };
            foreach (var cb in categoryChecks.Values) cb.Click += (sender, args) => updateHint();
            dimScopeCombo.Box.SelectionChanged += (sender, args) => updateHint();
            dimArrangeCombo.Box.SelectionChanged += (sender, args) => updateHint();
            // One direct call sets the initial visibility and hint before the dialog opens; after
            // that, only the events attached above refresh them.
            updateHint();

            bool? ok = dlg.ShowModal();
            if (ok != true)
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            // Keeps the categories in the fixed categoryNames order, not the order in which they
            // were clicked.
            var chosenCategories = categoryNames.Where(CategorySelected).ToList();
            if (chosenCategories.Count == 0)
            {
                BetaToast.Show(uiApp.MainWindowHandle, L.Br(), L.rB(), BetaToast.Kind.Warning, null);
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            _chosenType = typeCombo.Selected<DimensionTypeItem>()?.DimensionType;  // Null = the shared default
            View originalView = _view;

            // Views to dimension.
            bool checkedViews = dimScopeCombo.SelectedText == L.Ri();
            // Either the single active view, or every view checked in the list; checking none
            // cancels with a warning below.
            List<View> views = !checkedViews ? new List<View> { originalView }
                : viewChecks.CheckedTags().Cast<View>().ToList();
            if (views.Count == 0)
            {
                BetaToast.Show(uiApp.MainWindowHandle, L.Br(), L.rb(), BetaToast.Kind.Warning, null);
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            // Pick mode applies only to the active view with arrangement L.Rj(). Elements then
            // come from the selection or from picking; otherwise each view is searched with
            // CollectElements.
            bool pickMode = !checkedViews && dimArrangeCombo.SelectedText == L.Rj();

            // One collection per category: the current selection, or what the user picks.
            var pool = new Dictionary<string, List<Element>>();
            if (pickMode)
            {
                // The current selection is split by Matches. One element can land in more than one
                // list: a wall, for example, matches both L.RD() and L.Rd().
                var all = uiDoc.Selection.GetElementIds().Select(id => _doc.GetElement(id)).ToList();
                try
                {
                    foreach (string cat in chosenCategories) pool[cat] = all.Where(el => Matches(cat, el)).ToList();

                    // Interactive picking starts only when the selection gave nothing for every
                    // chosen category. A non-empty match in just one category skips picking for
                    // all of them.
                    if (pool.Values.All(l => l.Count == 0))
                    {
                        BetaBusy.Stop();   // Finish the splash so it does not cover the picking
                        if (chosenCategories.Contains(L.Rc()))
                        {
                            // A single datum is picked for L.Rc(). DimensionDatums, given one
                            // datum, dimensions all of that kind in the view that run the same
                            // way.
                            Reference gr = uiDoc.Selection.PickObject(ObjectType.Element, new DelegateSelectionFilter(el => Matches(L.Rc(), el)), L.rC());
                            pool[L.Rc()] = new List<Element> { _doc.GetElement(gr.ElementId) };
                        }
                        var extra = chosenCategories.Where(c => c != L.Rc()).ToList();
                        if (extra.Count > 0)
                        {
                            // One rectangle collects the other categories, and each picked element
                            // is then sorted into every category it matches.
                            var picked = uiDoc.Selection.PickElementsByRectangle(new DelegateSelectionFilter(el => extra.Any(c => Matches(c, el))), L.rc()).ToList();
                            foreach (string cat in extra) pool[cat] = picked.Where(el => Matches(cat, el)).ToList();
                        }
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Pressing Esc during either pick throws this exception; the command then ends
                    // as cancelled, and nothing has been changed yet.
                    return Autodesk.Revit.UI.Result.Cancelled;
                }

                if (pool.Values.All(l => l.Count == 0))
                {
                    BetaToast.Show(uiApp.MainWindowHandle, L.Br(), L.rD(), BetaToast.Kind.Warning, null);
                    return Autodesk.Revit.UI.Result.Cancelled;
                }
            }

            // Work per view and category; everything except grids / levels is dimensioned in plan views only.
            var planned = new List<Tuple<View, string, List<Element>>>();
            int skippedNonPlan = 0;
            foreach (View v in views)
            {
                foreach (string cat in chosenCategories)
                {
                    if (!(v is ViewPlan) && cat != L.Rc())
                    {
                        skippedNonPlan++;
                        continue;
                    }
                    // In pick mode the same pooled list is used, which is safe because pick mode
                    // only ever has the one active view.
                    List<Element> items = pickMode ? pool[cat] : CollectElements(v, cat);
                    if (items.Count > 0) planned.Add(Tuple.Create(v, cat, items));
                }
            }

            int created = 0;
            int textMoves = 0;
            int removed = 0;
            bool cancelled;
            // The progress total is one step per element across all jobs plus one closing step per
            // view. The Dimension* methods step once per element or group, and the view loop adds
            // the final step.
            using (BetaProgress progress = _progress = new BetaProgress(uiApp.MainWindowHandle, L.Br(), planned.Sum(t => t.Item3.Count) + views.Count, 700))
            using (var tr = new Transaction(_doc, L.rd()))
            {
                tr.Start();
                try
                {
                    // All views share one transaction, so a rollback undoes the whole run,
                    // deletions included.
                    foreach (View view in views)
                    {
                        if (_progress.Cancelled) break;
                        _view = view;
                        // Cleared per view so that AdjustTexts only touches this view's new
                        // dimensions. The count is added to created before the next clear. The
                        // bands taken start empty for each view too.
                        _created.Clear();
                        _occupiedBands = null;
                        if (replaceCheck.IsChecked == true)
                        {
                            // Deletion comes before creation, so earlier owned dimensions do not
                            // take up bands or get counted in this view.
                            removed += DeleteOwnedDimensions(view);
                        }

                        foreach (var t in planned.Where(t => t.Item1.Id == view.Id))
                        {
                            if (_progress.Cancelled) break;
                            List<Element> items = t.Item3;
                            if (t.Item2 == L.Rc())
                            {
                                DimensionDatums(items.OfType<DatumPlane>().ToList());
                            }
                            else if (t.Item2 == L.RD())
                            {
                                // The side combo's L.Rq() choice is passed as the overall flag,
                                // which asks PlaceChain for an extra overall line. The offset is
                                // converted straight to feet, 700 mm giving about 2.297 ft
                                // whatever the view scale.
                                DimensionColumnsAndWalls(items, colOffsetBox.Value * MmFeet, colSideCombo.SelectedText == L.Rq());
                            }
                            else if (t.Item2 == L.Rd())
                            {
                                // The wall options map to DimensionWalls as follows: L.RW() means
                                // centers, not widths, for openings, and L.Rt() places the chain
                                // on the opposite side of the wall.
                                DimensionWalls(items.OfType<Wall>().ToList(), wallOffsetBox.Value * MmFeet,
                                    wallOpeningsCheck.IsChecked == true, wallDimCombo.SelectedText == L.RW(),
                                    wallCrossCheck.IsChecked == true, wallGridsCheck.IsChecked == true,
                                    wallSideCombo.SelectedText == L.Rt());
                            }
                            else if (t.Item2 == L.RE())
                            {
                                DimensionPiles(items, pileOffsetBox.Value * MmFeet, pileSideCombo.SelectedText == L.Rt());
                            }
                            else
                            {
                                // Any other category is L.Re(), the slab foundations;
                                // DimensionSlabFoundations filters the elements again for itself.
                                DimensionSlabFoundations(items);
                            }
                        }

                        if (!_progress.Cancelled)
                        {
                            _progress.Report(L.rE() + view.Name + L.cO());
                            // Text adjustment runs once per finished view, after all its jobs,
                            // because it needs every new dimension to be regenerated first.
                            textMoves += AdjustTexts();
                        }
                        created += _created.Count;
                        _progress.Step(null);
                    }
                }
                catch (Exception ex)
                {
                    _warnings.Add(L.re() + ex.Message);
                }

                cancelled = _progress.Cancelled;
                // The run commits only when it created or deleted something and was not cancelled;
                // otherwise the rollback also drops any owned types that were duplicated along the
                // way.
                if ((created > 0 || removed > 0) && !cancelled)
                {
                    tr.Commit();
                }
                else
                {
                    tr.RollBack();
                }
            }
            // _progress is cleared so that Step no longer reports to the disposed dialog, and
            // _view goes back to the view that was active.
            _progress = null;
            _view = originalView;

            if (cancelled)
            {
                BetaToast.Show(uiApp.MainWindowHandle, L.Br(), L.rF(), BetaToast.Kind.Warning, null);
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            if (textMoves > 0) _notes.Add(textMoves + L.rf());
            if (removed > 0) _notes.Add(removed + L.rG());
            if (skippedNonPlan > 0) _notes.Add(L.rg());
            // _failed counts every NewDimension exception across all views, including those whose
            // messages were not recorded.
            if (_failed > 0) _warnings.Add(_failed + L.rH());
            if (_crowdedLines > 0) _notes.Add(_crowdedLines + L.rh());

            // With nothing created, a warning toast reports any deletions. The command counts as
            // succeeded only when something was removed, since that change was committed.
            if (created == 0)
            {
                BetaToast.Show(uiApp.MainWindowHandle, L.Br(), L.rI() + (removed > 0 ? L.dU() + removed + L.ri() : L.ci()), BetaToast.Kind.Warning, _warnings);
                return removed <= 0 ? Autodesk.Revit.UI.Result.Cancelled : Autodesk.Revit.UI.Result.Succeeded;
            }

            string summary = string.Concat(new[]
            {
                L.Jq(), created.ToString(), L.rJ(), created == 1 ? L.Cb() : L.DZ(), L.dU(),
                string.Join(L.ct(), chosenCategories), L.rj(),
                views.Count != 1 ? views.Count + L.rK() : views[0].Name,
                L.ci()
            });
            // Distinct is needed because each Dimension* call adds its own note for each view, and
            // identical notes from several views would otherwise repeat.
            if (_notes.Count > 0) summary = summary + L.bV() + string.Join(L.bV(), _notes.Distinct());
            BetaToast.Report(uiApp.MainWindowHandle, L.Br(), summary, _warnings, L.rk(), null);
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// Searches only the elements visible in the given view, skipping element types, and keeps
        /// those that Matches accepts for the category.
        /// </summary>
        private List<Element> CollectElements(View view, string category)
        {
            return new FilteredElementCollector(_doc, view.Id).WhereElementIsNotElementType()
                .Where(e => Matches(category, e)).ToList();
        }

        /// <summary>Deletes the dimensions this command created earlier in the view (their type carries the owned suffix).</summary>
        private int DeleteOwnedDimensions(View view)
        {
            // Both tests are needed: the dimension must be owned by this view, and its type name
            // must end with L.rM(). A type that cannot be found falls back to L.Cb(), which the
            // test then checks instead.
            var ids = new FilteredElementCollector(_doc, view.Id).OfClass(typeof(Dimension)).Cast<Dimension>()
                .Where(d => d.OwnerViewId == view.Id && (_doc.GetElement(d.GetTypeId())?.Name ?? L.Cb()).EndsWith(L.rM()))
                .Select(d => d.Id).ToList();
            if (ids.Count == 0)
            {
                return 0;
            }
            try
            {
                // A failed delete leaves the view as it was and adds a warning; it returns 0, so
                // nothing counts as removed.
                _doc.Delete(ids);
                return ids.Count;
            }
            catch (Exception ex)
            {
                _warnings.Add(L.rL() + view.Name + L.dy() + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Links each category label to the element kinds it accepts. Null elements and imported
        /// CAD instances never match, and any label not tested here falls through to the structural
        /// foundation category.
        /// </summary>
        private bool Matches(string category, Element e)
        {
            if (e == null || e is ImportInstance)
            {
                return false;
            }
            if (category == L.Rc())
            {
                return e is Grid || e is Level;
            }
            if (category == L.RD())
            {
                return IsColumn(e) || e is Wall;
            }
            if (category == L.Rd())
            {
                return e is Wall;
            }
            if (category == L.RE())
            {
                // Pile jobs accept only family instances of the structural foundation category.
                // DimensionPiles later narrows these further by name.
                return e is FamilyInstance && HasCategory(e, BuiltInCategory.OST_StructuralFoundation);
            }
            return HasCategory(e, BuiltInCategory.OST_StructuralFoundation);
        }

        private static bool HasCategory(Element e, BuiltInCategory category)
        {
            return e.Category != null && e.Category.Id == new ElementId(category);
        }

        private static bool IsColumn(Element e)
        {
            return e is FamilyInstance && (HasCategory(e, BuiltInCategory.OST_StructuralColumns) || HasCategory(e, BuiltInCategory.OST_Columns));
        }

        private bool IsPileLike(Element e)
        {
            var fi = e as FamilyInstance;
            // Joins the family name and the type name with L.Ej(), then lowercases the text; an
            // element without a family symbol contributes an empty family part. Matching is done
            // by substring against PileKeywords.
            string name = (fi?.Symbol?.FamilyName + L.Ej() + _doc.GetElement(e.GetTypeId())?.Name).ToLowerInvariant();
            return PileKeywords.Any(k => name.Contains(k));
        }

        /// <summary>Paper millimetres to model feet at the view scale.</summary>
        private double PaperToModel(double mm)
        {
            // Gives the model length that prints at the given size. At 1:100, 7 mm becomes 7 /
            // 304.8 × 100 ≈ 2.297 ft. Math.Max keeps a zero scale from collapsing every offset to
            // nothing.
            return mm * MmFeet * Math.Max(_view.Scale, 1);
        }

        private double LineSpacing()
        {
            // The gap between a chain and its overall line, 7 printed millimetres.
            return PaperToModel(7);
        }

        /// <summary>
        /// Drops entries without a reference and sorts by distance. Each entry is then kept only if
        /// it lies more than 1 mm from the last kept one. With distances 0, 0.002 and 1.0 ft, 0.002
        /// falls within 1 mm (0.00328 ft) of 0, so the result holds 0 and 1.0.
        /// </summary>
        private static List<DistancedReference> DistinctSorted(IEnumerable<DistancedReference> refs)
        {
            var sorted = refs.Where(r => r.Reference != null).OrderBy(r => r.Distance).ToList();
            var result = new List<DistancedReference>();
            foreach (DistancedReference r in sorted)
            {
                if (result.Count == 0 || Math.Abs(r.Distance - result[result.Count - 1].Distance) > MmFeet)
                {
                    result.Add(r);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null without trying when fewer than two references are given, since a dimension
        /// needs at least two. Every dimension it creates is recorded with its line direction,
        /// which AdjustTexts uses later.
        /// </summary>
        private Dimension CreateDimension(Line line, List<DistancedReference> refs)
        {
            if (refs.Count < 2)
            {
                return null;
            }
            var array = new ReferenceArray();
            foreach (DistancedReference r in refs)
            {
                array.Append(r.Reference);
            }
            // Resolved for each dimension, but GetOwnedType caches its result, so the suffixed
            // copy is looked up or made once per source type per run.
            DimensionType type = GetOwnedType(_chosenType);
            try
            {
                // Without a type, the overload without a type argument is used, and the API then
                // applies its default.
                Dimension dim = type != null ? _doc.Create.NewDimension(_view, line, array, type) : _doc.Create.NewDimension(_view, line, array);
                if (dim != null)
                {
                    _created.Add(new KeyValuePair<Dimension, XYZ>(dim, line.Direction));
                }
                return dim;
            }
            catch (Exception ex)
            {
                _failed++;
                if (_failed <= 5)
                {
                    _warnings.Add(L.rl() + ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Places a chain along <paramref name="direction"/>, moving outward from <paramref name="origin"/>
        /// until a band is found that no earlier line occupies; optionally adds an overall line beyond it.
        /// </summary>
        private void PlaceChain(IEnumerable<DistancedReference> source, XYZ direction, XYZ origin, XYZ normal, double minOffset, bool overall)
        {
            // Deduplication comes first, so positions within 1 mm count as one reference; under
            // two distinct positions, nothing is placed and no band is taken.
            List<DistancedReference> refs = DistinctSorted(source);
            if (refs.Count < 2)
            {
                return;
            }
            // The overall line is added only when there are more than two references; with exactly
            // two, it would repeat the chain.
            bool withOverall = overall && refs.Count > 2;
            // The band reaches 3 printed millimetres beyond the first and last references along
            // the chain, to cover the end ticks and texts.
            double start = refs[0].Distance - PaperToModel(3);
            double end = refs[refs.Count - 1].Distance + PaperToModel(3);
            // Positions across the chain are measured along normal, and the line goes on the side
            // opposite to normal, at basePos minus the offset.
            double basePos = origin.DotProduct(normal);
            double halfText = PaperToModel(3.5);
            double overallGap = withOverall ? LineSpacing() : 0;
            double offset = minOffset;
            bool found = false;
            // Tries 13 offsets, stepping outward 4 printed millimetres at a time from minOffset.
            // At 1:100 the step is about 1.312 ft, so with minOffset 2.297 ft the third try (i =
            // 2) tests 4.921 ft. Each tested band runs from half a text height beyond the line to
            // half a text height plus the overall gap inside it.
            for (int i = 0; i <= 12 && !found; i++)
            {
                double candidate = minOffset + i * PaperToModel(4);
                double pos = basePos - candidate;
                if (IsBandFree(direction, normal, start, end, pos - overallGap - halfText, pos + halfText))
                {
                    offset = candidate;
                    found = true;
                }
            }
            // When every offset is taken, offset still holds minOffset, so the line overlaps an
            // earlier one; the case is only counted.
            if (!found)
            {
                _crowdedLines++;
            }

            XYZ linePoint = origin - normal * offset;
            // A unit-length line through linePoint along direction sets the position and direction
            // of the string.
            CreateDimension(Line.CreateBound(linePoint, linePoint + direction), refs);
            if (withOverall)
            {
                // The overall line lies one LineSpacing farther from the element than the chain,
                // inside the band reserved through overallGap.
                XYZ overallPoint = origin - normal * (offset + LineSpacing());
                CreateDimension(Line.CreateBound(overallPoint, overallPoint + direction), new List<DistancedReference> { refs[0], refs[refs.Count - 1] });
            }

            // The band is stored as four corners given in direction and normal coordinates, with
            // the same start, end and across range that IsBandFree tested, so that later lines
            // avoid it.
            double placed = basePos - offset;
            OccupiedBands().Add(new[]
            {
                direction * start + normal * (placed - overallGap - halfText),
                direction * end + normal * (placed - overallGap - halfText),
                direction * end + normal * (placed + halfText),
                direction * start + normal * (placed + halfText)
            });
        }

        /// <summary>The annotation bands taken in the current view, started empty when first asked for.</summary>
        private List<XYZ[]> OccupiedBands() => _occupiedBands ??= new List<XYZ[]>();

        /// <summary>
        /// Projects each stored band's corners onto the current along and across axes and takes
        /// their bounding range. The candidate is free only if no range overlaps it by more than 1
        /// mm on both axes. Bands that only touch, or that are stacked side by side along one axis,
        /// do not block it.
        /// </summary>
        private bool IsBandFree(XYZ along, XYZ across, double minAlong, double maxAlong, double minAcross, double maxAcross)
        {
            double tol = MmFeet;
            foreach (XYZ[] band in OccupiedBands())
            {
                double lowAlong = double.MaxValue;
                double highAlong = double.MinValue;
                double lowAcross = double.MaxValue;
                double highAcross = double.MinValue;
                foreach (XYZ p in band)
                {
                    double u = p.DotProduct(along);
                    double v = p.DotProduct(across);
                    if (u < lowAlong) lowAlong = u;
                    if (u > highAlong) highAlong = u;
                    if (v < lowAcross) lowAcross = v;
                    if (v > highAcross) highAcross = v;
                }
                if (highAlong > minAlong + tol && lowAlong < maxAlong - tol && highAcross > minAcross + tol && lowAcross < maxAcross - tol)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The command's own copy of a dimension type (suffixed name), created once and cached.</summary>
        private DimensionType GetOwnedType(DimensionType type)
        {
            // Null means the document's default linear dimension type; if the document has none,
            // the caller falls back to the API's own default.
            if (type == null)
            {
                type = _doc.GetElement(_doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType)) as DimensionType;
            }
            if (type == null)
            {
                return null;
            }
            // The cache is keyed on the source type's id, so every dimension from the same chosen
            // type reuses one owned copy for the whole run.
            string key = type.Id.ToString();
            if (_typeCache.TryGetValue(key, out DimensionType cached))
            {
                return cached;
            }
            DimensionType owned = type;
            try
            {
                string name = type.Name + L.rM();
                // An existing type with the suffixed name is reused; only when none exists is the
                // source duplicated. The units and the style parameter are reapplied to the type
                // in both cases.
                owned = new FilteredElementCollector(_doc).OfClass(typeof(DimensionType)).Cast<DimensionType>().FirstOrDefault(t => t.Name == name)
                    ?? (DimensionType)type.Duplicate(name);
                ApplyWholeUnits(owned);
                AdjustStyleParameter(owned);
            }
            catch (Exception ex)
            {
                // On failure the original type is used and cached, so later dimensions of the run
                // do not try again and do not add the warning again.
                _warnings.Add(L.rm() + ex.Message);
                owned = type;
            }
            _typeCache[key] = owned;
            return owned;
        }

        /// <summary>Sets the type's units to a rounding of 1, resolving the unit through reflection across API versions.</summary>
        private static void ApplyWholeUnits(DimensionType type)
        {
            try
            {
                // The unit object is looked up by name through reflection. First a static property
                // L.rn() of the type L.rN() is tried; failing that, the enum L.rO() is parsed for
                // L.ro(). If neither resolves, the type is left unchanged.
                System.Reflection.Assembly api = typeof(FormatOptions).Assembly;
                object unit = null;
                Type unitIds = api.GetType(L.rN());
                if (unitIds != null)
                {
                    unit = unitIds.GetProperty(L.rn())?.GetValue(null);
                }
                if (unit == null)
                {
                    Type unitEnum = api.GetType(L.rO());
                    if (unitEnum != null)
                    {
                        unit = Enum.Parse(unitEnum, L.ro());
                    }
                }
                if (unit == null)
                {
                    return;
                }
                var options = (FormatOptions)Activator.CreateInstance(typeof(FormatOptions), new object[] { unit });
                try
                {
                    // UseDefault may throw on some objects; that is ignored so the accuracy can
                    // still be set.
                    options.UseDefault = false;
                }
                catch
                {
                }
                // An accuracy of 1 rounds displayed values to whole units. Any exception in this
                // method is swallowed, and the type keeps its previous format.
                options.Accuracy = 1;
                type.SetUnitsFormatOptions(options);
            }
            catch
            {
            }
        }

        /// <summary>Tries the integer values of a matching style parameter until its display text contains the wanted option.</summary>
        private static void AdjustStyleParameter(DimensionType type)
        {
            // A parameter is a candidate when its display name contains both L.rP() and L.rp().
            // Failing that, its built-in name must contain L.rQ() and at least one of L.rq() and
            // L.rR().
            foreach (Parameter p in type.Parameters)
            {
                try
                {
                    string name = p.Definition?.Name ?? L.Cb();
                    string builtIn = (p.Definition as InternalDefinition)?.BuiltInParameter.ToString() ?? L.Cb();
                    if (!name.Contains(L.rP()) || !name.Contains(L.rp()))
                    {
                        if (!builtIn.Contains(L.rQ()) || !builtIn.Contains(L.rq()) && !builtIn.Contains(L.rR()))
                        {
                            continue;
                        }
                    }
                    if (p.IsReadOnly || p.StorageType != StorageType.Integer)
                    {
                        continue;
                    }
                    // If the display text already contains L.rr(), the method stops with nothing
                    // changed, so no later parameter is touched either.
                    if ((p.AsValueString() ?? L.Cb()).Contains(L.rr()))
                    {
                        return;
                    }
                    int original = p.AsInteger();
                    // Tries the values 1, 0, 2 and 3 in that order and stops at the first whose
                    // display text contains L.rr(). Values the parameter rejects are skipped.
                    foreach (int value in new[] { 1, 0, 2, 3 })
                    {
                        try
                        {
                            p.Set(value);
                            if ((p.AsValueString() ?? L.Cb()).Contains(L.rr()))
                            {
                                return;
                            }
                        }
                        catch
                        {
                        }
                    }
                    // If no value gave the wanted text, the original value is restored and the
                    // next candidate parameter is tried.
                    p.Set(original);
                }
                catch
                {
                }
            }
        }

        private double GetTextHeight(Dimension dim)
        {
            // The fallback is 2.5 printed millimetres expressed in feet; it is used when the
            // dimension's type has no TEXT_SIZE or a zero one.
            double height = 0.008202099737532808;
            Parameter p = _doc.GetElement(dim.GetTypeId())?.get_Parameter(BuiltInParameter.TEXT_SIZE);
            if (p != null && p.AsDouble() > 0)
            {
                height = p.AsDouble();
            }
            // Scales the printed height to model size: 2.5 mm at 1:50 gives 0.0082 × 50 ≈ 0.41 ft.
            return height * Math.Max(_view.Scale, 1);
        }

        /// <summary>Moves texts that do not fit between their witness lines: end segments outward, inner ones alternately aside.</summary>
        private int AdjustTexts()
        {
            if (_created.Count == 0)
            {
                return 0;
            }
            // Regenerate is needed so that Value, ValueString and TextPosition reflect the
            // dimensions just created in this transaction.
            _doc.Regenerate();
            int moved = 0;
            XYZ viewDir = _view.ViewDirection;
            foreach (KeyValuePair<Dimension, XYZ> entry in _created)
            {
                try
                {
                    Dimension dim = entry.Key;
                    XYZ along = entry.Value.Normalize();
                    // across lies in the view plane, perpendicular to the dimension line, and is
                    // the direction in which inner texts are moved aside.
                    XYZ across = viewDir.CrossProduct(along).Normalize();
                    double textHeight = GetTextHeight(dim);
                    bool changed = false;
                    if (dim.Segments.Size == 0)
                    {
                        double? value = dim.Value;
                        if (!value.HasValue)
                        {
                            continue;
                        }
                        // The text width is estimated at 0.65 text heights per character plus 0.4
                        // heights of margin. For "1200" at 0.41 ft that gives 4 × 0.65 × 0.41 +
                        // 0.164 ≈ 1.23 ft, so a 1.0 ft value is too short and its text is moved.
                        double textLength = (dim.ValueString ?? L.Cb()).Length * 0.65 * textHeight + 0.4 * textHeight;
                        if (value.Value < textLength && dim.IsTextPositionAdjustable())
                        {
                            // A single-value dimension moves its text forward along the line by
                            // half the value plus half the text, which puts the text just past the
                            // end of the line.
                            dim.TextPosition = dim.TextPosition + along * (value.Value / 2 + textLength / 2);
                            moved++;
                            changed = true;
                        }
                    }
                    else
                    {
                        int count = dim.Segments.Size;
                        bool flip = false;
                        for (int i = 0; i < count; i++)
                        {
                            DimensionSegment segment = dim.Segments[i];
                            double? value = segment.Value;
                            if (!value.HasValue)
                            {
                                continue;
                            }
                            double textLength = (segment.ValueString ?? L.Cb()).Length * 0.65 * textHeight + 0.4 * textHeight;
                            // A segment whose text fits resets the alternation, so the next
                            // crowded inner segment starts on the first side again.
                            if (value.Value >= textLength)
                            {
                                flip = false;
                            }
                            else if (segment.IsTextPositionAdjustable())
                            {
                                XYZ shift;
                                // The last segment moves its text forward past its end and the
                                // first segment moves it backward. Inner segments cannot move
                                // along the line without hitting their neighbours, so they move
                                // aside instead.
                                if (i == count - 1)
                                {
                                    shift = along * (value.Value / 2 + textLength / 2);
                                }
                                else if (i == 0)
                                {
                                    shift = along * -(value.Value / 2 + textLength / 2);
                                }
                                else
                                {
                                    // side is the text's current distance from the segment origin
                                    // across the line, and sideDir points to the side where the
                                    // text sits now.
                                    double side = (segment.TextPosition - segment.Origin).DotProduct(across);
                                    XYZ sideDir = side >= 0 ? across : across.Negate();
                                    side = Math.Abs(side);
                                    // Crowded inner segments alternate. The first moves 1.1 text
                                    // heights farther out on its own side. The next one crosses to
                                    // the other side: with side 0.2 ft and height 0.41 ft, the
                                    // shift of −(0.4 + 0.082) ft puts it 0.282 ft beyond the line.
                                    shift = flip ? sideDir * -(2 * side + 0.2 * textHeight) : sideDir * (1.1 * textHeight);
                                    flip = !flip;
                                }
                                segment.TextPosition = segment.TextPosition + shift;
                                moved++;
                                changed = true;
                            }
                        }
                    }
                    if (changed)
                    {
                        // Runs only for dimensions that actually had a text moved; any exception
                        // for one dimension is swallowed, and its moves so far still count.
                        ResetTextFlags(dim);
                    }
                }
                catch
                {
                }
            }
            return moved;
        }

        private static void ResetTextFlags(Dimension dim)
        {
            // Through reflection, a boolean property named L.rS() is set to false on the dimension
            // and on each of its segments. Objects that lack the property, or refuse the value,
            // are skipped.
            var targets = new List<object> { dim };
            foreach (DimensionSegment segment in dim.Segments)
            {
                targets.Add(segment);
            }
            foreach (object target in targets)
            {
                try
                {
                    target.GetType().GetProperty(L.rS())?.SetValue(target, false);
                }
                catch
                {
                }
            }
        }

        private Line GetDatumLine(DatumPlane datum)
        {
            // Tries the view-specific extent first and then the model extent, using the first
            // curve only if it is a straight line; errors from either call are ignored.
            foreach (DatumExtentType extent in new[] { DatumExtentType.ViewSpecific, DatumExtentType.Model })
            {
                try
                {
                    IList<Curve> curves = datum.GetCurvesInView(extent, _view);
                    if (curves != null && curves.Count > 0 && curves[0] is Line line)
                    {
                        return line;
                    }
                }
                catch
                {
                }
            }
            // For grids with no curve in the view, the model line is used, moved to the plan's
            // level elevation or, outside plans, kept at its own start height. A level that
            // reaches this point returns null.
            if (datum is Grid grid && grid.Curve is Line gridLine)
            {
                double? level = (_view as ViewPlan)?.GenLevel?.Elevation;
                double z = level ?? gridLine.GetEndPoint(0).Z;
                XYZ start = gridLine.GetEndPoint(0);
                XYZ end = gridLine.GetEndPoint(1);
                return Line.CreateBound(new XYZ(start.X, start.Y, z), new XYZ(end.X, end.Y, z));
            }
            return null;
        }

        private static string DirectionKey(XYZ direction, out XYZ canonical)
        {
            // Opposite vectors are folded into one direction: the vector is flipped when X is
            // negative, when X is about zero and Y is negative, or when both are about zero and Z
            // is negative. (−1, 0, 0) and (1, 0, 0) therefore share one key.
            if (direction.X < -1e-06 || Math.Abs(direction.X) <= 1e-06 && (direction.Y < -1e-06 || Math.Abs(direction.Y) <= 1e-06 && direction.Z < 0))
            {
                direction = direction.Negate();
            }
            canonical = direction;
            // Components are rounded to three decimals, and adding 0.0 turns a negative zero into
            // positive zero, so the formatted text is the same for both.
            return (Math.Round(direction.X, 3) + 0.0).ToString() + L.EI() + (Math.Round(direction.Y, 3) + 0.0).ToString() + L.EI() + (Math.Round(direction.Z, 3) + 0.0).ToString();
        }

        private bool IsBubbleVisible(DatumPlane datum, DatumEnds end)
        {
            try
            {
                // Any exception counts as a hidden bubble, so that datum simply gets no vote on
                // the side.
                return datum.IsBubbleVisibleInView(end, _view);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A single datum means the user picked one, so every datum of its kind in the view that
        /// runs the same way is dimensioned together with it.
        /// </summary>
        private void DimensionDatums(List<DatumPlane> datums)
        {
            if (datums.Count == 1)
            {
                DimensionDatumFamily(datums[0]);
                return;
            }
            var groups = new Dictionary<string, List<KeyValuePair<DatumPlane, Line>>>();
            var directions = new Dictionary<string, XYZ>();
            int noLine = 0;
            foreach (DatumPlane datum in datums)
            {
                Line line = GetDatumLine(datum);
                if (line == null)
                {
                    noLine++;
                    continue;
                }
                // Datums are grouped by kind (prefix L.rT() for grids, L.rs() otherwise) and by
                // DirectionKey, so grids and levels never share a chain and only parallel datums
                // do.
                string key = (datum is Grid ? L.rT() : L.rs()) + DirectionKey(line.Direction, out XYZ dir);
                if (!groups.TryGetValue(key, out var list))
                {
                    groups[key] = list = new List<KeyValuePair<DatumPlane, Line>>();
                    directions[key] = dir;
                }
                list.Add(new KeyValuePair<DatumPlane, Line>(datum, line));
            }
            int dimensioned = 0;
            int single = 0;
            foreach (var group in groups)
            {
                // A direction with just one datum cannot be dimensioned; it is counted for a
                // warning, not for the dimensioned total.
                if (group.Value.Count < 2)
                {
                    single++;
                }
                else
                {
                    DimensionDatumGroup(group.Value, directions[group.Key]);
                    dimensioned += group.Value.Count;
                }
            }
            _notes.Add(dimensioned + L.rt());
            if (single > 0) _warnings.Add(single + L.rU());
            if (noLine > 0) _warnings.Add(noLine + L.ru());
        }

        /// <summary>One picked datum: dimension all datums of its kind in the view that run the same way.</summary>
        private void DimensionDatumFamily(DatumPlane datum)
        {
            Line line = datum == null ? null : GetDatumLine(datum);
            if (line == null)
            {
                _warnings.Add(L.rV());
                return;
            }
            string key = DirectionKey(line.Direction, out XYZ dir);
            Type kind = datum is Grid ? typeof(Grid) : typeof(Level);
            var matches = new List<KeyValuePair<DatumPlane, Line>>();
            // The picked datum is found again by this search, so it is one of the matches, and at
            // least one more parallel datum of the same kind must be visible.
            foreach (DatumPlane other in new FilteredElementCollector(_doc, _view.Id).OfClass(kind))
            {
                Line otherLine = GetDatumLine(other);
                if (otherLine != null && DirectionKey(otherLine.Direction, out _) == key)
                {
                    matches.Add(new KeyValuePair<DatumPlane, Line>(other, otherLine));
                }
            }
            if (matches.Count < 2)
            {
                _warnings.Add(L.rv() + (kind == typeof(Grid) ? L.rW() : L.nK()) + L.rw());
                return;
            }
            DimensionDatumGroup(matches, dir);
        }

        /// <summary>Parallel datums: a chain at the bubble end, plus an overall line when there are more than two.</summary>
        private void DimensionDatumGroup(List<KeyValuePair<DatumPlane, Line>> datums, XYZ axis)
        {
            // across is the direction in which parallel datums are spaced; each datum's position
            // is its line origin projected onto it.
            XYZ across = _view.ViewDirection.CrossProduct(axis).Normalize();
            List<DistancedReference> refs = DistinctSorted(datums.Select(d => new DistancedReference(d.Value.Origin.DotProduct(across), new Reference(d.Key))));
            int towardEnd = 0;
            int towardStart = 0;
            // Every visible bubble votes for the end it sits at: the end farther along the axis
            // counts for towardEnd, the other end for towardStart. A tie picks the far end.
            foreach (var d in datums)
            {
                double s = d.Value.GetEndPoint(0).DotProduct(axis);
                double e = d.Value.GetEndPoint(1).DotProduct(axis);
                if (IsBubbleVisible(d.Key, DatumEnds.End0))
                {
                    if (s > e) towardEnd++; else towardStart++;
                }
                if (IsBubbleVisible(d.Key, DatumEnds.End1))
                {
                    if (e > s) towardEnd++; else towardStart++;
                }
            }
            int side = towardEnd >= towardStart ? 1 : -1;
            var ends = datums.SelectMany(d => new[] { d.Value.GetEndPoint(0).DotProduct(axis), d.Value.GetEndPoint(1).DotProduct(axis) }).ToList();
            // extreme is the outermost datum end on the chosen side. The dimension lines are set
            // back from it toward the datum bodies.
            double extreme = side == 1 ? ends.Max() : ends.Min();
            XYZ origin = datums[0].Value.Origin;
            XYZ anchor = origin + axis * (extreme - origin.DotProduct(axis));
            // The first line sits 12 printed millimetres inside the extreme end. With more than
            // two datums that line is the overall one, and the chain moves one LineSpacing further
            // in. At 1:100 that is 3.937 ft and 6.234 ft.
            double offset = PaperToModel(12);
            if (refs.Count > 2)
            {
                XYZ overallPoint = anchor - axis * (side * offset);
                CreateDimension(Line.CreateBound(overallPoint, overallPoint + across), new List<DistancedReference> { refs[0], refs[refs.Count - 1] });
                offset += LineSpacing();
            }
            XYZ chainPoint = anchor - axis * (side * offset);
            CreateDimension(Line.CreateBound(chainPoint, chainPoint + across), refs);
        }

        private double PlanElevation()
        {
            // Outside plan views, or without a generating level, this is 0, and the dimension
            // lines are built at that height.
            double? elevation = (_view as ViewPlan)?.GenLevel?.Elevation;
            return elevation.GetValueOrDefault();
        }

        /// <summary>
        /// Drops Z and normalizes. A vector that is vertical or nearly so has no plan direction,
        /// and the result is then null.
        /// </summary>
        private static XYZ Flatten(XYZ v)
        {
            var flat = new XYZ(v.X, v.Y, 0);
            if (!(flat.GetLength() > 1e-09))
            {
                return null;
            }
            return flat.Normalize();
        }

        private List<XYZ> ViewAxes()
        {
            // In a plan both axes are horizontal. In a section the up direction flattens to null,
            // but the Dimension* methods that call this only run in plan views.
            return new List<XYZ> { Flatten(_view.RightDirection), Flatten(_view.UpDirection) };
        }

        /// <summary>In-plan perpendicular, turned toward the view's right/up quadrant.</summary>
        private XYZ Perpendicular(XYZ direction)
        {
            // A 90° turn in plan, flipped if needed so that it points into the half-plane of the
            // view's right plus up. With right (1,0,0) and up (0,1,0), direction (1,0,0) gives
            // (0,1,0), and direction (0,1,0) first gives (−1,0,0), which is flipped to (1,0,0).
            var perp = new XYZ(-direction.Y, direction.X, 0);
            if (perp.DotProduct(Flatten(_view.RightDirection) + Flatten(_view.UpDirection)) < 0)
            {
                perp = perp.Negate();
            }
            return perp;
        }

        private List<Tuple<Grid, XYZ, XYZ>> GetGrids()
        {
            if (_gridCache != null)
            {
                return _gridCache;
            }
            _gridCache = new List<Tuple<Grid, XYZ, XYZ>>();
            // All grids in the document are gathered, not only those in the view, and curved grids
            // are left out because a single direction does not describe them.
            foreach (Grid grid in new FilteredElementCollector(_doc).OfClass(typeof(Grid)))
            {
                if (grid.Curve is Line line)
                {
                    _gridCache.Add(Tuple.Create(grid, Flatten(line.Direction), line.Origin));
                }
            }
            return _gridCache;
        }

        /// <summary>Grids perpendicular to the direction, positioned along it.</summary>
        private List<DistancedReference> GridReferences(XYZ direction)
        {
            // Keeps the grids that run perpendicular to direction, within 0.001 of the dot
            // product, and gives each one its origin projected on direction, which is its position
            // along a chain in that direction.
            return GetGrids()
                .Where(g => g.Item2 != null && Math.Abs(g.Item2.DotProduct(direction)) < 0.001)
                .Select(g => new DistancedReference(g.Item3.DotProduct(direction), new Reference(g.Item1)))
                .ToList();
        }

        /// <summary>The nearest grid along the direction, within 5 m.</summary>
        private DistancedReference? FindNearestGrid(XYZ direction, double position)
        {
            // Looks only within 16.4 ft, which is 5000 mm. When two grids are equally near, the
            // one found first is kept.
            DistancedReference? best = null;
            foreach (DistancedReference g in GridReferences(direction))
            {
                double gap = Math.Abs(g.Distance - position);
                if (gap <= 16.404199475065617)
                {
                    if (!best.HasValue || gap < Math.Abs(best.Value.Distance - position))
                    {
                        best = g;
                    }
                }
            }
            return best;
        }

        private List<DistancedReference> GridsInRange(XYZ direction, double min, double max, double tolerance)
        {
            // Keeps grids between min and max, both ends included, each widened by tolerance.
            return GridReferences(direction).Where(g => g.Distance >= min - tolerance && g.Distance <= max + tolerance).ToList();
        }

        private List<KeyValuePair<Solid, Transform>> GetSolids(Element e)
        {
            var result = new List<KeyValuePair<Solid, Transform>>();
            GeometryElement geometry;
            try
            {
                // References must be computed for the faces to be dimensionable, and the geometry
                // is taken as the current view shows it.
                geometry = e.get_Geometry(new Options { ComputeReferences = true, IncludeNonVisibleObjects = false, View = _view });
            }
            catch
            {
                return result;
            }
            if (geometry == null)
            {
                return result;
            }
            foreach (GeometryObject obj in geometry)
            {
                // Top-level solids are already in model coordinates. Solids inside an instance
                // come from its symbol geometry, so they are paired with the instance transform,
                // which the callers must apply. Only one level of nesting is searched.
                if (obj is Solid solid && solid.Faces.Size > 0)
                {
                    result.Add(new KeyValuePair<Solid, Transform>(solid, Transform.Identity));
                }
                else if (obj is GeometryInstance instance)
                {
                    foreach (GeometryObject sub in instance.GetSymbolGeometry())
                    {
                        if (sub is Solid subSolid && subSolid.Faces.Size > 0)
                        {
                            result.Add(new KeyValuePair<Solid, Transform>(subSolid, instance.Transform));
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>Min and max of the element's plan bounding box projected on the direction.</summary>
        private double[] GetExtent(Element e, XYZ direction)
        {
            // The view's bounding box is preferred and the model box is the fallback. Only the
            // four bottom corners are projected, which is enough for a plan extent.
            BoundingBoxXYZ box = e.get_BoundingBox(_view) ?? e.get_BoundingBox(null);
            if (box == null)
            {
                return null;
            }
            var values = new List<double>();
            foreach (double x in new[] { box.Min.X, box.Max.X })
            {
                foreach (double y in new[] { box.Min.Y, box.Max.Y })
                {
                    values.Add(box.Transform.OfPoint(new XYZ(x, y, box.Min.Z)).DotProduct(direction));
                }
            }
            // index 0 is the smallest projection and index 1 the largest. LinePlacement and the
            // wall code rely on that order.
            return new[] { values.Min(), values.Max() };
        }

        /// <summary>The outermost planar faces facing the direction, or an empty list.</summary>
        private List<DistancedReference> GetOuterFaces(Element e, XYZ direction)
        {
            DistancedReference? min = null;
            DistancedReference? max = null;
            foreach (KeyValuePair<Solid, Transform> entry in GetSolids(e))
            {
                foreach (Face face in entry.Key.Faces)
                {
                    var planar = face as PlanarFace;
                    // Only planar faces with a reference are kept, and only if their transformed
                    // normal is parallel or opposite to direction within 0.001.
                    if (planar == null || planar.Reference == null
                        || Math.Abs(Math.Abs(entry.Value.OfVector(planar.FaceNormal).DotProduct(direction)) - 1) > 0.001)
                    {
                        continue;
                    }
                    double d = entry.Value.OfPoint(planar.Origin).DotProduct(direction);
                    // A face replaces the current minimum or maximum only if it lies more than 1
                    // mm beyond it, so among faces at the same position the first one found is
                    // kept.
                    if (!min.HasValue || d < min.Value.Distance - MmFeet)
                    {
                        min = new DistancedReference(d, planar.Reference);
                    }
                    if (!max.HasValue || d > max.Value.Distance + MmFeet)
                    {
                        max = new DistancedReference(d, planar.Reference);
                    }
                }
            }
            // A span of 1 mm or less gives no usable pair, and the empty list tells callers to
            // skip that direction.
            if (!min.HasValue || !max.HasValue || Math.Abs(max.Value.Distance - min.Value.Distance) <= MmFeet)
            {
                return new List<DistancedReference>();
            }
            return new List<DistancedReference> { min.Value, max.Value };
        }

        private List<XYZ> GetOrientations(Element e)
        {
            // A family instance is measured along its own hand and facing directions, so rotated
            // columns get chains along their sides. Anything else, or an instance with a vertical
            // orientation, uses the view axes.
            if (e is FamilyInstance fi)
            {
                try
                {
                    XYZ hand = Flatten(fi.HandOrientation);
                    XYZ facing = Flatten(fi.FacingOrientation);
                    if (hand != null && facing != null)
                    {
                        return new List<XYZ> { hand, facing };
                    }
                }
                catch
                {
                }
            }
            return ViewAxes();
        }

        private XYZ LinePlacement(double[] extent, XYZ direction, double elevation, out XYZ normal)
        {
            normal = Perpendicular(direction);
            // The origin sits on the element's low edge across the chain, at plan height.
            // PlaceChain then moves it a further offset against normal, so the line ends up
            // outside the element.
            return new XYZ(0, 0, elevation) + normal * extent[0];
        }

        /// <summary>Columns and walls: their faces chained to the grids that pass through them.</summary>
        private void DimensionColumnsAndWalls(List<Element> items, double offset, bool overall)
        {
            double elevation = PlanElevation();
            // Grids up to 300 mm (0.984 ft) outside an element's faces still count as passing
            // through it.
            double tolerance = 0.984251968503937;
            int columns = 0;
            int walls = 0;
            foreach (Element e in items)
            {
                if (!Step(L.rX() + (e.Category?.Name ?? L.np())))
                {
                    return;
                }
                if (IsColumn(e))
                {
                    columns++;
                    foreach (XYZ dir in GetOrientations(e))
                    {
                        List<DistancedReference> faces = GetOuterFaces(e, dir);
                        double[] extent = GetExtent(e, Perpendicular(dir));
                        // For columns, a chain is drawn in a direction only when that direction
                        // has two outer faces, an extent and at least one grid in range; a column
                        // with no grid near it gets no dimension.
                        if (faces.Count != 0 && extent != null)
                        {
                            List<DistancedReference> grids = GridsInRange(dir, faces[0].Distance, faces[1].Distance, tolerance);
                            if (grids.Count != 0)
                            {
                                XYZ origin = LinePlacement(extent, dir, elevation, out XYZ normal);
                                PlaceChain(faces.Concat(grids), dir, origin, normal, offset, overall);
                            }
                        }
                    }
                    continue;
                }

                // A wall with no straight location line is neither counted nor dimensioned here.
                if (e is Wall wall)
                {
                    Line line = (wall.Location as LocationCurve)?.Curve as Line;
                    if (line != null)
                    {
                        walls++;
                        XYZ along = Flatten(line.Direction);
                        XYZ thicknessDir = Flatten(wall.Orientation);
                        List<DistancedReference> thickness = GetOuterFaces(wall, thicknessDir);
                        XYZ thicknessNormal = Perpendicular(thicknessDir);
                        double[] thicknessExtent = GetExtent(wall, thicknessNormal);
                        if (thickness.Count > 0 && thicknessExtent != null)
                        {
                            // The thickness chain needs a grid inside the wall's thickness, plus
                            // the 300 mm tolerance, otherwise it is skipped.
                            List<DistancedReference> grids = GridsInRange(thicknessDir, thickness[0].Distance, thickness[1].Distance, tolerance);
                            if (grids.Count > 0)
                            {
                                PlaceChain(thickness.Concat(grids), thicknessDir, new XYZ(0, 0, elevation) + thicknessNormal * thicknessExtent[0], thicknessNormal, offset, overall);
                            }
                        }

                        List<DistancedReference> lengthFaces = GetOuterFaces(wall, along);
                        double[] lengthExtent = GetExtent(wall, Perpendicular(along));
                        if (lengthFaces.Count > 0 && lengthExtent != null)
                        {
                            // The length chain is drawn even without grids, from the two end faces
                            // alone. It is dropped only when DistinctSorted leaves fewer than two
                            // positions.
                            List<DistancedReference> lengthGrids = GridsInRange(along, lengthFaces[0].Distance, lengthFaces[1].Distance, tolerance);
                            XYZ origin = LinePlacement(lengthExtent, along, elevation, out XYZ normal);
                            PlaceChain(lengthFaces.Concat(lengthGrids), along, origin, normal, offset, overall);
                        }
                    }
                }
            }
            _notes.Add(columns + L.rx() + walls + L.rY());
        }

        /// <summary>Whole walls: ends, openings, crossing walls and grids in one chain along each wall.</summary>
        private void DimensionWalls(List<Wall> walls, double offset, bool withOpenings, bool useCenters, bool withCrossingWalls, bool extendToGrids, bool otherSide)
        {
            double elevation = PlanElevation();
            int dimensioned = 0;
            int noLine = 0;
            int skippedInserts = 0;
            // Crossing walls are looked for among all walls visible in the view, not only the
            // walls being dimensioned.
            List<Wall> viewWalls = new FilteredElementCollector(_doc, _view.Id).OfClass(typeof(Wall)).Cast<Wall>().ToList();
            foreach (Wall wall in walls)
            {
                if (!Step(L.ry()))
                {
                    return;
                }
                Line line = (wall.Location as LocationCurve)?.Curve as Line;
                if (line == null)
                {
                    noLine++;
                    continue;
                }
                XYZ along = Flatten(line.Direction);
                var refs = new List<DistancedReference>(GetOuterFaces(wall, along));
                // start and end cover the location line and are widened to the end faces when both
                // exist; they limit which crossing walls and grids are added.
                double start = Math.Min(line.GetEndPoint(0).DotProduct(along), line.GetEndPoint(1).DotProduct(along));
                double end = Math.Max(line.GetEndPoint(0).DotProduct(along), line.GetEndPoint(1).DotProduct(along));
                if (refs.Count == 2)
                {
                    start = Math.Min(start, refs[0].Distance);
                    end = Math.Max(end, refs[1].Distance);
                }

                if (withOpenings)
                {
                    foreach (ElementId id in wall.FindInserts(true, false, false, false))
                    {
                        var insert = _doc.GetElement(id) as FamilyInstance;
                        var location = insert?.Location as LocationPoint;
                        // Inserts without a point location, such as non-family openings, cannot be
                        // placed on the chain and are counted as skipped.
                        if (location == null)
                        {
                            skippedInserts++;
                            continue;
                        }
                        double at = location.Point.DotProduct(along);
                        if (useCenters)
                        {
                            // Centers mode uses the family's center plane that runs across the
                            // wall, positioned at the insert's location point.
                            Reference center = GetCenterReference(insert, along);
                            if (center != null)
                            {
                                refs.Add(new DistancedReference(at, center));
                            }
                            else
                            {
                                skippedInserts++;
                            }
                        }
                        else
                        {
                            IList<Reference> left = insert.GetReferences(FamilyInstanceReferenceType.Left);
                            IList<Reference> right = insert.GetReferences(FamilyInstanceReferenceType.Right);
                            double[] extent = GetExtent(insert, along);
                            if (left.Count == 0 || right.Count == 0 || extent == null)
                            {
                                skippedInserts++;
                            }
                            else
                            {
                                XYZ hand = Flatten(insert.HandOrientation);
                                // The left and right references follow the family's hand
                                // orientation. When the hand runs against the wall direction, the
                                // left reference sits at the high end of the extent and the right
                                // one at the low end.
                                bool sameWay = hand != null && hand.DotProduct(along) >= 0;
                                refs.Add(new DistancedReference(sameWay ? extent[0] : extent[1], left[0]));
                                refs.Add(new DistancedReference(sameWay ? extent[1] : extent[0], right[0]));
                            }
                        }
                    }
                }

                if (withCrossingWalls)
                {
                    foreach (Wall other in viewWalls)
                    {
                        if (other.Id == wall.Id)
                        {
                            continue;
                        }
                        Line otherLine = (other.Location as LocationCurve)?.Curve as Line;
                        // Only straight walls perpendicular to this wall (dot product under 0.001)
                        // are considered as crossing walls.
                        if (otherLine == null || Math.Abs(Flatten(otherLine.Direction).DotProduct(along)) > 0.001)
                        {
                            continue;
                        }
                        List<DistancedReference> faces = GetOuterFaces(other, along);
                        // Both faces must lie within the wall's length, with 1 mm of slack, and
                        // the boxes must touch, so walls that are merely perpendicular somewhere
                        // else in the view are skipped.
                        if (faces.Count == 2 && faces[0].Distance >= start - MmFeet && faces[1].Distance <= end + MmFeet && BoxesTouch(other, wall))
                        {
                            refs.AddRange(faces);
                        }
                    }
                }

                if (extendToGrids)
                {
                    // Grids are added with no tolerance, so only grids within the wall's length
                    // appear.
                    refs.AddRange(GridsInRange(along, start, end, 0));
                }

                double[] wallExtent = GetExtent(wall, Perpendicular(along));
                if (wallExtent != null && refs.Count >= 2)
                {
                    XYZ normal = Perpendicular(along);
                    // The default side is the wall's low edge across its direction, with the line
                    // beyond it. The other side uses the high edge with the normal reversed, so
                    // the line lands beyond that edge instead.
                    XYZ origin = otherSide ? new XYZ(0, 0, elevation) + normal * wallExtent[1] : new XYZ(0, 0, elevation) + normal * wallExtent[0];
                    // Comparing _created before and after tells whether PlaceChain actually made a
                    // dimension, since it can quietly place nothing.
                    int before = _created.Count;
                    PlaceChain(refs, along, origin, otherSide ? normal.Negate() : normal, offset, false);
                    if (_created.Count > before)
                    {
                        dimensioned++;
                    }
                }
            }
            _notes.Add(dimensioned + L.rZ());
            if (noLine > 0) _warnings.Add(noLine + L.rz());
            if (skippedInserts > 0) _warnings.Add(skippedInserts + L.SA() + (useCenters ? L.SB() : L.Sa()) + L.Sb());
        }

        private bool BoxesTouch(Element first, Element second)
        {
            BoundingBoxXYZ a = first.get_BoundingBox(_view) ?? first.get_BoundingBox(null);
            BoundingBoxXYZ b = second.get_BoundingBox(_view) ?? second.get_BoundingBox(null);
            if (a == null || b == null)
            {
                return false;
            }
            // The boxes count as touching in plan when they overlap or lie within 0.0328 ft, which
            // is 10 mm; height is not compared.
            double tol = 0.03280839895013123;
            return a.Min.X <= b.Max.X + tol && a.Max.X >= b.Min.X - tol && a.Min.Y <= b.Max.Y + tol && a.Max.Y >= b.Min.Y - tol;
        }

        /// <summary>The family's center reference plane that runs across the direction.</summary>
        private static Reference GetCenterReference(FamilyInstance fi, XYZ direction)
        {
            try
            {
                // The CenterLeftRight plane is tried first, if the hand orientation is parallel to
                // direction, then CenterFrontBack if the facing is. Each plane runs across the
                // orientation it is paired with. Any failure gives null.
                foreach (var candidate in new[]
                {
                    new KeyValuePair<XYZ, FamilyInstanceReferenceType>(fi.HandOrientation, FamilyInstanceReferenceType.CenterLeftRight),
                    new KeyValuePair<XYZ, FamilyInstanceReferenceType>(fi.FacingOrientation, FamilyInstanceReferenceType.CenterFrontBack)
                })
                {
                    XYZ dir = Flatten(candidate.Key);
                    if (dir != null && Math.Abs(Math.Abs(dir.DotProduct(direction)) - 1) < 0.001)
                    {
                        IList<Reference> refs = fi.GetReferences(candidate.Value);
                        if (refs.Count > 0)
                        {
                            return refs[0];
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>Piles grouped by their nearest grids; each group gets a chain of centers to the nearest grid on both axes.</summary>
        private void DimensionPiles(List<Element> items, double offset, bool beyond)
        {
            double elevation = PlanElevation();
            List<FamilyInstance> foundations = items.OfType<FamilyInstance>().Where(f => HasCategory(f, BuiltInCategory.OST_StructuralFoundation)).ToList();
            List<FamilyInstance> piles = foundations.Where(IsPileLike).ToList();
            // Instances that look like piles by name take priority; when none match, every
            // structural foundation instance is treated as a pile.
            List<FamilyInstance> chosen = piles.Count > 0 ? piles : foundations;
            List<XYZ> axes = ViewAxes();
            var rows = new Dictionary<string, List<KeyValuePair<FamilyInstance, XYZ>>>();
            foreach (FamilyInstance fi in chosen)
            {
                XYZ point = (fi.Location as LocationPoint)?.Point;
                if (point == null)
                {
                    continue;
                }
                // The group key lists the nearest grid position on each view axis, rounded to
                // three decimals, or L.EV() when no grid lies within 5 m. Piles that share both
                // nearest grids form one group.
                string key = string.Join(L.EI(), axes.Select(axis =>
                {
                    DistancedReference? nearest = FindNearestGrid(axis, point.DotProduct(axis));
                    return nearest.HasValue ? Math.Round(nearest.Value.Distance, 3).ToString() : L.EV();
                }));
                if (!rows.TryGetValue(key, out var row))
                {
                    rows[key] = row = new List<KeyValuePair<FamilyInstance, XYZ>>();
                }
                row.Add(new KeyValuePair<FamilyInstance, XYZ>(fi, point));
            }

            foreach (List<KeyValuePair<FamilyInstance, XYZ>> row in rows.Values)
            {
                if (!Step(L.SC()))
                {
                    return;
                }
                foreach (XYZ axis in axes)
                {
                    var refs = new List<DistancedReference>();
                    foreach (KeyValuePair<FamilyInstance, XYZ> item in row)
                    {
                        Reference r = GetCenterReference(item.Key, axis);
                        if (r != null)
                        {
                            refs.Add(new DistancedReference(item.Value.DotProduct(axis), r));
                        }
                    }
                    if (refs.Count == 0)
                    {
                        continue;
                    }
                    // The grid nearest to the group's mean center is added, so the chain ties the
                    // piles to that grid. With no grid within 5 m, only the pile centers are
                    // chained.
                    DistancedReference? grid = FindNearestGrid(axis, refs.Average(r => r.Distance));
                    XYZ normal = Perpendicular(axis);
                    List<double> positions = row.Select(item => item.Value.DotProduct(normal)).ToList();
                    // The line goes the full offset beyond the group's outermost pile across the
                    // axis, on the high side for beyond and the low side otherwise. No band check
                    // is made, so pile lines are not counted as crowded.
                    double at = beyond ? positions.Max() + offset : positions.Min() - offset;
                    XYZ origin = new XYZ(0, 0, elevation) + normal * at;
                    if (grid.HasValue)
                    {
                        refs.Add(grid.Value);
                    }
                    // Centers within 1 mm of each other, including a pile sitting on its grid,
                    // merge into one; fewer than two positions give no dimension.
                    List<DistancedReference> chain = DistinctSorted(refs);
                    if (chain.Count >= 2)
                    {
                        CreateDimension(Line.CreateBound(origin, origin + axis), chain);
                    }
                }
            }
            _notes.Add(chosen.Count + L.Sc() + rows.Count + L.SD());
        }

        /// <summary>Footings and rafts: their outer faces chained to the grids inside them.</summary>
        private void DimensionSlabFoundations(List<Element> items)
        {
            double elevation = PlanElevation();
            // Every structural foundation passes except pile-like family instances, so system
            // foundation elements such as slabs are included.
            List<Element> slabs = items.Where(IsSlabFoundation).ToList();
            foreach (Element e in slabs)
            {
                if (!Step(L.rX() + (e.Category?.Name ?? L.Sd())))
                {
                    return;
                }
                // Family instances are measured along their own hand and facing; other elements
                // use the view axes.
                foreach (XYZ dir in e is FamilyInstance ? GetOrientations(e) : ViewAxes())
                {
                    List<DistancedReference> faces = GetOuterFaces(e, dir);
                    double[] extent = GetExtent(e, Perpendicular(dir));
                    if (faces.Count != 0 && extent != null)
                    {
                        // Grids must lie between the outer faces within 1 mm. The chain is placed
                        // at least 6 printed millimetres out and gets no overall line.
                        List<DistancedReference> grids = GridsInRange(dir, faces[0].Distance, faces[1].Distance, MmFeet);
                        XYZ origin = LinePlacement(extent, dir, elevation, out XYZ normal);
                        PlaceChain(faces.Concat(grids), dir, origin, normal, PaperToModel(6), false);
                    }
                }
            }
            _notes.Add(slabs.Count + L.SE());
        }

        /// <summary>
        /// These collections belong to the instance and are cleared at the start of each run. The
        /// warnings and de-duplicated notes feed the final toast.
        /// </summary>
        private readonly List<string> _warnings = new List<string>();
        private readonly List<string> _notes = new List<string>();
        /// <summary>
        /// Each dimension made in the current view, with the direction of the line it was created
        /// on; cleared for each view, and read by AdjustTexts.
        /// </summary>
        private readonly List<KeyValuePair<Dimension, XYZ>> _created = new List<KeyValuePair<Dimension, XYZ>>();
        /// <summary>
        /// Owned dimension types keyed by the id of their source type, kept for one run so the
        /// lookup or duplicate happens once.
        /// </summary>
        private readonly Dictionary<string, DimensionType> _typeCache = new Dictionary<string, DimensionType>();

        /// <summary>
        /// Matched as substrings of the lowercased family-and-type text built by IsPileLike.
        /// </summary>
        private static readonly string[] PileKeywords = { L.ah(), L.Se(), L.SF(), L.Sf(), L.SG() };

        private bool IsSlabFoundation(Element e)
        {
            return HasCategory(e, BuiltInCategory.OST_StructuralFoundation) && (!(e is FamilyInstance) || !IsPileLike(e));
        }

        private class DimensionTypeItem
        {
            public DimensionType DimensionType;

            /// <summary>
            /// Shows the type name in the combo, or L.aCH() for the empty item, whose null type
            /// falls back to the document default.
            /// </summary>
            public override string ToString() => DimensionType != null ? DimensionType.Name : L.aCH();
        }

        /// <summary>
        /// A dimension reference with its position in feet along the chain direction;
        /// DistinctSorted and PlaceChain order and space references by this position.
        /// </summary>
        private struct DistancedReference
        {
            public double Distance;
            public Reference Reference;

            public DistancedReference(double distance, Reference reference)
            {
                Distance = distance;
                Reference = reference;
            }
        }

        private class DelegateSelectionFilter : ISelectionFilter
        {
            private readonly Func<Element, bool> _pred;

            public DelegateSelectionFilter(Func<Element, bool> pred) => _pred = pred;

            public bool AllowElement(Element e) => _pred(e);

            /// <summary>
            /// Returning false for every reference limits picking to whole elements, which the
            /// predicate then filters.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) => false;
        }
    }
}
