using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB;

namespace ZensaRen.Infrastructure
{
    /// <summary>
    /// Suppresses Revit's failure dialog by deleting warnings and optionally resolves join errors by unjoining.
    /// Collects warning messages in Messages for display after the transaction.
    /// </summary>
    public class WarningSwallower : IFailuresPreprocessor
    {
        public readonly List<string> Messages = new List<string>();
        public bool UnjoinOnError;

        /// <summary>
        /// Errors that offer an unjoin resolution are resolved only when UnjoinOnError is set.
        /// Every warning is recorded and then deleted. Any other error is left for Revit's normal
        /// handling.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            bool handled = false;
            foreach (FailureMessageAccessor fail in fa.GetFailureMessages())
            {
                if (fail.GetSeverity() == FailureSeverity.Error && UnjoinOnError &&
                    fail.HasResolutionOfType(FailureResolutionType.UnjoinElements))
                {
                    // The German suffix marks messages whose elements were unjoined rather than
                    // just silenced.
                    string msg = fail.GetDescriptionText() + " (su hat entjoined)";
                    if (!Messages.Contains(msg)) Messages.Add(msg);
                    fail.SetCurrentResolutionType(FailureResolutionType.UnjoinElements);
                    fa.ResolveFailure(fail);
                    handled = true;
                }
                else if (fail.GetSeverity() == FailureSeverity.Warning)
                {
                    string text = fail.GetDescriptionText();
                    // Slanted-line warnings get each failing line's endpoints and its angle
                    // deviation appended. Elements without a straight location line add nothing.
                    if (text.IndexOf("slanted", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        foreach (ElementId id in fail.GetFailingElementIds())
                        {
                            Line line = (fa.GetDocument().GetElement(id)?.Location as LocationCurve)?.Curve as Line;
                            if (line == null) continue;
                            XYZ p = line.GetEndPoint(0), q = line.GetEndPoint(1);
                            // 0.3048 converts Revit's internal feet to metres, so 10 ft becomes
                            // 3.048 m.
                            double dx = p.X * 0.3048, dy = p.Y * 0.3048;
                            double ex = q.X * 0.3048, ey = q.Y * 0.3048;
                            double deg = Math.Atan2(ey - dy, ex - dx) * 180 / Math.PI;
                            // This is the distance to the nearest multiple of 45°. For example,
                            // -93° / 45 = -2.07, which rounds to -2, giving -90° and an offset of
                            // 3°.
                            double off = Math.Abs(deg - Math.Round(deg / 45) * 45);
                            text += string.Format(CultureInfo.InvariantCulture,
                                ": Start=({0:F3},{1:F3}) End=({2:F3},{3:F3}) Abweichung von 45° Raster=|{4:F1}°|",
                                dx, dy, ex, ey, off);
                        }
                    }
                    // The coordinates are part of the text, so two different slanted lines yield
                    // two separate messages, while an identical repeat is dropped.
                    if (!Messages.Contains(text)) Messages.Add(text);
                    if (TestHooks.Active)
                    {
                        foreach (ElementId id in fail.GetFailingElementIds())
                        {
                            var e = fa.GetDocument().GetElement(id);
                            var crv = (e?.Location as LocationCurve)?.Curve;
                            // 304.8 converts feet to millimetres, which are rounded for the log.
                            TestHooks.Log("warning-source", string.Concat(new[]
                            {
                                "warning=", text,
                                " category=", e?.Category?.Name ?? "<none>",
                                " element=", id?.ToString(),
                                crv != null
                                    ? string.Format(CultureInfo.InvariantCulture,
                                        " curve={0} {1:F0},{2:F0},{3:F0} -> {4:F0},{5:F0},{6:F0}",
                                        crv.GetType().Name,
                                        crv.GetEndPoint(0).X * 304.8, crv.GetEndPoint(0).Y * 304.8, crv.GetEndPoint(0).Z * 304.8,
                                        crv.GetEndPoint(1).X * 304.8, crv.GetEndPoint(1).Y * 304.8, crv.GetEndPoint(1).Z * 304.8)
                                    : ""
                            }));
                        }
                    }
                    // Deleting the warning is what keeps the dialog from appearing. It must come
                    // after the description and element ids have been read.
                    fa.DeleteWarning(fail);
                }
            }
            // ProceedWithCommit is returned only if at least one error was resolved. Otherwise
            // Continue is returned.
            return handled ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
        }

