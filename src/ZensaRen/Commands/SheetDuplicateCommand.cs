/*
 * Duplicates chosen sheets inside a Revit project through a modal dialog, then reports the result
 * as a toast. The command gathers the sheets, title block types and preselected sheet ids and
 * hands them to DuplicateSheetsWindow. That window is expected to call DuplicateSheet for each
 * sheet and to expose counts and a problem list. DuplicateSheet builds the new sheet, then copies
 * sheet-level elements, viewports and schedule instances, and records each non-fatal failure as a
 * problem line rather than stopping. DupRow is the row item for the dialog grid; its Conflict flag
 * drives the grid's highlight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Ui;
using Helpers;

namespace ZensaRen.Commands
{
    /// <summary>Duplicates the selected sheets, their views and notations.</summary>
    [Transaction(TransactionMode.Manual)]
    public class DuplicateSheetsCommand : LicensedCommand
    {
        protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication app = commandData.Application;
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc?.Document;
            // Family documents have no sheets, so only project documents continue.
            if (doc == null || doc.IsFamilyDocument)
            {
                TaskDialog.Show("ZensaRen", "Open a project document to duplicate sheets.");
                return Result.Cancelled;
            }

            // Title block types are sorted as "Family : Type", the same form a picker list would
            // show.
            var titleblocks = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType()
                .Cast<FamilySymbol>().OrderBy(s => s.FamilyName + " : " + s.Name).ToList();

            var window = new DuplicateSheetsWindow(doc, SheetHelpers.GetSheets(doc, false),
                titleblocks, SheetHelpers.GetSelectedSheetIds(uidoc), app.MainWindowHandle);
            window.ShowModal();

            // No sheets made and no problems means the dialog was closed without acting, which is
            // reported as a cancel with no toast.
            if (window.Made == 0 && window.Problems.Count == 0) return Result.Cancelled;

            BetaToast.Report(app.MainWindowHandle, "ZensaRen",
                "Created " + window.Made + " duplicate sheet" + (window.Made == 1 ? "" : "s") + (window.ViewsMade > 0 ? " and " + window.ViewsMade + " new view" + (window.ViewsMade == 1 ? "" : "s") : "") + ".",
                window.Problems, "Duplicate", null);
            // A run that produced only problems returns Failed, but its problems are still shown
            // in the toast above.
            return window.Made > 0 ? Result.Succeeded : Result.Failed;
        }

        /// <summary>Creates one new sheet with the given number/name and copies the source sheet's content onto it.</summary>
        internal static int DuplicateSheet(Document doc, ViewSheet src, string number, string name, ElementId titleblock,
            ViewDuplicateOption viewOption, bool duplicateViews, bool copyLegends, bool keepSchedules,
            bool copyDetails, bool copyAllParams, string viewPrefix, string viewSuffix,
            string vpNamePrefix, string vpNameSuffix, List<string> problems)
        {
            // Creates and modifies elements, so it must run inside an open transaction; the
            // command uses manual transaction mode and does not open one itself. Returns the
            // number of views duplicated, excluding legends that are reused. A null titleblock
            // creates a sheet without a title block, and the source sheet's title block instances
            // are copied onto it below.
            ViewSheet copy = ViewSheet.Create(doc, titleblock ?? ElementId.InvalidElementId);
            copy.SheetNumber = number;
            copy.Name = name;
            if (copyAllParams) CopyMatchingParameters(src, copy);

            // Titleblock + other sheet-level geometry (not viewports / schedule instances).
            var onSheet = new FilteredElementCollector(doc, src.Id).WhereElementIsNotElementType()
                .Where(e => e.OwnerViewId == src.Id && e.Category != null
                            && !(e is Viewport) && !(e is ScheduleSheetInstance)).ToList();
            var toCopy = new List<ElementId>();
            foreach (Element e in onSheet)
                if (e.Category.Id.Equals(new ElementId(BuiltInCategory.OST_TitleBlocks))
                    ? titleblock == null : copyDetails)
                    toCopy.Add(e.Id);
            if (toCopy.Count > 0)
            {
                // A copy failure is logged and the sheet is kept, so viewports and schedules are
                // still placed.
                try { ElementTransformUtils.CopyElements(src, toCopy, copy, Autodesk.Revit.DB.Transform.Identity, new CopyPasteOptions()); }
                catch (Exception ex) { problems.Add(number + " — could not copy some sheet elements: " + ex.Message + "."); }
            }

            int made = 0;
            // Viewports — place a duplicate of each view (legends are placed again as they are).
            foreach (ElementId vpId in src.GetAllViewports())
            {
                if (!(doc.GetElement(vpId) is Viewport vp)) continue;
                if (!(doc.GetElement(vp.ViewId) is View v)) continue;
                // The source centre is read before any change so the new viewport lands at the
                // same spot.
                XYZ center = vp.GetBoxCenter();
                ElementId placeId;
                if (v.ViewType == ViewType.Legend)
                {
                    if (!copyLegends) continue;
                    placeId = v.Id; // a legend can be placed on several sheets
                }
                else
                {
                    if (!duplicateViews) continue;
                    // Falls back to a plain duplicate when the requested option is not allowed for
                    // this view.
                    ViewDuplicateOption vopt = v.CanViewBeDuplicated(viewOption) ? viewOption : ViewDuplicateOption.Duplicate;
                    if (!v.CanViewBeDuplicated(vopt)) { problems.Add(number + " — view '" + v.Name + "' was left as a reference (can't be duplicated)"); continue; }
                    placeId = v.Duplicate(vopt);
                    View dupV = (View)doc.GetElement(placeId);
                    made++;
                    if (viewPrefix.Length > 0 || viewSuffix.Length > 0)
                    {
                        string vname = viewPrefix + v.Name + viewSuffix;
                        // If the prefixed name fails to apply, the sheet number is appended and
                        // applied again before it is logged as a problem.
                        try { dupV.Name = vname; }
                        catch
                        {
                            try { dupV.Name = vname + " (Sheet " + number + ")"; } catch { problems.Add(number + " — could not name the view " + vname); }
                        }
                    }
                    if (vpNamePrefix.Length > 0 || vpNameSuffix.Length > 0)
                    {
                        string orig = v.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION)?.AsString();
                        // The new description is prefix plus source description, or prefix plus
                        // view name if the description is empty.
                        if (string.IsNullOrEmpty(orig)) orig = v.Name;
                        try { dupV.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION)?.Set(vpNamePrefix + orig + vpNameSuffix); } catch { }
                    }
                }
                if (!Viewport.CanAddViewToSheet(doc, copy.Id, placeId))
                    { problems.Add(number + " — the view '" + v.Name + "' can't be added; left off the new sheet"); continue; }
                Viewport nvp = Viewport.Create(doc, copy.Id, placeId, center);
                try { nvp.ChangeTypeId(vp.GetTypeId()); } catch { }
                try { nvp.Rotation = vp.Rotation; } catch { }
                // The centre is applied again after the type and rotation changes, so the box ends
                // where the source box was.
                try { nvp.SetBoxCenter(center); } catch { }
            }
            // Schedule / view-list instances
            if (keepSchedules)
            {
                var sched = new FilteredElementCollector(doc, src.Id).OfClass(typeof(ScheduleSheetInstance))
                    .Cast<ScheduleSheetInstance>().Where(x => x.OwnerViewId == src.Id && !x.IsTitleblockRevisionSchedule).ToList();
                foreach (ScheduleSheetInstance f in sched)
                    try
                    {
                        // Each schedule instance is placed at its source point, and a failure
                        // affects only that instance.
                        var ni = ScheduleSheetInstance.Create(doc, copy.Id, f.ScheduleId, f.Point);
                        try { ni.Rotation = f.Rotation; } catch { }
                    } catch (Exception ex) { problems.Add(number + " — could not copy a schedule/view list: " + ex.Message + "."); }
            }
            return made;
        }

        static void CopyMatchingParameters(ViewSheet src, ViewSheet dst)
        {
            foreach (Parameter p in src.Parameters)
                try
                {
                    if (p.IsReadOnly || !p.HasValue) continue;
                    // Sheet number and name are skipped because they were already set from the
                    // caller's values.
                    if (p.Definition is InternalDefinition idef && (idef.BuiltInParameter == BuiltInParameter.SHEET_NUMBER || idef.BuiltInParameter == BuiltInParameter.SHEET_NAME)) continue;
                    Parameter dp = dst.get_Parameter(p.Definition);
                    if (dp == null || dp.IsReadOnly) continue;
                    // Values are copied by storage type. A parameter with no storage type is left
                    // alone, and any one failure is swallowed so the rest still copy.
                    switch (p.StorageType)
                    {
                        case StorageType.String: dp.Set(p.AsString() ?? ""); break;
                        case StorageType.Integer: dp.Set(p.AsInteger()); break;
                        case StorageType.Double: dp.Set(p.AsDouble()); break;
                        case StorageType.ElementId: dp.Set(p.AsElementId()); break;
                    }
                }
                catch { }
        }
    }

    /// <summary>
    /// Grid row item: Number and Name bind to editable columns, Conflict drives the row highlight,
    /// and SourceSheet is a field, so no grid column can bind to it.
    /// </summary>
    public class DupRow
    {
        internal ViewSheet SourceSheet;
        public string Number { get; set; }
        public string Name { get; set; }
        public bool Conflict { get; set; }
    }
}
