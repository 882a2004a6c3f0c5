// Stand-in for the engine's built-in primitives: GameObject.CreatePrimitive builds the cube,
// sphere, capsule, cylinder, plane and quad meshes (shared, as the engine's are) with renderer,
// default material and the matching collider.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMeshes.Get(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = PrimitiveMeshes.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = PrimitiveMeshes.Get(type);
                    break;
            }
            return go;
        }
    }

    internal static class PrimitiveMeshes
    {
        private static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material s_Default;

        internal static Material DefaultMaterial
        {
            get
            {
                if (s_Default == null) s_Default = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
                return s_Default;
            }
        }

        internal static Mesh Get(PrimitiveType type)
        {
            lock (s_Meshes)
            {
                if (!s_Meshes.TryGetValue(type, out var m) || m == null)
                {
                    m = type switch
                    {
                        PrimitiveType.Cube => Cube(),
                        PrimitiveType.Sphere => Sphere(),
                        PrimitiveType.Capsule => Capsule(),
                        PrimitiveType.Cylinder => Cylinder(),
                        PrimitiveType.Plane => Plane(),
                        _ => Quad(),
                    };
                    m.name = type.ToString();
                    m.RecalculateBounds();
                    m.RecalculateTangents();
                    s_Meshes[type] = m;
                }
                return m;
            }
        }

        private sealed class Builder
        {
            internal readonly List<Vector3> v = new List<Vector3>();
            internal readonly List<Vector3> n = new List<Vector3>();
            internal readonly List<Vector2> uv = new List<Vector2>();
            internal readonly List<int> t = new List<int>();

            internal int Add(Vector3 pos, Vector3 normal, Vector2 texcoord)
            {
                v.Add(pos); n.Add(normal); uv.Add(texcoord);
                return v.Count - 1;
            }

            // Two triangles, wound clockwise seen from the front (the engine's front faces); a
            // triangle without area (at a pole) is left out.
            internal void Quad(int a, int b, int c, int d)
            {
                Tri(a, b, c);
                Tri(a, c, d);
            }

            private void Tri(int a, int b, int c)
            {
                if (Vector3.Cross(v[b] - v[a], v[c] - v[a]).sqrMagnitude < 1e-12f) return;
                t.Add(a); t.Add(b); t.Add(c);
            }

            internal Mesh Build()
            {
                var m = new Mesh();
                m.SetVertices(v);
                m.SetNormals(n);
                m.SetUVs(0, uv);
                m.SetTriangles(t, 0);
                return m;
            }
        }

        // A 1x1x1 box with four vertices per face.
        private static Mesh Cube()
        {
            var b = new Builder();
            void Face(Vector3 normal, Vector3 up)
            {
                Vector3 right = Vector3.Cross(normal, up);
                Vector3 c = normal * 0.5f;
                int i0 = b.Add(c - right * 0.5f - up * 0.5f, normal, new Vector2(0f, 0f));
                int i1 = b.Add(c - right * 0.5f + up * 0.5f, normal, new Vector2(0f, 1f));
                int i2 = b.Add(c + right * 0.5f + up * 0.5f, normal, new Vector2(1f, 1f));
                int i3 = b.Add(c + right * 0.5f - up * 0.5f, normal, new Vector2(1f, 0f));
                b.Quad(i0, i1, i2, i3);
            }
            Face(Vector3.forward, Vector3.up);
            Face(Vector3.back, Vector3.up);
            Face(Vector3.up, Vector3.forward);
            Face(Vector3.down, Vector3.back);
            Face(Vector3.left, Vector3.up);
            Face(Vector3.right, Vector3.up);
            return b.Build();
        }

        // Rings of a surface of revolution around y: (height, radius, normal) per ring.
        private static Mesh Revolve(IList<(float y, float r, Vector2 nrm)> rings, int segments)
        {
            var b = new Builder();
            for (int i = 0; i < rings.Count; i++)
                for (int s = 0; s <= segments; s++)
                {
                    float a = s / (float)segments * Mathf.PI * 2f;
                    float cx = Mathf.Cos(a), cz = Mathf.Sin(a);
                    var (y, r, nrm) = rings[i];
                    if (Math.Abs(r) < 1e-6f) r = 0f;
                    b.Add(new Vector3(cx * r, y, cz * r), new Vector3(cx * nrm.x, nrm.y, cz * nrm.x).normalized,
                          new Vector2(1f - s / (float)segments, i / (float)(rings.Count - 1)));
                }
            int row = segments + 1;
            for (int i = 0; i + 1 < rings.Count; i++)
                for (int s = 0; s < segments; s++)
                {
                    int a0 = i * row + s, a1 = a0 + 1, b0 = a0 + row, b1 = b0 + 1;
                    b.Quad(a0, b0, b1, a1);
                }
            return b.Build();
        }

        private static Mesh Sphere()
        {
            const int stacks = 16;
            var rings = new List<(float, float, Vector2)>();
            for (int i = 0; i <= stacks; i++)
            {
                float phi = -Mathf.PI / 2f + i / (float)stacks * Mathf.PI;
                rings.Add((Mathf.Sin(phi) * 0.5f, Mathf.Cos(phi) * 0.5f, new Vector2(Mathf.Cos(phi), Mathf.Sin(phi))));
            }
            return Revolve(rings, 24);
        }

        // Height 2, radius 0.5: a cylinder of height 1 between two hemispheres.
        private static Mesh Capsule()
        {
            const int cap = 8;
            var rings = new List<(float, float, Vector2)>();
            for (int i = 0; i <= cap; i++)
            {
                float phi = -Mathf.PI / 2f + i / (float)cap * (Mathf.PI / 2f);
                rings.Add((-0.5f + Mathf.Sin(phi) * 0.5f, Mathf.Cos(phi) * 0.5f, new Vector2(Mathf.Cos(phi), Mathf.Sin(phi))));
            }
            for (int i = 0; i <= cap; i++)
            {
                float phi = i / (float)cap * (Mathf.PI / 2f);
                rings.Add((0.5f + Mathf.Sin(phi) * 0.5f, Mathf.Cos(phi) * 0.5f, new Vector2(Mathf.Cos(phi), Mathf.Sin(phi))));
            }
            return Revolve(rings, 24);
        }

        // Height 2, radius 0.5, with flat caps.
        private static Mesh Cylinder()
        {
            const int segments = 20;
            Mesh side = Revolve(new List<(float, float, Vector2)> { (-1f, 0.5f, new Vector2(1f, 0f)), (1f, 0.5f, new Vector2(1f, 0f)) }, segments);
            var b = new Builder();
            var sv = side.vertices;
            var sn = side.normals;
            var su = side.uv;
            for (int i = 0; i < sv.Length; i++) b.Add(sv[i], sn[i], su[i]);
            b.t.AddRange(side.triangles);
            foreach (float y in new[] { 1f, -1f })
            {
                Vector3 normal = new Vector3(0f, y, 0f);
                int centre = b.Add(new Vector3(0f, y, 0f), normal, new Vector2(0.5f, 0.5f));
                int first = b.v.Count;
                for (int s = 0; s <= segments; s++)
                {
                    float a = s / (float)segments * Mathf.PI * 2f;
                    b.Add(new Vector3(Mathf.Cos(a) * 0.5f, y, Mathf.Sin(a) * 0.5f), normal, new Vector2(Mathf.Cos(a) * 0.5f + 0.5f, Mathf.Sin(a) * 0.5f + 0.5f));
                }
                for (int s = 0; s < segments; s++)
                {
                    if (y > 0f) { b.t.Add(centre); b.t.Add(first + s + 1); b.t.Add(first + s); }
                    else { b.t.Add(centre); b.t.Add(first + s); b.t.Add(first + s + 1); }
                }
            }
            return b.Build();
        }

        // 10x10 in the xz plane, 10x10 cells, facing up.
        private static Mesh Plane()
        {
            var b = new Builder();
            const int cells = 10;
            for (int z = 0; z <= cells; z++)
                for (int x = 0; x <= cells; x++)
                    b.Add(new Vector3(5f - x, 0f, 5f - z), Vector3.up, new Vector2(1f - x / (float)cells, 1f - z / (float)cells));
            int row = cells + 1;
            for (int z = 0; z < cells; z++)
                for (int x = 0; x < cells; x++)
                {
                    int a = z * row + x;
                    b.Quad(a, a + row, a + row + 1, a + 1);
                }
            return b.Build();
        }

        // 1x1 in the xy plane, facing -z (towards a camera looking down +z).
        private static Mesh Quad()
        {
            var b = new Builder();
            int i0 = b.Add(new Vector3(-0.5f, -0.5f, 0f), Vector3.back, new Vector2(0f, 0f));
            int i1 = b.Add(new Vector3(0.5f, -0.5f, 0f), Vector3.back, new Vector2(1f, 0f));
            int i2 = b.Add(new Vector3(-0.5f, 0.5f, 0f), Vector3.back, new Vector2(0f, 1f));
            int i3 = b.Add(new Vector3(0.5f, 0.5f, 0f), Vector3.back, new Vector2(1f, 1f));
            b.t.AddRange(new[] { i0, i2, i1, i2, i3, i1 });
            return b.Build();
        }
    }
}
