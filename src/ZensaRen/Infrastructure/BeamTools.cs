using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using B = global::Autodesk.Revit.DB.BuiltInCategory;
using Cv = global::Autodesk.Revit.DB.Curve;
using Doc = global::Autodesk.Revit.DB.Document;
using El = global::Autodesk.Revit.DB.Element;
using Fs = global::Autodesk.Revit.DB.FloorType;
using G = global::Autodesk.Revit.DB.Level;
using P = global::Autodesk.Revit.DB.XYZ;
using S = global::Autodesk.Revit.DB.FamilySymbol;
using T = global::Autodesk.Revit.DB.BuiltInParameter;

namespace ZensaRen.Infrastructure
{
    /// <summary>
    /// Structural framing placement: creates beam instances from endpoints or axis curves on a level,
    /// derives beam axes and sizes from closed outlines, and finds or creates sized beam types.
    /// </summary>
    public static class BeamTools
    {
        // A structural-framing family for the family picker, represented by one of its symbols.
        public class FamilyItem
        {
            public FamilySymbol Base;
            public override string ToString() => Base.FamilyName;
        }

        // A floor type that is not a foundation slab, with its thickness.
        public class FloorItem
        {
            public FloorType Type;
            public double Thickness;
            public override string ToString() => Type.Name;
        }

        // ONE row per family: group the symbols by Family.Id and take the first as representative.
        // Only the Structural Framing category is collected, so the picker offers beam families only.
        public static List<FamilyItem> Families(Doc doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(S)).OfCategory(B.OST_StructuralFraming).Cast<S>()
                .GroupBy(s => s.Family.Id).Select(g => new FamilyItem { Base = g.First() })
                .OrderBy(s => s.ToString()).ToList();
        }

        // Floors for the picker: everything that isn't a foundation slab, with a thickness above zero.
        public static List<FloorItem> SlabTypes(Doc doc)
            => new FilteredElementCollector(doc).OfClass(typeof(Fs)).Cast<Fs>()
                   .Where(t => !TypeTools.IsFoundationSlab(t))
                   .Select(t => new FloorItem { Type = t, Thickness = TypeTools.Thickness(t) })
                   .Where(s => s.Thickness > 0).OrderBy(s => s.ToString()).ToList();

        const double OneMm = 1.0 / 304.8; // 1 mm in internal feet

        // A member within 0.5° of the X or Y axis is made exactly axis-parallel; one within 0.5° of a
        // multiple of 45° is turned about its midpoint onto that direction, keeping its length.
        public static void Straighten(ref P a, ref P b)
        {
            double dx = System.Math.Abs(b.X - a.X), dy = System.Math.Abs(b.Y - a.Y);
            // 0.5° gives tan ≈ 0.00873, so a member with dx = 10 ft is made horizontal when dy ≤
            // 0.0873 ft. The test is on plan extents only, and Z is never touched.
            const double tht = 0.5 * System.Math.PI / 180; double tan = System.Math.Tan(tht);
            // Both ends take the mean Y, so the X extent stays the same and the plan length
            // shrinks slightly.
            if (dy <= dx * tan) { double y = (a.Y + b.Y) / 2; a = new P(a.X, y, a.Z); b = new P(b.X, y, b.Z); return; }
            if (dx <= dy * tan) { double x = (a.X + b.X) / 2; a = new P(x, a.Y, a.Z); b = new P(x, b.Y, b.Z); return; }
            double ang = System.Math.Atan2(b.Y - a.Y, b.X - a.X);
            // Axis-parallel cases have already returned, so in practice sq lands on an odd
            // multiple of 45°. Near ±π, Round gives ±4 quarters, which is the same direction.
            const double qua = 0.25 * System.Math.PI; double sq = System.Math.Round(ang / qua) * qua;
            // The 1e-12 floor leaves an exact diagonal untouched instead of rebuilding it with
            // rounding noise.
            if (System.Math.Abs(ang - sq) < tht && System.Math.Abs(ang - sq) > 1e-12)
            { P m = (a + b) / 2; double h = System.Math.Sqrt(dx * dx + dy * dy) / 2;
              P d = new P(System.Math.Cos(sq), System.Math.Sin(sq), 0);
              a = new P(m.X - d.X * h, m.Y - d.Y * h, a.Z); b = new P(m.X + d.X * h, m.Y + d.Y * h, b.Z); }
        }

