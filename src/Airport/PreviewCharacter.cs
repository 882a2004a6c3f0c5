/*
 * Builds and poses a hidden, behaviour-free copy of the local character's Scout meshes, used to
 * preview how an item is held or to show a plain idle figure. Ensure builds the copy lazily
 * through Build and rebuilds it when renderers are lost or the source character changes; once a
 * build fails it never tries again for this instance. ShowStanding and ShowHolding each call
 * Ensure, restore every copied bone to the rest pose recorded at build time, place the container,
 * and for holding bend the arms with the two-bone solver before activating. Hide deactivates the
 * copy and destroys it after more than 60 seconds unshown.
 */
using System;
using System.Collections.Generic;
using LorviNex.Build.Items;
using UnityEngine;

namespace LorviNex.Airport
{
    // A preview figure that shows how an item is held, or stands idle next to a point.
    //
    // It is built from the player's own Scout body (or the Character prefab's Scout when there
    // is no live character): only mesh renderers, in the same relative poses. Skinned meshes
    // are rebuilt around copies of the body's own bones, so their bind poses stay exactly as
    // the game had them. Face and hair can be hidden while holding. The copy has no behaviour:
    // it is moved and posed only by this preview script, and while it is not wanted it is
    // hidden or destroyed entirely.
    internal sealed class PreviewCharacter
    {
        /// <summary>
        /// Every object created here, the container and each copied bone, is put on this layer.
        /// </summary>
        private const int Layer = 31;

        // Used only when there is no live Scout: the parts of the Character prefab's "Scout"
        // that are copied.
        private static readonly string[] PrefabParts = new string[]
        {
            "MainMesh", "HeadMesh", "Shorts", "Sash", "Eye Card L", "Eye Card R", "Mouth Card",
        };

        // figure height in metres
        internal float Height { get; private set; } = 1.7f;

        /// <summary>
        /// Root of the copy; its position is the figure's feet. Null means not built or destroyed.
        /// </summary>
        private GameObject _container;
        /// <summary>
        /// Local pose of every copied transform, captured at the end of Build and restored by
        /// ResetPose before each show.
        /// </summary>
        private readonly List<(Transform bone, Vector3 pos, Quaternion rot, Vector3 scale)> _rest = new();
        private readonly List<Renderer> _renderers = new();
        /// <summary>
        /// Subset of _renderers under the head bone, switched on or off by Activate.
        /// </summary>
        private readonly List<Renderer> _headRenderers = new();
        private Transform _head;
        private Transform _armR, _elbowR, _handR;
        private Transform _armL, _elbowL, _handL;
        private Vector3 _headLocal;       // skeleton head position in container space
        /// <summary>
        /// Set when a build returns false or throws. Destroy does not clear it, so Ensure gives up
        /// for good afterwards.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// True while the copy comes from the prefab; Ensure rebuilds as soon as a live local
        /// character exists.
        /// </summary>
        private bool _fromPrefab;
        private float _lastShown;
        /// <summary>
        /// Instance ID of the copied character, or 0 for the prefab copy.
        /// </summary>
        private int _sourceId;
        private string _status = "nicht gebaut";

        /// <summary>
        /// Zero when nothing is built.
        /// </summary>
        internal Vector3 Feet => _container != null ? _container.transform.position : Vector3.zero;

        internal string Status => _status;

        // ---- build ------------------------------------------------------------------------

        private bool Ensure()
        {
            // An existing copy is kept only if all its renderers still exist with a material and
            // its source still matches the current local character.
            if (_container != null)
            {
                var lc = Character.localCharacter;
                // rebuild when renderers were lost or the source changed (the prefab copy is
                // replaced by the real Scout, or a different local character appeared).
                var broken = false;
                foreach (var r in _renderers)
                    if (r == null || r.sharedMaterial == null)
                    {
                        broken = true;
                        break;
                    }
                if (!broken && _fromPrefab && lc != null) broken = true;
                if (!broken && lc != null && lc.GetInstanceID() != _sourceId && !_fromPrefab) broken = true;
                if (!broken) return true;
                Destroy();
            }
            // After one failure no retry is made, so callers get false at once.
            if (_failed) return false;
            try
            {
                if (Build()) return true;
            }
            catch (Exception ex)
            {
                _status = "Fehler: " + ex.Message;
                Plugin.Log.LogWarning("[Forge] Vorschau-Pfadfinder: " + ex.Message + " – zeige das einfache Männchen.");
            }
            // Both a false Build and an exception end here; Destroy removes any half-built
            // container before the failure flag is set.
            Destroy();
            _failed = true;
            return false;
        }

