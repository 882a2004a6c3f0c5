using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LorviNex.Airport;
using LorviNex.Online;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using Object = UnityEngine.Object;
namespace LorviNex.Build.Models.Optimize;

// ================================================================================================
//  ModelOptimizer  ("Optimize for the workshop")
// ================================================================================================
/*
 What it does to one model (FBX/OBJ/GLB), entirely offline:
 · materials → glTF PBR metal-rough (base colour, metallic, roughness, cull, alpha mode, emission);
   textures are read at full resolution and limited to 1024 px (2048 px on models larger than 8 m).
   A captured original that already fits is carried through byte for byte; otherwise textures with
   alpha or small ones become PNG, normal maps JPEG q95 without chroma, everything else JPEG q85.
 · meshes → one glTF mesh per mesh/material set, mirrored on X into glTF's right-handed space;
   models over the triangle cap (50 000 by default) are decimated, skinned primitives never.
 · skeletons → skins with joints mapped to nodes and mirrored, column-major inverse binds.
 · animations → glTF animations; channels that never leave their rest value are dropped.
 Runs in two phases: Prepare() must run on the main thread (asset import, GPU blits for
 non-readable textures, Renderer.sharedMaterials); Run() is pure System.IO/managed work and may
 run on a thread.
*/
internal static class ModelOptimizer
{
	/// <summary>
	/// Written into the scene extras as "optimizer".
	/// </summary>
	internal const int Version = 2;
	internal const string TexFolder = "tex";

	internal sealed class Settings
	{
		// Defaults.
		internal int MaxTexture = 1024, MaxTextureLarge = 2048;
		internal float LargeMeters = 8f;
		internal int MaxTriangles = 50_000;
		internal int ColorQuality = 85, NormalQuality = 95, LosslessEdge = 128;
		internal static Settings Default => new Settings();
	}

	// Phase 1 – main thread.
	internal sealed class Job
	{
		internal string Source, Error;
		internal Settings Settings;
		internal GlbScene Scene;
		internal readonly List<TexJob> Textures = new List<TexJob>();
		internal int TextureEdge;
		internal int TrianglesBefore, KeysBefore, KeysAfter;
		internal long BytesBefore;
		internal readonly List<string> Warnings = new List<string>();
	}
	internal sealed class TexJob
	{
		internal TexRole Role;
		internal bool KeepAlpha;
		internal string Name;
		internal int Image;
		internal byte[] Rgba;    // w×h×4, top-down – dropped after encoding
		internal int Width, Height;
		internal TextureResolver.Source Src;    // non-null ⇒ the original file bytes may be carried through
	}
	internal sealed class Result
	{
		internal string Source, ModelFile, Error;
		internal long BytesBefore, BytesAfter;
		internal int TrianglesBefore, TrianglesAfter, Textures, TexturesKept, TextureEdge;
		internal int Clips, KeysBefore, KeysAfter;
		internal readonly List<string> Warnings = new List<string>(), Files = new List<string>();
		internal string Summary(bool german)
		{
			if (Error != null) return (german ? "Fehler: " : "Error: ") + Error;
			// An arrow appears only when the triangle count actually went down.
			var tris = TrianglesAfter < TrianglesBefore
				? string.Format("{0:N0} → {1:N0}", TrianglesBefore, TrianglesAfter)
				: string.Format("{0:N0}", TrianglesAfter);
			var anim = Clips > 0
				? (german ? string.Format(" · {0} Animation(en), Schlüssel {1:N0} → {2:N0}", Clips, KeysBefore, KeysAfter)
					  : string.Format(" · {0} animation(s), keys {1:N0} → {2:N0}", Clips, KeysBefore, KeysAfter))
				: "";
			return german
				? string.Format("{0} → {1} · {2} Textur(en), höchstens {3} px · {4} Dreiecke{5}",
					ByteText.Size(BytesBefore), ByteText.Size(BytesAfter), Textures, TextureEdge, tris, anim)
				: string.Format("{0} → {1} · {2} texture(s), at most {3} px · {4} triangles{5}",
					ByteText.Size(BytesBefore), ByteText.Size(BytesAfter), Textures, TextureEdge, tris, anim);
		}
	}

	/// <summary>
	/// Mirror on X, from Unity's left-handed space to glTF's right-handed space.
	/// </summary>
	static readonly Matrix4x4 Flip = Matrix4x4.Scale(new Vector3(-1f, 1f, 1f));

