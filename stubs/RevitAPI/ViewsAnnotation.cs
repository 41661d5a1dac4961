// Stand-in for the Revit API (RevitAPI.dll): only what ZensaRen calls.
// Annotation drawn in one view: dimensions, text notes, filled regions, detail curves; and their Creation factory methods.
using System.Collections;
using System.Globalization;
using Autodesk.Revit.DB;
using RevitArgumentException = Autodesk.Revit.Exceptions.ArgumentException;

namespace Autodesk.Revit.DB
{
    public enum DimensionStyleType { Linear }

    public class DimensionType : ElementType
    {
        private FormatOptions _units;
        public DimensionStyleType StyleType { get; init; }
        public void SetUnitsFormatOptions(FormatOptions formatOptions) => _units = formatOptions;
    }

    public class ReferenceArray : IEnumerable
    {
        internal readonly List<Reference> Items = new();
        public void Append(Reference reference) => Items.Add(reference);
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class DimensionSegment
    {
        internal DimensionSegment(double? value, XYZ origin) { Value = value; Origin = origin; TextPosition = origin; }
        public double? Value { get; }
        public string ValueString => Dimension.Format(Value);
        public XYZ Origin { get; }
        public XYZ TextPosition { get; set; }
        public bool IsTextPositionAdjustable() => true;
    }

    public class DimensionSegmentArray : IEnumerable
    {
        private readonly List<DimensionSegment> _segments;
        internal DimensionSegmentArray(List<DimensionSegment> segments) => _segments = segments;
        public int Size => _segments.Count;
        public DimensionSegment this[int index] => _segments[index];
        public IEnumerator GetEnumerator() => _segments.GetEnumerator();
    }

    // Measures along its line between the references, taken in order; one pair gives a single value and no segments.
    public class Dimension : Element
    {
        public DimensionSegmentArray Segments { get; private set; }
        public double? Value { get; private set; }
        public string ValueString => Format(Value);
        public XYZ Origin { get; private set; }
        public XYZ TextPosition { get; set; }
        public bool IsTextPositionAdjustable() => Segments.Size == 0;
        /// <summary>
        /// Turns feet into whole millimetres with the invariant culture and ignores the options
        /// that SetUnitsFormatOptions stored (0.5 feet gives 152), whereas Revit formats
        /// ValueString by the type's or the document's unit settings.
        /// </summary>
        internal static string Format(double? feet) => feet is double d ? Math.Round(d * 304.8).ToString(CultureInfo.InvariantCulture) : null;

        internal static Dimension Create(View view, Line line, ReferenceArray references, DimensionType type)
        {
            if (view is null or View3D or ViewSchedule || view.IsTemplate) throw new RevitArgumentException("Dimensions cannot be drawn in this view.");
            if (line is null || references is null || references.Items.Count < 2) throw new RevitArgumentException("A dimension needs a line and at least two references.");
            XYZ start = line.GetEndPoint(0), along = line.Direction;
            List<double?> at = references.Items.Select(r => Position(view.Document, r) is XYZ p ? (p - start).DotProduct(along) : (double?)null).ToList();
            XYZ Mid(double? a, double? b) => a is double x && b is double y ? start + along * ((x + y) / 2) : start;
            var segments = Enumerable.Range(0, at.Count - 1)
                .Select(i => new DimensionSegment(at[i] is double a && at[i + 1] is double b ? Math.Abs(b - a) : null, Mid(at[i], at[i + 1]))).ToList();
            var dim = new Dimension
            {
                OwnerViewId = view.Id, Origin = Mid(at[0], at[^1]),
                Value = segments.Count == 1 ? segments[0].Value : null,
                Segments = new DimensionSegmentArray(segments.Count == 1 ? new() : segments),
            };
            dim.TextPosition = dim.Origin;
            view.Document.AddElement(dim);
            type ??= view.Document.Elements.OfType<DimensionType>().FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear);
            if (type != null) dim.ChangeTypeId(type.Id);
            return dim;
        }

        // Where a reference sits: the datum's line, the level's height, or the element's location point or line.
        private static XYZ Position(Document doc, Reference reference) => reference.Point ?? doc.GetElement(reference.ElementId) switch
        {
            Grid g => g.Curve?.GetEndPoint(0),
            Level l => new XYZ(0, 0, l.Elevation),
            Element e => e.Location switch { LocationPoint p => p.Point, LocationCurve c => c.Curve?.GetEndPoint(0), _ => null },
            _ => null,
        };
    }

    public class TextNoteType : ElementType { }

    public class TextNote : Element
    {
        public string Text { get; set; }
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            if (document.GetElement(viewId) is not View view || view.IsTemplate || view is ViewSchedule) throw new RevitArgumentException("viewId is not a view that can hold text.");
            if (document.GetElement(typeId) is not TextNoteType) throw new RevitArgumentException("typeId is not a text note type.");
            if (string.IsNullOrEmpty(text)) throw new RevitArgumentException("The text is empty.");
            // The position argument is never stored, while Revit places the note there and reports
            // it through the note's Coord.
            var note = document.AddElement(new TextNote { Text = text, OwnerViewId = viewId });
            note.ChangeTypeId(typeId);
            return note;
        }
    }

    public class FilledRegionType : ElementType
    {
        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color ForegroundPatternColor { get; set; } = new(0, 0, 0);
        public ElementId BackgroundPatternId { get; set; } = ElementId.InvalidElementId;
    }

    public class FilledRegion : Element
    {
        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (document.GetElement(typeId) is not FilledRegionType) throw new RevitArgumentException("typeId is not a filled region type.");
            if (document.GetElement(viewId) is not View view || view.IsTemplate || view is View3D or ViewSchedule) throw new RevitArgumentException("viewId is not a view that can hold a filled region.");
            if (boundaries == null || boundaries.Count == 0) throw new RevitArgumentException("A filled region needs a boundary.");
            // The boundary loops are only counted, never kept or checked, while Revit rejects
            // loops that are open or not in the plane of the view.
            var region = document.AddElement(new FilledRegion { OwnerViewId = viewId });
            region.ChangeTypeId(typeId);
            return region;
        }
    }

    // A line drawn in one view; it must lie in the view's plane.
    public class DetailCurve : CurveElement
    {
        internal static DetailCurve Create(View view, Curve curve)
        {
            if (view is null or View3D or ViewSchedule || view.IsTemplate || curve is null) throw new RevitArgumentException("Detail curves cannot be drawn in this view.");
            if (new[] { 0, 1 }.Any(i => Math.Abs((curve.GetEndPoint(i) - view.Origin).DotProduct(view.ViewDirection)) > 1e-6))
                throw new RevitArgumentException("The curve is not in the plane of the view.");
            return view.Document.AddElement(new DetailCurve { GeometryCurve = curve, OwnerViewId = view.Id, Category = Category.GetCategory(view.Document, BuiltInCategory.OST_Lines) });
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        public Dimension NewDimension(View view, Line line, ReferenceArray references) => Dimension.Create(view, line, references, null);
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType) => Dimension.Create(view, line, references, dimensionType);
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve) => DetailCurve.Create(view, geometryCurve);
    }
}
