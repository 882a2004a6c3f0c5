using System;
using System.Collections.Generic;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;
using UnityEngine.Rendering;

namespace LorviNex.Build
{
    /// <summary>
    /// Baut eine Geländeplatte (<see cref="TerrainSpec"/>) in die Scene.
    /// 
    /// Die Mechanik steckt komplett in Peaks eigener Komponente
    /// <c>HeightmapMesh</c> (steilheitsabhängiger UV-Mix zwischen
    /// Gras- und Fels-Auskleidung). Hier wird nur ein Mesh aus einem
    /// Höhenraster erzeugt und ein Material genommen: standardmäßig das
    /// des Bodens unter der Position, wahlweise eines per Namen.
    /// </summary>
    internal static class TerrainBuilder
    {
        /// <summary>Bodenhöhe je Vertex relativ zum Anker aus dem letzten Höhenaufbau.</summary>
        [ThreadStatic] private static float[] LastBases;

        /// <summary>
        /// Builds one slab from a map entry and returns it, or null when HeightmapMesh yields no
        /// mesh. Order matters: heights before the mesh, thickness or back face before the material
        /// and UV projection, and collision only after the final geometry, because the contact
        /// collider depends on the doubled vertex layout.
        /// </summary>
        internal static GameObject Build(TerrainSpec spec, Transform parent, BuildReport report)
        {
            int cols = spec.Size[0];
            int rows = spec.Size[1];
            Vector3 origin = Vec(spec.Origin);
            int terrainMask = LayerMask.GetMask("Terrain", "Map");
            int layer = LayerMask.NameToLayer(
                string.IsNullOrEmpty(spec.Layer) ? "Terrain" : spec.Layer);
            if (layer < 0)
            {
                report.Warn($"terrain '{spec.Id}': Layer '{spec.Layer}' unbekannt, benutze Terrain.");
                layer = LayerMask.NameToLayer("Terrain");
            }
            bool rotated = IsRotated(spec);
            bool tilted = IsTilted(spec);

            // Eine gekippte Platte setzt nicht auf den Boden auf.
            if (tilted && spec.ConformToGround)
            {
                // This writes back into the spec itself, so later readers of the same spec, such
                // as IsGround, also see a tilted slab as not sitting on the ground.
                spec.ConformToGround = false;
            }

            Material matOverride = null;
            float[,] heights;

            // Boden unter der Position: Material für "Material vom Untergrund",
            // Höhe für "Boden aufsetzen".
            using (var probe = new TerrainGround.Probe(terrainMask))
            {
                // The probe is used even without ground conforming, because the ground material
                // under the center serves as the fallback material.
                if (probe.Center(origin, out float surfaceY, out Material ground))
                {
                    matOverride = ground;
                    if (spec.ConformToGround)
                    {
                        // Auf den Boden bringen.
                        origin.y = surfaceY;
                    }
                }
                else if (spec.ConformToGround)
                {
                    report.Warn($"terrain '{spec.Id}': kein Boden unter dem Mittelpunkt gefunden, " +
                        "benutze origin.y.");
                }

                // BuildHeights runs inside the using block because it casts through the same
                // probe. Its vertex indices are passed as r * cols + c.
                heights = BuildHeights(spec, origin, cols, rows, report, probe);
                // Außerhalb des Baulaufs die Bilanz aus wiederverwendeten und
                // neu abgetasteten Proben melden.
                if (spec.ConformToGround && !Generation.RuntimeGenerator.InBuild)
                {
                    Plugin.Trace($"[Forge] terrain '{spec.Id}': Boden {probe.Reused} Proben wie " +
                        $"beim Laden, {probe.Cast} neu abgetastet" +
                        (probe.LoadView ? " (Insel wie beim Laden gezeigt)." : "."));
                }
            }

            // Auskleidung je nach Segment: der Untergrund unter der Position
            // zählt dann nicht.
            string character = Expedition.StageOffsets.CharacterFor(
                Generation.RuntimeGenerator.ActiveMap, spec.Segment);
            if (character != null)
            {
                // A segment look replaces the ground material, but only when RockLook finds one;
                // otherwise the sampled ground material stays.
                matOverride = RockLook.ForCharacter(character) ?? matOverride;
            }

            var go = new GameObject("LorviNex_Terrain_" + spec.Id);
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.position = origin;
            if (rotated)
            {
                go.transform.rotation = Quaternion.Euler(Vec(spec.Rot));
            }

            // HeightmapMesh baut Mesh UND MeshCollider. Das Zentrieren ist
            // nur eine andere Interpretation von origin (die Mitte liegt
            // dann auf origin statt links unten).
            var hm = go.AddComponent<HeightmapMesh>();
            hm.cellSize = spec.CellSize;
            // With centering, origin is the middle of the grid. BuildHeights uses the same
            // halfWidth and halfDepth, so sampled positions line up with the vertices.
            hm.center = true;
            hm.Generate(heights);

            var mf = go.GetComponent<MeshFilter>();
            Mesh mesh = mf ? mf.sharedMesh : null;
            if (mesh == null)
            {
                report.Error($"terrain '{spec.Id}': HeightmapMesh hat kein Mesh erzeugt.");
                UnityEngine.Object.Destroy(go);
                return null;
            }
            // Only one of three variants runs: shaped fill, a solid with an underside when
            // thickness is over 0.01, or a plain double-sided sheet. Each of them changes the
            // vertex count.
            if (TerrainShape.IsShaped(spec))
            {
                TerrainShape.Fill(mesh, spec, heights, spec.Thickness);
            }
            else if (spec.Thickness > 0.01f)
            {
                MakeSolid(mesh, cols, rows, spec.Thickness, spec.CellSize);
            }
            else
            {
                // Zweiseitig: ohne Dicke von beiden Seiten sichtbar.
                MakeDoubleSided(mesh);
            }

            // Priority runs from a material named in the spec, to the segment or ground material,
            // to the first known material in the scene. mat can still be null if none of these
            // exists.
            Material mat = ResolveMaterial(spec.Material, matOverride, report, spec.Id)
                ?? DefaultMaterial();
            var mr = go.GetComponent<MeshRenderer>();
            if (mr != null && mat != null)
            {
                mr.sharedMaterial = mat;
            }
            // Eigene Materialien können UVs brauchen; die HeightmapMesh-UVs bleiben unangetastet.
            if (SurfaceMaterials.NeedsUv(mat))
            {
                SurfaceMaterials.ProjectOwn(go);
            }

            // Kollision nach dem fertigen Mesh.
            TerrainCollision.Apply(go, mesh, spec);

            // Bodenprofil je Vertex für den Editor.
            go.AddComponent<TerrainBases>().values = LastBases;

            ApplySurface(go, spec.Surface, report, spec.Id);

            report.Info($"terrain '{spec.Id}': {mesh.vertexCount} Vertices bei {Fmt(origin)}, " +
                $"Material '{(mat != null ? mat.name : "keins")}', " +
                $"Layer {LayerMask.LayerToName(layer)}.");
            return go;
        }

