/*
 * Builds a minimal single-sheet .xlsx package by hand. WriteWorkbook opens a new zip archive at
 * the path and adds fixed package parts taken from Localization.Strings, then the workbook part
 * with the cleaned sheet name inserted, and last the worksheet XML built row by row. ColumnName
 * turns each zero-based column index into Excel letters for the cell reference. EscapeXml escapes
 * text placed into the XML, and WriteEntry writes each part as one UTF-8 zip entry.
 */
namespace Licensing
{
    internal static class XlsxWriter
    {
        /// <summary>Escribe un libro .xlsx de una sola hoja con las filas dadas; la primera fila lleva su propio estilo.</summary>
        public static void WriteWorkbook(string path, string sheetName, System.Collections.Generic.List<object[]> rows)
        {
            // Any character of the sheet name (or of the PN() string when sheetName is null) that
            // appears in the aCE() string is dropped, and at most 31 remain, the sheet-name length
            // Excel accepts.
            string name = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(System.Linq.Enumerable.Where(sheetName ?? Localization.Strings.PN(), (char c) => Localization.Strings.aCE().IndexOf(c) < 0), 31)));
            // If filtering removed every character, the PN() string is used as the name.
            if (name.Length == 0) { name = Localization.Strings.PN(); }
            if (System.IO.File.Exists(path)) { System.IO.File.Delete(path); }
            // The archive is completed when it is disposed at the end of this using block, after
            // the worksheet entry is written.
            using (var zip = new System.IO.Compression.ZipArchive(System.IO.File.Create(path), System.IO.Compression.ZipArchiveMode.Create))
            {
                WriteEntry(zip, Localization.Strings.PQ(), Localization.Strings.Pq());
                WriteEntry(zip, Localization.Strings.PR(), Localization.Strings.Pr());
                WriteEntry(zip, Localization.Strings.IG(), Localization.Strings.PS() + EscapeXml(name) + Localization.Strings.Ps());
                WriteEntry(zip, Localization.Strings.IH(), Localization.Strings.PT());
                WriteEntry(zip, Localization.Strings.Pt(), Localization.Strings.PU());
                var sheet = new System.Text.StringBuilder();
                sheet.Append(Localization.Strings.Pu());
                for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                {
                    sheet.Append(Localization.Strings.PV()).Append(rowIndex + 1).Append(Localization.Strings.Pv());
                    // A null row still emits an empty row element, so later row numbers stay
                    // aligned with list positions.
                    var cells = rows[rowIndex] ?? new object[0];
                    for (int col = 0; col < cells.Length; col++)
                    {
                        string cellRef = ColumnName(col) + (rowIndex + 1);
                        // Only the first row gets the PW() style; every other cell gets the Cb()
                        // style.
                        string style = rowIndex == 0 ? Localization.Strings.PW() : Localization.Strings.Cb();
                        object value = cells[col];
                        // Only these five numeric types are written as numbers, through double;
                        // other values, including short or byte, take the text branch.
                        if (value is int || value is long || value is double || value is float || value is decimal)
                        {
                            sheet.Append(Localization.Strings.Pw()).Append(cellRef).Append(Localization.Strings.PX()).Append(style).Append(Localization.Strings.Px()).Append(System.Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture).ToString(Localization.Strings.fp(), System.Globalization.CultureInfo.InvariantCulture)).Append(Localization.Strings.PY());
                        }
                        else
                        {
                            sheet.Append(Localization.Strings.Pw()).Append(cellRef).Append(Localization.Strings.Py()).Append(style).Append(Localization.Strings.PZ()).Append(EscapeXml(System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? Localization.Strings.Cb())).Append(Localization.Strings.Pz());
                        }
                    }
                    sheet.Append(Localization.Strings.pA());
                }
                sheet.Append(Localization.Strings.pa());
                WriteEntry(zip, Localization.Strings.pB(), sheet.ToString());
            }
        }
        private static string ColumnName(int index)
        {
            // índice de columna 0-based -> letra(s) de Excel
            string result = Localization.Strings.Cb();
            index++;
            // Bijective base 26: index 0 becomes 1 and yields A. Index 27 becomes 28, which gives
            // B from 27 % 26 = 1, then A from 27 / 26 = 1, so the result is AB.
            while (index > 0) { char letter = (char)(65 + ((index - 1) % 26)); result = letter + result; index = (index - 1) / 26; }
            return result;
        }
        /// <summary>
        /// The replacements run in sequence, each on the output of the one before, so their order
        /// decides whether text inserted by an earlier replacement is escaped again.
        /// </summary>
        private static string EscapeXml(string text) => text.Replace(Localization.Strings.pb(), Localization.Strings.pC()).Replace(Localization.Strings.pc(), Localization.Strings.pD()).Replace(Localization.Strings.pd(), Localization.Strings.pE()).Replace(Localization.Strings.PX(), Localization.Strings.pe());
        /// <summary>
        /// The writer is disposed before returning because a ZipArchive in Create mode allows only
        /// one open entry at a time; the encoding writes no byte-order mark.
        /// </summary>
        private static void WriteEntry(System.IO.Compression.ZipArchive zip, string entryName, string content) { using (var writer = new System.IO.StreamWriter(zip.CreateEntry(entryName).Open(), new System.Text.UTF8Encoding(false))) { writer.Write(content); } }
    }
}