	// ---------------------------------------------------------------- phase 1 (main thread; Unity only)
	internal static Job Prepare(string modelFile, ModelSidecar sidecar, IEnumerable<string> roots, Settings settings)
	{
		var job = new Job { Source = modelFile, Settings = settings ?? Settings.Default, Scene = new GlbScene() };
		var oldMax = TextureResolver.MaxSize;
		var capture = new Dictionary<Texture2D, TextureResolver.Source>();
		var stage = new GameObject("LorviNex_Optimize");
		// The stage stays inactive so imported objects are never active in the scene. Everything
		// below it is destroyed in the finally block.
		stage.SetActive(false);
		var extra = new List<Object>();
		try
		{
			// MaxSize is set to 0 so textures load at full resolution. The finally block restores
			// the previous value even if the import throws.
			TextureResolver.MaxSize = 0;  // full resolution; phase 2 picks the per-model limit
			TextureResolver.Capture = capture;
			var gltf = new List<string>();
			var root = ModelImport.Load(modelFile, stage.transform, job.Warnings, sidecar, roots, gltf, animated: true);

			var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.GetFullPath(modelFile) };
			var dir = Path.GetDirectoryName(modelFile) ?? ".";
			foreach (var d in ModelImport.Dependencies(modelFile)) files.Add(Path.GetFullPath(Path.Combine(dir, d)));
			foreach (var d in gltf) files.Add(Path.GetFullPath(d));
			// The file set removes duplicates, so the model, its dependencies and its glTF files
			// are each counted once. Missing files are skipped.
			job.BytesBefore = files.Where(File.Exists).Sum(f => new FileInfo(f).Length);

			// ----- collect ----------------------------------------------------------------
			var meshes = new Dictionary<string, int>();        // shared Mesh ⊗ materials ⇒ one glTF mesh
			var mats = new Dictionary<Material, int>();
			var tex = new Dictionary<(Texture2D, TexRole), TexJob>();
			var bounds = new Bounds();
			var first = true;

			// Node tree – Unity transforms mapped to glTF node indexes, mirrored on X.
			var nodeOf = new Dictionary<Transform, int>();
			var skinnedNodes = new List<(Transform, SkinnedMeshRenderer, GlbNode)>();
			int AddNode(Transform t, bool isRoot)
			{
				var node = new GlbNode { Name = t.name };
				if (!isRoot)
				{
					// The root's own transform is not exported.
					var p = t.localPosition; var r = t.localRotation; var s = t.localScale;
					if (p != Vector3.zero) node.Translation = new[] { -p.x, p.y, p.z };
					// Mirroring on X keeps the rotation's x and w and negates y and z, so (x, y,
					// z, w) becomes (x, -y, -z, w).
					if (r != Quaternion.identity) node.Rotation = new[] { r.x, -r.y, -r.z, r.w };
					if (s != Vector3.one) node.Scale = new[] { s.x, s.y, s.z };
				}
				var idx = job.Scene.Nodes.Count;
				job.Scene.Nodes.Add(node);
				nodeOf[t] = idx;
				var skin = t.GetComponent<SkinnedMeshRenderer>();
				if (skin != null && skin.sharedMesh != null && skin.enabled)
				{
					skinnedNodes.Add((t, skin, node));
					foreach (var c in ModelLibrary.Corners(skin.sharedMesh.bounds))
					{
						// Bounds are taken in the model root's space, so the root's own transform
						// does not affect the texture limit.
						var w = root.transform.InverseTransformPoint(t.TransformPoint(c));
						if (first) { bounds = new Bounds(w, Vector3.zero); first = false; } else bounds.Encapsulate(w);
					}
				}
				var mf = t.GetComponent<MeshFilter>();
				var mr = t.GetComponent<MeshRenderer>();
				if (mf != null && mf.sharedMesh != null && mr != null && mr.enabled)
				{
					var m = mf.sharedMesh;
					var sub = mr.sharedMaterials;
					// The key is the mesh id plus its material ids, with null materials counted as
					// 0. The same mesh with different materials becomes a separate glTF mesh.
					var key = m.GetInstanceID() + "|" + string.Join(",", sub.Select(x => x != null ? x.GetInstanceID() : 0));
					if (!meshes.TryGetValue(key, out var mi)) meshes[key] = mi = AddMesh(job, m, sub, mats, tex, false);
					node.Mesh = mi;
					// Bounds from the mesh's own bounds box transformed into the model root's space.
					foreach (var c in ModelLibrary.Corners(m.bounds))
					{
						var w = root.transform.InverseTransformPoint(t.TransformPoint(c));
						if (first) { bounds = new Bounds(w, Vector3.zero); first = false; } else bounds.Encapsulate(w);
					}
				}
				foreach (Transform c in t) node.Children.Add(AddNode(c, false));
				return idx;
			}
			// A root carrying a mesh is exported as a node without its transform. Otherwise its
			// children become the scene roots.
			var go = root.GetComponent<MeshFilter>();
			if (go != null && go.sharedMesh != null)
			{
				// The root is itself the visible object.
				var ri = AddNode(root.transform, true);
				job.Scene.Roots.Add(ri);
			}
			else foreach (Transform t in root.transform) job.Scene.Roots.Add(AddNode(t, false));

			AddSkins(job, skinnedNodes, nodeOf, mats, tex);
			AddAnimations(job, ModelAnimations.Of(root), nodeOf);

			if (job.Scene.Meshes.Count == 0)
			{
				job.Error = "Das Modell enthält kein sichtbares Mesh.";
				return job;
			}
			// With no mesh bounds found, the span counts as 0 and the normal texture limit
			// applies. Exactly 8 m still counts as small.
			var span = first ? 0f : Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
			job.TextureEdge = span > job.Settings.LargeMeters ? job.Settings.MaxTextureLarge : job.Settings.MaxTexture;
			job.TrianglesBefore = job.Scene.Meshes.Sum(m => m.Primitives.Sum(p => p.Indices.Length / 3));

			// ----- textures → RGBA pixels (main thread: GPU blit for non-readable textures) -
			foreach (var kv in tex)
			{
				var t = kv.Key.Item1;
				var tj = kv.Value;
				capture.TryGetValue(t, out tj.Src);
				tj.Rgba = Pixels(t, tj.Role == TexRole.Normal, out tj.Width, out tj.Height);
				job.Textures.Add(tj);
			}
			// The texture list is filled in dictionary order, so it is sorted by image index to
			// follow Scene.Images.
			job.Textures.Sort((a, b) => a.Image.CompareTo(b.Image));   // image order
		}
		catch (Exception e)
		{
			job.Error = e.Message;
			Plugin.Log.LogWarning("[Forge] Optimieren von '" + modelFile + "': " + e);
		}
		finally
		{
			TextureResolver.Capture = null;
			TextureResolver.MaxSize = oldMax;
			// Meshes, clips and materials created by the import are gathered from the stage and
			// destroyed once each through Distinct. Captured textures are destroyed separately.
			foreach (var mf in stage.GetComponentsInChildren<MeshFilter>(true)) if (mf.sharedMesh != null) extra.Add(mf.sharedMesh);
			foreach (var sr in stage.GetComponentsInChildren<SkinnedMeshRenderer>(true)) if (sr.sharedMesh != null) extra.Add(sr.sharedMesh);
			foreach (var an in stage.GetComponentsInChildren<Animation>(true)) foreach (AnimationState st in an) if (st.clip != null) extra.Add(st.clip);
			foreach (var r in stage.GetComponentsInChildren<Renderer>(true))
				foreach (var m in r.sharedMaterials) if (m != null) extra.Add(m);
			foreach (var t in capture.Keys) if (t != null) Object.Destroy(t);
			foreach (var o in extra.Distinct()) if (o != null) Object.Destroy(o);
			Object.Destroy(stage);
		}
		return job;
	}

	/// <summary>Skinned meshes: bones mapped to node indexes (a bone outside the model falls back to the mesh's
	/// own node), bind poses mirrored and written column-major as inverse bind matrices; identical skins are shared.</summary>
	private static void AddSkins(Job job, List<(Transform, SkinnedMeshRenderer, GlbNode)> skinned, Dictionary<Transform, int> nodeOf, Dictionary<Material, int> mats, Dictionary<(Texture2D, TexRole), TexJob> tex)
	{
		var meshOf = new Dictionary<string, int>();
		var skinOf = new Dictionary<string, int>();
		foreach (var (t, skin, node) in skinned)
		{
			var m = skin.sharedMesh;
			var sub = skin.sharedMaterials;
			var key = m.GetInstanceID() + "|" + string.Join(",", sub.Select(x => x != null ? x.GetInstanceID() : 0));
			if (!meshOf.TryGetValue(key, out var mi)) meshOf[key] = mi = AddMesh(job, m, sub, mats, tex, skinned: true);
			node.Mesh = mi;

			var bones = skin.bones;
			var binds = m.bindposes;

			var joints = new int[bones.Length];
			for (var i = 0; i < bones.Length; i++)
				if (bones[i] != null && nodeOf.TryGetValue(bones[i], out var bi))
					joints[i] = bi;
				else
				{
					// A bone that is null or lies outside the exported tree binds to the skinned
					// node itself, so the joint index stays valid.
					joints[i] = nodeOf[t];
					job.Warnings.Add("Skin '" + t.name + "': Knochen " + i + " liegt außerhalb des Modells.");
				}
			var ibm = new float[bones.Length * 16];
			for (var i = 0; i < bones.Length; i++)
			{
				// Conjugating by Flip on both sides moves the bind pose into the mirrored space. A
				// missing bind pose for a bone counts as identity.
				var m4 = Flip * (i < binds.Length ? binds[i] : Matrix4x4.identity) * Flip;
				// Column-major storage: element [c, r] goes to slot r*4+c, so the 16 floats of
				// column 0 come first, then column 1, and so on.
				for (var r = 0; r < 4; r++) for (var c = 0; c < 4; c++) ibm[i * 16 + r * 4 + c] = m4[c, r];
			}
			// Without a mapped root bone, Skeleton is -1.
			var skeletonNode = skin.rootBone != null && nodeOf.TryGetValue(skin.rootBone, out var sk) ? sk : -1;
			// Floats are written with "R" and the invariant culture so that only bit-identical
			// skins share a key, whatever the locale.
			var key2 = string.Join(",", joints) + "|" + skeletonNode + "|" + string.Join(",", ibm.Select(f => f.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
			if (!skinOf.TryGetValue(key2, out var si))
			{
				skinOf[key2] = si = job.Scene.Skins.Count;
				job.Scene.Skins.Add(new GlbSkin { Joints = joints, InverseBind = ibm, Skeleton = skeletonNode });
			}
			node.Skin = si;
		}
	}

	/// <summary>Animation clips → glTF animations.  Channels whose target and path never leave the rest value in any
	/// clip are dropped; a clip left without channels keeps its first channel so it is not lost.</summary>
	private static void AddAnimations(Job job, ModelAnimations data, Dictionary<Transform, int> nodeOf)
	{
		if (data == null) return;
		var moving = new HashSet<(Transform, char)>();
		foreach (var clip in data.Clips)
			foreach (var ch in clip.Channels)
				if (ch.Target != null && !ModelAnimations.IsRest(ch)) moving.Add((ch.Target, ch.Path));
		var dropped = 0;
		foreach (var clip in data.Clips)
		{
			var anim = new GlbAnimation { Name = clip.Name };
			foreach (var ch in clip.Channels)
			{
				if (ch.Target == null || !nodeOf.TryGetValue(ch.Target, out var ni)) continue;
				// Dropped channels still count toward KeysBefore, so the before/after figures
				// cover the whole source.
				if (!moving.Contains((ch.Target, ch.Path))) { job.KeysBefore += ch.Times.Length; dropped++; continue; }
				var (path, interp, times, values) = ModelAnimations.Export(ch);
				job.KeysBefore += ch.Times.Length;
				job.KeysAfter += times.Length;
				anim.Channels.Add(new GlbChannel { Node = ni, Path = path, Interpolation = interp, Times = times, Values = values });
			}
			if (anim.Channels.Count == 0 && clip.Channels.Count > 0 && clip.Channels[0].Target != null
				&& nodeOf.TryGetValue(clip.Channels[0].Target, out var fallback))
			{
				// Every channel at rest: keep the first one so the clip is known.
				var (path, interp, times, values) = ModelAnimations.Export(clip.Channels[0]);
				anim.Channels.Add(new GlbChannel { Node = fallback, Path = path, Interpolation = interp, Times = times, Values = values });
				job.KeysAfter += times.Length;
			}
			// A clip with no channel on an exported node is omitted entirely.
			if (anim.Channels.Count > 0) job.Scene.Animations.Add(anim);
		}
		if (dropped > 0) Plugin.Log.LogInfo("[Forge] Optimieren von '" + Path.GetFileName(job.Source) + "': " + dropped + " Animationskanäle ohne Bewegung weggelassen (Ruhewert gilt).");
	}

	private static int AddMesh(Job job, Mesh mesh, Material[] mats, Dictionary<Material, int> materials, Dictionary<(Texture2D, TexRole), TexJob> textures, bool skinned = false)
	{
		var g = new GlbMesh { Name = mesh.name };
		var verts = mesh.vertices; var nrm = mesh.normals; var uv = mesh.uv;
		var bws = skinned ? mesh.boneWeights : null;
		var hasN = nrm != null && nrm.Length == verts.Length; var hasU = uv != null && uv.Length == verts.Length;
		var hasB = bws != null && bws.Length == verts.Length;
		for (var s = 0; s < mesh.subMeshCount; s++)
		{
			if (mesh.GetTopology(s) != MeshTopology.Triangles) { job.Warnings.Add("Mesh '" + mesh.name + "': Untermesh " + s + " ist keine Dreiecksliste – weggelassen."); continue; }
			var tri = mesh.GetIndices(s);
			if (tri.Length < 3) continue;
			// Vertices get new indices in order of first use, so unreferenced vertices are not
			// exported.
			var remap = new Dictionary<int, int>();   // engine vertex → glTF vertex (only referenced vertices)
			// A trailing partial triangle is dropped. For example, 7 indices become 6.
			var outIdx = new int[tri.Length - tri.Length % 3];
			for (var i = 0; i + 2 < tri.Length; i += 3)
			{
				// winding flips with the x mirror: second and third index swap
				outIdx[i] = Remap(remap, tri[i]); outIdx[i + 1] = Remap(remap, tri[i + 2]); outIdx[i + 2] = Remap(remap, tri[i + 1]);
			}
			var n = remap.Count;
			var p = new GlbPrimitive
			{
				Positions = new float[n * 3],
				Normals = hasN ? new float[n * 3] : null,
				Uvs = hasU ? new float[n * 2] : null,
				Joints = hasB ? new int[n * 4] : null,
				Weights = hasB ? new float[n * 4] : null,
				Indices = outIdx
			};
			foreach (var kv in remap)
			{
				int v = kv.Key, o = kv.Value;
				p.Positions[o * 3] = -verts[v].x; p.Positions[o * 3 + 1] = verts[v].y; p.Positions[o * 3 + 2] = verts[v].z;
				if (hasN) { p.Normals[o * 3] = -nrm[v].x; p.Normals[o * 3 + 1] = nrm[v].y; p.Normals[o * 3 + 2] = nrm[v].z; }
				// glTF's V axis runs the other way, so v is flipped. For example, 0.25 becomes
				// 0.75.
				if (hasU) { p.Uvs[o * 2] = uv[v].x; p.Uvs[o * 2 + 1] = 1f - uv[v].y; }
				if (hasB)
				{
					var bw = bws[v];
					p.Joints[o * 4] = bw.boneIndex0; p.Joints[o * 4 + 1] = bw.boneIndex1; p.Joints[o * 4 + 2] = bw.boneIndex2; p.Joints[o * 4 + 3] = bw.boneIndex3;
					p.Weights[o * 4] = bw.weight0; p.Weights[o * 4 + 1] = bw.weight1; p.Weights[o * 4 + 2] = bw.weight2; p.Weights[o * 4 + 3] = bw.weight3;
				}
			}
			// When there are more submeshes than materials, the extra submeshes reuse the last
			// material. Without any material, the primitive gets -1.
			var m = mats != null && mats.Length > 0 ? mats[Mathf.Min(s, mats.Length - 1)] : null;
			p.Material = m != null ? AddMaterial(job, m, materials, textures) : -1;
			g.Primitives.Add(p);
		}
		job.Scene.Meshes.Add(g);
		return job.Scene.Meshes.Count - 1;
	}

	private static int Remap(Dictionary<int, int> map, int v)
	{
		if (!map.TryGetValue(v, out var i)) { i = map.Count; map[v] = i; }
		return i;
	}

	private static int AddMaterial(Job job, Material m, Dictionary<Material, int> materials, Dictionary<(Texture2D, TexRole), TexJob> textures)
	{
		if (materials.TryGetValue(m, out var i)) return i;
		var gm = new GlbMaterial { Name = m.name };
		var bc = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
		gm.BaseColor = new[] { bc.r, bc.g, bc.b, bc.a };
		gm.Metallic = m.HasProperty("_Metallic") ? m.GetFloat("_Metallic") : 0f;
		// Roughness is 1 minus smoothness, so 0.7 becomes 0.3. Without _Smoothness the surface is
		// fully rough.
		gm.Roughness = m.HasProperty("_Smoothness") ? 1f - m.GetFloat("_Smoothness") : 1f;
		// A _Cull value of 0 means culling is off, which is exported as double-sided.
		gm.DoubleSided = m.HasProperty("_Cull") && m.GetFloat("_Cull") < 0.5f;
		var blend = m.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT") || (m.HasProperty("_Surface") && m.GetFloat("_Surface") > 0.5f);
		// Blending takes precedence, so an alpha test is only used on non-transparent materials.
		var cut = !blend && m.IsKeywordEnabled("_ALPHATEST_ON");
		if (blend) gm.AlphaMode = "BLEND";
		else if (cut) { gm.AlphaMode = "MASK"; gm.AlphaCutoff = m.HasProperty("_Cutoff") ? m.GetFloat("_Cutoff") : 0.5f; }
		if (m.IsKeywordEnabled("_EMISSION") && m.HasProperty("_EmissionColor"))
		{
			var e = m.GetColor("_EmissionColor");
			// Emission that is practically black is left out.
			if (e.r + e.g + e.b > 0.001f) gm.Emissive = new[] { e.r, e.g, e.b };
		}
		// The base colour map is _BaseMap on current shaders, _MainTex on legacy ones.
		gm.BaseTexture = TextureOf(job, m, "_BaseMap", TexRole.Color, alpha: blend || cut, textures) ?? TextureOf(job, m, "_MainTex", TexRole.Color, alpha: blend || cut, textures) ?? -1;
		if (m.IsKeywordEnabled("_NORMALMAP")) gm.NormalTexture = TextureOf(job, m, "_BumpMap", TexRole.Normal, false, textures) ?? -1;
		if (m.IsKeywordEnabled("_EMISSION")) gm.EmissiveTexture = TextureOf(job, m, "_EmissionMap", TexRole.Emission, false, textures) ?? -1;
		// In glTF the emissive factor multiplies the texture and defaults to black. A texture-only
		// emission therefore needs a white factor to show at all.
		if (gm.EmissiveTexture >= 0 && gm.Emissive == null) gm.Emissive = new[] { 1f, 1f, 1f };
		i = job.Scene.Materials.Count;
		job.Scene.Materials.Add(gm);
		materials[m] = i;
		return i;
	}

	private static int? TextureOf(Job job, Material m, string prop, TexRole role, bool alpha, Dictionary<(Texture2D, TexRole), TexJob> textures)
	{
		Texture2D t;
		if (!m.HasProperty(prop) || (t = m.GetTexture(prop) as Texture2D) is null) return null;
		if (m.GetTextureScale(prop) != Vector2.one || m.GetTextureOffset(prop) != Vector2.zero)
			job.Warnings.Add("Material '" + m.name + "': Kachelung von " + prop + " geht verloren.");
		if (!textures.TryGetValue((t, role), out var tj))
		{
			tj = new TexJob { Role = role, Name = t.name, Image = job.Scene.Images.Count };
			job.Scene.Images.Add(new GlbImage { Name = t.name });
			textures[(t, role)] = tj;
		}
		// Alpha stays wanted if any material that uses the texture needs it.
		tj.KeepAlpha |= alpha;
		return tj.Image;
	}

	/// <summary>Texture content → top-down RGBA.  Readable textures are read directly; non-readable ones are blitted
	/// into a temporary render target (linear for normal maps, sRGB otherwise) and read back.</summary>
	private static unsafe byte[] Pixels(Texture2D tex, bool linear, out int w, out int h)
	{
		w = tex.width; h = tex.height;
		Texture2D readTmp = null;
		try
		{
			Texture2D source = tex;
			if (!tex.isReadable)
			{
				// Normal maps are blitted linear so the vector data is not gamma-converted. Colour
				// maps use sRGB.
				var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
				var prev = RenderTexture.active;
				Graphics.Blit(tex, rt);
				RenderTexture.active = rt;
				readTmp = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: false, linear: linear);
				readTmp.ReadPixels(new Rect(0, 0, w, h), 0, 0);
				readTmp.Apply(updateMipmaps: false);
				RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
				source = readTmp;
			}
			var kind = TextureResolver.PixelLayout(source.format, out var o, out var gi, out var ba, out var aa);
			var rgba = new byte[w * h * 4];
			if (kind == 0)
			{
				var px = source.GetPixels32(0);
				for (var y = 0; y < h; y++)
				{
					// Row y of the output is read from source row h-1-y.
					int src = (h - 1 - y) * w, i = y * w * 4;   // GetPixels32 rows are bottom-up
					for (var x = 0; x < w; x++, src++, i += 4) { rgba[i] = px[src].r; rgba[i + 1] = px[src].g; rgba[i + 2] = px[src].b; rgba[i + 3] = px[src].a; }
				}
				return rgba;
			}
			var p = (byte*)source.GetPixelData<byte>(0).GetUnsafeReadOnlyPtr();
			for (var y = 0; y < h; y++)
			{
				// kind is the byte stride of one pixel here. 0 means GetPixels32 was used instead.
				var src = p + (long)(h - 1 - y) * w * kind;   // GetPixelData rows are bottom-up; glTF texcoords are top-down
				var i = y * w * 4;
				for (var x = 0; x < w; x++, src += kind, i += 4)
				{
					// Formats without an alpha channel (aa < 0) come out fully opaque.
					rgba[i] = src[o]; rgba[i + 1] = src[gi]; rgba[i + 2] = src[ba]; rgba[i + 3] = aa >= 0 ? src[aa] : (byte)255;
				}
			}
			return rgba;
		}
		finally { if (readTmp != null) Object.Destroy(readTmp); }
	}

	// ---------------------------------------------------------------- phase 2 (any thread)
	internal static Result Run(Job job, string outDir, string baseName)
	{
		var r = new Result { Source = job.Source, BytesBefore = job.BytesBefore, TrianglesBefore = job.TrianglesBefore, TextureEdge = job.TextureEdge };
		r.Warnings.AddRange(job.Warnings);
		if (job.Error != null) { r.Error = job.Error; return r; }
		try
		{
			var cfg = job.Settings;
			var write = new List<(string Rel, byte[] Bytes)>();   // tex/<hash>.png|.jpg, dependency order
			foreach (var t in job.Textures)
			{
				// Alpha is kept only when a material asks for it and the pixels actually contain
				// it.
				var hasAlpha = t.KeepAlpha && ImageOps.HasAlpha(t.Rgba, t.Width, t.Height);
				// Textures of 128 px or less on their longer side are always PNG.
				var forceLossless = hasAlpha || Math.Max(t.Width, t.Height) <= cfg.LosslessEdge;
				// The original file already fits (size, multiple of 4, a suitable format) ⇒ its bytes are carried through unchanged.
				byte[] data = null;
				string ext = null;
				if (t.Src?.Buffer != null
					&& ImageOps.Size(t.Src.Buffer, t.Src.Offset, t.Src.Length, out var sw, out var sh, out var sext) && Math.Max(sw, sh) <= job.TextureEdge
					&& sw % 4 == 0 && sh % 4 == 0
					&& ((sext == ".jpg" && t.Src.Length <= (long)sw * sh * 2 / 5 && !forceLossless) || (sext == ".png" && forceLossless)))
				{
					data = new byte[t.Src.Length];
					Buffer.BlockCopy(t.Src.Buffer, t.Src.Offset, data, 0, t.Src.Length);
					ext = sext; r.TexturesKept++;
				}
				else
				{
					ImageOps.TargetSize(t.Width, t.Height, job.TextureEdge, out var w, out var h);
					var pix = ImageOps.Resize(t.Rgba, t.Width, t.Height, w, h, t.Role, hasAlpha);
					if (forceLossless) { data = PngEncoder.Encode(pix, w, h, hasAlpha); ext = ".png"; }
					else if (t.Role == TexRole.Normal) { data = JpegEncoder.Encode(pix, w, h, cfg.NormalQuality, withChroma: false); ext = ".jpg"; }
					else { data = JpegEncoder.Encode(pix, w, h, cfg.ColorQuality, withChroma: true); ext = ".jpg"; }
				}
				// The pixel buffer is released once encoded, since it is no longer needed.
				t.Rgba = null;
				var rel = TexFolder + "/" + Hash(data) + ext;
				var img = job.Scene.Images[t.Image];
				img.Uri = rel;
				img.MimeType = ext == ".png" ? "image/png" : "image/jpeg";
				// Two textures that encode to identical bytes share one file and one entry in the
				// write list.
				if (!write.Any(f => f.Rel == rel)) write.Add((rel, data));
			}
			r.Textures = job.Textures.Count;

			// ----- decimate ------------------------------------------------------------
			var tris = job.TrianglesBefore;
			if (tris > cfg.MaxTriangles)
			{
				var ratio = (double)cfg.MaxTriangles / tris;
				foreach (var m in job.Scene.Meshes)
					foreach (var p in m.Primitives)
						// No decimation for skinned primitives (the edge collapse does not keep the weights).
						if (p.Joints == null)
						{
							// Edge collapse over positions, normals and uvs towards the primitive's share of the target.
							var ps = p.Positions; var ns = p.Normals; var us = p.Uvs; var ix = p.Indices;
							// Each primitive gets the same share of the cap. For example, with 100
							// 000 triangles in total and a cap of 50 000, the ratio is 0.5, so a
							// 30 000-triangle primitive aims for 15 000. Seams can leave the
							// result above the target.
							MeshSimplifier.Simplify(ref ps, ref ns, ref us, ref ix, (int)Math.Round(ix.Length / 3 * ratio));
							p.Positions = ps; p.Normals = ns; p.Uvs = us; p.Indices = ix;
						}
			}
			r.TrianglesAfter = job.Scene.Meshes.Sum(m => m.Primitives.Sum(p => p.Indices.Length / 3));
			r.Clips = job.Scene.Animations.Count; r.KeysBefore = job.KeysBefore; r.KeysAfter = job.KeysAfter;
			// When skins are present, the overshoot is attributed to the skinned meshes.
			if (r.TrianglesAfter > cfg.MaxTriangles && job.Scene.Skins.Count > 0)
				r.Warnings.Add(string.Format("{0:N0} Dreiecke – Figuren mit Skelett werden nicht vereinfacht (Ziel {1:N0}).", r.TrianglesAfter, cfg.MaxTriangles));
			else if (r.TrianglesAfter > cfg.MaxTriangles)
				r.Warnings.Add(string.Format("Nur auf {0:N0} Dreiecke vereinfachbar (Nähte bleiben stehen), Ziel {1:N0}.", r.TrianglesAfter, cfg.MaxTriangles));

			// ----- write ----------------------------------------------------------------
			job.Scene.Extras.Clear();
			// These values are written into the .glb so that a later check can tell which limits
			// the model was optimized for.
			job.Scene.Extras.Add(new KeyValuePair<string, object>("optimizer", Version));
			job.Scene.Extras.Add(new KeyValuePair<string, object>("textureEdge", job.TextureEdge));
			job.Scene.Extras.Add(new KeyValuePair<string, object>("sourceTriangles", tris));
			if (job.Scene.Animations.Count > 0) job.Scene.Extras.Add(new KeyValuePair<string, object>("sourceKeys", job.KeysBefore));
			var glb = GlbWriter.Write(job.Scene);

			Directory.CreateDirectory(Path.Combine(outDir, TexFolder));
			foreach (var f in write)   // hash-named: existing + same size is the same content
			{
				var path = Path.Combine(outDir, f.Rel.Replace('/', Path.DirectorySeparatorChar));
				// Names come from content hashes, so an existing file of the same length is taken
				// as already written and is skipped.
				if (!File.Exists(path) || new FileInfo(path).Length != f.Bytes.Length) WriteAtomic(path, f.Bytes);
				r.Files.Add(f.Rel); r.BytesAfter += f.Bytes.Length;
			}
			var model = Path.Combine(outDir, baseName + ".glb");
			WriteAtomic(model, glb);
			r.Files.Insert(0, baseName + ".glb"); r.BytesAfter += glb.Length;
			r.ModelFile = model;
		}
		catch (Exception e)
		{
			r.Error = e.Message;
			Plugin.Log.LogWarning("[Forge] Optimieren von '" + job.Source + "': " + e);
		}
		return r;
	}

	internal static string Hash(byte[] data)
	{
		using (var sha = SHA256.Create())
		{
			var h = sha.ComputeHash(data);
			var sb = new StringBuilder(16);
			// Only the first 8 bytes of the SHA-256 are used, giving a 16-character hex name.
			// Identical texture bytes always map to the same file.
			for (var i = 0; i < 8; i++) sb.Append(h[i].ToString("x2"));
			return sb.ToString();
		}
	}

	private static void WriteAtomic(string path, byte[] data)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
		// The temporary name carries the process id. The old file is deleted before the move
		// because File.Move does not overwrite an existing file.
		var tmp = path + "." + Process.GetCurrentProcess().Id + ".tmp";
		File.WriteAllBytes(tmp, data);
		if (File.Exists(path)) File.Delete(path);
		File.Move(tmp, path);
	}

	// ---------------------------------------------------------------- convenience
	internal static Result Optimize(string modelFile, ModelSidecar sidecar, IEnumerable<string> roots, string outDir, string baseName, Settings settings = null)
	{
		return Run(Prepare(modelFile, sidecar, roots, settings), outDir, baseName);
	}

	// ---------------------------------------------------------------- commit: in place + Trash
	#region commit
	internal static string TrashRoot { get { return Path.Combine(WorkshopAssets.TrashDir, "_optimiert"); } }

	internal static Result InPlace(string modelFile, Settings settings = null)
	{
		if (Refuse(modelFile, out var früh)) return früh;
		var oldDeps = ModelImport.Dependencies(modelFile);	// before — the optimized GLB drops FBX-embedded materials
		var job = Prepare(modelFile, null, null, settings);
		var trash = SaveOriginal(modelFile);   // raw copy, before any rebuild: the .glb path coincides with the model
		var result = Run(job, Path.GetDirectoryName(modelFile) ?? ".", Path.GetFileNameWithoutExtension(modelFile));
		Finish(modelFile, result, oldDeps, trash);
		return result;
	}

	/// <summary>Coroutine entry: Prepare runs on the main thread, Run on a worker task, Finish back on the main thread.</summary>
	internal static System.Collections.IEnumerator InPlaceRoutine(string modelFile, Settings settings, Action<Result> done)
	{
		if (Refuse(modelFile, out var früh)) { done?.Invoke(früh); yield break; }
		var oldDeps = ModelImport.Dependencies(modelFile);   // before — the optimized GLB drops FBX-embedded materials
		var job = Prepare(modelFile, null, null, settings);
		yield return null;   // one frame before the heavy work
		var trash = SaveOriginal(modelFile);   // raw copy, before any rebuild: the .glb path coincides with the model
		var task = System.Threading.Tasks.Task.Run(() =>
			Run(job, Path.GetDirectoryName(modelFile) ?? ".", Path.GetFileNameWithoutExtension(modelFile)));
		while (!task.IsCompleted) yield return null;
		// A faulted task still becomes a Result with an error, so Finish can remove the trash
		// folder.
		var result = task.IsFaulted
			? new Result { Source = modelFile, Error = task.Exception?.GetBaseException().Message }
			: task.Result;
		Finish(modelFile, result, oldDeps, trash);
		done?.Invoke(result);
	}

	/// <summary>Picks a new time-stamped trash folder.  Only a model that the new .glb will overwrite is copied there
	/// now; everything else is moved by Commit.</summary>
	private static string SaveOriginal(string modelFile)
	{
		// The timestamp includes milliseconds, so runs in quick succession get separate folders.
		var trash = Path.Combine(TrashRoot, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
		// The model is itself the .glb the export writes: copy it before it is overwritten.
		if (string.Equals(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(modelFile) ?? ".", Path.GetFileNameWithoutExtension(modelFile) + ".glb")), Path.GetFullPath(modelFile), StringComparison.OrdinalIgnoreCase))
			try
			{
				var dest = TrashPath(trash, modelFile);
				Directory.CreateDirectory(Path.GetDirectoryName(dest) ?? trash);
				File.Copy(modelFile, dest, overwrite: true);
			}
			catch (Exception e) { Plugin.Log.LogWarning("[Forge] Original von '" + modelFile + "' nicht gesichert: " + e.Message); }
		return trash;
	}

	/// <summary>Trash path mirroring the file's path below the workshop assets' parent folder (else just its file name).</summary>
	private static string TrashPath(string trash, string file)
	{
		var root = Path.GetFullPath(Path.GetDirectoryName(WorkshopAssets.Root) ?? ".").TrimEnd('\\', '/');
		var full = Path.GetFullPath(file);
		var inside = full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
		// root.Length + 1 also strips the separator, keeping the path relative below the trash
		// folder.
		return Path.Combine(trash, inside ? full.Substring(root.Length + 1) : Path.GetFileName(full));
	}

	private static void Finish(string modelFile, Result r, List<string> oldDeps, string trash)
	{
		// When the run fails, the backup folder is removed and nothing in the model folder is
		// touched.
		if (r == null || r.Error != null) { try { if (Directory.Exists(trash)) Directory.Delete(trash, recursive: true); } catch { } return; }
		Commit(modelFile, r, oldDeps, trash);
	}

	/// <summary>Files that may not be rebuilt: missing ones and downloaded content.</summary>
	private static bool Refuse(string modelFile, out Result result)
	{
		result = null;
		string why = null;
		if (string.IsNullOrEmpty(modelFile) || !File.Exists(modelFile)) why = "Datei fehlt";
		else if (NetContent.IsShared(modelFile) || IsUnder(modelFile, MapStore.NetRoot)) why = "heruntergeladener Inhalt wird nicht verändert";
		if (why == null) return false;
		result = new Result { Source = modelFile, Error = why };
		return true;
	}

	private static bool IsUnder(string file, string dir)
	{
		try
		{
			if (string.IsNullOrEmpty(dir)) return false;
			// The trailing separator stops a sibling folder whose name merely starts with the same
			// text from counting as inside.
			var d = Path.GetFullPath(dir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
			return Path.GetFullPath(file).StartsWith(d, StringComparison.OrdinalIgnoreCase);
		}
		catch { return false; }
	}

	/// <summary>Old model out of the folder: the replaced original, its sidecar and the dependencies no remaining model
	/// uses move into the trash folder (mirroring the workshop paths).  The new model's own files are never touched.</summary>
	private static void Commit(string modelFile, Result r, List<string> oldDeps, string trash)
	{
		// Moves a file into the trash folder.
		void Retire(string file)
		{
			var dest = TrashPath(trash, file);
			Directory.CreateDirectory(Path.GetDirectoryName(dest) ?? trash);
			if (File.Exists(dest)) File.Delete(dest);
			File.Move(file, dest);
		}
		var dir = Path.GetDirectoryName(modelFile) ?? ".";
		try
		{
			// 1. The original model out of the way, unless the new .glb replaced it in place.
			if (!string.Equals(Path.GetFullPath(modelFile), Path.GetFullPath(r.ModelFile), StringComparison.OrdinalIgnoreCase) && File.Exists(modelFile))
				Retire(modelFile);

			// 2. The sidecar was applied at export time.
			var sidecar = ModelSidecar.PathFor(modelFile);
			if (File.Exists(sidecar)) Retire(sidecar);

			// 3. Files of the new model and of the folder's other models stay; the old model's other dependencies go.
			var newDir = Path.GetFullPath(r.ModelFile);
			// Despite its name, newDir is the new .glb's full path. It and its texture files are
			// never retired.
			var carried = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { newDir };
			foreach (var f in r.Files) carried.Add(Path.GetFullPath(Path.Combine(dir, f.Replace('/', Path.DirectorySeparatorChar))));
			// Dependencies of the folder's other models are kept too, so shared textures survive.
			foreach (var other in Directory.GetFiles(dir).Where(ModelImport.IsModel))
				if (!string.Equals(Path.GetFullPath(other), newDir, StringComparison.OrdinalIgnoreCase))
				{
					carried.Add(Path.GetFullPath(other));
					foreach (var d in ModelImport.Dependencies(other)) carried.Add(Path.GetFullPath(Path.Combine(dir, d)));
				}
			var retiredDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var dep in oldDeps)
			{
				var path = Path.GetFullPath(Path.Combine(dir, dep));
				if (carried.Contains(path) || !File.Exists(path)) continue;
				Retire(path);
				retiredDirs.Add(Path.GetDirectoryName(path));
			}

			// 4. Folders left empty go (deepest first, never the model's own folder or above).
			var ourRoot = Path.GetFullPath(dir).TrimEnd('\\', '/');
			foreach (var sub in retiredDirs.OrderByDescending(x => x.Length))
				for (var d = sub; d != null && d.Length > ourRoot.Length && Directory.Exists(d) && Directory.GetFileSystemEntries(d).Length == 0; d = Path.GetDirectoryName(d))
					Directory.Delete(d);
		}
		catch (Exception e) { r.Warnings.Add("Aufräumen: " + e.Message); }

		// Register the trash folder.
		if (Directory.Exists(trash)) WorkshopTrash.Record("optimized", trash, Path.GetDirectoryName(WorkshopAssets.Root) ?? ".", Path.GetFileNameWithoutExtension(modelFile), Path.GetFileName(modelFile));
		Plugin.Log.LogInfo("[Forge] Modell optimiert: " + modelFile + " → " + Path.GetFileName(r.ModelFile) + " – " + r.Summary(true)
			+ (Directory.Exists(trash) ? " (Originale im Papierkorb: " + trash + ")" : ""));
	}
	#endregion

	/// <summary>True when the model's info does not mark it as optimized for the current texture and triangle
	/// limits; the reason comes back in German and English.</summary>
	internal static bool Needed(string modelFile, Settings settings, out string whyDe, out string whyEn)
	{
		settings = settings ?? Settings.Default;
		// The check uses the large-model texture limit.
		return !ModelInfo.Read(modelFile).IsOptimized(settings.MaxTextureLarge, settings.MaxTriangles, out whyDe, out whyEn);
	}
}
