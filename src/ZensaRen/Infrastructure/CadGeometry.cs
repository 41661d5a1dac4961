using Autodesk.Revit.DB;

namespace ZensaRen.Infrastructure;

public static class CadGeometry
{
    /// <summary>All graphics-style category names actually used by the file.</summary>
    public static List<string> Layers(ImportInstance cad)
    {
        // Layer names differing only in case are merged into one entry.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Iterate(cad, (o, layer) =>
        {
            if (!string.IsNullOrEmpty(layer)) set.Add(layer);
        });
        return set.OrderBy(l => l, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Loose curves of one layer (polylines exploded to segments).</summary>
    public static List<Curve> Curves(ImportInstance cad, string layer)
    {
        var res = new List<Curve>();
        Iterate(cad, (o, l) =>
        {
            if (!string.Equals(l, layer, StringComparison.OrdinalIgnoreCase)) return;
            if (o is Curve c) res.Add(c);
            else if (o is PolyLine pl) res.AddRange(Segments(pl));
        });
        return res;
    }

    /// <summary>
    /// Splits one layer's CAD data into loose curves and closed loops.
    /// Curves go straight to the loose list. Each polyline is walked vertex
    /// by vertex: when a vertex comes back near an earlier one, the vertices
    /// in between form a loop. Loops with at least 3 segments are returned
    /// as closed loops, smaller ones fall back to loose curves. The remaining
    /// open part of the polyline is added as loose segments.
    /// </summary>
    public static void Split(ImportInstance cad, string layer,
        out List<Curve> loose, out List<List<Curve>> closed)
    {
        var looseOut = new List<Curve>();
        var closedOut = new List<List<Curve>>();
        Iterate(cad, (o, l) =>
        {
            if (!string.Equals(l, layer, StringComparison.OrdinalIgnoreCase)) return;
            if (o is Curve c)
            {
                looseOut.Add(c);
                return;
            }
            if (o is not PolyLine pl) return;
            // polyline structure preserved BEFORE exploding to segments
            var pts = new List<XYZ>();
            foreach (var p in pl.GetCoordinates())
            {
                // Consecutive vertices closer than 1e-6 are dropped, so a repeated point neither
                // closes a loop nor yields a zero-length segment.
                if (pts.Count > 0 && pts[^1].DistanceTo(p) < 1e-6) continue;
                // Loop closure uses a looser 0.0001 tolerance than duplicate removal, so a vertex
                // that only nearly returns to an earlier one still closes the loop.
                int loopStart = pts.FindIndex(q => q.DistanceTo(p) < 0.0001);
                if (loopStart >= 0)
                {
                    // closing vertex — the vertices from the loop start up to
                    // this one form a loop
                    var loopCoords = pts.Skip(loopStart).ToList();
                    loopCoords.Add(p);
                    var loop = new List<Curve>();
                    for (int i = 0; i < loopCoords.Count - 1; i++)
                    {
                        // Line.CreateBound throws on segments too short for Revit, so such
                        // segments are left out of the loop.
                        try { loop.Add(Line.CreateBound(loopCoords[i], loopCoords[i + 1])); }
                        catch { /* skip zero-length */ }
                    }
                    // A back-and-forth such as A,B,A gives only 2 segments and is kept as loose
                    // curves.
                    if (loop.Count >= 3) closedOut.Add(loop); // real loop
                    else looseOut.AddRange(loop);              // too small — fall back
                    // Keeps the loop's start vertex and drops the rest, so the open path continues
                    // from there. Example: pts A,B,C,D and p≈B give loop B,C,D,p (3 segments,
                    // closed) and leave pts as A,B.
                    pts.RemoveRange(loopStart + 1, pts.Count - loopStart - 1);
                    continue;
                }
                pts.Add(p);
            }
            // open remainder → loose segments
            for (int i = 0; i < pts.Count - 1; i++)
            {
                try { looseOut.Add(Line.CreateBound(pts[i], pts[i + 1])); }
                catch { }
            }
        });
        loose = looseOut;
        closed = closedOut;
    }

    /// <summary>Curves of every layer in one traversal — keyed by layer
    /// name. Replaces N separate Curves() calls (one per layer) with one.</summary>
    public static Dictionary<string, List<Curve>> CurvesByLayer(ImportInstance cad)
    {
        var dict = new Dictionary<string, List<Curve>>(StringComparer.OrdinalIgnoreCase);
        Iterate(cad, (o, l) =>
        {
            if (string.IsNullOrEmpty(l)) return;
            // The entry is created before the type check, so a layer holding only non-curve
            // objects still appears with an empty list.
            if (!dict.TryGetValue(l, out var list)) dict[l] = list = new List<Curve>();
            if (o is Curve c) list.Add(c);
            else if (o is PolyLine pl) list.AddRange(Segments(pl));
        });
        return dict;
    }

    /// <summary>Every loose curve in the CAD, regardless of layer.</summary>
    public static List<Curve> AllCurves(ImportInstance cad)
    {
        var res = new List<Curve>();
        // No layer filter here, so objects with no graphics style are included too.
        Iterate(cad, (o, _) =>
        {
            if (o is Curve c) res.Add(c);
            else if (o is PolyLine pl) res.AddRange(Segments(pl));
        });
        return res;
    }

    /// <summary>
    /// Raw PolyLine objects on a layer, BEFORE exploding to segments.
    /// </summary>
    public static List<PolyLine> PolyLines(ImportInstance cad, string layer)
    {
        var res = new List<PolyLine>();
        Iterate(cad, (o, l) =>
        {
            if (o is PolyLine pl
                && string.Equals(l, layer, StringComparison.OrdinalIgnoreCase))
                res.Add(pl);
        });
        return res;
    }

    public static IEnumerable<Line> Segments(PolyLine pl)
    {
        var pts = pl.GetCoordinates();
        for (int i = 0; i < pts.Count - 1; i++)
        {
            // Near-zero segments are skipped before CreateBound, and any that still fail are
            // dropped silently.
            if (pts[i].DistanceTo(pts[i + 1]) < 1e-6) continue;
            Line? l = null;
            try { l = Line.CreateBound(pts[i], pts[i + 1]); } catch { }
            if (l is not null) yield return l;
        }
    }

    /// <summary>Type name, owner view name and linked-file state for a CAD
    /// instance.</summary>
    public static string DisplayName(ImportInstance c)
    {
        string? type = null;
        try { type = c.Document.GetElement(c.GetTypeId())?.Name; } catch { }
        // Falls back to the category name, then "CAD", when the type name is missing or blank.
        if (string.IsNullOrWhiteSpace(type)) type = c.Category?.Name ?? "CAD";
        View? owner = null;
        // A non-view-specific import has no owner view and is labelled "Unknown view".
        if (c.ViewSpecific) owner = c.Document.GetElement(c.OwnerViewId) as View;
        string where = owner?.Name ?? "Unknown view";
        return $"{type.Trim()} · {where}{(c.IsLinked ? " (linked)" : "")}";
    }

    // Reads the import's geometry (in its owner view when view-specific) and
    // hands every object with its layer name to the visitor.
    private static void Iterate(ImportInstance cad, Action<GeometryObject, string> visit)
    {
        var doc = cad.Document;
        var opts = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false };
        // A view-specific import has its geometry only in its owner view, so the options must name
        // that view.
        if (cad.ViewSpecific && doc.GetElement(cad.OwnerViewId) is View v) opts.View = v;
        var ge = cad.get_Geometry(opts);
        if (ge is null) return;
        // memoize the style-id → category lookup — big AutoCAD plans reuse
        // a few dozen styles across tens of thousands of objects
        var styleCache = new Dictionary<ElementId, string?>();
        Visit(doc, ge, visit, styleCache);
    }

    private static void Visit(Document doc, GeometryElement ge,
        Action<GeometryObject, string> visit,
        Dictionary<ElementId, string?> styleCache)
    {
        foreach (GeometryObject o in ge)
        {
            if (o is GeometryInstance gi)
            {
                // Nested blocks are walked recursively. Instance geometry comes back already
                // placed in model coordinates.
                var sym = gi.GetInstanceGeometry();
                if (sym is not null) Visit(doc, sym, visit, styleCache);
            }
            else
            {
                visit(o, LayerOf(doc, o, styleCache));
            }
        }
    }

    private static string? LayerOf(Document doc, GeometryObject o,
        Dictionary<ElementId, string?> styleCache)
    {
        var sid = o.GraphicsStyleId;
        if (sid is null || sid == ElementId.InvalidElementId) return null;
        if (styleCache.TryGetValue(sid, out var cached)) return cached;
        var name = (doc.GetElement(sid) as GraphicsStyle)?.GraphicsStyleCategory?.Name;
        styleCache[sid] = name;
        return name;
    }
}
