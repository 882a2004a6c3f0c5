/*
 * Builds modifier and constraint objects from JSON specs by class name. CreateModifier and
 * CreateConstraint both go through Create. Create resolves the 'type' name via Resolve, checks it
 * against the expected base type and calls the parameterless constructor. It then assigns every
 * other property to a public instance field through ConvertValue. Problems become BuildReport
 * warnings that skip either the whole object, which then returns null, or just one field.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Baut Modifier und Constraints anhand ihres Klassennamens.
    /// Felder werden über ihren Namen gesucht (case-insensitive).
    /// </summary>
    internal static class SpawnerFactory
    {
        /// <summary>
        /// Maps each spec name to its Type, or to null when nothing matched, so failed lookups are
        /// not repeated. Keys compare case-sensitively, so 'foo' and 'Foo' are cached separately.
        /// </summary>
        private static readonly Dictionary<string, Type> TypeCache = new Dictionary<string, Type>();

        internal static PropSpawnerMod CreateModifier(JObject spec, BuildReport report)
        {
            return Create<PropSpawnerMod>(spec, report, "Modifier");
        }

        internal static PropSpawnerConstraint CreateConstraint(JObject spec, BuildReport report)
        {
            return Create<PropSpawnerConstraint>(spec, report, "Constraint");
        }

        private static T Create<T>(JObject spec, BuildReport report, string what) where T : class
        {
            if (spec == null) return null;

            string typeName = spec.Value<string>("type");
            if (string.IsNullOrWhiteSpace(typeName))
            {
                report.Warn(what + " ohne 'type' übersprungen.");
                return null;
            }

            Type type = Resolve(typeName);
            if (type == null) { report.Warn(what + " '" + typeName + "' gibt es im Spiel nicht — übersprungen."); return null; }
            // Rejects types that exist but do not derive from T, such as a modifier class name
            // given as a constraint.
            if (!typeof(T).IsAssignableFrom(type)) { report.Warn("'" + typeName + "' ist kein " + what + " — übersprungen."); return null; }

            object obj;
            // Types without a public parameterless constructor, and constructors that throw, end
            // up in this catch.
            try { obj = Activator.CreateInstance(type); }
            catch (Exception ex) { report.Warn(what + " '" + typeName + "' ließ sich nicht anlegen: " + ex.Message); return null; }

            foreach (JProperty prop in spec.Properties())
            {
                // Only the exact lowercase key 'type' is skipped; a key 'Type' would be looked up
                // as a field.
                if (string.Equals(prop.Name, "type", StringComparison.Ordinal)) continue;

                // Only public instance fields are matched, and case is ignored; properties are
                // never set.
                FieldInfo field = type.GetField(prop.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (field == null) { report.Warn(what + " '" + typeName + "': Feld '" + prop.Name + "' gibt es nicht — ignoriert."); continue; }

                // A failed conversion leaves that field at its default value and keeps the object.
                try { field.SetValue(obj, ConvertValue(prop.Value, field.FieldType)); }
                catch (Exception ex) { report.Warn(what + " '" + typeName + "': Feld '" + prop.Name + "' nicht setzbar (" + ex.Message + ")."); }
            }

            return (T)obj;
        }

        private static object ConvertValue(JToken token, Type target)
        {
            // JSON arrays with enough elements become Unity structs, and extra elements are
            // ignored. Shorter arrays fall through to ToObject. For example, [1, 0, 0] gives an
            // opaque red Color with alpha 1.
            if (target == typeof(Vector2) && token is JArray ja2 && ja2.Count >= 2)
                return new Vector2(ja2[0].Value<float>(), ja2[1].Value<float>());
            if (target == typeof(Vector3) && token is JArray ja3 && ja3.Count >= 3)
                return new Vector3(ja3[0].Value<float>(), ja3[1].Value<float>(), ja3[2].Value<float>());
            if (target == typeof(Color) && token is JArray jac && jac.Count >= 3)
                return new Color(jac[0].Value<float>(), jac[1].Value<float>(), jac[2].Value<float>(), jac.Count > 3 ? jac[3].Value<float>() : 1f);
            // Enum names are parsed case-insensitively. An unknown name throws, and Create reports
            // that field as not settable.
            if (target.IsEnum) return Enum.Parse(target, token.Value<string>(), true);

            // All other targets use Newtonsoft's standard conversion.
            return token.ToObject(target);
        }

        private static Type Resolve(string name)
        {
            if (TypeCache.TryGetValue(name, out Type cached)) return cached;

            // Only these two assemblies are searched, in this order, and the first match wins.
            Assembly[] assemblies = { typeof(PropSpawnerMod).Assembly, typeof(ForgeSectorMask).Assembly };
            Type found = null;
            foreach (Assembly asm in assemblies)
            {
                // Tries the full name case-insensitively first. If that fails, it falls back to
                // the first type whose simple name matches.
                found = asm.GetType(name, false, true);
                if (found == null)
                {
                    foreach (Type t in asm.GetTypes())
                        if (string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) { found = t; break; }
                }
                if (found != null) break;
            }

            // Misses are cached as null as well.
            TypeCache[name] = found;
            return found;
        }

        internal static HelperFunctions.LayerType ParseLayerType(string value, BuildReport report)
        {
            // Empty input and unknown names both fall back to TerrainMap, but only an unknown name
            // adds a warning.
            if (string.IsNullOrWhiteSpace(value)) return HelperFunctions.LayerType.TerrainMap;
            if (Enum.TryParse(value, true, out HelperFunctions.LayerType lt)) return lt;
            report.Warn("layerType '" + value + "' unbekannt, benutze TerrainMap.");
            return HelperFunctions.LayerType.TerrainMap;
        }
    }
}
