/*
 * Builds shared test content: closed rectangles of lines, curve loops from them, floor types of
 * one thickness, and CAD imports whose geometry carries per-layer graphics styles. Call reaches
 * static helpers by reflection, and lengths stay in feet unless converted with Mm.
 */
using System.Reflection;
using Autodesk.Revit.DB;

namespace ZensaRen.Tests;

/// <summary>Shapes, types and CAD drawings on a stand-in document, shared by the command tests.</summary>
static class TestModel
{
    /// <summary>
    /// Feet per millimetre, which turns a millimetre count into Revit's internal feet; 200 mm
    /// becomes about 0.656 ft.
    /// </summary>
    internal const double Mm = 1 / 304.8;

    internal static List<Curve> Rect(double x0, double y0, double x1, double y1, double z = 0)
    {
        var p = new[] { new XYZ(x0, y0, z), new XYZ(x1, y0, z), new XYZ(x1, y1, z), new XYZ(x0, y1, z) };
        // The (i + 1) % 4 index joins the fourth corner back to the first, so the four lines close
        // the rectangle.
        return Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(p[i], p[(i + 1) % 4])).ToList();
    }

    internal static CurveLoop Loop(IEnumerable<Curve> curves)
    {
        var loop = new CurveLoop();
        foreach (var c in curves) loop.Append(c);
        return loop;
    }

    internal static FloorType NewFloorType(Document doc, string name, double mm, bool foundation = false)
    {
        var t = doc.AddElement(new FloorType { Name = name, IsFoundationSlab = foundation });
        // The thickness arrives in millimetres and is stored in feet, e.g. 250 gives about 0.82.
        t.SetCompoundStructure(new CompoundStructure(mm * Mm));
        return t;
    }

    internal static T Call<T>(Type type, string name, params object[] args) =>
        (T)type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)!.Invoke(null, args);

    /// <summary>A CAD import whose drawing holds the given objects, each on its layer.</summary>
    internal static ImportInstance Cad(Document doc, params (string Layer, IEnumerable<GeometryObject> Items)[] layers)
    {
        var parent = Category.GetCategory(doc, BuiltInCategory.OST_Lines);
        var all = new List<GeometryObject>();
        foreach (var (layer, items) in layers)
        {
            var style = doc.Settings.Categories.NewSubcategory(parent, layer).GetGraphicsStyle(GraphicsStyleType.Projection);
            foreach (var o in items) { o.GraphicsStyleId = style.Id; all.Add(o); }
        }
        return doc.AddElement(new ImportInstance { Geometry = new GeometryElement(all) });
    }
}