        private bool Build()
        {
            Transform srcRoot = null;
            var lc = Character.localCharacter;
            _fromPrefab = false;
            if (lc != null)
            {
                // Source is the character's "Scout" child, or else the transform of its
                // customization component.
                srcRoot = lc.transform.Find("Scout");
                if (srcRoot == null)
                {
                    var cc = lc.refs?.customization;
                    if (cc != null) srcRoot = cc.transform;
                }
                _sourceId = lc.GetInstanceID();
            }
            if (srcRoot == null)
            {
                // no character yet: fall back to the Character prefab's Scout
                var proto = Resources.Load<GameObject>("Character");
                if (proto != null) srcRoot = proto.transform.Find("Scout");
                _fromPrefab = true;
                _sourceId = 0;
            }
            if (srcRoot == null)
            {
                _status = "kein Pfadfinder gefunden";
                Plugin.Log.LogWarning("[Forge] Vorschau-Pfadfinder: kein Charakter und keine Vorlage – zeige das einfache Männchen.");
                return false;
            }
            var src = srcRoot;

            var renderers = new List<Renderer>();
            // Keeps only mesh or skinned-mesh renderers that have a mesh, are not named like or
            // used only as shadows, and are either listed prefab parts or, for a live character,
            // enabled and active.
            foreach (var r in src.GetComponentsInChildren<Renderer>(true))
            {
                if (r is not (SkinnedMeshRenderer or MeshRenderer)) continue;
                if (r.name.IndexOf("Shadow", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) continue;
                if (_fromPrefab)
                {
                    if (Array.IndexOf(PrefabParts, r.name) < 0) continue;
                }
                else if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (r is SkinnedMeshRenderer smr0 && smr0.sharedMesh == null) continue;
                if (r is MeshRenderer && r.GetComponent<MeshFilter>()?.sharedMesh == null) continue;
                renderers.Add(r);
            }
            if (renderers.Count == 0)
            {
                _status = "keine sichtbaren Teile";
                Plugin.Log.LogWarning("[Forge] Vorschau-Pfadfinder: keine sichtbaren Teile – zeige das einfache Männchen.");
                return false;
            }

            // mark every used bone plus all its ancestors (up to the root), then copy that branch
            var need = new HashSet<Transform>();
            // Walks up from a transform adding each one to need; it stops at src, at null, or at
            // the first transform already marked, whose ancestors were marked then.
            void Mark(Transform t)
            {
                while (t != null && need.Add(t) && t != src) t = t.parent;
            }
            foreach (var r in renderers)
            {
                Mark(r.transform);
                if (r is SkinnedMeshRenderer smr)
                {
                    Mark(smr.rootBone);
                    foreach (var b in smr.bones) Mark(b);
                }
            }
            need.Add(src);

            // HideAndDontSave and DontDestroyOnLoad keep the copy out of the hierarchy and alive
            // across scene loads; it stays inactive until Activate.
            _container = new GameObject("LorviNex_PreviewScout") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
            _container.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_container);

            var map = new Dictionary<Transform, Transform>();
            // Recreates only the marked branch below src with the same local transforms, recording
            // original-to-copy pairs in map for bone remapping.
            Transform Copy(Transform t, Transform parent)
            {
                var go = new GameObject(t.name) { layer = Layer, hideFlags = HideFlags.HideAndDontSave };
                var nt = go.transform;
                nt.SetParent(parent, false);
                nt.localPosition = t.localPosition;
                nt.localRotation = t.localRotation;
                nt.localScale = t.localScale;
                map[t] = nt;
                for (var i = 0; i < t.childCount; i++)
                {
                    var ch = t.GetChild(i);
                    if (need.Contains(ch)) Copy(ch, nt);
                }
                return nt;
            }
            // The clone's own local transform copied here is overwritten once the container frame
            // is known.
            var clone = Copy(src, _container.transform);

            // container space: origin under the pelvis at the lowest foot bone, facing the way
            // the hips (or, if close enough, the look direction) point.
            var hip = FindDeep(src, "Hip");
            var legL = FindDeep(src, "Hip_L");
            var legR = FindDeep(src, "Hip_R");
            var right = legL != null && legR != null ? legR.position - legL.position : src.right;
            right.y = 0f;
            if (right.sqrMagnitude < 1e-6f) right = Vector3.right;
            var facing = Vector3.Cross(right.normalized, Vector3.up);
            if (!_fromPrefab && lc != null)
            {
                var look = lc.data.lookDirection;
                look.y = 0f;
                if (look.sqrMagnitude > 0.0001f && Vector3.Dot(look.normalized, facing) > 0.3f)
                    facing = look.normalized;
            }

            // Lowest foot, heel or toe bone among the copied ones; with none found, 0.9 m below
            // the pelvis. The frame origin sits 4 cm below that, under the pelvis.
            var lowest = float.MaxValue;
            foreach (var t in map.Keys)
                if (t.name.StartsWith("Foot", StringComparison.Ordinal) || t.name.Contains("Heel") || t.name.Contains("Toe"))
                    lowest = Mathf.Min(lowest, t.position.y);
            var pelvis = hip != null ? hip.position : src.position;
            if (lowest == float.MaxValue) lowest = pelvis.y - 0.9f;
            var canvasFrame = Matrix4x4.TRS(new Vector3(pelvis.x, lowest - 0.04f, pelvis.z),
                Quaternion.LookRotation(facing, Vector3.up), Vector3.one);
            // Expresses src's world transform in that frame: column 3 gives the position, columns
            // 2 and 1 forward and up, so the feet land at the container origin. lossyScale works
            // because the container has unit scale.
            var poseInvert = canvasFrame.inverse * src.localToWorldMatrix;
            clone.localPosition = poseInvert.GetColumn(3);
            clone.localRotation = Quaternion.LookRotation(poseInvert.GetColumn(2), poseInvert.GetColumn(1));
            clone.localScale = src.lossyScale;

            // copy the game's renderers onto the cloned transforms
            foreach (var r in renderers)
            {
                var dst = map[r.transform].gameObject;
                Renderer nr;
                if (r is SkinnedMeshRenderer smr)
                {
                    // The mesh is shared and bones are remapped through map; bones outside the
                    // copy become null. updateWhenOffscreen keeps bounds following posed bones,
                    // and blend shape weights are copied so the face matches.
                    var s = dst.AddComponent<SkinnedMeshRenderer>();
                    s.sharedMesh = smr.sharedMesh;
                    var bones = smr.bones;
                    var mapped = new Transform[bones.Length];
                    for (var i = 0; i < bones.Length; i++)
                        mapped[i] = bones[i] != null && map.TryGetValue(bones[i], out var m) ? m : null;
                    s.bones = mapped;
                    s.rootBone = smr.rootBone != null && map.TryGetValue(smr.rootBone, out var rb) ? rb : null;
                    s.updateWhenOffscreen = true;
                    s.quality = smr.quality;
                    for (var bs = 0; bs < smr.sharedMesh.blendShapeCount; bs++)
                        s.SetBlendShapeWeight(bs, smr.GetBlendShapeWeight(bs));
                    nr = s;
                }
                else
                {
                    dst.AddComponent<MeshFilter>().sharedMesh = r.GetComponent<MeshFilter>().sharedMesh;
                    nr = dst.AddComponent<MeshRenderer>();
                }
                // Materials are shared, not instanced. Shadows and probes are off, and any
                // property block is copied so per-renderer values carry over.
                nr.sharedMaterials = r.sharedMaterials;
                nr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                nr.receiveShadows = false;
                nr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                nr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                if (r.HasPropertyBlock())
                {
                    var pb = new MaterialPropertyBlock();
                    r.GetPropertyBlock(pb);
                    nr.SetPropertyBlock(pb);
                }
                _renderers.Add(nr);
            }

            _head = FindDeep(clone, "Head");
            _armR = FindDeep(clone, "Arm_R");
            _elbowR = FindDeep(clone, "Elbow_R");
            _handR = FindDeep(clone, "Hand_R");
            _armL = FindDeep(clone, "Arm_L");
            _elbowL = FindDeep(clone, "Elbow_L");
            _handL = FindDeep(clone, "Hand_L");
            // Only head and right-arm bones are required; ShowHolding skips the left arm when its
            // bones are missing. False here makes Ensure destroy the copy and mark it failed.
            if (_head == null || _handR == null || _elbowR == null || _armR == null)
            {
                _status = "Knochen fehlen";
                Plugin.Log.LogWarning("[Forge] Vorschau-Pfadfinder: Kopf-/Arm-Knochen nicht gefunden – zeige das einfache Männchen.");
                return false;
            }
            // A renderer counts as head when its transform, or a skinned renderer's root bone,
            // lies under the head bone.
            foreach (var r in _renderers)
            {
                if (!r.transform.IsChildOf(_head) &&
                    !(r is SkinnedMeshRenderer rm && rm.rootBone != null && rm.rootBone.IsChildOf(_head))) continue;
                _headRenderers.Add(r); // face + hair: can be hidden while holding
            }

            // Recorded after the clone is placed in the container frame, so ResetPose also
            // restores that placement.
            foreach (var t in clone.GetComponentsInChildren<Transform>(true))
                _rest.Add((t, t.localPosition, t.localRotation, t.localScale));

            _headLocal = _container.transform.InverseTransformPoint(_head.position);
            // Head bone height plus 0.28, clamped to 1.2–2.4; a head bone at 1.50 gives 1.78.
            Height = Mathf.Clamp(_headLocal.y + 0.28f, 1.2f, 2.4f); // skeleton-to-crown estimate
            _status = (_fromPrefab ? "Vorlage" : "eigener Pfadfinder") +
                $", {_renderers.Count} Teile, {Height:0.00} m";
            Plugin.Log.LogInfo($"[Forge] Vorschau-Pfadfinder gebaut ({_status}, Kopf {_headLocal.y:0.00} m).");
            return true;
        }