        // Places a beam between the two points at the level's elevation; the reference level is bound
        // first, then the start and end offsets are set to the given offset.
        public static FamilyInstance Place(Doc doc, P a, P b, S sym, G lvl, bool straighten = true, double offset = 0)
        {
            if (straighten) Straighten(ref a, ref b);
            var l = Line.CreateBound(Loops.At(a, lvl.Elevation), Loops.At(b, lvl.Elevation));
            return SetLevelAndOffset(doc.Create.NewFamilyInstance(l, sym, lvl, StructuralType.Beam), lvl, offset);
        }

        static FamilyInstance SetLevelAndOffset(FamilyInstance f, G lv, double off = 0)
        {
            var l = f.get_Parameter(T.INSTANCE_REFERENCE_LEVEL_PARAM);
            // The level is only written when it differs. Families without a writable reference
            // level are left as placed.
            if (l != null && !l.IsReadOnly && l.AsElementId() != lv.Id) l.Set(lv.Id);
            foreach (var p in new[] { T.STRUCTURAL_BEAM_END0_ELEVATION, T.STRUCTURAL_BEAM_END1_ELEVATION })
            {
                var j = f.get_Parameter(p);
                // The offset is in internal feet. Both ends get the same value, so a beam that
                // starts level stays level.
                if (j != null && !j.IsReadOnly) j.Set(off);
            }
            return f;
        }

        // A line goes through the endpoint overload; any other curve is moved down to the level and
        // placed as it is.
        public static FamilyInstance Place(Doc doc, Cv axis, S sym, G lvl, bool straighten = true, double offset = 0)
        {
            if (axis is Line) return Place(doc, axis.GetEndPoint(0), axis.GetEndPoint(1), sym, lvl, straighten, offset);
            // Only the start point's Z is used. A sloped curve keeps its rise relative to the
            // level, and Straighten is never applied to non-line curves.
            var grounded = axis.CreateTransformed(Transform.CreateTranslation(new P(0, 0, lvl.Elevation - axis.GetEndPoint(0).Z)));
            var instance = doc.Create.NewFamilyInstance(grounded, sym, lvl, StructuralType.Beam);
            // This is the same level binding and end offsets as SetLevelAndOffset.
            var levelParam = instance.get_Parameter(T.INSTANCE_REFERENCE_LEVEL_PARAM);
            if (levelParam != null && !levelParam.IsReadOnly && levelParam.AsElementId() != lvl.Id) levelParam.Set(lvl.Id);
            foreach (var paramId in new[] { BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION, BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION })
            {
                var offsetParam = instance.get_Parameter(paramId);
                if (offsetParam != null && !offsetParam.IsReadOnly) offsetParam.Set(offset);
            }
            return instance;
        }

        // ── Closed outlines entered as curves, no picking: map the loops, place the recognisable ones ──
        public static List<System.Tuple<Cv, double>> Axes(List<Cv> curves, out int ignored)
            => Axes(curves, null, out ignored);

