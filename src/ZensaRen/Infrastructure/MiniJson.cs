/*
 * Converts between JSON text and plain .NET values. A recursive reader walks the text through one
 * shared index, and a recursive writer appends to a single StringBuilder. Parse reads exactly one
 * value and accepts only whitespace after it; every syntax problem surfaces as a FormatException
 * that names the character position. The Str, Num, Bool and List helpers read one key of a parsed
 * object. When the key is missing or holds another kind of value they give null (or false) instead
 * of throwing, so callers can probe settings without type checks.
 */
using System.Collections;
using System.Globalization;
using System.Text;

namespace ZensaRen.Infrastructure;

/// <summary>
/// Small JSON reader and writer for settings, chats and the AI wire formats: objects read as
/// Dictionary&lt;string, object&gt;, arrays as List&lt;object&gt;, numbers as double.
/// </summary>
public static class MiniJson
{
    public static object Parse(string text)
    {
        int i = 0;
        // A null text is read as empty, so it throws "Unexpected end of JSON" here, before the
        // SkipSpace call and length check below would dereference it.
        object value = ReadValue(text ?? "", ref i);
        SkipSpace(text, ref i);
        // Trailing content fails: "1 2" reads 1, skips the space and stops at index 2.
        if (i != text.Length) throw new FormatException("Unexpected text at " + i);
        return value;
    }

    public static string Write(object value)
    {
        var sb = new StringBuilder();
        WriteValue(sb, value);
        return sb.ToString();
    }

