// Stand-in for the Revit API (RevitAPI.dll): only what ZensaRen calls.
// Views and their visibility/graphics state, view types, sheets, viewports, schedules, phases.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using RevitArgumentException = Autodesk.Revit.Exceptions.ArgumentException;
using RevitInvalidOperationException = Autodesk.Revit.Exceptions.InvalidOperationException;

[assembly: InternalsVisibleTo("RevitAPIUI")]

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Views, sheets, viewports and schedule instances are elements of a Document, and placed items
    /// point to their sheet through OwnerViewId. Register adds a view to the document first, then
    /// tries the names n = 0, 1, 2… until no other view of the same ViewType has that name. Hiding,
    /// isolation and hidden categories live in sets that Shows reads when a collector is bound to
    /// the view. Duplicate clones the view with CopyOf and then gives the copy new collections, so
    /// that later edits to either view do not reach the other. These enums hold only some of
    /// Revit's values.
    /// </summary>
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, EngineeringPlan, Elevation, Section, ThreeD, DraftingView, Legend, Schedule, DrawingSheet }
    public enum ViewFamily { FloorPlan, StructuralPlan, Drafting }
    /// <summary>
    /// Revit also has Undefined and Medium detail levels.
    /// </summary>
    public enum ViewDetailLevel { Coarse, Fine }
    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }
    /// <summary>
    /// Revit has more temporary view modes; DisableTemporaryViewMode here ignores its argument and
    /// always ends the isolation.
    /// </summary>
    public enum TemporaryViewMode { TemporaryHideIsolate }
    /// <summary>
    /// Revit's enum also has TopClipPlane and UnderlayBottom, so those planes cannot be read from
    /// this PlanViewRange.
    /// </summary>
    public enum PlanViewPlane { CutPlane, BottomClipPlane, ViewDepthPlane }
    /// <summary>
    /// Revit also has Clockwise and Counterclockwise viewport rotations.
    /// </summary>
    public enum ViewportRotation { None }

    public class View : Element
    {
        private static readonly char[] Forbidden = "\\:{}[]|;<>?`~".ToCharArray();
        private int _scale = 100;
        internal HashSet<ElementId> HiddenIds = new(), HiddenCategories = new(), Isolated;
        private HashSet<ElementId> _nonControlled = new(), _hiddenFilters = new();
        private List<ElementId> _filters = new();
        private Dictionary<ElementId, OverrideGraphicSettings> _overrides = new(), _filterOverrides = new();

        public ViewType ViewType { get; init; }
        public bool IsTemplate { get; init; }
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        internal ElementId GenLevelId = ElementId.InvalidElementId;
        public Level GenLevel => Document?.GetElement(GenLevelId) as Level;
        public XYZ Origin { get; init; } = XYZ.Zero;
        public XYZ ViewDirection { get; init; } = new(0, 0, 1);
        public XYZ UpDirection { get; init; } = new(0, 1, 0);
        public XYZ RightDirection { get; init; } = new(1, 0, 0);
        public int Scale { get => _scale; set => _scale = value is >= 1 and <= 24000 ? value : throw new RevitArgumentException("The scale must be between 1 and 24000."); }

        // View names are unique among the views of one view type (sheets may share names).
        public override string Name
        {
            get => base.Name;
            set
            {
                if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny(Forbidden) >= 0) throw new RevitArgumentException("The view name is empty or holds a forbidden character.");
                if (this is not ViewSheet && Document != null && Document.Elements.OfType<View>().Any(v => v != this && v is not ViewSheet && v.ViewType == ViewType && v.Name == value))
                    throw new RevitArgumentException("The name \"" + value + "\" is already in use.");
                base.Name = value;
            }
        }

        // What a collector bound to this view returns: not hidden, not outside a temporary isolation, its category
        // shown, and either drawn in this view only or a model element seen in a model view.
        internal bool Shows(Element e) => e.Id != Id && e is not (View or ElementType) && !HiddenIds.Contains(e.Id)
            && (Isolated == null || Isolated.Contains(e.Id))
            && (e.OwnerViewId == Id || e.OwnerViewId == ElementId.InvalidElementId && e.Category != null && this is ViewPlan or ViewSection or View3D)
            && (e.Category == null || !HiddenCategories.Contains(e.Category.Id));

        public ICollection<ElementId> GetNonControlledTemplateParameterIds() => _nonControlled;

        /// <summary>
        /// Any valid category id passes here, whereas Revit answers per category and view, and
        /// refuses categories whose visibility cannot be controlled.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) => categoryId != null && categoryId != ElementId.InvalidElementId;
        public bool GetCategoryHidden(ElementId categoryId) => HiddenCategories.Contains(categoryId);
        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (!CanCategoryBeHidden(categoryId)) throw new RevitArgumentException("The category cannot be hidden in this view.");
            if (hide) HiddenCategories.Add(categoryId); else HiddenCategories.Remove(categoryId);
        }

        public void HideElements(ICollection<ElementId> elementIds)
        {
            if (elementIds.Any(id => Document.GetElement(id) is null or View or ElementType)) throw new RevitArgumentException("One of the elements cannot be hidden in this view.");
            HiddenIds.UnionWith(elementIds);
        }
        public void UnhideElements(ICollection<ElementId> elementIds) => HiddenIds.ExceptWith(elementIds);
        public void IsolateElementsTemporary(ICollection<ElementId> elementIds) => Isolated = new(elementIds);
        public void DisableTemporaryViewMode(TemporaryViewMode mode) => Isolated = null;

        public bool AreGraphicsOverridesAllowed() => ViewType != ViewType.Schedule && ViewType != ViewType.DrawingSheet;
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (!AreGraphicsOverridesAllowed()) throw new RevitInvalidOperationException("This view does not allow graphic overrides.");
            if (Document.GetElement(elementId) == null) throw new RevitArgumentException("The element is not in the document.");
            _overrides[elementId] = overrideGraphicSettings.Copy();
        }
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) => _overrides.TryGetValue(elementId, out var o) ? o.Copy() : new();

        public ICollection<ElementId> GetFilters() => _filters.ToList();
        public bool IsFilterApplied(ElementId filterElementId) => _filters.Contains(filterElementId);
        public void AddFilter(ElementId filterElementId)
        {
            if (Document.GetElement(filterElementId) is not ParameterFilterElement || IsFilterApplied(filterElementId)) throw new RevitArgumentException("The filter cannot be added to this view.");
            _filters.Add(filterElementId);
        }
        public void RemoveFilter(ElementId filterElementId)
        {
            if (!_filters.Remove(filterElementId)) throw new RevitArgumentException("The filter is not applied to this view.");
            _filterOverrides.Remove(filterElementId); _hiddenFilters.Remove(filterElementId);
        }
        public void SetFilterOverrides(ElementId filterElementId, OverrideGraphicSettings settings) { if (!IsFilterApplied(filterElementId)) AddFilter(filterElementId); _filterOverrides[filterElementId] = settings.Copy(); }
        public bool GetFilterVisibility(ElementId filterElementId) => Applied(filterElementId) && !_hiddenFilters.Contains(filterElementId);
        private bool Applied(ElementId id) => IsFilterApplied(id) ? true : throw new RevitArgumentException("The filter is not applied to this view.");

        public bool CanViewBeDuplicated(ViewDuplicateOption option) => !IsTemplate && this is not ViewSheet && option switch
        {
            ViewDuplicateOption.Duplicate => true,
            ViewDuplicateOption.WithDetailing => this is not ViewSchedule,
            _ => this is ViewPlan || this is ViewSection && ViewType is ViewType.Section or ViewType.Elevation,
        };

        // The copy keeps the view's settings; WithDetailing also copies the text, regions and detail lines drawn in it.
        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            if (!CanViewBeDuplicated(duplicateOption)) throw new RevitInvalidOperationException("The view cannot be duplicated with this option.");
            var copy = CopyOf(this);
            (copy.HiddenIds, copy.HiddenCategories, copy.Isolated) = (new(HiddenIds), new(HiddenCategories), null);
            (copy._nonControlled, copy._hiddenFilters, copy._filters) = (new(_nonControlled), new(_hiddenFilters), new(_filters));
            (copy._overrides, copy._filterOverrides) = (new(_overrides), new(_filterOverrides));
            copy.AfterCopy();
            string name = Name;
            Register(Document, copy, n => duplicateOption == ViewDuplicateOption.AsDependent ? $"{name} - Dependent {n + 1}" : $"{name} Copy {n + 1}");
            // Revit's WithDetailing copies all the view-specific detailing, such as dimensions,
            // tags and detail components; only text notes, filled regions and detail curves are
            // copied here.
            if (duplicateOption == ViewDuplicateOption.WithDetailing)
                foreach (var e in Document.Elements.Where(e => e.OwnerViewId == Id && e is TextNote or FilledRegion or DetailCurve).ToList())
                {
                    var d = Document.AddElement(CopyOf(e));
                    d.OwnerViewId = copy.Id;
                }
            return copy.Id;
        }
        internal virtual void AfterCopy() { }

        // A member-wise copy with its own (empty) parameter store, not yet in the document.
        internal static T CopyOf<T>(T e) where T : Element
        {
            var copy = (T)typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(e, null);
            typeof(Element).GetField(nameof(Params), BindingFlags.NonPublic | BindingFlags.Instance).SetValue(copy, new Dictionary<string, Parameter>());
            return copy;
        }

        internal static T Register<T>(Document doc, T view, Func<int, string> name) where T : View
        {
            doc.AddElement(view);
            for (int n = 0; ; n++)
                if (!doc.Elements.OfType<View>().Any(v => v != view && v.ViewType == view.ViewType && v.Name == name(n))) { view.Name = name(n); return view; }
        }

        internal static ViewFamilyType TypeOf(Document doc, ElementId typeId, params ViewFamily[] families)
            => doc.GetElement(typeId) is ViewFamilyType t && families.Contains(t.ViewFamily) ? t : throw new RevitArgumentException("The view family type does not suit this view.");
    }

    public class ViewFamilyType : ElementType { public ViewFamily ViewFamily { get; init; } }

    public class ViewPlan : View
    {
        private PlanViewRange _range = new(ElementId.InvalidElementId);
        public ViewPlan() => ViewType = ViewType.FloorPlan;
        public PlanViewRange GetViewRange() => _range;
        internal override void AfterCopy() => _range = _range.Copy();

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var type = TypeOf(document, viewFamilyTypeId, ViewFamily.FloorPlan, ViewFamily.StructuralPlan);
            if (document.GetElement(levelId) is not Level level) throw new RevitArgumentException("levelId is not a level.");
            var plan = new ViewPlan
            {
                ViewType = type.ViewFamily == ViewFamily.StructuralPlan ? ViewType.EngineeringPlan : ViewType.FloorPlan,
                Origin = new XYZ(0, 0, level.Elevation), GenLevelId = levelId, _range = new PlanViewRange(levelId),
            };
            Register(document, plan, n => n == 0 ? level.Name : $"{level.Name}({n})").ChangeTypeId(type.Id);
            return plan;
        }
    }

    public class PlanViewRange
    {
        private Dictionary<PlanViewPlane, (ElementId Level, double Offset)> _planes;
        internal PlanViewRange(ElementId levelId) => _planes = new()
        {
            [PlanViewPlane.CutPlane] = (levelId, 4), [PlanViewPlane.BottomClipPlane] = (levelId, 0), [PlanViewPlane.ViewDepthPlane] = (levelId, 0),
        };
        internal PlanViewRange Copy() => new(null) { _planes = new(_planes) };
        public ElementId GetLevelId(PlanViewPlane planViewPlane) => _planes[planViewPlane].Level;
        public double GetOffset(PlanViewPlane planViewPlane) => _planes[planViewPlane].Offset;
    }

    public class ViewSection : View
    {
        public ViewSection() { ViewType = ViewType.Section; UpDirection = new XYZ(0, 0, 1); ViewDirection = new XYZ(0, -1, 0); }
    }

    public class View3D : View
    {
        public View3D()
        {
            ViewType = ViewType.ThreeD;
            ViewDirection = new XYZ(1, -1, 1).Normalize(); UpDirection = new XYZ(-1, 1, 2).Normalize(); RightDirection = new XYZ(1, 1, 0).Normalize();
        }
        public bool IsPerspective { get; init; }
    }

    public class ViewDrafting : View
    {
        public ViewDrafting() => ViewType = ViewType.DraftingView;
        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            var type = TypeOf(document, viewFamilyTypeId, ViewFamily.Drafting);
            var view = Register(document, new ViewDrafting(), n => $"Drafting {n + 1}");
            view.ChangeTypeId(type.Id);
            return view;
        }
    }

    public class ViewSheet : View
    {
        private string _number;
        public ViewSheet() => ViewType = ViewType.DrawingSheet;
        public bool IsPlaceholder { get; init; }
        // Sheet numbers are unique in the document.
        public string SheetNumber
        {
            get => _number;
            set => _number = !string.IsNullOrWhiteSpace(value) && Document?.Elements.OfType<ViewSheet>().Any(s => s != this && s.SheetNumber == value) != true
                ? value : throw new RevitArgumentException("The sheet number is empty or already in use.");
        }
        // The stand-in draws no title block, so the sheet's outline is empty.
        public BoundingBoxUV Outline => new(0, 0, 0, 0);
        public ISet<ElementId> GetAllViewports() => Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToHashSet();

        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            if (titleBlockTypeId != ElementId.InvalidElementId && document.GetElement(titleBlockTypeId) is not FamilySymbol)
                throw new RevitArgumentException("titleBlockTypeId is not a title block type.");
            var sheet = document.AddElement(new ViewSheet());
            int n = 101;
            while (document.Elements.OfType<ViewSheet>().Any(s => s.SheetNumber == "A" + n)) n++;
            sheet.SheetNumber = "A" + n;
            sheet.Name = "Unnamed";
            return sheet;
        }
    }

    public class Viewport : Element
    {
        private XYZ _center;
        internal string DetailNumber;
        public ElementId SheetId { get; private set; }
        public ElementId ViewId { get; private set; }
        public ViewportRotation Rotation { get; set; }
        public XYZ GetBoxCenter() => _center;
        public void SetBoxCenter(XYZ newCenterPoint) => _center = newCenterPoint;

        // A view goes on one sheet only; a legend may go on many sheets, once on each.
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
            => document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View v && v is not (ViewSheet or ViewSchedule) && !v.IsTemplate
               && !document.Elements.OfType<Viewport>().Any(p => p.ViewId == viewId && (v.ViewType != ViewType.Legend || p.SheetId == viewSheetId));

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId)) throw new RevitArgumentException("The view cannot be added to the sheet.");
            var used = document.Elements.OfType<Viewport>().Where(p => p.SheetId == viewSheetId).Select(p => p.DetailNumber).ToHashSet();
            int n = 1;
            while (used.Contains(n.ToString())) n++;
            return document.AddElement(new Viewport { SheetId = viewSheetId, ViewId = viewId, _center = point, OwnerViewId = viewSheetId, DetailNumber = n.ToString() });
        }
    }

    public class ViewSchedule : View
    {
        public ViewSchedule() => ViewType = ViewType.Schedule;
        public ScheduleDefinition Definition { get; private set; }
        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
            => Register(document, new ViewSchedule { Definition = new ScheduleDefinition(document, categoryId) }, n => $"Schedule {n + 1}");
        internal override void AfterCopy() => Definition = Definition?.Copy();
    }

    public class ScheduleDefinition
    {
        private readonly Document _doc;
        private readonly ElementId _categoryId;
        private List<ScheduleField> _fields = new();
        internal ScheduleDefinition(Document doc, ElementId categoryId) { _doc = doc; _categoryId = categoryId; }
        internal ScheduleDefinition Copy() => new(_doc, _categoryId) { _fields = _fields.ToList() };

        // The parameters held by the category's elements and their types.
        public IList<SchedulableField> GetSchedulableFields() => _doc.Elements
            .Where(e => e.Category != null && (_categoryId == ElementId.InvalidElementId || e.Category.Id == _categoryId))
            .SelectMany(e => new[] { e, _doc.GetElement(e.GetTypeId()) }).Where(e => e != null)
            .SelectMany(e => e.Params.Values).Select(p => p.Definition?.Name).Where(n => !string.IsNullOrEmpty(n))
            .Distinct().OrderBy(n => n, StringComparer.Ordinal).Select(n => new SchedulableField(n)).ToList();
        public ScheduleField AddField(SchedulableField schedulableField) { var f = new ScheduleField(schedulableField.GetName(_doc)); _fields.Add(f); return f; }
        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => _fields[index];
    }

    public class SchedulableField
    {
        private readonly string _name;
        internal SchedulableField(string name) => _name = name;
        /// <summary>
        /// The document argument is ignored here; the name was fixed when GetSchedulableFields made
        /// the field.
        /// </summary>
        public string GetName(Document document) => _name;
    }

    public class ScheduleField
    {
        private readonly string _name;
        internal ScheduleField(string name) => _name = name;
        public string GetName() => _name;
    }

    public class ScheduleSheetInstance : Element
    {
        public ElementId ScheduleId { get; private set; }
        public XYZ Point { get; set; }
        public ViewportRotation Rotation { get; set; }
        public bool IsTitleblockRevisionSchedule { get; init; }
        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
            => document.GetElement(viewSheetId) is ViewSheet && document.GetElement(scheduleId) is ViewSchedule { IsTemplate: false }
                ? document.AddElement(new ScheduleSheetInstance { ScheduleId = scheduleId, Point = origin, OwnerViewId = viewSheetId })
                : throw new RevitArgumentException("The schedule cannot be placed on this sheet.");
    }

    public class Phase : Element { }

    // Moves model elements apart in one 3D view only.
    public class DisplacementElement : Element
    {
        private List<ElementId> _ids;
        public static bool IsAllowedAsDisplacedElement(Element element)
            => element is not (View or ElementType or DisplacementElement or BeamSystem) && element.Category != null && element.OwnerViewId == ElementId.InvalidElementId;

        /// <summary>
        /// The displacement vector and parentDisplacementElement are both ignored here, so nothing
        /// is moved and there is no nesting, whereas Revit stores the offset and nests the new
        /// element under the parent.
        /// </summary>
        public static DisplacementElement Create(Document document, ICollection<ElementId> displacedElemIds, XYZ displacement, View ownerDBView, DisplacementElement parentDisplacementElement)
        {
            if (ownerDBView is not View3D { IsPerspective: false }) throw new RevitArgumentException("ownerDBView must be a non-perspective 3D view.");
            var taken = document.Elements.OfType<DisplacementElement>().Where(d => d.OwnerViewId == ownerDBView.Id).SelectMany(d => d._ids).ToHashSet();
            if (displacedElemIds.Count == 0 || displacedElemIds.Any(id => document.GetElement(id) is not { } e || !IsAllowedAsDisplacedElement(e) || taken.Contains(id)))
                throw new RevitArgumentException("One of the elements cannot be displaced in this view.");
            return document.AddElement(new DisplacementElement { _ids = displacedElemIds.ToList(), OwnerViewId = ownerDBView.Id });
        }
    }

    public partial class Document
    {
        public View ActiveView { get; internal set; }
    }
}