        // `closed` = loops the caller already mapped; they are put ahead of the loops built from `curves`.
        public static List<System.Tuple<Cv, double>> Axes(List<Cv> curves, List<List<Cv>> closed, out int ignored, bool straighten = false)
        {
            // Caller-mapped loops come first, so they win the 5 mm midpoint de-duplication against
            // loops rebuilt from `curves`. A null `closed` adds nothing.
            var loops = Loops.Build(curves, out ignored); loops.InsertRange(0, closed ?? new List<List<Cv>>());
            if (TestHooks.Active) TestHooks.Log(Localization.UiStrings.FO(), Localization.UiStrings.Fo() + (closed?.Count ?? 0) + Localization.UiStrings.FP() + curves.Count + Localization.UiStrings.Fp() + loops.Count + Localization.UiStrings.FQ() + ignored);
            var result = new List<System.Tuple<Cv, double>>(); // (axis, size rounded to whole millimetres)
            foreach (var loop in loops)
            {
                P centre;
                double width, depth, along;
                // Each loop is tried as a rectangle first, then as a long shape, then as a curved
                // outline. Every non-rectangle branch ends in `continue`.
                if (!Loops.TryRectangle(loop, out centre, out width, out depth, out along))
                {
                    Arc curved; double curvedDepth;
                    P start, end; double longWidth;
                    if (Loops.TryLongShape(loop, out start, out end, out longWidth)
                        && start.DistanceTo(end) >= 10.0 / 304.8)
                    {
                        var mid = (start + end) / 2;
                        // Evaluate(0.5, true) is the normalised midpoint. A second outline whose
                        // mid lies within 5 mm of a listed axis is dropped silently.
                        if (!result.Any(r => r.Item1.Evaluate(0.5, true).DistanceTo(mid) < 5.0 / 304.8))
                            result.Add(System.Tuple.Create<Cv, double>(Line.CreateBound(start, end), System.Math.Round(longWidth / OneMm) * OneMm));
                    }
                    else if (Loops.TryCurvedBeam(loop, out curved, out curvedDepth, straighten))
                    {
                        var arcMid = curved.Evaluate(0.5, true);
                        if (!result.Any(r => r.Item1.Evaluate(0.5, true).DistanceTo(arcMid) < 5.0 / 304.8))
                            result.Add(System.Tuple.Create<Cv, double>((Cv)curved, System.Math.Round(curvedDepth / OneMm) * OneMm));
                    }
                    else
                    {
                        if (TestHooks.Active) TestHooks.Log(Localization.UiStrings.FO(), Localization.UiStrings.Fq() + string.Join(Localization.UiStrings.Ej(), loop.Select(c => c.GetType().Name + (c.IsBound ? Fmt(c.GetEndPoint(0)) + Localization.UiStrings.pd() + Fmt(c.GetEndPoint(1)) : Localization.UiStrings.Cb()))));
                        // This counts curves, not loops, so `ignored` stays in the same unit as
                        // the count from Loops.Build.
                        ignored += loop.Count;
                    }
                    continue;
                }
                if (width < 10.0 / 304.8) continue; // narrower than 10 mm: not a member
                // Here `width` is the extent along `along` and becomes the axis length, while
                // `depth` becomes the size.
                var dv = new P(System.Math.Cos(along), System.Math.Sin(along), 0);
                // For example, centre (0,0), along = 0 and width 4000 mm give an axis from x =
                // −2000 mm to x = +2000 mm.
                var mc = centre - dv * (width / 2);
                var mj = centre + dv * (width / 2);
                if (result.Any(r => r.Item1.Evaluate(0.5, true).DistanceTo(centre) < 5.0 / 304.8)) // same member already listed (within 5 mm)
                { if (TestHooks.Active) TestHooks.Log(Localization.UiStrings.FO(), Localization.UiStrings.FR() + Fmt(centre) + Localization.UiStrings.Fr() + System.Math.Round(width / OneMm) + Localization.UiStrings.FS() + System.Math.Round(depth / OneMm)); }
                else result.Add(System.Tuple.Create<Cv, double>(Line.CreateBound(mc, mj), System.Math.Round(depth / OneMm) * OneMm));
            }
            return result;
        }

        /// <summary>
        /// Internal feet become metres for the log, e.g. 10 ft → 3.048.
        /// </summary>
        static string Fmt(P p) => string.Format(CultureInfo.InvariantCulture, Localization.UiStrings.Fs(), p.X * 0.3048, p.Y * 0.3048);