        /// <summary>
        /// Material per Namen (eigenes oder aus der Scene); ohne Namen oder ohne
        /// Fund das Material des Untergrunds.
        /// </summary>
        internal static Material ResolveMaterial(string wanted, Material fallback,
            BuildReport report, string id)
        {
            if (string.IsNullOrWhiteSpace(wanted))
            {
                return fallback;
            }
            Material m = SurfaceMaterials.IsCustom(wanted)
                ? SurfaceMaterials.Resolve(wanted, null, report, id)
                : MaterialCatalog.Find(wanted);
            if (m != null)
            {
                return m;
            }
            report.Warn($"terrain '{id}': Material '{wanted}' nicht in der Scene gefunden, " +
                "benutze das Material des Untergrunds.");
            return fallback;
        }

        /// <summary>Erstes vorhandene Material aus einer festen Liste bekannter Materialien.</summary>
        internal static Material DefaultMaterial()
        {
            foreach (string s in new[] { "M_SaltRock", "beachSand", "jungleRock", "Rock" })
            {
                Material m = MaterialCatalog.Find(s);
                if (m != null)
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>
        /// Oberflächenart am Geländekörper über Peaks <c>ClimbModifierSurface</c>:
        /// ice, slippery oder slide. Unbekannte Arten werden ignoriert.
        /// </summary>
        internal static void ApplySurface(GameObject go, string surface,
            BuildReport report, string id)
        {
            if (string.IsNullOrWhiteSpace(surface))
            {
                return;
            }
            // The component is added before the switch, so an unknown kind has to destroy it
            // again. Matching ignores case.
            var comp = go.AddComponent<ClimbModifierSurface>();
            switch (surface.ToLowerInvariant())
            {
                case "ice":
                    // For example, "ice" uses the full slip modifier plus 30% more stamina use,
                    // while "slippery" only uses 0.6 slip.
                    comp.slipModifier = 1.0f;
                    comp.staminaUsageMultiplier = 1.3f;
                    break;
                case "slippery":
                    comp.slipModifier = 0.6f;
                    break;
                case "slide":
                    // Nur Rutschen talabwärts.
                    comp.onlySlideDown = true;
                    break;
                default:
                    report.Warn($"terrain '{id}': Oberflächenart '{surface}' unbekannt, " +
                        "ignoriert.");
                    UnityEngine.Object.Destroy(comp);
                    return;
            }
            report.Info($"terrain '{id}': Oberflächenart '{surface}' gesetzt.");
        }

        // ------------------------------------------------------------------

        private static float[,] BuildHeights(TerrainSpec spec, Vector3 origin,
            int cols, int rows, BuildReport report, TerrainGround.Probe probe)
        {
            var heights = new float[rows, cols];
            // The distance from the center to the edge vertex. For example, 11 columns at 2 m
            // cells give a half width of 10 m, so local x runs from -10 to +10.
            float halfWidth = (cols - 1) * spec.CellSize * 0.5f;
            float halfDepth = (rows - 1) * spec.CellSize * 0.5f;
            // Das Bodenprofil je Vertex wird bei jedem Aufbau neu angelegt,
            // sonst hängt am ThreadStatic das der letzten Platte.
            int misses = 0;
            LastBases = new float[rows * cols];

            // Höhenraster (base64) einmal vor der Schleife dekodieren.
            ushort[] raster = DecodeRaster(spec.Heights, cols, rows, report, spec.Id);

            // Je Vertex vom Himmel abtasten.
            if (spec.ConformToGround)
            {
                // The rays start 300 m above the anchor height. Ground more than 300 m higher is
                // not hit from above.
                probe.BeginGrid(origin.x - halfWidth, origin.z - halfDepth,
                    origin.y + 300f, spec.CellSize, cols, rows);
            }
            string kind = (spec.Heights?.Kind ?? "flat").ToLowerInvariant();
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    float lx = c * spec.CellSize - halfWidth;
                    float lz = r * spec.CellSize - halfDepth;
                    float boden = 0f;
                    if (spec.ConformToGround)
                    {
                        // Ohne Treffer bleibt die Ankerhöhe.
                        var world = new Vector3(origin.x + lx, origin.y + 300f, origin.z + lz);
                        if (probe.Vertex(r * cols + c, world, out float hit))
                        {
                            // Heights are stored relative to the anchor. A miss leaves boden at 0,
                            // which means the anchor height.
                            boden = hit - origin.y;
                        }
                        else
                        {
                            misses++;
                        }
                    }
                    float isolation = Elevation(spec.Heights, kind, raster, cols, r, c, lx, lz);
                    LastBases[r * cols + c] = boden;
                    // The shape is added on top of the ground profile. LastBases keeps the ground
                    // part alone, so the editor can separate the two.
                    heights[r, c] = boden + isolation;
                }
            }

            if (misses > 0)
            {
                report.Warn($"terrain '{spec.Id}': {misses} von {rows * cols} Höhen-Raycasts " +
                    "ohne Treffer (dort wird die Ankerhöhe benutzt).");
            }
            return heights;
        }

