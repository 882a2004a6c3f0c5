using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Build.Models;
using LorviNex.Build.Models.Optimize;
using UnityEngine;
using Xunit;

namespace LorviNex.Tests
{
    /// <summary>Models as props (model:&lt;name&gt; from a map's models folder) and their optimisation.</summary>
    [Collection("game")]
    public sealed class ModelsTests
    {
        private readonly GameFixture _game;
        public ModelsTests(GameFixture game) { _game = game; }

        private string MapDir()
        {
            // A fresh map folder per test, so LoadAll sees only this test's models.
            string dir = Path.Combine(_game.Root, "maps", "m" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(dir, "models"));
            return dir;
        }

        /// <summary>Loads the map's models as the map build does and returns the prop's entry (null for a failed one).</summary>
        private static ModelLibrary.Entry LoadProp(string mapDir, string name)
        {
            // Find looks the prop up by its file name without the extension.
            ModelLibrary.LoadAll(mapDir);
            return ModelLibrary.Find(name);
        }

        [Fact]
        public void Glb_LoadsAsPropWithTheFilesVerticesAndTriangles()
        {
            string map = MapDir();
            var mesh = TestMesh.Grid(3, 2f);
            // The last argument is the texture's edge in pixels, as the width checks in the tests
            // below show.
            TestModels.Glb(Path.Combine(map, "models", "tile.glb"), mesh, 16);
            var e = LoadProp(map, "tile");
            Assert.Null(e.Error);
            Assert.Equal((mesh.VertexCount, mesh.TriangleCount), TestModels.Counts(e.Template));
            Assert.NotNull(e.Template.GetComponentInChildren<MeshRenderer>(true).sharedMaterial.GetTexture("_BaseMap"));
        }

        [Fact]
        public void Gltf_ReadsItsExternalBufferAndTexture()
        {
            string map = MapDir();
            var mesh = TestMesh.Grid(4, 1f);
            TestModels.Gltf(Path.Combine(map, "models", "plate.gltf"), mesh, 8);
            var e = LoadProp(map, "plate");
            Assert.Null(e.Error);
            Assert.Equal((mesh.VertexCount, mesh.TriangleCount), TestModels.Counts(e.Template));
            var tex = e.Template.GetComponentInChildren<MeshRenderer>(true).sharedMaterial.GetTexture("_BaseMap");
            Assert.Equal(8, tex.width);
        }

        [Fact]
        public void Obj_ReadsItsMaterialLibraryAndTexture()
        {
            string map = MapDir();
            var mesh = TestMesh.Grid(2, 1f);
            TestModels.Obj(Path.Combine(map, "models", "crate.obj"), mesh, 4);
            var e = LoadProp(map, "crate");
            Assert.Null(e.Error);
            Assert.Equal((mesh.VertexCount, mesh.TriangleCount), TestModels.Counts(e.Template));
            var mat = e.Template.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
            Assert.Equal("mat", mat.name);
            Assert.Equal(4, mat.GetTexture("_BaseMap").width);
        }

        [Fact]
        public void BinaryFbx_LoadsItsZlibPackedMesh()
        {
            string map = MapDir();
            var mesh = TestMesh.Grid(3, 1f);
            TestModels.Fbx(Path.Combine(map, "models", "rock.fbx"), mesh);
            var e = LoadProp(map, "rock");
            Assert.Null(e.Error);
            Assert.Equal(mesh.TriangleCount, TestModels.Counts(e.Template).Triangles);
            // The FBX importer may split shared vertices per corner, so the vertex count lies
            // between the mesh's own count and one per triangle corner.
            Assert.InRange(TestModels.Counts(e.Template).Vertices, mesh.VertexCount, mesh.Triangles.Length);
        }

        [Fact]
        public void UnreadableModel_IsReportedNotThrown()
        {
            string map = MapDir();
            File.WriteAllText(Path.Combine(map, "models", "broken.glb"), "this is not a model");
            ModelLibrary.LoadAll(map);
            // A file that fails to read still gets an entry, with an error and no template, so the
            // map build can report it.
            var e = ModelLibrary.All.FirstOrDefault(x => x.Name == "broken");
            Assert.NotNull(e);
            Assert.NotNull(e.Error);
            Assert.Null(e.Template);
        }