        /// <summary>
        /// Depth-first search in child order that checks t itself first and returns the first
        /// match.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (var i = 0; i < t.childCount; i++)
            {
                var f = FindDeep(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        // ---- posing -----------------------------------------------------------------------
        // Each time the figure is shown the rig is reset to its rest pose before it is posed,
        // so nothing accumulates.

        private void ResetPose()
        {
            foreach (var (bone, pos, rot, scale) in _rest)
            {
                bone.localPosition = pos;
                bone.localRotation = rot;
                bone.localScale = scale;
            }
        }

        /// <summary>
        /// Head visibility is set on every show, because a holding preview may hide it and the next
        /// standing one shows it again.
        /// </summary>
        private void Activate(bool headVisible)
        {
            foreach (var r in _headRenderers) r.enabled = headVisible;
            if (!_container.activeSelf) _container.SetActive(true);
            _lastShown = Time.unscaledTime;
        }

        // The plain idle figure (nothing held): the Scout's own rest pose, standing next to
        // `feet`, turned to face `facing`.
        internal bool ShowStanding(Vector3 feet, Quaternion facing)
        {
            // The container origin is the feet, so placing it at feet stands the figure there.
            if (!Ensure()) return false;
            ResetPose();
            _container.transform.SetPositionAndRotation(feet, facing);
            Activate(true);
            return true;
        }

        internal bool ShowHolding(Vector3 origin, ItemHold.Body body, Vector3[] hands, Quaternion[] handRots, bool headVisible)
        {
            // hands[0] is the right hand and hands[1] the optional left one; both are offsets from
            // origin, as is body.Head.
            if (body == null || hands == null || hands.Length == 0 || !Ensure()) return false;
            ResetPose();

            // origin point of the skeleton: skeleton-local point `_headLocal` lands on `body.Head`
            var facing = Vector3.ProjectOnPlane(body.Forward, body.Up);
            if (facing.sqrMagnitude < 1e-6f) facing = body.Forward;
            var skeletonRot = Quaternion.LookRotation(facing.normalized, body.Up);
            _container.transform.SetPositionAndRotation(origin + body.Head - skeletonRot * _headLocal, skeletonRot);

            // arms: put the hands on the given points, with the elbows bent down, outwards
            // and slightly backwards.
            var right = skeletonRot * Vector3.right;
            var down = -body.Up;
            var back = -facing.normalized;
            // Elbow poles: mostly down, 0.6 outward and 0.25 back; the second vector points
            // outward to the left, mirroring the first.
            var armBend = (down + right * 0.6f + back * 0.25f).normalized;
            var legBend = (down - right * 0.6f + back * 0.25f).normalized;

            void Arm(Transform upper, Transform lower, Transform hand, Vector3 target, Quaternion? handRot, Vector3 pole)
                => Solve(upper, lower, hand, target, handRot, pole);

            Arm(_armR, _elbowR, _handR, origin + hands[0], handRots != null && handRots.Length > 0 ? handRots[0] : null, armBend);
            if (hands.Length > 1 && _armL != null && _elbowL != null && _handL != null)
                Arm(_armL, _elbowL, _handL, origin + hands[1], handRots != null && handRots.Length > 1 ? handRots[1] : null, legBend);

            Activate(headVisible);
            return true;
        }

        // two-bone IK: put `hand` on `target` (optionally turning the hand bone to `handRot`)
        private static void Solve(Transform upper, Transform lower, Transform hand, Vector3 target,
            Quaternion? handRot, Vector3 pole)
        {
            // Bone lengths are read from the current rest pose. dist is clamped into the reachable
            // range so a triangle exists: with lengths 0.3 and 0.25, a target 0.8 away gives dist
            // 0.549.
            var oldUpper = upper.position;
            var upLen = Vector3.Distance(oldUpper, lower.position);
            var loLen = Vector3.Distance(lower.position, hand.position);
            var toTarget = target - oldUpper;
            var dist = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(upLen - loLen) + 0.001f, upLen + loLen - 0.001f);
            // A target on the shoulder has no direction, so the pole is used.
            var dir = toTarget.sqrMagnitude > 1e-8f ? toTarget.normalized : pole;
            // a is how far along dir the elbow's foot point lies, h how far it sits off that line.
            // Lengths 0.3 and 0.25 with dist 0.4 give a ≈ 0.234 and h ≈ 0.187.
            var a = (upLen * upLen - loLen * loLen + dist * dist) / (2f * dist);
            var h = Mathf.Sqrt(Mathf.Max(0f, upLen * upLen - a * a));
            // The elbow is offset toward the pole's part perpendicular to dir, or toward world
            // down when the pole is parallel to dir.
            var bend = Vector3.ProjectOnPlane(pole, dir);
            if (bend.sqrMagnitude < 1e-6f) bend = Vector3.ProjectOnPlane(Vector3.down, dir);
            var newLower = oldUpper + dir * a + bend.normalized * h;

            // Rotations are applied as deltas: the upper bone first swings the elbow to newLower,
            // then the lower bone, now moved with it, turns toward the target. The hand is then
            // placed on the target directly.
            upper.rotation = Quaternion.FromToRotation(lower.position - oldUpper, newLower - oldUpper) * upper.rotation;
            lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, target - lower.position) * lower.rotation;
            hand.position = target;
            if (handRot.HasValue) hand.rotation = handRot.Value;
        }

        // ---- lifetime ---------------------------------------------------------------------

        internal void Hide()
        {
            // _lastShown starts at 0, so a copy never shown is destroyed by the first Hide after
            // the first minute of unscaled time.
            if (_container != null && _container.activeSelf) _container.SetActive(false);
            // don't keep a copy of the Scout alive forever when nothing has shown it for a while
            if (_container != null && Time.unscaledTime - _lastShown > 60f) Destroy();
        }

        internal void Destroy()
        {
            // Object.Destroy is deferred, but clearing the field and caches now makes the next
            // Ensure rebuild. _failed and _sourceId are left as they are.
            if (_container != null) UnityEngine.Object.Destroy(_container);
            _container = null;
            _rest.Clear();
            _renderers.Clear();
            _headRenderers.Clear();
            _head = _armR = _elbowR = _handR = _armL = _elbowL = _handL = null;
        }
    }
}
