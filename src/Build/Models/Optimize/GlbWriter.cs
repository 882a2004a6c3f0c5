/*
 * Builds a binary glTF file in memory from a GlbScene. Write walks the meshes, skins and
 * animations and packs each attribute array into little-endian bytes, registering it as a buffer
 * view and an accessor while it writes the matching JSON by hand. Three local functions share
 * state: the bin stream, the views list, the accessor JSON text and its counter. As a result, each
 * accessor index is fixed when the accessor is created and can be cited at once by the mesh, skin
 * and animation JSON. Animation data goes to a separate blob that is deduplicated by content hash
 * and copied into bin as one view after every channel is written. Finally, the JSON and binary
 * chunks are padded to four bytes and framed with the 12-byte header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LorviNex.Build.Models.Optimize;

/// <summary>Serialises a <see cref="GlbScene"/> model to binary glTF (".glb"): a 12-byte
/// header, one JSON chunk (the document) and one BIN chunk (all geometry, bone and animation
/// data concatenated). Identical animation accessor blobs are stored once.</summary>
internal static class GlbWriter
{
    /// <summary>
    /// Returns the finished file bytes and only reads the scene. The view and accessor tables are
    /// emitted last, so every index handed out earlier must refer to an entry that is still listed
    /// at that point.
    /// </summary>
    internal static byte[] Write(GlbScene scene)
    {
        // Holds the BIN chunk payload. Every view offset is measured from its start.
        var bin = new MemoryStream();
        // Views in index order, each as offset, length and glTF target. A target of 0 means no
        // target property is written.
        var views = new List<(int off, int len, int target)>();
        var accessors = new StringBuilder();
        // Serves as both the next accessor index and the flag for whether a comma separator is
        // needed.
        int accessorCount = 0;
        // Maps a content key to an existing accessor index, so repeated animation data is stored
        // once.
        var shared = new Dictionary<string, int>();
        // Created once for all hashing and disposed in the finally block.
        var sha = SHA1.Create();

        // Animation accessors pack into ONE shared bufferView instead of one view each.
        // Offsets stay 4-byte aligned (component sizes up to 4 bytes, normalized short quats
        // included), which glTF demands; index/vertex data keeps its per-view alignment padding.
        int animView = -1;
        // Offsets within this blob become accessor byteOffsets inside the single animation view.
        // They stay valid because the blob is later copied into bin whole.
        var animBlob = new MemoryStream();

        // Appends one accessor object and returns its index. Bounds are written only when min is
        // non-null, so callers pass both bounds or neither. A byteOffset of 0 is left out as the
        // default.
        int Accessor(int view, int componentType, int count, string type,
            float[] min = null, float[] max = null, bool normalized = false, int byteOffset = 0)
        {
            if (accessorCount > 0) accessors.Append(',');
            accessors.Append("{\"bufferView\":").Append(view);
            if (byteOffset > 0) accessors.Append(",\"byteOffset\":").Append(byteOffset);
            accessors.Append(",\"componentType\":").Append(componentType)
                     .Append(",\"count\":").Append(count)
                     .Append(",\"type\":\"").Append(type).Append('"');
            if (normalized) accessors.Append(",\"normalized\":true");
            if (min != null)
            {
                accessors.Append(",\"min\":"); Floats(accessors, min);
                accessors.Append(",\"max\":"); Floats(accessors, max);
            }
            accessors.Append('}');
            // Post-increment returns the index just written, so the first accessor is 0, the next
            // 1, and so on.
            return accessorCount++;
        }

        int SharedAccessor(byte[] data, int componentType, int count, string type,
            float[] min, float[] max, bool normalized = false)
        {
            // The key combines a hash of the bytes with the component type, element type and
            // normalized flag. Two channels sharing identical key times therefore reuse one input
            // accessor.
            string key = Convert.ToBase64String(sha.ComputeHash(data)) + "|" + componentType + "|" + type + "|" + normalized;
            if (shared.TryGetValue(key, out int existing)) return existing;
            // The shared view is reserved at the first animation accessor, so its index is known
            // before its offset and length are.
            if (animView < 0)
            {
                animView = views.Count;
                views.Add((0, 0, 0));            // finalised once the blob length is known
            }
            while (animBlob.Length % 4 != 0) animBlob.WriteByte(0);
            int off = (int)animBlob.Length;
            animBlob.Write(data, 0, data.Length);
            int idx = Accessor(animView, componentType, count, type, min, max, normalized, off);
            shared[key] = idx;
            return idx;
        }

        // Pads bin to a multiple of four and appends the data as a new view, returning its index.
        // For example, after a 6-byte index view at offset 0, the next view starts at 8, not 6.
        int BufferView(byte[] data, int target)
        {
            while (bin.Length % 4 != 0) bin.WriteByte(0);
            int offset = (int)bin.Length;
            bin.Write(data, 0, data.Length);
            views.Add((offset, data.Length, target));
            return views.Count - 1;
        }

        // Ensures the hasher is disposed even if packing or JSON building throws.
        try
        {
        // ---- Meshes (primitives) ------------------------------------------------------
        var meshes = new StringBuilder();
        for (int m = 0; m < scene.Meshes.Count; m++)
        {
            GlbMesh mesh = scene.Meshes[m];
            if (m > 0) meshes.Append(',');
            meshes.Append("{\"name\":");
            Str(meshes, mesh.Name ?? "mesh" + m);
            meshes.Append(",\"primitives\":[");
            for (int p = 0; p < mesh.Primitives.Count; p++)
            {
                GlbPrimitive prim = mesh.Primitives[p];
                // Sets the count for every per-vertex accessor. Each attribute array is read as
                // vcount times its component count.
                int vcount = prim.VertexCount;

                // POSITION bounds are computed once (they feed accessor min/max).
                var posMin = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
                // Starting from the extremes lets the first vertex replace both bounds.
                var posMax = new[] { float.MinValue, float.MinValue, float.MinValue };
                for (int i = 0; i < vcount; i++)
                    for (int k = 0; k < 3; k++)
                    {
                        float v = prim.Positions[i * 3 + k];
                        if (v < posMin[k]) posMin[k] = v;
                        if (v > posMax[k]) posMax[k] = v;
                    }
                // With no vertices the bounds would stay at float extremes, so zeros are written
                // instead.
                if (vcount == 0) { posMin = new[] { 0f, 0f, 0f }; posMax = new[] { 0f, 0f, 0f }; }

                // Only POSITION gets min and max, because its bounds were computed above.
                int pos = Accessor(BufferView(FloatBytes(prim.Positions), 34962),
                    5126, vcount, "VEC3", posMin, posMax);
                // A value of -1 marks an absent attribute, which keeps it out of the attributes
                // object below.
                int nrm = prim.Normals != null
                    ? Accessor(BufferView(FloatBytes(prim.Normals), 34962), 5126, vcount, "VEC3") : -1;
                int uv = prim.Uvs != null
                    ? Accessor(BufferView(FloatBytes(prim.Uvs), 34962), 5126, vcount, "VEC2") : -1;

                int joints = -1, weights = -1;
                // Skinning attributes are written only when both joints and weights are present,
                // since one without the other is skipped entirely.
                if (prim.Joints != null && prim.Weights != null)
                {
                    // Joint indices use one byte each when all are below 256, otherwise two. For
                    // example, joints {0,3,300,1} take two bytes each, 8 bytes in total. The
                    // component code matches the width JointBytes writes.
                    bool byteJoints = System.Linq.Enumerable.All(prim.Joints, x => x < 256);
                    joints = Accessor(BufferView(JointBytes(prim.Joints, byteJoints), 34962),
                        byteJoints ? 5121 : 5123, vcount, "VEC4");
                    // weight sets must sum to exactly 1.0; rounding each one could leave the sum off 255.
                    weights = Accessor(BufferView(WeightBytes(prim.Weights), 34962),
                        5121, vcount, "VEC4", null, null, normalized: true);
                }

                // Indices run from 0 to vcount - 1, so with up to 65535 vertices every index fits
                // in 16 bits and 2-byte indices halve the view.
                bool small = vcount <= 65535;
                int idx = Accessor(BufferView(IndexBytes(prim.Indices, small), 34963),
                    small ? 5123 : 5125, prim.Indices.Length, "SCALAR");

                if (p > 0) meshes.Append(',');
                meshes.Append("{\"attributes\":{\"POSITION\":").Append(pos);
                if (nrm >= 0) meshes.Append(",\"NORMAL\":").Append(nrm);
                if (uv >= 0) meshes.Append(",\"TEXCOORD_0\":").Append(uv);
                if (joints >= 0) meshes.Append(",\"JOINTS_0\":").Append(joints).Append(",\"WEIGHTS_0\":").Append(weights);
                meshes.Append("},\"indices\":").Append(idx);
                // A material of -1 means none, and the property is omitted.
                if (prim.Material >= 0) meshes.Append(",\"material\":").Append(prim.Material);
                meshes.Append('}');
            }
            meshes.Append("]}");
        }

        // ---- Document -----------------------------------------------------------------
        var j = new StringBuilder();
        j.Append("{\"asset\":{\"version\":\"2.0\",\"generator\":\"Peak Workshop model optimizer\"");
        // Extras go under a single named object inside asset, and each value is typed by Value.
        if (scene.Extras.Count > 0)
        {
            j.Append(",\"extras\":{\"forge\":{");
            for (int i = 0; i < scene.Extras.Count; i++)
            {
                if (i > 0) j.Append(',');
                Str(j, scene.Extras[i].Key); j.Append(':'); Value(j, scene.Extras[i].Value);
            }
            j.Append("}}");
        }
        // A single scene, index 0, lists the root node indices.
        j.Append("},\"scene\":0,\"scenes\":[{\"nodes\":[");
        for (int i = 0; i < scene.Roots.Count; i++) { if (i > 0) j.Append(','); j.Append(scene.Roots[i]); }
        j.Append("]}],\"nodes\":[");
        for (int i = 0; i < scene.Nodes.Count; i++)
        {
            GlbNode n = scene.Nodes[i];
            if (i > 0) j.Append(',');
            j.Append("{\"name\":"); Str(j, n.Name ?? "node" + i);
            if (n.Translation != null) { j.Append(",\"translation\":"); Floats(j, n.Translation); }
            if (n.Rotation != null) { j.Append(",\"rotation\":"); Floats(j, n.Rotation); }
            if (n.Scale != null) { j.Append(",\"scale\":"); Floats(j, n.Scale); }
            if (n.Mesh >= 0) j.Append(",\"mesh\":").Append(n.Mesh);
            if (n.Skin >= 0) j.Append(",\"skin\":").Append(n.Skin);
            if (n.Children.Count > 0)
            {
                j.Append(",\"children\":[");
                for (int i2 = 0; i2 < n.Children.Count; i2++) { if (i2 > 0) j.Append(','); j.Append(n.Children[i2]); }
                j.Append(']');
            }
            j.Append('}');
        }
        j.Append(']');
        // The mesh JSON was built first so that its accessor indices precede those of skins and
        // animations. Its bytes are already in bin.
        if (scene.Meshes.Count > 0) { j.Append(",\"meshes\":["); j.Append(meshes); j.Append(']'); }

        // ---- Skins --------------------------------------------------------------------
        if (scene.Skins.Count > 0)
        {
            j.Append(",\"skins\":[");
            for (int s = 0; s < scene.Skins.Count; s++)
            {
                GlbSkin skin = scene.Skins[s];
                if (s > 0) j.Append(',');
                // One MAT4 per joint, in a view written with no target. It is created while the
                // document JSON is being written, so its index follows all mesh accessors.
                int ibm = Accessor(BufferView(FloatBytes(skin.InverseBind), 0), 5126, skin.Joints.Length, "MAT4", null, null);
                j.Append("{\"inverseBindMatrices\":").Append(ibm).Append(",\"joints\":[");
                for (int i = 0; i < skin.Joints.Length; i++) { if (i > 0) j.Append(','); j.Append(skin.Joints[i]); }
                j.Append(']');
                if (skin.Skeleton >= 0) j.Append(",\"skeleton\":").Append(skin.Skeleton);
                j.Append('}');
            }
            j.Append(']');
        }

        // ---- Animations ---------------------------------------------------------------
        if (scene.Animations.Count > 0)
        {
            j.Append(",\"animations\":[");
            for (int a = 0; a < scene.Animations.Count; a++)
            {
                GlbAnimation anim = scene.Animations[a];
                if (a > 0) j.Append(',');
                j.Append("{\"name\":"); Str(j, anim.Name ?? "anim" + a);
                var channels = new StringBuilder();
                var samplers = new StringBuilder();
                for (int c = 0; c < anim.Channels.Count; c++)
                {
                    GlbChannel ch = anim.Channels[c];
                    // Rotation keys have four components and every other path has three.
                    int comps = ch.Path == "rotation" ? 4 : 3;
                    int times = ch.Times.Length;
                    // The first and last key times serve as the input accessor's min and max.
                    int input = SharedAccessor(FloatBytes(ch.Times), 5126, times, "SCALAR",
                        new[] { ch.Times[0] }, new[] { ch.Times[times - 1] });
                    // Rotations drop to normalized shorts unless cubic spline is used. Cubic
                    // spline outputs also carry tangents, which the [-1,1] clamp in ShortBytes
                    // would cut.
                    bool quat = ch.Path == "rotation" && ch.Interpolation != "CUBICSPLINE";
                    // For example, 40 rotation values give 10 output elements.
                    int outCount = ch.Values.Length / comps;
                    int output = quat
                        ? SharedAccessor(ShortBytes(ch.Values), 5122, outCount, "VEC4", null, null, normalized: true)
                        : SharedAccessor(FloatBytes(ch.Values), 5126, outCount, comps == 4 ? "VEC4" : "VEC3", null, null);
                    if (c > 0) { channels.Append(','); samplers.Append(','); }
                    // Each channel gets its own sampler, so the sampler index equals the channel
                    // index.
                    channels.Append("{\"sampler\":").Append(c)
                            .Append(",\"target\":{\"node\":").Append(ch.Node).Append(",\"path\":\"").Append(ch.Path).Append("\"}}");
                    samplers.Append("{\"input\":").Append(input).Append(",\"output\":").Append(output);
                    // LINEAR is the glTF default and is not written.
                    if (ch.Interpolation != "LINEAR") samplers.Append(",\"interpolation\":\"").Append(ch.Interpolation).Append('"');
                    samplers.Append('}');
                }
                j.Append(",\"channels\":[").Append(channels).Append("],\"samplers\":[").Append(samplers).Append("]}");
            }
            j.Append(']');
            // After the last animation, the blob is copied into bin as one view and the
            // placeholder is replaced. If bin is 1026 bytes long, it is padded to 1028 first,
            // which keeps inner offsets 4-aligned.
            if (animView >= 0)
            {
                while (bin.Length % 4 != 0) bin.WriteByte(0);
                int off = (int)bin.Length;
                animBlob.WriteTo(bin);
                views[animView] = (off, (int)animBlob.Length, 0);
            }
        }

        // ---- Materials / images -------------------------------------------------------
        if (scene.Materials.Count > 0)
        {
            j.Append(",\"materials\":[");
            for (int i = 0; i < scene.Materials.Count; i++)
            {
                GlbMaterial m = scene.Materials[i];
                if (i > 0) j.Append(',');
                j.Append("{\"name\":"); Str(j, m.Name ?? "material" + i);
                j.Append(",\"pbrMetallicRoughness\":{\"baseColorFactor\":"); Floats(j, m.BaseColor);
                if (m.BaseTexture >= 0) j.Append(",\"baseColorTexture\":{\"index\":").Append(m.BaseTexture).Append('}');
                j.Append(",\"metallicFactor\":"); Float(j, m.Metallic);
                j.Append(",\"roughnessFactor\":"); Float(j, m.Roughness);
                j.Append('}');
                if (m.NormalTexture >= 0) j.Append(",\"normalTexture\":{\"index\":").Append(m.NormalTexture).Append('}');
                if (m.EmissiveTexture >= 0) j.Append(",\"emissiveTexture\":{\"index\":").Append(m.EmissiveTexture).Append('}');
                if (m.Emissive != null) { j.Append(",\"emissiveFactor\":"); Floats(j, m.Emissive); }
                // Any other alpha mode is left out, and the cutoff is written only for MASK.
                if (m.AlphaMode == "BLEND" || m.AlphaMode == "MASK")
                {
                    j.Append(",\"alphaMode\":\"").Append(m.AlphaMode).Append('"');
                    if (m.AlphaMode == "MASK") { j.Append(",\"alphaCutoff\":"); Float(j, m.AlphaCutoff); }
                }
                if (m.DoubleSided) j.Append(",\"doubleSided\":true");
                j.Append('}');
            }
            j.Append(']');
        }
        if (scene.Images.Count > 0)
        {
            // One sampler is shared by all textures, and texture i uses image i, so material
            // texture indices are also image indices.
            j.Append(",\"samplers\":[{\"magFilter\":9729,\"minFilter\":9987,\"wrapS\":10497,\"wrapT\":10497}],\"textures\":[");
            for (int i = 0; i < scene.Images.Count; i++) { if (i > 0) j.Append(','); j.Append("{\"sampler\":0,\"source\":").Append(i).Append('}'); }
            j.Append("],\"images\":[");
            for (int i = 0; i < scene.Images.Count; i++)
            {
                GlbImage img = scene.Images[i];
                if (i > 0) j.Append(',');
                j.Append("{\"uri\":"); Str(j, img.Uri);
                if (!string.IsNullOrEmpty(img.MimeType)) { j.Append(",\"mimeType\":"); Str(j, img.MimeType); }
                if (!string.IsNullOrEmpty(img.Name)) { j.Append(",\"name\":"); Str(j, img.Name); }
                j.Append('}');
            }
            j.Append(']');
        }

        // ---- Remaining buffer views and the accessor / buffer tables ------------------
        if (accessorCount > 0)
        {
            j.Append(",\"accessors\":["); j.Append(accessors); j.Append("],\"bufferViews\":[");
            for (int i = 0; i < views.Count; i++)
            {
                if (i > 0) j.Append(',');
                j.Append("{\"buffer\":0,\"byteOffset\":").Append(views[i].off)
                 .Append(",\"byteLength\":").Append(views[i].len);
                if (views[i].target != 0) j.Append(",\"target\":").Append(views[i].target);
                j.Append('}');
            }
            while (bin.Length % 4 != 0) bin.WriteByte(0);
            j.Append("],\"buffers\":[{\"byteLength\":").Append(bin.Length).Append("}]");
        }
        j.Append('}');

        // ---- Assemble -----------------------------------------------------------------
        byte[] json = Encoding.UTF8.GetBytes(j.ToString());
        // For example, 1021 JSON bytes need 3 padding bytes and 1024 need none.
        int jsonPad = (4 - json.Length % 4) % 4;
        long binLen = bin.Length;
        bool hasBin = binLen > 0;
        // The total is the 12-byte header, plus the 8-byte JSON chunk header and padded JSON, plus
        // 8 bytes and the BIN payload when there is binary data.
        long total = 12 + 8 + json.Length + jsonPad + (hasBin ? 8 + binLen : 0);

        var glb = new MemoryStream((int)total);
        var w = new BinaryWriter(glb);
        w.Write(0x46546C67u); // "glTF"
        w.Write(2u);
        w.Write((uint)total);
        w.Write((uint)(json.Length + jsonPad));
        w.Write(0x4E4F534Au); // "JSON"
        w.Write(json);
        // The JSON chunk is padded with spaces so the text remains valid JSON. The BIN chunk was
        // padded with zeros.
        for (int i = 0; i < jsonPad; i++) w.Write((byte)0x20);
        if (hasBin)
        {
            w.Write((uint)binLen);
            w.Write(0x004E4942u); // "BIN\0"
            // GetBuffer returns the backing array, which can be longer than the data, so only
            // binLen bytes are written.
            w.Write(bin.GetBuffer(), 0, (int)binLen);
        }
        w.Flush();
        return glb.ToArray();
        }
        finally { sha?.Dispose(); }
    }

    // ---- Packing (glTF is little-endian; Unity/.NET byte order) -----------------------

    private static byte[] FloatBytes(float[] v)
    {
        var b = new byte[v.Length * 4];
        // On big-endian hosts, each float's bytes are reversed so the output stays little-endian.
        if (BitConverter.IsLittleEndian) Buffer.BlockCopy(v, 0, b, 0, b.Length);  // raw memory copy
        else for (int i = 0; i < v.Length; i++)
            { byte[] t = BitConverter.GetBytes(v[i]); Array.Reverse(t); Buffer.BlockCopy(t, 0, b, i * 4, 4); }
        return b;
    }

    private static byte[] JointBytes(int[] joints, bool asByte)
    {
        var b = new byte[joints.Length * (asByte ? 1 : 2)];
        for (int i = 0; i < joints.Length; i++)
        {
            // Negative joint indices become 0. Values above the chosen width are never produced,
            // because the width was chosen from the maximum.
            int v = Math.Max(0, joints[i]);
            if (asByte) b[i] = (byte)v;
            else { b[i * 2] = (byte)v; b[i * 2 + 1] = (byte)(v >> 8); }
        }
        return b;
    }

    /// <summary>Four weights to normalized bytes. Each is rounded independently, which
    /// can leave the sum off 255; the remainder is credited back to the largest weight.</summary>
    private static byte[] WeightBytes(float[] w)
    {
        var b = new byte[w.Length];
        // Works in groups of four weights. A trailing partial group is left as zeros.
        for (int i = 0; i + 3 < w.Length; i += 4)
        {
            int sum = 0, best = i;
            for (int k = 0; k < 4; k++)
            {
                // Each weight is clamped to [0,1] before scaling. For example, weights 0.5,0.5,0,0
                // round to 128,128,0,0, a sum of 256.
                int v = (int)Math.Round(Math.Max(0f, Math.Min(1f, w[i + k])) * 255f);
                b[i + k] = (byte)v;
                sum += v;
                // The strict comparison keeps the first of equal weights, so the 0.5,0.5 case
                // picks the first one.
                if (w[i + k] > w[best]) best = i + k;
            }
            // Adding 255 minus the sum fixes the total. In the example, the first weight becomes
            // 127, so the group sums to 255.
            b[best] = (byte)Math.Max(0, Math.Min(255, b[best] + (255 - sum)));
        }
        return b;
    }

    /// <summary>Quaternion keys as normalized signed shorts, at half the bytes of float quats.</summary>
    private static byte[] ShortBytes(float[] v)
    {
        var b = new byte[v.Length * 2];
        for (int i = 0; i < v.Length; i++)
        {
            // Clamps to [-1,1] and scales by 32767. For example, 0.7071 becomes 23170 and -1
            // becomes -32767. The shifts write the two's-complement value low byte first.
            int q = (int)Math.Round(Math.Max(-1f, Math.Min(1f, v[i])) * 32767f);
            b[i * 2] = (byte)q; b[i * 2 + 1] = (byte)(q >> 8);
        }
        return b;
    }

    private static byte[] IndexBytes(int[] idx, bool small)
    {
        var b = new byte[idx.Length * (small ? 2 : 4)];
        for (int i = 0; i < idx.Length; i++)
        {
            int v = idx[i];
            // Writes indices little-endian by hand, whatever the host byte order.
            if (small) { b[i * 2] = (byte)v; b[i * 2 + 1] = (byte)(v >> 8); }
            else { b[i * 4] = (byte)v; b[i * 4 + 1] = (byte)(v >> 8); b[i * 4 + 2] = (byte)(v >> 16); b[i * 4 + 3] = (byte)(v >> 24); }
        }
        return b;
    }

    // ---- JSON emit (deterministic, invariant culture, minified) ------------------------

    private static void Floats(StringBuilder sb, float[] v)
    {
        sb.Append('[');
        for (int i = 0; i < v.Length; i++) { if (i > 0) sb.Append(','); Float(sb, v[i]); }
        sb.Append(']');
    }

    /// <summary>
    /// NaN and infinity are not valid JSON numbers, so they become 0. Negative zero compares equal
    /// to 0 and is also written as "0".
    /// </summary>
    private static void Float(StringBuilder sb, float v)
    {
        if (float.IsNaN(v) || float.IsInfinity(v)) v = 0f;
        if (v == 0f) { sb.Append('0'); return; }
        // The round-trip format keeps enough digits to read back the same float, and the invariant
        // culture ensures a dot as the decimal separator.
        sb.Append(v.ToString("R", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Maps supported .NET types to JSON literals. Any other type is written as its
    /// invariant-culture string.
    /// </summary>
    private static void Value(StringBuilder sb, object v)
    {
        if (v == null) { sb.Append("null"); return; }
        if (v is string s) Str(sb, s);
        else if (v is bool b) sb.Append(b ? "true" : "false");
        else if (v is float f) Float(sb, f);
        else if (v is double d) sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
        else if (v is int i) sb.Append(i);
        else if (v is long l) sb.Append(l);
        else Str(sb, Convert.ToString(v, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Writes a quoted JSON string. A null string is written as "".
    /// </summary>
    internal static void Str(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s ?? "")
        {
            switch (c)
            {
                case '"':  sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}
