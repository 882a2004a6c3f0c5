/*
 * Declares the editor's tool, rock-brush, terrain, room and draw-shape enums, several of which
 * alias one member to another's value, along with small structs and static helpers that work on
 * three-float arrays. RemoveOffset subtracts a snap offset from a position array and rounds the
 * result to hundredths. LiftAbove raises a surface hit point by two summed distances, lifting
 * along world up or along the hit's gravity up depending on ForgeUp.InField. ToArray packs a
 * vector into the three-float form both helpers return.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;
using LorviNex.Build;

namespace LorviNex.Editor
{
    internal sealed partial class EditorTools : MonoBehaviour
    {
        /// <summary>
        /// Edit shares Select's value, so a switch cannot have case labels for both.
        /// </summary>
        internal enum Tool
        {
            Select,
            // Edit is the select tool under the name the overlay uses.
            Edit = Select,
            Place,
            Move,
            Rotate,
            Scale,
            Sculpt,
            Draw,
            DrawArea,
            DrawTerrain,
            Dock,
            DrawHazard,
            RockMass,
            Drill,
            RockRoom,
            RockBrush,
            Align,
            ScatterPaint,
            TornadoArea,
        }

        internal enum RockBrushMode
        {
            Add,
            // Build lays rock on like Add.
            Build = Add,
            Sub,
            Smooth,
            Raise,
            Lower,
        }

        internal enum TerrainKind
        {
            Floor,
            Wall,
            Ceiling,
            Room,
        }

        internal enum RoomShape
        {
            Round,
            Box,
            Free,
        }

        internal enum DrawShape
        {
            Rect,
            // Plot draws the rectangle corner by corner, as Rect does.
            Plot = Rect,
            Round,
            Free,
        }

        // ----- snap pick-up ----------------------------------------------

        private struct SnapOffset
        {
            public Vector3 delta;
        }

        private static float[] RemoveOffset(float[] v, ref SnapOffset a)
        {
            // Null or arrays shorter than three come back as the same reference, and any elements
            // past the third are dropped; for example, x = 1.237 with delta.x = 0.2 gives
            // Round(103.7) / 100 = 1.04.
            if (v == null || v.Length < 3) return v;
            return new[]
            {
                Mathf.Round((v[0] - a.delta.x) * 100f) / 100f,
                Mathf.Round((v[1] - a.delta.y) * 100f) / 100f,
                Mathf.Round((v[2] - a.delta.z) * 100f) / 100f,
            };
        }

        // ----- shared placement helpers ----------------------------------

        private struct Placement
        {
            public Vector3 position, up;
        }

        // outside the field lift straight up in world; inside, along local gravity up
        private static float[] LiftAbove(float a, float b, ref SurfaceHit c)
        {
            if (!ForgeUp.InField(c.point))
                return new[] { c.point.x, c.point.y + a + b, c.point.z };
            // Inside the field, a + b is added along gUp, so a = 1 and b = 0.5 move the point 1.5
            // units along it.
            return ToArray(c.point + c.gUp * (a + b));
        }

        internal static float[] ToArray(Vector3 v)
        {
            return new[] { v.x, v.y, v.z };
        }

        private struct SurfaceHit
        {
            public Vector3 point;
            /// <summary>
            /// Only LiftAbove reads this, and only when the point is inside the field.
            /// </summary>
            public Vector3 gUp;
        }
    }
}
