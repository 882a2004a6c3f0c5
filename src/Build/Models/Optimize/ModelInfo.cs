/*
 * Reads one model file into a summary of its triangle count, images and byte sizes. Read picks a
 * path from the lowercased extension. GLB files are checked and split into a JSON chunk and an
 * optional binary chunk, then go through the same JSON walk as .gltf files, while .obj files only
 * get their faces counted. The JSON walk sums triangles from accessor counts, builds one Image per
 * images entry from a data URI, an external file or the binary chunk, and probes the leading bytes
 * for size and format. IsOptimized then tests the gathered figures against limits in a fixed
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace LorviNex.Build.Models.Optimize
{
    /// <summary>What a .glb/.gltf/.obj bundle contains: triangles, textures, embedded images.</summary>
    internal sealed class ModelInfo
    {
        /// <summary>
        /// One entry per element of the glTF images array, in array order; Width, Height and Format
        /// keep their defaults of 0, 0 and null when the leading bytes could not be probed.
        /// </summary>
        internal sealed class Image
        {
            internal int Index;
            internal string Name;
            /// <summary>External file reference (null when embedded).</summary>
            internal string Uri;
            internal bool Embedded;
            internal int Width;
            internal int Height;
            /// <summary>
            /// Decoded length for data URIs, file length for existing external files, bufferView
            /// byteLength for binary-chunk images, and 0 otherwise.
            /// </summary>
            internal long Bytes;
            /// <summary>".png" / ".jpg" or another detected image format.</summary>
            internal string Format;
        }

        internal string File;
        internal string Format;           // ".glb" / ".gltf" / ".obj"
        internal long FileBytes;          // size of the file itself
        /// <summary>
        /// Referenced external buffer files are added here as well.
        /// </summary>
        internal long TotalBytes;         // including referenced texture files
        /// <summary>
        /// Stays -1 for unrecognised extensions or when reading fails before a count is set.
        /// </summary>
        internal int Triangles = -1;      // -1 when unknown
        /// <summary>
        /// Filled from asset.extras.forge.optimizer by the JSON walk for both .glb and .gltf, 0
        /// when absent.
        /// </summary>
        internal int OptimizerVersion;    // glb only, written by our optimizer
        internal readonly List<Image> Images = new List<Image>();
        /// <summary>
        /// Message of the exception that stopped Read; fields set before the failure keep their
        /// values.
        /// </summary>
        internal string Error;

        /// <summary>
        /// 0 when there are no images or none could be probed.
        /// </summary>
        internal int MaxImageEdge
        {
            get
            {
                int m = 0;
                foreach (Image img in Images) m = Math.Max(m, Math.Max(img.Width, img.Height));
                return m;
            }
        }

        /// <summary>
        /// Counts both data-URI images and images stored in the binary chunk.
        /// </summary>
        internal int EmbeddedImages
        {
            get
            {
                int n = 0;
                foreach (Image img in Images) if (img.Embedded) n++;
                return n;
            }
        }

        /// <summary>
        /// Is the model already as slim as we would re-export it? <paramref name="whyDe"/>/<paramref name="whyEn"/> get
        /// the reason of the first violated rule.
        /// </summary>
        internal bool IsOptimized(int maxEdge, int maxTriangles, out string whyDe, out string whyEn)
        {
            // Rules run in a fixed order and the first failure wins; a .glb with one external
            // 4096×2048 PNG and maxEdge 2048 stops at the texture check with "texture 4096×2048 px
            // (at most 2048)".
            whyDe = whyEn = null;
            if (Error != null)
            {
                whyDe = "nicht lesbar: " + Error;
                whyEn = "not readable: " + Error;
                return false;
            }
            if (Format != ".glb")
            {
                // Only .glb qualifies as final.
                whyDe = "Format " + Format + " statt GLB";
                whyEn = "format " + Format + " instead of GLB";
                return false;
            }
            int embedded = EmbeddedImages;
            if (embedded > 0)
            {
                whyDe = string.Format("{0} eingebettete(s) Bild(er)", embedded);
                whyEn = string.Format("{0} embedded image(s)", embedded);
                return false;
            }
            // Unprobed images are 0×0 and pass here, but their null Format fails the next check.
            Image big = Images.FirstOrDefault(i => Math.Max(i.Width, i.Height) > maxEdge);
            if (big != null)
            {
                whyDe = string.Format("Textur {0}×{1} px (höchstens {2})", big.Width, big.Height, maxEdge);
                whyEn = string.Format("texture {0}×{1} px (at most {2})", big.Width, big.Height, maxEdge);
                return false;
            }
            Image format = Images.FirstOrDefault(i => i.Format != ".png" && i.Format != ".jpg");
            if (format != null)
            {
                whyDe = "Textur " + (format.Uri ?? format.Name) + " ist kein PNG/JPEG";
                whyEn = "texture " + (format.Uri ?? format.Name) + " is not PNG/JPEG";
                return false;
            }
            if (Triangles > maxTriangles)
            {
                whyDe = string.Format("{0:N0} Dreiecke (höchstens {1:N0})", Triangles, maxTriangles);
                whyEn = string.Format("{0:N0} triangles (at most {1:N0})", Triangles, maxTriangles);
                return false;
            }
            return true;
        }

        /// <summary>Reads one model file. Never throws: failures end up in <see cref="Error"/>.</summary>
        internal static ModelInfo Read(string file)
        {
            // The format is taken before the try so even a failed read reports its extension; a
            // null path gives "" and then fails inside the try.
            ModelInfo info = new ModelInfo { File = file, Format = Path.GetExtension(file ?? "").ToLowerInvariant() };
            try
            {
                FileInfo fi = new FileInfo(file);
                // Both start at the file length; the JSON walk adds referenced files to TotalBytes
                // only.
                info.FileBytes = info.TotalBytes = fi.Length;
                // Relative image and buffer URIs are resolved against this directory, "." when
                // GetDirectoryName returns null.
                string dir = Path.GetDirectoryName(file) ?? ".";

                // Other extensions fall through, leaving Triangles at -1 and no images.
                switch (info.Format)
                {
                    case ".glb": ReadGlb(info, file, dir); break;
                    // No binary stream exists for .gltf, so bufferView images are listed with
                    // Embedded false and no size.
                    case ".gltf": ReadGltf(info, JObject.Parse(System.IO.File.ReadAllText(file)), dir, null, 0); break;
                    case ".obj": info.Triangles = ObjTriangles(file); break;
                }
            }
            catch (Exception e)
            {
                info.Error = e.Message;
            }
            return info;
        }

        private static void ReadGlb(ModelInfo info, string file, string dir)
        {
            using (FileStream fs = System.IO.File.OpenRead(file))
            using (BinaryReader br = new BinaryReader(fs))
            {
                // Twenty bytes cover the 12-byte header plus the first chunk header; the first
                // word must match the GLB magic.
                if (fs.Length < 20 || br.ReadUInt32() != 0x46546C67) throw new InvalidDataException("kein GLB");
                br.ReadUInt32(); // version
                br.ReadUInt32(); // total length
                int jsonLen = br.ReadInt32();
                // The JSON length must be positive and at most 64 << 20 = 67,108,864 bytes before
                // that many bytes are read.
                if (br.ReadUInt32() != 0x4E4F534A || jsonLen <= 0 || jsonLen > 64 << 20) // "JSON"
                    throw new InvalidDataException("GLB ohne JSON-Teil");
                JObject json = JObject.Parse(Encoding.UTF8.GetString(br.ReadBytes(jsonLen)));
                long binStart = -1;
                // The binary chunk is optional; binStart stays -1 unless its 8-byte header fits
                // and has the expected type.
                if (fs.Position + 8 <= fs.Length)
                {
                    // Skips the binary chunk's length field.
                    br.ReadUInt32();
                    if (br.ReadUInt32() == 0x004E4942) binStart = fs.Position; // "BIN\0"
                }
                // The stream stays open during the walk because bufferView images seek into it.
                ReadGltf(info, json, dir, fs, binStart);
            }
        }

        private static void ReadGltf(ModelInfo info, JObject json, string dir, Stream bin, long binStart)
        {
            info.OptimizerVersion = (int?)json["asset"]?["extras"]?["forge"]?["optimizer"] ?? 0;

            JArray accessors = json["accessors"] as JArray;
            long triangles = 0;
            // A missing mode counts as triangles; the indices accessor, else the POSITION
            // accessor, gives the vertex count, so an accessor count of 36 yields 12 triangles,
            // and out-of-range accessor indices are skipped.
            foreach (JToken mesh in json["meshes"] as JArray ?? new JArray())
                foreach (JToken prim in mesh["primitives"] as JArray ?? new JArray())
                    if (((int?)prim["mode"] ?? 4) == 4) // TRIANGLES
                    {
                        int count = (int?)prim["indices"] ?? (int?)prim["attributes"]?["POSITION"] ?? -1;
                        if (count >= 0 && accessors != null && count < accessors.Count)
                            triangles += ((long?)accessors[count]["count"] ?? 0) / 3;
                    }
            // Summed as long and clamped so huge meshes don't overflow the int field.
            info.Triangles = (int)Math.Min(int.MaxValue, triangles);

            JArray views = json["bufferViews"] as JArray;
            JArray images = json["images"] as JArray ?? new JArray();
            for (int i = 0; i < images.Count; i++)
            {
                JToken im = images[i];
                Image info2 = new Image { Index = i, Name = (string)im["name"] };
                string uri = (string)im["uri"];
                byte[] head = null;

                // The base64 text after the first comma is decoded; malformed data leaves head
                // null and Bytes 0.
                if (uri != null && uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    info2.Embedded = true;
                    int comma = uri.IndexOf(',');
                    try { head = Convert.FromBase64String(uri.Substring(comma + 1)); } catch { head = null; }
                    info2.Bytes = head != null ? head.Length : 0;
                }
                else if (uri != null)
                {
                    // Escapes are removed and backslashes normalised before the path is built with
                    // the local separator; a missing file leaves size and format unset.
                    info2.Uri = Uri.UnescapeDataString(uri).Replace('\\', '/');
                    string path = Path.Combine(dir, info2.Uri.Replace('/', Path.DirectorySeparatorChar));
                    if (System.IO.File.Exists(path))
                    {
                        info2.Bytes = new FileInfo(path).Length;
                        info.TotalBytes += info2.Bytes;
                        // Only the first 1 << 19 = 524,288 bytes are read for probing.
                        head = ReadHead(path, 1 << 19);
                    }
                }
                else if (im["bufferView"] != null && views != null && bin != null && binStart >= 0)
                {
                    info2.Embedded = true;
                    // A bufferView index out of range throws, and Read turns that into Error.
                    JToken view = views[(int)im["bufferView"]];
                    // byteOffset is counted from the start of the binary chunk's payload.
                    long offset = binStart + ((long?)view["byteOffset"] ?? 0);
                    int length = (int?)view["byteLength"] ?? 0;
                    info2.Bytes = length;
                    head = new byte[Math.Min(length, 1 << 19)];
                    bin.Position = offset;
                    int read = 0;
                    while (read < head.Length)
                    {
                        int r = bin.Read(head, read, head.Length - read);
                        if (r <= 0) break;
                        read += r;
                    }
                    // The buffer is shortened if the stream ends before the requested bytes.
                    if (read < head.Length) Array.Resize(ref head, read);
                }

                // Width, height and format are stored only when ImageOps.Size reports success.
                if (head != null && ImageOps.Size(head, 0, head.Length, out int w, out int h, out string format))
                {
                    info2.Width = w; info2.Height = h; info2.Format = format;
                }
                info.Images.Add(info2);
            }

            // Only external buffers add to TotalBytes; data URIs and the GLB's own binary chunk
            // are skipped.
            foreach (JToken buffer in json["buffers"] as JArray ?? new JArray())
            {
                string uri = (string)buffer["uri"];
                if (string.IsNullOrEmpty(uri) || uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) continue;
                string path = Path.Combine(dir, Uri.UnescapeDataString(uri));
                if (System.IO.File.Exists(path)) info.TotalBytes += new FileInfo(path).Length;
            }
        }

        /// <summary>
        /// Returns at most max bytes from the start of the file, fewer if the file is shorter or
        /// the stream ends early.
        /// </summary>
        private static byte[] ReadHead(string path, int max)
        {
            using (FileStream fs = System.IO.File.OpenRead(path))
            {
                // The cast is safe because the value never exceeds max.
                byte[] buffer = new byte[(int)Math.Min(max, fs.Length)];
                int read = 0;
                while (read < buffer.Length)
                {
                    int r = fs.Read(buffer, read, buffer.Length - read);
                    if (r <= 0) break;
                    read += r;
                }
                if (read < buffer.Length) Array.Resize(ref buffer, read);
                return buffer;
            }
        }

        /// <summary>
        /// Only lines starting with "f" plus a space or tab count; each later token is one vertex
        /// and an n-gon adds n-2 triangles, so "f 1 2 3 4" gives 2.
        /// </summary>
        private static int ObjTriangles(string file)
        {
            long count = 0;
            foreach (string line in System.IO.File.ReadLines(file))
            {
                if (line.Length < 2 || line[0] != 'f' || (line[1] != ' ' && line[1] != '\t')) continue;
                int verts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length - 1;
                if (verts >= 3) count += verts - 2; // fan triangulation
            }
            // Clamped like the glTF count so the int result can't overflow.
            return (int)Math.Min(int.MaxValue, count);
        }
    }
}
