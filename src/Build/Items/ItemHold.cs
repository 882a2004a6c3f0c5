using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Build.Items
{
    /// <summary>
    /// Where an ACTIVE item is held relative to the view, and where the hands grip it.
    ///
    /// The carried item is fitted by a LOOK transform: a directional match plus a translate,
    /// NO scale. The pose comes from the item's template when it has one, otherwise from
    /// its hold kind.
    /// </summary>
    internal static class ItemHold
    {
        internal const float HeadRadius = 0.34f;
        internal const float TorsoRadius = 0.16f;
        internal static readonly Vector3 HeadCenter = Vector3.zero;
        internal static readonly Vector3 TorsoTop = new(0f, -0.26f, 0.06f);
        internal static readonly Vector3 TorsoBottom = new(0f, -0.74f, 0.08f);
        internal static readonly Vector3 ShoulderR = new(0.26f, -0.13f, 0.03f);
        internal static readonly Vector3 ShoulderL = new(-0.26f, -0.13f, 0.03f);
        internal static readonly Vector3 Eye = new(0f, 0.30f, -0.17f);

        /// <summary>
        /// Consume items return before the template check, so they never take a template pose and
        /// are never right-only.
        /// </summary>
        internal static void Pose(ItemDef def, out Vector3 pos, out Vector3 forward, out bool rightOnly)
        {
            rightOnly = false;
            forward = new Vector3(0f, 0f, 1f);

            // Eaten/drunk items sit centered ahead; a drunk one rides a little lower.
            if (def.UseKind == "consume")
            {
                // A consume item with no config is treated as eating.
                string eat = def.ConsumeCfg?.Anim ?? "eat";
                pos = eat == "drink"
                    ? new Vector3(0f, -0.1f, 1f)
                    : new Vector3(0f, 0f, 1f);
                return;
            }

            // The ITEM's own template decides the pose once it resolves.
            if (def.TemplatePose && ItemCatalog.TryGet(CustomItems.TemplateFor(def), out var template) && template != null)
            {
                var point = template.GetComponent<Item>();
                if (point != null)
                {
                    pos = point.defaultPos;
                    // A near-zero template forward would make LookRotation degenerate, so it falls
                    // back to straight ahead.
                    forward = point.defaultForward.sqrMagnitude > 0.0001f ? point.defaultForward : new Vector3(0f, 0f, 1f);
                    rightOnly = point.rightHandOnly;
                    return;
                }
            }

            // Any hold kind other than onehand or rifle, including null, falls to the centred
            // two-hand pose.
            switch (def.Hold)
            {
                case "onehand":
                    pos = new Vector3(0.35f, -0.35f, 0.90f);   // held right
                    rightOnly = true;
                    break;
                case "rifle":
                    pos = new Vector3(0.10f, -0.20f, 1.00f);
                    // The rifle points slightly right of straight ahead; ItemToLook normalizes
                    // this forward.
                    forward = new Vector3(0.25f, 0f, 1f);
                    break;
                default:                                        // "twohand"
                    pos = new Vector3(0f, -0.05f, 1f);
                    break;
            }
        }

        /// <summary>
        /// The item's hold pose as a translate plus a look rotation along Pose's forward, unscaled.
        /// </summary>
        internal static Matrix4x4 ItemToLook(ItemDef def)
        {
            Vector3 pos;
            Vector3 forward;
            bool rightOnly;
            Pose(def, out pos, out forward, out rightOnly);
            // forward is normalized first; LookRotation with up keeps roll level.
            return Matrix4x4.TRS(pos, Quaternion.LookRotation(forward.normalized, Vector3.up), Vector3.one);
        }

        // Per-template hand anchors, read once from the template's Hand_R/Hand_L children.
        private static readonly Dictionary<string, (Vector3 R, Quaternion Rot, Vector3 L, Quaternion LRot, bool hasL)> TemplateHands = new();

        internal static (Vector3 R, Quaternion Rot, Vector3 L, Quaternion LRot, bool hasL) Template(ItemDef def)
        {
            string name = CustomItems.TemplateFor(def);
            if (TemplateHands.TryGetValue(name, out var cached))
                return cached;
            // mid-chest either side
            cached = (new Vector3(0.15f, 0f, -0.09f), Quaternion.Euler(0f, 90f, 90f),
                      new Vector3(-0.15f, 0f, -0.09f), Quaternion.Euler(0f, -90f, -90f), true);
            if (ItemCatalog.TryGet(name, out var go) && go != null)
            {
                var r = go.transform.Find("Hand_R");
                var l = go.transform.Find("Hand_L");
                if (r != null) { cached.R = r.localPosition; cached.Rot = r.localRotation; }
                if (l != null) { cached.L = l.localPosition; cached.LRot = l.localRotation; }
                else cached.hasL = false;
            }
            // The result is cached even when the template did not resolve, so the generic
            // mid-chest anchors stick for that name until the process restarts.
            return TemplateHands[name] = cached;
        }

        /// <summary>
        /// The right hand anchor: the template's own `Hand_R`, or the generic default.
        /// </summary>
        internal static Vector3 HandR(ItemDef def)
            => Template(def).R;

        internal static Vector3? HandL(ItemDef def)
        {
            // Only rightOnly is needed, but the whole pose is run so a template-driven one-hand
            // pose also drops the left hand.
            Pose(def, out _, out _, out bool rightOnly);
            if (rightOnly)
                return null;
            // An explicit left-hand point in the look data wins over the template, but only with
            // at least three components.
            if (def.Look?.HandL is { Length: >= 3 } l)
                return new Vector3(l[0], l[1], l[2]);
            // Otherwise the template's own Hand_L, same as R.
            var t = Template(def);
            return t.hasL ? t.L : (Vector3?)null;
        }

        internal static Vector3[] Hands(ItemDef def)
        {
            var l = HandL(def);
            return l.HasValue ? new[] { HandR(def), l.Value } : new[] { HandR(def) };
        }

        internal static Vector3? FrontPoint(IList<Vector3> pts, Vector3 forward)
        {
            if (pts == null || pts.Count == 0)
                return null;
            float best = float.MinValue;
            foreach (var p in pts)
                best = Mathf.Max(best, Vector3.Dot(p, forward));
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (var p in pts)
                if (Vector3.Dot(p, forward) >= best - 0.02f)
                {
                    sum += p;
                    count++;
                }
            // count is at least one here, because the point that set best always passes.
            return count > 0 ? sum / count : null;
        }

        internal sealed class Body
        {
            internal Vector3 Head;
            /// <summary>
            /// These defaults repeat ItemHold.HeadRadius and TorsoRadius; BodyInItem does not set
            /// them.
            /// </summary>
            internal float HeadRadius = 0.34f;
            internal Vector3 TorsoA;
            internal Vector3 TorsoB;
            internal float TorsoRadius = 0.16f;
            internal Vector3 ShoulderR;
            internal Vector3 ShoulderL;
            internal Vector3 Eye;
            internal Vector3 Forward;
            internal Vector3 Up;
        }

        internal static Body BodyInItem(ItemDef def)
        {
            // ItemToLook is translate plus rotation with unit scale, so its inverse is exact and
            // body points keep their distances; a radius such as HeadRadius stays valid in the
            // item frame.
            var toItem = ItemToLook(def).inverse;
            return new Body
            {
                Head = toItem.MultiplyPoint3x4(HeadCenter),
                TorsoA = toItem.MultiplyPoint3x4(TorsoTop),
                TorsoB = toItem.MultiplyPoint3x4(TorsoBottom),
                ShoulderR = toItem.MultiplyPoint3x4(ShoulderR),
                ShoulderL = toItem.MultiplyPoint3x4(ShoulderL),
                Eye = toItem.MultiplyPoint3x4(Eye),
                Forward = toItem.MultiplyVector(Vector3.forward).normalized,
                Up = toItem.MultiplyVector(Vector3.up).normalized,
            };
        }
    }
}