        /// <summary>
        /// UnjoinOnError starts false, so set it on the returned instance before committing. Read
        /// Messages from the same instance afterwards.
        /// </summary>
        public static WarningSwallower Attach(Transaction t)
        {
            var sw = new WarningSwallower();
            var opts = t.GetFailureHandlingOptions();
            opts.SetFailuresPreprocessor(sw);
            // The changed options only take effect once they are written back to the transaction.
            t.SetFailureHandlingOptions(opts);
            return sw;
        }
    }

    /// <summary>
    /// Minimal xlsx reader using ZipArchive and XDocument.
    /// Reads cell values as strings; the caller decides what is numeric. Value-only: formulas are ignored.
    /// </summary>
    public static class XlsxReader
    {
        /// <summary>Names of all worksheets in workbook order.</summary>
        public static List<string> SheetNames(string path)
        {
            using (var zip = Open(path))
                return ReadSheetIndex(zip).Select(kv => kv.Key).ToList();
        }

        /// <summary>Reads one worksheet by name into a rectangular row grid; missing cells are empty strings.</summary>
        public static List<string[]> ReadSheet(string path, string sheetName)
        {
            using (var zip = Open(path))
            {
                var index = ReadSheetIndex(zip);
                if (!index.TryGetValue(sheetName, out string entry))
                    throw new InvalidOperationException("Worksheet " + sheetName + " was not found.");
                var shared = ReadSharedStrings(zip);
                return ReadSheetRows(ReadXml(zip, entry), shared);
            }
        }

        /// <summary>Tolerant invariant number parse for cell text ("12.5", "12,5"). Empty cells are not numbers.</summary>
        public static bool TryNumber(string text, out double value)
        {
            // The comma becomes a decimal point, so "12,5" parses as 12.5, but "1,234.5" turns
            // into "1.234.5" and fails.
            text = (text ?? "").Trim().Replace(',', '.');
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace Rels = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace PackageRels = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>
        /// FileShare.ReadWrite lets a workbook be read while another program still has it open for
        /// writing.
        /// </summary>
        static ZipArchive Open(string path) => new ZipArchive(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), ZipArchiveMode.Read);

        static XDocument ReadXml(ZipArchive zip, string entry)
        {
            // This falls back to a case-insensitive match when the entry path's casing differs
            // from the expected name.
            var e = zip.GetEntry(entry) ?? zip.Entries.FirstOrDefault(c => string.Equals(c.FullName, entry, StringComparison.OrdinalIgnoreCase));
            // A missing entry yields null, so each caller decides whether that part is required.
            if (e == null) return null;
            using (var s = e.Open()) return XDocument.Load(s);
        }

        // Sheet name -> package entry path. Duplicate names keep the first sheet in workbook order.
        static Dictionary<string, string> ReadSheetIndex(ZipArchive zip)
        {
            var wb = ReadXml(zip, "xl/workbook.xml") ?? throw new InvalidDataException("xl/workbook.xml is missing.");
            var rels = ReadXml(zip, "xl/_rels/workbook.xml.rels");
            var relPath = new Dictionary<string, string>();
            if (rels != null)
                foreach (var r in rels.Descendants(PackageRels + "Relationship"))
                {
                    string target = (string)r.Attribute("Target") ?? "";
                    // Targets are relative to xl/ unless rooted, so "worksheets/sheet1.xml"
                    // becomes "xl/worksheets/sheet1.xml".
                    target = target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target;
                    relPath[(string)r.Attribute("Id")] = target;
                }
            var index = new Dictionary<string, string>();
            int fallback = 1;
            foreach (var s in wb.Descendants(Main + "sheet"))
            {
                string name = (string)s.Attribute("name");
                string id = (string)s.Attribute(Rels + "id");
                // fallback counts every sheet element, including skipped ones, so the nth sheet
                // maps to sheetN.xml.
                string entry = id != null && relPath.TryGetValue(id, out string p) ? p : "xl/worksheets/sheet" + fallback + ".xml";
                // Lookups by sheet name are case-sensitive.
                if (name != null && !index.ContainsKey(name)) index[name] = entry;
                fallback++;
            }
            return index;
        }