    /// <summary>The value as text; a number comes back in invariant form. Null when missing.</summary>
    public static string Str(Dictionary<string, object> d, string key)
    {
        // Gives null for a missing key, a null key or an explicit JSON null. The "R" format keeps
        // doubles round-trippable, e.g. 0.1 gives "0.1" and 1e21 gives "1E+21".
        if (d == null || key == null || !d.TryGetValue(key, out var v) || v == null) return null;
        return v is string s ? s : v is double n ? n.ToString("R", CultureInfo.InvariantCulture)
            : v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public static double? Num(Dictionary<string, object> d, string key)
    {
        if (d == null || key == null || !d.TryGetValue(key, out var v) || v == null) return null;
        // Parsed numbers always arrive as double. Other numeric types set by code are converted,
        // and a numeric string such as "2.5" parses with invariant culture; booleans, lists,
        // objects and non-numeric strings give null.
        if (v is double n) return n;
        if (v is IConvertible && !(v is string) && !(v is bool)) return Convert.ToDouble(v, CultureInfo.InvariantCulture);
        return v is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : null;
    }

    /// <summary>
    /// True only for a stored boolean true; the string "true", the number 1 and a missing key all
    /// give false.
    /// </summary>
    public static bool Bool(Dictionary<string, object> d, string key)
        => d != null && key != null && d.TryGetValue(key, out var v) && v is bool b && b;

    /// <summary>
    /// Null when the key is missing or holds anything other than a parsed array.
    /// </summary>
    public static List<object> List(Dictionary<string, object> d, string key)
        => d != null && key != null && d.TryGetValue(key, out var v) ? v as List<object> : null;

    private static void SkipSpace(string t, ref int i)
    {
        while (i < t.Length && char.IsWhiteSpace(t[i])) i++;
    }

    /// <summary>
    /// Reads one value at i (after any whitespace) and leaves i just past it. All levels share the
    /// same index, which is how an object or array continues where its inner value ended.
    /// </summary>
    private static object ReadValue(string t, ref int i)
    {
        SkipSpace(t, ref i);
        if (i >= t.Length) throw new FormatException("Unexpected end of JSON");
        char c = t[i];
        if (c == '{')
        {
            var d = new Dictionary<string, object>();
            i++; SkipSpace(t, ref i);
            if (i < t.Length && t[i] == '}') { i++; return d; }
            while (true)
            {
                SkipSpace(t, ref i);
                if (i >= t.Length || t[i] != '"') throw new FormatException("Expected a key at " + i);
                string key = ReadString(t, ref i);
                SkipSpace(t, ref i);
                Expect(t, ref i, ':');
                // A repeated key overwrites the earlier value, so the last one wins.
                d[key] = ReadValue(t, ref i);
                SkipSpace(t, ref i);
                // After a comma the loop demands another key, so a trailing comma as in {"a":1,}
                // fails with "Expected a key".
                if (i < t.Length && t[i] == ',') { i++; continue; }
                Expect(t, ref i, '}');
                return d;
            }
        }
        if (c == '[')
        {
            var list = new List<object>();
            i++; SkipSpace(t, ref i);
            if (i < t.Length && t[i] == ']') { i++; return list; }
            while (true)
            {
                list.Add(ReadValue(t, ref i));
                SkipSpace(t, ref i);
                // A trailing comma as in [1,] hands ']' to ReadValue, which finds no number there
                // and throws "Bad value".
                if (i < t.Length && t[i] == ',') { i++; continue; }
                Expect(t, ref i, ']');
                return list;
            }
        }
        if (c == '"') return ReadString(t, ref i);
        // Literals must match exactly and case-sensitively; a prefix such as "tru" falls through
        // to the number scan and fails there.
        if (Word(t, ref i, "true")) return true;
        if (Word(t, ref i, "false")) return false;
        if (Word(t, ref i, "null")) return null;
        int start = i;
        while (i < t.Length && "+-0123456789.eE".IndexOf(t[i]) >= 0) i++;
        if (start == i || !double.TryParse(t.AsSpan(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double num))
            throw new FormatException("Bad value at " + start);
        return num;
    }

    /// <summary>
    /// CompareOrdinal compares at most word.Length characters and reports a difference when the
    /// text ends early, so no separate bounds check is needed; i moves only on a match.
    /// </summary>
    private static bool Word(string t, ref int i, string word)
    {
        if (string.CompareOrdinal(t, i, word, 0, word.Length) != 0) return false;
        i += word.Length;
        return true;
    }

    private static void Expect(string t, ref int i, char c)
    {
        if (i >= t.Length || t[i] != c) throw new FormatException("Expected '" + c + "' at " + i);
        i++;
    }

    private static string ReadString(string t, ref int i)
    {
        var sb = new StringBuilder();
        // Skips the opening quote, which the caller has already checked.
        i++;
        while (true)
        {
            if (i >= t.Length) throw new FormatException("Unterminated string");
            char c = t[i++];
            if (c == '"') return sb.ToString();
            if (c != '\\') { sb.Append(c); continue; }
            if (i >= t.Length) throw new FormatException("Unterminated string");
            char e = t[i++];
            switch (e)
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'u':
                    if (i + 4 > t.Length) throw new FormatException("Bad escape");
                    // Four hex digits give one UTF-16 code unit. A character outside the basic
                    // plane arrives as two escapes and is rebuilt by appending both halves in
                    // turn. Bad hex digits make int.Parse throw FormatException.
                    sb.Append((char)int.Parse(t.AsSpan(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    i += 4; break;
                // Any escape not listed keeps the character after the backslash, which is how \",
                // \\ and \/ are read.
                default: sb.Append(e); break;
            }
        }
    }

    private static void WriteValue(StringBuilder sb, object v)
    {
        // Case order matters: strings and dictionaries are tested before the general IEnumerable
        // case, since a string enumerates as chars and a dictionary as entries. Anything unmatched
        // is written as its invariant text in quotes.
        switch (v)
        {
            case null: sb.Append("null"); break;
            case string s: WriteString(sb, s); break;
            case bool b: sb.Append(b ? "true" : "false"); break;
            // NaN and infinities have no JSON form and are written as null, so they read back as
            // null rather than as a number.
            case double d: sb.Append(double.IsFinite(d) ? d.ToString("R", CultureInfo.InvariantCulture) : "null"); break;
            case float f: sb.Append(float.IsFinite(f) ? f.ToString("R", CultureInfo.InvariantCulture) : "null"); break;
            case char ch: WriteString(sb, ch.ToString()); break;
            case Enum en: WriteString(sb, en.ToString()); break;
            // Only integer types and decimal take this path. Other IFormattable values such as
            // DateTime fall to the default case and become quoted strings.
            case IFormattable n when v is int or long or short or byte or uint or ulong or ushort or sbyte or decimal:
                sb.Append(n.ToString(null, CultureInfo.InvariantCulture)); break;
            case IDictionary dict:
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // Keys of any type are written as their invariant text, e.g. an int key 3
                    // becomes "3", so they always read back as strings.
                    WriteString(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    WriteValue(sb, e.Value);
                }
                sb.Append('}'); break;
            case IEnumerable items:
                sb.Append('[');
                bool firstItem = true;
                foreach (object item in items)
                {
                    if (!firstItem) sb.Append(',');
                    firstItem = false;
                    WriteValue(sb, item);
                }
                sb.Append(']'); break;
            default: WriteString(sb, Convert.ToString(v, CultureInfo.InvariantCulture)); break;
        }
    }

    private static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}
