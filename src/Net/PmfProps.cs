/*
 * Reads Photon room and player properties leniently, turning whatever numeric, text, boolean or
 * enum form a value arrives in into the requested type and falling back to the caller's default
 * instead of throwing. For writing, Clean keeps only keys PmfKeys.IsPmf accepts and passes each
 * value through Normalize, which widens small unsigned types, unpacks enums and recurses into
 * object[] and Hashtable, rejecting anything else with a message. CheckBudget merges the current
 * and incoming pmf.* properties the way an update applies them and warns through NetDiag when the
 * EstimateBytes totals exceed fixed limits. Same and Matches compare values structurally, and
 * Describe renders values for their messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ExitGames.Client.Photon;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LorviNex.Net
{
    /// <summary>
    /// Zugriff auf Raum-/Spielereigenschaften – tolerant gegenüber den Typen, in denen ein Wert ankommt
    /// (Ganzzahlen verschiedener Breite, Gleitkomma, Text, Enums).
    ///
    /// Die Lesehilfen werfen nie: wird ein Wert nicht angenommen, liefern sie den Standardwert.
    /// </summary>
    internal static class PmfProps
    {
        /// <summary>
        /// All parsing and formatting go through the invariant culture, so a decimal point is
        /// always '.' whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// False for a null table, a missing key, or a key stored with a null value.
        /// </summary>
        internal static bool Has(Hashtable h, string key)
            => h != null && h.TryGetValue(key, out object v) && v != null;

        /// <summary>
        /// Returns null both for a missing key and for a stored null, so callers that must tell
        /// these apart use Has.
        /// </summary>
        internal static object Get(Hashtable h, string key)
            => h != null && h.TryGetValue(key, out object v) ? v : null;

        internal static int Int(Hashtable h, string key, int def = 0)
        {
            object v = Get(h, key);
            switch (v)
            {
                case int i:    return i;
                case byte b:   return b;
                case short s:  return s;
                // Values outside the int range give def rather than wrapping around.
                case long l:   return l >= int.MinValue && l <= int.MaxValue ? (int)l : def;
                // NaN and out-of-range floats give def; the cast truncates toward zero, so 3.9f
                // gives 3 and -3.9f gives -3.
                case float f:  return !float.IsNaN(f) && f >= -2.1474836E9f && f <= 2.1474836E9f ? (int)f : def;
                case double d: return !double.IsNaN(d) && d >= -2.147483648E9 && d <= 2.147483647E9 ? (int)d : def;
                // A bool gives def rather than 0 or 1, even though Bool accepts ints.
                case bool _:   return def;
                case string s:
                    // Integer style allows surrounding whitespace and a leading sign but no
                    // decimal point or thousands separator, so "12.0" gives def.
                    return int.TryParse(s, NumberStyles.Integer, Inv, out int r) ? r : def;
                case Enum e:
                    // Convert.ToInt32 throws when the enum's underlying value does not fit in an
                    // int, and that case also gives def.
                    try { return Convert.ToInt32(e, Inv); } catch { return def; }
                default:       return def;
            }
        }

        internal static long Long(Hashtable h, string key, long def = 0L)
        {
            object v = Get(h, key);
            switch (v)
            {
                case long l:   return l;
                case int i:    return i;
                case byte b:   return b;
                case short s:  return s;
                // Same NaN and range guard as Int, widened to the long range.
                case float f:  return !float.IsNaN(f) && f >= -9.2233720E18f && f <= 9.2233720E18f ? (long)f : def;
                case double d: return !double.IsNaN(d) && d >= -9.223372036854776E18 && d <= 9.223372036854776E18 ? (long)d : def;
                case string s:
                    return long.TryParse(s, NumberStyles.Integer, Inv, out long r) ? r : def;
                case Enum e:
                    try { return Convert.ToInt64(e, Inv); } catch { return def; }
                default:       return def;
            }
        }

        /// <summary>
        /// Unlike Int and Long, there are no bool or enum cases, so those types give def.
        /// </summary>
        internal static double Double(Hashtable h, string key, double def = 0.0)
        {
            object v = Get(h, key);
            switch (v)
            {
                // NaN and infinities pass through unchanged.
                case double d: return d;
                case float f:  return f;
                case int i:    return i;
                case long l:   return l;
                case byte b:   return b;
                case short s:  return s;
                case string s:
                    // Float style accepts a sign, '.' and an exponent: "1.5e3" gives 1500, while
                    // "1,5" fails and gives def.
                    return double.TryParse(s, NumberStyles.Float, Inv, out double r) ? r : def;
                default:       return def;
            }
        }

        internal static bool Bool(Hashtable h, string key, bool def = false)
        {
            object v = Get(h, key);
            // Only bool, byte, int and string are read; short, long and floating values give def.
            switch (v)
            {
                case bool b:   return b;
                case byte b:   return b != 0;
                case int i:    return i != 0;
                case string s:
                    // bool.TryParse ignores case and surrounding whitespace, so " True " works;
                    // after that only "1" and "0" are recognised.
                    if (bool.TryParse(s, out bool parsed)) return parsed;
                    return s == "1" ? true : s == "0" ? false : def;
                default:       return def;
            }
        }

        /// <summary>Text; andere Werte werden invariant formatiert.</summary>
        internal static string Str(Hashtable h, string key, string def = "")
        {
            object v = Get(h, key);
            // A missing key and a stored null both give def.
            if (v == null) return def;
            if (v is string s) return s;
            // Numbers are formatted invariantly, so 1.5 becomes "1.5".
            if (v is IFormattable f) return f.ToString(null, Inv);
            return v.ToString();
        }

        // ------------------------------------------------------------------
        // Arrays / Hashtables
        // ------------------------------------------------------------------

        internal static bool Same(object a, object b)
        {
            // Structural equality: arrays compare element by element and hashtables entry by
            // entry, both recursively through Same.
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            if (a is Array aa && b is Array bb)
            {
                // The runtime array types must match, so int[] {1} and object[] {1} differ.
                if (aa.Length != bb.Length || aa.GetType() != bb.GetType()) return false;
                for (int i = 0; i < aa.Length; i++) if (!Same(aa.GetValue(i), bb.GetValue(i))) return false;
                return true;
            }
            if (a is Hashtable ha && b is Hashtable hb)
            {
                if (ha.Count != hb.Count) return false;
                foreach (DictionaryEntry e in ha)
                    if (!hb.TryGetValue(e.Key, out object o) || !Same(e.Value, o)) return false;
                return true;
            }
            // Boxed values of different types are unequal here, so int 1 and long 1 do not match.
            return Equals(a, b);
        }

        /// <summary>Prüft, ob die tatsächlichen Eigenschaften die Erwartung decken (Werte verglichen).</summary>
        internal static bool Matches(Hashtable current, Hashtable expected, out string differs)
        {
            differs = null;
            // Only keys in expected are checked, and extra keys in current are ignored.
            if (expected == null) return true;
            foreach (DictionaryEntry e in expected)
            {
                object have = current != null && current.TryGetValue(e.Key, out object v) ? v : null;
                // An expected null means the key must be missing or stored as null.
                bool same = e.Value == null ? have == null : Same(have, e.Value);
                // Only the first mismatch in enumeration order is reported.
                if (!same) { differs = $"{e.Key} ist {Describe(have)}, erwartet {Describe(e.Value)}"; return false; }
            }
            return true;
        }

        // ------------------------------------------------------------------
        // Schreiben
        // ------------------------------------------------------------------

        /// <summary>
        /// Lässt nur pmf.*-Schlüssel mit Werten durch, die die Serialisierung versteht.
        /// Zugelassen: die Grundarten, Arrays aus Grundarten, object[] und Hashtables daraus (rekursiv).
        /// </summary>
        internal static Hashtable Clean(Hashtable props, string label, out string problem)
        {
            problem = null;
            // Null or empty input gives null with a message instead of an empty table.
            if (props == null || props.Count == 0) { problem = "keine Eigenschaften übergeben"; return null; }
            Hashtable ok = new Hashtable(props.Count);
            List<string> skipped = null;
            foreach (DictionaryEntry e in props)
            {
                // Foreign keys are skipped rather than treated as errors, and are collected so
                // they produce a single warning.
                if (!PmfKeys.IsPmf(e.Key))
                {
                    (skipped ??= new List<string>()).Add(e.Key == null ? "null" : Convert.ToString(e.Key, Inv));
                    continue;
                }
                // One value that cannot be normalized rejects the whole set, so no partial table
                // is returned.
                if (!Normalize(e.Value, out object v, out string why)) { problem = $"{e.Key}: {why}"; return null; }
                ok[e.Key] = v;
            }
            if (skipped != null)
                NetDiag.Warn(label + ": fremde Schlüssel fasst die Mod nie an – ausgelassen: "
                             + string.Join(", ", skipped) + ".");
            // Input made up only of foreign keys also gives null.
            if (ok.Count == 0) { problem = "kein pmf.*-Schlüssel übrig"; return null; }
            return ok;
        }

        internal static bool Normalize(object value, out object result, out string problem)
        {
            // Result starts as the input, so accepted types are returned as the same object.
            problem = null; result = value;
            switch (value)
            {
                case null:
                case bool _: case byte _: case short _: case int _: case long _:
                case float _: case double _: case string _:
                case byte[] _: case bool[] _: case short[] _: case int[] _: case long[] _: case float[] _: case double[] _: case string[] _:
                    return true;
                // sbyte, ushort and uint widen to the next signed type that holds their whole
                // range, e.g. uint 4000000000 becomes a long.
                case sbyte b:  result = (short)b; return true;
                case ushort u: result = (int)u;   return true;
                case uint ui:  result = (long)ui; return true;
                case Enum en:
                    // The enum becomes its underlying integral type and is normalized again, so a
                    // uint-backed enum ends up as long and a ulong-backed one falls through to the
                    // rejection below.
                    try { object nu = Convert.ChangeType(en, Enum.GetUnderlyingType(en.GetType()), Inv); return Normalize(nu, out result, out problem); }
                    catch (Exception ex) { problem = "Enum " + en.GetType().Name + " nicht umwandelbar: " + ex.Message; return false; }
                case object[] arr:
                    // A new array is filled, so the caller's array is never changed; the first
                    // failing element stops the copy and its problem is kept.
                    object[] na = new object[arr.Length];
                    for (int i = 0; i < arr.Length; i++) if (!Normalize(arr[i], out na[i], out problem)) return false;
                    result = na; return true;
                case Hashtable h:
                    Hashtable nh = new Hashtable(h.Count);
                    foreach (DictionaryEntry e in h)
                    {
                        // Keys are normalized like values, so two keys that normalize to the same
                        // key (sbyte 1 and short 1) collapse and the later entry wins.
                        if (e.Key == null) { problem = "Hashtable mit Schlüssel null"; return false; }
                        if (!Normalize(e.Key, out object key, out problem)) return false;
                        if (!Normalize(e.Value, out object val, out problem)) return false;
                        nh[key] = val;
                    }
                    result = nh; return true;
                // Everything else, such as ulong, decimal, char or List<T>, is rejected with a
                // message naming the type.
                default:
                    problem = "Typ " + value.GetType().Name + " lässt sich über Photon nicht verlässlich übertragen "
                            + "(erlaubt: bool, byte, short, int, long, float, double, string, Arrays davon, object[], Hashtable; ulong als long oder Hex-Text)";
                    return false;
            }
        }

        // ------------------------------------------------------------------
        // Budget
        // ------------------------------------------------------------------

        /// <summary>
        /// Schätzt die Größe der pmf.*-Raumeigenschaften nach dem Zusammenführen und warnt in der Konsole,
        /// wenn ein einzelner pmf.vkeys-/pmf.scl-Wert oder die übrigen Eigenschaften zusammen ihr Budget überschreiten.
        /// </summary>
        internal static void CheckBudget(Hashtable current, Hashtable incoming, string label)
        {
            try
            {
                Dictionary<string, object> merged = new Dictionary<string, object>(StringComparer.Ordinal);
                // The merge starts from the stored pmf.* entries and then applies the incoming
                // ones, where null removes a key, so the estimate describes the state after the
                // update.
                if (current != null) foreach (DictionaryEntry e in current) if (PmfKeys.IsPmf(e.Key)) merged[(string)e.Key] = e.Value;
                foreach (DictionaryEntry e in incoming)
                {
                    // A key that is not a string throws here, and the catch below only logs that
                    // no estimate was made.
                    string k = (string)e.Key;
                    if (e.Value == null) merged.Remove(k); else merged[k] = e.Value;
                }

                long total = 0;
                foreach (KeyValuePair<string, object> kv in merged)
                {
                    long sz = EstimateBytes(kv.Key) + EstimateBytes(kv.Value);
                    if (PmfKeys.IsVKeyBlob(kv.Key) || kv.Key == "pmf.scl")
                    {
                        // 49152 is 48 × 1024; a blob warns only if this update touches it, so an
                        // oversized stored blob does not warn again on unrelated updates, and
                        // blobs never count toward the total.
                        if (sz > 49152L && incoming.ContainsKey(kv.Key))
                            NetDiag.Warn($"{label}: {kv.Key} ist etwa {sz / 1024.0:0.0} KB groß – erlaubt sind {48} KB.");
                        continue;
                    }
                    total += sz;
                }
                // 8192 is 8 × 1024 and covers every pmf.* entry except the blobs.
                if (total > 8192L)
                    NetDiag.Warn($"{label}: pmf.*-Raumeigenschaften zusammen etwa {total / 1024.0:0.0} KB – "
                                + $"Budget {8} KB (ohne pmf.vkeys/pmf.scl).");
            }
            catch (Exception ex) { NetDiag.Line(label + ": Größe nicht geschätzt: " + ex.Message); }
        }

        /// <summary>
        /// A rough per-value wire size: a type byte plus the payload, with length or count headers
        /// for containers. Examples: "abc" is 3+3=6, int[] {1,2} is 5+5+5=15, and a Hashtable
        /// {"a":1} is 3+4+5=12.
        /// </summary>
        internal static long EstimateBytes(object v)
        {
            switch (v)
            {
                case null: return 1;
                case bool _: case byte _: return 2;
                case short _: return 3;
                case int _: case float _: return 5;
                case long _: case double _: return 9;
                case string s: return 3 + Encoding.UTF8.GetByteCount(s);
                case byte[] b: return 5 + b.Length;
                case Hashtable h: { long s = 3; foreach (DictionaryEntry e in h) s += EstimateBytes(e.Key) + EstimateBytes(e.Value); return s; }
                case Array a: { long s = 5; foreach (object o in a) s += EstimateBytes(o); return s; }
                // Unknown types are counted as a flat 16 bytes.
                default: return 16;
            }
        }

        internal static string Describe(Hashtable h)
        {
            if (h == null) return "–";
            if (h.Count == 0) return "(leer)";
            List<string> parts = new List<string>(h.Count);
            foreach (DictionaryEntry e in h) parts.Add((e.Key == null ? "null" : Convert.ToString(e.Key, Inv)) + "=" + Describe(e.Value));
            // Entries are sorted by their rendered text, so the output does not depend on the
            // table's enumeration order.
            parts.Sort(StringComparer.Ordinal);
            return string.Join(", ", parts);
        }

        internal static string Describe(object v)
        {
            switch (v)
            {
                case null: return "null";
                // Strings up to 40 characters are quoted in full; a 50-character string shows its
                // first 12 characters, an ellipsis and "(50)".
                case string s: return s.Length <= 40 ? "\"" + s + "\"" : $"\"{s.Substring(0, 12)}…\"({s.Length})";
                case bool b: return b ? "true" : "false";
                case byte[] b: return $"byte[{b.Length}]";
                // Tables with more than 6 entries show only their count; smaller ones are rendered
                // through the Hashtable overload.
                case Hashtable h: return h.Count > 6 ? $"{{{h.Count} Einträge}}" : "{" + Describe(h) + "}";
                case Array a:
                {
                    string inner = a.GetType().GetElementType()?.Name ?? "?";
                    // Arrays longer than 8 elements show the element type name and length, e.g.
                    // "Int32[10]".
                    if (a.Length > 8) return $"{inner}[{a.Length}]";
                    List<string> parts = new List<string>(a.Length);
                    foreach (object o in a) parts.Add(Describe(o));
                    return "[" + string.Join(", ", parts) + "]";
                }
                case IFormattable f: return f.ToString(null, Inv);
                default: return v.ToString();
            }
        }
    }
}