        static List<string> ReadSharedStrings(ZipArchive zip)
        {
            var list = new List<string>();
            var doc = ReadXml(zip, "xl/sharedStrings.xml");
            if (doc == null) return list;
            foreach (var si in doc.Root.Elements(Main + "si"))
            {
                var t = TextOf(si);
                // Empty entries are kept so that later shared-string indices still line up.
                list.Add(t);
            }
            return list;
        }

        // Concatenates every <t> fragment below the element, rich-text runs included.
        static string TextOf(XElement e) => string.Concat(e.Descendants(Main + "t").Select(t => t.Value));

        // Reads one <sheet> body. Empty cells are simply absent from the XML, so rows are sparse; we walk
        // the <row r> and <c r> addresses and trim only fully-blank tails so column indices stay stable.
        static List<string[]> ReadSheetRows(XDocument doc, List<string> shared)
        {
            var rowsOut = new List<string[]>();
            // Sparse grid keyed by row number (1-based) then column index; nothing is invented, so a cell that is
            // absent from the XML stays absent and the rectangle is padded with empty strings afterwards.
            var grid = new SortedDictionary<int, Dictionary<int, string>>();
            int maxCol = -1;
            foreach (var row in doc.Descendants(Main + "row"))
            {
                // A row without r follows the previous row, and the first such row is row 1.
                int rowNumber = (int?)row.Attribute("r") ?? (grid.Count == 0 ? 1 : grid.Keys.Last() + 1);
                var rowData = new Dictionary<int, string>();
                int nextCol = 0;
                foreach (var cell in row.Elements(Main + "c"))
                {
                    string addr = (string)cell.Attribute("r");
                    // A cell without r takes the column right after the previous cell.
                    int col = addr != null ? ColumnIndexFromAddress(addr) : nextCol;
                    nextCol = col + 1;
                    string value = CellText(cell, shared);
                    // Empty values are not stored, so maxCol reflects only cells that have
                    // content.
                    if (value.Length > 0)
                    {
                        rowData[col] = value;
                        if (col > maxCol) maxCol = col;
                    }
                }
                // A repeated row number replaces the earlier row.
                grid[rowNumber] = rowData;
            }
            // Pad every row from row 1 through the last listed row to the full column width.
            if (grid.Count == 0) return rowsOut;
            // Rows absent from the sheet below this number come out as all-empty arrays.
            int last = grid.Keys.Last();
            for (int r = 1; r <= last; r++)
            {
                var rowCells = new string[maxCol + 1];
                for (int c = 0; c < rowCells.Length; c++) rowCells[c] = "";
                if (grid.TryGetValue(r, out var rowData))
                    foreach (var kv in rowData) rowCells[kv.Key] = kv.Value;
                rowsOut.Add(rowCells);
            }
            return rowsOut;
        }

        // Value resolution for one cell: inline strings hold their text in <is>, addressable shared strings
        // hold an index in <v>, booleans are "1"/"0", and everything else is raw text that later readers parse.
        static string CellText(XElement cell, List<string> shared)
        {
            string type = (string)cell.Attribute("t");
            if (type == "inlineStr")
                return TextOf(cell).Trim();
            string v = (string)cell.Element(Main + "v");
            if (v == null) return "";
            // An out-of-range shared index falls through and returns the raw index text.
            if (type == "s" && int.TryParse(v, out int idx) && idx >= 0 && idx < shared.Count)
                return shared[idx].Trim();
            if (type == "b") return v == "1" ? "true" : "false";
            return v.Trim();
        }

        // "AA12" -> 26. Reads the leading letters and stops at the first other character.
        static int ColumnIndexFromAddress(string addr)
        {
            int value = 0;
            foreach (char c in addr)
            {
                // For "AA12": A gives 1, then A gives 1*26+1 = 27, the digit stops the loop, and
                // the result is 26.
                if (c >= 'A' && c <= 'Z') value = value * 26 + (c - 'A' + 1);
                else if (c >= 'a' && c <= 'z') value = value * 26 + (c - 'a' + 1);
                else break;
            }
            return value - 1;
        }
    }
}
