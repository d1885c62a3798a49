/*
 * Wraps JavaScriptSerializer's untyped output in small accessors that turn a wrong shape into
 * FormatException and a missing key into a caller-supplied fallback, so manifest parsing never
 * casts raw objects itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace HomesteadUpdater
{
    // Thin helpers over the framework serializer so parsing is generic.
    // Everything comes back as string, double, bool, Dictionary or List.
    internal static class Json
    {
        public static object Parse(string text)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            return js.DeserializeObject(text);
        }

        public static Dictionary<string, object> Obj(object value)
        {
            Dictionary<string, object> d = value as Dictionary<string, object>;
            // A missing or null value also throws, so Obj(Get(d, key)) requires the key to be
            // present.
            if (d == null) throw new FormatException("expected a JSON object");
            return d;
        }

        public static List<object> Arr(object value)
        {
            List<object> list = AsList(value);
            if (list == null) throw new FormatException("expected a JSON array");
            return list;
        }

        // Accepts a List<object> or the array type the serializer produces for
        // some shapes.
        public static List<object> AsList(object value)
        {
            List<object> list = value as List<object>;
            if (list != null) return list;
            object[] arr = value as object[];
            if (arr != null) return new List<object>(arr);
            IEnumerable enumerable = value as IEnumerable;
            // A string is an IEnumerable of char, so it is excluded explicitly; otherwise "abc"
            // would become a list of three characters.
            if (enumerable == null || value is string) return null;
            List<object> copy = new List<object>();
            foreach (object o in enumerable) copy.Add(o);
            return copy;
        }

        // A missing key reads as "", the starting value of every string field in a manifest.
        public static string Str(Dictionary<string, object> d, string key)
        {
            return Str(d, key, "");
        }

        public static string Str(Dictionary<string, object> d, string key, string fallback)
        {
            object v;
            if (d != null && d.TryGetValue(key, out v) && v != null)
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            return fallback;
        }

        public static long Num(Dictionary<string, object> d, string key, long fallback)
        {
            object v;
            if (d != null && d.TryGetValue(key, out v) && v != null)
            {
                // Convert accepts any numeric type and numeric strings such as "42"; fractional
                // values are rounded, and a non-numeric or out-of-range value falls back.
                try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            return fallback;
        }

        public static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static string Escape(string s)
        {
            if (s == null) return "";
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again: a"b becomes a\"b. Only these two characters are escaped.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