        static bool IsWritableDouble(El e, string name)
        {
            var par = e.LookupParameter(name);
            return par != null && !par.IsReadOnly && par.StorageType == StorageType.Double;
        }
        static bool MatchesDouble(El e, string name, double mm)
        {
            var par = e.LookupParameter(name);
            // The comparison is in internal feet with a 0.5 mm tolerance, so sizes rounded to
            // whole millimetres match only the same millimetre.
            return par != null && par.StorageType == StorageType.Double && System.Math.Abs(par.AsDouble() - mm) < 0.5 / 304.8;
        }
        static void SetDouble(El e, string name, double mm)
        {
            // A null name, from a family without that size parameter, makes this a no-op.
            var par = name == null ? null : e.LookupParameter(name);
            if (par != null && !par.IsReadOnly && par.StorageType == StorageType.Double) par.Set(mm);
        }

        /// <summary>
        /// Array order is priority. The first name that is a writable double on the base type is
        /// used.
        /// </summary>
        static readonly string[] WidthParams = { Localization.UiStrings.FT(), Localization.UiStrings.Ft(), Localization.UiStrings.FU(), Localization.UiStrings.Fu(), Localization.UiStrings.FV() };
        static readonly string[] DepthParams = { Localization.UiStrings.Fv(), Localization.UiStrings.FW(), Localization.UiStrings.Fw(), Localization.UiStrings.FX(), Localization.UiStrings.Fx() };

        // Finds or creates a type of the base family per width × depth: a type already named for these
        // dimensions is reused, otherwise (when allowed) any type of the family with matching dimensions,
        // otherwise the base type is duplicated under that name and its size parameters are set.
        public class TypeMaker
        {
            readonly S proto;
            readonly string cat;
            readonly bool reusePart;
            readonly List<S> seen;
            readonly Dictionary<string, S> cache = new Dictionary<string, S>();
            public TypeMaker(Doc doc, S baseSym, string prefix, bool reuseByDims)
            { proto = baseSym; cat = prefix; reusePart = reuseByDims;
              // Either lookup may be null. Then HasSizeParams is false and every size maps to the
              // base type.
              ParamB = WidthParams.FirstOrDefault(p => IsWritableDouble(proto, p)); // width
              ParamH = DepthParams.FirstOrDefault(p => IsWritableDouble(proto, p)); // depth
              // This snapshot is taken once. Types duplicated later are appended in Get so later
              // calls find them by name.
              seen = new FilteredElementCollector(doc).OfClass(typeof(S)).Cast<S>().Where(s => s.Family.Id == proto.Family.Id).ToList(); }
            public string ParamB { get; }
            public string ParamH { get; }
            public bool HasSizeParams => ParamB != null && ParamH != null;
            public int NewTypes { get; private set; }
            public S Get(double width, double depth)
            {
                var key = TypeTools.Mm(width) + Localization.UiStrings.qn() + TypeTools.Mm(depth);
                if (cache.TryGetValue(key, out var s)) return s;
                // Without both size parameters, no types are created and the requested size is not
                // applied.
                if (!HasSizeParams) { TypeTools.Activate(proto); return cache[key] = proto; }
                var name = cat + Localization.UiStrings.hi() + key + Localization.UiStrings.hJ();
                // A name match is trusted without checking its dimensions.
                s = seen.FirstOrDefault(t => t.Name == name);
                // With reuseByDims, any type of the family with matching width and depth is
                // reused, whatever its name.
                if (s == null && reusePart) s = seen.FirstOrDefault(t => MatchesDouble(t, ParamB, width) && MatchesDouble(t, ParamH, depth));
                if (s == null)
                { s = (S)proto.Duplicate(name); seen.Add(s); ++NewTypes; SetDouble(s, ParamB, width); SetDouble(s, ParamH, depth); }
                TypeTools.Activate(s);
                // The cache is keyed by the millimetre text, so sizes that format alike share one
                // type.
                return cache[key] = s;
            }
        }
    }
}
