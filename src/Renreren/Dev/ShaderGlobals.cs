/*
 * Records, in one table per process, each shader global name this code registers, with its kind
 * and the types that registered it, and returns Unity's property id for the name. The
 * FloatId-style helpers all go through Id, which finds the registering type from the call stack
 * and merges it into the entry. Json later walks the same table, reads each global's live value
 * from Shader by its recorded kind, and writes everything as one JSON object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Renreren.Dev
{
    // Registry of the shader globals our code sets. It is kept in the AppDomain, so every
    // assembly in the process sees the same table, and it can be dumped as JSON with the
    // current value of each global.
    public static class ShaderGlobals
    {
        // AppDomain data slot shared by every assembly in the process:
        // "name" -> "kind|Caller, Caller"
        public const string TableKey = "renreren.shaderglobals";

        public static int FloatId(string name)   => Id(name, "float");
        public static int ColorId(string name)   => Id(name, "color");
        public static int VectorId(string name)  => Id(name, "vector");
        public static int VectorsId(string name) => Id(name, "vectors");
        public static int TextureId(string name) => Id(name, "texture");

        /// <summary>
        /// Creates the table on first use. If the slot is empty or holds any other type, a new
        /// ordinal (case-sensitive) dictionary replaces it there.
        /// </summary>
        private static Dictionary<string, string> Table()
        {
            if (!(AppDomain.CurrentDomain.GetData(TableKey) is Dictionary<string, string> t))
            {
                t = new Dictionary<string, string>(StringComparer.Ordinal);
                AppDomain.CurrentDomain.SetData(TableKey, t);
            }
            return t;
        }

        private static int Id(string name, string kind)
        {
            string ns = "?";
            try
            {
                // Caller's type name, for diagnostics only.
                StackFrame frame = new StackFrame(2/*Id <- the registering call*/, false);
                // Frame 0 is Id and frame 1 is the FloatId-style wrapper, so frame 2 is the code
                // that called the wrapper. Any failure here leaves the name as "?".
                Type type = frame.GetMethod()?.DeclaringType;
                while (type?.DeclaringType != null && type.Name.StartsWith("<", StringComparison.Ordinal))
                {
                    type = type.DeclaringType; // step out of compiler-generated nested types
                }
                ns = type?.Name ?? "?";
            }
            catch { }

            Dictionary<string, string> table = Table();
            // Callers build up without repeats: an entry "float|Rings" registered again from Stars
            // becomes "float|Rings, Stars", and registered again from Rings stays as it is. The
            // kind is always replaced by the latest one.
            if (table.TryGetValue(name, out string entry) && entry.IndexOf('|') > 0)
            {
                string callers = entry.Substring(entry.IndexOf('|') + 1);
                if (!callers.Split(new[] { ", " }, StringSplitOptions.None).Contains(ns))
                    ns = callers + ", " + ns;
            }
            table[name] = kind + "|" + ns;
            return UnityEngine.Shader.PropertyToID(name);
        }

        // "name": {"kind": "...", "by": "...", "value": ...} -- numbers are written with
        // InvariantCulture, colours as "#RRGGBB".
        public static string Json()
        {
            var pairs = new List<string>();
            // Entries are sorted by name in ordinal order, so the output order does not depend on
            // the order of registration.
            foreach (KeyValuePair<string, string> e in Table().OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                // Field 0 is the kind; a value with no bar gives "?" for the callers.
                string[] kv = e.Value.Split(new[] { '|' });
                pairs.Add(Q(e.Key) + ":{\"kind\":" + Q(kv[0]) + ",\"by\":" + Q(kv.Length > 1 ? kv[1] : "?")
                          + ",\"value\":" + Read(e.Key, kv[0]) + "}");
            }
            return "{" + string.Join(",", pairs) + "}";
        }

        private static string Read(string name, string kind)
        {
            switch (kind)
            {
            case "color":
            {
                Color c = Shader.GetGlobalColor(name);
                string hex = "#" + ColorUtility.ToHtmlStringRGB(c);
                // When any channel is above 1.001, " x" and the largest component are appended,
                // e.g. " x2.5".
                return Q(hex + (c.maxColorComponent > 1.001f ? " x" + N(c.maxColorComponent) : ""));
            }
            case "vector":
                return V(Shader.GetGlobalVector(name));
            case "vectors":
            {
                Vector4[] arr = Shader.GetGlobalVectorArray(name);
                // Zero vectors count as empty slots. "used" counts the rest, and at most four of
                // them are printed.
                var used = arr == null ? new List<Vector4>() : arr.Where(v => v != Vector4.zero).ToList();
                return "{\"slots\":" + (arr?.Length ?? 0) + ",\"used\":" + used.Count
                       + ",\"first\":[" + string.Join(",", used.Take(4).Select(V)) + "]}";
            }
            case "texture":
            {
                Texture t = Shader.GetGlobalTexture(name);
                // The texture test is Unity's null check, so a missing or destroyed texture prints
                // as an empty string.
                return Q(t ? t.name + string.Format(" ({0}x{1})", t.width, t.height) : "");
            }
            default:
                return N(Shader.GetGlobalFloat(name));
            }
        }
        private static string V(Vector4 v) => "[" + N(v.x) + "," + N(v.y) + "," + N(v.z) + "," + N(v.w) + "]";
        /// <summary>
        /// Non-finite values print as 0 so the output stays valid JSON. At most three decimals are
        /// kept: 1.23456 gives "1.235" and 2 gives "2".
        /// </summary>
        private static string N(float v) => (float.IsNaN(v) || float.IsInfinity(v) ? 0f : v).ToString("0.###", CultureInfo.InvariantCulture);
        private static string Q(string s)
        {
            var sb = new StringBuilder("\"");
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4"));
                else sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }
    }
}