        private static float Elevation(HeightSpec spec, string kind, ushort[] raster,
            int cols, int row, int col, float localX, float localZ)
        {
            if (spec == null) return 0f;
            switch (kind)
            {
                case "radial":
                {
                    // Glocke: Mitte voll, zum Radius hin glatt auf 0
                    float radius = (spec.Radius > 0f) ? spec.Radius : 1f;
                    float distance = Mathf.Sqrt(localX * localX + localZ * localZ);
                    // t is 1 at the center and 0 at and beyond the radius. SmoothStep flattens
                    // both ends, so at half the radius the height is exactly Height/2.
                    float t = Mathf.Clamp01(1f - distance / radius);
                    // A radius of 0 or less falls back to 1 so there is no division by zero.
                    return spec.Height * Mathf.SmoothStep(0f, 1f, t);
                }
                case "b64":
                    if (raster == null) return 0f;
                    int i = row * cols + col;
                    // If the size check in DecodeRaster fails, raster is null and the height is 0.
                    // This bound check only guards a mismatch with cols.
                    if (i >= raster.Length) return 0f;
                    // Maps 0..65535 linearly onto Min..Max. For example, with Min 0 and Max 10, a
                    // value of 32768 gives about 5.0.
                    return Mathf.Lerp(spec.Min, spec.Max, raster[i] / 65535f);
                default:
                    // "flat" and every unknown kind give a constant offset of Height.
                    return spec.Height;
            }
        }

