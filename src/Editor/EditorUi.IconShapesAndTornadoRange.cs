/*
 * Builds the editor's vector icons, draws tinted text pills over the world view, and draws the
 * inspector block for a tornado hazard's travel range. IconShape turns an IconId into a Shape
 * through chained calls on coordinates inside a unit square, and returns null for ids without a
 * case. WorldLabel sizes a pill around its text and draws only during the Repaint event.
 * DrawTornadoRange picks one of three layouts (circle, box or free) from the hazard's Shape
 * string. It writes edits to h.Size, h.Shape or h.Outline and reports them through Change with the
 * land flag set. Free outlines are entered through the EditorTools corner tool, started with
 * BeginTornadoCorners and ended with FinishTornadoCorners.
 */
using BepInEx;
using LorviNex.Build;
using LorviNex.Format;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
        /// <summary>
        /// Baut ein Symbol aus Strichen und Flächen im Einheitsfeld.
        /// </summary>
        private static Shape IconShape(IconId id)
        {
            // One fresh Shape per call; each case builds on it and returns the result, and every
            // coordinate literal lies between 0 and 1.
            Shape p = new Shape();
            switch (id)
            {
                case IconId.ChevronRight: return p.L(0.38f, 0.22f, 0.66f, 0.50f, 0.38f, 0.78f);
                case IconId.ChevronDown: return p.L(0.22f, 0.38f, 0.50f, 0.66f, 0.78f, 0.38f);
                case IconId.ChevronUp: return p.L(0.22f, 0.62f, 0.50f, 0.34f, 0.78f, 0.62f);
                // Only the check mark sets Stroke, to 0.11, before building; every other case
                // keeps whatever Stroke a new Shape starts with.
                case IconId.Check: p.Stroke = 0.11f; return p.L(0.2f, 0.52f, 0.42f, 0.74f, 0.8f, 0.28f);
                case IconId.Close: return p.L(0.26f, 0.26f, 0.74f, 0.74f).L(0.74f, 0.26f, 0.26f, 0.74f);
                case IconId.Plus: return p.L(0.5f, 0.2f, 0.5f, 0.8f).L(0.2f, 0.5f, 0.8f, 0.5f);
                case IconId.Minus: return p.L(0.2f, 0.5f, 0.8f, 0.5f);
                case IconId.Eye: return p.Q(0.1f, 0.5f, 0.5f, 0.12f, 0.9f, 0.5f).Q(0.1f, 0.5f, 0.5f, 0.88f, 0.9f, 0.5f).C(0.5f, 0.5f, 0.13f);
                case IconId.EyeOff: return p.Q(0.1f, 0.5f, 0.5f, 0.12f, 0.9f, 0.5f).Q(0.1f, 0.5f, 0.5f, 0.88f, 0.9f, 0.5f).R(0.5f, 0.5f, 0.12f).L(0.18f, 0.84f, 0.82f, 0.16f);
                case IconId.Grip: return p.C(0.38f, 0.26f, 0.07f).C(0.62f, 0.26f, 0.07f).C(0.38f, 0.5f, 0.07f).C(0.62f, 0.5f, 0.07f).C(0.38f, 0.74f, 0.07f).C(0.62f, 0.74f, 0.07f);
                case IconId.Search: return p.R(0.43f, 0.43f, 0.22f).L(0.59f, 0.59f, 0.82f, 0.82f);
                case IconId.Undo: return p.L(0.42f, 0.2f, 0.25f, 0.36f, 0.42f, 0.52f).L(0.26f, 0.36f, 0.6f, 0.36f).Arc(0.6f, 0.57f, 0.21f, 90f, -90f, false).L(0.6f, 0.78f, 0.4f, 0.78f);
                case IconId.Redo: return p.L(0.58f, 0.2f, 0.75f, 0.36f, 0.58f, 0.52f).L(0.74f, 0.36f, 0.4f, 0.36f).Arc(0.4f, 0.57f, 0.21f, 90f, 270f, false).L(0.4f, 0.78f, 0.6f, 0.78f);
                case IconId.Save: return p.Closed(0.2f, 0.18f, 0.68f, 0.18f, 0.82f, 0.32f, 0.82f, 0.82f, 0.2f, 0.82f).L(0.34f, 0.18f, 0.34f, 0.36f, 0.62f, 0.36f, 0.62f, 0.18f).Closed(0.33f, 0.56f, 0.69f, 0.56f, 0.69f, 0.82f, 0.33f, 0.82f);
                case IconId.Play: return p.F(0.3f, 0.2f, 0.3f, 0.8f, 0.82f, 0.5f);
                case IconId.Info: return p.R(0.5f, 0.5f, 0.36f).L(0.5f, 0.46f, 0.5f, 0.7f).C(0.5f, 0.33f, 0.055f);
                case IconId.Help: return p.R(0.5f, 0.5f, 0.36f).Arc(0.5f, 0.41f, 0.12f, 160f, -60f, false).L(0.56f, 0.51f, 0.5f, 0.56f, 0.5f, 0.6f).C(0.5f, 0.7f, 0.05f);
                case IconId.Globe: return p.R(0.5f, 0.5f, 0.34f).L(0.17f, 0.5f, 0.83f, 0.5f).Q(0.5f, 0.16f, 0.22f, 0.5f, 0.5f, 0.84f).Q(0.5f, 0.16f, 0.78f, 0.5f, 0.5f, 0.84f);
                case IconId.Dot: return p.C(0.5f, 0.5f, 0.18f);
                case IconId.Warn: return p.Closed(0.5f, 0.15f, 0.87f, 0.8f, 0.13f, 0.8f).L(0.5f, 0.38f, 0.5f, 0.58f).C(0.5f, 0.69f, 0.05f);
                case IconId.Folder: return p.Closed(0.13f, 0.28f, 0.4f, 0.28f, 0.47f, 0.37f, 0.87f, 0.37f, 0.87f, 0.78f, 0.13f, 0.78f);
                case IconId.Target: return p.R(0.5f, 0.5f, 0.27f).L(0.5f, 0.1f, 0.5f, 0.3f).L(0.5f, 0.7f, 0.5f, 0.9f).L(0.1f, 0.5f, 0.3f, 0.5f).L(0.7f, 0.5f, 0.9f, 0.5f).C(0.5f, 0.5f, 0.06f);
                case IconId.Trash: return p.L(0.18f, 0.28f, 0.82f, 0.28f).L(0.39f, 0.28f, 0.42f, 0.17f, 0.58f, 0.17f, 0.61f, 0.28f).L(0.27f, 0.28f, 0.31f, 0.85f, 0.69f, 0.85f, 0.73f, 0.28f).L(0.44f, 0.42f, 0.44f, 0.72f).L(0.56f, 0.42f, 0.56f, 0.72f);
                case IconId.Copy: return p.Closed(0.34f, 0.34f, 0.84f, 0.34f, 0.84f, 0.84f, 0.34f, 0.84f).L(0.2f, 0.66f, 0.16f, 0.66f, 0.16f, 0.16f, 0.66f, 0.16f, 0.66f, 0.2f);
                case IconId.Move: return p.L(0.5f, 0.12f, 0.5f, 0.88f).L(0.12f, 0.5f, 0.88f, 0.5f).L(0.39f, 0.23f, 0.5f, 0.12f, 0.61f, 0.23f).L(0.39f, 0.77f, 0.5f, 0.88f, 0.61f, 0.77f).L(0.23f, 0.39f, 0.12f, 0.5f, 0.23f, 0.61f).L(0.77f, 0.39f, 0.88f, 0.5f, 0.77f, 0.61f);
                case IconId.Rotate: return p.Arc(0.5f, 0.52f, 0.3f, 80f, 350f, true);
                case IconId.Refresh: return p.Arc(0.5f, 0.5f, 0.29f, 20f, 160f, true).Arc(0.5f, 0.5f, 0.29f, 200f, 340f, true);
                case IconId.Scale: return p.Closed(0.16f, 0.54f, 0.46f, 0.54f, 0.46f, 0.84f, 0.16f, 0.84f).L(0.46f, 0.54f, 0.82f, 0.18f).L(0.56f, 0.18f, 0.82f, 0.18f, 0.82f, 0.44f);
                case IconId.Cursor: return p.F(0.28f, 0.14f, 0.28f, 0.78f, 0.43f, 0.64f, 0.55f, 0.87f, 0.65f, 0.83f, 0.53f, 0.6f, 0.74f, 0.6f);
                case IconId.Sculpt: return p.L(0.1f, 0.64f, 0.3f, 0.46f, 0.5f, 0.6f, 0.7f, 0.36f, 0.9f, 0.5f).L(0.1f, 0.82f, 0.9f, 0.82f);
                case IconId.Polygon: return p.Closed(0.2f, 0.3f, 0.62f, 0.17f, 0.85f, 0.52f, 0.56f, 0.85f, 0.17f, 0.67f).C(0.2f, 0.3f, 0.07f).C(0.62f, 0.17f, 0.07f).C(0.85f, 0.52f, 0.07f).C(0.56f, 0.85f, 0.07f).C(0.17f, 0.67f, 0.07f);
                case IconId.Floor: return p.Closed(0.1f, 0.72f, 0.36f, 0.4f, 0.9f, 0.4f, 0.64f, 0.72f);
                case IconId.Wall: return p.Closed(0.28f, 0.16f, 0.72f, 0.16f, 0.72f, 0.84f, 0.28f, 0.84f).L(0.28f, 0.39f, 0.72f, 0.39f).L(0.28f, 0.62f, 0.72f, 0.62f).L(0.5f, 0.16f, 0.5f, 0.39f).L(0.4f, 0.39f, 0.4f, 0.62f).L(0.6f, 0.39f, 0.6f, 0.62f).L(0.5f, 0.62f, 0.5f, 0.84f);
                case IconId.Ceiling: return p.Closed(0.1f, 0.44f, 0.36f, 0.16f, 0.9f, 0.16f, 0.64f, 0.44f).L(0.3f, 0.56f, 0.3f, 0.86f).L(0.7f, 0.56f, 0.7f, 0.86f);
                case IconId.Room: return p.Closed(0.16f, 0.38f, 0.62f, 0.38f, 0.62f, 0.84f, 0.16f, 0.84f).L(0.16f, 0.38f, 0.38f, 0.16f, 0.84f, 0.16f, 0.84f, 0.62f, 0.62f, 0.84f).L(0.62f, 0.38f, 0.84f, 0.16f);
                case IconId.Layers: return p.Closed(0.5f, 0.16f, 0.87f, 0.35f, 0.5f, 0.54f, 0.13f, 0.35f).L(0.13f, 0.52f, 0.5f, 0.71f, 0.87f, 0.52f).L(0.13f, 0.68f, 0.5f, 0.87f, 0.87f, 0.68f);
                // The sun is a ring plus eight rays spaced 45 degrees apart; the results of these
                // calls are not reassigned, and p itself is returned after the loop.
                case IconId.Sun:
                    p.R(0.5f, 0.5f, 0.17f);
                    for (int i = 0; i < 8; i++)
                    {
                        // Angles run 0, 45, … 315 degrees, converted to radians for Mathf.Cos and
                        // Mathf.Sin.
                        float a = i * 45f * Mathf.Deg2Rad;
                        // Each ray runs from radius 0.28 to 0.4 around the centre (0.5, 0.5); for
                        // i = 2 the angle is 90 degrees, so the ray goes from (0.5, 0.78) to (0.5,
                        // 0.9).
                        p.L(0.5f + Mathf.Cos(a) * 0.28f, 0.5f + Mathf.Sin(a) * 0.28f, 0.5f + Mathf.Cos(a) * 0.4f, 0.5f + Mathf.Sin(a) * 0.4f);
                    }
                    return p;
                case IconId.Map: return p.Closed(0.12f, 0.24f, 0.38f, 0.14f, 0.62f, 0.26f, 0.88f, 0.16f, 0.88f, 0.76f, 0.62f, 0.86f, 0.38f, 0.74f, 0.12f, 0.84f).L(0.38f, 0.14f, 0.38f, 0.74f).L(0.62f, 0.26f, 0.62f, 0.86f);
                case IconId.Box: return p.Closed(0.5f, 0.13f, 0.85f, 0.31f, 0.85f, 0.7f, 0.5f, 0.88f, 0.15f, 0.7f, 0.15f, 0.31f).L(0.15f, 0.31f, 0.5f, 0.5f, 0.85f, 0.31f).L(0.5f, 0.5f, 0.5f, 0.88f);
                case IconId.Tree: return p.F(0.5f, 0.1f, 0.8f, 0.66f, 0.2f, 0.66f).L(0.5f, 0.64f, 0.5f, 0.9f);
                case IconId.Wind: return p.L(0.1f, 0.36f, 0.6f, 0.36f).Arc(0.6f, 0.26f, 0.1f, -90f, 150f, false).L(0.1f, 0.56f, 0.76f, 0.56f).Arc(0.76f, 0.66f, 0.1f, 90f, -150f, false).L(0.1f, 0.76f, 0.44f, 0.76f);
                case IconId.Fire: return p.F(0.5f, 0.1f, 0.62f, 0.3f, 0.74f, 0.46f, 0.78f, 0.62f, 0.72f, 0.78f, 0.6f, 0.87f, 0.5f, 0.89f, 0.4f, 0.87f, 0.28f, 0.78f, 0.22f, 0.62f, 0.27f, 0.46f, 0.36f, 0.36f, 0.4f, 0.5f, 0.47f, 0.32f);
                case IconId.Carry: return p.Closed(0.28f, 0.52f, 0.72f, 0.52f, 0.72f, 0.86f, 0.28f, 0.86f).L(0.5f, 0.42f, 0.5f, 0.1f).L(0.38f, 0.22f, 0.5f, 0.10f, 0.62f, 0.22f);
                case IconId.Grid: return p.Closed(0.16f, 0.16f, 0.84f, 0.16f, 0.84f, 0.84f, 0.16f, 0.84f).L(0.39f, 0.16f, 0.39f, 0.84f).L(0.61f, 0.16f, 0.61f, 0.84f).L(0.16f, 0.39f, 0.84f, 0.39f).L(0.16f, 0.61f, 0.84f, 0.61f);
                case IconId.List: return p.C(0.2f, 0.28f, 0.06f).C(0.2f, 0.5f, 0.06f).C(0.2f, 0.72f, 0.06f).L(0.34f, 0.28f, 0.84f, 0.28f).L(0.34f, 0.5f, 0.84f, 0.5f).L(0.34f, 0.72f, 0.84f, 0.72f);
                case IconId.Tiles: return p.Closed(0.16f, 0.16f, 0.45f, 0.16f, 0.45f, 0.45f, 0.16f, 0.45f).Closed(0.55f, 0.16f, 0.84f, 0.16f, 0.84f, 0.45f, 0.55f, 0.45f).Closed(0.16f, 0.55f, 0.45f, 0.55f, 0.45f, 0.84f, 0.16f, 0.84f).Closed(0.55f, 0.55f, 0.84f, 0.55f, 0.84f, 0.84f, 0.55f, 0.84f);
                case IconId.Camera: return p.Closed(0.12f, 0.30f, 0.88f, 0.30f, 0.88f, 0.80f, 0.12f, 0.80f).R(0.5f, 0.55f, 0.15f).L(0.36f, 0.30f, 0.42f, 0.20f, 0.58f, 0.20f, 0.64f, 0.30f);
                case IconId.Person: return p.C(0.5f, 0.27f, 0.12f).L(0.24f, 0.87f, 0.27f, 0.62f, 0.5f, 0.50f, 0.73f, 0.62f, 0.76f, 0.87f);
                case IconId.Cloud: return p.C(0.35f, 0.58f, 0.17f).C(0.55f, 0.47f, 0.22f).C(0.73f, 0.60f, 0.14f).F(0.35f, 0.60f, 0.73f, 0.6f, 0.73f, 0.74f, 0.35f, 0.75f);
                case IconId.Sparkle: return p.F(0.5f, 0.1f, 0.59f, 0.41f, 0.9f, 0.5f, 0.59f, 0.59f, 0.5f, 0.9f, 0.41f, 0.59f, 0.1f, 0.5f, 0.41f, 0.41f);
                case IconId.Island: return p.L(0.08f, 0.8f, 0.92f, 0.8f).F(0.18f, 0.73f, 0.42f, 0.30f, 0.54f, 0.47f, 0.66f, 0.34f, 0.84f, 0.73f);
                case IconId.Hierarchy: return p.Closed(0.14f, 0.14f, 0.36f, 0.14f, 0.36f, 0.32f, 0.14f, 0.32f).L(0.25f, 0.32f, 0.25f, 0.76f).L(0.25f, 0.53f, 0.5f, 0.53f).L(0.25f, 0.76f, 0.50f, 0.76f).Closed(0.52f, 0.44f, 0.86f, 0.44f, 0.86f, 0.62f, 0.52f, 0.62f).Closed(0.52f, 0.67f, 0.86f, 0.67f, 0.86f, 0.85f, 0.52f, 0.85f);
                case IconId.Exit: return p.L(0.50f, 0.16f, 0.2f, 0.16f, 0.2f, 0.84f, 0.50f, 0.84f).L(0.38f, 0.5f, 0.86f, 0.5f).L(0.72f, 0.36f, 0.86f, 0.5f, 0.72f, 0.64f);
                case IconId.Align: return p.L(0.18f, 0.12f, 0.18f, 0.88f).F(0.28f, 0.24f, 0.84f, 0.24f, 0.84f, 0.44f, 0.28f, 0.44f).F(0.28f, 0.56f, 0.62f, 0.56f, 0.62f, 0.76f, 0.28f, 0.76f);
                case IconId.Pencil: return p.Closed(0.64f, 0.16f, 0.84f, 0.36f, 0.36f, 0.84f, 0.16f, 0.84f, 0.16f, 0.64f).L(0.56f, 0.24f, 0.76f, 0.44f);
                case IconId.Route: return p.C(0.22f, 0.80f, 0.07f).L(0.22f, 0.80f, 0.46f, 0.62f, 0.34f, 0.44f, 0.6f, 0.30f).L(0.62f, 0.34f, 0.62f, 0.10f).F(0.62f, 0.10f, 0.86f, 0.18f, 0.62f, 0.26f);
                // The gear follows the same pattern as the sun with a smaller inner ring, shorter
                // spokes, and an extra ring of radius 0.27 added in the return.
                case IconId.Settings:
                    p.R(0.5f, 0.5f, 0.14f);
                    for (int i = 0; i < 8; i++)
                    {
                        // The 22.5 degree offset puts the spokes between the sun's ray directions;
                        // for i = 0, cos(22.5°) ≈ 0.924, so the spoke spans x ≈ 0.722 to 0.842.
                        float a = (i * 45f + 22.5f) * Mathf.Deg2Rad;
                        p.L(0.5f + Mathf.Cos(a) * 0.24f, 0.5f + Mathf.Sin(a) * 0.24f, 0.5f + Mathf.Cos(a) * 0.37f, 0.5f + Mathf.Sin(a) * 0.37f);
                    }
                    return p.R(0.5f, 0.5f, 0.27f);
                // Ids without a case yield null, so every caller must handle a missing shape.
                default: return null;
            }
        }

        // ------ Schriften über der Welt, farbig ------

        /// <summary>
        /// Schrift in die Welt gemalt, auf einem Schild, in einer Farbe.
        /// Nur beim Malen und nur mit Text.
        /// </summary>
        private void WorldLabel(Rect r, string text, Color color, TextAnchor anchor = TextAnchor.MiddleCenter)
        {
            // IMGUI also runs this for layout and input events, and drawing happens only on
            // Repaint; null or empty text draws nothing, not even the pill.
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            // The pill is sized to the measured text, so the incoming rect only sets its position
            // and not its size.
            Vector2 sz = SizeOf(_worldLabel, text);
            // Adds 12 px of width, 6 on each side, and keeps the height at least 18; text
            // measuring 40 × 14 gives a 52 × 18 pill.
            float w = sz.x + 12f, h = Mathf.Max(18f, sz.y + 2f);
            bool left = anchor == TextAnchor.UpperLeft || anchor == TextAnchor.MiddleLeft || anchor == TextAnchor.LowerLeft;
            bool right = anchor == TextAnchor.UpperRight || anchor == TextAnchor.MiddleRight || anchor == TextAnchor.LowerRight;
            // Left anchors pin the pill to r.x and right anchors to r.xMax; all others centre it,
            // e.g. r.x 100, width 200 and w 52 give px = 200 − 26 = 174.
            float px = left ? r.x : right ? r.xMax - w : r.center.x - w * 0.5f;
            // Vertically the pill is always centred on r, whatever the upper or lower part of the
            // anchor says; both corners are rounded to whole pixels.
            Rect box = new Rect(Mathf.Round(px), Mathf.Round(r.center.y - h * 0.5f), w, h);
            // The pill is tinted white with only the label's alpha, so it keeps its style colours
            // and fades together with the text.
            Color prev = GUI.color; GUI.color = new Color(1f, 1f, 1f, color.a);
            _worldPill.Draw(box, GUIContent.none, false, false, false, false);
            // The text is always centred inside the pill; the anchor argument moves the pill, not
            // the text within it.
            _worldLabel.alignment = TextAnchor.MiddleCenter;
            // The text colour is pushed 30 % toward white, so pure red (1, 0, 0) is drawn as (1,
            // 0.3, 0.3).
            GUI.color = new Color(Mathf.Lerp(color.r, 1f, 0.3f), Mathf.Lerp(color.g, 1f, 0.3f), Mathf.Lerp(color.b, 1f, 0.3f), color.a);
            _worldLabel.Draw(box, CC(text), false, false, false, false);
            // Restores the previous GUI.color so later GUI calls are not tinted by this label.
            GUI.color = prev;
        }


        /// <summary>
        /// Draws the range editor for one tornado hazard; a Shape of "box" or "free" selects those
        /// layouts, and any other value, including null, is treated as a circle.
        /// </summary>
        private void DrawTornadoRange(HazardSpec h, TornadoRange range)
        {
            EditorTools tools = Tools;
            string shape = h.Shape == "box" ? "box" : h.Shape == "free" ? "free" : "circle";
            InCaption(Loc.Tr("Revier auf dem Planeten", "Range on the planet"));
            Grid(new (string key, string label)[] { ("circle", Loc.Tr("Kreis", "Circle")), ("box", Loc.Tr("Kasten", "Box")), ("free", Loc.Tr("Frei", "Free")) },
                3, x => x.label, x => x.key == shape, x =>
                {
                    // Clicking the already active option returns early, so no change is recorded
                    // and no tool starts.
                    if (x.key == shape) return;
                    // The selected index is read when the option is clicked and handed to
                    // BeginTornadoCorners, rather than read again inside the deferred action.
                    int owner = EditorSession.SelectedIndex;
                    Later(() =>
                    {
                        // The circle is stored as a null Shape, which the normalisation above
                        // reads back as "circle".
                        h.Shape = x.key == "circle" ? null : x.key;
                        // Die Ecken gelten nur im freien Revier.
                        if (x.key != "free") h.Outline = null;
                        Change(heavy: false, topology: false, land: true);
                        // The outline holds x/y pairs, so fewer than 6 numbers means fewer than 3
                        // corners; only then does switching to free start the corner tool, and an
                        // outline that already exists is kept.
                        if (x.key == "free" && (h.Outline == null || h.Outline.Length < 6))
                            tools.BeginTornadoCorners(owner);   // frei gewählt: gleich die Ecken klicken
                    });
                });

            // π·Radius is half the planet's circumference, the longest surface distance from one
            // point; Radius 100 gives 314.16, rounded up to 315.
            float whole = Mathf.Ceil(Mathf.PI * range.Radius);   // der volle Kreis, außen herum gerechnet
            if (shape == "circle")
            {
                // Ein Kreis aus einem Kasten: das größere der beiden Maße gilt.
                float circleMax = Mathf.Max(InAt(h.Size, 0, 120f), InAt(h.Size, 2, 120f)) * 0.5f;
                // The shown radius is clamped to whole, and the slider may go up to the larger of
                // HpCapH and whole, with a floor of 10 m.
                float v = Slider(Loc.Tr("Revier", "Range"), Mathf.Min(circleMax, whole), 10f, Mathf.Max(HpCapH, whole), "m");
                // Size is written only when the slider moved off the value it was given, so simply
                // viewing a radius larger than whole does not overwrite Size.
                if (!Mathf.Approximately(v, Mathf.Min(circleMax, whole)))
                {
                    // The radius is rounded and doubled into both horizontal entries of Size,
                    // keeping the middle entry (default 60); v = 37.6 gives Size {76, y, 76}.
                    float d = Mathf.Round(v) * 2f;
                    h.Size = new[] { d, InAt(h.Size, 1, 60f), d };
                    Change(heavy: false, topology: false, land: true);
                }
                // The number passed with the key combines the rounded radius and the whole-surface
                // flag, so circleMax 50 with whole 315 gives 200; within half a metre of whole it
                // counts as the whole surface.
                Muted(Txt("tornado.planet", Mathf.RoundToInt(circleMax) * 4 + (circleMax >= whole - 0.5f ? 1 : 0),
                    k => circleMax >= whole - 0.5f ? Loc.Tr("Fährt über die ganze Oberfläche.", "Travels over the whole surface.")
                        : Loc.Tr($"Fährt bis {UiNum(circleMax, "0")} m um diese Stelle (oranger Kreis).", $"Travels up to {UiNum(circleMax, "0")} m around this spot (orange circle).")));
            }
            else if (shape == "box")
            {
                // Ein Kasten auf der Kugel: Breite und Länge. Lang und schmal ergibt eine Tornado-Allee.
                float bw = InAt(h.Size, 0, 120f), bd = InAt(h.Size, 2, 120f);
                // Width and length may reach 2·whole, the full circumference, or HpCapH if that is
                // larger, with a 4 m floor.
                float w = Slider(Loc.Tr("Breite", "Width"), bw, 4f, Mathf.Max(HpCapH, 2f * whole), "m");
                float d = Slider(Loc.Tr("Länge", "Length"), bd, 4f, Mathf.Max(HpCapH, 2f * whole), "m");
                if (!Mathf.Approximately(w, bw) || !Mathf.Approximately(d, bd))
                {
                    // Both sides are stored rounded to whole metres, and the middle entry of Size
                    // is kept.
                    h.Size = new[] { Mathf.Round(w), InAt(h.Size, 1, 60f), Mathf.Round(d) };
                    Change(heavy: false, topology: false, land: true);
                }
                // Width and length are packed into one number, e.g. 120 × 80 gives 1 200 080.
                Muted(Txt("tornado.box", Mathf.RoundToInt(bw) * 10000 + Mathf.RoundToInt(bd),
                    k => Loc.Tr($"Kasten {UiNum(bw, "0")} × {UiNum(bd, "0")} m auf der Oberfläche – die Drehung unter „Lage“ dreht ihn. Lang und schmal = Tornado-Allee.",
                        $"Box {UiNum(bw, "0")} × {UiNum(bd, "0")} m on the surface – the rotation under “Placement” turns it. Long and narrow = tornado alley.")));
            }
            else
            {
                // Die Ecken gehören dieser Zone.
                int corners = h.Outline != null ? h.Outline.Length / 2 : 0;
                // While the corner tool is active, the count and buttons reflect the tool's
                // unconfirmed corners instead of the stored outline.
                bool drawing = tools.Current == EditorTools.Tool.TornadoArea;   // der Zeichner trägt seine eigenen Ecken
                KeyValue(Loc.Tr("Ecken", "Corners"), drawing ? GuiText.Int(tools.TornadoCorners.Count) + Loc.Tr(" (neu)", " (new)") : GuiText.Int(corners));
                if (!drawing)
                {
                    // As above, the selection is read now and passed to the corner tool when the
                    // deferred action runs.
                    int owner = EditorSession.SelectedIndex;
                    if (Button(corners >= 3 ? Loc.Tr("Ecken neu setzen", "Set corners again") : Loc.Tr("Ecken auf den Planeten klicken", "Click corners onto the planet"),
                        Btn.Normal, IconId.Polygon, Loc.Tr("Ecken der Reihe nach auf die Oberfläche klicken, Enter übernimmt.", "Click the corners onto the surface in order, Enter applies."), 28f))
                        Later(() => tools.BeginTornadoCorners(owner));
                }
                else if (Button(Loc.Tr("Fertig", "Done"), Btn.Primary, IconId.Check, Loc.Tr("Wie Enter: die geklickten Ecken übernehmen.", "Like Enter: apply the clicked corners."), 28f))
                    Later(tools.FinishTornadoCorners);
                // The fallback note appears only when the outline has fewer than 3 corners and no
                // corner drawing is in progress.
                if (corners < 3 && !drawing) Muted(Acc(Loc.Tr("Noch keine Ecken – bis dahin gilt der Kreis.", "No corners yet – the circle applies until then.")));
            }
            // This closing hint is drawn under every range shape.
            Hint(Loc.Tr("Der Tornado fährt nur im Revier, auch in Kurven nicht darüber hinaus. Umschalt+Rad ändert die Größe auch in der Welt. Sog und Wirbel richten sich nach Planeten-Oben; neue Tornados nehmen das neue Revier.", "The tornado only travels inside the range, not even past it in curves. Shift+wheel changes the size in the world too. Pull and spin follow planet-up; new tornadoes use the new range."));
        }
    }
}
