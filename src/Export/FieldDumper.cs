/*
 * Turns a component's serialized fields into plain values, nested dictionaries and lists, found by
 * reflection without knowing the component type. Dump takes the fields chosen by FieldsOf, which
 * are cached per type in a static dictionary. It passes each value through Convert, which recurses
 * with a growing depth. A field whose read throws is stored as its exception type name in angle
 * brackets, so one bad field does not end the dump.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace LorviNex.Export;

/// <summary>
/// Liest per Reflektion alle serialisierten Felder einer Komponente aus – ohne den Inhalt zu kennen.
/// </summary>
internal static class FieldDumper
{
    private const int MaxArrayEntries = 64;

    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                                     | BindingFlags.DeclaredOnly;

    private static readonly Dictionary<Type, FieldInfo[]> Cache = new();

    internal static Dictionary<string, object> Dump(Component component, int depth = 0)
    {
        var result = new Dictionary<string, object>();
        if (component == null) return result;

        foreach (FieldInfo field in FieldsOf(component.GetType()))
        {
            try
            {
                result[field.Name] = Convert(field.GetValue(component), depth);
            }
            catch (Exception ex)
            {
                result[field.Name] = $"<{ex.GetType().Name}>";
            }
        }

        return result;
    }

    private static FieldInfo[] FieldsOf(Type type)
    {
        if (Cache.TryGetValue(type, out FieldInfo[] fields)) return fields;

        var list = new List<FieldInfo>();
        // The walk climbs base types and stops at MonoBehaviour or Component, so fields declared
        // on those bases are never listed; DeclaredOnly keeps each level's own fields from being
        // collected twice.
        for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(Flags))
            {
                if (f.IsStatic || f.IsLiteral) continue;
                // Non-public fields are kept only if they carry SerializeField or
                // SerializeReference.
                bool serialized = f.IsPublic || f.GetCustomAttribute<SerializeField>() != null
                                             || f.GetCustomAttribute<SerializeReference>() != null;
                if (!serialized) continue;
                if (f.Name.IndexOf("k__BackingField", StringComparison.Ordinal) >= 0) continue;
                list.Add(f);
            }
        }

        fields = list.ToArray();
        Cache[type] = fields;
        return fields;
    }

    internal static object Convert(object value, int depth)
    {
        if (value == null) return null;

        switch (value)
        {
            // String is matched before the IEnumerable branch below, so text stays one value
            // instead of becoming a list of characters.
            case string s: return s;
            case bool b: return b;
            case float f: return Round(f);
            // A double is narrowed to float first and then takes the same three-decimal rounding.
            case double d: return Round((float)d);
            case Vector2 v2: return new[] { Round(v2.x), Round(v2.y) };
            case Vector3 v3: return new[] { Round(v3.x), Round(v3.y), Round(v3.z) };
            case Vector4 v4: return new[] { Round(v4.x), Round(v4.y), Round(v4.z), Round(v4.w) };
            case Quaternion q: return new[] { Round(q.x), Round(q.y), Round(q.z), Round(q.w) };
            case Color c: return new[] { Round(c.r), Round(c.g), Round(c.b), Round(c.a) };
            case Vector2Int v2i: return new[] { v2i.x, v2i.y };
            case Vector3Int v3i: return new[] { v3i.x, v3i.y, v3i.z };
            case LayerMask lm: return lm.value;
            case AnimationCurve curve: return $"<AnimationCurve:{curve.length} keys>";
        }

        Type type = value.GetType();
        if (type.IsPrimitive) return value;
        if (type.IsEnum) return value.ToString();

        if (value is UnityEngine.Object uo)
        {
            // A destroyed Unity object compares equal to null through Unity's equality operator
            // even though the reference is set, so it is reported as null; live objects become
            // name, type name and instance ID.
            if (uo == null) return null;
            return new Dictionary<string, object>
            {
                ["name"] = uo.name,
                ["type"] = type.Name,
                ["id"] = uo.GetInstanceID()
            };
        }

        if (value is IEnumerable enumerable)
        {
            var array = new List<object>();
            int n = 0;
            foreach (object o in enumerable)
            {
                // After 64 entries the list ends with one marker holding the rest count; for
                // example, 100 entries give 64 converted values plus "<+36 weitere>". Count
                // enumerates the sequence again when it is not an ICollection.
                if (n++ >= MaxArrayEntries) { array.Add($"<+{Count(enumerable) - MaxArrayEntries} weitere>"); break; }
                array.Add(Convert(o, depth + 1));
            }
            return array;
        }

        // Unbekannte Klasse ohne Namespace bis 2 Ebenen tief ausgreifen.
        if (depth < 2 && !type.IsValueType && type.Namespace == null)
        {
            // Only public instance fields are read here, and a field that throws is silently
            // skipped; value types, namespaced types and anything at depth 2 or more fall through
            // to just the type name.
            var obj = new Dictionary<string, object> { ["$type"] = type.Name };
            foreach (FieldInfo f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                try { obj[f.Name] = Convert(f.GetValue(value), depth + 1); } catch { }
            }
            return obj;
        }

        return type.Name;
    }

    private static int Count(IEnumerable enumerable)
    {
        if (enumerable is ICollection c) return c.Count;
        int n = 0;
        foreach (object _ in enumerable) n++;
        return n;
    }

    internal static float Round(float value)
    {
        // NaN and infinities become 0. For example, 1.23456 × 1000 = 1234.56, which rounds to 1235
        // and divides back to 1.235.
        if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
        return Mathf.Round(value * 1000f) / 1000f;
    }

    internal static float[] Vec(Vector3 v)
    {
        return new[] { Round(v.x), Round(v.y), Round(v.z) };
    }
}
