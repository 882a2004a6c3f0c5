/*
 * Builds Unity meshes for unit-sized primitives: solid cylinder or tube, hexagonal prism and its
 * six triangular wedges, ramp wedge, cone, square pyramid, dome and torus. Each primitive fills a
 * fresh Builder, and Build turns its vertex, normal, UV and triangle lists into a Mesh. Flat faces
 * go through Builder.Face, which gives each face its own vertices so edges stay hard. Round
 * surfaces add vertex rings by hand, with a duplicated seam column. The hexagon wedges are cached
 * in a static field after the first call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Build;

// Prozedurale Basis-Primitive mit eigenen Normalen und UVs.
internal static class MeshGen
{
    /// <summary>
    /// Steps around each circle; rings add Segments + 1 vertices because the seam vertex is
    /// repeated with a different u.
    /// </summary>
    const int Segments = 48;

    /// <summary>
    /// V, N and UV are parallel, so one index addresses a vertex's position, normal and UV; T holds
    /// triangle indices in groups of three.
    /// </summary>
    sealed class Builder
    {
        internal readonly List<Vector3> V = new();
        internal readonly List<Vector3> N = new();
        internal readonly List<Vector2> UV = new();
        internal readonly List<int> T = new();

        /// <summary>
        /// Appends to all three lists and returns the new index for Tri or Quad; vertices are never
        /// shared or merged.
        /// </summary>
        internal int Add(Vector3 v, Vector3 n, Vector2 uv)
        {
            V.Add(v);
            N.Add(n);
            UV.Add(uv);
            return V.Count - 1;
        }

        internal void Tri(int a, int b, int c)
        {
            T.Add(a);
            T.Add(b);
            T.Add(c);
        }

        internal void Quad(int a, int b, int c, int d)
        {
            Tri(a, b, c);
            Tri(a, c, d);
        }

        // Ein (konvexes) Flächenstück mit Normale.
        internal void Face(Vector3 normal, params Vector3[] pts)
        {
            int start = V.Count;
            foreach (Vector3 p in pts)
            {
                // Planar UVs in world units (u = x + z, v = y; mostly horizontal faces use x and z),
                // so texture scale follows object size rather than face size.
                Add(p, normal, Mathf.Abs(normal.y) > 0.5f ? new Vector2(p.x, p.z) : new Vector2(p.x + p.z, p.y));
            }
            // Fan from pts[0]: n corners give n − 2 triangles, which is valid for convex polygons
            // only. Each triangle is wound so that its edge cross product points along normal, so
            // callers may list the corners in either direction.
            for (int i = 1; i < pts.Length - 1; i++)
            {
                if (Vector3.Dot(Vector3.Cross(pts[i] - pts[0], pts[i + 1] - pts[0]), normal) >= 0)
                {
                    Tri(start, start + i, start + i + 1);
                }
                else
                {
                    Tri(start, start + i + 1, start + i);
                }
            }
        }

        /// <summary>
        /// Uses a single submesh; tangents are computed last because they need the normals and UVs
        /// already set.
        /// </summary>
        internal Mesh Build(string name)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(V);
            mesh.SetNormals(N);
            mesh.SetUVs(0, UV);
            mesh.SetTriangles(T, 0);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }
    }

    /// <summary>
    /// Point on a circle in the XZ plane; angle 0 lies on +z and π/2 on +x. With radius 1 and y 0
    /// it is the outward unit normal.
    /// </summary>
    static Vector3 Ring(float angle, float radius, float y) =>
        new(Mathf.Sin(angle) * radius, y, Mathf.Cos(angle) * radius);

    // Einheitszylinder y ∈ [-0.5, 0.5]. inner > 0: Rohr (Innenradius) mit ringförmigen Kappen.
    internal static Mesh Cylinder(string name, float inner = 0)
    {
        var b = new Builder();
        // Pass 0 is the outer wall at radius 0.5; a tube adds pass 1 at radius inner, with normals
        // and winding flipped to face the hole. Example: inner 0.3 gives u from 0 to π on the
        // outer wall and from 0 to about 1.885 on the inner wall.
        int sides = inner > 0 ? 2 : 1;
        for (int side = 0; side < sides; side++)
        {
            float r = side == 0 ? 0.5f : inner;
            float sign = side == 0 ? 1 : -1;
            int start = b.V.Count;
            for (int i = 0; i <= Segments; i++)
            {
                float a = i * Mathf.PI * 2 / Segments;
                Vector3 n = Ring(a, 1, 0) * sign;
                // Bottom and top vertices interleave, so column i sits at start + 2i and start +
                // 2i + 1; u is arc length, which keeps texel size equal on both walls.
                b.Add(Ring(a, r, -0.5f), n, new Vector2(i / (float)Segments * Mathf.PI * 2 * r, 0));
                b.Add(Ring(a, r, 0.5f), n, new Vector2(i / (float)Segments * Mathf.PI * 2 * r, 1));
            }
            for (int i = 0; i < Segments; i++)
            {
                int q = start + i * 2;
                if (sign > 0)
                {
                    b.Quad(q, q + 2, q + 3, q + 1);
                }
                else
                {
                    b.Quad(q, q + 1, q + 3, q + 2);
                }
            }
        }
        foreach (float y in new[] { 0.5f, -0.5f })
        {
            Vector3 n = y > 0 ? Vector3.up : Vector3.down;
            if (inner <= 0)
            {
                // Solid cap: a centre vertex fanned to Segments + 1 rim vertices; the UV maps the
                // 0.5-radius disc into the unit square.
                int center = b.Add(new Vector3(0, y, 0), n, new Vector2(0.5f, 0.5f));
                int start = b.V.Count;
                for (int i = 0; i <= Segments; i++)
                {
                    Vector3 p = Ring(i * Mathf.PI * 2 / Segments, 0.5f, y);
                    b.Add(p, n, new Vector2(p.x + 0.5f, p.z + 0.5f));
                }
                for (int i = 0; i < Segments; i++)
                {
                    if (y > 0)
                    {
                        b.Tri(center, start + i, start + i + 1);
                    }
                    else
                    {
                        b.Tri(center, start + i + 1, start + i);
                    }
                }
            }
            else
            {
                int bv = b.V.Count;
                for (int i = 0; i <= Segments; i++)
                {
                    float a = i * Mathf.PI * 2 / Segments;
                    Vector3 o = Ring(a, 0.5f, y), q = Ring(a, inner, y);
                    b.Add(o, n, new Vector2(o.x + 0.5f, o.z + 0.5f));
                    b.Add(q, n, new Vector2(q.x + 0.5f, q.z + 0.5f));
                }
                for (int i = 0; i < Segments; i++)
                {
                    int k = bv + i * 2; // außen1 innen1 außen2 innen2
                    if (y > 0)
                    {
                        b.Quad(k, k + 2, k + 3, k + 1);
                    }
                    else
                    {
                        b.Quad(k, k + 1, k + 3, k + 2);
                    }
                }
            }
        }
        return b.Build(name);
    }

    // Einheitssechseck (Prisma): Durchmesser 1, y ∈ [-0.5, 0.5].
    internal static Mesh Hexagon(string name)
    {
        var b = new Builder();
        var top = new Vector3[6];
        var bot = new Vector3[6];
        for (int i = 0; i < 6; i++)
        {
            // Corners every 60° at radius 0.5, so opposite corners are 1 apart; x uses cos here,
            // unlike Ring.
            float a = i * Mathf.PI / 3;
            top[i] = new Vector3(Mathf.Cos(a) * 0.5f, 0.5f, Mathf.Sin(a) * 0.5f);
            bot[i] = new Vector3(top[i].x, -0.5f, top[i].z);
        }
        b.Face(Vector3.up, top);
        b.Face(Vector3.down, bot);
        for (int i = 0; i < 6; i++)
        {
            int j = (i + 1) % 6;
            float a = (i + 0.5f) * Mathf.PI / 3;
            var n = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
            b.Face(n, bot[i], bot[j], top[j], top[i]);
        }
        return b.Build(name);
    }

    // Die sechs Dreieckssegmente des Einheitssechsecks als eigene Meshes, jedes um seinen
    // Schwerpunkt zentriert. Einmal gebaut, danach zwischengespeichert.
    internal static (Mesh mesh, Vector3 centroid)[] HexWedges()
    {
        // The cache is reused unless its first mesh reads as null, which Unity's == also reports
        // after the Mesh is destroyed; then all six wedges are rebuilt.
        if (_hexWedges != null && _hexWedges[0].mesh != null)
        {
            return _hexWedges;
        }
        var res = new (Mesh, Vector3)[6];
        for (int i = 0; i < 6; i++)
        {
            float a0 = i * Mathf.PI / 3, a1 = (i + 1) * Mathf.PI / 3, am = (i + 0.5f) * Mathf.PI / 3;
            var p0 = new Vector3(Mathf.Cos(a0) * 0.5f, 0, Mathf.Sin(a0) * 0.5f);
            var p1 = new Vector3(Mathf.Cos(a1) * 0.5f, 0, Mathf.Sin(a1) * 0.5f);
            Vector3 centroid = (p0 + p1) / 3f; // das Dreieck trägt die innere Ecke mit
            // Shifts a point so the triangle's centroid becomes the mesh origin in XZ, and sets
            // its height. For i = 0: p0 = (0.5, 0, 0), p1 ≈ (0.25, 0, 0.433), centroid ≈ (0.25, 0,
            // 0.144). A wedge placed at its returned centroid sits in its hexagon slot.
            Vector3 T(Vector3 p, float y) => new(p.x - centroid.x, y, p.z - centroid.z);
            var c = Vector3.zero;
            var b = new Builder();
            b.Face(Vector3.up, T(c, .5f), T(p0, .5f), T(p1, .5f));
            b.Face(Vector3.down, T(c, -.5f), T(p0, -.5f), T(p1, -.5f));
            var s0 = new Vector3(Mathf.Cos(am), 0, Mathf.Sin(am));
            b.Face(s0, T(p0, -.5f), T(p1, -.5f), T(p1, .5f), T(p0, .5f));
            // Die beiden Innenflächen zu den Nachbarsegmenten.
            var s1 = new Vector3(Mathf.Sin(a0), 0, -Mathf.Cos(a0));
            // These are the inner side directions from the centre, turned 90° away from the wedge;
            // for i = 0, s1 = (0, 0, −1) and s2 ≈ (−0.866, 0, 0.5).
            var s2 = new Vector3(-Mathf.Sin(a1), 0, Mathf.Cos(a1));
            b.Face(s1, T(c, -.5f), T(p0, -.5f), T(p0, .5f), T(c, .5f));
            b.Face(s2, T(c, -.5f), T(p1, -.5f), T(p1, .5f), T(c, .5f));
            res[i] = (b.Build("Forge_HexWedge" + i), centroid);
        }
        return _hexWedges = res;
    }

    static (Mesh mesh, Vector3 centroid)[] _hexWedges;

    // Einheitskeil: Grundfläche bei y=-0.5, die Schräge steigt nach +z bis y=0.5.
    internal static Mesh Wedge(string name)
    {
        var b = new Builder();
        const float h = 0.5f;
        // Floor corners are a, d, c and e, and the top back edge is f–g at z = +0.5; there is no
        // top front edge, so the top is a slope.
        Vector3 a = new(-h, -h, -h), d = new(h, -h, -h), c = new(h, -h, h), e = new(-h, -h, h);
        Vector3 f = new(-h, h, h), g = new(h, h, h);
        b.Face(Vector3.down, a, d, c, e);
        b.Face(Vector3.forward, e, c, g, f);
        b.Face(new Vector3(0, 1, -1).normalized, a, f, g, d);
        b.Face(Vector3.left, a, e, f);
        b.Face(Vector3.right, d, g, c);
        return b.Build(name);
    }

    // Einheitskegel: Spitze oben, Grund unten bei y=-0.5.
    internal static Mesh Cone(string name)
    {
        var b = new Builder();
        const float h = 0.5f;
        for (int i = 0; i < Segments; i++)
        {
            float a0 = i * Mathf.PI * 2 / Segments, a1 = (i + 1) * Mathf.PI * 2 / Segments;
            float am = (a0 + a1) * 0.5f;
            // radial + 0.5·up is perpendicular to the slant of a cone of radius 0.5 and height 1:
            // the slant runs (−0.5 radial, 1 up), and the dot product is −0.5 + 0.5 = 0.
            Vector3 s0 = (Ring(a0, 1, 0) + Vector3.up * h).normalized;
            Vector3 s1 = (Ring(a1, 1, 0) + Vector3.up * h).normalized;
            Vector3 sm = (Ring(am, 1, 0) + Vector3.up * h).normalized;
            int p0 = b.Add(Ring(a0, 0.5f, -h), s0, new Vector2(i / (float)Segments, 0));
            int p1 = b.Add(Ring(a1, 0.5f, -h), s1, new Vector2((i + 1) / (float)Segments, 0));
            // Each triangle gets its own apex vertex carrying the middle-angle normal, so the tip
            // shades like the slope beside it instead of sharing one normal.
            int pa = b.Add(new Vector3(0, h, 0), sm, new Vector2((i + 0.5f) / Segments, 1));
            b.Tri(p0, p1, pa);
        }
        int cen = b.Add(new Vector3(0, -h, 0), Vector3.down, new Vector2(0.5f, 0.5f));
        int b0 = b.V.Count;
        for (int i = 0; i <= Segments; i++)
        {
            Vector3 p = Ring(i * Mathf.PI * 2 / Segments, 0.5f, -h);
            b.Add(p, Vector3.down, new Vector2(p.x + 0.5f, p.z + 0.5f));
        }
        for (int i = 0; i < Segments; i++)
        {
            b.Tri(cen, b0 + i + 1, b0 + i);
        }
        return b.Build(name);
    }

    // Einheitspyramide: Spitze oben, Grundquadrat unten bei y=-0.5.
    internal static Mesh Pyramid(string name)
    {
        var b = new Builder();
        var corners = new[] { new Vector3(.5f, -.5f, .5f), new Vector3(-.5f, -.5f, .5f),
            new Vector3(-.5f, -.5f, -.5f), new Vector3(.5f, -.5f, -.5f) };
        var apex = new Vector3(0, 0.5f, 0);
        for (int i = 0; i < 4; i++)
        {
            Vector3 p0 = corners[i], p1 = corners[(i + 1) % 4];
            // Horizontal direction to the base edge's midpoint; adding 0.5·up and normalising
            // gives the face normal. Corners 0 and 1 give (0, 0.5, 1), which normalises to ≈ (0,
            // 0.447, 0.894) and is perpendicular to the slant (0, 1, −0.5).
            Vector3 n = ((p0 + p1) * 0.5f is Vector3 am ? new Vector3(am.x, 0, am.z) : Vector3.zero);
            n = n.normalized + Vector3.up * 0.5f;
            Vector3 sn = n.normalized;
            int a = b.Add(p0, sn, new Vector2(0, 0));
            int c = b.Add(p1, sn, new Vector2(1, 0));
            int e = b.Add(apex, sn, new Vector2(0.5f, 1));
            if (Vector3.Dot(Vector3.Cross(p1 - p0, apex - p0), sn) > 0)
            {
                b.Tri(a, c, e);
            }
            else
            {
                b.Tri(a, e, c);
            }
        }
        int cen = b.V.Count;
        foreach (Vector3 p in corners)
        {
            b.Add(p, Vector3.down, new Vector2(p.x + 0.5f, p.z + 0.5f));
        }
        if (Vector3.Dot(Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]), Vector3.down) > 0)
        {
            b.Tri(cen, cen + 1, cen + 2);
            b.Tri(cen, cen + 2, cen + 3);
        }
        else
        {
            b.Tri(cen, cen + 2, cen + 1);
            b.Tri(cen, cen + 3, cen + 2);
        }
        return b.Build(name);
    }

    // Einheitskuppel: Halbkugel von y=-0.5 bis 0.5, flacher Boden bei y=-0.5.
    internal static Mesh Dome(string name)
    {
        var b = new Builder();
        const int rings = 16;
        int basePos = b.V.Count;
        for (int i = 0; i <= rings; i++)
        {
            // phi runs from 0 at the rim to π/2 at the top, giving 17 rows of Segments + 1
            // vertices. The top row has radius cos(π/2) ≈ 0, so its vertices meet at the apex.
            float phi = i / (float)rings * Mathf.PI * 0.5f;
            for (int j = 0; j <= Segments; j++)
            {
                Vector3 s = Ring(j * Mathf.PI * 2 / Segments, Mathf.Cos(phi), Mathf.Sin(phi));
                // Stretches the unit hemisphere to radius 0.5 in XZ and height 1, so y = −0.5 +
                // s.y; for example, phi = π/4 gives y ≈ 0.207.
                Vector3 p = new(s.x * 0.5f, -0.5f + s.y * 2f * 0.5f, s.z * 0.5f);
                // The ellipsoid's normal is the gradient (2s.x, s.y, 2s.z), halved here before
                // normalising, so it differs from s.
                b.Add(p, (new Vector3(s.x, s.y * 0.5f, s.z)).normalized, new Vector2(j / (float)Segments, i / (float)rings));
            }
        }
        const int rowLen = Segments + 1;
        for (int i = 0; i < rings; i++)
        {
            for (int j = 0; j < Segments; j++)
            {
                int q = basePos + i * rowLen + j;
                int k = q + rowLen;
                b.Quad(q, q + 1, k + 1, k);
            }
        }
        int cen = b.Add(new Vector3(0, -0.5f, 0), Vector3.down, new Vector2(0.5f, 0.5f));
        int lo = b.V.Count;
        for (int i = 0; i <= Segments; i++)
        {
            Vector3 p = Ring(i * Mathf.PI * 2 / Segments, 0.5f, -0.5f);
            b.Add(p, Vector3.down, new Vector2(p.x + 0.5f, p.z + 0.5f));
        }
        for (int i = 0; i < Segments; i++)
        {
            b.Tri(cen, lo + i + 1, lo + i);
        }
        return b.Build(name);
    }

    // Einheitstorus, Außenradius 0.5, Rohrradius `tube`, in der XZ-Ebene.
    internal static Mesh Torus(string name, float tube = 0.1f)
    {
        var b = new Builder();
        const int tubeSeg = 16;
        // Radius of the tube's middle, chosen so the outer edge lands at 0.5: tube 0.1 gives radii
        // from 0.3 to 0.5 and y from −0.1 to 0.1.
        float r = 0.5f - tube;
        for (int i = 0; i <= Segments; i++)
        {
            float u = i * Mathf.PI * 2 / Segments;
            Vector3 center = Ring(u, r, 0);
            Vector3 radial = Ring(u, 1, 0);
            for (int j = 0; j <= tubeSeg; j++)
            {
                float v = j * Mathf.PI * 2 / tubeSeg;
                Vector3 n = radial * Mathf.Cos(v) + Vector3.up * Mathf.Sin(v);
                // u runs from 0 to 4, repeating the texture four times around the ring.
                b.Add(center + n * tube, n, new Vector2(i / (float)Segments * 4f, j / (float)tubeSeg));
            }
        }
        const int rowLen = tubeSeg + 1;
        for (int i = 0; i < Segments; i++)
        {
            for (int j = 0; j < tubeSeg; j++)
            {
                int q = i * rowLen + j;
                int k = q + rowLen;
                b.Quad(q, k, k + 1, q + 1);
            }
        }
        return b.Build(name);
    }
}
