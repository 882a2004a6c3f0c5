/*
 * Builds the biome mode's start and end platforms under a map root, hiding the game's fog walls
 * first, and finds them later through the BiomeTemplatePart role marker. Each platform uses the
 * props of the shared camp platform spec: the embedded one when in an online Photon room,
 * otherwise the loaded one. Without such a spec it uses a rock slab over a fill block. The end
 * platform gets a campfire and a respawn chest when the spec has no camp props. Rebuild replaces
 * an existing template in place, and StartSpawns gives four spawn points around the start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Net;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Build
{
    /// <summary>Marker am Vorlage-Bauteil, damit die Plattformen der Vorlage nach ihrer Rolle gefunden werden.</summary>
    internal sealed class BiomeTemplatePart : MonoBehaviour
    {
        /// <summary>
        /// Holder matches this string exactly. BiomeRunClock looks up "start" and "end".
        /// </summary>
        public string Role; // "start" | "end"
    }

    /// <summary>
    /// Die Vorlage des Biom-Modus: Startplattform und Zielplattform mit Lagerfeuer.
    /// Beim Aufbau werden die Nebelwände des Spiels ausgeschaltet.
    /// </summary>
    internal static class BiomeTemplate
    {
        /// <summary>
        /// Holder, Rebuild and BiomeRunClock find the template by this name.
        /// </summary>
        internal const string RootName = "LorviNex_BiomVorlage";

        /// <summary>Material der Ersatzplattform.</summary>
        private const string Material = "M_Rock";

        /// <summary>Baut die Vorlage unter <paramref name="root"/>; liefert ihr Wurzelobjekt.</summary>
        internal static Transform Build(PeakMap map, Transform root, BuildReport report)
        {
            // Returns null without building anything when the map is not a biome map or there is
            // no root.
            if (map == null || !map.IsBiome || root == null)
            {
                return null;
            }
            // For an unknown size the method returns before hiding fog walls, so they stay
            // visible.
            Vector3? box = BiomeRules.Box(map.Biome.Size);
            if (box == null)
            {
                report.Warn("Biom: Größe '" + map.Biome.Size + "' unbekannt – keine Plattformen.");
                return null;
            }

            var holder = new GameObject(RootName).transform;
            holder.SetParent(root, false);

            // Die Nebelwände des Spiels gehören nicht ins Biom: ausschalten.
            int fog = 0;
            // Every fog wall is hidden and counted; a report line is added only when at least one
            // was found.
            foreach (Transform w in MarkerOverrides.FogWalls())
            {
                MarkerOverrides.SetHidden(w, true);
                fog++;
            }
            if (fog > 0)
            {
                report?.Info($"Biom: {fog} Nebelwände des Spiels ausgeschaltet.");
            }

            // Positions come from the map, or else from defaults derived from the box.
            Vector3 start = BiomeRules.Vec(map.Biome.Start?.Pos, BiomeRules.DefaultStart(box.Value));
            Vector3 end = BiomeRules.Vec(map.Biome.End?.Pos, BiomeRules.DefaultEnd(box.Value));
            Platform(map, holder, report, "start", start, fire: false);
            Platform(map, holder, report, "end", end, fire: true);

            return holder;
        }

        /// <summary>Die Plattform der Vorlage mit der Rolle <paramref name="role"/>, oder null.</summary>
        internal static Transform Holder(string role)
        {
            // Returns null when no active root exists. Otherwise it returns the first part with
            // the role, searching inactive children too.
            GameObject root = GameObject.Find(RootName);
            if (root == null)
            {
                return null;
            }
            foreach (BiomeTemplatePart part in root.GetComponentsInChildren<BiomeTemplatePart>(true))
            {
                if (part.Role == role)
                {
                    return part.transform;
                }
            }
            return null;
        }

        /// <summary>
        /// Baut nur die Vorlage neu auf: unter der Wurzel der alten Vorlage, sonst unter der Karten-Wurzel.
        /// </summary>
        internal static void Rebuild(PeakMap map)
        {
            GameObject old = GameObject.Find(RootName);
            // Reuses the old template's parent; otherwise it falls back to the map root from the
            // MapHandler singleton.
            Transform root = old != null ? old.transform.parent : null;
            if (root == null)
            {
                MapHandler handler = Singleton<MapHandler>.Instance;
                root = handler != null ? MapBuilder.FindRoot(handler) : null;
            }
            if (old != null)
            {
                // DestroyImmediate removes the old root at once, so the name lookups that follow
                // see only the new template.
                UnityEngine.Object.DestroyImmediate(old);
            }
            // With no root, the old template is gone and nothing new is built.
            if (root == null)
            {
                return;
            }
            Transform anchor = Build(map, root, new BuildReport());
            if (anchor != null)
            {
                NetViews.AssignLive(anchor.gameObject);
            }
            // Syncs transforms so queries after this call see the new platforms.
            Physics.SyncTransforms();
        }

        /// <summary>Mehrere Startpunkte, damit die Spieler sich an der Startplattform nicht stapeln.</summary>
        internal static SpawnSpec StartSpawns(PeakMap map)
        {
            Vector3? box = BiomeRules.Box(map.Biome.Size);
            // Fixed dimensions stand in when the size is unknown. The stage offset moves the start
            // to the stage's world position.
            Vector3 b = box ?? new Vector3(350f, 450f, 600f);
            Vector3 start = BiomeRules.Vec(map.Biome.Start?.Pos, BiomeRules.DefaultStart(b)) + StageOffsets.BiomeOffset(map);
            // Places four points 1 m above the start, at x ±4 and z ±3, each with yaw 0. Example:
            // a start of (0, 100, 20) gives (-4, 101, 17), (4, 101, 17), (-4, 101, 23) and (4,
            // 101, 23).
            var spec = new SpawnSpec();
            // Vier Punkte in zwei Reihen um den Start.
            foreach (var (x, z) in new[] { (-4f, -3f), (4f, -3f), (-4f, 3f), (4f, 3f) })
            {
                spec.Points.Add(new SpawnPointSpec
                {
                    Pos = BiomeRules.Arr(start + new Vector3(x, 1f, z)),
                    Yaw = 0f
                });
            }
            return spec;
        }

        /// <summary>
        /// Eine Plattform der Vorlage: die Props der gemeinsamen Lagerplattform (am Start ohne Lagerteile),
        /// sonst ein Stein-Block. Fehlen an der Zielplattform die Lagerteile, kommen Lagerfeuer und Truhe dazu.
        /// </summary>
        private static void Platform(PeakMap map, Transform parent, BuildReport report, string role, Vector3 top, bool fire)
        {
            var holder = new GameObject(role == "start" ? "Startplattform" : "Zielplattform").transform;
            holder.SetParent(parent, false);
            holder.position = top;
            holder.gameObject.AddComponent<BiomeTemplatePart>().Role = role;

            // Chooses the embedded spec when in an online room and loads it otherwise.
            CampPlatformSpec camp = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode
                ? CampPlatform.Embedded()
                : CampPlatform.Load();
            if (camp != null && camp.Props.Count > 0)
            {
                var placed = new List<(GameObject go, PropSpec spec)>();
                foreach (PropSpec p in camp.Props)
                {
                    // Props without three position values are skipped. The start platform drops
                    // camp props, and props whose group has a role are skipped too.
                    if (p?.Pos == null || p.Pos.Length < 3)
                    {
                        continue;
                    }
                    if (!fire && CampPlatform.IsCampProp(p))
                    {
                        continue;
                    }
                    if (CampPlatform.RoleOf(p.Group) != null)
                    {
                        continue;
                    }
                    PropSpec spec = CampPlatform.Clone(p);
                    // Spec positions are offsets from the platform top. Each clone is moved to
                    // that world point and given segment -1.
                    spec.Pos = BiomeRules.Arr(top + new Vector3(p.Pos[0], p.Pos[1], p.Pos[2]));
                    spec.Group = "Biom-Vorlage";
                    spec.Segment = -1;
                    spec.AlsoIn = null;
                    // Ground snapping is turned off for placement. Props that wanted it are
                    // settled afterwards onto the platform pieces just placed.
                    bool snap = spec.SnapToGround;
                    spec.SnapToGround = false;
                    GameObject got = PropPlacer.Place(map, -1, spec, holder, report);
                    if (snap && got != null)
                    {
                        placed.Add((got, spec));
                    }
                }
                SettleOnPlatform(holder, placed);
                if (fire)
                {
                    // When the spec has no camp props, the end platform gets a fire and a chest at
                    // the same offsets as the fallback.
                    if (!camp.Props.Any(CampPlatform.IsCampProp))
                    {
                        Piece(map, holder, report, "Campfire", top, Vector3.zero, Vector3.one, null);
                        Piece(map, holder, report, "RespawnChest", top + new Vector3(8f, 0f, 4f),
                            new Vector3(0f, 200f, 0f), Vector3.one, null);
                    }
                }
                return;
            }
            const float slab = 2f;
            const float fill = 40f; // reicht nach unten, damit unter der Plattform kein Spalt bleibt
            // The 30 by 2 by 24 slab is centred 1 m down, so its top sits at the platform top. The
            // 28 by 40 by 22 fill spans from 2 m to 42 m below.
            Piece(map, holder, report, "prim:cube", top + new Vector3(0f, -slab * 0.5f, 0f), Vector3.zero, new Vector3(30f, slab, 24f), Material);
            Piece(map, holder, report, "prim:cube", top + new Vector3(0f, -slab - fill * 0.5f, 0f), Vector3.zero, new Vector3(28f, fill, 22f), Material);

            if (!fire)
            {
                return;
            }
            Piece(map, holder, report, "Campfire", top, Vector3.zero, Vector3.one, null);
            Piece(map, holder, report, "RespawnChest", top + new Vector3(8f, 0f, 4f), new Vector3(0f, 200f, 0f), Vector3.one, null);
        }

        /// <summary>
        /// Setzt die Props, die auf den Boden sollen, auf die Plattform unter ihnen — von unten nach oben.
        /// </summary>
        private static void SettleOnPlatform(Transform holder, List<(GameObject go, PropSpec spec)> parts)
        {
            if (parts.Count == 0)
            {
                return;
            }
            Physics.SyncTransforms();
            var hits = new RaycastHit[32];
            // Lower props are settled first, so higher ones can land on props already moved.
            foreach ((GameObject go, PropSpec spec) in parts.OrderBy(x => x.spec.Pos[1]))
            {
                if (go == null)
                {
                    continue;
                }
                // The ray starts 1 m above the spec position and reaches 6 m down, so it finds
                // surfaces from 1 m above to 5 m below.
                int n = Physics.RaycastNonAlloc(new Vector3(spec.Pos[0], spec.Pos[1], spec.Pos[2]) + Vector3.up * 1f,
                    Vector3.down, hits, 6f, ForgeMasks.TerrainOverMap, QueryTriggerInteraction.Ignore);
                RaycastHit? grip = null;
                for (int i = 0; i < n; i++)
                {
                    Collider c = hits[i].collider;
                    // Only colliders inside this platform count, and never the prop's own
                    // colliders. The nearest remaining hit wins.
                    if (c == null || !c.transform.IsChildOf(holder) || c.transform.IsChildOf(go.transform))
                    {
                        continue;
                    }
                    if (grip == null || hits[i].distance < grip.Value.distance)
                    {
                        grip = hits[i];
                    }
                }
                // Without a hit, the prop stays at its spec position.
                if (grip == null)
                {
                    continue;
                }
                // Rotation comes from the spec's Euler angles, or identity when they are missing.
                Quaternion rot = spec.Rot != null && spec.Rot.Length >= 3
                    ? Quaternion.Euler(spec.Rot[0], spec.Rot[1], spec.Rot[2])
                    : Quaternion.identity;
                Pose pose = GroundSnap.PoseOf(grip.Value, rot);
                go.transform.SetPositionAndRotation(pose.position, pose.rotation);
                // Syncs after each move so the next ray sees the prop just moved.
                Physics.SyncTransforms();
            }
        }

        /// <summary>
        /// Places one template piece with group "Biom-Vorlage" and segment -1; a null material
        /// becomes an empty string.
        /// </summary>
        private static void Piece(PeakMap map, Transform parent, BuildReport report, string prefab, Vector3 pos, Vector3 rot, Vector3 scale, string material)
        {
            var spec = new PropSpec
            {
                Prefab = prefab,
                Group = "Biom-Vorlage",
                Pos = BiomeRules.Arr(pos),
                Rot = BiomeRules.Arr(rot),
                Scale = BiomeRules.Arr(scale),
                Material = material ?? ""
            };
            PropPlacer.Place(map, -1, spec, parent, report);
        }
    }
}
