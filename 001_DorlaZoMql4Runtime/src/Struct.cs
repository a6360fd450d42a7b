/*
 * Holds a struct instance as an ordered field-name list plus an ordinal-keyed value dictionary,
 * built by parsing a "Name;field:type,..." descriptor. Field defaults come from Mql4Array.Default,
 * and FormatInline renders values in FieldNames order through Mql4Array.FormatScalar, so the two
 * collections must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DorlaZo.Mql4Runtime
{
    /// <summary>
    /// A runtime MQL4 struct instance: a field-name → boxed value dictionary, built from a
    /// descriptor string (<c>Name;f:t,f:t</c>).
    /// </summary>
    public sealed class Mql4Struct
    {
        public string TypeName { get; }
        public List<string> FieldNames { get; } = new List<string>();
        public Dictionary<string, object?> Values { get; } = new Dictionary<string, object?>(StringComparer.Ordinal);

        public Mql4Struct(string typeName) => TypeName = typeName;

        public static Mql4Struct FromDescriptor(string desc)
        {
            int semi = desc.IndexOf(';');
            var s = new Mql4Struct(semi >= 0 ? desc.Substring(0, semi) : desc);
            // Fields are parsed only when the semicolon is not the last character. For example,
            // "Bar;a:int,b" yields a = 0 and b = 0.0, since a segment without a colon defaults to
            // double.
            if (semi >= 0 && semi < desc.Length - 1)
            {
                foreach (var seg in desc.Substring(semi + 1).Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = seg.IndexOf(':');
                    string fname = colon >= 0 ? seg.Substring(0, colon) : seg;
                    string ftype = colon >= 0 ? seg.Substring(colon + 1) : "double";
                    // A repeated field name keeps its first type and position.
                    if (!s.Values.ContainsKey(fname))
                    {
                        s.FieldNames.Add(fname);
                        s.Values[fname] = Mql4Array.Default(ftype);
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// A missing field reads as 0.0 instead of throwing.
        /// </summary>
        public object? Get(string field) => Values.TryGetValue(field, out var v) ? v : 0.0;
        public void Set(string field, object? v)
        {
            // New names are appended so FormatInline also shows fields added after construction.
            if (!Values.ContainsKey(field)) FieldNames.Add(field);
            Values[field] = v;
        }

        public string TypeLabel => string.IsNullOrEmpty(TypeName) ? "struct" : "struct " + TypeName;
        public string FormatInline()
        {
            var sb = new StringBuilder("{");
            for (int i = 0; i < FieldNames.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                var f = FieldNames[i];
                sb.Append(f).Append(": ").Append(Mql4Array.FormatScalar(Values.TryGetValue(f, out var v) ? v : null));
            }
            return sb.Append('}').ToString();
        }
    }
}
