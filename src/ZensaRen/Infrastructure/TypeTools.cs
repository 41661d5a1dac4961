using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;

namespace ZensaRen.Infrastructure;

/// <summary>Shared type helpers for floors, foundations and structural framing.</summary>
public static class TypeTools
{
    /// <summary>
    /// Sets the part of the primary structural layer's thickness that is measured along the slab's
    /// vertical axis — that is what the user reads as the floor’s thickness.
    /// </summary>
    public static void SetSlabThickness(HostObjAttributes type, double feet)
    {
        // Edits to cs reach the type only through the SetCompoundStructure call at the end.
        CompoundStructure cs = type.GetCompoundStructure();
        if (cs is null || cs.LayerCount == 0)
            throw new InvalidOperationException("This type has no compound structure (it is solid geometry), so its thickness can not be set.");

        // A value outside 0..LayerCount-1 means no layer is flagged as structural.
        int index = cs.StructuralMaterialIndex;
        if (index < 0 || index >= cs.LayerCount)
        {
            // No structural layer flagged — fall back to the widest layer.
            index = 0;
            // The comparison is strict, so when widths tie the lowest index wins.
            for (int i = 1; i < cs.LayerCount; i++)
                if (cs.GetLayerWidth(i) > cs.GetLayerWidth(index)) index = i;
        }

        // All other layers keep their widths and only the chosen layer absorbs the change. For
        // example, 0.8 ft requested with other layers of 0.1 and 0.05 ft gives the chosen layer
        // 0.65 ft.
        double others = 0;
        for (int i = 0; i < cs.LayerCount; i++)
            if (i != index) others += cs.GetLayerWidth(i);

        // If the other layers already reach the requested thickness, the layer is clamped to 0.01
        // ft (3.048 mm), so the total ends up above the request.
        cs.SetLayerWidth(index, Math.Max(feet - others, 0.01 /*≈3 mm*/));
        type.SetCompoundStructure(cs);
    }

    /// <summary>
    /// The type itself when its thickness already reads the same in whole millimetres; otherwise
    /// the type of that thickness named from <paramref name="baseName"/>, found among the types of
    /// its class or duplicated from it with the thickness set. Runs inside the caller's transaction.
    /// </summary>
    public static T WithThickness<T>(T type, double feet, string baseName) where T : HostObjAttributes
    {
        if (Mm(Thickness(type)) == Mm(feet)) return type;
        string name = baseName + Localization.UiStrings.hi() + Mm(feet) + Localization.UiStrings.hJ();
        T found = new FilteredElementCollector(type.Document).OfClass(typeof(T)).Cast<T>().FirstOrDefault(t => t.Name == name);
        if (found is not null) return found;
        T made = (T)type.Duplicate(name);
        SetSlabThickness(made, feet);
        return made;
    }

    /// <summary>The total thickness (in feet).</summary>
    public static double Thickness(HostObjAttributes type)
    {
        CompoundStructure cs = type.GetCompoundStructure();
        return cs is null ? 0 : cs.GetWidth();
    }

    /// <summary>Formats a feet value as a millimetre string, for the summary.</summary>
    public static string Mm(double feet)
    {
        // There are 304.8 mm per foot. Values within 0.05 mm of a whole number print without
        // decimals: 0.65617 ft gives "200", while 0.5 ft gives "152.4".
        double mm = feet * 304.8;
        return Math.Abs(mm - Math.Round(mm)) < 0.05 ? Math.Round(mm).ToString(CultureInfo.InvariantCulture) : mm.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>True if this floor type is a foundation slab (by the API flag or by its category).</summary>
    public static bool IsFoundationSlab(FloorType ft)
    {
        // If reading the flag throws, the category check decides instead.
        try { if (ft.IsFoundationSlab) return true; } catch { }
        return ft.Category is not null && ft.Category.Id.Equals(new ElementId(BuiltInCategory.OST_StructuralFoundation));
    }

    /// <summary>
    /// Makes sure a loaded-but-inactive family type is activated (a swap to an inactive one would
    /// otherwise fail silently when Revit regenerates).
    /// </summary>
    public static void Activate(FamilySymbol s)
    {
        // Types that are already active skip the regeneration.
        if (!s.IsActive)
        {
            s.Activate();
            // This regenerates so the activation is applied before the type is used.
            s.Document.Regenerate();
        }
    }

    /// <summary>Creates a floor from a list of boundary loops (the first is the outer one).</summary>
    public static Floor CreateFloor(Document doc, List<CurveLoop> loops, FloorType type, Level level, bool structural)
    {
        // The catch below rethrows the inner exception, so callers see the Revit error rather than
        // the reflection wrapper.
        try
        {
            // Revit 2022+: static Floor.Create overload that accepts several boundary loops at once.
            MethodInfo multiLoop = typeof(Floor).GetMethod(nameof(Floor.Create),
                new[] { typeof(Document), typeof(System.Collections.Generic.IList<CurveLoop>), typeof(ElementId), typeof(ElementId), typeof(bool), typeof(Line), typeof(double) });
            // This overload takes every loop at once. A null slope line and a slope of 0 give a
            // flat slab.
            if (multiLoop is not null)
                return (Floor)multiLoop.Invoke(null, new object[] { doc, loops, type.Id, level.Id, structural, null, 0d })!;

            // Otherwise the 4-argument overload.
            MethodInfo simple = typeof(Floor).GetMethod(nameof(Floor.Create), new[] { typeof(Document), typeof(System.Collections.Generic.IList<CurveLoop>), typeof(ElementId), typeof(ElementId) });
            if (simple is not null)
                return (Floor)simple.Invoke(null, new object[] { doc, loops, type.Id, level.Id })!;

            // On this path only loops[0] becomes the boundary, and each further loop is cut as an
            // opening.
            object create = doc.Create;
            Floor floor = IsFoundationSlab(type)
                ? (Floor)create.GetType().GetMethod("NewFoundationSlab", new[] { typeof(CurveArray), typeof(FloorType), typeof(Level), typeof(bool), typeof(XYZ) })!
                               .Invoke(create, new object[] { ToCurveArray(loops[0]), type, level, structural, XYZ.BasisZ })!
                : (Floor)create.GetType().GetMethod("NewFloor", new[] { typeof(CurveArray), typeof(FloorType), typeof(Level), typeof(bool) })!
                               .Invoke(create, new object[] { ToCurveArray(loops[0]), type, level, structural })!;

            // Regeneration runs only when at least one opening will follow.
            if (loops.Count > 1) doc.Regenerate();        // a newly created slab should exist before we cut an opening in it — more reliable
            for (int i = 1; i < loops.Count; i++)
                doc.Create.NewOpening(floor, ToCurveArray(loops[i]), true);
            return floor;
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null) { throw ex.InnerException; }
    }

    private static CurveArray ToCurveArray(CurveLoop loop)
    {
        CurveArray array = new();
        foreach (Curve c in loop) array.Append(c);
        return array;
    }
}
