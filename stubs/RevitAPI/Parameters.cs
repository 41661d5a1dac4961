// Stand-in for the Revit API (RevitAPI.dll): only what ZensaRen calls.
// Parameters (stored values), categories and graphics styles.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; }
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(BuiltInParameter bip) : base(bip.ToString()) { BuiltInParameter = bip; }
        public BuiltInParameter BuiltInParameter { get; }
    }

    public class Parameter
    {
        private object _value;
        internal Func<object> Getter;
        internal Action<object> Setter;
        internal Parameter(Element owner, Definition definition, StorageType type, object value, bool readOnly)
        { Element = owner; Definition = definition; StorageType = type; _value = value; IsReadOnly = readOnly; }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }
        /// <summary>
        /// A parameter without a built-in definition gets its id from its name's hash code, which
        /// .NET randomizes per process, so the id changes between runs. In Revit, such a
        /// parameter's id is the id of its ParameterElement.
        /// </summary>
        public ElementId Id => Definition is InternalDefinition d ? new ElementId(d.BuiltInParameter) : new ElementId(-Math.Abs(Definition.Name.GetHashCode()) - 10_000_000L);
        internal object Value { get => Getter != null ? Getter() : _value; set { if (Setter != null) Setter(value); else _value = value; } }
        public bool HasValue => Value != null;
        public double AsDouble() => Value is double d ? d : Value is int i ? i : 0;
        public int AsInteger() => Value is int i ? i : 0;
        public string AsString() => StorageType == StorageType.String ? Value as string : null;
        public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// A double is printed as the raw stored value with up to three decimals and no unit
        /// symbol, whereas Revit formats it in the document's display units.
        /// </summary>
        public string AsValueString() => StorageType switch
        {
            StorageType.Double => AsDouble().ToString("0.###", CultureInfo.InvariantCulture),
            StorageType.Integer => AsInteger().ToString(CultureInfo.InvariantCulture),
            StorageType.ElementId => Element?.Document?.GetElement(AsElementId())?.Name,
            _ => AsString(),
        };
        public bool Set(double value) => Store(StorageType.Double, value);
        public bool Set(int value) => Store(StorageType.Integer, value);
        public bool Set(string value) => Store(StorageType.String, value);
        public bool Set(ElementId value) => Store(StorageType.ElementId, value);
        /// <summary>
        /// The text must be a plain invariant-culture number and is stored unchanged, whereas Revit
        /// reads it in the document's display units and accepts unit symbols.
        /// </summary>
        public bool SetValueString(string text) => StorageType switch
        {
            StorageType.Double => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && Set(d),
            StorageType.Integer => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) && Set(i),
            _ => false,
        };
        private bool Store(StorageType type, object value)
        {
            if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            if (type != StorageType) return false;
            Value = value;
            return true;
        }
        internal Parameter CopyFor(Element owner) => new(owner, Definition, StorageType, _value, IsReadOnly);
    }

    public class ParameterSet : List<Parameter> { internal ParameterSet(IEnumerable<Parameter> items) : base(items) { } }

    public enum CategoryType { Model, Annotation }

    public class Category
    {
        internal readonly List<Category> Subs = new();
        private readonly Document _doc;
        internal readonly Dictionary<GraphicsStyleType, GraphicsStyle> Styles = new();
        internal Category(Document doc, ElementId id, string name, CategoryType type, Category parent = null)
        { _doc = doc; Id = id; Name = name; CategoryType = type; Parent = parent; }

        public ElementId Id { get; }
        public string Name { get; }
        public CategoryType CategoryType { get; }
        public Category Parent { get; }
        public BuiltInCategory BuiltInCategory => Enum.IsDefined(typeof(BuiltInCategory), (int)Id.Value) ? (BuiltInCategory)(int)Id.Value : BuiltInCategory.INVALID;
        public CategoryNameMap SubCategories => new(Subs.Where(c => _doc.Contains(c.Id)));
        public Color LineColor { get; set; }
        internal int LineWeight = 1;
        /// <summary>
        /// The type argument is ignored, so projection and cut share one weight, whereas Revit
        /// keeps a separate line weight for each graphics style type.
        /// </summary>
        public void SetLineWeight(int weight, GraphicsStyleType type) => LineWeight = weight;
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType type)
        {
            if (!Styles.TryGetValue(type, out var style) || !style.IsValidObject)
                Styles[type] = style = _doc.AddElement(new GraphicsStyle { Name = Name, GraphicsStyleCategory = this, GraphicsStyleType = type });
            return style;
        }
        public static Category GetCategory(Document doc, BuiltInCategory category) => doc.Settings.Categories.get_Item(category);
        public static Category GetCategory(Document doc, ElementId categoryId) => doc.Settings.Categories.Find(categoryId);
    }

    public class CategoryNameMap : List<Category> { internal CategoryNameMap(IEnumerable<Category> items) : base(items) { } }

    // The document's categories: one per BuiltInCategory, made on first use, plus their subcategories.
    public class Categories : IEnumerable<Category>
    {
        private static readonly BuiltInCategory[] Annotation =
            { BuiltInCategory.OST_Grids, BuiltInCategory.OST_Levels, BuiltInCategory.OST_TitleBlocks, BuiltInCategory.OST_LegendComponents };
        private readonly Document _doc;
        private readonly Dictionary<BuiltInCategory, Category> _map = new();
        internal Categories(Document doc) { _doc = doc; }

        public Category get_Item(BuiltInCategory category)
        {
            if (category == BuiltInCategory.INVALID) return null;
            if (!_map.TryGetValue(category, out var c))
                _map[category] = c = new Category(_doc, new ElementId(category), Regex.Replace(category.ToString()[4..], "(?<=[a-z])(?=[A-Z])", " "),
                    Annotation.Contains(category) ? CategoryType.Annotation : CategoryType.Model);
            return c;
        }
        public Category get_Item(string name) => this.FirstOrDefault(c => c.Name == name);
        public int Size => this.Count();
        // A subcategory's id is its projection style's id, so deleting that style deletes the subcategory.
        public Category NewSubcategory(Category parentCategory, string name)
        {
            if (parentCategory.Subs.Any(c => c.Name == name && _doc.Contains(c.Id))) throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use.");
            var style = _doc.AddElement(new GraphicsStyle { Name = name, GraphicsStyleType = GraphicsStyleType.Projection });
            var sub = new Category(_doc, style.Id, name, parentCategory.CategoryType, parentCategory);
            style.GraphicsStyleCategory = sub;
            sub.Styles[GraphicsStyleType.Projection] = style;
            parentCategory.Subs.Add(sub);
            return sub;
        }
        internal Category Find(ElementId id) => id == null ? null
            : Enum.IsDefined(typeof(BuiltInCategory), (int)id.Value) ? get_Item((BuiltInCategory)(int)id.Value)
            : _map.Values.SelectMany(c => c.Subs).FirstOrDefault(s => s.Id == id && _doc.Contains(id));
        public IEnumerator<Category> GetEnumerator() =>
            Enum.GetValues<BuiltInCategory>().Where(b => b != BuiltInCategory.INVALID).Select(get_Item).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum GraphicsStyleType { Projection, Cut }

    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory { get; internal set; }
        public GraphicsStyleType GraphicsStyleType { get; internal set; }
    }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
    }

    public class FormatOptions
    {
        public FormatOptions() { UseDefault = true; }
        public FormatOptions(ForgeTypeId unitTypeId) { UnitTypeId = unitTypeId; }
        public ForgeTypeId UnitTypeId { get; set; }
        public bool UseDefault { get; set; }
        public double Accuracy { get; set; } = 1.0 / 256;
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Ceilings = -2000038, OST_Columns = -2000100, OST_Doors = -2000023, OST_Floors = -2000032, OST_Grids = -2000220,
        OST_LegendComponents = -2000575, OST_Levels = -2000240, OST_Lines = -2000051, OST_Roofs = -2000035,
        OST_Stairs = -2000120, OST_StructuralColumns = -2001330, OST_StructuralFoundation = -2001300, OST_StructuralFraming = -2001320,
        OST_TitleBlocks = -2000280, OST_Walls = -2000011, OST_Windows = -2000014,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        INSTANCE_FREE_HOST_OFFSET_PARAM = -1001365, ALL_MODEL_TYPE_NAME = -1002002, CURVE_ELEM_LENGTH = -1004005, FAMILY_BASE_LEVEL_OFFSET_PARAM = -1001108,
        FAMILY_BASE_LEVEL_PARAM = -1001107, FAMILY_TOP_LEVEL_OFFSET_PARAM = -1001109, FAMILY_TOP_LEVEL_PARAM = -1001106,
        FLOOR_ATTR_THICKNESS_PARAM = -1001300, FLOOR_HEIGHTABOVELEVEL_PARAM = -1001301, HOST_AREA_COMPUTED = -1001302,
        HOST_VOLUME_COMPUTED = -1001303, INSTANCE_REFERENCE_LEVEL_PARAM = -1001110, LEVEL_PARAM = -1001111,
        PHASE_CREATED = -1012000, SCHEDULE_LEVEL_PARAM = -1001112, SHEET_NAME = -1005100, SHEET_NUMBER = -1005101,
        STAIRS_BASE_LEVEL_PARAM = -1008600, STAIRS_BASE_OFFSET = -1008601, STAIRS_TOP_LEVEL_PARAM = -1008602,
        STAIRS_TOP_OFFSET = -1008603, STRUCTURAL_BEAM_END0_ELEVATION = -1001200, STRUCTURAL_BEAM_END1_ELEVATION = -1001201,
        STRUCTURAL_FRAME_CUT_LENGTH = -1001202, SYMBOL_FAMILY_NAME_PARAM = -1002003, SYMBOL_NAME_PARAM = -1002004,
        TEXT_SIZE = -1006000, VIEWPORT_DETAIL_NUMBER = -1005200, VIEW_DESCRIPTION = -1005201, VIEW_DISCIPLINE = -1005202,
        VIEW_PHASE = -1005203, VIS_GRAPHICS_MODEL = -1005204, WALL_BASE_CONSTRAINT = -1001000, WALL_BASE_OFFSET = -1001001,
        WALL_HEIGHT_TYPE = -1001002, WALL_TOP_OFFSET = -1001003,
    }
}