        private static ushort[] DecodeRaster(HeightSpec spec, int cols, int rows,
            BuildReport report, string id)
        {
            if (spec == null || !string.Equals(spec.Kind, "b64",
                    StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(spec.Data))
            {
                report.Warn($"terrain '{id}': heights.kind ist 'b64', aber 'data' ist leer.");
                return null;
            }
            try
            {
                byte[] bytes = Convert.FromBase64String(spec.Data);
                // Two bytes per vertex. A 3x2 grid therefore needs exactly 12 bytes, and any other
                // length discards the whole raster.
                int expected = cols * rows * 2;
                if (bytes.Length != expected)
                {
                    report.Warn($"terrain '{id}': Höhenraster hat {bytes.Length} Bytes, " +
                        $"erwartet {expected}.");
                    return null;
                }
                var raster = new ushort[cols * rows];
                for (int i = 0; i < raster.Length; i++)
                {
                    // Little-endian: the low byte comes first.
                    raster[i] = (ushort)(bytes[i * 2] | (bytes[i * 2 + 1] << 8));
                }
                return raster;
            }
            catch (Exception e)
            {
                report.Warn($"terrain '{id}': Höhenraster nicht lesbar ({e.Message}).");
                return null;
            }
        }

        /// <summary>
        /// Nächster Boden unter der Stelle. Eigene Teile der Map zählen nicht
        /// als Boden.
        /// </summary>
        internal static bool GroundHit(Vector3 from, int mask, out RaycastHit hit)
        {
            hit = default;
            // The shared buffer has 24 slots. Further hits are dropped, and the method is not
            // reentrant.
            int n = Physics.RaycastNonAlloc(from, Vector3.down, GroundHits, 2000f, mask,
                QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < n; i++)
            {
                // Non-alloc hits are unordered, so the nearest one is kept manually.
                if (GroundHits[i].distance >= best) continue;
                // Parts placed by this mod carry a ForgeTag. They are skipped so a slab does not
                // stack onto its own or other generated geometry.
                if (GroundHits[i].collider.GetComponentInParent<ForgeTag>() != null) continue;
                best = GroundHits[i].distance;
                hit = GroundHits[i];
                found = true;
            }
            return found;
        }

        internal static bool TrySampleGround(Vector3 at, int mask,
            out float groundY, out Material material)
        {
            groundY = at.y;
            material = null;
            if (!GroundHit(new Vector3(at.x, at.y + 300f, at.z), mask, out RaycastHit hit))
            {
                return false;
            }
            groundY = hit.point.y;
            var mr = hit.collider.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                material = mr.sharedMaterial;
            }
            return true;
        }

