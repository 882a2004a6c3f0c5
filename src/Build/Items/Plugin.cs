using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using LorviNex.Net;
using UnityEngine;
using PhotonPlayer = Photon.Realtime.Player;

namespace LorviNex.Build.Items
{
    /// <summary>
    /// Hook blade count shown in the backpack wheel. BackpackWheel.Hover
    /// writes "WEAR <name>" on wear slices; for a custom item the wheel
    /// shows the item's own name.
    /// </summary>
    [PmfPatch("items")]
    [HarmonyPatch(typeof(BackpackWheel), nameof(BackpackWheel.Hover))]
    internal static class ForgePackWheelTextPatch
    {
        private static void Postfix(BackpackWheel __instance, BackpackWheelSlice.SliceData sliceData)
        {
            try
            {
                if (!sliceData.isBackpackWear || sliceData.backpackReference.type == BackpackReference.BackpackType.Equipped
                    || sliceData.backpackReference.view == null) return;
                var item = sliceData.backpackReference.view.GetComponent<Item>();
                // The "(Clone)" suffix is removed so the instance name matches the registered item
                // name.
                if (item == null || !CustomItems.IsCustom(item.gameObject.name.Replace("(Clone)", ""))) return;
                // The "#" placeholder in the localized text takes the item's name.
                __instance.chosenItemText.text = LocalizedText.GetText("WEAR", true)
                    .Replace("#", item.GetItemName());
            }
            catch { }
        }
    }

    /// <summary>
    /// Worn pack name: while a character wears a forge item, the name shown
    /// on their back is that item's name with the owner's name.
    /// </summary>
    [PmfPatch("items")]
    [HarmonyPatch(typeof(BackpackOnBackVisuals), nameof(BackpackOnBackVisuals.GetName))]
    internal static class ForgePackBackNamePatch
    {
        private static void Postfix(BackpackOnBackVisuals __instance, ref string __result)
        {
            try
            {
                var owner = __instance.character;
                var item = ForgeWear.Worn(owner)?.Prefab;
                if (item == null) return;
                __result = LocalizedText.GetText("SOMEONESPACK", true)
                    .Replace("@", item.GetItemName()).Replace("#", owner.characterName);
            }
            catch { }
        }
    }

    /// <summary>
    /// Shared world mechanics for the held abilities: the sight ray on the
    /// terrain mask, the rope shooter's anchor, the chain shooter's vine and
    /// the mushroom platforms.
    /// </summary>
    internal static class ForgeWorld
    {
        private static int TerrainMask
        {
            get { return (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap); }
        }

