// Stand-in for the Revit API (RevitAPI.dll): only what ZensaRen calls.
// Colours, graphic overrides, fill patterns and view filters (parameter filter elements and their rules).
using RevitArgumentException = Autodesk.Revit.Exceptions.ArgumentException;

namespace Autodesk.Revit.DB
{
    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; IsValid = true; }
        private Color() { }
        public static Color InvalidColorValue => new();
        /// <summary>
        /// An invalid colour reads 0 in each channel here, while Revit throws when a channel of an
        /// invalid colour is read.
        /// </summary>
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid { get; }
    }

    // A fresh settings object overrides nothing: invalid colours and ids, no pen, no transparency, no halftone.
    public class OverrideGraphicSettings
    {
        public static int InvalidPenNumber => -1;
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public Color SurfaceBackgroundPatternColor { get; } = Color.InvalidColorValue;
        public Color CutBackgroundPatternColor { get; } = Color.InvalidColorValue;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public ElementId SurfaceBackgroundPatternId { get; } = ElementId.InvalidElementId;
        public ElementId CutBackgroundPatternId { get; } = ElementId.InvalidElementId;
        public ElementId ProjectionLinePatternId { get; } = ElementId.InvalidElementId;
        public ElementId CutLinePatternId { get; } = ElementId.InvalidElementId;
        public int ProjectionLineWeight { get; } = InvalidPenNumber;
        public int CutLineWeight { get; } = InvalidPenNumber;
        public int Transparency { get; }
        public bool Halftone { get; }

        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { SurfaceForegroundPatternId = fillPatternId; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId fillPatternId) { CutForegroundPatternId = fillPatternId; return this; }
        internal OverrideGraphicSettings Copy() => (OverrideGraphicSettings)MemberwiseClone();
    }

    public class FillPattern
    {
        public string Name { get; set; } = "";
        public bool IsSolidFill { get; init; }
    }

    public class FillPatternElement : Element
    {
        private FillPattern _pattern;
        public FillPattern GetFillPattern() => _pattern;
        public static FillPatternElement Create(Document document, FillPattern fillPattern)
            => document.AddElement(new FillPatternElement { _pattern = fillPattern, Name = fillPattern.Name });
    }

    // A view filter: the categories it applies to and the rules their elements must meet.
    public class ParameterFilterElement : Element
    {
        private List<ElementId> _categories;
        public ICollection<ElementId> GetCategories() => _categories.ToList();
        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            if (string.IsNullOrWhiteSpace(name) || document.Elements.OfType<ParameterFilterElement>().Any(f => f.Name == name))
                throw new RevitArgumentException("The filter name is empty or already in use.");
            if (categories.Count == 0) throw new RevitArgumentException("A filter needs at least one category.");
            // The element filter is dropped, so its rules do nothing and cannot be read back,
            // while Revit keeps them with the filter element.
            return document.AddElement(new ParameterFilterElement { Name = name, _categories = categories.ToList() });
        }
    }

    public static class ParameterFilterUtilities
    {
        // The parameters that the elements (and their types) of every given category have.
        public static ICollection<ElementId> GetFilterableParametersInCommon(Document aDoc, ICollection<ElementId> categories)
            => categories.Count == 0 ? new List<ElementId>() : categories.Select(c => aDoc.Elements.Where(e => e.Category?.Id == c)
                    .SelectMany(e => new[] { e, aDoc.GetElement(e.GetTypeId()) }).Where(e => e != null)
                    .SelectMany(e => e.Params.Values).Select(p => p.Id).Where(id => id != null).ToHashSet())
                .Aggregate((a, b) => a.Intersect(b).ToHashSet()).ToList();
    }

    public class FilterRule
    {
        internal ElementId ParameterId;
        internal object Value;
        internal double Epsilon;
        public ElementId GetRuleParameter() => ParameterId;
    }

    public static class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId parameter, double value, double epsilon) => new() { ParameterId = parameter, Value = value, Epsilon = epsilon };
        public static FilterRule CreateEqualsRule(ElementId parameter, int value) => new() { ParameterId = parameter, Value = value };
        public static FilterRule CreateEqualsRule(ElementId parameter, ElementId value) => new() { ParameterId = parameter, Value = value };
        public static FilterRule CreateEqualsRule(ElementId parameter, string value) => new() { ParameterId = parameter, Value = value };
    }

    public class ElementParameterFilter : ElementFilter
    {
        /// <summary>
        /// The rules are discarded, so this filter holds no condition, while Revit's filter passes
        /// only elements whose parameters meet them.
        /// </summary>
        public ElementParameterFilter(IList<FilterRule> rules) { }
    }
}
