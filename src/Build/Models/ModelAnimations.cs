/*
 * Holds animation clips as per-bone keyframe channels (translation, rotation or scale, with
 * linear, step or cubic-spline keys) and ties them to a model's root GameObject through a weak
 * table. Attach stores the data and Bind turns each clip into a legacy Unity AnimationClip on an
 * Animation component, choosing an idle-like clip as the default. Borrow retargets clips onto
 * another rig by matching bones on their bare lowercase names and rescaling the hips translation.
 * Export goes the other way, thinning redundant keys and mirroring handedness for glTF, while
 * IsRest detects channels that never leave the bone's current pose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LorviNex.Build.Models;

/// <summary>Animation clips of an imported model (glTF channels or Unity legacy clips).</summary>
internal sealed class ModelAnimations
{
    /// <summary>
    /// One animated property of one Transform, with one Times entry per key and Values laid out
    /// flat, Components floats per key; for Cubic each key holds three groups (in-tangent, value,
    /// out-tangent), so key k's value starts at (k*3+1)*Components.
    /// </summary>
    internal sealed class Channel
    {
        internal Transform Target;
        internal char Path;     // T | R | S
        internal int Interp;    // Linear | Step | Cubic
        internal float[] Times;
        internal float[] Values;

        /// <summary>
        /// Rotation keys are quaternions (x, y, z, w); translation and scale keys are
        /// three-component vectors.
        /// </summary>
        internal int Components => Path == 'R' ? 4 : 3;
    }

    /// <summary>
    /// A named list of channels; Borrow copies Name and Length unchanged into its retargeted copy.
    /// </summary>
    internal sealed class Clip
    {
        internal string Name;
        internal float Length;
        internal readonly List<Channel> Channels = new();
    }

    /// <summary>
    /// Codes stored in Channel.Interp; ToClip, Curve, Export and IsRest branch on them.
    /// </summary>
    internal const int Linear = 0, Step = 1, Cubic = 2;

    /// <summary>Key differences under these tolerances count as rest pose:
    /// glTF stores rotations as floats, so an "unchanged" bone keeps a tiny
    /// rounding error — real animations exceed it easily.</summary>
    internal const float RotationTolerance = 0.0005f;     // quaternion components
    /// <summary>
    /// Export and IsRest scale this by the largest absolute value involved, while BakeLocal and
    /// Borrow compare against it directly.
    /// </summary>
    internal const float RelativeTolerance = 0.0001f;     // translation / scale

    internal readonly List<Clip> Clips = new();

    /// <summary>
    /// Keys are compared by object identity, and an entry does not keep its GameObject alive.
    /// </summary>
    private static readonly ConditionalWeakTable<GameObject, ModelAnimations> Table = new();

    /// <summary>
    /// Returns null both for a null root and for a root that was never attached; Unity's overloaded
    /// != also treats a destroyed object as null.
    /// </summary>
    internal static ModelAnimations Of(GameObject root) =>
        root != null && Table.TryGetValue(root, out var anims) ? anims : null;

    /// <summary>Animations of the object or its first animated child.</summary>
    internal static ModelAnimations Find(GameObject go)
    {
        if (go == null)
            return null;
        // The search includes the object itself first and inactive descendants, so an attached
        // root wins over any animated child.
        foreach (var tr in go.GetComponentsInChildren<Transform>(true))
        {
            var anims = Of(tr.gameObject);
            if (anims != null)
                return anims;
        }
        return null;
    }

    /// <summary>Bone names carry prefixes (node index, armature paths); the bare
    /// name identifies the bone across models.</summary>
    internal static string BoneKey(string name)
    {
        // Example: "Armature|mixamorig:Hips " cuts after the last ':' to "Hips ", then trims and
        // lowercases to "hips"; a null name yields an empty key.
        var key = name ?? "";
        var prefix = Math.Max(key.LastIndexOf(':'), key.LastIndexOf('|'));
        if (prefix >= 0)
            key = key[(prefix + 1)..];
        return key.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Expects an already lowercased key from BoneKey.
    /// </summary>
    private static bool IsHips(string key) =>
        key == "pelvis" || key == "hips" || key.EndsWith("_hips", StringComparison.Ordinal) || key == "hip";

    /// <summary>Maps the animation's bones onto a species target. Animation data
    /// is tiny; the meshes themselves are never copied.</summary>
    internal static ModelAnimations Borrow(GameObject target, ModelAnimations source,
                                           out int matched, out int animatedBones)
    {
        // The out values are zeroed first so they are defined when the method returns an empty
        // result early.
        matched = 0;
        animatedBones = 0;
        var result = new ModelAnimations();
        if (target == null || source == null)
            return result;

        // The first transform found for a key wins; later transforms with the same bare name are
        // ignored.
        var bones = new Dictionary<string, Transform>();
        foreach (var tr in target.GetComponentsInChildren<Transform>(true))
        {
            var key = BoneKey(tr.name);
            if (key.Length > 0 && !bones.ContainsKey(key))
                bones[key] = tr;
        }

        // animated collects every named source bone with a channel; reached keeps those also found
        // on the target, even when their channels are then skipped.
        var animated = new HashSet<string>();
        var reached = new HashSet<string>();

        // rig scale = target hips localPosition length / source hips translation length.
        var ratio = 1f;
        // The ratio comes from the first clip with a hips translation channel; for Cubic the first
        // value follows the three-float in-tangent, hence offset 3. Example: target hips
        // localPosition length 0.9 and source first key length 1.8 give ratio 0.5. If the hips
        // bone is missing on the target or the source translation is near zero, ratio stays 1, and
        // ratios outside 0.001–1000 also fall back to 1.
        foreach (var clip0 in source.Clips)
        {
            var hips = clip0.Channels.FirstOrDefault(ch =>
                ch.Target != null && ch.Path == 'T' && IsHips(BoneKey(ch.Target.name)) && ch.Values.Length >= 3);
            if (hips == null)
                continue;
            var comp = hips.Interp == Cubic ? 3 : 0;
            var translation = new Vector3(hips.Values[comp], hips.Values[comp + 1], hips.Values[comp + 2]).magnitude;
            if (bones.TryGetValue(BoneKey(hips.Target.name), out var dst) && translation > 1e-5f)
                ratio = dst.localPosition.magnitude / translation;
            if (ratio is < 0.001f or > 1000f)
                ratio = 1f;
            break;
        }

        // Each copied channel points at the target's transform but shares the source's Times
        // array, and its Values array unless the translation is rescaled.
        foreach (var clip in source.Clips)
        {
            var copy = new Clip { Name = clip.Name, Length = clip.Length };
            foreach (var ch in clip.Channels)
            {
                if (ch.Target == null)
                    continue;
                var key = BoneKey(ch.Target.name);
                animated.Add(key);
                if (!bones.TryGetValue(key, out var dst))
                    continue;
                reached.Add(key);
                if (ch.Path == 'S')
                    continue;   // rig scales differ between species; skip to keep proportions
                if (ch.Path == 'T' && !IsHips(key))
                    continue;   // other bones keep their model proportions
                var values = ch.Values;
                // Every float is multiplied, cubic tangents included, so the scaled spline keeps
                // its shape.
                if (ch.Path == 'T' && Math.Abs(ratio - 1f) > RelativeTolerance)
                    values = ch.Values.Select(v => v * ratio).ToArray();
                copy.Channels.Add(new Channel
                {
                    Target = dst, Path = ch.Path, Interp = ch.Interp,
                    Times = ch.Times, Values = values
                });
            }
            // Clips whose channels were all skipped are dropped, so the result can hold fewer
            // clips than the source.
            if (copy.Channels.Count > 0)
                result.Clips.Add(copy);
        }

        matched = reached.Count;
        animatedBones = animated.Count;
        return result;
    }

    /// <summary>
    /// Remove comes first because ConditionalWeakTable.Add throws when the key is already present;
    /// Bind then rebuilds the Animation component from the new data.
    /// </summary>
    internal static void Attach(GameObject root, ModelAnimations data, List<string> warnings)
    {
        Table.Remove(root);
        Table.Add(root, data);
        Bind(data, root.transform, warnings);
    }

    /// <summary>(Re)creates the legacy Animation component on the host and its clips.</summary>
    internal static Animation Bind(ModelAnimations data, Transform host, List<string> warnings = null)
    {
        // DestroyImmediate removes the old component now rather than at frame end, before the new
        // one is added.
        var existing = host.GetComponent<Animation>();
        if (existing != null)
            UnityEngine.Object.DestroyImmediate(existing);
        var anim = host.gameObject.AddComponent<Animation>();
        foreach (var clip0 in data.Clips)
        {
            var clip = ToClip(clip0, host, warnings);
            // Clips are registered under their own names, which is how the default chosen below is
            // looked up.
            if (clip != null)
                anim.AddClip(clip, clip.name);
        }
        // Example: names "Walk", "Idle_Look", "Breathing Idle" score 0, 6 and 15, so "Breathing
        // Idle" becomes the default clip.
        var def = DefaultClip(data.Clips.Select(c => c.Name));
        if (def != null)
            anim.clip = anim.GetClip(def);
        // The default clip starts on its own, loops, and is culled when the host's renderers are
        // not visible.
        anim.playAutomatically = true;
        anim.wrapMode = WrapMode.Loop;
        anim.cullingType = AnimationCullingType.BasedOnRenderers;
        return anim;
    }

    internal static string DefaultClip(IEnumerable<string> names)
    {
        // Names without "idle" score 0; with it they score 10, gain 5 for "breath", "relax" or a
        // trailing "idle", and lose 4 for "talk", "phone" or "look".
        int Score(string n)
        {
            var s = n.ToLowerInvariant();
            if (!s.Contains("idle"))
                return 0;
            int score = 10;
            if (s.Contains("breath") || s.Contains("relax") || s.EndsWith("idle", StringComparison.Ordinal))
                score += 5;
            if (s.Contains("talk") || s.Contains("phone") || s.Contains("look"))
                score -= 4;
            return score;
        }
        var list = names.ToList();
        // Highest score wins and ties go to the earlier name, so with no idle-like name the first
        // name is returned; an empty list yields null.
        return list.Count == 0 ? null : list.OrderByDescending(Score).ThenBy(list.IndexOf).First();
    }

    /// <summary>Mesh baked in <paramref name="smr"/>'s local space, free of object
    /// scale.</summary>
    internal static void BakeLocal(SkinnedMeshRenderer smr, Mesh into)
    {
        smr.BakeMesh(into);
        // The baked vertices are divided per axis by lossyScale, so a scale of (2, 2, 2)
        // multiplies each vertex by 0.5.
        var s = smr.transform.lossyScale;
        // A scale of one within tolerance on every axis needs no vertex pass.
        if (Mathf.Abs(s.x - 1) < RelativeTolerance && Mathf.Abs(s.y - 1) < RelativeTolerance &&
            Mathf.Abs(s.z - 1) < RelativeTolerance)
            return;
        // An axis with near-zero scale maps to 0 instead of dividing by zero, collapsing that
        // axis.
        var inv = new Vector3(Math.Abs(s.x) > 1e-8f ? 1 / s.x : 0,
                              Math.Abs(s.y) > 1e-8f ? 1 / s.y : 0,
                              Math.Abs(s.z) > 1e-8f ? 1 / s.z : 0);
        var vertices = into.vertices;
        for (var i = 0; i < vertices.Length; i++)
            vertices[i] = Vector3.Scale(vertices[i], inv);
        into.vertices = vertices;
        // Bounds must follow the rescaled vertices.
        into.RecalculateBounds();
    }

    /// <summary>World rotation+position matrix of the bone, without scale.</summary>
    internal static Matrix4x4 BakedMatrix(Transform t) =>
        Matrix4x4.TRS(t.position, t.rotation, Vector3.one);

    /// <summary>
    /// Builds the '/'-separated name path from just below root down to t, the relative form
    /// SetCurve expects; t equal to root gives an empty string, and a root that is not an ancestor
    /// yields the whole chain up to the scene top.
    /// </summary>
    internal static string PathOf(Transform t, Transform root)
    {
        var parts = new List<string>();
        for (var cur = t; cur != null && cur != root; cur = cur.parent)
            parts.Insert(0, cur.name);
        return string.Join("/", parts);
    }

    // ───────────────────────────── conversion ─────────────────────────────

    private static readonly string[] PosProps = { "localPosition.x", "localPosition.y", "localPosition.z" };
    /// <summary>
    /// Property names are index-aligned with channel components, so rotation component 3 drives
    /// localRotation.w.
    /// </summary>
    private static readonly string[] RotProps = { "localRotation.x", "localRotation.y", "localRotation.z", "localRotation.w" };
    private static readonly string[] ScaleProps = { "localScale.x", "localScale.y", "localScale.z" };

    private static AnimationClip ToClip(Clip c, Transform host, List<string> warnings)
    {
        // legacy must be true for clips played by the legacy Animation component.
        var clip = new AnimationClip { name = c.Name, legacy = true, wrapMode = WrapMode.Loop, frameRate = 30f };
        foreach (var ch in c.Channels)
        {
            if (ch.Target == null)
                continue;
            var reaches = false;
            // The target must be the host or below it, otherwise no relative path exists; such
            // channels are reported and skipped.
            for (var cur = ch.Target; cur != null; cur = cur.parent)
                if (cur == host) { reaches = true; break; }
            if (!reaches)
            {
                warnings?.Add("Animation '" + c.Name + "': Knoten '" + ch.Target.name + "' liegt außerhalb des Modells.");
                continue;
            }
            var path = PathOf(ch.Target, host);
            var comps = ch.Components;
            // Rotations are made sign-continuous first, because each component gets its own curve
            // and a sign flip between keys would swing through unrelated orientations.
            var values = ch.Path == 'R' ? Continuous(ch) : ch.Values;
            var props = ch.Path == 'T' ? PosProps : ch.Path == 'R' ? RotProps : ScaleProps;
            for (var i = 0; i < comps; i++)
                clip.SetCurve(path, typeof(Transform), props[i], Curve(ch, values, i));
        }
        return clip;
    }

    /// <summary>Negative quaternion dot products between neighbouring keys force the
    /// long way around — the later key is negated (same rotation).</summary>
    private static float[] Continuous(Channel ch)
    {
        // Works on a clone so the channel's stored values stay unchanged. For Cubic a key spans 12
        // floats and quat=4 points at its value; the whole key, tangents included, is negated.
        // Since v changes in place, each key is compared with the already flipped previous one,
        // e.g. (0,0,0,1) then (0,0,0,-1) gives dot -1 and the second becomes (0,0,0,1).
        var v = (float[])ch.Values.Clone();
        var step = ch.Interp == Cubic ? 3 : 1;
        var stride = 4 * step;
        var quat = ch.Interp == Cubic ? 4 : 0;
        var keys = v.Length / stride;
        for (var k = 1; k < keys; k++)
        {
            var a = (k - 1) * stride + quat;
            var b = k * stride + quat;
            float Dot(int x, int y) => v[a + x] * v[b + y];
            if (Dot(0, 0) + Dot(1, 1) + Dot(2, 2) + Dot(3, 3) < 0)
                for (var i = 0; i < stride; i++)
                    v[k * stride + i] = -v[k * stride + i];
        }
        return v;
    }

    private static AnimationCurve Curve(Channel ch, float[] values, int comp)
    {
        var comps = ch.Components;
        // Example: a cubic rotation at k=2, comp=1 reads index (2*3+1)*4+1 = 29, skipping the
        // in-tangent group.
        float Value(int k) => values[ch.Interp == Cubic ? (k * 3 + 1) * comps + comp : k * comps + comp];

        var count = ch.Times.Length;
        var keys = new List<Keyframe>(count);
        var last = float.NegativeInfinity;
        for (var k = 0; k < count; k++)
        {
            var t = ch.Times[k];
            // A key with a time not after the previous kept time is dropped with its value.
            if (t <= last)
                continue; // strictly increasing times (Unity requirement)
            last = t;
            var value = Value(k);
            float inTangent, outTangent;
            if (ch.Interp == Step)
            {
                inTangent = outTangent = float.PositiveInfinity; // constant
            }
            else if (ch.Interp == Cubic)
            {
                // The in-tangent group precedes the value and the out-tangent group follows it;
                // both are passed straight through as the keyframe slopes.
                var baseT = (k * 3) * comps + comp;
                inTangent = values[baseT];
                outTangent = values[(k * 3 + 2) * comps + comp];
            }
            else
            {
                // Linear slopes are finite differences to the neighbouring keys, with the interval
                // floored at 1e-6. Example: times 0 and 1 with values 0 and 2 give out-slope 2 at
                // the first key, and each end key copies its only slope to the missing side.
                inTangent = k > 0 ? (value - Value(k - 1)) / Mathf.Max(1e-6f, t - ch.Times[k - 1]) : 0f;
                outTangent = k + 1 < count ? (Value(k + 1) - value) / Mathf.Max(1e-6f, ch.Times[k + 1] - t) : 0f;
                if (k == 0) inTangent = outTangent;
                if (k + 1 == count) outTangent = inTangent;
            }
            keys.Add(new Keyframe(t, value, inTangent, outTangent));
        }
        return new AnimationCurve(keys.ToArray());
    }

    // ───────────────────────────── formats ──────────────────────────────────

    /// <returns>path, glTF interpolation string, input times and output data in
    /// *converted* coordinates, with redundant keys removed.</returns>
    internal static (string Path, string Interp, float[] Times, float[] Data) Export(Channel ch)
    {
        var comps = ch.Components;
        // Rotations get a sign-continuous copy and other paths a plain clone, so the export never
        // modifies the channel.
        var v = ch.Path == 'R' ? Continuous(ch) : (float[])ch.Values.Clone();
        var t = ch.Times;

        if (ch.Interp != Cubic)
        {
            // Rotations use a fixed tolerance; other paths scale with the largest magnitude, so a
            // maximum of 2.0 gives 0.0002, never below 1e-6.
            var tol = ch.Path == 'R' ? RotationTolerance :
                Math.Max(1e-6f, RelativeTolerance * (v.Select(Math.Abs).DefaultIfEmpty(0).Max()));
            var keep = ch.Interp == Step ? KeepStep(t, v, comps) : KeepLinear(t, v, comps, tol, ch.Path == 'R');
            // Values all equal within tolerance — animation of nothing.
            var flat = true;
            // Every key is compared with key 0; if none differs beyond tolerance the channel
            // collapses to that single key.
            for (var k = 1; k < t.Length && flat; k++)
                for (var i = 0; i < comps; i++)
                    if (Math.Abs(v[k * comps + i] - v[i]) > tol) { flat = false; break; }
            if (flat)
                keep = new() { 0 };
            // Kept keys are packed into new arrays in their original order.
            var nt = new float[keep.Count];
            var nv = new float[keep.Count * comps];
            for (var i = 0; i < keep.Count; i++)
            {
                nt[i] = t[keep[i]];
                Array.Copy(v, keep[i] * comps, nv, i * comps, comps);
            }
            t = nt;
            v = nv;
        }
        else
        {
            // Keep the spline exactly.
            t = (float[])t.Clone();
        }

        // Convert Unity's left-handed space to glTF's right-handed one.
        for (var k = 0; k < v.Length / comps; k++)
        {
            // Each comps-sized group is mirrored across X, so cubic tangent groups flip with the
            // values: translation (1, 2, 3) becomes (-1, 2, 3) and a quaternion negates its y and
            // z.
            if (ch.Path == 'T')
                v[k * 3] = -v[k * 3];
            else if (ch.Path == 'R')
            {
                v[k * 4 + 1] = -v[k * 4 + 1];
                v[k * 4 + 2] = -v[k * 4 + 2];
            }
        }

        // Path and interpolation names as used in glTF animation samplers.
        var path = ch.Path == 'T' ? "translation" : ch.Path == 'R' ? "rotation" : "scale";
        var interp = ch.Interp == Step ? "STEP" : ch.Interp == Cubic ? "CUBICSPLINE" : "LINEAR";
        return (path, interp, t, v);
    }

    /// <summary>Does this channel hold its bone's own pose the whole time — an
    /// animation of nothing? Comparison happens in the channel's own space:
    /// rotations stay quaternions (the component-wise sum is not a rotation),
    /// translations and scales are compared in local space.</summary>
    internal static bool IsRest(Channel ch)
    {
        // Each key value is compared with the bone's current local pose; a channel without a
        // target never counts as rest.
        if (ch.Target == null)
            return false;
        var comps = ch.Components;
        var step = ch.Interp == Cubic ? 3 : 1;
        var offset = ch.Interp == Cubic ? comps : 0;
        float[] rest;
        var tr = ch.Target;
        if (ch.Path == 'T')
            rest = new[] { tr.localPosition.x, tr.localPosition.y, tr.localPosition.z };
        else if (ch.Path == 'S')
            rest = new[] { tr.localScale.x, tr.localScale.y, tr.localScale.z };
        else
            rest = new[] { tr.localRotation.x, tr.localRotation.y, tr.localRotation.z, tr.localRotation.w };

        // Translation and scale tolerance scales with the largest rest component, never below
        // 1e-6.
        var tol = ch.Path == 'R' ? RotationTolerance :
            Math.Max(1e-6f, RelativeTolerance * rest.Select(Math.Abs).DefaultIfEmpty(0).Max());

        var keys = ch.Values.Length / (comps * step);
        for (var k = 0; k < keys; k++)
        {
            // For Cubic, offset skips the in-tangent group to reach the value.
            var start = k * comps * step + offset;
            var flip = 1f; // q and -q are the same rotation
            if (ch.Path == 'R')
            {
                float dot = 0;
                for (var i = 0; i < 4; i++)
                    dot += ch.Values[start + i] * rest[i];
                // Example: rest (0,0,0,1) and key (0,0,0,-1) have dot -1, so the key is negated
                // before comparing and counts as rest.
                if (dot < 0)
                    flip = -1f;
            }
            for (var i = 0; i < comps; i++)
                if (Math.Abs(flip * ch.Values[start + i] - rest[i]) > tol)
                    return false;
            // In/out tangents of the pose keys must be zero as well.
            if (ch.Interp == Cubic)
                for (var i = 0; i < comps; i++)
                    if (Math.Abs(ch.Values[k * comps * 3 + i]) > tol ||
                        Math.Abs(ch.Values[k * comps * 3 + 2 * comps + i]) > tol)
                        return false;
        }
        return true;
    }

    /// <summary>
    /// Keeps the first key, each key whose value differs exactly from the last kept one, and the
    /// last key. Example: values 1,1,1,2,2 keep keys 0, 3 and 4.
    /// </summary>
    private static List<int> KeepStep(float[] t, float[] v, int comps)
    {
        var keep = new List<int> { 0 };
        for (var k = 1; k < t.Length; k++)
        {
            var same = true;
            for (var i = 0; i < comps; i++)
                if (v[k * comps + i] != v[keep[^1] * comps + i])
                {
                    same = false;
                    break;
                }
            if (!same || k == t.Length - 1)  // the last key closes the final hold
                keep.Add(k);
        }
        return keep;
    }

    /// <summary>Drops keys that linear interpolation of their neighbours reproduces.
    /// Rotations are renormalised before comparing (lerp shrinks the norm, which
    /// would keep every key).</summary>
    private static List<int> KeepLinear(float[] t, float[] v, int comps, float tol, bool rotation)
    {
        var n = t.Length;
        var keep = new List<int> { 0 };
        // With two keys or fewer nothing can be dropped.
        if (n <= 2)
        {
            for (var k = 1; k < n; k++)
                keep.Add(k);
            return keep;
        }
        var a = 0;                 // last kept key
        var lerp = new float[comps];
        // Greedy pass: for candidate b, the segment from the last kept key a to c=b+1 must
        // reproduce every key in between, else b is kept and becomes a. Example: values 0,1,2 at
        // times 0,1,2 drop key 1; values 0,1,0 keep it.
        for (var b = 1; b < n - 1; b++)
        {
            var c = b + 1;
            var redundant = true;
            for (var s = a + 1; s < c && redundant; s++)
            {
                var span = t[c] - t[a];
                // Equal times give f=0, comparing against key a.
                var f = span > 1e-9f ? (t[s] - t[a]) / span : 0f;
                float length = 0;
                for (var i = 0; i < comps; i++)
                {
                    lerp[i] = v[a * comps + i] + (v[c * comps + i] - v[a * comps + i]) * f;
                    length += lerp[i] * lerp[i];
                }
                // Near-zero lerps are not normalised, avoiding a division by zero.
                if (rotation && length > 1e-12f)
                {
                    length = (float)Math.Sqrt(length);
                    for (var i = 0; i < comps; i++)
                        lerp[i] /= length;
                }
                for (var i = 0; i < comps; i++)
                    if (Math.Abs(lerp[i] - v[s * comps + i]) > tol)
                    {
                        redundant = false;
                        break;
                    }
            }
            if (!redundant)
            {
                keep.Add(b);
                a = b;
            }
        }
        // The last key is always kept, closing the final segment.
        keep.Add(n - 1);
        return keep;
    }
}
