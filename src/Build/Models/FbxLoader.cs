/*
 * Reads FBX files, binary 7.x or ASCII, into a generic tree of Node objects and builds Unity
 * GameObjects with meshes and materials from that tree. Parse picks the binary or the ASCII
 * reader. Both produce the same shape: a name, a property list and children. Load sorts the
 * Objects section into per-kind ID maps in a Ctx and resolves Connections into parent, geometry,
 * material and texture links. It then calls BuildMesh for every model linked to a geometry;
 * BuildMesh uses WorldOf, MaterialFor and TextureFor, which share the Ctx caches. RigInfo and
 * CountRig only count skeleton, skin and animation objects, caching results per file and
 * modification time in a static dictionary that Load also refreshes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;

namespace LorviNex.Build.Models
{
    // ============================================================================
    //  Eigener FBX-Loader für eingebettete Modelle (.fbx im Module-Ordner):
    //    - FBX 7.x BINÄR inkl. zlib-komprimierter Arrays, außerdem ASCII-FBX,
    //    - Axis-System/UnitScale aus den GlobalSettings,
    //    - Model-Hierarchie, PreRotation, GeometricTransform, Pivots,
    //    - Wechsel ins Unity-Linkssystem (Spiegeln + Winding),
    //    - 32-Bit-Indizes ab 65535 Vertices,
    //    - Split-by-Material, Normalen/UVs (falls vorhanden, sonst neu berechnet),
    //    - Materialien: Base-Color + Transparenz aus Properties70, Emissive,
    //      Texturen eingebettet oder über den Dateipfad.
    //  BEWUSST NICHT übernommen: Skelett/Skin/Animation.
    // ============================================================================
    internal static class FbxLoader
    {
        /// <summary>
        /// One element of the FBX tree. Binary files put long, double, bool, string, byte[],
        /// double[], long[] or int[] values into Props. ASCII files put long, double, string or
        /// double[] values there.
        /// </summary>
        internal sealed class Node
        {
            internal string Name;
            internal readonly List<object> Props = new List<object>();
            internal readonly List<Node> Children = new List<Node>();

            /// <summary>
            /// Child returns the first child with exactly that name or null; All yields every match
            /// in file order.
            /// </summary>
            internal Node Child(string name) => Children.FirstOrDefault(c => c.Name == name);
            internal IEnumerable<Node> All(string name) => Children.Where(c => c.Name == name);
        }

        // ------------------------------------------------------------ parsing

        internal static Node Parse(byte[] data)
        {
            // The binary header is 27 bytes long, so shorter data or data without the ASCII magic
            // is decoded as UTF-8 text.
            if (data.Length > 27 && Encoding.ASCII.GetString(data, 0, 18) == "Kaydara FBX Binary")
                return ParseBinary(data);
            // ASCII-FBX: dieselbe Knotenstruktur als Text.
            return ParseAscii(Encoding.UTF8.GetString(data));
        }

        /// <summary>
        /// Reads the top-level records that follow the 27-byte header until a null record or the
        /// end of the data.
        /// </summary>
        private static Node ParseBinary(byte[] d)
        {
            // Magic + Null + 2 Bytes, UInt32 Version ab Offset 23.
            if (d[22] != 0) throw new InvalidDataException("Big-Endian-FBX (sehr alt) wird nicht unterstützt – bitte als FBX 2014 oder neuer (binär) exportieren.");
            // The version is stored as an integer such as 7400. The message divides by 1000, so
            // 6100 is shown as "6.1".
            uint version = BitConverter.ToUInt32(d, 23);
            if (version < 7000) throw new InvalidDataException($"FBX {version / 1000f:0.0} ist zu alt – bitte als FBX 2014 (7.4) oder neuer exportieren.");
            // From 7500 on, the three record header fields are 64-bit (24 bytes) instead of 32-bit
            // (12 bytes).
            bool wide = version >= 7500;

            var root = new Node { Name = "" };
            long pos = 27;
            while (pos < d.Length)
            {
                Node n = ReadNode(d, ref pos, wide);
                // The footer after the terminating null record is never read.
                if (n == null) break; // Nested-Null / Footer-Ende
                root.Children.Add(n);
            }
            return root;
        }

        // Ein Knoten ab pos; null = "Nested List Terminator".
        private static Node ReadNode(byte[] d, ref long pos, bool wide)
        {
            // end is the absolute file offset where the record and all its children end, numProps
            // is the property count and propsLen is the byte length of the property block.
            long end, numProps, propsLen;
            if (wide)
            {
                end = (long)BitConverter.ToUInt64(d, (int)pos);
                numProps = (long)BitConverter.ToUInt64(d, (int)pos + 8);
                propsLen = (long)BitConverter.ToUInt64(d, (int)pos + 16);
                pos += 24;
            }
            else
            {
                end = BitConverter.ToUInt32(d, (int)pos);
                numProps = BitConverter.ToUInt32(d, (int)pos + 4);
                propsLen = BitConverter.ToUInt32(d, (int)pos + 8);
                pos += 12;
            }
            // The name-length byte is read before the end == 0 check because a null record has the
            // full header plus that zero byte. This way pos moves past all 13 (or 25) bytes of the
            // terminator.
            int nameLen = d[pos++];
            if (end == 0) return null;

            var node = new Node { Name = Encoding.ASCII.GetString(d, (int)pos, nameLen) };
            pos += nameLen;
            // propEnd allows resynchronising: the loop stops at numProps or at the end of the
            // block, whichever comes first.
            long propEnd = pos + propsLen;
            for (long i = 0; i < numProps && pos < propEnd; i++)
                node.Props.Add(ReadProp(d, ref pos));
            pos = propEnd; // falls Lesen abwich
            // Children fill the bytes between the property block and end. A nested null record
            // ends them, and pos = end below also skips that terminator.
            while (pos < end)
            {
                Node child = ReadNode(d, ref pos, wide);
                if (child == null) break;
                node.Children.Add(child);
            }
            pos = end;
            return node;
        }

        private static object ReadProp(byte[] d, ref long pos)
        {
            char t = (char)d[pos++];
            switch (t)
            {
                case 'Y': { short v = BitConverter.ToInt16(d, (int)pos); pos += 2; return (long)v; }
                case 'C': { byte v = d[pos]; pos += 1; return v != 0; }
                case 'I': { int v = BitConverter.ToInt32(d, (int)pos); pos += 4; return (long)v; }
                case 'F': { float v = BitConverter.ToSingle(d, (int)pos); pos += 4; return (double)v; }
                case 'D': { double v = BitConverter.ToDouble(d, (int)pos); pos += 8; return v; }
                case 'L': { long v = BitConverter.ToInt64(d, (int)pos); pos += 8; return v; }
                // S and R are a uint32 length followed by raw bytes. Strings keep any embedded NUL
                // separators, which NameOf splits later.
                case 'S': { int len = Span(d, pos + 4, BitConverter.ToUInt32(d, (int)pos)); pos += 4 + len; return Encoding.UTF8.GetString(d, (int)(pos - len), len); }
                case 'R': { int len = Span(d, pos + 4, BitConverter.ToUInt32(d, (int)pos)); pos += 4 + len; var raw = new byte[len]; Buffer.BlockCopy(d, (int)(pos - len), raw, 0, len); return raw; }
                case 'b': case 'd': case 'f': case 'i': case 'l':
                {
                    // Array header: element count, encoding (1 means zlib-compressed), byte length
                    // of the stored data, then the data. The element size is 8 for d/l, 1 for b
                    // and 4 for f/i.
                    uint declared = BitConverter.ToUInt32(d, (int)pos);
                    uint encoding = BitConverter.ToUInt32(d, (int)pos + 4);
                    int len = Span(d, pos + 12, BitConverter.ToUInt32(d, (int)pos + 8));
                    pos += 12 + len;
                    int size = t == 'd' || t == 'l' ? 8 : t == 'b' ? 1 : 4;
                    byte[] raw;
                    // The decompressed size is capped at count × element size. For example, 1000
                    // declared doubles stop inflating after 8000 bytes.
                    if (encoding == 1) raw = Inflate(d, (int)pos - len, len, (long)declared * size);
                    else { raw = new byte[len]; Buffer.BlockCopy(d, (int)pos - len, raw, 0, len); }
                    // Elementzahl auf die tatsächlich vorhandenen Daten begrenzen.
                    int count = (int)Math.Min(declared, (uint)(raw.Length / size));
                    if (t == 'f')
                    {
                        var arr = new double[count];
                        // Float arrays are widened to double so callers only handle double[].
                        for (int i = 0; i < count; i++) arr[i] = BitConverter.ToSingle(raw, i * 4);
                        return arr;
                    }
                    if (t == 'd') { var arr = new double[count]; Buffer.BlockCopy(raw, 0, arr, 0, Math.Min(raw.Length, count * 8)); return arr; }
                    if (t == 'l') { var arr = new long[count]; Buffer.BlockCopy(raw, 0, arr, 0, Math.Min(raw.Length, count * 8)); return arr; }
                    if (t == 'i') { var arr = new int[count]; Buffer.BlockCopy(raw, 0, arr, 0, Math.Min(raw.Length, count * 4)); return arr; }
                    // Boolean arrays come back as long[] with one 0/1-or-byte value per entry.
                    var bools = new long[count];
                    for (int i = 0; i < count && i < raw.Length; i++) bools[i] = raw[i];
                    return bools;
                }
                default:
                    // With an unknown type code the length of the value is unknown, so the whole
                    // parse is aborted.
                    throw new InvalidDataException($"FBX: unbekannter Feldtyp '{t}' bei {pos - 1}.");
            }
        }

        /// <summary>
        /// Reads in chunks of up to 81920 bytes and stops once expected bytes are collected or the
        /// stream ends. The result may therefore be shorter than expected, and ReadProp limits the
        /// element count to it.
        /// </summary>
        private static byte[] Inflate(byte[] d, int offset, int length, long expected)
        {
            // 2-Byte-zlib-Header überspringen, DeflateStream liest nur rohes Deflate.
            using (var src = new MemoryStream(d, offset + 2, length - 2))
            using (var z = new DeflateStream(src, CompressionMode.Decompress))
            using (var result = new MemoryStream())
            {
                byte[] buffer = new byte[81920];
                while (result.Length < expected)
                {
                    int read = z.Read(buffer, 0, (int)Math.Min(buffer.Length, expected - result.Length));
                    if (read <= 0) break;
                    result.Write(buffer, 0, read);
                }
                return result.ToArray();
            }
        }

        // Länge eines Felds ab start; muss innerhalb der Datei liegen.
        private static int Span(byte[] d, long start, uint len)
        {
            // Example: len 100 starting 50 bytes before the end throws. Because len can be at most
            // d.Length, the cast to int cannot overflow.
            if (start < 0 || start > d.Length || len > d.Length - start)
                throw new InvalidDataException($"FBX: Feldlänge {len} bei {start} überschreitet das Dateiende.");
            return (int)len;
        }

        // ------------------------------------------------------ ASCII-Parser

        private static Node ParseAscii(string s)
        {
            // The whole text is parsed as the body of one block without braces. It ends at the end
            // of the string or at a stray top-level '}'.
            var root = new Node { Name = "" };
            int i = 0;
            ParseAsciiBlock(s, ref i, root);
            return root;
        }

        // Leerraum/Kommentare überspringen. Im Knotenkopf ist ein Zeilenumbruch DAS
        // Ende der Name-Zeile (Werte kommen immer in derselben Zeile) – ein blindes
        // SkipWhitespace würde Referenz-Zeilen in den Wert ziehen, wenn der erste
        // Wert auf der Name-Zeile fehlt (dann wurde der Umbruch übersprungen).
        private static void SkipSpace(string s, ref int i, bool newlines)
        {
            while (i < s.Length)
            {
                char c = s[i];
                // The comment skip stops before the newline, so with newlines: false the header
                // loop below still sees where the line ends.
                if (c == ';') { while (i < s.Length && s[i] != '\n') i++; continue; }
                if (c != ' ' && c != '\t' && c != '\r' && !(newlines && c == '\n')) break;
                i++;
            }
        }

        // Inhalt eines "{ ... }"-Blocks (schließende Klammer wird konsumiert).
        // Die FBX-ASCII-Struktur ist identisch zum DOM der binären Variante:
        // "Name: wert, wert, {unterknoten }". Zahlenlisten, die der Exporter über
        // mehrere Zeilen verteilt, beenden einen Knoten NICHT, solange die Zeile
        // mit einem Komma endet.
        private static void ParseAsciiBlock(string s, ref int i, Node parent)
        {
            while (true)
            {
                // Between nodes, blank lines and comment lines are skipped.
                SkipSpace(s, ref i, newlines: true);
                if (i >= s.Length) return;
                if (s[i] == '}') { i++; return; }

                int start = i;
                while (i < s.Length && s[i] != ':' && s[i] != '\n' && s[i] != '{' && s[i] != '}') i++;
                if (i >= s.Length || s[i] != ':') { i++; continue; } // defekte Zeile – überspringen
                var node = new Node { Name = s.Substring(start, i - start).Trim() };
                i++;

                bool refValue = false;
                while (true)
                {
                    SkipSpace(s, ref i, newlines: false);
                    if (i >= s.Length) break;
                    char c = s[i];
                    // A newline only ends the header when no comma came before it. The comma
                    // branch below skips newlines itself, and this is how multi-line number lists
                    // stay in one node.
                    if (c == '\n') { i++; break; }                              // Knotenkopf endet
                    if (c == '{') { i++; ParseAsciiBlock(s, ref i, node); break; }
                    if (c == '}') break;                                        // defekt – der Aufrufer liest dann '}'
                    if (c == ',') { i++; SkipSpace(s, ref i, newlines: true); continue; }
                    if (c == '"')
                    {
                        // Quoted strings are taken verbatim up to the next quote, with no escape
                        // handling. An unterminated quote runs to the end of the text.
                        int end = s.IndexOf('"', i + 1);
                        if (end < 0) end = s.Length;
                        node.Props.Add(s.Substring(i + 1, end - i - 1));
                        i = end + 1;
                        continue;
                    }

                    int vs = i;
                    while (i < s.Length && s[i] != ',' && s[i] != '\n' && s[i] != '{' && s[i] != '}'
                           && s[i] != ' ' && s[i] != '\t' && s[i] != '\r') i++;
                    string tok = s.Substring(vs, i - vs);
                    // A token such as "*9" is the element count of an array whose values are in
                    // the following "a:" child.
                    if (tok.StartsWith('*')) refValue = true;    // Inhalt kommt aus dem 'a'-Child
                    else if (double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out var dv))
                    {
                        // A number is kept as long only without '.', 'e' or 'E' and when it fits
                        // into long. For example, "12" becomes 12L, while "12.0" and "1e3" become
                        // doubles.
                        if (tok.IndexOf('.') < 0 && tok.IndexOf('e') < 0 && tok.IndexOf('E') < 0
                            && long.TryParse(tok, NumberStyles.Integer, CultureInfo.InvariantCulture, out var iv))
                            node.Props.Add(iv);
                        else
                            node.Props.Add(dv);
                    }
                    else node.Props.Add(tok); // Enum-Token o.ä.
                }

                // Referenzwert (*N { a: ... }) durch den Inhalt des 'a'-Childs ersetzen.
                if (refValue)
                {
                    // The node is reduced to a single double[] property so ASCII arrays look like
                    // binary arrays to Doubles and Ints. Without an "a" child the array is empty.
                    var child = node.Child("a");
                    node.Props.Clear();
                    node.Props.Add(child != null ? child.Props.Select(D).ToArray() : Array.Empty<double>());
                    node.Children.Clear();
                }
                parent.Children.Add(node);
            }
        }

        // --------------------------------------------------------- Typ-Helfer

        private static long L(object o) => o is long l ? l : o is double d ? (long)d : o is bool b ? (b ? 1 : 0) : (o is string t && long.TryParse(t, out var r) ? r : 0);
        private static double D(object o) => o is double d ? d : o is long l ? l : o is bool b ? (b ? 1 : 0) : (o is string t && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : 0);
        private static string S(object o) => o as string ?? "";
        /// <summary>
        /// Any array kind is accepted and converted; non-array values give an empty array, so
        /// missing data shows up as length 0. Ints truncates doubles.
        /// </summary>
        private static double[] Doubles(object o) => o is double[] a ? a : o is long[] b ? b.Select(x => (double)x).ToArray() : o is int[] c ? c.Select(x => (double)x).ToArray() : Array.Empty<double>();
        private static int[] Ints(object o) => o is int[] a ? a : o is long[] b ? b.Select(x => (int)x).ToArray() : o is double[] c ? c.Select(x => (int)x).ToArray() : Array.Empty<int>();

        /// <summary>
        /// Takes the second property. Binary names look like "Cube\0\x01Model" and ASCII names like
        /// "Model::Cube"; both give "Cube". With fewer than two properties the result is "".
        /// </summary>
        private static string NameOf(Node n)
        {
            // "Name\0\x01Modellklasse" – oder "Modellklasse::Name"
            string full = n.Props.Count > 1 ? S(n.Props[1]) : "";
            int z = full.IndexOf("\0\u0001", StringComparison.Ordinal);
            if (z >= 0) return full.Substring(0, z);
            int dc = full.IndexOf("::", StringComparison.Ordinal);
            return dc < 0 ? full : full.Substring(dc + 2);
        }

        /// <summary>
        /// Maps each property name to the values after the first four entries (name, type, label,
        /// flags). For example, P: "Lcl Translation", "Lcl Translation", "", "A", 1, 2, 3 gives [1,
        /// 2, 3]. A repeated name keeps the last entry, and a null node or a missing block gives an
        /// empty map.
        /// </summary>
        private static Dictionary<string, List<object>> P70(Node n)
        {
            var map = new Dictionary<string, List<object>>();
            var props = n?.Child("Properties70") ?? n?.Child("Properties60"); // 60 = Rohform, identischer Aufbau
            if (props == null) return map;
            foreach (var p in props.Children)
                if (p.Props.Count > 0) map[S(p.Props[0])] = p.Props.Skip(4).ToList();
            return map;
        }

        /// <summary>
        /// V needs at least three values, otherwise it returns the fallback; Num uses the first
        /// value.
        /// </summary>
        private static Vector3 V(Dictionary<string, List<object>> p, string key, Vector3 fallback)
        {
            if (!p.TryGetValue(key, out var v) || v.Count < 3) return fallback;
            return new Vector3((float)D(v[0]), (float)D(v[1]), (float)D(v[2]));
        }

        private static double Num(Dictionary<string, List<object>> p, string key, double fallback)
            => p.TryGetValue(key, out var v) && v.Count > 0 ? D(v[0]) : fallback;

        // -------------------------- lazy Skelett-Inspektion (NPC-Softwarning) --

        private static readonly Dictionary<string, (DateTime mtime, int bones, int skins, int anims)> RigCache
            = new Dictionary<string, (DateTime, int, int, int)>(StringComparer.OrdinalIgnoreCase);

        // Knochen/Skins/Animationen einer FBX – gefiltert auf dem fertigen DOM (kein
        // Zweitparser): LimbNode-Modelle, Deformer-Skins, AnimationStacks.
        // mtime-gecacht.
        internal static (int bones, int skins, int anims) RigInfo(string file)
        {
            // Empty paths and non-.fbx names return zeros without touching the disk. Any
            // exception, including parse errors, also returns zeros.
            if (string.IsNullOrEmpty(file) || !file.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase)) return (0, 0, 0);
            try
            {
                var fi = new FileInfo(file);
                if (!fi.Exists) return (0, 0, 0);
                var mtime = fi.LastWriteTimeUtc;
                // A cache hit requires the stored UTC write time to match the current one exactly,
                // so any change to the file forces a reparse.
                if (RigCache.TryGetValue(file, out var e) && e.mtime == mtime) return (e.bones, e.skins, e.anims);
                var (bones, skins, anims) = CountRig(Parse(File.ReadAllBytes(file)).Child("Objects"));
                RigCache[file] = (mtime, bones, skins, anims);
                return (bones, skins, anims);
            }
            catch { return (0, 0, 0); }
        }

        /// <summary>
        /// Only direct children of Objects are checked, using the subtype in the third property. A
        /// null Objects node gives all zeros.
        /// </summary>
        private static (int bones, int skins, int anims) CountRig(Node objects)
        {
            int bones = 0, skins = 0, anims = 0;
            foreach (var n in objects?.Children ?? new List<Node>())
            {
                string sub = n.Props.Count > 2 ? S(n.Props[2]) : "";
                if (n.Name == "Model" && sub == "LimbNode") bones++;
                else if (n.Name == "Deformer" && sub == "Skin") skins++;
                else if (n.Name == "AnimationStack") anims++;
            }
            return (bones, skins, anims);
        }

        // ----------------------------------------------------------- Import

        private sealed class Ctx
        {
            /// <summary>
            /// Per-Load state. It holds ID-to-node maps per object kind and link maps filled from
            /// Connections. Built and World are caches so each material and each world matrix is
            /// created once per Load. Unit is overwritten by ReadGlobals.
            /// </summary>
            internal string Dir, File;
            internal List<string> Warnings;
            internal readonly Dictionary<long, Node> Models = new Dictionary<long, Node>();
            internal readonly Dictionary<long, Node> Geometries = new Dictionary<long, Node>();
            internal readonly Dictionary<long, Node> Materials = new Dictionary<long, Node>();
            internal readonly Dictionary<long, Node> Textures = new Dictionary<long, Node>();
            internal readonly Dictionary<long, Node> Videos = new Dictionary<long, Node>();
            internal readonly Dictionary<long, long> Parent = new Dictionary<long, long>();            // model → parent model
            internal readonly Dictionary<long, long> Geometry = new Dictionary<long, long>();           // model → geometry
            /// <summary>
            /// The order in which materials connect to a model is the material slot index used by
            /// BuildMesh.
            /// </summary>
            internal readonly Dictionary<long, List<long>> ModelMaterials = new Dictionary<long, List<long>>(); // slot-Reihenfolge
            internal readonly Dictionary<long, Dictionary<string, long>> MaterialTextures = new Dictionary<long, Dictionary<string, long>>();
            internal readonly Dictionary<long, long> TextureVideo = new Dictionary<long, long>();
            internal readonly Dictionary<long, Material> Built = new Dictionary<long, Material>();
            internal readonly Dictionary<long, Matrix4x4> World = new Dictionary<long, Matrix4x4>();
            internal Matrix4x4 Axes = Matrix4x4.identity;
            internal float Unit = 0.01f;
        }

        // Eine Layer-Element-Gruppe (Normals/UV): Mapping bestimmt den Index-Raum.
        private sealed class Layer
        {
            internal string Mapping = "";
            internal string Reference = "";
            internal double[] Data = Array.Empty<double>();
            internal int[] Index;
            internal int Stride;

            /// <summary>
            /// Chooses the element index by mapping mode and sends it through Index for indexed
            /// references, returning -1 if it is out of range. Example: ByPolygonVertex,
            /// IndexToDirect, pv 5, Index[5] = 2, Stride 2, Data length 8 gives (2+1)·2 = 6 ≤ 8, so
            /// the result is 2. Unknown modes are treated as per polygon vertex.
            /// </summary>
            internal int At(int poly, int pv, int cp)
            {
                int i = Mapping switch
                {
                    "ByPolygonVertex" => pv,
                    "ByVertice" or "ByVertex" or "ByControlPoint" => cp,
                    "ByPolygon" => poly,
                    "AllSame" => 0,
                    _ => pv,
                };
                if (Index != null && (Reference == "IndexToDirect" || Reference == "Index"))
                    i = (i >= 0 && i < Index.Length) ? Index[i] : -1;
                return (i < 0 || (i + 1) * Stride > Data.Length) ? -1 : i;
            }
        }

        /// <summary>
        /// Throws when the data has no Objects section. A failure inside one mesh only adds a
        /// warning and does not stop the others.
        /// </summary>
        internal static GameObject Load(string file, Transform parent, List<string> warnings)
        {
            var doc = Parse(File.ReadAllBytes(file));
            var ctx = new Ctx { Dir = Path.GetDirectoryName(file), File = file, Warnings = warnings ?? new List<string>() };
            ReadGlobals(doc, ctx);

            var objects = doc.Child("Objects") ?? throw new InvalidDataException("FBX ohne Objects-Teil.");
            foreach (var n in objects.Children)
            {
                // The ID is the first property, so objects without properties are skipped. A
                // repeated ID keeps the later object.
                if (n.Props.Count == 0) continue;
                long id = L(n.Props[0]);
                switch (n.Name)
                {
                    case "Model": ctx.Models[id] = n; break;
                    case "Geometry":
                        // Only Mesh geometries are kept; other subtypes are ignored. A geometry
                        // without a subtype is accepted.
                        if (n.Props.Count < 3 || S(n.Props[2]) == "Mesh") ctx.Geometries[id] = n;
                        break;
                    case "Material": ctx.Materials[id] = n; break;
                    case "Texture": ctx.Textures[id] = n; break;
                    case "Video": ctx.Videos[id] = n; break;
                }
            }
            foreach (var c in doc.Child("Connections")?.All("C") ?? Enumerable.Empty<Node>())
            {
                if (c.Props.Count < 3) continue;
                string kind = S(c.Props[0]);
                long src = L(c.Props[1]), dst = L(c.Props[2]);
                // Each "C" entry is kind, child ID and parent ID, and the else-if chain decides
                // the link by the kinds of the two IDs. A model gets only its first geometry, and
                // materials are appended in order. A texture keeps the first one per slot; the
                // slot name is the fourth property of "OP" links, otherwise DiffuseColor.
                if (ctx.Models.ContainsKey(src) && ctx.Models.ContainsKey(dst)) ctx.Parent[src] = dst;
                else if (ctx.Geometries.ContainsKey(src) && ctx.Models.ContainsKey(dst)) { if (!ctx.Geometry.ContainsKey(dst)) ctx.Geometry[dst] = src; }
                else if (ctx.Materials.ContainsKey(src) && ctx.Models.ContainsKey(dst))
                {
                    if (!ctx.ModelMaterials.TryGetValue(dst, out var l)) ctx.ModelMaterials[dst] = l = new List<long>();
                    l.Add(src);
                }
                else if (ctx.Textures.ContainsKey(src) && ctx.Materials.ContainsKey(dst))
                {
                    string slot = kind == "OP" && c.Props.Count > 3 ? S(c.Props[3]) : "DiffuseColor";
                    if (!ctx.MaterialTextures.TryGetValue(dst, out var d)) ctx.MaterialTextures[dst] = d = new Dictionary<string, long>();
                    if (!d.ContainsKey(slot)) d[slot] = src;
                }
                else if (ctx.Videos.ContainsKey(src) && ctx.Textures.ContainsKey(dst)) ctx.TextureVideo[dst] = src;
            }

            var root = new GameObject(Path.GetFileNameWithoutExtension(file));
            root.transform.SetParent(parent, false);
            int built = 0;
            // Each mesh GameObject is placed directly under root with an identity local transform.
            // The world transform is baked into the vertices, so the model hierarchy is flattened.
            foreach (var kv in ctx.Geometry)
            {
                if (!ctx.Models.TryGetValue(kv.Key, out var model) || !ctx.Geometries.TryGetValue(kv.Value, out var geom)) continue;
                try
                {
                    var go = BuildMesh(ctx, kv.Key, model, geom);
                    if (go != null)
                    {
                        go.transform.SetParent(root.transform, false);
                        built++;
                    }
                }
                catch (Exception e) { ctx.Warnings.Add("FBX-Mesh '" + NameOf(model) + "': " + e.Message); }
            }
            if (built == 0) ctx.Warnings.Add("FBX enthält kein Mesh (nur Knochen, Kameras oder Lichter?).");
            // Skelett/Animation hier nicht übernommen – nur zählen und warnen.
            var rig = CountRig(objects); // derselbe Doc – kein Zweitparser
            // Refreshes RigCache from this parse so a later RigInfo call on the same unchanged
            // file does not parse it again.
            try { RigCache[file] = (File.GetLastWriteTimeUtc(file), rig.bones, rig.skins, rig.anims); } catch { }
            // Only skins or animations trigger the warning. Bones without a skin are counted but
            // produce no warning.
            if (rig.skins > 0 || rig.anims > 0)
                ctx.Warnings.Add(Loc.Tr(
                    $"FBX mit Skelett ({rig.bones} Knochen, {rig.anims} Animation(en)): Skelett und Animationen übernimmt der FBX-Import noch nicht – das Modell wird starr. Für NPCs die GLB/glTF-Fassung nehmen.",
                    $"FBX with a skeleton ({rig.bones} bones, {rig.anims} animation(s)): the FBX import doesn't take over skeleton and animations yet – the model becomes static. For NPCs use the GLB/glTF version."));
            return root;
        }

        // Achsensystem aus den GlobalSettings: CoordAxis, UpAxis und FrontAxis
        // bilden die Zeilen der Achsenmatrix; ist sie eine Spiegelung, wird die
        // Front-Achse umgedreht.
        private static void ReadGlobals(Node doc, Ctx ctx)
        {
            // Defaults are Y up, Z front, X right and UnitScaleFactor 1. Unit is factor/100, so 1
            // (centimetres) gives 0.01 and 100 gives 1. A non-positive result falls back to 0.01.
            var g = P70(doc.Child("GlobalSettings"));
            int up = (int)Num(g, "UpAxis", 1), upSign = (int)Num(g, "UpAxisSign", 1);
            int front = (int)Num(g, "FrontAxis", 2), frontSign = (int)Num(g, "FrontAxisSign", 1);
            int right = (int)Num(g, "CoordAxis", 0), rightSign = (int)Num(g, "CoordAxisSign", 1);
            ctx.Unit = (float)(Num(g, "UnitScaleFactor", 1.0) / 100.0);
            if (ctx.Unit <= 0f) ctx.Unit = 0.01f;

            // Axis clamps the index to 0..2 and maps any negative sign to -1.
            Vector3 Axis(int axis, int sign) { var v = Vector3.zero; v[Mathf.Clamp(axis, 0, 2)] = sign < 0 ? -1f : 1f; return v; }
            Vector3 X = Axis(right, rightSign), Up = Axis(up, upSign), Front = Axis(front, frontSign);
            var m = Matrix4x4.identity;
            m.SetRow(0, new Vector4(X.x, X.y, X.z, 0));
            m.SetRow(1, new Vector4(Up.x, Up.y, Up.z, 0));
            m.SetRow(2, new Vector4(Front.x, Front.y, Front.z, 0));
            // Example: Coord 0, Up 2, Front 1 with positive signs gives rows (1,0,0), (0,0,1),
            // (0,1,0) and determinant -1. Row 2 then becomes (0,-1,0), so a file point (x,y,z)
            // maps to (x,z,-y). The result is a pure rotation; the change of handedness happens in
            // BuildMesh by negating X.
            if (m.determinant < 0) m.SetRow(2, -m.GetRow(2));
            ctx.Axes = m;
        }

        // xyz-Euler wie FBX (Z·Y·X). PreRotation ist eine eigene,
        // NICHT invertierte Drehung. Die Rotationsordnung liegt im Node.
        private static Matrix4x4 T(Vector3 v) => Matrix4x4.Translate(v);
        private static Matrix4x4 Sc(Vector3 v) => Matrix4x4.Scale(v);
        /// <summary>
        /// Right-handed rotation matrices for column vectors, the convention used by Unity's
        /// Matrix4x4.
        /// </summary>
        private static Matrix4x4 Rx(float deg) { float r = deg * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r); var m = Matrix4x4.identity; m[1, 1] = c; m[1, 2] = -s; m[2, 1] = s; m[2, 2] = c; return m; }
        private static Matrix4x4 Ry(float deg) { float r = deg * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r); var m = Matrix4x4.identity; m[0, 0] = c; m[0, 2] = s; m[2, 0] = -s; m[2, 2] = c; return m; }
        private static Matrix4x4 Rz(float deg) { float r = deg * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r); var m = Matrix4x4.identity; m[0, 0] = c; m[0, 1] = -s; m[1, 0] = s; m[1, 1] = c; return m; }

        /// <summary>
        /// Orders 1–5 select the other Euler orders as commented. 0 and any other value give Z·Y·X,
        /// meaning X is applied to the vector first.
        /// </summary>
        private static Matrix4x4 Rot(Vector3 e, int order)
        {
            var X = Rx(e.x); var Y = Ry(e.y); var Z = Rz(e.z);
            return order switch
            {
                1 => Y * Z * X,  // XZY
                2 => X * Z * Y,  // YZX
                3 => Z * X * Y,  // YXZ
                4 => Y * X * Z,  // ZXY
                5 => X * Y * Z,  // ZYX
                _ => Z * Y * X,  // XYZ
            };
        }

        /// <summary>
        /// Missing properties use neutral defaults. PreRotation and PostRotation are always
        /// evaluated in XYZ order, regardless of RotationOrder.
        /// </summary>
        private static Matrix4x4 Local(Node model)
        {
            // Kette: T·RotOff·RotPiv·PreRot·R·PostRot⁻¹·T(-RotPiv)·T(ScOff)·T(ScPiv)·S·T(-ScPiv)
            var p = P70(model);
            int rotOrder = (int)Num(p, "RotationOrder", 0);
            Vector3 Tr = V(p, "Lcl Translation", Vector3.zero), Ro = V(p, "Lcl Rotation", Vector3.zero), Sl = V(p, "Lcl Scaling", Vector3.one);
            Vector3 rOff = V(p, "RotationOffset", Vector3.zero), rPiv = V(p, "RotationPivot", Vector3.zero);
            Vector3 sOff = V(p, "ScalingOffset", Vector3.zero), sPiv = V(p, "ScalingPivot", Vector3.zero);
            Vector3 preR = V(p, "PreRotation", Vector3.zero), postR = V(p, "PostRotation", Vector3.zero);
            return T(Tr) * T(rOff) * T(rPiv) * Rot(preR, 0) * Rot(Ro, rotOrder) * Rot(postR, 0).inverse
                 * T(-rPiv) * T(sOff) * T(sPiv) * Sc(Sl) * T(-sPiv);
        }

        /// <summary>
        /// The geometric transform affects only this model's own geometry, not its children. It is
        /// therefore applied after WorldOf in BuildMesh and never stored in ctx.World.
        /// </summary>
        private static Matrix4x4 Geometric(Node model)
        {
            var p = P70(model);
            return T(V(p, "GeometricTranslation", Vector3.zero)) * Rot(V(p, "GeometricRotation", Vector3.zero), 0) * Sc(V(p, "GeometricScaling", Vector3.one));
        }

        /// <summary>
        /// Multiplies parent world matrices recursively and caches each result in ctx.World. Beyond
        /// 64 levels the parent is ignored, which also ends the recursion on cyclic Parent links.
        /// The id must be a key of ctx.Models.
        /// </summary>
        private static Matrix4x4 WorldOf(Ctx ctx, long id, int depth = 0)
        {
            if (ctx.World.TryGetValue(id, out var cached)) return cached;
            Matrix4x4 w = Local(ctx.Models[id]);
            if (depth < 64 && ctx.Parent.TryGetValue(id, out var p) && ctx.Models.ContainsKey(p)) w = WorldOf(ctx, p, depth + 1) * w;
            ctx.World[id] = w;
            return w;
        }

        /// <summary>
        /// With several layers of the same kind, the one with the smallest layer number (first
        /// property) is used. Returns null when there is no layer or its data array is empty.
        /// </summary>
        private static Layer ReadLayer(Node geom, string layerName, string dataName, string indexName, int stride)
        {
            var layers = geom.All(layerName).ToList();
            if (layers.Count == 0) return null;
            var l = layers.OrderBy(n => n.Props.Count > 0 ? L(n.Props[0]) : 0).First();
            var layer = new Layer
            {
                Stride = stride,
                Mapping = S(l.Child("MappingInformationType")?.Props.FirstOrDefault()),
                Reference = S(l.Child("ReferenceInformationType")?.Props.FirstOrDefault()),
            };
            var data = l.Child(dataName);
            if (data != null && data.Props.Count > 0) layer.Data = Doubles(data.Props[0]);
            var idx = indexName != null ? l.Child(indexName) : null;
            if (idx != null && idx.Props.Count > 0) layer.Index = Ints(idx.Props[0]);
            return layer.Data.Length == 0 ? null : layer;
        }

        private static GameObject BuildMesh(Ctx ctx, long modelId, Node model, Node geom)
        {
            var vNode = geom.Child("Vertices");
            var iNode = geom.Child("PolygonVertexIndex");
            // Geometry without control points or polygon indices, or with empty ones, yields no
            // mesh.
            if (vNode == null || iNode == null || vNode.Props.Count == 0 || iNode.Props.Count == 0) return null; // nur Linien/Punkte
            double[] verts = Doubles(vNode.Props[0]);
            int[] idx = Ints(iNode.Props[0]);
            // At least one triangle's worth of data is required: 3 control points (9 doubles) and
            // 3 indices.
            if (verts.Length < 9 || idx.Length < 3) return null;

            Layer normals = ReadLayer(geom, "LayerElementNormal", "Normals", "NormalsIndex", 3);
            Layer uvs = ReadLayer(geom, "LayerElementUV", "UV", "UVIndex", 2);
            // The material layer is not read through Layer.At. The loop below indexes its Data
            // directly: index 0 for AllSame, otherwise the polygon index.
            Layer materials = null;
            var mat = geom.All("LayerElementMaterial").FirstOrDefault();
            if (mat?.Child("Materials") != null)
            {
                materials = new Layer { Stride = 1, Mapping = S(mat.Child("MappingInformationType")?.Props.FirstOrDefault()), Reference = "Direct" };
                materials.Data = Ints(mat.Child("Materials").Props[0]).Select(x => (double)x).ToArray();
            }

            // Vertices go through Axes · World · Geometric. The inverse transpose keeps normals
            // perpendicular to surfaces under non-uniform scale. The unit factor is applied to
            // positions only, because normals are normalised.
            var world = WorldOf(ctx, modelId) * Geometric(model);
            var transform = ctx.Axes * world;
            var nTransform = transform.inverse.transpose;
            float unit = ctx.Unit;

            // Corners that share control point, normal index and UV index become one Unity vertex.
            // Example: a cube with 8 control points and per-face normals becomes 24 vertices.
            var remap = new Dictionary<(int v, int n, int u), int>();
            var verts2 = new List<Vector3>();
            var normals2 = new List<Vector3>();
            var uv2 = new List<Vector2>();
            var bySlot = new Dictionary<int, List<int>>();
            var polygon = new List<int>();
            int polyIndex = 0;
            bool hasNormals = normals != null, hasUv = uvs != null;

            for (int k = 0; k < idx.Length; k++)
            {
                // The last corner of each polygon is stored as its bitwise complement. For
                // example, 0, 1, -3 is the triangle 0, 1, 2, since ~(-3) = 2.
                int raw = idx[k];
                bool last = raw < 0;
                int cp = last ? ~raw : raw;
                // An index outside the vertex array is skipped. If it closes a polygon, that
                // polygon's corners are dropped but polyIndex still advances, so per-polygon
                // layers stay aligned.
                if (cp * 3 + 2 >= verts.Length) { if (last) { polygon.Clear(); polyIndex++; } continue; }

                // k is the corner's position in PolygonVertexIndex, which is the index
                // ByPolygonVertex layers use.
                int ni = normals != null ? normals.At(polyIndex, k, cp) : -1;
                int ui = uvs != null ? uvs.At(polyIndex, k, cp) : -1;
                var key = (cp, ni, ui);
                if (!remap.TryGetValue(key, out int vi))
                {
                    vi = verts2.Count;
                    var pos = transform.MultiplyPoint3x4(new Vector3((float)verts[cp * 3], (float)verts[cp * 3 + 1], (float)verts[cp * 3 + 2]));
                    verts2.Add(new Vector3(-pos.x, pos.y, pos.z) * unit); // X spiegeln → linkshändig (Winding unten dreht zurück)
                    if (ni >= 0)
                    {
                        var nv = nTransform.MultiplyVector(new Vector3((float)normals.Data[ni * 3], (float)normals.Data[ni * 3 + 1], (float)normals.Data[ni * 3 + 2])).normalized;
                        normals2.Add(new Vector3(-nv.x, nv.y, nv.z));
                    }
                    else normals2.Add(Vector3.up);
                    // UVs are copied unchanged; corners without a UV get (0,0).
                    uv2.Add(ui >= 0 ? new Vector2((float)uvs.Data[ui * 2], (float)uvs.Data[ui * 2 + 1]) : Vector2.zero);
                    remap[key] = vi;
                }
                polygon.Add(vi);

                if (last)
                {
                    // Polygons without a material layer, or with an out-of-range polygon index, go
                    // to slot 0.
                    int slot = 0;
                    if (materials != null)
                    {
                        int mi = materials.Mapping == "AllSame" ? 0 : polyIndex;
                        slot = mi >= 0 && mi < materials.Data.Length ? (int)materials.Data[mi] : 0;
                    }
                    if (!bySlot.TryGetValue(slot, out var tris)) bySlot[slot] = tris = new List<int>();
                    // Fächer-Triangulierung, Winding umgedreht wegen der Spiegelung
                    for (int t = 1; t + 1 < polygon.Count; t++)
                    {
                        // Example: polygon a, b, c, d gives triangles (a,c,b) and (a,d,c).
                        // Polygons with fewer than three corners add no triangles.
                        tris.Add(polygon[0]); tris.Add(polygon[t + 1]); tris.Add(polygon[t]);
                    }
                    polygon.Clear();
                    polyIndex++;
                }
            }
            if (verts2.Count == 0 || bySlot.Count == 0) return null;

            var mesh = new Mesh { name = NameOf(geom).Length > 0 ? NameOf(geom) : NameOf(model) };
            // 16-bit index buffers cannot address more than 65535 vertices, so larger meshes use
            // 32-bit indices.
            if (verts2.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verts2);
            if (hasUv) mesh.SetUVs(0, uv2);
            // Slots are sorted ascending into submeshes, so submesh i is the i-th smallest slot,
            // not necessarily slot i. Example: slots {0, 2} map to submeshes 0 and 1.
            var slots = bySlot.Keys.OrderBy(k => k).ToList();
            mesh.subMeshCount = slots.Count;
            for (int i = 0; i < slots.Count; i++) mesh.SetTriangles(bySlot[slots[i]], i);
            if (hasNormals) mesh.SetNormals(normals2);
            else mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            if (hasUv) mesh.RecalculateTangents();

            // Materialien den Slots zuordnen (Modell→Material-Reihenfolge = Slot-Index)
            ctx.ModelMaterials.TryGetValue(modelId, out var matIds);
            var mats = new Material[slots.Count];
            for (int i = 0; i < slots.Count; i++)
            {
                int slot = slots[i];
                // The slot is clamped into the model's material list: with 3 materials, slot 5
                // uses the last one. A model without materials uses ID 0, which MaterialFor turns
                // into the generic material.
                long matId = matIds != null && matIds.Count > 0 ? matIds[Mathf.Clamp(slot, 0, matIds.Count - 1)] : 0;
                mats[i] = MaterialFor(ctx, matId);
            }

            var go = new GameObject(NameOf(model));
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            return go;
        }

        /// <summary>
        /// The material is cached before it is filled, and unknown IDs are cached too, so every ID
        /// yields one shared Material instance per Load.
        /// </summary>
        private static Material MaterialFor(Ctx ctx, long id)
        {
            if (ctx.Built.TryGetValue(id, out var cached)) return cached;
            var mat = new Material(Primitives.BaseMaterial);
            ctx.Built[id] = mat;
            if (!ctx.Materials.TryGetValue(id, out var m)) { mat.name = "Forge_Model"; return mat; }
            mat.name = NameOf(m);
            var p = P70(m);
            // Colour lookup order is DiffuseColor, then Diffuse, then grey 0.8. The base colour
            // alpha starts at 1.
            Vector3 diffuse = V(p, "DiffuseColor", V(p, "Diffuse", new Vector3(0.8f, 0.8f, 0.8f)));
            float opacity = (float)Num(p, "Opacity", 1.0);
            mat.SetColor("_BaseColor", new Color(diffuse.x, diffuse.y, diffuse.z, 1f));
            mat.SetFloat("_Smoothness", 0.2f);
            mat.SetFloat("_Metallic", 0f);
            // Example: EmissiveColor (1, 0.5, 0) with EmissiveFactor 0.5 gives (0.5, 0.25, 0). Its
            // magnitude of about 0.56 exceeds 0.01, so emission is enabled.
            Vector3 emissive = V(p, "EmissiveColor", V(p, "Emissive", Vector3.zero)) * (float)Num(p, "EmissiveFactor", 1.0);
            if (emissive.magnitude > 0.01f)
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", new Color(emissive.x, emissive.y, emissive.z));
            }
            // Only opacities strictly between 0.01 and 0.99 make the material transparent. Values
            // of 0.01 or less are kept opaque, the same as 1.
            if (opacity < 0.99f && opacity > 0.01f)
            {
                var c = mat.GetColor("_BaseColor"); c.a = opacity; mat.SetColor("_BaseColor", c);
                LookApplier.MakeTransparent(mat);
            }
            // Texturen: Verknüpfung Material→Texture→Video (eingebettet). Slot-Namen:
            // manche Exporte nennen die Verknüpfung 'Maya|color', andere 'DiffuseColor'.
            if (ctx.MaterialTextures.TryGetValue(id, out var texMap))
            {
                foreach (var kv in texMap)
                {
                    // Slot names are compared in lower case. Slots matching none of the four
                    // groups, such as specular maps, are ignored. Normal and bump textures are
                    // requested as linear data.
                    string slot = kv.Key.ToLowerInvariant();
                    bool isDiffuse = slot.Contains("diffusecolor") || slot == "diffuse" || slot.Contains("basecolor")
                                     || slot.Contains("base_color") || slot.Contains("maya|color");
                    bool isNormal = slot.Contains("normalmap") || slot.Contains("normalcamera") || slot.Contains("normal_camera");
                    bool isBump = slot == "bump"; // kann auch Normalmap tragen
                    bool isEmissive = slot.Contains("emissive") || slot.Contains("emission");
                    if (!(isDiffuse || isNormal || isBump || isEmissive)) continue;
                    var (tex, resolvedPath) = TextureFor(ctx, kv.Value, linear: isNormal || isBump);
                    if (tex == null) continue;
                    if (isDiffuse) ModelSidecar.SetBase(mat, tex);
                    else if (isNormal || (isBump && (resolvedPath == null || TextureMatcher.KindOf(resolvedPath) == TextureMatcher.Kind.Normal))) ModelSidecar.SetNormal(mat, tex);
                    else if (isEmissive) ModelSidecar.SetEmission(mat, tex);
                }
            }
            return mat;
        }

        // Textur einer FBX-Textur: eingebettetes Video zuerst, sonst Dateiname am
        // Basisordner (RelativeFilename-Pfad mit Backslashes ist FBX-typisch).
        private static (Texture2D tex, string path) TextureFor(Ctx ctx, long id, bool linear)
        {
            // The id must be a key of ctx.Textures. mapName comes from RelativeFilename, then
            // FileName, then the texture's node name.
            Node t = ctx.Textures[id];
            string rel = S(t.Child("RelativeFilename")?.Props.FirstOrDefault());
            string fileName = S(t.Child("FileName")?.Props.FirstOrDefault());
            string mapName = Path.GetFileNameWithoutExtension(rel.Length > 0 ? rel : fileName.Length > 0 ? fileName : NameOf(t));
            if (ctx.TextureVideo.TryGetValue(id, out long vid) && ctx.Videos.TryGetValue(vid, out var v))
            {
                // Embedded content is tried first, but only when a linked Video holds more than 16
                // bytes. If TextureResolver.Image returns null, the lookup falls through to the
                // file search.
                if (v.Child("Content")?.Props.FirstOrDefault() is byte[] blob && blob.Length > 16)
                {
                    string rel2 = S(v.Child("RelativeFilename")?.Props.FirstOrDefault());
                    var tex = TextureResolver.Image(ctx.File, "video" + vid, blob, 0, blob.Length,
                        Path.GetExtension(rel2.Length > 0 ? rel2 : rel), mapName, linear, ctx.Warnings);
                    // A null path tells MaterialFor that the image came from inside the file and
                    // has no file name to classify.
                    if (tex != null) return (tex, null); // eingebettet – kein extrahierter Pfad
                }
            }
            // RelativeFilename is searched under the model's folder first, then FileName.
            string path = TextureResolver.Find(ctx.Dir, rel) ?? TextureResolver.Find(ctx.Dir, fileName);
            if (path == null)
            {
                string hint = rel.Length > 0 ? rel : fileName;
                // Backslashes are replaced so Path.GetFileName can extract the name from paths
                // written on Windows. No warning is added when the texture has neither path.
                if (hint.Length > 0) ctx.Warnings.Add($"Textur '{Path.GetFileName(hint.Replace('\\', '/'))}' nicht gefunden – Ordner mit den Texturen mit auswählen.");
                return (null, null);
            }
            return (TextureResolver.Load(path, linear, ctx.Warnings), path);
        }
    }
}
