// Stand-in for the Unity engine: PlayerPrefs, kept in a JSON file under the persistent data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public class PlayerPrefsException : Exception
    {
        public PlayerPrefsException(string error) : base(error) { }
    }

    public static class PlayerPrefs
    {
        static readonly object s_Lock = new object();
        static Dictionary<string, JsonElement> s_Values;
        static bool s_Dirty;

        internal static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, JsonElement> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, JsonElement>();
                try
                {
                    if (File.Exists(FilePath))
                        s_Values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) ?? s_Values;
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read " + FilePath + ": " + e.Message); }
                return s_Values;
            }
        }

        /// <summary>Forgets the loaded values so that the next access reads the file again.</summary>
        internal static void Reload()
        {
            lock (s_Lock) { s_Values = null; s_Dirty = false; }
        }

        static void Set(string key, JsonElement value)
        {
            lock (s_Lock) { Values[key] = value; s_Dirty = true; }
        }

        public static void SetInt(string key, int value) => Set(key, JsonSerializer.SerializeToElement(value));
        public static void SetFloat(string key, float value) => Set(key, JsonSerializer.SerializeToElement(value));
        public static void SetString(string key, string value) => Set(key, JsonSerializer.SerializeToElement(value ?? ""));

        public static int GetInt(string key) => GetInt(key, 0);
        /// <summary>
        /// Values are stored untyped, so GetInt here reads a whole number saved by SetFloat (2f
        /// reads as 2), and GetFloat reads ints. Unity keeps each key's type and returns the
        /// default instead.
        /// </summary>
        public static int GetInt(string key, int defaultValue)
        {
            lock (s_Lock)
                return Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : defaultValue;
        }
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue)
        {
            lock (s_Lock)
                return Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetSingle(out float f) ? f : defaultValue;
        }
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue)
        {
            lock (s_Lock)
                return Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue;
        }

        public static bool HasKey(string key)
        {
            lock (s_Lock) return Values.ContainsKey(key);
        }
        public static void DeleteKey(string key)
        {
            lock (s_Lock) if (Values.Remove(key)) s_Dirty = true;
        }
        public static void DeleteAll()
        {
            lock (s_Lock) { Values.Clear(); s_Dirty = true; }
        }

        public static void Save()
        {
            lock (s_Lock)
            {
                if (!s_Dirty || s_Values == null) return;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    string tmp = FilePath + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(s_Values, new JsonSerializerOptions { WriteIndented = true }));
                    File.Move(tmp, FilePath, true);
                    s_Dirty = false;
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not write " + FilePath + ": " + e.Message); }
            }
        }
    }
}