        /// <summary>
        /// Zweiseitige Geometrie: die Vertices werden verdoppelt und die Kopie
        /// bekommt die Dreiecke mit umgekehrter Reihenfolge.
        /// </summary>
        internal static void MakeDoubleSided(Mesh mesh)
        {
            Vector3[] v = mesh.vertices;
            Vector2[] uv = mesh.uv;
            int[] tris = mesh.triangles;
            int n = v.Length;
            var verts = new Vector3[n * 2];
            var outUv = new Vector2[n * 2];
            Array.Copy(v, verts, n);
            // The second copy has the same positions. IsDoubleLayer relies on this, comparing
            // vertex i with i+n.
            Array.Copy(v, 0, verts, n, n);
            if (uv != null && uv.Length == n)
            {
                Array.Copy(uv, outUv, n);
                Array.Copy(uv, 0, outUv, n, n);
            }
            var trisOut = new int[tris.Length * 2];
            Array.Copy(tris, trisOut, tris.Length);
            for (int i = 0; i < tris.Length; i += 3)
            {
                trisOut[tris.Length + i] = tris[i] + n;
                // Swapping the second and third index reverses the winding, so the copy faces the
                // other way.
                trisOut[tris.Length + i + 1] = tris[i + 2] + n;
                trisOut[tris.Length + i + 2] = tris[i + 1] + n;
            }
            // Beyond 65535 vertices, 16-bit indices are not enough. The format must be set before
            // the triangles are assigned.
            mesh.indexFormat = (n * 2 > 65535) ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.vertices = verts;
            if (uv != null && uv.Length == n)
            {
                mesh.uv = outUv;
            }
            mesh.triangles = trisOut;
            // Because the halves do not share vertices, each side gets its own normals instead of
            // the two cancelling out.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Randindizes (col + row * cols) des Gitters, einmal ringsum ab Index 0.</summary>
        internal static int[] Perimeter(int cols, int rows)
        {
            var p = new System.Collections.Generic.List<int>();
            // The ring is traversed without duplicate corners. For example, 3x3 gives
            // 0,1,2,5,8,7,6,3 with m = 8 = 2*(cols+rows)-4.
            for (int c = 0; c < cols; c++) p.Add(c);                           // erste Zeile
            for (int r = 1; r < rows; r++) p.Add(r * cols + cols - 1);         // letzte Spalte
            for (int c = cols - 2; c >= 0; c--) p.Add((rows - 1) * cols + c);  // letzte Zeile zurück
            for (int r = rows - 2; r >= 1; r--) p.Add(r * cols);               // erste Spalte zurück
            return p.ToArray();
        }

        /// <summary>
        /// Gibt dem Mesh eine Unterseite: dieselben Vertices um
        /// <paramref name="thickness"/> tiefer, dazu ein geschlossener Rand.
        /// Passt die Vertexzahl nicht zum Gitter, wird es nur zweiseitig.
        /// </summary>
        internal static void MakeSolid(Mesh mesh, int cols, int rows, float thickness, float cell)
        {
            Vector3[] v = mesh.vertices;
            Vector2[] uv = mesh.uv;
            int[] tris = mesh.triangles;
            int n = v.Length;
            // If the vertex count does not match cols*rows, the grid assumption for the ring
            // indices breaks, so a double-sided sheet is used instead.
            if (n != cols * rows)
            {
                MakeDoubleSided(mesh);
                return;
            }

            var ring = Perimeter(cols, rows);
            int m = ring.Length;

            // Layout: top n, bottom n, then a pair per ring point (top, bottom). Side walls get
            // their own vertices so they have hard edges and their own UVs.
            var outV = new Vector3[n * 2 + m * 2];
            var outUv = new Vector2[outV.Length];
            bool hasUv = (uv != null && uv.Length == n);
            for (int i = 0; i < n; i++)
            {
                outV[i] = v[i];
                outV[n + i] = v[i] - Vector3.up * thickness;
                if (hasUv) { outUv[i] = uv[i]; outUv[n + i] = uv[i]; }
            }
            for (int k = 0; k < m; k++)
            {
                outV[2 * n + 2 * k] = v[ring[k]];
                outV[2 * n + 2 * k + 1] = v[ring[k]] - Vector3.up * thickness;
                // Wall UVs run along the perimeter in meters, with v equal to the depth.
                outUv[2 * n + 2 * k] = new Vector2(k * cell, 0f);
                outUv[2 * n + 2 * k + 1] = new Vector2(k * cell, thickness);
            }

            var tri = new System.Collections.Generic.List<int>(tris.Length * 2 + m * 6);
            tri.AddRange(tris);                                   // Oberseite (wie gehabt)
            for (int i = 0; i < tris.Length; i += 3)
            {                                                     // Unterseite, andersherum
                tri.Add(tris[i] + n);
                tri.Add(tris[i + 2] + n);
                tri.Add(tris[i + 1] + n);
            }
            // Der Rand: je Randkante ein Dreieckspaar, so gewendet, dass die
            // Normale von der Mitte der Oberseite weg zeigt.
            Vector3 center = Vector3.zero;
            for (int i = 0; i < n; i++) center += outV[i];
            center /= n;
            for (int k = 0; k < m; k++)
            {
                int t = 2 * n + 2 * k;
                // The modulo closes the wall from the last ring point back to the first.
                int u = 2 * n + 2 * ((k + 1) % m);
                var edge = (outV[u] + outV[t]) * 0.5f - center;
                edge.y = 0f;
                // The winding is chosen per edge from the actual geometry, so the wall normals
                // point outward whatever the ring direction.
                if (Vector3.Dot(Vector3.Cross(outV[u] - outV[t], outV[t + 1] - outV[t]), edge) >= 0f)
                {
                    tri.Add(t); tri.Add(u); tri.Add(u + 1);
                    tri.Add(t); tri.Add(u + 1); tri.Add(t + 1);
                }
                else
                {
                    tri.Add(t); tri.Add(u + 1); tri.Add(u);
                    tri.Add(t); tri.Add(t + 1); tri.Add(u + 1);
                }
            }

            mesh.indexFormat = (outV.Length > 65535) ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.vertices = outV;
            mesh.uv = outUv;
            mesh.triangles = tri.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        internal static bool IsTilted(TerrainSpec spec)
        {
            return spec.Rot != null && spec.Rot.Length >= 3
                && (Mathf.Abs(spec.Rot[0]) > 0.01f || Mathf.Abs(spec.Rot[2]) > 0.01f);
        }

        internal static bool IsRotated(TerrainSpec spec)
        {
            return spec.Rot != null && spec.Rot.Length >= 3
                && (Mathf.Abs(spec.Rot[0]) > 0.01f || Mathf.Abs(spec.Rot[1]) > 0.01f
                    || Mathf.Abs(spec.Rot[2]) > 0.01f);
        }

        internal static Vector3 Vec(float[] v)
        {
            return v == null || v.Length < 3 ? Vector3.zero : new Vector3(v[0], v[1], v[2]);
        }

        internal static string Fmt(Vector3 v)
        {
            return $"({v.x:0.#}, {v.y:0.#}, {v.z:0.#})";
        }

        private static readonly RaycastHit[] GroundHits = new RaycastHit[24];
    }

    /// <summary>
    /// Kollision der Geländeplatten. Bei begehbarem Boden mit zweiseitigem
    /// Mesh trägt ein Kind-Objekt einen Collider nur aus den Oberseiten;
    /// der Haupt-Collider schließt dann alle Schichten aus.
    /// </summary>
    internal static class TerrainCollision
    {
        /// <summary>Erzwingt die Kontaktfläche an oder aus; null folgt der Platte.</summary>
        internal static bool? Force;

        /// <summary>Name des Kind-Objekts mit dem Oberseiten-Collider.</summary>
        internal const string ContactName = "LorviNex_TerrainContact";

        /// <summary>
        /// Boden sind ungekippte, unbewegte Platten ohne Einheit, die ein
        /// Höhenraster oder eine Glocke haben oder auf den Boden aufsetzen.
        /// </summary>
        internal static bool IsGround(TerrainSpec spec)
        {
            if (spec == null || TerrainBuilder.IsTilted(spec) || spec.Motion != null
                || !string.IsNullOrEmpty(spec.Unit))
            {
                return false;
            }
            string kind = (spec.Heights?.Kind ?? "flat").ToLowerInvariant();
            return kind == "b64" || kind == "radial" || spec.ConformToGround;
        }

        /// <summary>
        /// Setzt die Collider nach dem Mesh. <paramref name="verticesOnly"/> führt
        /// beim gleichen Quell-Mesh nur die Vertices der Kontaktfläche nach,
        /// sonst wird sie neu berechnet.
        /// </summary>
        internal static void Apply(GameObject go, Mesh mesh, TerrainSpec spec = null,
            bool verticesOnly = false)
        {
            if (go == null || mesh == null) return;
            TerrainCollisionMesh holder = go.GetComponent<TerrainCollisionMesh>();
            if (holder == null) holder = go.AddComponent<TerrainCollisionMesh>();
            if (spec != null) holder.Ground = IsGround(spec);
            // Force overrides the slab flag for all slabs. The top-surface collider is only set up
            // when ground applies, the contact layer exists and the mesh really has two layers.
            bool doubled = Force ?? holder.Ground;
            bool doDoubled = doubled && ContactLayer >= 0 && IsDoubleLayer(mesh);

            MeshCollider front = go.GetComponent<MeshCollider>() ?? go.AddComponent<MeshCollider>();
            // Setting null first forces the MeshCollider to rebuild even when the mesh reference
            // is the same.
            front.sharedMesh = null;
            front.sharedMesh = mesh;
            // With the contact collider active, the main collider ignores all layers. Contact then
            // happens only through the top surfaces.
            front.excludeLayers = doDoubled ? ~0 : 0;

            MeshCollider under = Contact(go, doDoubled);
            if (under != null)
            {
                under.sharedMesh = null;
                if (doDoubled)
                {
                    // Eigene Schicht, aber Kontakt mit allen Schichten, die mit
                    // der Schicht der Platte kollidieren.
                    int roots = TriggerRoots(go.layer);
                    under.gameObject.layer = ContactLayer;
                    // includeLayers and excludeLayers reproduce the slab's collision matrix on the
                    // "Ignore Raycast" layer.
                    under.includeLayers = roots;
                    under.excludeLayers = ~roots;
                    under.sharedMesh = FrontOnly(go, holder, mesh, verticesOnly);
                }
                // Without doubling, an existing contact child is only disabled, not removed.
                under.enabled = doDoubled;
            }
        }

        /// <summary>Die Maske der Schichten mit Physik zur GO-Schicht (eigene eingeschlossen).</summary>
        private static int TriggerRoots(int layer)
        {
            int mask = 0;
            for (int other = 0; other < 32; other++)
            {
                if (!Physics.GetIgnoreLayerCollision(layer, other))
                {
                    mask |= 1 << other;
                }
            }
            return mask;
        }

        private static MeshCollider Contact(GameObject go, bool create)
        {
            Transform t = go.transform.Find(ContactName);
            if (t != null) return t.GetComponent<MeshCollider>();
            if (!create) return null;
            var contact = new GameObject(ContactName) { layer = ContactLayer };
            contact.transform.SetParent(go.transform, false);
            return contact.AddComponent<MeshCollider>();
        }

        /// <summary>Kollision aller Geländeplatten unter <paramref name="root"/> neu setzen.</summary>
        internal static int ApplyAll(Transform root)
        {
            if (root == null) return 0;
            int n = 0;
            foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
            {
                if (tag.kind != ForgeTag.Kind.Terrain) continue;
                var mf = tag.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                Apply(tag.gameObject, mf.sharedMesh);
                n++;
            }
            return n;
        }

        /// <summary>
        /// Trägt das Mesh Ober- und Unterseite mit denselben Eckpunkten in zwei
        /// Hälften (<see cref="TerrainBuilder.MakeSolid"/>,
        /// <see cref="TerrainBuilder.MakeDoubleSided"/>)? Füllt dabei <see cref="Verts"/>.
        /// </summary>
        private static bool IsDoubleLayer(Mesh mesh)
        {
            int n = mesh.vertexCount;
            // This is only a sample of three point pairs. Meshes that happen to match are also
            // treated as two layers. The check also fills Verts, which FrontOnly reuses.
            if (n < 6 || n % 2 != 0) return false;
            int layer = n / 2;
            mesh.GetVertices(Verts);
            // drei Stichproben
            return Verts[0] == Verts[layer]
                && Verts[layer / 2] == Verts[layer + layer / 2]
                && Verts[layer - 1] == Verts[n - 1];
        }

        /// <summary>
        /// Kollisionsmesh nur aus den Oberseiten (Dreiecke der ersten Vertexhälfte),
        /// je GameObject einmal im <see cref="TerrainCollisionMesh"/> gehalten.
        /// Erwartet <see cref="Verts"/> aus <see cref="IsDoubleLayer"/>.
        /// </summary>
        private static Mesh FrontOnly(GameObject go, TerrainCollisionMesh holder, Mesh source,
            bool verticesOnly)
        {
            int half = source.vertexCount / 2;
            // After an object is duplicated, the copy points to the original's mesh. Without this
            // reset, editing it would change the original, and OnDestroy would destroy a foreign
            // mesh.
            if (holder.Owner != go.GetInstanceID())
            {
                // Kopierte Komponente: das gehaltene Mesh gehört dem Original.
                holder.Mesh = null;
                holder.Owner = go.GetInstanceID();
            }
            bool reuse = verticesOnly && holder.Mesh != null && holder.Source == source
                && holder.Mesh.vertexCount == half;
            if (holder.Mesh == null)
            {
                holder.Mesh = new Mesh { name = source.name + "_Collision" };
            }
            Mesh collision = holder.Mesh;
            holder.Source = source;
            // Cuts Verts, filled by IsDoubleLayer, down to the top half.
            Verts.RemoveRange(half, Verts.Count - half);
            if (reuse)
            {
                collision.SetVertices(Verts);
                collision.RecalculateBounds();
                return collision;
            }
            source.GetTriangles(Tris, 0);
            Front.Clear();
            for (int i = 0; i + 2 < Tris.Count; i += 3)
            {
                // Only triangles entirely in the top half are kept. Underside and wall triangles
                // always use an index of half or more.
                if (Tris[i] < half && Tris[i + 1] < half && Tris[i + 2] < half)
                {
                    Front.Add(Tris[i]);
                    Front.Add(Tris[i + 1]);
                    Front.Add(Tris[i + 2]);
                }
            }
            collision.Clear();
            collision.indexFormat = half > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            collision.SetVertices(Verts);
            collision.SetTriangles(Front, 0, true);
            return collision;
        }

        private static readonly System.Collections.Generic.List<Vector3> Verts = new();

        private static readonly System.Collections.Generic.List<int> Tris = new();

        private static readonly System.Collections.Generic.List<int> Front = new();

        /// <summary>Schicht des Kontakt-Colliders.</summary>
        private static readonly int ContactLayer = LayerMask.NameToLayer("Ignore Raycast");
    }

    /// <summary>Kollisionszustand einer Geländeplatte; räumt das eigene Kollisionsmesh weg.</summary>
    internal sealed class TerrainCollisionMesh : MonoBehaviour
    {
        internal bool Ground;
        internal Mesh Mesh;
        internal Mesh Source;
        internal int Owner;

        private void OnDestroy()
        {
            // Only the owner destroys the mesh, so that copies do not destroy a mesh that is still
            // in use.
            if (Mesh != null && Owner == gameObject.GetInstanceID())
            {
                Destroy(Mesh);
            }
        }
    }
}
