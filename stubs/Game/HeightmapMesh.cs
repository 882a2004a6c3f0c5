// Stand-in for the game's heightmap terrain component: builds a grid mesh from a height raster onto
// its object's MeshFilter, MeshRenderer and MeshCollider. Real geometry: one vertex per raster point
// (row by row), two triangles per cell facing up, UVs over the raster, and the steepness per vertex
// in the vertex colour's red channel (the lining blends grass to rock by it).
using UnityEngine;
using UnityEngine.Rendering;

public class HeightmapMesh : MonoBehaviour
{
    /// <summary>Distance between raster points in metres.</summary>
    public float cellSize = 1f;

    /// <summary>With centring the middle of the raster lies on the object's origin, otherwise its first corner.</summary>
    public bool center;

    /// <summary>Builds the mesh from heights[row, column] (rows along z, columns along x).</summary>
    public void Generate(float[,] heights)
    {
        if (heights == null) return;
        int rows = heights.GetLength(0), cols = heights.GetLength(1);
        if (rows < 2 || cols < 2) return;
        float halfW = center ? (cols - 1) * cellSize * 0.5f : 0f;
        float halfD = center ? (rows - 1) * cellSize * 0.5f : 0f;
        var verts = new Vector3[rows * cols];
        var uv = new Vector2[verts.Length];
        var colors = new Color[verts.Length];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                int i = r * cols + c;
                verts[i] = new Vector3(c * cellSize - halfW, heights[r, c], r * cellSize - halfD);
                uv[i] = new Vector2(c / (cols - 1f), r / (rows - 1f));
                // Steepness from the neighbouring heights: 0 flat, 1 vertical.
                float dx = heights[r, Mathf.Min(c + 1, cols - 1)] - heights[r, Mathf.Max(c - 1, 0)];
                float dz = heights[Mathf.Min(r + 1, rows - 1), c] - heights[Mathf.Max(r - 1, 0), c];
                float run = 2f * cellSize;
                Vector3 n = new Vector3(-dx / run, 1f, -dz / run).normalized;
                colors[i] = new Color(1f - n.y, 0f, 0f, 1f);
            }
        var tris = new int[(rows - 1) * (cols - 1) * 6];
        int t = 0;
        for (int r = 0; r < rows - 1; r++)
            for (int c = 0; c < cols - 1; c++)
            {
                int i00 = r * cols + c, i01 = i00 + 1, i10 = i00 + cols, i11 = i10 + 1;
                tris[t++] = i00; tris[t++] = i10; tris[t++] = i01;
                tris[t++] = i01; tris[t++] = i10; tris[t++] = i11;
            }
        var mesh = new Mesh { name = "Heightmap" };
        mesh.indexFormat = verts.Length > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.vertices = verts;
        mesh.uv = uv;
        mesh.colors = colors;
        mesh.triangles = tris;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        var mf = GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>();
        if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();
        mf.sharedMesh = mesh;
        var mc = GetComponent<MeshCollider>() ?? gameObject.AddComponent<MeshCollider>();
        mc.sharedMesh = mesh;
    }
}
