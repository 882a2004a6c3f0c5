/*
 * Draws the panel's icons in code instead of loading image assets. Each Icon value is described as
 * a signed distance function over the unit square, where negative means inside the shape and
 * positive means outside. Shapes are built from segment, arc, polygon and circle distances. Min
 * joins parts together, Max intersects them, and subtracting a constant turns a zero-width line
 * into a stroke of that half-width. IconTex chooses the function and passes it to Raster. It then
 * stores the texture in Icons at the enum's index, so later requests for the same id return the
 * stored texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        // --- Icons ---------------------------------------------------------

        static Texture2D IconTex(Icon id)
        {
            // Icons is indexed by the enum's integer value, so every Icon value used here must be
            // within the array's length; a null slot means that icon has not been built yet.
            Texture2D t = Icons[(int)id];
            if (t != null) return t;
            // Each case captures a lambda. Raster evaluates it at the sample points it chooses; no
            // distance is computed here.
            Func<Vector2, float> sdf;
            switch (id)
            {
                // StarPoints returns a 10-vertex alternating outline, and Poly fills it, so the
                // star is solid rather than stroked.
                case Icon.Star: sdf = p => Poly(p, StarPoints(0.5f, 0.53f, 0.46f, 0.19f)); break;
                // The distance to the two-segment polyline minus 0.075 gives a stroke 0.15 wide,
                // which is 15% of the icon's width. Most of the line-based icons below follow this
                // same pattern with slightly different widths.
                case Icon.Check: sdf = p => Min(Seg(p, new Vector2(0.18f, 0.53f), new Vector2(0.41f, 0.75f)), Seg(p, new Vector2(0.41f, 0.75f), new Vector2(0.83f, 0.28f))) - 0.075f; break;
                case Icon.Plus: sdf = p => Min(Seg(p, new Vector2(0.5f, 0.18f), new Vector2(0.5f, 0.82f)), Seg(p, new Vector2(0.18f, 0.5f), new Vector2(0.82f, 0.5f))) - 0.075f; break;
                case Icon.Cross: sdf = p => Min(Seg(p, new Vector2(0.24f, 0.24f), new Vector2(0.76f, 0.76f)), Seg(p, new Vector2(0.76f, 0.24f), new Vector2(0.24f, 0.76f))) - 0.07f; break;
                case Icon.ChevL: sdf = p => Min(Seg(p, new Vector2(0.62f, 0.2f), new Vector2(0.34f, 0.5f)), Seg(p, new Vector2(0.34f, 0.5f), new Vector2(0.62f, 0.8f))) - 0.075f; break;
                case Icon.ChevR: sdf = p => Min(Seg(p, new Vector2(0.38f, 0.2f), new Vector2(0.66f, 0.5f)), Seg(p, new Vector2(0.66f, 0.5f), new Vector2(0.38f, 0.8f))) - 0.075f; break;
                case Icon.ChevDown: sdf = p => Min(Seg(p, new Vector2(0.2f, 0.38f), new Vector2(0.5f, 0.66f)), Seg(p, new Vector2(0.5f, 0.66f), new Vector2(0.8f, 0.38f))) - 0.075f; break;
                case Icon.ChevUp: sdf = p => Min(Seg(p, new Vector2(0.2f, 0.62f), new Vector2(0.5f, 0.34f)), Seg(p, new Vector2(0.5f, 0.34f), new Vector2(0.8f, 0.62f))) - 0.075f; break;
                // Abs(distance from the centre minus 0.24) is the distance to a circle of radius
                // 0.24, and subtracting 0.065 makes it a ring. The handle segment gets a thicker
                // 0.085 half-width.
                case Icon.Search: sdf = p => Min(Mathf.Abs((p - new Vector2(0.43f, 0.43f)).magnitude - 0.24f) - 0.065f, Seg(p, new Vector2(0.61f, 0.61f), new Vector2(0.84f, 0.84f)) - 0.085f); break;
                case Icon.Cube: sdf = p => CubeOutline(p) - 0.05f; break;
                case Icon.Upload: sdf = p => Min(Seg(p, new Vector2(0.5f, 0.16f), new Vector2(0.5f, 0.64f)), Seg(p, new Vector2(0.5f, 0.16f), new Vector2(0.3f, 0.36f)), Seg(p, new Vector2(0.5f, 0.16f), new Vector2(0.7f, 0.36f)), Seg(p, new Vector2(0.17f, 0.6f), new Vector2(0.17f, 0.84f)), Seg(p, new Vector2(0.17f, 0.84f), new Vector2(0.83f, 0.84f)), Seg(p, new Vector2(0.83f, 0.84f), new Vector2(0.83f, 0.6f))) - 0.065f; break;
                case Icon.Play: sdf = p => Poly(p, new Vector2(0.3f, 0.17f), new Vector2(0.84f, 0.5f), new Vector2(0.3f, 0.83f)) - 0.02f; break;
                case Icon.Pause: sdf = p => Min(Seg(p, new Vector2(0.36f, 0.22f), new Vector2(0.36f, 0.78f)), Seg(p, new Vector2(0.64f, 0.22f), new Vector2(0.64f, 0.78f))) - 0.08f; break;
                case Icon.Pencil: sdf = p => Min(Seg(p, new Vector2(0.32f, 0.68f), new Vector2(0.78f, 0.22f)) - 0.1f, Poly(p, new Vector2(0.16f, 0.84f), new Vector2(0.22f, 0.6f), new Vector2(0.4f, 0.78f))); break;
                case Icon.Trash: sdf = p => Min(BoxOutline(p, new Vector2(0.5f, 0.6f), new Vector2(0.24f, 0.26f)), Seg(p, new Vector2(0.18f, 0.28f), new Vector2(0.82f, 0.28f)), Seg(p, new Vector2(0.4f, 0.16f), new Vector2(0.6f, 0.16f)), Seg(p, new Vector2(0.42f, 0.44f), new Vector2(0.42f, 0.74f)), Seg(p, new Vector2(0.58f, 0.44f), new Vector2(0.58f, 0.74f))) - 0.055f; break;
                case Icon.Folder: sdf = p => PolyOutline(p, new Vector2(0.12f, 0.24f), new Vector2(0.4f, 0.24f), new Vector2(0.48f, 0.34f), new Vector2(0.88f, 0.34f), new Vector2(0.88f, 0.8f), new Vector2(0.12f, 0.8f)) - 0.06f; break;
                // The head is a disc of radius 0.17. For the shoulders, Max intersects a disc
                // centred at y 0.98 with radius 0.38 with the half-plane y ≤ 0.86. The body
                // therefore spans y 0.60 to 0.86.
                case Icon.User: sdf = p => Mathf.Min((p - new Vector2(0.5f, 0.34f)).magnitude - 0.17f, Mathf.Max((p - new Vector2(0.5f, 0.98f)).magnitude - 0.38f, p.y - 0.86f)); break;
                case Icon.Person: sdf = p => Mathf.Min((p - new Vector2(0.5f, 0.17f)).magnitude - 0.12f, Seg(p, new Vector2(0.5f, 0.38f), new Vector2(0.5f, 0.86f)) - 0.14f); break;
                case Icon.Map: sdf = p => Mathf.Min(PolyOutline(p, new Vector2(0.12f, 0.24f), new Vector2(0.37f, 0.16f), new Vector2(0.63f, 0.24f), new Vector2(0.88f, 0.16f), new Vector2(0.88f, 0.76f), new Vector2(0.63f, 0.84f), new Vector2(0.37f, 0.76f), new Vector2(0.12f, 0.84f)), Mathf.Min(Seg(p, new Vector2(0.37f, 0.16f), new Vector2(0.37f, 0.76f)), Seg(p, new Vector2(0.63f, 0.24f), new Vector2(0.63f, 0.84f)))) - 0.055f; break;
                case Icon.Mountain: sdf = p => Poly(p, new Vector2(0.02f, 0.9f), new Vector2(0.38f, 0.16f), new Vector2(0.53f, 0.44f), new Vector2(0.67f, 0.3f), new Vector2(0.98f, 0.9f)); break;
                // The polygon's first vertex is the Mountain peak (0.38, 0.16), so this cap lines
                // up with that shape when both are drawn over each other.
                case Icon.Snowcap: sdf = p => Poly(p, new Vector2(0.38f, 0.16f), new Vector2(0.49f, 0.37f), new Vector2(0.43f, 0.33f), new Vector2(0.37f, 0.41f), new Vector2(0.31f, 0.33f), new Vector2(0.27f, 0.38f)); break;
                case Icon.Flag: sdf = p => Mathf.Min(Seg(p, new Vector2(0.28f, 0.12f), new Vector2(0.28f, 0.9f)) - 0.06f, Poly(p, new Vector2(0.3f, 0.14f), new Vector2(0.82f, 0.3f), new Vector2(0.3f, 0.48f))); break;
                // The arc runs from -60° to 220° with half-width 0.07, which leaves an 80° gap. A
                // filled triangle serves as the arrowhead.
                case Icon.Rotate: sdf = p => Mathf.Min(Arc(p, new Vector2(0.5f, 0.52f), 0.3f, 0.07f, -60f, 220f), Poly(p, new Vector2(0.62f, 0.08f), new Vector2(0.9f, 0.26f), new Vector2(0.6f, 0.38f))); break;
                case Icon.Grid: sdf = p => Min(BoxOutline(p, new Vector2(0.5f, 0.5f), new Vector2(0.34f, 0.34f)), Seg(p, new Vector2(0.39f, 0.16f), new Vector2(0.39f, 0.84f)), Seg(p, new Vector2(0.61f, 0.16f), new Vector2(0.61f, 0.84f)), Seg(p, new Vector2(0.16f, 0.39f), new Vector2(0.84f, 0.39f)), Seg(p, new Vector2(0.16f, 0.61f), new Vector2(0.84f, 0.61f))) - 0.04f; break;
                case Icon.Camera: sdf = p => Mathf.Min(BoxOutline(p, new Vector2(0.5f, 0.56f), new Vector2(0.36f, 0.25f)) - 0.055f, Mathf.Min(Mathf.Abs((p - new Vector2(0.5f, 0.56f)).magnitude - 0.13f) - 0.055f, Seg(p, new Vector2(0.36f, 0.24f), new Vector2(0.6f, 0.24f)) - 0.06f)); break;
                case Icon.Flame: sdf = p => Mathf.Min((p - new Vector2(0.5f, 0.64f)).magnitude - 0.24f, Poly(p, new Vector2(0.27f, 0.6f), new Vector2(0.52f, 0.08f), new Vector2(0.73f, 0.6f))); break;
                // Max with a negated circle distance subtracts a hole of radius 0.07 at (0.32,
                // 0.32) from the filled tag.
                case Icon.Tag: sdf = p => Mathf.Max(Poly(p, new Vector2(0.14f, 0.14f), new Vector2(0.52f, 0.14f), new Vector2(0.88f, 0.5f), new Vector2(0.5f, 0.88f), new Vector2(0.14f, 0.52f)), -((p - new Vector2(0.32f, 0.32f)).magnitude - 0.07f)); break;
                // Two discs of radius 0.19 form the lobes, and a filled triangle below them forms
                // the point.
                case Icon.Heart: sdf = p => Mathf.Min(Mathf.Min((p - new Vector2(0.34f, 0.38f)).magnitude - 0.19f, (p - new Vector2(0.66f, 0.38f)).magnitude - 0.19f), Poly(p, new Vector2(0.17f, 0.46f), new Vector2(0.83f, 0.46f), new Vector2(0.5f, 0.86f))); break;
                case Icon.Layers: sdf = p => Min(PolyOutline(p, new Vector2(0.5f, 0.14f), new Vector2(0.88f, 0.34f), new Vector2(0.5f, 0.54f), new Vector2(0.12f, 0.34f)), Seg(p, new Vector2(0.12f, 0.52f), new Vector2(0.5f, 0.72f)), Seg(p, new Vector2(0.5f, 0.72f), new Vector2(0.88f, 0.52f)), Seg(p, new Vector2(0.12f, 0.68f), new Vector2(0.5f, 0.88f)), Seg(p, new Vector2(0.5f, 0.88f), new Vector2(0.88f, 0.68f))) - 0.05f; break;
                // The sweep from 100° to 400° wraps past 360°, because Arc works on raw degrees.
                // It covers 300° and leaves a 60° opening between 40° and 100°.
                case Icon.Wrench: sdf = p => Mathf.Min(Seg(p, new Vector2(0.24f, 0.78f), new Vector2(0.6f, 0.42f)) - 0.09f, Arc(p, new Vector2(0.68f, 0.32f), 0.17f, 0.08f, 100f, 400f)); break;
                // The larger of the distances to two centres 0.72 apart, minus 0.5, is the
                // intersection of two discs of radius 0.5, which gives a lens shape. Abs minus
                // 0.05 outlines that lens, and a disc of radius 0.12 is the pupil.
                case Icon.Eye: sdf = p => Mathf.Min(Mathf.Abs(Mathf.Max((p - new Vector2(0.5f, 0.86f)).magnitude, (p - new Vector2(0.5f, 0.14f)).magnitude) - 0.5f) - 0.05f, (p - new Vector2(0.5f, 0.5f)).magnitude - 0.12f); break;
                case Icon.Home: sdf = p => Mathf.Min(PolyOutline(p, new Vector2(0.5f, 0.14f), new Vector2(0.86f, 0.46f), new Vector2(0.76f, 0.46f), new Vector2(0.76f, 0.84f), new Vector2(0.24f, 0.84f), new Vector2(0.24f, 0.46f), new Vector2(0.14f, 0.46f)) - 0.055f, 9f); break;
                // The three bullets are tiny discs of radius 0.03. After the shared 0.055 is
                // subtracted, they become dots of radius 0.085.
                case Icon.List: sdf = p => Min(Seg(p, new Vector2(0.38f, 0.26f), new Vector2(0.84f, 0.26f)), Seg(p, new Vector2(0.38f, 0.5f), new Vector2(0.84f, 0.5f)), Seg(p, new Vector2(0.38f, 0.74f), new Vector2(0.84f, 0.74f)), (p - new Vector2(0.2f, 0.26f)).magnitude - 0.03f, (p - new Vector2(0.2f, 0.5f)).magnitude - 0.03f, (p - new Vector2(0.2f, 0.74f)).magnitude - 0.03f) - 0.055f; break;
                case Icon.Tiles: sdf = p => Min(BoxOutline(p, new Vector2(0.3f, 0.3f), new Vector2(0.14f, 0.14f)), BoxOutline(p, new Vector2(0.7f, 0.3f), new Vector2(0.14f, 0.14f)), BoxOutline(p, new Vector2(0.3f, 0.7f), new Vector2(0.14f, 0.14f)), BoxOutline(p, new Vector2(0.7f, 0.7f), new Vector2(0.14f, 0.14f))) - 0.05f; break;
                case Icon.Spark: sdf = p => Mathf.Min(Poly(p, SparkPoints(0.42f, 0.56f, 0.36f, 0.08f)), Poly(p, SparkPoints(0.78f, 0.22f, 0.15f, 0.04f))); break;
                case Icon.Download: sdf = p => Min(Seg(p, new Vector2(0.5f, 0.14f), new Vector2(0.5f, 0.62f)), Seg(p, new Vector2(0.5f, 0.62f), new Vector2(0.3f, 0.42f)), Seg(p, new Vector2(0.5f, 0.62f), new Vector2(0.7f, 0.42f)), Seg(p, new Vector2(0.17f, 0.6f), new Vector2(0.17f, 0.84f)), Seg(p, new Vector2(0.17f, 0.84f), new Vector2(0.83f, 0.84f)), Seg(p, new Vector2(0.83f, 0.84f), new Vector2(0.83f, 0.6f))) - 0.065f; break;
                // Abs(capsule distance) minus 0.05 hollows each rounded capsule into an outline,
                // so the two offset links appear as rings rather than solid bars.
                case Icon.Link: sdf = p => Mathf.Min(Mathf.Abs(Seg(p, new Vector2(0.28f, 0.72f), new Vector2(0.44f, 0.56f)) - 0.13f), Mathf.Abs(Seg(p, new Vector2(0.56f, 0.44f), new Vector2(0.72f, 0.28f)) - 0.13f)) - 0.05f; break;
                case Icon.Doc: sdf = p => Min(PolyOutline(p, new Vector2(0.24f, 0.12f), new Vector2(0.6f, 0.12f), new Vector2(0.78f, 0.3f), new Vector2(0.78f, 0.88f), new Vector2(0.24f, 0.88f)), Seg(p, new Vector2(0.35f, 0.46f), new Vector2(0.67f, 0.46f)), Seg(p, new Vector2(0.35f, 0.6f), new Vector2(0.67f, 0.6f)), Seg(p, new Vector2(0.35f, 0.74f), new Vector2(0.56f, 0.74f))) - 0.05f; break;
                // Each part has its own width: blade 0.07, guard 0.05, hilt 0.06. That is why the
                // offsets are applied per segment rather than once at the end.
                case Icon.Sword: sdf = p => Min(Seg(p, new Vector2(0.34f, 0.66f), new Vector2(0.84f, 0.16f)) - 0.07f, Seg(p, new Vector2(0.22f, 0.54f), new Vector2(0.46f, 0.78f)) - 0.05f, Seg(p, new Vector2(0.3f, 0.7f), new Vector2(0.16f, 0.84f)) - 0.06f); break;
                case Icon.Target: sdf = p => Min(Mathf.Abs((p - new Vector2(0.5f, 0.5f)).magnitude - 0.26f) - 0.05f, Seg(p, new Vector2(0.5f, 0.1f), new Vector2(0.5f, 0.32f)) - 0.05f, Seg(p, new Vector2(0.5f, 0.68f), new Vector2(0.5f, 0.9f)) - 0.05f, Seg(p, new Vector2(0.1f, 0.5f), new Vector2(0.32f, 0.5f)) - 0.05f, Seg(p, new Vector2(0.68f, 0.5f), new Vector2(0.9f, 0.5f)) - 0.05f, (p - new Vector2(0.5f, 0.5f)).magnitude - 0.06f); break;
                case Icon.Throw: sdf = p => Mathf.Min(Arc(p, new Vector2(0.5f, 0.78f), 0.36f, 0.05f, 190f, 330f), (p - new Vector2(0.8f, 0.6f)).magnitude - 0.12f); break;
                // A constant positive value puts no point inside the shape.
                default: sdf = p => 1f; break;
            }
            // The icon is rasterized only on the first request for this id; after that, the lookup
            // above returns it.
            t = Raster(sdf);
            Icons[(int)id] = t;
            return t;
        }

        /// <summary>
        /// This is a variadic union. With no arguments it returns float.MaxValue, meaning nothing
        /// is near.
        /// </summary>
        static float Min(params float[] v)
        {
            float m = float.MaxValue;
            foreach (float f in v) m = f < m ? f : m;
            return m;
        }

        /// <summary>
        /// Projects p onto the segment and clamps the projection parameter to the ends. For
        /// example, with p (0.5, 0.5), a (0, 0) and b (1, 0): ab is (1, 0), the dot product is 0.5,
        /// t is 0.5, the nearest point is (0.5, 0), and the distance is 0.5. The 1e-6 floor guards
        /// a zero-length segment: the dot product is then 0, so t is 0 and the distance to a is
        /// returned.
        /// </summary>
        static float Seg(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return (p - a - ab * t).magnitude;
        }

        /// <summary>
        /// Approximates the arc by sampling a point every 3° from a0 up to and including a1 when
        /// the step lands on it, then subtracts the half-width w. With r 0.3, neighbouring samples
        /// are about 0.016 apart, which keeps the error small compared with the stroke. Angles are
        /// in degrees and may go past 360. If a0 is greater than a1, nothing is sampled and the
        /// result is float.MaxValue minus w.
        /// </summary>
        static float Arc(Vector2 p, Vector2 c, float r, float w, float a0, float a1)
        {
            float d = float.MaxValue;
            for (float a = a0; a <= a1; a += 3f)
            {
                float rad = a * Mathf.Deg2Rad;
                Vector2 q = c + new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)) * r;
                d = Mathf.Min(d, (p - q).magnitude);
            }
            return d - w;
        }

        /// <summary>
        /// c is the centre and half holds the half-extents. The result is the distance to the four
        /// edges only, so the inside of the box is not negative.
        /// </summary>
        static float BoxOutline(Vector2 p, Vector2 c, Vector2 half)
        {
            Vector2 a = new Vector2(c.x - half.x, c.y - half.y), b = new Vector2(c.x + half.x, c.y - half.y), d = new Vector2(c.x + half.x, c.y + half.y), e = new Vector2(c.x - half.x, c.y + half.y);
            return Min(Seg(p, a, b), Seg(p, b, d), Seg(p, d, e), Seg(p, e, a));
        }

        static float PolyOutline(Vector2 p, params Vector2[] pts)
        {
            float d = float.MaxValue;
            // j trails i by one vertex and starts at the last vertex, so the closing edge from the
            // last point back to the first is included. With an empty array the loop never runs
            // and float.MaxValue is returned.
            for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++) d = Mathf.Min(d, Seg(p, pts[j], pts[i]));
            return d;
        }

        /// <summary>
        /// Returns the unsigned edge distance, negated when p lies inside, so the polygon is
        /// filled.
        /// </summary>
        static float Poly(Vector2 p, params Vector2[] pts)
        {
            float d = PolyOutline(p, pts);
            bool inside = false;
            for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
            {
                // Even-odd ray cast toward positive x: each edge that straddles p's y and crosses
                // to the right of p flips the flag. Horizontal edges fail the straddle test before
                // the division is reached, so their zero y-difference is never divided by.
                if ((pts[i].y > p.y) != (pts[j].y > p.y) && p.x < (pts[j].x - pts[i].x) * (p.y - pts[i].y) / (pts[j].y - pts[i].y) + pts[i].x) inside = !inside;
            }
            return inside ? -d : d;
        }

        /// <summary>
        /// Six hexagon edges a through f form the silhouette. Three inner edges from the centre g
        /// to f, b and d mark the visible faces.
        /// </summary>
        static float CubeOutline(Vector2 p)
        {
            Vector2 a = new Vector2(0.5f, 0.13f), b = new Vector2(0.84f, 0.31f), c = new Vector2(0.84f, 0.69f), d = new Vector2(0.5f, 0.87f), e = new Vector2(0.16f, 0.69f), f = new Vector2(0.16f, 0.31f), g = new Vector2(0.5f, 0.49f);
            return Min(Seg(p, a, b), Seg(p, b, c), Seg(p, c, d), Seg(p, d, e), Seg(p, e, f), Seg(p, f, a), Seg(p, g, f), Seg(p, g, b), Seg(p, g, d));
        }

        /// <summary>
        /// Produces 8 vertices at 45° steps, alternating outer radius ro and inner radius ri, which
        /// gives a four-pointed sparkle. For i 0 the angle is -90°, so the first tip is (cx, cy -
        /// ro).
        /// </summary>
        static Vector2[] SparkPoints(float cx, float cy, float ro, float ri)
        {
            Vector2[] pts = new Vector2[8];
            for (int i = 0; i < 8; i++)
            {
                float a = -Mathf.PI / 2f + i * Mathf.PI / 4f;
                float rr = i % 2 == 0 ? ro : ri;
                pts[i] = new Vector2(cx + Mathf.Cos(a) * rr, cy + Mathf.Sin(a) * rr);
            }
            return pts;
        }

        /// <summary>
        /// Same scheme as SparkPoints with 10 vertices at 36° steps, giving five points. For
        /// Icon.Star the first tip is (0.5, 0.53 - 0.46), which is (0.5, 0.07).
        /// </summary>
        static Vector2[] StarPoints(float cx, float cy, float ro, float ri)
        {
            Vector2[] pts = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                float a = -Mathf.PI / 2f + i * Mathf.PI / 5f;
                float r = i % 2 == 0 ? ro : ri;
                pts[i] = new Vector2(cx + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r);
            }
            return pts;
        }
    }
}
