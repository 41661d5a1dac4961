// Stand-in for the Revit API (RevitAPI.dll): only what ZensaRen calls.
// FilteredElementCollector over the document's in-memory elements, and the element filters.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit throws when elements are read from a collector before any filter has been applied;
    /// this stub instead hands back every element of the document or view, unfiltered.
    /// </summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;
        public FilteredElementCollector(Document document) { _items = document.Elements; }
        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The id collection is empty.");
            _items = elementIds.Select(document.GetElement).Where(e => e != null).Distinct().ToList();
        }
        // Elements visible in a view: those it owns, and model elements that are not hidden in it (View.Shows).
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            if (document.GetElement(viewId) is not View view) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a view.");
            _items = document.Elements.Where(view.Shows);
        }

        private FilteredElementCollector Where(Func<Element, bool> test) { _items = _items.Where(test).ToList(); return this; }
        /// <summary>
        /// Any type is accepted here. Revit throws for some API-only subclasses that it cannot
        /// filter by class, such as rooms, which need a category filter instead.
        /// </summary>
        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => OfCategoryId(new ElementId(category));
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category?.Id == categoryId);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
        public IList<Element> ToElements() => _items.ToList();
        public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
        public int GetElementCount() => _items.Count();
        public IEnumerator<Element> GetEnumerator() => _items.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ElementFilter
    {
        public virtual bool PassesFilter(Element element) => true;
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) { _type = type; }
        public override bool PassesFilter(Element element) => _type.IsInstanceOfType(element);
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<ElementId> _ids;
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) { _ids = categoryIds.ToHashSet(); }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _ids = categories.Select(c => new ElementId(c)).ToHashSet(); }
        public override bool PassesFilter(Element element) => element.Category != null && _ids.Contains(element.Category.Id);
    }

    // Plain solid test: the two elements' bounding boxes overlap.
    public class ElementIntersectsElementFilter : ElementFilter
    {
        private readonly Element _element;
        public ElementIntersectsElementFilter(Element element) { _element = element; }
        public override bool PassesFilter(Element element) =>
            element.Id != _element.Id && element.get_BoundingBox(null) is { } a && _element.get_BoundingBox(null) is { } b
            && a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y && a.Min.Z <= b.Max.Z && b.Min.Z <= a.Max.Z;
    }
}
