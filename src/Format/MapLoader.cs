using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace LorviNex.Format;

/// <summary>
/// Reads a peakmap/1 document: a map folder holding map.json (or the path of the file itself).
/// The editor writes map.json with <c>JsonConvert.SerializeObject(map, Formatting.Indented)</c>
/// as UTF-8 without BOM; this reads it back with the same default serializer settings, so every
/// save loads as it was written.
/// </summary>
public static class MapLoader
{
    public const string FileName = "map.json";

    /// <summary>
    /// Loads the map. Never throws: whatever could not be read (no file, unreadable file, broken
    /// JSON with its line and position, an empty document, another format) is listed in problems
    /// and the result is false with map null. On success problems is empty.
    /// </summary>
    public static bool TryLoad(string path, out PeakMap map, out List<string> problems)
    {
        map = null;
        problems = new List<string>();
        if (string.IsNullOrWhiteSpace(path))
        {
            problems.Add("Kein Kartenordner angegeben.");
            return false;
        }

        string file = Directory.Exists(path) ? Path.Combine(path, FileName) : path;
        if (!File.Exists(file))
        {
            problems.Add(FileName + " fehlt: " + file);
            return false;
        }

        string text;
        try
        {
            text = File.ReadAllText(file);
        }
        catch (Exception e)
        {
            problems.Add(FileName + " nicht lesbar: " + e.Message);
            return false;
        }

        PeakMap read;
        try
        {
            read = JsonConvert.DeserializeObject<PeakMap>(text);
        }
        catch (JsonException e)
        {
            // Reader and serialization errors name the line, position and path themselves.
            problems.Add(FileName + " ist kein gültiges JSON: " + e.Message);
            return false;
        }
        catch (Exception e)
        {
            problems.Add(FileName + " nicht lesbar: " + e.Message);
            return false;
        }

        if (read == null)
        {
            problems.Add(FileName + " ist leer.");
            return false;
        }

        // An unset "format" keeps the default; anything else is a document this reader does not
        // know.
        if (!string.Equals(read.Format, PeakMap.CurrentFormat, StringComparison.Ordinal))
        {
            problems.Add(FileName + ": Format „" + read.Format + "“ unbekannt – erwartet " + PeakMap.CurrentFormat + ".");
            return false;
        }

        map = read;
        return true;
    }
}
