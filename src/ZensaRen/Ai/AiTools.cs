/*
 * Exposes Revit operations to an assistant: Definitions builds the schema list the assistant sees,
 * and Run sends a tool name and its parsed argument map to the matching method, which returns a
 * dictionary or list result or a one-key error dictionary. Read tools query the active document
 * and selection. The methods that create, move, delete or retype elements or set parameters ask
 * through Confirm first, wrap their edits in InTransaction, and convert metre arguments to Revit's
 * feet. RunBatch runs several of these inside one TransactionGroup, setting the shared
 * batchApproved flag so inner steps skip their own prompts, and rolls every step back when one
 * returns an error. Exports write text files and workbooks to a Desktop folder and view images to
 * a temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Infrastructure;
using Licensing;
using UiStrings = global::Localization.UiStrings;

namespace ZensaRen.Ai
{
    /// <summary>Tool store exposed to the assistant. Simple, direct Revit API calls.</summary>
    public static partial class AiTools
    {
        /// <summary>
        /// Run checks names against this list before dispatch, so any name here fails with an error
        /// when allowChanges is false, including when it is reached as a batch step. Names absent
        /// from this list pass that gate whatever allowChanges is.
        /// </summary>
        public static readonly string[] WriteTools =
            { UiStrings.OP(), UiStrings.ON(), UiStrings.OR(), "filter_graphics", UiStrings.Oi(), UiStrings.OM(), UiStrings.OL(), UiStrings.nF(), "assign_parameters", UiStrings.OE(), UiStrings.Of(), "create_view_schedule", UiStrings.ng() };

        /// <summary>
        /// Read only by Confirm: while this is false, ForceConfirm is false and no batch is
        /// approved, a confirmation without the always flag returns true with no prompt.
        /// </summary>
        public static bool AskBeforeChanges = false; // prompts for each change unless off
        /// <summary>
        /// ThreadStatic gives each thread its own copy, starting false, so setting it forces
        /// prompts only for Confirm calls made on that same thread.
        /// </summary>
        [ThreadStatic] public static bool ForceConfirm;

        // ---- Unit conversions (Revit's internal unit is the foot) ----
        private const double FeetPerMeter = 3.280839895013123;
        /// <summary>
        /// The volume and area factors turn Revit's cubic and square feet into metric units in
        /// QuantityTakeoff, e.g. 100 ft³ × 0.0283168466 ≈ 2.832 m³. FeetPerMeter goes the other
        /// way: metres in from the assistant, feet out to the API.
        /// </summary>
        private const double CubicMetersPerCubicFoot = 0.0283168466;
        private const double SquareMetersPerSquareFoot = 0.09290304;

        /// <summary>Feature names that may be run inside a batch.</summary>
        private static readonly string[] BatchTools =
            { UiStrings.nF(), UiStrings.OE(), UiStrings.Of(), UiStrings.Oi(), UiStrings.OL(), UiStrings.OM(), UiStrings.ON(), UiStrings.OP(), UiStrings.OR() };
        /// <summary>Set while a batch the user already approved runs, so its steps don't ask again.</summary>
        private static bool batchApproved;
        /// <summary>Categories counted by the quantity takeoff when none are given.</summary>
        private static readonly BuiltInCategory[] TakeoffCategories =
        {
            BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Stairs,
        };

        /// <summary>Select every element of a category, in the active view unless asked for the whole model.</summary>
        private static object SelectCategory(UIDocument uidoc, Dictionary<string, object> args)
        {
            Document doc = uidoc.Document;
            Category cat = FindCategory(doc, MiniJson.Str(args, UiStrings.NL()));
            if (cat == null) return Error(UiStrings.Nl());
            // The active view is searched unless the key is present and false, so a missing key
            // means the view only. ListElements reads the same key the other way round and
            // defaults to the whole model.
            List<ElementId> ids = (args.ContainsKey(UiStrings.NM()) && !MiniJson.Bool(args, UiStrings.NM())
                    ? new FilteredElementCollector(doc)
                    : new FilteredElementCollector(doc, doc.ActiveView.Id))
                .OfCategoryId(cat.Id).WhereElementIsNotElementType().ToElementIds().ToList();
            // Replaces the current selection instead of adding to it, so an empty list clears the
            // selection.
            uidoc.Selection.SetElementIds(ids);
            // Zooming is best effort: it is skipped for an empty list, and a ShowElements failure
            // is swallowed so the selection result is still returned.
            if (MiniJson.Bool(args, UiStrings.Nm()) && ids.Count > 0)
                try { uidoc.ShowElements(ids); } catch { }
            // Reports the matched category's own name, which can differ from the text asked for
            // when FindCategory fell back to a partial match.
            return new Dictionary<string, object>
            {
                [UiStrings.NL()] = cat.Name, [UiStrings.NN()] = ids.Count, [UiStrings.gH()] = doc.ActiveView.Name,
            };
        }

        // ---- Tool schema helpers ----
        private static Dictionary<string, object> Prop(string type, string description = null)
        {
            // The description key is left out entirely when none is given, rather than stored with
            // a null value.
            var prop = new Dictionary<string, object> { [UiStrings.kJ()] = type };
            if (description != null) prop[UiStrings.Nn()] = description;
            return prop;
        }

        private static Dictionary<string, object> IdArrayProp()
        {
            // Schema for an array of element ids. The same argument key is read back by
            // ElementIdsFrom and GetParameters.
            return new Dictionary<string, object>
            {
                [UiStrings.kJ()] = UiStrings.NO(),
                [UiStrings.No()] = new Dictionary<string, object> { [UiStrings.kJ()] = UiStrings.NP() },
                [UiStrings.Nn()] = UiStrings.Np(),
            };
        }

        private static Dictionary<string, object> Tool(string name, string description, Dictionary<string, object> properties = null)
        {
            // One schema entry: name, description and an object-typed parameter block whose
            // properties default to an empty map, so every tool has a parameter block even when it
            // takes no arguments. No list of required properties is produced.
            return new Dictionary<string, object>
            {
                [UiStrings.Ik()] = name,
                [UiStrings.Nn()] = description,
                [UiStrings.NQ()] = new Dictionary<string, object>
                {
                    [UiStrings.kJ()] = UiStrings.Nq(),
                    [UiStrings.NR()] = properties ?? new Dictionary<string, object>(),
                },
            };
        }

        public static List<object> Definitions()
        {
            // Built-in tools come first and feature tools after them, in the order each list
            // declares.
            return BuiltInTools().Concat(FeatureTools()).ToList();
        }

        private static List<object> BuiltInTools()
        {
            // Each name here needs a branch in Run or RunFeature; a name with no branch reaches
            // RunFeature's unknown-name error.
            return new List<object>
            {
                Tool(UiStrings.Nr(), UiStrings.NS()),
                Tool(UiStrings.Ns(), UiStrings.NT()),
                Tool(UiStrings.Nt(), UiStrings.NU()),
                Tool(UiStrings.Nu(), UiStrings.NV(), new Dictionary<string, object>
                {
                    [UiStrings.NL()] = Prop(UiStrings.Nv()),
                    [UiStrings.NM()] = Prop(UiStrings.NW()),
                    [UiStrings.Nw()] = Prop(UiStrings.NP(), UiStrings.NX()),
                }),
                Tool(UiStrings.Nx(), UiStrings.NY()),
                Tool(UiStrings.Ny(), UiStrings.NZ(), new Dictionary<string, object>
                {
                    [UiStrings.gw()] = IdArrayProp(),
                    [UiStrings.Nz()] = new Dictionary<string, object> { [UiStrings.kJ()] = UiStrings.NO(), [UiStrings.No()] = Prop(UiStrings.Nv()) },
                }),
                Tool(UiStrings.nA(), UiStrings.na(), new Dictionary<string, object>
                {
                    [UiStrings.NL()] = Prop(UiStrings.Nv()),
                    [UiStrings.NM()] = Prop(UiStrings.NW()),
                    [UiStrings.Nm()] = Prop(UiStrings.NW()),
                }),
                Tool(UiStrings.nB(), UiStrings.nb(), new Dictionary<string, object>
                {
                    [UiStrings.gw()] = IdArrayProp(),
                    [UiStrings.Nm()] = Prop(UiStrings.NW()),
                }),
                Tool(UiStrings.nC(), UiStrings.nc(), new Dictionary<string, object>
                {
                    [UiStrings.gw()] = IdArrayProp(),
                    [UiStrings.nD()] = Prop(UiStrings.NW()),
                }),
                Tool(UiStrings.nd(), UiStrings.nE(), new Dictionary<string, object>
                {
                    [UiStrings.gw()] = IdArrayProp(),
                    [UiStrings.IF()] = Prop(UiStrings.NP()),
                    [UiStrings.ne()] = Prop(UiStrings.NP()),
                    [UiStrings.FT()] = Prop(UiStrings.NP()),
                    [UiStrings.nD()] = Prop(UiStrings.NW()),
                }),
                Tool(UiStrings.nF(), UiStrings.nf(), new Dictionary<string, object>
                {
                    [UiStrings.gw()] = IdArrayProp(),
                    [UiStrings.nG()] = Prop(UiStrings.Nv()),
                    [UiStrings.GL()] = Prop(UiStrings.Nv()),
                }),
                Tool(UiStrings.ng(), UiStrings.nH(), new Dictionary<string, object>
                {
                    [UiStrings.nh()] = Prop(UiStrings.Nv()),
                    [UiStrings.nI()] = Prop(UiStrings.Nv()),
                }),
            };
        }

        public static object Run(UIApplication uiApp, string name, Dictionary<string, object> args, bool allowChanges)
        {
            UIDocument uidoc = uiApp.ActiveUIDocument;
            // Without an open document no tool runs, read tools included.
            if (uidoc == null) return Error(UiStrings.ni());
            // The change gate is checked before args are touched. A batch step passes through here
            // again with the batch's own allowChanges.
            if (WriteTools.Contains(name) && !allowChanges) return Error(UiStrings.nJ());
            // A null argument map becomes an empty one, so handlers can read keys without null
            // checks.
            args = args ?? new Dictionary<string, object>();
            // Any exception from a handler, including one InTransaction rethrows after rolling
            // back, becomes an error result here instead of leaving Run.
            try
            {
                // Names are compared in this order and the first match wins; anything not handled
                // here goes on to RunFeature.
                if (name == UiStrings.Nr()) return ProjectInfo(uidoc);
                if (name == UiStrings.Ns()) return Warnings(uidoc.Document);
                if (name == UiStrings.Nt()) return CategoryCounts(uidoc.Document);
                if (name == UiStrings.Nu()) return ListElements(uidoc.Document, args);
                if (name == UiStrings.Nx()) return SelectionInfo(uidoc);
                if (name == UiStrings.Ny()) return GetParameters(uidoc.Document, args);
                if (name == UiStrings.nB()) return SelectElements(uidoc, args);
                if (name == UiStrings.nA()) return SelectCategory(uidoc, args);
                if (name == UiStrings.nC()) return Isolate(uidoc.Document, args);
                if (name == UiStrings.nd()) return OverrideColor(uidoc.Document, args);
                if (name == UiStrings.nF()) return SetParameters(uidoc.Document, args);
                if (name == UiStrings.ng()) return WriteFile(args);
                return RunFeature(uiApp, name, args, allowChanges);
            }
            catch (Exception ex)
            {
                // Messages are cut to 500 characters, e.g. a 740-character message keeps its first
                // 500.
                return Error(ex.Message.Length > 500 ? ex.Message.Substring(0, 500) : ex.Message);
            }
        }

        private static Dictionary<string, object> Error(string message)
        {
            // An error result is a dictionary with this single key. RunBatch treats a step as
            // failed when its result has that key.
            return new Dictionary<string, object> { [UiStrings.gx()] = message };
        }

        internal static long ToInt64Id(ElementId id)
        {
            // Ids are exchanged as 64-bit numbers taken from ElementId.Value.
            return id.Value;
        }

        private static ElementId ToElementId(object raw)
        {
            // Going through double accepts JSON numbers and numeric strings. Convert.ToInt64 then
            // rounds to the nearest integer with halves to even, so 12.7 gives 13 and 12.5 gives
            // 12. Non-numeric input throws, and callers catch that.
            return new ElementId(Convert.ToInt64(Convert.ToDouble(raw, CultureInfo.InvariantCulture)));
        }

        /// <summary>The ids passed by the assistant that name existing elements.</summary>
        private static List<ElementId> ElementIdsFrom(Document doc, Dictionary<string, object> args)
        {
            var ids = new List<ElementId>();
            // Ids that fail to parse or name no element are dropped without a trace. Order and
            // duplicates of the rest are kept, so callers see only the count that survived.
            foreach (object raw in MiniJson.List(args, UiStrings.gw()) ?? new List<object>())
            {
                try
                {
                    ElementId id = ToElementId(raw);
                    if (doc.GetElement(id) != null) ids.Add(id);
                }
                catch { }
            }
            return ids;
        }

        private static string NameOf(Element e)
        {
            // A Name getter that throws yields the fallback string instead of failing a whole
            // listing.
            try { return e.Name; } catch { return UiStrings.Cb(); }
        }

        private static object ParameterValue(Document doc, Parameter p)
        {
            try
            {
                // No parameter or no value gives null, and any exception below is swallowed to
                // null as well.
                if (p == null || !p.HasValue) return null;
                // Text parameters return their raw string; other storage types prefer the display
                // string, which carries project units and formatting.
                if (p.StorageType == StorageType.String) return p.AsString();
                string shown = p.AsValueString();
                if (shown != null) return shown;
                // Without a display string the raw value is used: integers as int, doubles in
                // Revit's internal units, and element ids as the target's name or, when the target
                // is missing, the bare number.
                switch (p.StorageType)
                {
                    case StorageType.Integer: return p.AsInteger();
                    case StorageType.Double: return p.AsDouble();
                    case StorageType.ElementId:
                        Element target = doc.GetElement(p.AsElementId());
                        return target != null ? NameOf(target) : (object)ToInt64Id(p.AsElementId());
                }
            }
            catch { }
            return null;
        }

        private static Dictionary<string, object> Describe(Document doc, Element e)
        {
            // Id and name are always present. Category, type, family and level are each read in
            // their own try, so one failing lookup leaves its key out and the others in place.
            var info = new Dictionary<string, object> { [UiStrings.IL()] = ToInt64Id(e.Id), [UiStrings.Ik()] = NameOf(e) };
            try { info[UiStrings.NL()] = e.Category?.Name; } catch { }
            try
            {
                // Type and family come from the element's type element; the family key is added
                // only when its name is non-empty.
                if (doc.GetElement(e.GetTypeId()) is ElementType type)
                {
                    info[UiStrings.kJ()] = NameOf(type);
                    if (!string.IsNullOrEmpty(type.FamilyName)) info[UiStrings.nj()] = type.FamilyName;
                }
            }
            catch { }
            try
            {
                // Only an element whose LevelId names a Level gets a level entry.
                if (doc.GetElement(e.LevelId) is Level level) info[UiStrings.nK()] = level.Name;
            }
            catch { }
            return info;
        }

        /// <summary>Turn a category name into the Revit category: an exact match first, else the first partial match.</summary>
        static Category FindCategory(Document doc, string name)
        {
            // The query is trimmed and lowercased. With an empty query the partial test is
            // skipped, so only a category whose lowercased name equals it can match.
            string q = (name ?? UiStrings.Cb()).Trim().ToLowerInvariant();
            Category best = null;
            foreach (Category c in doc.Settings.Categories)
            {
                // Categories whose name cannot be read are skipped.
                string n; try { n = c.Name.ToLowerInvariant(); } catch { continue; }
                if (n == q) return c;
                // The partial test works both ways: the query "wall" matches "walls", and a query
                // longer than a category name matches when it contains that name. Only the first
                // partial hit in enumeration order is kept, and a later exact match still wins.
                if (best == null && q.Length > 0 && (n.Contains(q) || q.Contains(n))) best = c;
            }
            return best;
        }

        private static Parameter FindParameter(Element e, string name)
        {
            // A null element or empty name returns null, which lets callers pass a missing type
            // element straight in.
            if (e == null || string.IsNullOrEmpty(name)) return null;
            // LookupParameter is tried first; the loop then retries ignoring case, returning the
            // first parameter whose definition name matches and skipping any whose definition
            // throws.
            Parameter p = e.LookupParameter(name);
            if (p != null) return p;
            foreach (Parameter candidate in e.Parameters)
            {
                try
                {
                    if (string.Equals(candidate.Definition.Name, name, StringComparison.OrdinalIgnoreCase)) return candidate;
                }
                catch { }
            }
            return null;
        }

        private static T InTransaction<T>(Document doc, string name, Func<T> action)
        {
            // The transaction name is a fixed prefix plus the given name, so every undo entry made
            // here shares that prefix.
            using (var t = new Transaction(doc, UiStrings.nk() + name))
            {
                t.Start();
                try
                {
                    // The action runs inside the open transaction, and its result is returned only
                    // after Commit succeeds.
                    T result = action();
                    t.Commit();
                    return result;
                }
                catch
                {
                    // On any exception the transaction is rolled back if it is still open, then
                    // the exception is rethrown for Run to turn into an error result.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    throw;
                }
            }
        }

        private static object ProjectInfo(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            View view = doc.ActiveView;
            // Levels are sorted by elevation; each carries elevation in feet to 4 places and in
            // metres to 3, e.g. 10 ft gives 3.048 m.
            List<object> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(lv => lv.Elevation)
                .Select(lv => (object)new Dictionary<string, object>
                {
                    [UiStrings.Ik()] = lv.Name,
                    [UiStrings.aCA()] = Math.Round(lv.Elevation, 4),
                    [UiStrings.OF()] = Math.Round(lv.Elevation * 0.3048, 3),
                }).ToList();
            // The selection count comes from the UI document at call time, not from the model.
            return new Dictionary<string, object>
            {
                [UiStrings.kY()] = doc.Title,
                [UiStrings.Lf()] = doc.PathName,
                [UiStrings.nL()] = doc.IsWorkshared,
                [UiStrings.nl()] = new Dictionary<string, object>
                {
                    [UiStrings.IL()] = ToInt64Id(view.Id), [UiStrings.Ik()] = view.Name, [UiStrings.kJ()] = view.ViewType.ToString(),
                },
                [UiStrings.G()] = levels,
                [UiStrings.nM()] = uidoc.Selection.GetElementIds().Count,
                [UiStrings.nm()] = doc.Application.VersionNumber,
            };
        }

        /// <summary>The model's warnings grouped by text, most frequent first.</summary>
        private static object Warnings(Document doc)
        {
            // Warnings are grouped by their exact description text, and the first warning of a
            // group fixes the group's severity string.
            var groups = new Dictionary<string, Dictionary<string, object>>();
            foreach (FailureMessage fm in doc.GetWarnings())
            {
                try
                {
                    string text = fm.GetDescriptionText();
                    Dictionary<string, object> group;
                    if (!groups.TryGetValue(text, out group))
                    {
                        group = new Dictionary<string, object> { [UiStrings.Nn()] = text };
                        group[UiStrings.nN()] = fm.GetSeverity().ToString();
                        group[UiStrings.gn()] = 0;
                        group[UiStrings.gw()] = new List<object>();
                        groups[text] = group;
                    }
                    group[UiStrings.gn()] = (int)group[UiStrings.gn()] + 1;
                    // Each warning adds its failing element ids to its group until that list holds
                    // 300; ids past that are dropped, but the warning is still counted.
                    var ids = (List<object>)group[UiStrings.gw()];
                    foreach (ElementId id in fm.GetFailingElements())
                        if (ids.Count < 300) ids.Add(ToInt64Id(id));
                }
                catch { }
            }
            // Groups are ordered by count, highest first. The total is the sum of group counts, so
            // a warning that threw while being read is not counted.
            List<object> list = groups.Values.OrderByDescending(g => (int)g[UiStrings.gn()]).Cast<object>().ToList();
            return new Dictionary<string, object>
            {
                [UiStrings.nn()] = groups.Values.Sum(g => (int)g[UiStrings.gn()]),
                [UiStrings.nO()] = list,
            };
        }

        /// <summary>Number of model elements per category, largest first.</summary>
        private static object CategoryCounts(Document doc)
        {
            // Only non-type elements in model categories are counted, keyed by category name; an
            // element whose category throws is skipped.
            var counts = new Dictionary<string, int>();
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                try
                {
                    Category cat = e.Category;
                    if (cat != null && cat.CategoryType == CategoryType.Model)
                    {
                        int n;
                        counts[cat.Name] = counts.TryGetValue(cat.Name, out n) ? n + 1 : 1;
                    }
                }
                catch { }
            }
            // Returned as a plain list of category and count pairs, largest count first.
            return counts.OrderByDescending(kv => kv.Value)
                .Select(kv => (object)new Dictionary<string, object> { [UiStrings.NL()] = kv.Key, [UiStrings.gn()] = kv.Value })
                .ToList();
        }

        private static object ListElements(Document doc, Dictionary<string, object> args)
        {
            Category cat = FindCategory(doc, MiniJson.Str(args, UiStrings.NL()));
            if (cat == null) return Error(UiStrings.Nl());
            // Here the whole model is searched unless the flag is true, the reverse default of
            // SelectCategory.
            IList<Element> elements = (MiniJson.Bool(args, UiStrings.NM())
                    ? new FilteredElementCollector(doc, doc.ActiveView.Id)
                    : new FilteredElementCollector(doc))
                .OfCategoryId(cat.Id).WhereElementIsNotElementType().ToElements();
            // The limit defaults to 200. The total count is reported in full while only the first
            // limit elements are described, e.g. 350 walls with no limit give a total of 350 and
            // 200 returned.
            int limit = (int)MiniJson.Num(args, UiStrings.Nw()).GetValueOrDefault(200d);
            return new Dictionary<string, object>
            {
                [UiStrings.NL()] = cat.Name,
                [UiStrings.no()] = elements.Count,
                [UiStrings.nP()] = Math.Min(limit, elements.Count),
                [UiStrings.np()] = elements.Take(limit).Select(e => (object)Describe(doc, e)).ToList(),
            };
        }

        private static object SelectionInfo(UIDocument uidoc)
        {
            // At most 300 selected elements are described, while the count reports the whole
            // selection.
            List<ElementId> ids = uidoc.Selection.GetElementIds().ToList();
            return new Dictionary<string, object>
            {
                [UiStrings.gn()] = ids.Count,
                [UiStrings.np()] = ids.Take(300).Select(id => (object)Describe(uidoc.Document, uidoc.Document.GetElement(id))).ToList(),
            };
        }

        /// <summary>Read the named parameters of each element (from the instance, else its type), or all of them.</summary>
        private static object GetParameters(Document doc, Dictionary<string, object> args)
        {
            // Requested names are turned into strings and empty ones dropped; no names at all
            // means every parameter is read.
            List<string> names = (MiniJson.List(args, UiStrings.Nz()) ?? new List<object>())
                .Select(o => Convert.ToString(o)).Where(s => !string.IsNullOrEmpty(s)).ToList();
            var result = new List<object>();
            // At most the first 500 ids are read. An id that fails to parse or names nothing
            // yields an entry echoing the raw value with an error.
            foreach (object raw in (MiniJson.List(args, UiStrings.gw()) ?? new List<object>()).Take(500))
            {
                Element e = null;
                try { e = doc.GetElement(ToElementId(raw)); } catch { }
                if (e == null)
                {
                    result.Add(new Dictionary<string, object> { [UiStrings.IL()] = raw, [UiStrings.gx()] = UiStrings.li() });
                    continue;
                }
                var entry = new Dictionary<string, object> { [UiStrings.IL()] = ToInt64Id(e.Id) };
                // The type element may be null; FindParameter then returns null for it, so the
                // lookup falls through to the not-found marker.
                Element type = doc.GetElement(e.GetTypeId());
                if (names.Count > 0)
                {
                    foreach (string name in names)
                    {
                        // An instance parameter wins over a type parameter with the same name.
                        Parameter p = FindParameter(e, name) ?? FindParameter(type, name);
                        entry[name] = p != null ? ParameterValue(doc, p) : UiStrings.nQ();
                    }
                }
                else
                {
                    // With no names, instance and type values go into separate maps; a repeated
                    // definition name keeps the last value read.
                    var instanceValues = new Dictionary<string, object>();
                    foreach (Parameter p in e.Parameters)
                        try { instanceValues[p.Definition.Name] = ParameterValue(doc, p); } catch { }
                    entry[UiStrings.nq()] = instanceValues;
                    if (type != null)
                    {
                        var typeValues = new Dictionary<string, object>();
                        foreach (Parameter p in type.Parameters)
                            try { typeValues[p.Definition.Name] = ParameterValue(doc, p); } catch { }
                        entry[UiStrings.nR()] = NameOf(type);
                        entry[UiStrings.nr()] = typeValues;
                    }
                }
                result.Add(entry);
            }
            return result;
        }

        private static object SelectElements(UIDocument uidoc, Dictionary<string, object> args)
        {
            // Unknown ids are already dropped, so the count is of elements actually selected.
            List<ElementId> ids = ElementIdsFrom(uidoc.Document, args);
            uidoc.Selection.SetElementIds(ids);
            if (MiniJson.Bool(args, UiStrings.Nm()) && ids.Count > 0)
                try { uidoc.ShowElements(ids); } catch { }
            return new Dictionary<string, object> { [UiStrings.NN()] = ids.Count };
        }

        /// <summary>Temporarily isolate elements in the active view, or clear the temporary hide/isolate.</summary>
        private static object Isolate(Document doc, Dictionary<string, object> args)
        {
            // Both branches act on the view active at call time and run inside a transaction.
            View view = doc.ActiveView;
            // With the reset flag set the ids are ignored and any temporary hide/isolate in the
            // view is cleared.
            if (MiniJson.Bool(args, UiStrings.nD()))
            {
                InTransaction(doc, UiStrings.nS(), () => { view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate); return 0; });
                // The reset result reports success and the flag, with no element count.
                return new Dictionary<string, object> { [UiStrings.ns()] = true, [UiStrings.nD()] = true };
            }
            List<ElementId> ids = ElementIdsFrom(doc, args);
            // The isolated set is only the ids that name existing elements, and the count reported
            // matches it.
            InTransaction(doc, UiStrings.nT(), () => { view.IsolateElementsTemporary(ids); return 0; });
            return new Dictionary<string, object> { [UiStrings.nt()] = ids.Count, [UiStrings.gH()] = view.Name };
        }

        /// <summary>Override surface/cut fills and lines of elements in the active view with a solid colour, or reset them.</summary>
        private static object OverrideColor(Document doc, Dictionary<string, object> args)
        {
            View view = doc.ActiveView;
            List<ElementId> ids = ElementIdsFrom(doc, args);
            bool reset = MiniJson.Bool(args, UiStrings.nD());
            // In reset mode this settings object stays empty, so applying it replaces each
            // element's overrides with the defaults.
            var ogs = new OverrideGraphicSettings();
            if (!reset)
            {
                // A missing red channel defaults to 255 and missing green and blue to 0, so a call
                // without a colour paints red. Each channel is rounded and clamped by ClampByte.
                Color c = new Color((byte)ClampByte(MiniJson.Num(args, UiStrings.IF()).GetValueOrDefault(255d)),
                    (byte)ClampByte(MiniJson.Num(args, UiStrings.ne()).GetValueOrDefault()),
                    (byte)ClampByte(MiniJson.Num(args, UiStrings.FT()).GetValueOrDefault()));
                // The first fill pattern reporting a solid fill is used, and patterns that throw
                // are skipped. Without one no pattern id is set, only colours.
                FillPatternElement fp = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>().FirstOrDefault(q => { try { return q.GetFillPattern().IsSolidFill; } catch { return false; } });
                // The same solid pattern drives both surface and cut foreground, so the colour
                // shows on projected and cut faces alike.
                if (fp != null) { ogs.SetSurfaceForegroundPatternId(fp.Id); ogs.SetCutForegroundPatternId(fp.Id); }
                // Projection and cut lines take the same colour as the fills.
                ogs.SetSurfaceForegroundPatternColor(c); ogs.SetCutForegroundPatternColor(c);
                ogs.SetProjectionLineColor(c); ogs.SetCutLineColor(c);
            }
            // One transaction applies the same settings to every valid id; the count reported is
            // of those ids.
            InTransaction(doc, UiStrings.nU(), () => { foreach (ElementId id in ids) view.SetElementOverrides(id, ogs); return 0; });
            return new Dictionary<string, object> { [UiStrings.nu()] = ids.Count, [UiStrings.gH()] = view.Name, [UiStrings.nD()] = reset };
        }

        /// <summary>
        /// Rounds, then clamps into 0..255: 300.4 gives 255, -5 gives 0, 127.6 gives 128.
        /// </summary>
        private static int ClampByte(double v) { return (int)Math.Max(0, Math.Min(255, Math.Round(v))); }

        private static bool SetParameter(Parameter p, string s)
        {
            // Returns whether Revit accepted the value; storage types not listed return false.
            switch (p.StorageType)
            {
                case StorageType.String: return p.Set(s);
                case StorageType.Integer:
                    double di;
                    // Integer storage parses the text as a double and truncates, so "3.9" sets 3;
                    // text that is not a number goes through SetValueString instead.
                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out di)) return p.Set((int)di);
                    return p.SetValueString(s);
                case StorageType.Double:
                    // Double storage tries SetValueString first, so the text is read as typed in
                    // project units. Only when that fails or throws is the text parsed as a raw
                    // number in Revit's internal units.
                    try { if (p.SetValueString(s)) return true; } catch { }
                    double dr; return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out dr) && p.Set(dr);
                // ElementId storage treats the text as a numeric id; non-numeric text throws, and
                // SetParameters records that as a failure.
                case StorageType.ElementId: return p.Set(ToElementId((object)s));
                default: return false;
            }
        }

        /// <summary>Write one value into a named parameter of each element, reporting the ones that failed.</summary>
        private static object SetParameters(Document doc, Dictionary<string, object> args)
        {
            // A missing value becomes the fallback string, and at least one valid id is needed
            // before any prompt.
            string name = MiniJson.Str(args, UiStrings.nG());
            string value = MiniJson.Str(args, UiStrings.GL()) ?? UiStrings.Cb();
            List<ElementId> ids = ElementIdsFrom(doc, args);
            if (ids.Count == 0) return Error(UiStrings.nV());
            string shown = value;
            long refId;
            // A positive integer value that names an existing element is shown in the prompt with
            // that element's name, so the user sees what the id refers to. The text written stays
            // the original value.
            if (long.TryParse(value.Trim(), out refId) && refId > 0L)
            {
                try
                {
                    Element referenced = doc.GetElement(ToElementId(refId));
                    if (referenced != null) shown = referenced.Name + UiStrings.nv() + value.Trim() + UiStrings.du();
                }
                catch { }
            }
            // Confirm may return true with no prompt when asking is off or a batch is approved.
            if (!Confirm(UiStrings.nW() + name + UiStrings.nw() + shown + UiStrings.nX() + Summarize(doc, ids) + UiStrings.ci()))
                return Declined();
            int set = 0;
            var failed = new List<object>();
            InTransaction(doc, UiStrings.nx() + name, () =>
            {
                // The loop reads the raw ids from args again, so each failure entry echoes the
                // caller's raw value, and a raw id naming nothing gets a failure through
                // FindParameter's null return.
                foreach (object raw in MiniJson.List(args, UiStrings.gw()) ?? new List<object>())
                {
                    Element e = null;
                    try { e = doc.GetElement(ToElementId(raw)); } catch { }
                    Parameter p = FindParameter(e, name);
                    // Missing or read-only parameters are recorded as failures and skipped without
                    // ending the transaction.
                    if (p == null || p.IsReadOnly)
                    {
                        failed.Add(new Dictionary<string, object> { [UiStrings.IL()] = raw, [UiStrings.aCC()] = UiStrings.aCc() });
                        continue;
                    }
                    try
                    {
                        // Exceptions are caught per element inside the transaction, so one bad
                        // element never rolls back the others; their messages are cut to 120
                        // characters.
                        if (SetParameter(p, value)) set++;
                        else failed.Add(new Dictionary<string, object> { [UiStrings.IL()] = raw, [UiStrings.aCC()] = UiStrings.aCD() });
                    }
                    catch (Exception ex)
                    {
                        failed.Add(new Dictionary<string, object>
                        {
                            [UiStrings.IL()] = raw,
                            [UiStrings.aCC()] = ex.Message.Length > 120 ? ex.Message.Substring(0, 120) : ex.Message,
                        });
                    }
                }
                return 0;
            });
            // Result gives the number of values written and one failure entry per id that was not
            // set.
            return new Dictionary<string, object> { [UiStrings.ns()] = set, [UiStrings.lU()] = failed };
        }

        /// <summary>Write a text file to a folder on the Desktop and open it.</summary>
        private static object WriteFile(Dictionary<string, object> args)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), UiStrings.nY());
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
            // The name keeps only letters, digits, hyphens, underscores and spaces, so separators
            // and dots never reach Path.Combine; an empty result falls back to the default name.
            string name = new string((MiniJson.Str(args, UiStrings.nh()) ?? UiStrings.ny())
                .Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ' ').ToArray()).Trim();
            if (name.Length == 0) name = UiStrings.ny();
            string path = Path.Combine(folder, name + UiStrings.nZ());
            // Written as UTF-8 without a byte order mark, overwriting any file of the same name.
            File.WriteAllText(path, MiniJson.Str(args, UiStrings.nI()) ?? UiStrings.Cb(), new UTF8Encoding(false));
            // Opening the file through the shell is best effort; a failure still returns the path.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
            return new Dictionary<string, object> { [UiStrings.nz()] = path };
        }

        private static Dictionary<string, object> ArrayProp(string itemType, string description)
        {
            // Like IdArrayProp, but with the item type and description supplied by the caller.
            return new Dictionary<string, object>
            {
                [UiStrings.kJ()] = UiStrings.NO(),
                [UiStrings.No()] = new Dictionary<string, object> { [UiStrings.kJ()] = itemType },
                [UiStrings.Nn()] = description,
            };
        }

        private static List<object> FeatureTools()
        {
            // The batch tool's description embeds the BatchTools names, so the assistant is told
            // which step names RunBatch accepts.
            return new List<object>
            {
                Tool(UiStrings.OA(), UiStrings.Oa()),
                Tool(UiStrings.Lc(), UiStrings.OB(), new Dictionary<string, object>
                {
                    [UiStrings.kK()] = Prop(UiStrings.Nv(), UiStrings.Ob()),
                }),
                Tool(UiStrings.OC(), UiStrings.Oc(), new Dictionary<string, object>
                {
                    [UiStrings.kK()] = Prop(UiStrings.Nv()),
                    [UiStrings.OD()] = new Dictionary<string, object> { [UiStrings.kJ()] = UiStrings.Nq(), [UiStrings.Nn()] = UiStrings.Od() },
                }),
                Tool(UiStrings.OE(), UiStrings.Oe(), new Dictionary<string, object>
                {
                    [UiStrings.Ik()] = Prop(UiStrings.Nv()),
                    [UiStrings.OF()] = Prop(UiStrings.JL()),
                }),
                Tool(UiStrings.Of(), UiStrings.OG(), new Dictionary<string, object>
                {
                    [UiStrings.Ik()] = Prop(UiStrings.Nv()),
                    [UiStrings.Og()] = Prop(UiStrings.JL()),
                    [UiStrings.OH()] = Prop(UiStrings.JL()),
                    [UiStrings.Oh()] = Prop(UiStrings.JL()),
                    [UiStrings.OI()] = Prop(UiStrings.JL()),
                }),
                Tool(UiStrings.Oi(), UiStrings.OJ(), new Dictionary<string, object>
                {
                    [UiStrings.gw()] = IdArrayProp(),
                    [UiStrings.Oj()] = Prop(UiStrings.JL()),
                    [UiStrings.OK()] = Prop(UiStrings.JL()),
                    [UiStrings.Ok()] = Prop(UiStrings.JL()),
                }),
                Tool(UiStrings.OL(), UiStrings.Ol(), new Dictionary<string, object>
                {
                    [UiStrings.gw()] = IdArrayProp(),
                }),
                Tool(UiStrings.OM(), UiStrings.Om(), new Dictionary<string, object>
                {
                    [UiStrings.gw()] = IdArrayProp(),
                    [UiStrings.nR()] = Prop(UiStrings.Nv()),
                }),
                Tool(UiStrings.ON(), UiStrings.On(), new Dictionary<string, object>
                {
                    [UiStrings.nK()] = Prop(UiStrings.Nv(), UiStrings.OO()),
                    [UiStrings.Ik()] = Prop(UiStrings.Nv(), UiStrings.Oo()),
                }),
                Tool(UiStrings.OP(), UiStrings.Op(), new Dictionary<string, object>
                {
                    [UiStrings.JL()] = Prop(UiStrings.Nv()),
                    [UiStrings.Ik()] = Prop(UiStrings.Nv()),
                    [UiStrings.OQ()] = Prop(UiStrings.Nv()),
                    [UiStrings.iW()] = ArrayProp(UiStrings.Nv(), UiStrings.Oq()),
                }),
                Tool(UiStrings.OR(), UiStrings.Or(), new Dictionary<string, object>
                {
                    [UiStrings.NL()] = Prop(UiStrings.Nv()),
                    [UiStrings.lt()] = ArrayProp(UiStrings.Nv(), UiStrings.OS()),
                    [UiStrings.Ik()] = Prop(UiStrings.Nv()),
                }),
                Tool(UiStrings.Os(), UiStrings.OT(), new Dictionary<string, object>
                {
                    [UiStrings.Ot()] = ArrayProp(UiStrings.Nv(), UiStrings.OU()),
                    [UiStrings.Ou()] = Prop(UiStrings.Nv(), UiStrings.OV()),
                    [UiStrings.nh()] = Prop(UiStrings.Nv()),
                }),
                Tool(UiStrings.Ov(), UiStrings.OW() + string.Join(UiStrings.ct(), BatchTools) + UiStrings.Ow(), new Dictionary<string, object>
                {
                    [UiStrings.kY()] = Prop(UiStrings.Nv(), UiStrings.OX()),
                    [UiStrings.Ox()] = new Dictionary<string, object>
                    {
                        [UiStrings.kJ()] = UiStrings.NO(),
                        [UiStrings.Nn()] = UiStrings.OY(),
                        [UiStrings.No()] = new Dictionary<string, object>
                        {
                            [UiStrings.kJ()] = UiStrings.Nq(),
                            [UiStrings.NR()] = new Dictionary<string, object>
                            {
                                [UiStrings.Lv()] = Prop(UiStrings.Nv()),
                                [UiStrings.kM()] = new Dictionary<string, object> { [UiStrings.kJ()] = UiStrings.Nq(), [UiStrings.Nn()] = UiStrings.Oy() },
                            },
                        },
                    },
                }),
                Tool(UiStrings.OZ(), UiStrings.Oz(), new Dictionary<string, object>
                {
                    [UiStrings.nh()] = Prop(UiStrings.Nv()),
                    [UiStrings.oA()] = Prop(UiStrings.Nv()),
                    [UiStrings.oa()] = new Dictionary<string, object>
                    {
                        [UiStrings.kJ()] = UiStrings.NO(),
                        [UiStrings.No()] = new Dictionary<string, object> { [UiStrings.kJ()] = UiStrings.NO() },
                        [UiStrings.Nn()] = UiStrings.oB(),
                    },
                }),
            };
        }

        /// <summary>Run a named agent feature by name.</summary>
        private static object RunFeature(UIApplication uiApp, string name, Dictionary<string, object> args, bool allowChanges)
        {
            // Reached from Run after none of its names matched; the active UI document was already
            // checked there.
            UIDocument uidoc = uiApp.ActiveUIDocument;
            Document doc = uidoc.Document;
            if (name != null)
            {
                // Receives the nested argument object for the command-running branch; a value that
                // is not a dictionary is passed on as null.
                object commandArgs;
                // Listing, describing and running commands pass straight through to AiCommands.
                if (name == UiStrings.OA()) return AiCommands.List();
                if (name == UiStrings.Lc()) return AiCommands.Describe(uiApp, MiniJson.Str(args, UiStrings.kK()));
                if (name == UiStrings.OC())
                    return AiCommands.Run(uiApp, MiniJson.Str(args, UiStrings.kK()),
                        args.TryGetValue(UiStrings.OD(), out commandArgs) ? commandArgs as Dictionary<string, object> : null);
                // The change features below handle their own confirmation; Run has already applied
                // the WriteTools gate.
                if (name == UiStrings.OE()) return CreateLevel(doc, args);
                if (name == UiStrings.Of()) return CreateGrid(doc, args);
                if (name == UiStrings.Oi()) return MoveElements(doc, args);
                if (name == UiStrings.OL()) return DeleteElements(doc, args);
                if (name == UiStrings.OM()) return ChangeType(doc, args);
                if (name == UiStrings.ON()) return CreateViewPlan(uidoc, args);
                if (name == UiStrings.OP()) return CreateSheet(uidoc, args);
                if (name == UiStrings.OR()) return CreateSchedule(uidoc, args);
                if (name == UiStrings.Os()) return QuantityTakeoff(doc, args);
                if (name == UiStrings.OZ()) return ExportTable(args);
                // RunBatch gets allowChanges so each of its steps meets the same WriteTools gate
                // when it passes back through Run.
                if (name == UiStrings.Ov()) return RunBatch(uiApp, args, allowChanges);
                if (name == UiStrings.LF()) return Screenshot(uidoc);
            }
            // A null or unrecognised name ends here as an error result.
            return Error(UiStrings.ob());
        }

        /// <summary>Ask before a change unless a batch was approved or prompting is off; <paramref name="always"/> asks regardless of the toggle.</summary>
        private static bool Confirm(string message, bool always = false)
        {
            // An approved batch skips every prompt, those with always set included, since the
            // batch prompt already covered its steps.
            if (batchApproved) return true;
            // Without always, a prompt is shown only when AskBeforeChanges or this thread's
            // ForceConfirm is set.
            if (!always && !AskBeforeChanges && !ForceConfirm) return true;
            // The prompt's third argument is false here; RunBatch passes its own value when it
            // prompts.
            return ConfirmPrompt.AskConfirm(UiStrings.oC(), message, false);
        }

        private static Dictionary<string, object> Declined()
        {
            // Declining returns an ordinary error result, so callers see it the same way as a
            // failed change.
            return Error(UiStrings.oc());
        }

        /// <summary>Short summary of a set of elements: their count and the five most common categories.</summary>
        private static string Summarize(Document doc, List<ElementId> ids)
        {
            // Example: 3 walls and 1 floor give the count 4 with the plural suffix, then the two
            // category counts, largest first. Ids whose element or category is missing are grouped
            // under a fallback label, and at most five categories are listed.
            return ids.Count.ToString() + UiStrings.oD() + (ids.Count == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.dU()
                + string.Join(UiStrings.ct(), ids.Select(id => doc.GetElement(id)?.Category?.Name ?? UiStrings.GF())
                    .GroupBy(s => s).OrderByDescending(g => g.Count()).Take(5)
                    .Select(g => g.Count().ToString() + UiStrings.Ej() + g.Key))
                + UiStrings.du();
        }

        private static double NumberArg(Dictionary<string, object> args, string key)
        {
            // A null result from MiniJson.Num reads as 0, so omitted coordinates and offsets
            // default to zero.
            return MiniJson.Num(args, key).GetValueOrDefault();
        }

        private static object CreateLevel(Document doc, Dictionary<string, object> args)
        {
            // Elevation arrives in metres and is shown in the prompt in metres; Level.Create gets
            // feet, e.g. 3 m becomes 9.8425 ft.
            string name = MiniJson.Str(args, UiStrings.Ik());
            double elevation = NumberArg(args, UiStrings.OF());
            if (!Confirm(UiStrings.od() + (name ?? UiStrings.oE()) + UiStrings.oe()
                    + elevation.ToString(UiStrings.oF(), CultureInfo.InvariantCulture) + UiStrings.of()))
                return Declined();
            Level level = InTransaction(doc, UiStrings.oG(), () =>
            {
                Level created = Level.Create(doc, elevation * FeetPerMeter);
                // A rename that throws is ignored, leaving Revit's own name, which the result then
                // reports.
                if (!string.IsNullOrWhiteSpace(name)) try { created.Name = name; } catch { }
                return created;
            });
            // The elevation returned is the metre value passed in, not read back from the level.
            return new Dictionary<string, object>
            {
                [UiStrings.IL()] = ToInt64Id(level.Id), [UiStrings.Ik()] = level.Name, [UiStrings.OF()] = elevation,
            };
        }

        private static object CreateGrid(Document doc, Dictionary<string, object> args)
        {
            // Endpoints come in metres, are converted to feet and sit at Z 0; missing coordinates
            // read as 0.
            XYZ start = new XYZ(NumberArg(args, UiStrings.Og()) * FeetPerMeter, NumberArg(args, UiStrings.OH()) * FeetPerMeter, 0);
            XYZ end = new XYZ(NumberArg(args, UiStrings.Oh()) * FeetPerMeter, NumberArg(args, UiStrings.OI()) * FeetPerMeter, 0);
            // The length check runs in feet, so endpoints closer than 0.1 ft, about 30 mm, are
            // rejected before any prompt.
            if (start.DistanceTo(end) < 0.1) return Error(UiStrings.og());
            string name = MiniJson.Str(args, UiStrings.Ik());
            if (!Confirm(UiStrings.oH() + (name ?? UiStrings.oE()) + UiStrings.oh()
                    + NumberArg(args, UiStrings.Og()).ToString() + UiStrings.ct() + NumberArg(args, UiStrings.OH()).ToString()
                    + UiStrings.oI() + NumberArg(args, UiStrings.Oh()).ToString() + UiStrings.ct() + NumberArg(args, UiStrings.OI()).ToString()
                    + UiStrings.oi()))
                return Declined();
            Grid grid = InTransaction(doc, UiStrings.oJ(), () =>
            {
                // Grid.Create takes a bound line; a refused name is ignored as for levels.
                Grid created = Grid.Create(doc, Line.CreateBound(start, end));
                if (!string.IsNullOrWhiteSpace(name)) try { created.Name = name; } catch { }
                return created;
            });
            return new Dictionary<string, object> { [UiStrings.IL()] = ToInt64Id(grid.Id), [UiStrings.Ik()] = grid.Name };
        }

        /// <summary>Move elements by an offset given in metres.</summary>
        private static object MoveElements(Document doc, Dictionary<string, object> args)
        {
            List<ElementId> ids = ElementIdsFrom(doc, args);
            if (ids.Count == 0) return Error(UiStrings.nV());
            // The offset stays in metres for the prompt and is scaled to feet only for the move,
            // e.g. an X of 2 m moves 6.5617 ft.
            XYZ offset = new XYZ(NumberArg(args, UiStrings.Oj()), NumberArg(args, UiStrings.OK()), NumberArg(args, UiStrings.Ok()));
            if (!Confirm(UiStrings.oj() + Summarize(doc, ids) + UiStrings.oK() + offset.X.ToString() + UiStrings.ct()
                    + offset.Y.ToString() + UiStrings.ct() + offset.Z.ToString() + UiStrings.oi()))
                return Declined();
            // All ids move together in one call inside one transaction.
            InTransaction(doc, UiStrings.ok(), () => { ElementTransformUtils.MoveElements(doc, ids, offset * FeetPerMeter); return 0; });
            return new Dictionary<string, object> { [UiStrings.oL()] = ids.Count };
        }

        /// <summary>Delete elements; always asks first.</summary>
        private static object DeleteElements(Document doc, Dictionary<string, object> args)
        {
            List<ElementId> ids = ElementIdsFrom(doc, args);
            if (ids.Count == 0) return Error(UiStrings.nV());
            // always is passed so a prompt shows even with AskBeforeChanges off; inside an
            // approved batch Confirm still returns early.
            if (!Confirm(UiStrings.ol() + Summarize(doc, ids) + UiStrings.ci(), true)) return Declined();
            // doc.Delete returns every id it removed, dependent elements included, so the deleted
            // count can exceed the requested count.
            int deleted = InTransaction(doc, UiStrings.oM(), () => doc.Delete(ids).Count);
            // Result carries both the requested and the actually deleted counts.
            return new Dictionary<string, object> { [UiStrings.om()] = ids.Count, [UiStrings.oN()] = deleted };
        }

        /// <summary>Swap elements to another type of the first element's category, matched by "family: type" or type name.</summary>
        private static object ChangeType(Document doc, Dictionary<string, object> args)
        {
            List<ElementId> ids = ElementIdsFrom(doc, args);
            if (ids.Count == 0) return Error(UiStrings.nV());
            string typeName = (MiniJson.Str(args, UiStrings.nR()) ?? UiStrings.Cb()).Trim();
            // Candidate types come only from the first valid element's category; elements of other
            // categories are tried against that type and fail one by one.
            Category cat = doc.GetElement(ids[0])?.Category;
            if (cat == null) return Error(UiStrings.on());
            List<ElementType> types = new FilteredElementCollector(doc).WhereElementIsElementType().OfCategoryId(cat.Id)
                .Cast<ElementType>().ToList();
            // Family plus separator plus type name is tried first, then the bare type name, both
            // ignoring case; the first match in collector order wins.
            ElementType target = types.FirstOrDefault(t => string.Equals(t.FamilyName + UiStrings.dy() + t.Name, typeName, StringComparison.OrdinalIgnoreCase))
                ?? types.FirstOrDefault(t => string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase));
            // An unknown name returns up to 40 valid choices in the error, so the assistant can
            // retry with one of them.
            if (target == null)
                return Error(UiStrings.oO() + typeName + UiStrings.oo() + cat.Name + UiStrings.oP()
                    + string.Join(UiStrings.ct(), types.Take(40).Select(t => t.FamilyName + UiStrings.dy() + t.Name)));
            if (!Confirm(UiStrings.op() + Summarize(doc, ids) + UiStrings.oQ() + target.FamilyName + UiStrings.dy() + target.Name + UiStrings.ci()))
                return Declined();
            int changed = 0;
            var failed = new List<object>();
            InTransaction(doc, UiStrings.oq(), () =>
            {
                foreach (ElementId id in ids)
                {
                    // ChangeTypeId failures are caught per element inside the transaction, so the
                    // rest are still changed and committed.
                    try
                    {
                        doc.GetElement(id).ChangeTypeId(target.Id);
                        changed++;
                    }
                    catch (Exception ex)
                    {
                        failed.Add(new Dictionary<string, object> { [UiStrings.IL()] = ToInt64Id(id), [UiStrings.aCC()] = ex.Message });
                    }
                }
                return 0;
            });
            // Result gives the changed count and one failure entry with the exception message per
            // element.
            return new Dictionary<string, object> { [UiStrings.oR()] = changed, [UiStrings.lU()] = failed };
        }

        private static Level FindLevel(Document doc, string name)
        {
            // Case-insensitive match on the trimmed name; the first matching level is returned, or
            // null.
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .FirstOrDefault(lv => string.Equals(lv.Name, (name ?? UiStrings.Cb()).Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A plan at a level, preferring a structural plan type over a floor plan type; opened once created.</summary>
        private static object CreateViewPlan(UIDocument uidoc, Dictionary<string, object> args)
        {
            Document doc = uidoc.Document;
            Level level = FindLevel(doc, MiniJson.Str(args, UiStrings.nK()));
            if (level == null) return Error(UiStrings.@or());
            // Structural plan types sort first, so a floor plan type is used only when no
            // structural plan type exists.
            ViewFamilyType viewType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .OrderBy(t => t.ViewFamily == ViewFamily.StructuralPlan ? 0 : 1)
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.StructuralPlan || t.ViewFamily == ViewFamily.FloorPlan);
            // A document with neither plan type returns an error before prompting.
            if (viewType == null) return Error(UiStrings.oS());
            string name = MiniJson.Str(args, UiStrings.Ik());
            if (!Confirm(UiStrings.os() + viewType.ViewFamily.ToString() + UiStrings.oT() + level.Name
                    + (string.IsNullOrWhiteSpace(name) ? UiStrings.Cb() : UiStrings.ot() + name) + UiStrings.ci()))
                return Declined();
            ViewPlan plan = InTransaction(doc, UiStrings.oU(), () =>
            {
                ViewPlan created = ViewPlan.Create(doc, viewType.Id, level.Id);
                if (!string.IsNullOrWhiteSpace(name)) try { created.Name = name; } catch { }
                return created;
            });
            // Switching to the new view happens after commit and is best effort; a failure leaves
            // the plan created.
            try { uidoc.ActiveView = plan; } catch { }
            // The name is read back from the view, so a refused rename shows Revit's own name.
            return new Dictionary<string, object> { [UiStrings.IL()] = ToInt64Id(plan.Id), [UiStrings.Ik()] = plan.Name };
        }

        /// <summary>A new sheet with a title block and the named views placed side by side across its middle.</summary>
        private static object CreateSheet(UIDocument uidoc, Dictionary<string, object> args)
        {
            Document doc = uidoc.Document;
            List<FamilySymbol> titleBlocks = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType().Cast<FamilySymbol>().ToList();
            string titleBlockName = MiniJson.Str(args, UiStrings.OQ());
            // A title block matches by type name or by family plus separator plus name; otherwise
            // the first one found is used, and with none at all the sheet is created without one.
            FamilySymbol titleBlock = titleBlocks.FirstOrDefault(s => string.Equals(s.Name, titleBlockName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s.FamilyName + UiStrings.dy() + s.Name, titleBlockName, StringComparison.OrdinalIgnoreCase))
                ?? titleBlocks.FirstOrDefault();
            // Requested view names resolve to non-template views by case-insensitive name; names
            // with no match are dropped here and listed back in the result.
            List<string> viewNames = (MiniJson.List(args, UiStrings.iW()) ?? new List<object>()).Select(o => Convert.ToString(o)).ToList();
            List<View> allViews = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();
            List<View> views = viewNames
                .Select(vn => allViews.FirstOrDefault(v => string.Equals(v.Name, vn, StringComparison.OrdinalIgnoreCase)))
                .Where(v => v != null).ToList();
            if (!Confirm(UiStrings.ou() + MiniJson.Str(args, UiStrings.JL()) + UiStrings.Iu() + MiniJson.Str(args, UiStrings.Ik())
                    + (titleBlock != null ? UiStrings.oV() + titleBlock.Name + UiStrings.du() : UiStrings.Cb())
                    + (views.Count > 0 ? UiStrings.ov() + string.Join(UiStrings.ct(), views.Select(v => v.Name)) : UiStrings.Cb())
                    + UiStrings.ci()))
                return Declined();
            var notPlaced = new List<object>();
            ViewSheet sheet = InTransaction(doc, UiStrings.oW(), () =>
            {
                ViewSheet created = ViewSheet.Create(doc, titleBlock?.Id ?? ElementId.InvalidElementId);
                // A refused sheet number is ignored, but the name is set outside a try, so a
                // refused name throws and rolls back the whole sheet.
                if (!string.IsNullOrWhiteSpace(MiniJson.Str(args, UiStrings.JL())))
                    try { created.SheetNumber = MiniJson.Str(args, UiStrings.JL()); } catch { }
                if (!string.IsNullOrWhiteSpace(MiniJson.Str(args, UiStrings.Ik())))
                    created.Name = MiniJson.Str(args, UiStrings.Ik());
                // Regenerate refreshes the sheet so Outline reflects the title block before the
                // centre is computed.
                doc.Regenerate();
                BoundingBoxUV outline = created.Outline;
                // Sheet coordinates are in feet. When the outline is narrower than 0.1 ft, as with
                // no title block, a fixed centre of (1.4, 1) is used.
                double cx = (outline.Min.U + outline.Max.U) / 2;
                double cy = (outline.Min.V + outline.Max.V) / 2;
                if (outline.Max.U - outline.Min.U < 0.1) { cx = 1.4; cy = 1; }
                int placed = 0;
                foreach (View v in views)
                {
                    // Views Revit cannot add, such as one already placed on a sheet, are listed as
                    // not placed and skipped.
                    if (!Viewport.CanAddViewToSheet(doc, created.Id, v.Id)) { notPlaced.Add(v.Name); continue; }
                    // Viewports sit 0.6 ft apart around the centre: with 3 views the offsets are
                    // -0.6, 0 and +0.6. placed counts only views actually added, while the
                    // centring term uses views.Count.
                    Viewport.Create(doc, created.Id, v.Id, new XYZ(cx + (placed - (views.Count - 1) / 2.0) * 0.6, cy, 0));
                    placed++;
                }
                return created;
            });
            // The new sheet is opened after commit, best effort.
            try { uidoc.ActiveView = sheet; } catch { }
            return new Dictionary<string, object>
            {
                [UiStrings.IL()] = ToInt64Id(sheet.Id),
                [UiStrings.JL()] = sheet.SheetNumber,
                [UiStrings.Ik()] = sheet.Name,
                [UiStrings.ow()] = notPlaced,
                [UiStrings.oX()] = viewNames.Where(vn => !views.Any(v => string.Equals(v.Name, vn, StringComparison.OrdinalIgnoreCase)))
                    .Cast<object>().ToList(),
            };
        }

        /// <summary>A schedule of a category with the requested fields; fields not found are reported back.</summary>
        private static object CreateSchedule(UIDocument uidoc, Dictionary<string, object> args)
        {
            Document doc = uidoc.Document;
            Category cat = FindCategory(doc, MiniJson.Str(args, UiStrings.NL()));
            if (cat == null) return Error(UiStrings.Nl());
            // Blank field names are dropped; with none, the schedule gets no added fields.
            List<string> fields = (MiniJson.List(args, UiStrings.lt()) ?? new List<object>())
                .Select(o => Convert.ToString(o)).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            if (!Confirm(UiStrings.ox() + cat.Name
                    + (fields.Count > 0 ? UiStrings.ov() + string.Join(UiStrings.ct(), fields) : UiStrings.Cb()) + UiStrings.ci()))
                return Declined();
            var missing = new List<object>();
            ViewSchedule schedule = InTransaction(doc, UiStrings.oY(), () =>
            {
                // The schedule is created for the matched category; a given name is applied if
                // Revit accepts it.
                ViewSchedule created = ViewSchedule.CreateSchedule(doc, cat.Id);
                if (!string.IsNullOrWhiteSpace(MiniJson.Str(args, UiStrings.Ik())))
                    try { created.Name = MiniJson.Str(args, UiStrings.Ik()); } catch { }
                ScheduleDefinition definition = created.Definition;
                IList<SchedulableField> available = definition.GetSchedulableFields();
                foreach (string field in fields)
                {
                    // Fields match by their displayed name ignoring case and are added in request
                    // order; unmatched names are collected and returned.
                    SchedulableField match = available.FirstOrDefault(f => string.Equals(f.GetName(doc), field, StringComparison.OrdinalIgnoreCase));
                    if (match == null) missing.Add(field);
                    else definition.AddField(match);
                }
                return created;
            });
            try { uidoc.ActiveView = schedule; } catch { }
            return new Dictionary<string, object>
            {
                [UiStrings.IL()] = ToInt64Id(schedule.Id), [UiStrings.Ik()] = schedule.Name, [UiStrings.lW()] = missing,
            };
        }

        /// <summary>One line describing a batch step for the approval prompt, cut at 160 characters.</summary>
        private static string DescribeStep(Document doc, string name, Dictionary<string, object> args)
        {
            var parts = new List<string>();
            foreach (KeyValuePair<string, object> kv in args)
            {
                // The id argument becomes a category summary of the whole args map's valid ids
                // through ElementIdsFrom, so invalid ids are not counted.
                if (kv.Key == UiStrings.gw())
                {
                    parts.Add(Summarize(doc, ElementIdsFrom(doc, args)));
                    continue;
                }
                // Lists show their first six items plus a marker when longer; other values are
                // shown as invariant-culture strings.
                List<object> list = kv.Value as List<object>;
                if (list != null)
                    parts.Add(kv.Key + UiStrings.oy()
                        + string.Join(UiStrings.ct(), list.Take(6).Select(o => Convert.ToString(o, CultureInfo.InvariantCulture)))
                        + (list.Count > 6 ? UiStrings.cO() : UiStrings.Cb()));
                else
                    parts.Add(kv.Key + UiStrings.oy() + Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
            }
            // The delete step gets a fixed label; other names have underscores turned into spaces,
            // e.g. "x_y" reads "x y".
            string text = (name == UiStrings.OL() ? UiStrings.kv() : name.Replace('_', ' '))
                + (parts.Count > 0 ? UiStrings.dy() + string.Join(UiStrings.HI(), parts) : UiStrings.Cb());
            // Text longer than 160 characters keeps its first 160 and gets a marker.
            return text.Length <= 160 ? text : text.Substring(0, 160) + UiStrings.cO();
        }

        /// <summary>Run several features as one undo step after a single approval; the first failing step rolls the whole batch back.</summary>
        private static object RunBatch(UIApplication uiApp, Dictionary<string, object> args, bool allowChanges)
        {
            Document doc = uiApp.ActiveUIDocument.Document;
            List<NamedEntry<string, Dictionary<string, object>>> steps = (MiniJson.List(args, UiStrings.Ox()) ?? new List<object>())
                .OfType<Dictionary<string, object>>()
                .Select(d =>
                {
                    // Entries that are not objects were skipped above; a missing step name becomes
                    // the fallback string and missing args an empty map.
                    string stepName = MiniJson.Str(d, UiStrings.Lv()) ?? UiStrings.Cb();
                    object raw;
                    Dictionary<string, object> stepArgs = (d.TryGetValue(UiStrings.kM(), out raw) ? raw as Dictionary<string, object> : null)
                        ?? new Dictionary<string, object>();
                    return new NamedEntry<string, Dictionary<string, object>>(stepName, stepArgs);
                }).ToList();
            // An empty batch is rejected before any prompt.
            if (steps.Count == 0) return Error(UiStrings.oZ());
            // Steps outside BatchTools are rejected before the prompt; Distinct lists each unknown
            // name once even when several steps use it.
            List<string> unknown = steps.Select(s => s.Key()).Where(n => !BatchTools.Contains(n)).Distinct().ToList();
            if (unknown.Count > 0)
                return Error(UiStrings.oz() + string.Join(UiStrings.ct(), unknown) + UiStrings.PA() + string.Join(UiStrings.ct(), BatchTools));
            // A blank title falls back to a default; the title appears in the prompt and in the
            // undo entry's name.
            string title = string.IsNullOrWhiteSpace(MiniJson.Str(args, UiStrings.kY())) ? UiStrings.Pa() : MiniJson.Str(args, UiStrings.kY()).Trim();
            List<string> lines = steps.Select((s, i) => (i + 1).ToString() + UiStrings.aCd() + DescribeStep(doc, s.Key(), s.Value())).ToList();
            // The prompt lists at most 25 numbered steps, e.g. 30 steps show 25 and a note for the
            // other 5. Its last argument is true when any step goes to DeleteElements.
            if (!ConfirmPrompt.AskConfirm(
                    UiStrings.PB() + steps.Count.ToString() + UiStrings.Pb() + (steps.Count == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.dy() + title,
                    string.Join(UiStrings.bV(), lines.Take(25))
                        + (lines.Count > 25 ? UiStrings.Kv() + (lines.Count - 25).ToString() + UiStrings.dz() : UiStrings.Cb())
                        + UiStrings.PC() + title + UiStrings.Pc(),
                    steps.Any(s => s.Key() == UiStrings.OL())))
                return Declined();
            var results = new List<object>();
            string failure = null;
            // The group holds each step's own transaction, so the batch ends as one undo entry or
            // is undone as a whole.
            using (var group = new TransactionGroup(doc, UiStrings.nk() + title))
            {
                group.Start();
                // Set only after the group starts, so step Confirm calls pass; the finally block
                // clears it on every exit, exceptions included.
                batchApproved = true;
                try
                {
                    for (int i = 0; i < steps.Count; i++)
                    {
                        // Steps run through Run with the batch's own allowChanges. Run turns any
                        // exception into an error result, so a throwing step stops the batch just
                        // like a step that reports an error.
                        object result = Run(uiApp, steps[i].Key(), steps[i].Value(), allowChanges);
                        // Each step's result is kept with its 1-based index and name, the failing
                        // one included.
                        results.Add(new Dictionary<string, object>
                        {
                            [UiStrings.PD()] = i + 1, [UiStrings.Lv()] = steps[i].Key(), [UiStrings.HG()] = result,
                        });
                        Dictionary<string, object> resultDict = result as Dictionary<string, object>;
                        // A step failed when its result has the error key; no later step runs.
                        if (resultDict != null && resultDict.ContainsKey(UiStrings.gx()))
                        {
                            // The failure text names the step number and tool, followed by that
                            // step's own error message.
                            failure = UiStrings.Pd() + (i + 1).ToString() + UiStrings.dU() + steps[i].Key() + UiStrings.PE()
                                + MiniJson.Str(resultDict, UiStrings.gx());
                            break;
                        }
                    }
                }
                finally
                {
                    batchApproved = false;
                    // Assimilate merges the committed step transactions into one; RollBack undoes
                    // every step already committed.
                    if (failure == null) group.Assimilate();
                    else group.RollBack();
                }
            }
            // On failure the results of the steps run so far are returned with the message, though
            // their changes were undone.
            if (failure != null)
                return new Dictionary<string, object> { [UiStrings.gx()] = failure + UiStrings.Pe(), [UiStrings.Ox()] = results };
            return new Dictionary<string, object>
            {
                [UiStrings.lV()] = steps.Count, [UiStrings.PF()] = UiStrings.nk() + title, [UiStrings.Ox()] = results,
            };
        }

        /// <summary>The first of the given built-in double parameters that has a value, else 0.</summary>
        private static double FirstDouble(Element e, params BuiltInParameter[] bips)
        {
            // Parameters are tried in the given order; the first one that exists, has a value and
            // holds a double wins, in internal units.
            foreach (BuiltInParameter bip in bips)
            {
                Parameter p = e.get_Parameter(bip);
                if (p != null && p.HasValue && p.StorageType == StorageType.Double) return p.AsDouble();
            }
            return 0;
        }

        /// <summary>The element's level name (schedule level, base level, else its own level), with no takeoff key separator in it.</summary>
        private static string LevelNameOf(Document doc, Element e)
            => ((doc.GetElement(Existing.LevelOf(e)) as Level)?.Name ?? UiStrings.Cb()).Replace(UiStrings.fz(), " ");

        /// <summary>Count, volume (m³), area (m²) and length (m) per category, level and type; optionally written to a workbook.</summary>
        private static object QuantityTakeoff(Document doc, Dictionary<string, object> args)
        {
            var categories = new List<Category>();
            List<string> wanted = (MiniJson.List(args, UiStrings.Ot()) ?? new List<object>()).Select(o => Convert.ToString(o)).ToList();
            // Named categories resolve through FindCategory and unknown ones are dropped; with no
            // names the default takeoff list is used.
            if (wanted.Count > 0)
                categories.AddRange(wanted.Select(n => FindCategory(doc, n)).Where(c => c != null));
            else
                foreach (BuiltInCategory bic in TakeoffCategories)
                {
                    // A default category the document lacks yields null and is skipped.
                    Category c = Category.GetCategory(doc, bic);
                    if (c != null) categories.Add(c);
                }
            // With nothing to count an error is returned.
            if (categories.Count == 0) return Error(UiStrings.PG());

            var totals = new Dictionary<string, double[]>();
            foreach (Category cat in categories)
            {
                foreach (Element e in new FilteredElementCollector(doc).OfCategoryId(cat.Id).WhereElementIsNotElementType())
                {
                    // The type label is family plus separator plus type name, or the type name
                    // alone when the family is empty; elements with no type keep the fallback
                    // label.
                    string typeLabel = UiStrings.Cb();
                    try
                    {
                        if (doc.GetElement(e.GetTypeId()) is ElementType type)
                            typeLabel = (string.IsNullOrEmpty(type.FamilyName) ? UiStrings.Cb() : type.FamilyName + UiStrings.dy()) + type.Name;
                    }
                    catch { }
                    // Category, level and type are joined into one key. Rows and groups later
                    // split it on this same separator, so no category, level or type name may
                    // contain one.
                    string key = cat.Name + UiStrings.fz() + LevelNameOf(doc, e) + UiStrings.fz() + typeLabel;
                    double[] sums;
                    // sums holds count, volume in m³, area in m² and length in m at indexes 0 to
                    // 3.
                    if (!totals.TryGetValue(key, out sums)) totals[key] = sums = new double[4];
                    sums[0]++;
                    // Volume and area come from computed host parameters, 0 when absent, e.g.
                    // 35.3147 ft³ adds about 1.000 m³.
                    sums[1] += FirstDouble(e, BuiltInParameter.HOST_VOLUME_COMPUTED) * CubicMetersPerCubicFoot;
                    sums[2] += FirstDouble(e, BuiltInParameter.HOST_AREA_COMPUTED) * SquareMetersPerSquareFoot;
                    // Length tries the framing cut length before the curve length and converts
                    // feet to metres, e.g. 10 ft adds 3.048 m.
                    sums[3] += FirstDouble(e, BuiltInParameter.STRUCTURAL_FRAME_CUT_LENGTH, BuiltInParameter.CURVE_ELEM_LENGTH) * 0.3048;
                }
            }

            // Rows sort by the combined key, so by category, then level, then type; counts are
            // ints, volume has 3 places, area and length 2.
            List<object[]> rows = totals.OrderBy(kv => kv.Key).Select(kv =>
            {
                // Splitting on the separator rebuilds category, level and type, which relies on
                // LevelNameOf removing the separator from level names.
                string[] parts = kv.Key.Split(UiStrings.fz());
                return new object[]
                {
                    parts[0], parts[1], parts[2], (int)kv.Value[0],
                    Math.Round(kv.Value[1], 3), Math.Round(kv.Value[2], 2), Math.Round(kv.Value[3], 2),
                };
            }).ToList();
            // Level totals group keys by category plus level and sum only count and volume.
            List<object> byLevel = totals
                .GroupBy(kv => kv.Key.Split(UiStrings.fz())[0] + UiStrings.fz() + kv.Key.Split(UiStrings.fz())[1])
                .OrderBy(g => g.Key)
                .Select(g => (object)new Dictionary<string, object>
                {
                    [UiStrings.NL()] = g.Key.Split(UiStrings.fz())[0],
                    [UiStrings.nK()] = g.Key.Split(UiStrings.fz())[1],
                    [UiStrings.gn()] = (int)g.Sum(kv => kv.Value[0]),
                    [UiStrings.aCa()] = Math.Round(g.Sum(kv => kv.Value[1]), 3),
                }).ToList();
            // The result lists at most 300 rows, while the workbook gets all of them.
            var result = new Dictionary<string, object>
            {
                [UiStrings.Pg()] = Math.Round(totals.Values.Sum(v => v[1]), 3),
                [UiStrings.PH()] = byLevel,
                [UiStrings.oa()] = rows.Take(300).Select(r => (object)new Dictionary<string, object>
                {
                    [UiStrings.NL()] = r[0], [UiStrings.nK()] = r[1], [UiStrings.kJ()] = r[2], [UiStrings.gn()] = r[3],
                    [UiStrings.aCa()] = r[4], [UiStrings.aCB()] = r[5], [UiStrings.aCb()] = r[6],
                }).ToList(),
            };
            string format = MiniJson.Str(args, UiStrings.Ou());
            // A workbook is written only when the format equals one of two accepted values,
            // ignoring case; it holds a header row, every row and a totals row.
            if (string.Equals(format, UiStrings.Ph(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(format, UiStrings.iS(), StringComparison.OrdinalIgnoreCase))
            {
                var table = new List<object[]>
                {
                    new object[] { UiStrings.PI(), UiStrings.Pi(), UiStrings.Kk(), UiStrings.KT(), UiStrings.PJ(), UiStrings.Pj(), UiStrings.PK() },
                };
                table.AddRange(rows);
                // The totals row sums every key, not just the 300 rows returned.
                table.Add(new object[]
                {
                    UiStrings.Pk(), UiStrings.Cb(), UiStrings.Cb(),
                    (int)totals.Values.Sum(v => v[0]),
                    Math.Round(totals.Values.Sum(v => v[1]), 3),
                    Math.Round(totals.Values.Sum(v => v[2]), 2),
                    Math.Round(totals.Values.Sum(v => v[3]), 2),
                });
                // Without a file name the title joins a fixed prefix and the document title;
                // SaveWorkbook cleans it.
                result[UiStrings.nz()] = SaveWorkbook(MiniJson.Str(args, UiStrings.nh()) ?? UiStrings.PL() + doc.Title, UiStrings.Pl(), table);
            }
            return result;
        }

        /// <summary>Write the rows the assistant passes to a workbook on the Desktop.</summary>
        private static object ExportTable(Dictionary<string, object> args)
        {
            // Each item that is a list becomes a row; any other item becomes a one-cell row.
            List<object[]> rows = (MiniJson.List(args, UiStrings.oa()) ?? new List<object>())
                .Select(o => (o as List<object> ?? new List<object> { o }).ToArray()).ToList();
            // No rows gives an error before any file is written.
            if (rows.Count == 0) return Error(UiStrings.PM());
            return new Dictionary<string, object>
            {
                [UiStrings.nz()] = SaveWorkbook(MiniJson.Str(args, UiStrings.nh()) ?? UiStrings.Pm(), MiniJson.Str(args, UiStrings.oA()) ?? UiStrings.PN(), rows),
            };
        }

        /// <summary>Save a workbook to a folder on the Desktop, picking a new name while the file is open elsewhere, and open it.</summary>
        private static string SaveWorkbook(string title, string sheetName, List<object[]> rows)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), UiStrings.nY());
            Directory.CreateDirectory(folder);
            // The same name cleaning as WriteFile, with its own default name.
            string name = new string((title ?? UiStrings.Pm())
                .Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ' ').ToArray()).Trim();
            if (name.Length == 0) name = UiStrings.Pm();
            string path = Path.Combine(folder, name + UiStrings.Pn());
            // If the file exists and cannot be opened exclusively, numbered names are tried from 2
            // upward until one is missing or unlocked; an existing file that is not locked is
            // overwritten.
            int n = 2;
            while (File.Exists(path) && IsLocked(path))
            {
                // Retry names add the separator and number before the extension, so the second try
                // uses 2, the next 3.
                path = Path.Combine(folder, name + UiStrings.dU() + n.ToString() + UiStrings.PO());
                n++;
            }
            // The rows are written under the given sheet name; the shell then opens the file if it
            // can.
            XlsxWriter.WriteWorkbook(path, sheetName, rows);
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
            return path;
        }

        private static bool IsLocked(string path)
        {
            try
            {
                // An exclusive read-write open fails while another process holds the file; any
                // failure, access denied included, counts as locked.
                using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>Export the active view as a PNG to a temporary folder and return its path.</summary>
        private static object Screenshot(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            string folder = Path.Combine(Path.GetTempPath(), UiStrings.Po());
            Directory.CreateDirectory(folder);
            // Old matching images are deleted first so the newest file after export is this one;
            // files that cannot be deleted are left.
            foreach (string old in Directory.GetFiles(folder, UiStrings.PP()))
                try { File.Delete(old); } catch { }
            // Current view at 150 DPI, fitted horizontally at 1400 pixels, as PNG for both shaded
            // and hidden-line views.
            var options = new ImageExportOptions
            {
                ExportRange = ExportRange.CurrentView,
                FilePath = Path.Combine(folder, UiStrings.gH()),
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_150,
                ZoomType = ZoomFitType.FitToPage,
                FitDirection = FitDirectionType.Horizontal,
                PixelSize = 1400,
            };
            doc.ExportImage(options);
            // The export decides the final file name, so the file is found as the newest match in
            // the folder; none found returns an error.
            string image = Directory.GetFiles(folder, UiStrings.PP()).OrderByDescending(f => File.GetLastWriteTime(f)).FirstOrDefault();
            if (image == null) return Error(UiStrings.Pp());
            return new Dictionary<string, object> { [UiStrings.Lf()] = image, [UiStrings.gH()] = doc.ActiveView.Name };
        }
    }

    /// <summary>A key with its value: a batch step's tool name and its arguments.</summary>
    public sealed class NamedEntry<TKey, TValue>
    {
        private readonly TKey key;
        private readonly TValue value;
        /// <summary>
        /// Both fields are set once in the constructor; Key and Value are methods, not properties.
        /// </summary>
        public NamedEntry(TKey key, TValue value) { this.key = key; this.value = value; }
        public TKey Key() => key;
        public TValue Value() => value;
    }
}
