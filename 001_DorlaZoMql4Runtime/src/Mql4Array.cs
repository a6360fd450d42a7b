using System;
using System.Collections.Generic;
using System.Globalization;

namespace DorlaZo.Mql4Runtime
{
    /// <summary>
    /// A runtime MQL4 array: homogeneous storage of boxed elements (int/double/string/bool) or
    /// boxed <see cref="Mql4Struct"/> for array-of-struct. Out-of-range reads return a default
    /// element (the lenient policy — never throws); out-of-range writes grow the array.
    /// </summary>
    public sealed class Mql4Array
    {
        public string ElemType { get; }
        public List<object> Elements { get; }
        /// <summary>Struct descriptor (<c>Name;f:t,...</c>) when this is an array of struct,
        /// else null. New elements are then created as struct instances.</summary>
        public string? StructDesc { get; set; }

        /// <summary>
        /// Each call builds a fresh struct instance, so grown or default struct elements never
        /// share state.
        /// </summary>
        private object ElemDefault()
            => StructDesc == null ? Default(ElemType) : Mql4Struct.FromDescriptor(StructDesc);

        public Mql4Array(string elemType, int size)
        {
            // A null or empty type name falls back to double, matching the fallback in Default.
            ElemType = string.IsNullOrEmpty(elemType) ? "double" : elemType;
            if (size < 0) size = 0;
            Elements = new List<object>(size);
            for (int i = 0; i < size; i++) Elements.Add(ElemDefault());
        }

        public int Length => Elements.Count;
        public string TypeLabel => $"{ElemType}[{Elements.Count}]";

        /// <summary>Zero value for an MQL scalar type name (also used for struct fields).</summary>
        public static object Default(string t) => t switch
        {
            "int" or "datetime" or "color" => 0,
            "double" or "float" => 0.0,
            "string" => "",
            "bool" => false,
            _ => 0.0,
        };

        /// <summary>Lenient read: out-of-range returns the element default (never throws).</summary>
        public object Get(int i) => i < 0 || i >= Elements.Count ? ElemDefault() : Elements[i];

        public void Set(int i, object v)
        {
            // Negative indices are ignored silently, so writes stay lenient like reads.
            if (i < 0) return;
            // Writing at index 9 into a 3-element array grows it to 10, filling 3 to 8 with
            // defaults.
            if (i >= Elements.Count) Resize(i + 1);
            Elements[i] = v;
        }

        public void Resize(int n)
        {
            if (n < 0) n = 0;
            // Shrinking drops trailing elements; growing appends fresh defaults, so n of zero
            // empties the array.
            if (n < Elements.Count) Elements.RemoveRange(n, Elements.Count - n);
            else while (Elements.Count < n) Elements.Add(ElemDefault());
        }

        /// <summary>Element scalars (structs inline) for display.</summary>
        public List<string> FormatElements(int max, out bool truncated)
        {
            // Truncation is reported whenever elements exceed max; a negative max would throw in
            // the List constructor.
            truncated = Elements.Count > max;
            int n = Math.Min(max, Elements.Count);
            var list = new List<string>(n);
            for (int i = 0; i < n; i++) list.Add(FormatScalar(Elements[i]));
            return list;
        }
        public string FormatInline(int max)
        {
            var list = FormatElements(max, out bool trunc);
            // The suffix counts the elements left out; with 12 elements and max 5 it reads ", …+7
            // more".
            return "[" + string.Join(", ", list) + (trunc ? $", …+{Elements.Count - max} more" : "") + "]";
        }

        /// <summary>
        /// Doubles print with at most five decimals in invariant culture, so 1.234567 shows as
        /// "1.23457" whatever the locale.
        /// </summary>
        internal static string FormatScalar(object? v)
            => v switch
            {
                null => "0",
                string s => "\"" + s + "\"",
                bool b => b ? "true" : "false",
                double d => d.ToString("0.#####", CultureInfo.InvariantCulture),
                Mql4Struct st => st.FormatInline(),
                _ => v.ToString() ?? "",
            };
    }
}
