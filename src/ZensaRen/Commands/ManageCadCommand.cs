/*
 * Finds CAD imports, CAD links, curves in the Lines category with a non-built-in line style, and
 * text notes in a project document, then lists them in a checklist dialog. What happens next
 * depends on the button the user picks. One button reloads the chosen CAD links through
 * CleanupLinkedCads. Otherwise the picked elements are deleted in one transaction, and line styles
 * and text types left unused can optionally be purged. CollectLineStyleGroups must run before
 * CollectTextNoteGroups, because the text notes are flagged using the id spans of the line groups.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Ui;
using CheckBox = System.Windows.Controls.CheckBox;
using S = Localization.UiStrings;

namespace ZensaRen.Commands;

[Transaction(TransactionMode.Manual)]
public class ManageCadCommand : LicensedCommand
{
    protected override Result ExecuteLicensed(
        ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
    {
        var uiApp = commandData.Application;
        var uiDoc = uiApp.ActiveUIDocument;
        var doc = uiDoc?.Document;
        // Family documents are refused, as is the case where no document is active.
        if (doc == null || doc.IsFamilyDocument)
        {
            TaskDialog.Show(S.ly(), S.RA());
            return Result.Cancelled;
        }

        // Imports that are no longer valid or have no category are left out, so every later list
        // and count uses only usable instances.
        var imports = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance))
            .Cast<ImportInstance>()
            .Where(i => i.IsValidObject && i.Category != null).ToList();

        var lineStyles = CollectLineStyleGroups(doc);
        // Instances are split by IsLinked and sorted by display name, so each checklist reads
        // alphabetically.
        var localImports = imports.Where(i => !i.IsLinked).OrderBy(i => CadTypeName(i))
            .ToList();
        var linkedImports = imports.Where(i => i.IsLinked).OrderBy(i => CadTypeName(i)).ToList();
        var textNotes = CollectTextNoteGroups(doc, lineStyles);

        // When nothing at all is found, a success toast is shown and no dialog opens.
        if (localImports.Count + linkedImports.Count + lineStyles.Count + textNotes.Count == 0)
        {
            BetaToast.Show(uiApp.MainWindowHandle, S.ly(),
                S.xk(), BetaToast.Kind.Success);
            return Result.Succeeded;
        }

        #region checklist dialog
        var dialog = new BetaDialog(S.ly(), S.xL(),
            S.Di(), S.J(), uiApp.MainWindowHandle);
        // A null field is returned for an empty group, and no section is added. The list height
        // grows 22 per row plus 10, capped at 140: 3 rows give 76, while 7 rows would give 154 and
        // become 140.
        Func<string, int, ChecklistField?> addGroup = (title, count) =>
        {
            if (count == 0) return null;
            dialog.AddSection(title);
            var field = dialog.Checklist(S.Cb(),
                Math.Min(count * 22 + 10, 140));
            dialog.AddRow(field);
            return field;
        };
        var localField = addGroup(S.xl(), localImports.Count);
        var linkedField = addGroup(S.xM(), linkedImports.Count);
        var lineStyleField = addGroup(S.xm(), lineStyles.Count);
        var textNoteField = addGroup(S.xN(), textNotes.Count);

        // The ! on each field holds because these loops only run over non-empty lists, which is
        // exactly when addGroup returned a field. Import rows are tagged with their ElementId, and
        // line and text rows with their group object.
        foreach (var c in localImports)
            localField!.Add(CadTypeName(c), c.Id, DetailInfo(doc, c), false, true);
        foreach (var c in linkedImports)
            linkedField!.Add(CadTypeName(c), c.Id, DetailInfo(doc, c), false, true);
        // The row detail shows the view name and the element count, with the plural ending chosen
        // when the count is not 1.
        foreach (var s in lineStyles)
            lineStyleField!.Add(s.LayerName,
                s,
                S.RL() + s.ViewName + S.ce() + s.ElementIds.Count + S.xn() +
                (s.ElementIds.Count == 1 ? S.Cb() : S.DZ()), false, true);
        foreach (var t in textNotes)
            textNoteField!.Add(t.TypeName, t,
                S.RL() + t.ViewName + S.ce() + t.ElementIds.Count + S.xO() +
                (t.ElementIds.Count == 1 ? S.Cb() : S.DZ()) + (t.InRange ? S.xo() : S.Cb()), false, true);

        CheckBox? purgeUnused = null;
        // The purge option is offered only when there is something that could be purged.
        if (lineStyles.Count + textNotes.Count > 0)
            purgeUnused = dialog.AddCheck(S.xP(), S.xp(), true);
        dialog.AddHint(S.xQ());
        // The extra footer button, which sends control to the link reload path, exists only when
        // linked imports are present.
        if (linkedImports.Count > 0)
        {
            dialog.AddHint(S.xq());
            dialog.AddFooterButton(S.xR());
        }
        if (!dialog.ShowModal()) return Result.Cancelled;
        #endregion

        Func<ChecklistField?, List<object>> checkedTags =
            f => f != null ? f.CheckedTags() : new List<object>();

        // The chosen button is recognised by comparing its label with the footer button's label.
        if (dialog.Choice == S.xR())
        {
            // When no linked row is ticked, every linked import is reloaded.
            var chosenIds = new HashSet<ElementId>(checkedTags(linkedField).Cast<ElementId>());
            return CleanupLinkedCads(uiApp, doc,
                chosenIds.Count <= 0
                    ? linkedImports.ToList()
                    : linkedImports.Where(i => chosenIds.Contains(i.Id)).ToList());
        }

        // Linked instances ticked while the normal button is used are deleted together with the
        // local ones.
        var pickedIds = checkedTags(localField)
            .Concat(checkedTags(linkedField)).Cast<ElementId>().ToList();
        var pickedStyles = checkedTags(lineStyleField).Cast<CadLayerGroup>().ToList();
        var pickedTextNotes = checkedTags(textNoteField).Cast<TextNoteGroup>().ToList();
        if (pickedIds.Count == 0 && pickedStyles.Count == 0 && pickedTextNotes.Count == 0)
            return Result.Cancelled;

        var selectedIds = new HashSet<ElementId>(pickedIds);
        var fullPick = new HashSet<ElementId>();
        // Instances are grouped by type. Say a type has 3 instances. With 2 picked, only those 2
        // ids are added. With all 3 picked, the type id is added as well.
        foreach (var group in imports.Where(i => selectedIds.Contains(i.Id))
                     .GroupBy(i => i.GetTypeId()))
        {
            var sameType = imports.Where(i => i.GetTypeId() == group.Key).ToList();
            foreach (var i in group)
                fullPick.Add(i.Id);
            // the CAD type goes too once every instance of it is picked
            if (group.Key != ElementId.InvalidElementId &&
                sameType.All(i => selectedIds.Contains(i.Id)))
                fullPick.Add(group.Key);
        }

        // Each curve belongs to exactly one group (one subcategory in one view), so lineCount
        // counts each curve once.
        var lineCount = 0;
        foreach (var g in pickedStyles)
        foreach (var id in g.ElementIds)
        {
            fullPick.Add(id);
            lineCount++;
        }

        var textCount = 0;
        foreach (var t in pickedTextNotes)
        foreach (var id in t.ElementIds)
        {
            fullPick.Add(id);
            textCount++;
        }

        var purged = 0;
        string? error = null;
        // All deletions and purges share one transaction, so a failure in the main delete undoes
        // everything, including the unpinning below.
        using (var tx = new Transaction(doc, S.xr()))
        {
            tx.Start();
            // Pinned elements are unpinned inside the transaction before deletion, so a rollback
            // also restores their pin.
            foreach (var id in fullPick)
            {
                var e = doc.GetElement(id);
                if (e != null && e.Pinned) e.Pinned = false;
            }

            try
            {
                doc.Delete(fullPick.ToList());
                // The used-style check runs after the delete, so it sees only the curves that
                // remain.
                if (purgeUnused != null && purgeUnused.IsChecked.GetValueOrDefault() && pickedStyles.Count > 0)
                {
                    // only line styles that no remaining curve uses are deleted
                    var usedStyles = new HashSet<string>(
                        new FilteredElementCollector(doc).OfClass(typeof(CurveElement))
                            .Cast<CurveElement>().Select(c => LineSubcategoryId(c))
                            .Where(id => id != null).Select(id => id!.ToString()));
                    // The same layer can appear in several view groups, so each layer id is
                    // handled once.
                    foreach (var g in pickedStyles.GroupBy(g => g.LayerId.ToString()).Select(x => x.First()))
                    {
                        // A style is skipped when a remaining curve still uses it or when its
                        // element no longer exists.
                        if (usedStyles.Contains(g.LayerId.ToString()) || doc.GetElement(g.LineStyleId) == null)
                            continue;
                        // A failure here is swallowed for this style alone, which keeps the
                        // transaction and the other purges going.
                        try
                        {
                            doc.Delete(g.LineStyleId);
                            purged++;
                        }
                        catch
                        {
                            /* a protected line style stays */
                        }
                    }
                }

                if (purgeUnused != null && purgeUnused.IsChecked.GetValueOrDefault() && pickedTextNotes.Count > 0)
                {
                    // Every text note left after the delete counts as a use of its type.
                    var usedText = new HashSet<string>(
                        new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Cast<TextNote>()
                            .Select(t => t.GetTypeId().ToString()));
                    // The same text type can appear in several view groups, so each type id is
                    // tried once.
                    foreach (var typeId in pickedTextNotes.Select(t => t.TypeId)
                                 .GroupBy(id => id.ToString()).Select(g => g.First()))
                    {
                        if (usedText.Contains(typeId.ToString()) || doc.GetElement(typeId) == null)
                            continue;
                        try
                        {
                            doc.Delete(typeId);
                            purged++;
                        }
                        catch
                        {
                            /* a protected text style stays */
                        }
                    }
                }

                // The commit is reached only when the main delete succeeded. Purge failures never
                // reach the catch below.
                tx.Commit();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                tx.RollBack();
            }
        }

        // The view is refreshed whether the transaction was committed or rolled back.
        uiDoc.RefreshActiveView();
        if (error != null)
        {
            BetaToast.Show(uiApp.MainWindowHandle, S.ly(), S.xS(), BetaToast.Kind.Error, [error]);
            return Result.Failed;
        }

        var parts = new List<string>();
        // pickedIds counts the picked instances only. Type ids added to fullPick are not counted
        // here.
        if (pickedIds.Count > 0) parts.Add(S.xs() + pickedIds.Count + S.xT());
        if (lineCount > 0) parts.Add(S.xs() + lineCount + S.xt());
        if (textCount > 0) parts.Add(S.xs() + textCount + S.xU());
        if (purged > 0) parts.Add(S.Uq() + purged + S.xu());
        BetaToast.Show(uiApp.MainWindowHandle, S.ly(),
            string.Join(S.bV(), parts) + S.xV(), BetaToast.Kind.Success);
        return Result.Succeeded;
    }

    /// <summary>
    /// The imports are mapped to their CADLinkType and made distinct by id, so a link placed
    /// several times is reloaded once. The progress window reports each link, and cancelling stops
    /// before the next one starts.
    /// </summary>
    private static Result CleanupLinkedCads(UIApplication uiApp, Document doc,
        List<ImportInstance> linkedImports)
    {
        var done = new List<string>();
        var failed = new List<string>();
        var links = linkedImports.Select(i => doc.GetElement(i.GetTypeId())).OfType<CADLinkType>()
            .GroupBy(l => l.Id.ToString()).Select(g => g.First()).ToList();
        var cancelled = false;
        // The delay is 0 when there is more than one link or when DelayForFiles returns 0 for the
        // single link's path. Otherwise it is int.MaxValue.
        var reloadDelay = links.Count > 1 ||
                          BetaProgress.DelayForFiles(links.Select(l => CadLinkPath(doc, l))) == 0
            ? 0
            : int.MaxValue;
        using (var prog = new BetaProgress(uiApp.MainWindowHandle, S.xv(),
                   links.Count, reloadDelay) { CancelTip = S.xW() })
        {
            for (var n = 0; n < links.Count; n++)
            {
                var link = links[n];
                var name = link.Name;
                // When Report returns false, the user has cancelled. Links already reloaded stay
                // reloaded.
                if (!prog.Report(S.xw() + name + S.Tk() + (n + 1) + S.HS() + links.Count + S.du()))
                {
                    cancelled = true;
                    break;
                }

                try
                {
                    LinkLoadResult? result;
                    try
                    {
                        result = link.Reload();
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                        // reloading outside a transaction is refused — run it inside one instead
                        using (var tx = new Transaction(doc, S.xX()))
                        {
                            tx.Start();
                            result = link.Reload();
                            tx.Commit();
                        }
                    }

                    // Only LinkLoaded counts as done. Any other result, or a null result, is
                    // listed as a failure with its reason.
                    if (result != null && result.LoadResult == LinkLoadResultType.LinkLoaded)
                        done.Add(name);
                    else
                        failed.Add(name + S.dy() +
                                   (result != null ? result.LoadResult.ToString() : S.xx()) +
                                   S.xY());
                }
                catch (Exception ex)
                {
                    failed.Add(name + S.dy() + ex.Message);
                }

                prog.Step();
            }
        }

        // At most 12 reloaded names are listed. After a cancel, the count is shown against the
        // total number of links.
        BetaToast.Report(uiApp.MainWindowHandle, S.ly(),
            (cancelled ? S.xy() : S.Cb()) + S.xZ() + done.Count +
            (cancelled ? S.HS() + links.Count : S.Cb()) + S.xz() +
            (done.Count == 1 ? S.Cb() : S.DZ()) +
            (done.Count > 0 ? S.XG() + string.Join(S.bV(), done.Take(12)) : S.ci()),
            failed, S.YA());
        // The result is success when at least one link reloaded, even if others failed.
        return done.Count > 0 ? Result.Succeeded : Result.Failed;
    }

    /// <summary>Absolute file path for a CAD link type, or null when the link is unresolvable.</summary>
    private static string? CadLinkPath(Document doc, CADLinkType link)
    {
        try
        {
            // Any failure to resolve the reference returns null rather than throwing into the
            // caller.
            return ModelPathUtils.ConvertModelPathToUserVisiblePath(
                ExternalFileUtils.GetExternalFileReference(doc, link.Id).GetAbsolutePath());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Curves in the Lines category are grouped by line-style subcategory and owning view name.
    /// Curves that are not view-specific share a common view label. The result is sorted by view,
    /// then by layer name.
    /// </summary>
    private static List<CadLayerGroup> CollectLineStyleGroups(Document doc)
    {
        var linesCategory = new ElementId(BuiltInCategory.OST_Lines);
        var groups = new Dictionary<string, CadLayerGroup>();
        foreach (CurveElement ci in new FilteredElementCollector(doc).OfClass(typeof(CurveElement)))
        {
            if (ci.Category == null || !ci.Category.Id.Equals(linesCategory)) continue;
            var subId = LineSubcategoryId(ci);
            // A null subcategory is skipped, as is one whose id is negative, which marks it as
            // built-in.
            if (subId == null || IsBuiltIn(subId)) continue;
            var categoryName = (ci.LineStyle as GraphicsStyle)?.GraphicsStyleCategory?.Name ??
                               S.GF();
            var viewName = ci.ViewSpecific && doc.GetElement(ci.OwnerViewId) is View v
                ? v.Name
                : S.Ya();
            // The key joins the subcategory id and the view name, so subcategory 1234 used in two
            // views gives two groups.
            var key = subId + S.EI() + viewName;
            // The line style of the group's first curve is kept as the style that a purge would
            // delete.
            if (!groups.TryGetValue(key, out var g))
                groups[key] = g = new CadLayerGroup
                {
                    LayerName = categoryName, ViewName = viewName, LayerId = subId,
                    LineStyleId = ci.LineStyle.Id
                };
            g.ElementIds.Add(ci.Id);
        }

        return groups.Values.OrderBy(g => g.ViewName).ThenBy(g => g.LayerName).ToList();
    }

    /// <summary>
    /// Text notes are grouped by type and owning view name. A group is flagged InRange when any of
    /// its notes has an id between the lowest line id in that view and the highest plus 5000. For
    /// example, with line ids 1000 to 1200, note 6100 is in range and note 6300 is not. In-range
    /// groups sort first.
    /// </summary>
    private static List<TextNoteGroup> CollectTextNoteGroups(Document doc,
        List<CadLayerGroup> styleGroups)
    {
        // per view, the element id span of its CAD lines
        var ranges = new Dictionary<string, long[]>();
        foreach (var s in styleGroups)
        {
            // A line group is only created together with its first id, so Min and Max always have
            // at least one value.
            var ids = s.ElementIds.Select(IdValue).ToList();
            if (!ranges.TryGetValue(s.ViewName, out var range))
                ranges[s.ViewName] = range = [long.MaxValue, long.MinValue];
            range[0] = Math.Min(range[0], ids.Min());
            range[1] = Math.Max(range[1], ids.Max());
        }

        var groups = new Dictionary<string, TextNoteGroup>();
        foreach (TextNote t in new FilteredElementCollector(doc).OfClass(typeof(TextNote)))
        {
            var viewName = doc.GetElement(t.OwnerViewId) is View v ? v.Name : S.GF();
            var typeId = t.GetTypeId();
            // A null type id gives an empty prefix, so those notes group by view name alone.
            var key = typeId?.ToString() + S.EI() + viewName;
            if (!groups.TryGetValue(key, out var g))
                groups[key] = g = new TextNoteGroup
                {
                    TypeName = doc.GetElement(typeId)?.Name ?? S.YB(), ViewName = viewName,
                    TypeId = typeId!
                };
            g.ElementIds.Add(t.Id);
            if (ranges.TryGetValue(viewName, out var span) && IdValue(t.Id) >= span[0] &&
                IdValue(t.Id) <= span[1] + 5000L)
                g.InRange = true;
        }

        return groups.Values.OrderByDescending(g => g.InRange).ThenBy(g => g.ViewName)
            .ThenBy(g => g.TypeName).ToList();
    }

    /// <summary>
    /// The id's string form is parsed as a number. A string that does not parse gives 0.
    /// </summary>
    private static long IdValue(ElementId id) =>
        long.TryParse(id.ToString(), out var value) ? value : 0L;

    /// <summary>
    /// Any exception while reading the style returns null, and callers skip that curve.
    /// </summary>
    private static ElementId? LineSubcategoryId(CurveElement ci)
    {
        try
        {
            return (ci.LineStyle as GraphicsStyle)?.GraphicsStyleCategory?.Id;
        }
        catch
        {
            return null;
        }
    }

    private static bool IsBuiltIn(ElementId id) => long.TryParse(id.ToString(), out var value) && value < 0L;

    /// <summary>
    /// The name falls back from the type name to the category name to a generic label, and is then
    /// trimmed.
    /// </summary>
    private static string CadTypeName(ImportInstance import)
    {
        string? name = null;
        try
        {
            name = import.Document.GetElement(import.GetTypeId())?.Name;
        }
        catch
        {
            /* the type name stays unknown */
        }

        if (string.IsNullOrWhiteSpace(name)) name = import.Category?.Name;
        if (string.IsNullOrWhiteSpace(name)) name = S.Ee();
        return name.Trim();
    }

    /// <summary>
    /// View-specific imports show their view name, others show a fixed label, and pinned imports
    /// get a marker appended.
    /// </summary>
    private static string DetailInfo(Document doc, ImportInstance import)
    {
        var text = import.ViewSpecific && doc.GetElement(import.OwnerViewId) is View v
            ? S.RL() + v.Name
            : S.Yb();
        return text + (import.Pinned ? S.YC() : S.Cb());
    }

    /// <summary>
    /// One line-style checklist row: every curve of one subcategory in one view.
    /// </summary>
    private class CadLayerGroup
    {
        public string LayerName = null!;

        public string ViewName = null!;

        public ElementId LayerId = null!;

        public ElementId LineStyleId = null!;

        public List<ElementId> ElementIds = [];
    }

    /// <summary>
    /// One text checklist row: every note of one type in one view.
    /// </summary>
    private class TextNoteGroup
    {
        public string TypeName = null!;

        public string ViewName = null!;

        public ElementId TypeId = null!;

        /// <summary>
        /// Set when at least one note in the group falls within its view's line id span.
        /// </summary>
        public bool InRange;

        public List<ElementId> ElementIds = [];
    }
}