        /// <summary>Camera ray against the terrain mask, triggers
        /// ignored.</summary>
        internal static bool Aim(float range, out RaycastHit hit)
        {
            hit = default;
            var cam = MainCamera.instance != null ? MainCamera.instance.transform : null;
            return cam != null && Physics.Raycast(cam.position, cam.forward, out hit,
                range, TerrainMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Rotation whose up is the given surface normal and whose
        /// right follows the given vector projected onto that surface
        /// (world right or forward where the projection vanishes).</summary>
        private static Quaternion FromUpAndRight(Vector3 right, Vector3 up)
        {
            up = up.normalized;
            var proj = Vector3.ProjectOnPlane(right, up);
            // The 1e-6 threshold catches a vector that is nearly parallel to the normal. Its
            // projection shrinks to nothing and cannot be normalized, so world right is tried
            // next, then world forward. A normal cannot be parallel to both of them.
            if (proj.sqrMagnitude < 1e-6f)
                proj = Vector3.ProjectOnPlane(Vector3.right, up);
            if (proj.sqrMagnitude < 1e-6f)
                proj = Vector3.ProjectOnPlane(Vector3.forward, up);
            // LookRotation takes forward as Cross(proj, up), so the resulting right axis equals
            // proj and up equals the normal. For example, a floor normal with item.forward
            // pointing north gives a rotation whose right axis points north.
            return Quaternion.LookRotation(Vector3.Cross(proj.normalized, up), up);
        }

        /// <summary>Fires the rope shooter's own anchor projectile at the
        /// aimed surface - simulated and synced by the game from there.
        /// Flight time scales with distance, the rope length with the
        /// ability's length (2..MaxSegments).</summary>
        internal static bool ShootRope(Transform item, Vector3 from, AbilityDef d)
        {
            if (!Aim(d.Range, out var hit)) return false;
            var cam = MainCamera.instance.transform;
            var rot = FromUpAndRight(item.forward, hit.normal);
            // A normal tilted more than 60° from world up (dot below 0.5) marks a wall or
            // overhang. There the anchor is turned half a turn about its own up axis.
            if (Vector3.Dot(hit.normal, Vector3.up) < 0.5f)
                rot *= Quaternion.Euler(0f, 180f, 0f);
            var go = PhotonNetwork.Instantiate(
                d.Anti ? "RopeAnchorForRopeShooterAnti" : "RopeAnchorForRopeShooter",
                from, rot, 0);
            var proj = go != null ? go.GetComponent<RopeAnchorProjectile>() : null;
            if (proj == null) return false;
            // Flight time grows with distance at 0.01 s per metre. For example, a 40 m shot flies
            // for 0.4 s.
            var travel = Vector3.Distance(from, hit.point) * 0.01f;
            // Segment count is Length / 0.75. A Length of 6 gives 8 segments, and 0.9 would give
            // 1.2, raised to the minimum of 2.
            var length = Mathf.Clamp(d.Length / 0.75f, 2f, Rope.MaxSegments);
            // With AllBuffered, late joiners also replay the shot and see the same anchor.
            proj.photonView.RPC("GetShot", RpcTarget.AllBuffered,
                hit.point, travel, length, -cam.forward);
            return true;
        }

        /// <summary>The chain shooter's target test: an aimed terrain point
        /// whose elevation seen from the camera lies within the ability's
        /// limits (AngleUp/AngleDown).</summary>
        internal static bool ChainTarget(AbilityDef d, out RaycastHit hit)
        {
            if (!Aim(d.Range, out hit)) return false;
            var cam = MainCamera.instance.transform;
            // The elevation angle is the arcsine of the ray's vertical component. The clamp keeps
            // a dot that rounds slightly past ±1 from turning Asin into NaN.
            var up = Mathf.Asin(Mathf.Clamp(Vector3.Dot(
                    Vector3.up, (hit.point - cam.position).normalized), -1f, 1f))
                * Mathf.Rad2Deg;
            // Aiming 45° upward gives 45, which passes only if AngleUp is at least 45. Down angles
            // are compared as negatives against AngleDown.
            return up <= d.AngleUp && up >= -d.AngleDown;
        }

        /// <summary>
        /// These are the fallback hang depths (min, max) used when the shooter prefab yields no
        /// vine.
        /// </summary>
        private static Vector2 _vineDown = new Vector2(5f, 30f);
        private static string _vineName;

        /// <summary>Fires the chain shooter's own vine. Up to ten tries, the
        /// hang depth going from the shooter's own range down to none; the
        /// vine is spawned from the first launch point from which
        /// CheckVinePath finds a path to the target.</summary>
        internal static bool ShootChain(AbilityDef d)
        {
            if (!ChainTarget(d, out var hit)) return false;
            var cam = MainCamera.instance.transform;

            // The name is set before the lookup, so a failed lookup still leaves a usable default.
            // The lookup is never retried after that.
            if (_vineName == null)
            {
                _vineName = "ChainShootable";
                try
                {
                    if (ItemCatalog.TryGet("ChainShooter", out var shooterPrefab)
                        && shooterPrefab != null)
                    {
                        var vineAsset = shooterPrefab.GetComponent<VineShooter>()?.vinePrefab;
                        var vine = vineAsset != null ? vineAsset.GetComponent<JungleVine>() : null;
                        if (vine != null)
                        {
                            _vineName = vineAsset.name;
                            _vineDown = new Vector2(vine.minDown, vine.maxDown);
                        }
                    }
                }
                catch (Exception e) { Plugin.Trace("[Forge] Kette: " + e.Message); }
            }

            for (var step = 0; step < 10; step++)
            {
                // t runs 0, 1/9, ..., 1 over the ten tries. The depth range shrinks linearly from
                // (minDown, maxDown) to (0, 0). With the defaults, try 0 picks 5..30, try 5 picks
                // about 2.2..13.3, and the last try hangs flat.
                var t = step / 9f;
                // The sign is flipped, so the depth is passed as a negative offset.
                var down = -UnityEngine.Random.Range(
                    Mathf.Lerp(_vineDown.x, 0f, t), Mathf.Lerp(_vineDown.y, 0f, t));
                // Without ground within 4 m below a point one metre ahead of the camera, the vine
                // starts 0.2 m below the camera. With ground there, it starts 1.5 m above that
                // ground.
                var launch = cam.position - Vector3.up * 0.2f;
                if (Physics.Raycast(cam.position + cam.forward, Vector3.down,
                        out var upHit, 4f, TerrainMask, QueryTriggerInteraction.Ignore))
                    launch = upHit.point + Vector3.up * 1.5f;
                if (!JungleVine.CheckVinePath(launch, hit.point, down,
                        out var mid, 0f))
                    continue;

                // A failed spawn returns false immediately and does not move on to the next try.
                var go = PhotonNetwork.Instantiate(_vineName, launch, Quaternion.identity, 0);
                var vine = go != null ? go.GetComponent<JungleVine>() : null;
                if (vine == null) return false;
                // Built the same way on every client, late joiners included.
                vine.photonView.RPC("ForceBuildVine_RPC", RpcTarget.AllBuffered,
                    launch, hit.point, down, mid);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any spawn key other than "shelf" or "bounce", including unknown ones, maps to the cloud
        /// prefab.
        /// </summary>
        internal static string PlatformPrefab(string spawn)
        {
            if (spawn == "shelf") return "0_Items/ShelfShroomSpawn";
            if (spawn == "bounce") return "0_Items/BounceShroomSpawn";
            return "0_Items/CloudFungusPlaced";
        }

        /// <summary>Instantiates a spawn with decay, growth and sync running
        /// in the game. Clouds get a random yaw; shelves face out of the
        /// wall, anything else stands on the surface.</summary>
        internal static bool SpawnPlatform(string spawn, Vector3 pos, Vector3 normal)
        {
            Quaternion rot;
            // The integer overload of Random.Range excludes its maximum, so yaw is a whole degree
            // from 0 to 359.
            if (spawn == "cloud")
                rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);
            else if (spawn == "shelf")
            {
                var outward = Vector3.ProjectOnPlane(normal, Vector3.up);
                // Only the horizontal part of the normal counts. On a floor or ceiling it drops
                // below 0.1 in length, and the shelf gets a random yaw instead.
                rot = outward.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(outward.normalized, Vector3.up)
                    : Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);
            }
            else
            {
                // The forward axis is world forward laid onto the surface. On a surface facing
                // along world forward, world right is used instead.
                var back = Vector3.ProjectOnPlane(Vector3.forward, normal);
                if (back.sqrMagnitude < 0.0001f)
                    back = Vector3.ProjectOnPlane(Vector3.right, normal);
                rot = Quaternion.LookRotation(back.normalized, normal);
            }
            try
            {
                return PhotonNetwork.Instantiate(
                    PlatformPrefab(spawn), pos, rot, 0) != null;
            }
            catch (Exception e)
            {
                // A failed network spawn is logged and reported as false. It is not rethrown.
                Plugin.Log.LogWarning("[Forge] Plattform: " + e.Message);
                return false;
            }
        }

        /// <summary>Places the ability's platform: on a jump below the feet,
        /// otherwise on the aimed surface; a cloud without a hit floats at
        /// full range along the view. Returns whether one was spawned.</summary>
        internal static bool PlacePlatform(Character ch, AbilityDef d)
        {
            // Platforms align to the local gravity up, not to world up.
            var up = ForgeUp.GravityAt(ch.Center);
            if (d.On == "jump")
            {
                // Below the lowest of a point one meter under the center and
                // both feet.
                var feet = ch.Center - up * 1f;
                foreach (var type in new[] { BodypartType.Foot_L, BodypartType.Foot_R })
                {
                    var foot = ch.GetBodypart(type);
                    if (foot != null && Vector3.Dot(foot.transform.position - feet, up) < 0f)
                        feet = foot.transform.position;
                }
                // A cloud sits 0.7 m below the lowest foot, other platforms 0.2 m below it, always
                // aligned to gravity up.
                return SpawnPlatform(d.Spawn, feet - up * (d.Spawn == "cloud" ? 0.7f : 0.2f), up);
            }
            if (Aim(d.Range, out var hit))
            {
                if (d.Spawn == "cloud")
                    return SpawnPlatform(d.Spawn, hit.point + hit.normal * 0.6f, up);
                return SpawnPlatform(d.Spawn, hit.point, hit.normal);
            }
            if (d.Spawn != "cloud") return false;
            // No surface in sight: at full range along the view.
            var cam = MainCamera.instance.transform;
            return SpawnPlatform(d.Spawn, cam.position + cam.forward * d.Range, up);
        }
    }

    /// <summary>
    /// The held grappling hook. The barb flies from the item's nozzle to the
    /// aimed point or character; a caught character is reeled in to the
    /// holder, otherwise the holder is pulled to the point.
    /// </summary>
    internal sealed class ForgeGrapple : MonoBehaviour
    {
        /// <summary>
        /// This is a shared buffer, so at most 24 hits are seen per ray and any beyond that are
        /// dropped.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[24];
        private const string HitSound = "game:SFXI RescueHook Hit 1";
        private static ForgeGrapple _inst;
        private static Material _ropeMat;
        private readonly List<Pull> _list = new List<Pull>();

        /// <summary>Camera ray for one hook press: nearest hit first, the
        /// firer's own body and held item skipped. Hits closer than 3 m are
        /// refused.</summary>
        internal static bool Aim(Character ch, AbilityDef d, out Vector3 point, out Character target)
        {
            point = default;
            target = null;
            var cam = MainCamera.instance != null ? MainCamera.instance.transform : null;
            if (cam == null) return false;
            var hits = Physics.RaycastNonAlloc(cam.position, cam.forward, Hits,
                d.Range, (int)HelperFunctions.GetMask(HelperFunctions.LayerType.All_Objects),
                QueryTriggerInteraction.Ignore);
            RaycastHit hit = default;
            var found = false;
            // RaycastNonAlloc returns hits in no set order, so the nearest acceptable one is
            // picked by hand.
            for (var i = 0; i < hits; i++)
            {
                var h = Hits[i];
                if (h.collider == null) continue;
                if (CharacterRagdoll.TryGetCharacterFromCollider(h.collider, out var hc) && hc == ch)
                    continue; // the firer's own body stays no goal
                var item = h.rigidbody != null ? h.rigidbody.GetComponent<Item>() : null;
                if (item != null && item.holderCharacter == ch)
                    continue; // the own held item stays no goal
                if (found && h.distance >= hit.distance) continue;
                hit = h;
                found = true;
            }
            // If the nearest acceptable hit is under 3 m away, the press fails, even when farther
            // hits exist.
            if (!found || hit.distance < 3f) return false;
            // A hit character becomes the target, if the ability allows
            // characters and it is alive.
            if (CharacterRagdoll.TryGetCharacterFromCollider(hit.collider, out var c) && c != null)
            {
                // A character hit that is forbidden or dead fails the whole aim. It does not fall
                // back to a point on that character.
                if (!d.Players || c.data == null || c.data.dead)
                    return false;
                target = c;
                point = c.Center;
                return true;
            }
            point = hit.point;
            return true;
        }

        /// <summary>Starts one hook: the barb travels for a fraction of a
        /// second, then the pull runs in FixedUpdate.</summary>
        internal static void Begin(Item item, Vector3 nozzle, AbilityDef d, Vector3 point, Character target)
        {
            var ch = item != null ? item.holderCharacter : null;
            if (ch == null || d == null) return;
            if (_inst == null)
            {
                // The runner is hidden and kept across scene loads. It is created once, on the
                // first hook.
                var go = new GameObject("LorviNex_Grapple") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(go);
                _inst = go.AddComponent<ForgeGrapple>();
            }
            // One hook per character.
            for (var i = _inst._list.Count - 1; i >= 0; i--)
                if (_inst._list[i].Holder == ch) _inst.Finish(i);
            var pos = item.transform.TransformPoint(nozzle);
            var p = new Pull
            {
                Holder = ch,
                Target = target,
                Item = item,
                Nozzle = nozzle,
                Point = point,
                D = d,
                Start = Time.time,
                Travel = Mathf.Clamp(
                    Vector3.Distance(pos,
                        target != null ? target.Center : point) / 90f, 0.05f, 0.4f),
                Line = MakeLine()
            };
            _inst._list.Add(p);
        }

        /// <summary>True while either party of an active hook - holder or
        /// target - is this character.</summary>
        internal static bool Pulling(Character c)
        {
            if (_inst == null || c == null) return false;
            foreach (var p in _inst._list)
                if (p.Holder == c || p.Target == c) return true;
            return false;
        }

        private static LineRenderer MakeLine()
        {
            var go = new GameObject("ForgeGrappleLine");
            DontDestroyOnLoad(go);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.widthMultiplier = 0.035f;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // One shared rope-coloured material for all lines.
            if (_ropeMat == null) _ropeMat = ForgeVfx.Solid(new Color(0.32f, 0.25f, 0.17f));
            lr.sharedMaterial = _ropeMat;
            lr.enabled = false; // shown from the first LateUpdate
            return lr;
        }

        private void FixedUpdate()
        {
            // This runs in reverse because Finish removes the current entry.
            for (var i = _list.Count - 1; i >= 0; i--)
            {
                var p = _list[i];
                // A caught character is pulled to the holder, otherwise the
                // holder to the point; a gone or dead mover ends the hook.
                var moving = p.Target != null ? p.Target : p.Holder;
                if (p.Holder == null || moving == null || moving.data == null || moving.data.dead
                    || moving.refs?.ragdoll?.partList == null)
                {
                    Finish(i);
                    continue;
                }
                var age = Time.time - p.Start;
                // Until the barb arrives, nothing is moved and the hook cannot time out.
                if (age < p.Travel) continue; // barb still in the air

                // First pull: hit sound, and a local climber lets go.
                if (!p.Pulling)
                {
                    p.Pulling = true;
                    ItemSounds.Play(HitSound, "", p.Target != null ? p.Target.Center : p.Point, 0.8f);
                    if (moving.IsLocal && moving.data.isClimbingAnything)
                    {
                        try { moving.refs.climbing.StopAnyClimbing(); }
                        catch { }
                    }
                }
                var delta = (p.Target != null ? p.Holder.Center : p.Point) - moving.Center;
                var dist = delta.magnitude;
                // The hook ends within 1.5 m of the holder for a caught character, or within 2 m
                // of the point. It also ends once HookTime has passed after arrival.
                if (dist < (p.Target != null ? 1.5f : 2f) || age > p.Travel + p.D.HookTime)
                {
                    Finish(i);
                    continue;
                }
                // Keep the mover falling during the pull, and its grounded
                // timer short.
                if (moving.data.fallSeconds < 0.3f) moving.data.fallSeconds = 0.3f;
                if (moving.IsLocal) moving.ClampSinceGrounded(1f);
                // Pull vector: straight at the goal, lifted along the gravity
                // up when the ability asks (pull-ups), eased within the last
                // few meters.
                var dir = delta / dist;
                if (p.D.Lift > 0.001f) dir = (dir + ForgeUp.GravityAt(moving.Center) * p.D.Lift).normalized;
                // The speed factor is dist/5 + 0.3, capped at 1. It is full from 3.5 m out and
                // falls to 0.7 at 2 m and 0.5 at 1 m.
                var goal = dir * (p.D.Force * Mathf.Clamp01(dist / 5f + 0.3f));
                // The velocity change per physics tick is capped. For example, Force 20 at a 0.02
                // s step moves each body part's velocity at most 1.6 m/s toward the goal.
                var step = p.D.Force * 4f * Time.fixedDeltaTime;
                foreach (var bp in moving.refs.ragdoll.partList)
                {
                    var rb = bp != null ? bp.Rig : null;
                    // Kinematic parts are skipped because setting their velocity would have no
                    // effect.
                    if (rb == null || rb.isKinematic) continue;
                    rb.linearVelocity = Vector3.MoveTowards(rb.linearVelocity, goal, step);
                }
            }
        }

        private void LateUpdate()
        {
            foreach (var p in _list)
            {
                if (p.Line == null) continue;
                var end = p.Target != null ? p.Target.Center : p.Point;
                var start = p.Item != null
                    ? p.Item.transform.TransformPoint(p.Nozzle)   // from the nozzle
                    : p.Holder != null ? p.Holder.Center : end;
                // The drawn rope grows from the nozzle to the goal over the barb's flight time,
                // then stays full length.
                var t = p.Travel > 0f ? Mathf.Clamp01((Time.time - p.Start) / p.Travel) : 1f;
                p.Line.SetPosition(0, start);
                p.Line.SetPosition(1, Vector3.Lerp(start, end, t));
                if (!p.Line.enabled) p.Line.enabled = true;
            }
        }

        private void Finish(int i)
        {
            var p = _list[i];
            _list.RemoveAt(i);
            // The line is destroyed on every finish. Damping below applies only once pulling has
            // begun.
            if (p.Line != null) Destroy(p.Line.gameObject);
            var moving = p.Target != null ? p.Target : p.Holder;
            if (!p.Pulling || moving == null || moving.data == null || moving.refs?.ragdoll?.partList == null) return;
            // Soft landing: keep little of the reel velocity.
            foreach (var bp in moving.refs.ragdoll.partList)
            {
                var rb = bp != null ? bp.Rig : null;
                if (rb != null && !rb.isKinematic) rb.linearVelocity *= 0.35f;
            }
            // A conscious mover gets its fall clock zeroed.
            if (moving.data.fullyConscious)
                moving.data.fallSeconds = 0f;
            // A local mover is then guarded for three seconds.
            if (moving.IsLocal) FallGuard.Protect(moving, 3f);
        }

        private sealed class Pull
        {
            internal Character Holder;
            internal Character Target;
            internal Item Item;
            internal Vector3 Nozzle;
            internal Vector3 Point;
            internal AbilityDef D;
            internal float Start;
            internal float Travel;
            internal bool Pulling;
            internal LineRenderer Line;
        }
    }

    /// <summary>
    /// Game prefabs as models: the "game:" key prefix, catalogue lookup and
    /// view-only clones.
    /// </summary>
    internal static class GameModels
    {
        internal const string Prefix = "game:";
        /// <summary>
        /// This uses an ordinal comparison, so the prefix must match exactly, including case.
        /// </summary>
        internal static bool Is(string model) { return model != null && model.StartsWith(Prefix, StringComparison.Ordinal); }
        /// <summary>
        /// A model without the prefix is returned unchanged as the prefab name.
        /// </summary>
        internal static string Prefab(string model) { return Is(model) ? model.Substring(Prefix.Length) : model; }
        internal static string Key(string prefab) { return Prefix + prefab; }

        internal static bool Exists(string prefab)
        {
            return !string.IsNullOrEmpty(prefab) && ItemCatalog.TryGet(prefab, out var g) && g != null;
        }

        /// <summary>Clones a registered prefab (holdable or equipment) as a pure
        /// view: parented to the bone, transform-only - no colliders, rigidbodies,
        /// or animators, so nothing pushes the hand or runs logic. Renderers and
        /// plain transforms are all that's kept, hand bones stripped.</summary>
        internal static GameObject Clone(string prefab, Transform parent)
        {
            if (!ItemCatalog.TryGet(prefab, out var source) || source == null) return null;
            var clone = UnityEngine.Object.Instantiate(source, parent, false);
            clone.name = "Game_" + prefab;
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            clone.transform.localScale = Vector3.one;
            // The prefab's own hand bones go.
            foreach (var t in clone.GetComponentsInChildren<Transform>(true).Where(
                t => t != null && (t.name == "Hand_R" || t.name == "Hand_L")).ToList())
                if (t != null) UnityEngine.Object.DestroyImmediate(t.gameObject);
            // Renderers of the lower LOD levels; only LOD 0 is shown.
            var keepRenderers = new HashSet<Renderer>();
            foreach (var lodGroup in clone.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = lodGroup.GetLODs();
                // LOD level 0 is skipped, so the set collects only the renderers to drop.
                for (var l = 1; l < lods.Length; l++)
                    foreach (var r in lods[l].renderers)
                        if (r != null) keepRenderers.Add(r);
            }
            // Three reversed passes, so behaviours that others require go
            // once their dependents are gone.
            for (var pass = 0; pass < 3; pass++)
                foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true).Reverse())
                    if (mb != null) UnityEngine.Object.DestroyImmediate(mb);
            // Nothing that moves, collides, sounds or animates stays.
            foreach (var joint in clone.GetComponentsInChildren<Joint>(true))
                UnityEngine.Object.DestroyImmediate(joint);
            foreach (var collider in clone.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            foreach (var rb in clone.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(rb);
            foreach (var fx in clone.GetComponentsInChildren<ParticleSystem>(true))
                UnityEngine.Object.DestroyImmediate(fx);
            foreach (var src in clone.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.DestroyImmediate(src);
            foreach (var light in clone.GetComponentsInChildren<Light>(true))
                UnityEngine.Object.DestroyImmediate(light);
            foreach (var animator in clone.GetComponentsInChildren<Animator>(true))
                UnityEngine.Object.DestroyImmediate(animator);
            foreach (var lod in clone.GetComponentsInChildren<LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(lod);
            // Only enabled mesh renderers of LOD 0 stay, and only where they
            // are active in the prefab or belong to a deactivated open/closed
            // state part.
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true).ToList())
            {
                if (r == null) continue;
                // A renderer stays only if it is enabled, is not in a lower LOD, is a mesh or
                // skinned mesh renderer, and is either active in the prefab or under a hidden
                // open/closed part.
                var keep = r.enabled && !keepRenderers.Contains(r)
                    && (ActiveInPrefab(r.transform, clone.transform) || InStatePart(r.transform, clone.transform))
                    && (r is MeshRenderer || r is SkinnedMeshRenderer);
                if (keep) continue;
                var mf = r.GetComponent<MeshFilter>();
                UnityEngine.Object.DestroyImmediate(r);
                // The mesh filter goes with its renderer, leaving the transform bare.
                if (mf != null) UnityEngine.Object.DestroyImmediate(mf);
            }
            return clone;
        }

        /// <summary>True when a deactivated transform between the part and
        /// the root names an open or closed state.</summary>
        private static bool InStatePart(Transform t, Transform root)
        {
            // The walk stops before reaching the root, so the root's own name never counts.
            for (var c = t; c != null && c != root; c = c.parent)
                if (!c.gameObject.activeSelf && OpenState(c.name) != 0) return true;
            return false;
        }

        /// <summary>State a part's name announces: "ClosedLid",
        /// "LidGeschlossen", "Lid_zu" are closed, "open"/"offen" open.
        /// -1 closed, 1 open, 0 neither.</summary>
        internal static int OpenState(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            var n = name.ToLowerInvariant();
            // Closed is tested first, so a name containing both words counts as closed. The "zu"
            // forms match only as a suffix, so words that merely contain "zu" are not caught.
            if (n.Contains("closed") || n.Contains("geschlossen") || n.EndsWith("_zu")
                || n.EndsWith(" zu") || n.EndsWith("-zu")) return -1;
            if (n.Contains("open") || n.Contains("offen")) return 1;
            return 0;
        }

        private static bool ActiveInPrefab(Transform t, Transform root)
        {
            for (var c = t; c != null; c = c.parent)
            {
                // The root's own active flag is ignored. Only deactivated objects between the part
                // and the root hide it.
                if (!c.gameObject.activeSelf && c != root) return false;
                if (c == root) break;
            }
            return true;
        }

        /// <summary>Sample vertices (local space) of a mesh, strided down to
        /// roughly maxPoints. Meshes without read access fall back to the
        /// eight corners of the mesh bounds.</summary>
        internal static IEnumerable<Vector3> Points(Mesh mesh, int maxPoints = 20000)
        {
            if (mesh == null) yield break;
            if (mesh.isReadable)
            {
                var vs = mesh.vertices;
                // The stride is a whole number. For example, 50000 vertices with maxPoints 20000
                // give a stride of 2 and yield 25000 points, so the cap is approximate.
                var stride = Mathf.Max(1, vs.Length / Mathf.Max(1, maxPoints));
                for (var i = 0; i < vs.Length; i += stride) yield return vs[i];
                yield break;
            }
            var b = mesh.bounds;
            // Bits 0, 1 and 2 of i pick min or max for x, y and z, giving each of the eight
            // corners exactly once.
            for (var i = 0; i < 8; i++)
                yield return new Vector3(
                    (i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y,
                    (i & 4) == 0 ? b.min.z : b.max.z);
        }
    }
}
