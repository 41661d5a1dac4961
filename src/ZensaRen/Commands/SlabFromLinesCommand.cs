/*
 * Creates Revit floors or foundation slabs from closed loops of curves, taken from model lines the
 * user picks, from one layer of an imported CAD file, or, for floors only, from several CAD layers
 * listed in a table. ExecuteLicensed gathers the matching slab types and the levels, builds a
 * dialog, and keeps the dialog's hint and control states in step through one refresh delegate.
 * After the dialog closes, the table mode goes to CreateFromLayerTable; the other modes join
 * curves into loops, group outer loops with their holes, and create one slab per group. Before
 * placing a slab, each path checks it against existing slabs on the level, and then shows one
 * summary toast or report. SlabCut turns loops into plan prisms and subtracts them to cut slab
 * outlines around other rows and hole layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using SelectionPanel = Licensing.SelectionPanel;
using UiStrings = Localization.UiStrings;

namespace ZensaRen.Commands
{
    // Builds slabs from picked lines or from the loops on a CAD layer. Derived commands decide whether the
    // slabs are foundation slabs or floors. The multi-slab path draws line sets from a table - one row per
    // CAD layer, one slab type each - and places all slabs in a single transaction.
    public abstract class SlabFromLinesCommand : LicensedCommand
    {
        /// <summary>
        /// Text used in dialog titles, transaction names and as the base of the settings key, so
        /// every derived command keeps its own stored dialog settings.
        /// </summary>
        protected abstract string Title { get; }
        /// <summary>
        /// Word for one created element, spliced into hints, notes and the summary; a suffix is
        /// added when the count is not one.
        /// </summary>
        protected abstract string Noun { get; }
        /// <summary>
        /// Chooses which FloorTypes are offered (foundation slabs or not), which dialog options
        /// appear, and whether hole layers are merged in.
        /// </summary>
        protected abstract bool Foundation { get; }

        private const string ModeCadLayer = "A CAD layer";
        private const string ModePickedLines = "Lines I pick in the model";
        private const string ModeTable = "Several CAD layers (table)";

        // Above this many segments on a layer the live loop analysis is skipped.
        private const int liveSegmentLimit = 3000;

        // Layer names that mark holes cut out of the slabs.
        private static readonly string[] holeLayerMarkers = { UiStrings.ZN(), UiStrings.Zn(), UiStrings.ZO(), UiStrings.Zo() };

        /// <summary>
        /// Checks the document, gathers choices in a modal dialog, then either hands off to the
        /// table path or builds loops from the curves and creates the slabs in one transaction.
        /// Returns Succeeded when at least one slab was created or matched an existing one,
        /// Cancelled when nothing happened, and Failed on any early exit.
        /// </summary>
        protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApp = commandData.Application;
            var uiDoc = uiApp.ActiveUIDocument;
            var doc = uiDoc?.Document;
            // Slabs can only be placed in a project, so a missing document and a family document
            // both stop here with a message.
            if (doc == null || doc.IsFamilyDocument)
            {
                TaskDialog.Show(Title, UiStrings.RA());
                return Result.Failed;
            }

            // Keeps only the types whose foundation flag equals Foundation and sorts them by name,
            // which gives the order of the type combo.
            var types = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>()
                .Where(type => TypeTools.IsFoundationSlab(type) == Foundation)
                .OrderBy(type => type.Name).Select(type => new FloorTypeItem { Item = type }).ToList();
            if (types.Count == 0)
            {
                TaskDialog.Show(Title, Foundation ? UiStrings.yn() : UiStrings.yN());
                return Result.Failed;
            }

            // Levels are sorted by elevation so the level combo lists them bottom to top.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(level => level.Elevation).Select(level => new LevelItem { Item = level }).ToList();
            if (levels.Count == 0)
            {
                TaskDialog.Show(Title, UiStrings.Vm());
                return Result.Failed;
            }

            // The count of curve elements selected beforehand picks the default hint and, when CAD
            // is present, the default mode.
            var selectedCount = Pick.SelectedCount<CurveElement>(uiDoc);
            // Level of the active view, so the floor slabs default to the level you are working on.
            var activeLevel = doc.ActiveView?.GenLevel;
            // The key derived from the title names the stored settings for both the dialog and the
            // layer table.
            string settingsKey = Title.Replace(UiStrings.Ej(), UiStrings.Cb());

            var dialog = new BetaDialog(Title,
                UiStrings.yO() + (Foundation ? UiStrings.yP() : UiStrings.yo()) + UiStrings.yp(),
                UiStrings.hK(), settingsKey, uiApp.MainWindowHandle);
            dialog.AddSection(UiStrings.yQ());

            string defaultHint = selectedCount > 0
                ? selectedCount + UiStrings.yr() + Noun + UiStrings.yR()
                : UiStrings.yq() + Noun + UiStrings.yR();

            // With no imported CAD in the document, the mode combo and layer picker are never
            // built and stay null, so both mode checks below return false and the command always
            // uses picked lines.
            bool hasCad = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Any();
            ComboField typeCombo = null;
            CadLayerPicker cadLayerPicker = null;
            if (hasCad)
            {
                typeCombo = dialog.Combo(UiStrings.yS(), UiStrings.Lh());
                // Foundation commands get two options and floor commands get three; the middle
                // floor option is the table mode.
                typeCombo.SetItems(
                    Foundation
                        ? new object[] { UiStrings.ys(), UiStrings.yt() }
                        : new object[] { UiStrings.ys(), UiStrings.yT(), UiStrings.yt() },
                    UiStrings.ys());
                // Curves that were selected beforehand make the last option the default. Neither
                // mode check matches that option, so the command uses the picking path.
                if (selectedCount > 0) typeCombo.Box.SelectedItem = UiStrings.yt();
                dialog.AddRow(typeCombo);

                cadLayerPicker = new CadLayerPicker(dialog, uiDoc, Foundation ? UiStrings.yu() : UiStrings.yU(),
                    Foundation
                        ? new[] { UiStrings.aD(), UiStrings.yV(), UiStrings.Wx(), UiStrings.yw() }
                        : new[] { UiStrings.BG(), UiStrings.yV(), UiStrings.yv(), UiStrings.yW() });
            }

            TextBlock hintText = dialog.AddHint(defaultHint);

            // Table rows, shown only in the multi-slab mode. Drawn before the type and level so the dialog
            // reads "where the slab is" top to bottom, and built lazily from the chosen cad file's layers.
            SelectionPanel layerMappingPanel = null;
            // The table is offered only for floor commands in documents that contain CAD.
            if (cadLayerPicker != null && !Foundation)
            {
                layerMappingPanel = new SelectionPanel(settingsKey, types.Select(item => item.Item.Name));
                dialog.AddElement(layerMappingPanel.ContentPanel);
            }

            dialog.AddSection(Foundation ? UiStrings.ac() : UiStrings.yX());
            var typePicker = dialog.Combo(Foundation ? UiStrings.yY() : UiStrings.yx(), UiStrings.kJ());
            Func<string, bool> layerFilter = name =>
                name.IndexOf(UiStrings.aDm(), StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf(UiStrings.aDN(), StringComparison.OrdinalIgnoreCase) < 0;
            // Picks the default type through a chain of fallbacks. Names that contain either
            // excluded marker are skipped. Names with one of two preferred markers come first,
            // then names with a third marker, then any name that is not excluded. Only if every
            // name is excluded is the first type used.
            var preferredType =
                types.FirstOrDefault(item => layerFilter(item.Item.Name) &&
                    (item.Item.Name.IndexOf(UiStrings.acm(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                     item.Item.Name.IndexOf(UiStrings.aDn(), StringComparison.OrdinalIgnoreCase) >= 0))
                ?? types.FirstOrDefault(item => layerFilter(item.Item.Name) &&
                    item.Item.Name.IndexOf(UiStrings.acN(), StringComparison.OrdinalIgnoreCase) >= 0)
                ?? types.FirstOrDefault(item => layerFilter(item.Item.Name))
                ?? types[0];
            // The combo matches the default by its display text, which is the type name from
            // FloorTypeItem.ToString.
            typePicker.SetItems(types.Cast<object>(), preferredType.ToString());
            // A hint is passed only when the active view has no level; otherwise the view's level
            // is preselected by name on the next line.
            var levelPicker = dialog.Combo(UiStrings.Pi(), activeLevel != null ? null : UiStrings.nK());
            levelPicker.SetItems(levels.Cast<object>(), activeLevel?.Name);
            dialog.AddRow(typePicker, levelPicker);
            // Offset and thickness are entered in millimetres and converted to feet further down
            // by dividing by 304.8.
            var offset = dialog.Number(UiStrings.yy(), UiStrings.RO(), 0, UiStrings.SN());
            var thicknessField = dialog.Number(UiStrings.sA(), UiStrings.yZ(), 0, UiStrings.sa());
            dialog.AddRow(offset, thicknessField);
            var deleteSourceCheck = dialog.AddCheck(UiStrings.yz(), UiStrings.ZA(), false);

            Func<bool> useCadLayers = () => typeCombo != null && typeCombo.SelectedText == UiStrings.ys();
            // A non-null table means cadLayerPicker was built, and that only happens where
            // typeCombo was built too, so typeCombo is not null here.
            Func<bool> useLayerMapping = () => layerMappingPanel != null && typeCombo.SelectedText == UiStrings.yT();
            // Id of the CAD instance the table was last filled from, so the table is rebuilt only
            // when the chosen CAD file changes.
            ElementId lastCadId = null;

            // Runs once at start and again on every mode or CAD/layer change. It enables or
            // disables controls for the current mode, resizes the dialog around the table, and
            // rewrites the hint with a live loop count.
            Action refreshAction = () =>
            {
                bool useCad = useCadLayers();
                bool useMapping = useLayerMapping();
                if (cadLayerPicker != null)
                {
                    cadLayerPicker.Cad.Box.IsEnabled = useCad || useMapping;
                    cadLayerPicker.Layer.Box.IsEnabled = useCad;
                }
                // Deleting the source lines only makes sense for picked model lines, so the
                // checkbox is disabled in both CAD modes.
                deleteSourceCheck.IsEnabled = !useCad && !useMapping;
                if (layerMappingPanel != null)
                {
                    layerMappingPanel.ContentPanel.Visibility = useMapping ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    dialog.Width = useMapping ? 620 : 480;
                    // In table mode each row brings its own thickness, so the shared thickness
                    // field is disabled.
                    thicknessField.Box.IsEnabled = !useMapping;
                }

                if (useMapping)
                {
                    hintText.Text = UiStrings.Cb();
                    var cadInstance = cadLayerPicker.SelectedCad;
                    // Reading every layer and counting its loops is costly, so this is skipped
                    // when the same CAD instance was already loaded.
                    if (cadInstance != null && (lastCadId == null || !lastCadId.Equals(cadInstance.Id)))
                    {
                        lastCadId = cadInstance.Id;
                        var curvesByLayer = CadGeometry.CurvesByLayer(cadInstance);
                        layerMappingPanel.Refresh(curvesByLayer.Keys, layer =>
                        {
                            try
                            {
                                var layerCurves = curvesByLayer[layer];
                                // Each table row shows its layer's loop count. A layer with more
                                // than liveSegmentLimit segments, or one whose loop building
                                // throws, shows 0 and is not analysed.
                                return layerCurves.Count > liveSegmentLimit ? 0 : BuildLoops(layerCurves, out _).Count;
                            }
                            catch
                            {
                                return 0;
                            }
                        });
                    }
                    return;
                }
                if (!useCad)
                {
                    hintText.Text = defaultHint;
                    return;
                }

                var layerLines = cadLayerPicker.Curves();
                // A large layer gets a message with its segment count instead of a loop analysis,
                // which keeps refreshes quick.
                if (layerLines.Count > liveSegmentLimit)
                {
                    hintText.Text = UiStrings.Za() + cadLayerPicker.SelectedLayer + UiStrings.aDO() + layerLines.Count + UiStrings.aDo();
                    return;
                }
                var liveGroups = Loops.GroupWithHoles(BuildLoops(layerLines, out var liveLoose));
                int looseCount = liveLoose.Count;
                // Each group holds its outer loop first and its holes after it, so Count - 1 is
                // that group's hole count; groups of sizes 1 and 3 give 0 + 2 = 2 holes.
                int holeCount = liveGroups.Sum(group => group.Count - 1);
                hintText.Text = liveGroups.Count + UiStrings.aDP() + (liveGroups.Count == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.aDp() +
                    (holeCount > 0 ? UiStrings.ct() + holeCount + UiStrings.aDQ() + (holeCount == 1 ? UiStrings.Cb() : UiStrings.DZ()) : UiStrings.Cb()) +
                    UiStrings.ci() + (looseCount > 0 ? UiStrings.bV() + looseCount + UiStrings.acV() : UiStrings.Cb());
            };

            if (typeCombo != null) typeCombo.Box.SelectionChanged += (sender, e) => refreshAction();
            if (cadLayerPicker != null) cadLayerPicker.Changed += refreshAction;
            // The first direct call sets the start state before the dialog is shown, because the
            // handlers only fire on later changes.
            refreshAction();

            if (!dialog.ShowModal()) return Result.Failed;

            // The table path uses the chosen type as the base for rows that name no type, along
            // with the level and the offset in feet; the thickness field is not used there.
            if (useLayerMapping())
                return CreateFromLayerTable(uiApp, doc, cadLayerPicker.SelectedCad, layerMappingPanel,
                    typePicker.Selected<FloorTypeItem>().Item, levelPicker.Selected<LevelItem>().Item, offset.Value / 304.8);

            List<CurveElement> picked = null;
            List<Curve> curves;
            if (useCadLayers())
            {
                curves = cadLayerPicker.Curves();
                if (curves.Count == 0)
                {
                    BetaToast.Show(uiApp.MainWindowHandle, Title, UiStrings.Za() + cadLayerPicker.SelectedLayer + UiStrings.ZB(), BetaToast.Kind.Warning, null);
                    return Result.Failed;
                }
            }
            else
            {
                picked = Pick.Elements<CurveElement>(uiDoc, UiStrings.Zb() + Noun + UiStrings.Xs());
                // A null pick result ends the command without a message, while an empty pick gets
                // a warning toast.
                if (picked == null) return Result.Failed;
                if (picked.Count == 0)
                {
                    BetaToast.Show(uiApp.MainWindowHandle, Title, UiStrings.ZC(), BetaToast.Kind.Warning, null);
                    return Result.Failed;
                }
                curves = picked.Select(element => element.GeometryCurve).ToList();
            }

            // BuildLoops returns the closed loops and puts segments that join no loop into loose;
            // GroupWithHoles then turns the loops into outer-plus-holes groups, one slab each.
            var groups = Loops.GroupWithHoles(BuildLoops(curves, out var loose));
            var floorType = typePicker.Selected<FloorTypeItem>().Item;
            var targetLevel = levelPicker.Selected<LevelItem>().Item;
            double heightOffset = offset.Value / 304.8;
            int created = 0;
            int straightenedCount = 0;
            int same = 0;
            int different = 0;
            var errors = new List<string>();
            var notes = new List<string>();
            if (loose.Count > 0)
            {
                // The note lists at most five loose segments by their midpoints, converted from
                // feet to metres with 0.3048, and adds a trailing marker when there are more than
                // five.
                notes.Add(loose.Count + UiStrings.Zc() +
                    string.Join(UiStrings.ct(), loose.Take(5).Select(curve =>
                    {
                        var mid = curve.Evaluate(0.5, true);
                        return UiStrings.hi() + (mid.X * 0.3048).ToString(UiStrings.tD()) + UiStrings.ct() + (mid.Y * 0.3048).ToString(UiStrings.tD()) + UiStrings.du();
                    })) +
                    (loose.Count > 5 ? UiStrings.ZD() : UiStrings.Cb()) + UiStrings.of());
            }

            string holeLayers = null;
            // Loops from other hole layers are merged only for floors built from a single CAD
            // layer. AddHolesFromOtherLayers changes groups in place, so it must run before the
            // creation loop.
            int addedHoles = !Foundation && useCadLayers()
                ? AddHolesFromOtherLayers(cadLayerPicker.SelectedCad, cadLayerPicker.SelectedLayer, groups, out holeLayers)
                : 0;

            using (var transaction = new Transaction(doc, UiStrings.hq() + Title))
            {
                transaction.Start();
                // The type change happens inside the transaction because WithThickness may create
                // or change a type. If it fails, the error is recorded and the slabs use the type
                // chosen in the dialog.
                if (thicknessField.Value > 0)
                {
                    try
                    {
                        floorType = TypeTools.WithThickness(floorType, Math.Round(thicknessField.Value) / 304.8, Foundation ? UiStrings.aC() : UiStrings.yX());
                    }
                    catch (Exception ex)
                    {
                        errors.Add(UiStrings.Zd() + Math.Round(thicknessField.Value) + UiStrings.ZE() + floorType.Name + UiStrings.dy() + ex.Message);
                    }
                }

                int index = 0;
                // Existing slabs of the same kind on the target level. Each new group is matched
                // against them so that running the command again does not place duplicates.
                var existing = Existing.Areas.Floors(doc, targetLevel, Foundation);
                BetaBusy.Total(groups.Count);
                foreach (var group in groups)
                {
                    BetaBusy.Step();
                    index++;
                    try
                    {
                        // Each loop is straightened before it becomes a CurveLoop at the level's
                        // elevation, and the fixes from all loops are added to straightenedCount.
                        var loops = group.Select(loop =>
                        {
                            var straight = Loops.Straighten(loop, out int fixedCount, true);
                            straightenedCount += fixedCount;
                            return Loops.ToCurveLoop(straight, targetLevel.Elevation);
                        }).ToList();
                        if (existing.Count > 0)
                        {
                            // The match uses the level's project elevation plus the offset, so a
                            // slab at another height does not count as the same one. Both Same and
                            // Different results skip creation and are only counted.
                            var hit = existing.Match(loops, floorType.Name, targetLevel.ProjectElevation + heightOffset);
                            if (hit == Existing.Hit.Same)
                            {
                                same++;
                                continue;
                            }
                            if (hit == Existing.Hit.Different)
                            {
                                different++;
                                continue;
                            }
                        }
                        var floor = TypeTools.CreateFloor(doc, loops, floorType, targetLevel, true);
                        // The height parameter is written only when the offset is not about zero
                        // (more than 1e-9 ft).
                        if (Math.Abs(heightOffset) > 1e-9)
                            floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(heightOffset);
                        created++;
                    }
                    catch (Exception ex)
                    {
                        errors.Add(UiStrings.wF() + index + UiStrings.dy() + ex.Message);
                    }
                }

                // Source lines are deleted only when the user picked model lines, asked for
                // deletion, and at least one slab was created, so a run that creates nothing keeps
                // them.
                if (created > 0 && picked != null && deleteSourceCheck.IsChecked == true)
                {
                    try
                    {
                        doc.Delete(picked.Select(element => element.Id).ToList());
                    }
                    catch (Exception ex)
                    {
                        errors.Add(UiStrings.Ze() + ex.Message);
                    }
                }

                // The swallower is attached just before Commit to collect the warnings raised
                // while the transaction closes. Each warning becomes an error, so any warning
                // sends the result to the report instead of the success toast.
                var swallower = WarningSwallower.Attach(transaction);
                transaction.Commit();
                foreach (var warning in swallower.Messages)
                    errors.Add(UiStrings.rl() + warning + (warning.IndexOf(UiStrings.IB(), StringComparison.OrdinalIgnoreCase) >= 0 ? UiStrings.ZF() : UiStrings.Cb()));
            }

            if (straightenedCount > 0) notes.Add(straightenedCount + UiStrings.Zf());
            Existing.Notes(notes, errors, same, different, Noun, UiStrings.kJ());
            // When nothing was created, matched or reported, an explanation is added, chosen by
            // whether the curves were picked or came from a CAD layer.
            if (created == 0 && same + different == 0 && errors.Count == 0)
                errors.Add(UiStrings.ZG() + (picked != null ? UiStrings.ZH() : UiStrings.Zg() + cadLayerPicker.SelectedLayer + UiStrings.ci()));

            string summary = UiStrings.Jq() + created + UiStrings.Ej() + Noun + (created == 1 ? UiStrings.Cb() : UiStrings.DZ()) +
                UiStrings.dU() + floorType.Name + UiStrings.yj() + targetLevel.Name + UiStrings.ci() +
                (same + different > 0 ? UiStrings.St() + (same + different) + UiStrings.SU() : UiStrings.Cb()) +
                (addedHoles > 0 ? UiStrings.Zh() + addedHoles + UiStrings.ZI() + holeLayers + UiStrings.cj() : UiStrings.Cb());
            if (errors.Count == 0)
                BetaToast.Show(uiApp.MainWindowHandle, Title, summary, BetaToast.Kind.Success, notes.Count > 0 ? notes : null);
            else
                BetaToast.Report(uiApp.MainWindowHandle, Title, summary, errors.Concat(notes).ToList(), UiStrings.rk(), null);

            return created + same + different > 0 ? Result.Succeeded : Result.Cancelled;
        }

        /// <summary>
        /// Builds loops for each enabled table row, then creates every row's slabs in one
        /// transaction. Rows can be cut by the footprints of other rows and by hole layers. Each
        /// row gets its type from its label and thickness, and its height from its "to" value.
        /// Returns Succeeded when anything was created or matched.
        /// </summary>
        private Result CreateFromLayerTable(UIApplication uiApp, Document doc, ImportInstance cad, SelectionPanel table, FloorType baseType, Level level, double offset)
        {
            int straightenedCount = 0;
            // Table choices are saved before the enabled rows are checked, so they are kept even
            // when the command stops because no row is enabled.
            table.SavePrefs();
            var rows = table.Rows.Where(row => row.enabledBox.IsChecked == true).ToList();
            if (rows.Count == 0)
            {
                BetaToast.Show(uiApp.MainWindowHandle, Title, UiStrings.Zi(), BetaToast.Kind.Warning, null);
                return Result.Failed;
            }

            var errors = new List<string>();
            var notes = new List<string>();
            var groupsByRow = new List<Tuple<SelectionPanel.SelectionRow, List<List<List<Curve>>>>>();
            foreach (var row in rows)
            {
                // Each row's layer is split into loops that are already closed and loose segments.
                // Duplicate closed loops are removed, and loose segments are merged within 1 mm
                // (0.00328 ft) before they are joined into more loops.
                CadGeometry.Split(cad, row.Key, out List<Curve> looseCurves, out List<List<Curve>> closedLoops);
                var loops = RemoveDuplicateLoops(closedLoops);
                loops.AddRange(BuildLoops(Loops.Unique(looseCurves, 0.0032808398950131233), out var unjoined));
                var groups = Loops.GroupWithHoles(loops).Select(group => group.Select(loop =>
                {
                    var straight = Loops.Straighten(loop, out int fixedCount, true);
                    straightenedCount += fixedCount;
                    return straight;
                }).ToList()).ToList();
                groupsByRow.Add(Tuple.Create(row, groups));
                if (unjoined.Count > 0)
                    notes.Add(row.Key + UiStrings.dy() + unjoined.Count + UiStrings.wd());
            }

            // The welder is built from every loop of every row and then applied to each loop, so
            // all layers pass through the same shared function within about 6 mm (0.0197 ft).
            var welder = Loops.Welder(groupsByRow.SelectMany(entry => entry.Item2).SelectMany(group => group), 0.01968503937007874);
            groupsByRow = groupsByRow
                .Select(entry => Tuple.Create(entry.Item1, entry.Item2.Select(group => group.Select(welder).ToList()).ToList()))
                .ToList();

            int created = 0;
            int same = 0;
            int different = 0;
            var existing = Existing.Areas.Floors(doc, level, Foundation);
            using (var transaction = new Transaction(doc, UiStrings.hq() + Title))
            {
                transaction.Start();
                // Maps names to non-foundation types; when two types share a name, the first one
                // wins. ResolveRowType adds any types it duplicates here, so later rows with the
                // same label reuse them.
                var typesByName = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>()
                    .Where(type => !TypeTools.IsFoundationSlab(type))
                    .GroupBy(type => type.Name)
                    .ToDictionary(group => group.Key, group => group.First());
                // The progress total is the number of groups across all rows, matching one Step
                // per group below.
                BetaBusy.Total(groupsByRow.Sum(entry => entry.Item2.Count));

                // Slabs of higher rows cut the rows below them.
                var raisedCutters = new List<Tuple<double, Solid>>();
                // Raised cutters are built only when the table's checkbox is ticked. Each
                // unexpanded footprint is paired with its row's "to" value, which decides below
                // which rows it cuts.
                if (table.EnabledCheckBox.IsChecked == true)
                {
                    foreach (var entry in groupsByRow)
                    {
                        foreach (var group in entry.Item2)
                        {
                            try
                            {
                                raisedCutters.AddRange(SlabCut.Cutters(group, level.Elevation, 0).Select(solid => Tuple.Create(entry.Item1.GetToValue(), solid)));
                            }
                            catch (Exception ex)
                            {
                                errors.Add(entry.Item1.Key + UiStrings.ZJ() + ex.Message);
                            }
                        }
                    }
                }

                // Every group on a hole layer becomes a cutter grown outward by 1 mm. A failed
                // group adds an error and is skipped.
                var holeCutters = new List<Solid>();
                foreach (var entry in groupsByRow.Where(entry => IsHoleLayer(entry.Item1.Key)))
                {
                    foreach (var group in entry.Item2)
                    {
                        try
                        {
                            holeCutters.AddRange(SlabCut.Cutters(group, level.Elevation, 0.0032808398950131233));
                        }
                        catch (Exception ex)
                        {
                            errors.Add(entry.Item1.Key + UiStrings.Zj() + ex.Message);
                        }
                    }
                }

                foreach (var entry in groupsByRow)
                {
                    var row = entry.Item1;
                    // A row is cut only by footprints whose "to" value is more than 0.5 above its
                    // own, so it never cuts itself and rows with equal values do not cut each
                    // other. For example, with rows at 0 and 200, the row at 0 is cut by the 200
                    // row's footprints, but not the other way round.
                    var cutters = raisedCutters.Where(cutter => cutter.Item1 > row.GetToValue() + 0.5).Select(cutter => cutter.Item2).ToList();
                    // Hole cutters apply to every row except hole-layer rows, which still create
                    // their own slabs.
                    if (!IsHoleLayer(row.Key)) cutters.AddRange(holeCutters);

                    FloorType rowType;
                    try
                    {
                        // If the type cannot be resolved, the whole row is skipped; it creates no
                        // slabs and adds no per-row note.
                        rowType = ResolveRowType(typesByName, baseType, row.GetLabel(), row.GetFromValue());
                    }
                    catch (Exception ex)
                    {
                        errors.Add(row.Key + UiStrings.ZK() + ex.Message);
                        continue;
                    }

                    int rowCreated = 0;
                    int groupIndex = 0;
                    foreach (var group in entry.Item2)
                    {
                        BetaBusy.Step();
                        groupIndex++;
                        try
                        {
                            // The row's "to" value in mm lowers the slab below the dialog offset;
                            // with offset 0 and "to" 150, rowOffset is -150 / 304.8 ≈ -0.492 ft.
                            double rowOffset = offset - row.GetToValue() / 304.8;
                            // Resolve returns a single entry, so this loop runs once per group.
                            foreach (var loops in SlabCut.Resolve(group, level.Elevation))
                            {
                                List<List<CurveLoop>> pieces = null;
                                if (cutters.Count > 0)
                                {
                                    try
                                    {
                                        // If the subtraction throws, pieces stays null and the
                                        // group is placed uncut through the fallback on the
                                        // foreach below.
                                        pieces = SlabCut.Subtract(loops, cutters, out int dropped);
                                        if (dropped > 0)
                                            errors.Add(row.Key + UiStrings.Zk() + groupIndex + UiStrings.dy() + dropped + UiStrings.ZL());
                                    }
                                    catch (Exception ex)
                                    {
                                        errors.Add(row.Key + UiStrings.Zk() + groupIndex + UiStrings.Zl() + ex.Message);
                                    }
                                }

                                // Each remaining piece is matched and placed on its own, so one
                                // group can give several slabs or none.
                                foreach (var piece in pieces ?? new List<List<CurveLoop>> { loops })
                                {
                                    if (existing.Count > 0)
                                    {
                                        var hit = existing.Match(piece, rowType.Name, level.ProjectElevation + rowOffset);
                                        if (hit == Existing.Hit.Same)
                                        {
                                            same++;
                                            continue;
                                        }
                                        if (hit == Existing.Hit.Different)
                                        {
                                            different++;
                                            continue;
                                        }
                                    }
                                    var floor = TypeTools.CreateFloor(doc, piece, rowType, level, true);
                                    if (Math.Abs(rowOffset) > 1e-9)
                                        floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(rowOffset);
                                    rowCreated++;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            errors.Add(row.Key + UiStrings.Zk() + groupIndex + UiStrings.dy() + ex.Message);
                        }
                    }

                    created += rowCreated;
                    // Every processed row adds a note with its count and type, plus its rounded
                    // "to" value when that value is not about zero.
                    notes.Add(row.Key + UiStrings.dy() + rowCreated + UiStrings.Ej() + Noun + (rowCreated == 1 ? UiStrings.Cb() : UiStrings.DZ()) +
                        UiStrings.dU() + rowType.Name +
                        (Math.Abs(row.GetToValue()) > 1e-6 ? UiStrings.ZM() + Math.Round(row.GetToValue()) + UiStrings.Zm() : UiStrings.Cb()) +
                        UiStrings.cj());
                }

                var swallower = WarningSwallower.Attach(transaction);
                transaction.Commit();
                foreach (var warning in swallower.Messages)
                    errors.Add(UiStrings.rl() + warning);
            }

            if (straightenedCount > 0) notes.Add(straightenedCount + UiStrings.Zf());
            Existing.Notes(notes, errors, same, different, Noun, UiStrings.kJ());

            string summary = UiStrings.Jq() + created + UiStrings.Ej() + Noun + (created == 1 ? UiStrings.Cb() : UiStrings.DZ()) +
                UiStrings.un() + rows.Count + UiStrings.SK() + (rows.Count == 1 ? UiStrings.Cb() : UiStrings.DZ()) +
                UiStrings.Sr() + level.Name + UiStrings.ci() +
                (same + different > 0 ? UiStrings.St() + (same + different) + UiStrings.SU() : UiStrings.Cb());
            if (errors.Count == 0)
                BetaToast.Show(uiApp.MainWindowHandle, Title, summary, BetaToast.Kind.Success, notes);
            else
                BetaToast.Report(uiApp.MainWindowHandle, Title, summary, errors.Concat(notes).ToList(), UiStrings.rk(), null);

            return created + same + different > 0 ? Result.Succeeded : Result.Cancelled;
        }

        /// <summary>
        /// Returns the type for one table row. An empty name uses the base type, thickened when a
        /// thickness is given. An unknown name duplicates the base type under that name, sets its
        /// thickness and caches it. A known name uses that type, thickened when needed. The
        /// thickness is rounded to whole millimetres; for example, 180.4 becomes 180 mm, about
        /// 0.5906 ft.
        /// </summary>
        private static FloorType ResolveRowType(Dictionary<string, FloorType> typesByName, FloorType baseType, string typeName, double thicknessMm)
        {
            double thickness = Math.Round(thicknessMm) / 304.8;
            if (typeName.Length == 0)
                return thicknessMm > 0 ? TypeTools.WithThickness(baseType, thickness, UiStrings.yX()) : baseType;

            if (!typesByName.TryGetValue(typeName, out var type))
            {
                // Duplicate changes the document, so this only works inside the open transaction
                // of the caller.
                type = (FloorType)baseType.Duplicate(typeName);
                if (thicknessMm > 0) TypeTools.SetSlabThickness(type, thickness);
                typesByName[typeName] = type;
                return type;
            }
            return thicknessMm > 0 ? TypeTools.WithThickness(type, thickness, typeName) : type;
        }

        /// <summary>
        /// Keeps the first of any loops that share the same set of start points, rounded to whole
        /// millimetres.
        /// </summary>
        private static List<List<Curve>> RemoveDuplicateLoops(List<List<Curve>> loops)
        {
            var seen = new HashSet<string>();
            var unique = new List<List<Curve>>();
            foreach (var loop in loops)
            {
                // The points are sorted before they are joined, so the same square drawn from
                // another corner or in the other direction gives the same key and is dropped.
                string key = string.Join(UiStrings.tJ(), loop
                    .Select(curve => curve.GetEndPoint(0))
                    .Select(point => Math.Round(point.X * 304.8) + UiStrings.fM() + Math.Round(point.Y * 304.8))
                    .OrderBy(text => text, StringComparer.Ordinal));
                if (seen.Add(key)) unique.Add(loop);
            }
            return unique;
        }

        // Returns the closed loops; segments that joined no loop come back in loose.
        private static List<List<Curve>> BuildLoops(List<Curve> curves, out List<Curve> loose)
        {
            // Joins segments with a 10 mm tolerance (0.0328 ft) first. Only the leftovers are
            // retried at 50 mm (0.164 ft), so looser joins never change loops that closed under
            // the tighter tolerance.
            var loops = Loops.Build(curves, 0.03280839895013123, out int count, out List<Curve> rest);
            if (rest.Count > 0)
                loops.AddRange(Loops.Build(rest, 0.16404199475065617, out count, out rest));
            loose = rest;
            return loops;
        }

        /// <summary>
        /// Checks the name against each hole marker, ignoring case. A null name is replaced by a
        /// fallback string before the search.
        /// </summary>
        private static bool IsHoleLayer(string layer)
        {
            // The marker search ignores case.
            return holeLayerMarkers.Any(marker => (layer ?? UiStrings.Cb()).IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // Adds loops from the other hole layers of the CAD file as holes of the slabs that contain them.
        private static int AddHolesFromOtherLayers(ImportInstance cad, string selectedLayer, List<List<List<Curve>>> groups, out string usedLayers)
        {
            usedLayers = null;
            // Nothing is added when there is no CAD instance or no group; usedLayers stays null in
            // that case.
            if (cad == null || groups.Count == 0) return 0;

            // Uses every hole-marked layer except the one the slabs came from, whose loops are
            // already in the groups.
            var layers = CadGeometry.Layers(cad)
                .Where(layer => !string.Equals(layer, selectedLayer, StringComparison.OrdinalIgnoreCase) &&
                    holeLayerMarkers.Any(marker => layer.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();
            if (layers.Count == 0) return 0;

            // Each group's first loop is its outline and the rest are its holes; both are turned
            // into point polygons for the containment tests.
            var outlines = groups.Select(group => Loops.Polygon(group[0])).ToList();
            var holes = groups.Select(group => group.Skip(1).Select(loop => Loops.Polygon(loop)).ToList()).ToList();
            int added = 0;
            var usedLayerNames = new List<string>();
            foreach (var layer in layers)
            {
                List<List<Curve>> loops;
                try
                {
                    // A layer whose loops cannot be built is skipped without a message.
                    loops = Loops.Build(CadGeometry.Curves(cad, layer), out _);
                }
                catch
                {
                    continue;
                }

                int before = added;
                foreach (var loop in loops)
                {
                    var polygon = Loops.Polygon(loop);
                    if (polygon.Count < 3) continue;
                    for (int index = 0; index < groups.Count; index++)
                    {
                        // A loop is placed in the first group whose outline contains all its
                        // points.
                        if (!polygon.All(point => Loops.Contains(outlines[index], point))) continue;
                        // A loop that overlaps a hole the group already has is skipped. The break
                        // also stops it from being tried against later groups.
                        if (holes[index].Any(hole => Loops.Contains(hole, polygon[0]) || polygon.Any(point => Loops.Contains(hole, point))))
                            break;
                        groups[index].Add(loop);
                        // The new hole is also added to the polygons, so a later loop that
                        // overlaps it is rejected.
                        holes[index].Add(polygon);
                        added++;
                        break;
                    }
                }
                // A layer is reported only if it added at least one hole.
                if (added > before) usedLayerNames.Add(layer);
            }

            usedLayers = string.Join(UiStrings.ct(), usedLayerNames);
            return added;
        }

        /// <summary>
        /// Combo item for a slab type; ToString gives the name, which the combo shows and uses to
        /// select the default.
        /// </summary>
        private class FloorTypeItem
        {
            public FloorType Item;

            public override string ToString()
            {
                return Item.Name;
            }
        }

        /// <summary>
        /// Combo item for a level; its name also lets the active view's level be preselected.
        /// </summary>
        private class LevelItem
        {
            public Level Item;

            public override string ToString()
            {
                return Item.Name;
            }
        }
    }

    /// <summary>
    /// Cuts slab outlines with the solids of other outlines, in plan: every prism stands at zero,
    /// one foot high (RibsCommand.Extrude), so only the footprints meet.
    /// </summary>
    internal static class SlabCut
    {
        // 0.1 m² in square feet: smaller pieces are dropped.
        private const double MinArea = 1.0763910416709723;

        /// <summary>The group's prism, its outer loop grown outwards by <paramref name="grow"/> feet.</summary>
        public static List<Solid> Cutters(List<List<Curve>> group, double elevation, double grow)
        {
            // Resolve gives one entry holding the outer loop and its holes; the prism is extruded
            // from all of them, so holes stay open in the cutter.
            var loops = Resolve(group, elevation)[0];
            if (grow > 0)
            {
                // The outer loop is made counterclockwise about +Z before the offset, so a
                // positive grow always moves it the same way.
                if (!loops[0].IsCounterclockwise(XYZ.BasisZ)) loops[0].Flip();
                loops[0] = CurveLoop.CreateViaOffset(loops[0], grow, XYZ.BasisZ);
            }
            // A prism that cannot be extruded gives no cutter and no error, so that footprint cuts
            // nothing.
            Solid prism = RibsCommand.Extrude(loops);
            return prism == null ? new List<Solid>() : new List<Solid> { prism };
        }

        /// <summary>The group's loops (outer loop, then its holes) at the level's elevation.</summary>
        public static List<List<CurveLoop>> Resolve(List<List<Curve>> group, double elevation)
            => new List<List<CurveLoop>> { group.Select(loop => Loops.ToCurveLoop(loop, elevation)).ToList() };

        /// <summary>
        /// The pieces of the outline that the cutters leave, each as outer loop then holes, at the
        /// outline's elevation; <paramref name="dropped"/> counts the pieces too small to keep.
        /// </summary>
        public static List<List<CurveLoop>> Subtract(List<CurveLoop> loops, List<Solid> cutters, out int dropped)
        {
            dropped = 0;
            // The first point of the outer loop gives the elevation that the pieces are moved back
            // to.
            double z = loops[0].First().GetEndPoint(0).Z;
            Solid cut = RibsCommand.Extrude(loops);
            // An outline that can not be extruded is kept as drawn.
            if (cut == null) return new List<List<CurveLoop>> { loops };
            foreach (Solid cutter in cutters)
                cut = BooleanOperationsUtils.ExecuteBooleanOperation(cut, cutter, BooleanOperationsType.Difference);
            var pieces = new List<List<CurveLoop>>();
            // Only upward-facing planar faces are read, so each top face of what is left is one
            // piece.
            foreach (PlanarFace top in cut.Faces.OfType<PlanarFace>().Where(f => f.FaceNormal.Z > 0.999))
            {
                // Loops are sorted by area, largest first, so the outer boundary comes first and
                // the holes follow.
                var piece = top.GetEdgesAsCurveLoops().OrderByDescending(RibsCommand.Area).ToList();
                // The net area is the outer loop minus its holes; for example, a 0.2 m by 0.4 m
                // sliver is 0.08 m², below MinArea, so it is dropped and counted.
                if (piece.Count == 0 || RibsCommand.Area(piece[0]) - piece.Skip(1).Sum(RibsCommand.Area) < MinArea) { dropped++; continue; }
                // The top face lies at the prism's top, so its loops are moved down by the
                // difference to the outline's original elevation.
                var back = Transform.CreateTranslation(new XYZ(0, 0, z - top.Origin.Z));
                pieces.Add(piece.Select(loop => CurveLoop.CreateViaTransform(loop, back)).ToList());
            }
            return pieces;
        }
    }
}