        [Fact]
        public void Optimize_WritesAGlbWithFewerTrianglesAndASmallerTextureThatLoadsAgain()
        {
            string map = MapDir();
            var mesh = TestMesh.Grid(40, 4f);
            string file = TestModels.Glb(Path.Combine(map, "models", "field.glb"), mesh, 256);
            string outDir = Path.Combine(map, "optimized");
            // Both texture limits are 64, so the 256-pixel texture is cut to 64 whether or not it
            // counts as large.
            var settings = new ModelOptimizer.Settings { MaxTriangles = 800, MaxTexture = 64, MaxTextureLarge = 64 };

            var r = ModelOptimizer.Optimize(file, null, null, outDir, "field", settings);

            Assert.Null(r.Error);
            Assert.Equal(mesh.TriangleCount, r.TrianglesBefore);
            Assert.True(r.TrianglesAfter < r.TrianglesBefore / 2, r.Summary(false));
            Assert.Equal(64, r.TextureEdge);
            // Loading the written file again shows it is readable and really holds the reported
            // triangle count.
            var again = ModelImport.Load(r.ModelFile, null, new List<string>());
            Assert.Equal(r.TrianglesAfter, TestModels.Counts(again).Triangles);
            var tex = again.GetComponentInChildren<MeshRenderer>(true).sharedMaterial.GetTexture("_BaseMap");
            Assert.True(tex.width <= 64 && tex.height <= 64);
            // Checked against the same limits, the written file must count as already optimised.
            Assert.True(ModelInfo.Read(r.ModelFile).IsOptimized(64, 800, out _, out _));
        }

        // ---- rules the jobs rest on -------------------------------------------------------------

        [Fact]
        public void Tga_BottomUpAndTopDownFilesGiveTheSamePicture()
        {
            var red = new Color32(255, 0, 0, 255); var blue = new Color32(0, 0, 255, 255);
            // Rows are listed top row first.
            var rows = new[] { new[] { red, red }, new[] { blue, blue } };   // red on top
            foreach (bool topDown in new[] { false, true })
            {
                var tex = Tga.Decode(TestModels.Tga(rows, topDown), false, out string err);
                Assert.Null(err);
                var px = tex.GetPixels32(0);   // texture rows run bottom-up
                // On this 2×2 picture px[0] is bottom-left and px[3] is top-right.
                Assert.Equal(blue, px[0]);
                Assert.Equal(red, px[3]);
            }
        }

        [Fact]
        public void GlbWriter_UsesWideIndicesBeyond65535Vertices()
        {
            var scene = new GlbScene();
            // 70000 is more than 65535, so the indices don't fit in 16 bits.
            int n = 70000;
            var prim = new GlbPrimitive { Positions = new float[n * 3], Indices = new[] { 0, 1, n - 1 } };
            // Each vertex's x equals its index, so the vertices a triangle refers to can be read
            // back from their positions.
            for (int i = 0; i < n; i++) prim.Positions[i * 3] = i;
            var mesh = new GlbMesh { Name = "big" };
            mesh.Primitives.Add(prim);
            scene.Meshes.Add(mesh);
            scene.Nodes.Add(new GlbNode { Name = "n", Mesh = 0 });
            scene.Roots.Add(0);
            string file = Path.Combine(MapDir(), "big.glb");
            File.WriteAllBytes(file, GlbWriter.Write(scene));
            var go = ModelImport.Load(file, null, new List<string>());
            var m = go.GetComponentInChildren<MeshFilter>().sharedMesh;
            // Read as 16-bit indices, vertex 69999 would come back as vertex 4463.
            var xs = m.triangles.Select(i => Math.Abs(m.vertices[i].x)).OrderBy(x => x).ToArray();
            Assert.Equal(new float[] { 0f, 1f, n - 1 }, xs);
        }

        [Fact]
        public void JpegWithoutChroma_KeepsSharpColourEdgesThatSubsamplingBlurs()
        {
            // Alternating red/green columns: halved colour detail mixes them, full colour keeps them.
            int w = 16, h = 16;
            var rgba = new byte[w * h * 4];
            // i % w % 2 is the column's parity: even columns are pure red, odd ones pure green,
            // all opaque.
            for (int i = 0; i < w * h; i++) { bool odd = i % w % 2 == 1; rgba[i * 4] = (byte)(odd ? 0 : 255); rgba[i * 4 + 1] = (byte)(odd ? 255 : 0); rgba[i * 4 + 3] = 255; }
            float Error(byte[] jpg)
            {
                // The 2×2 size is only a starting size; LoadImage resizes the texture to the
                // decoded picture.
                var t = new Texture2D(2, 2);
                t.LoadImage(jpg);
                var px = t.GetPixels32(0);
                float sum = 0;
                // Only the red channel is compared, and that alone shows whether the columns ran
                // together.
                for (int i = 0; i < px.Length; i++) { bool odd = i % w % 2 == 1; sum += Math.Abs(px[i].r - (odd ? 0 : 255)); }
                return sum / px.Length;
            }
            // Both encodings use quality 85, so chroma is the only thing that differs.
            float full = Error(JpegEncoder.Encode(rgba, w, h, 85, withChroma: false));
            float halved = Error(JpegEncoder.Encode(rgba, w, h, 85, withChroma: true));
            // Full colour must have less than half the error of subsampled colour.
            Assert.True(full < halved / 2f, $"without chroma {full}, with {halved}");
        }
    }
}
