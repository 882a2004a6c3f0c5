#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;
using UnityEngine.Rendering;

namespace LorviNex.Build
{
    /// Der begehbare Transporter. Wer in das Feld am Eingang tritt, landet am
    /// Ziel; mit TwoWay trägt das Feld am Ziel ebenso zurück zum Eingang.
    /// Eine Sperre je Seite verhindert, dass man in einem Zug hin und zurück
    /// geschickt wird.
    public sealed class ForgeTeleport : MonoBehaviour
    {
        /// <summary>
        /// Outer box of the zone in metres; the transform position is its centre, so the floor sits
        /// at Size.y / 2 below it.
        /// </summary>
        public Vector3 Size = new(6, 6, 6);
        /// Grundriss als x/z-Paare relativ zur Mitte; null = Rechteck aus Size.
        public float[]? Outline;
        public bool Visible = true;

        public Vector3 Target;
        public bool HasTarget;
        public float? TargetYaw;
        public bool TwoWay;
        public bool HideOther;

        /// Gruppen, die mit HideOther nur auf der Eingangsseite (A) bzw. der
        /// Zielseite (B) sichtbar sind. Menge, nicht einzelner Name – ein
        /// Eingang kann mehrere Strecken ausblenden.
        public string[] GroupsA = Array.Empty<string>();
        public string[] GroupsB = Array.Empty<string>();

        private readonly List<GameObject> _rings = new();
        /// <summary>
        /// Set once per play phase so the far side's groups are hidden only on the first frame
        /// outside the editor.
        /// </summary>
        private bool _sideDecided;
        // „Wer eben erst angekommen ist, wird nicht sofort zurückgeholt.“
        private static float _lastJump = -10f;
        // Gesperrte Seiten je Teleporter: false = eben hingesprungen, true = darin
        // gestanden. Der Eintrag fällt erst nach dem Verlassen weg.
        private static readonly Dictionary<(ForgeTeleport, int), bool> Suppressed = new();

        /// Beim Laden einer neuen Karte: Sperren und Ausblendungen zurücksetzen.
        internal static void ResetAll()
        {
            Suppressed.Clear();
            _lastJump = -10f;
            ForgeVisibility.ShowAll();
        }

        /// Vorbelegung einer frischen Zone am Cursor: Ziel 20 m voraus,
        /// zwei Wege, sichtbar.
        internal static void InitSpec(HazardSpec spec)
        {
            if (spec == null) return;
            var cursor = TerrainBuilder.Vec(spec.Pos);
            // Ziel auf Bodenhöhe des Feldes (+1 m), nicht auf Cursorhöhe.
            float floor = cursor.y - (spec.Size is { Length: >= 2 } ? spec.Size[1] : 6f) * 0.5f + 1f;
            spec.Target ??= new[] { cursor.x, floor, cursor.z + 20f };
            spec.TwoWay ??= true;
            spec.Visible ??= true;
        }

        internal void Configure(HazardSpec spec)
        {
            Size = spec.Size is { Length: >= 3 } ? TerrainBuilder.Vec(spec.Size) : new Vector3(6, 6, 6);
            Outline = spec.Outline is { Length: >= 6 } ? (float[])spec.Outline.Clone() : null;
            HasTarget = spec.Target is { Length: >= 3 };
            Target = HasTarget ? TerrainBuilder.Vec(spec.Target!) : transform.position;
            TargetYaw = spec.TargetYaw;
            TwoWay = spec.TwoWay ?? false;
            HideOther = spec.HideOther ?? false;
            Visible = spec.Visible ?? true;
            // Alt-Maps kannten nur 'group'; eine Gruppe wird zur Menge.
            var a = (spec.GroupsA ?? new()).Where(g => !string.IsNullOrEmpty(g)).ToList();
            if (a.Count == 0 && !string.IsNullOrEmpty(spec.Group)) a.Add(spec.Group!);
            GroupsA = a.ToArray();
            GroupsB = (spec.GroupsB ?? new()).Where(g => !string.IsNullOrEmpty(g)).ToArray();
            BuildRings();
        }

        /// Wo der Spieler *steht*, wenn er im Eingangsfeld ist.
        /// `transform.position` ist die Mitte der Zone.
        internal Vector3 EntryGround => transform.position + Vector3.up * (1f - Size.y * 0.5f);
        internal Vector3 ExitCenter => Target + Vector3.up * (Size.y * 0.5f - 1f);

        internal bool InZone(Vector3 p, Vector3 center)
        {
            if (p.y < center.y - Size.y * 0.5f || p.y > center.y + Size.y * 0.5f) return false;
            float dx = p.x - center.x, dz = p.z - center.z;
            return Outline != null
                ? ForgePolygonMask.Contains(Outline, dx, dz)
                : Mathf.Abs(dx) <= Size.x * 0.5f && Mathf.Abs(dz) <= Size.z * 0.5f;
        }

        private void Update()
        {
            if (!HasTarget) return;
            // Im Editor springt nichts; danach wird die Seite neu bestimmt.
            if (EditorMode.Active) { _sideDecided = false; return; }
            var c = Character.localCharacter;
            if (c == null || c.data == null || c.data.dead) return;
            var p = c.Center;

            // Einmal: die Gruppen der ferneren Seite ausblenden.
            if (!_sideDecided)
            {
                _sideDecided = true;
                if (HideOther && GroupsB.Length + GroupsA.Length > 0)
                    ForgeVisibility.Hide(Vector3.Distance(p, transform.position) <= Vector3.Distance(p, Target)
                        ? GroupsB : GroupsA);
            }

            // Side 0 is the entrance field, side 1 the field around ExitCenter; side 1 only counts
            // with TwoWay.
            bool inA = InZone(p, transform.position);
            bool inB = TwoWay && InZone(p, ExitCenter);
            Track(0, inA);
            Track(1, inB);
            // One global one-second pause after any jump, across all teleporters, before anyone
            // can be sent again.
            if (Time.time - _lastJump < 1f) return;
            // The entrance wins if both fields overlap and neither side is locked.
            if (inA && !Suppressed.ContainsKey((this, 0))) Jump(c, toExit: true);
            else if (inB && !Suppressed.ContainsKey((this, 1))) Jump(c, toExit: false);
        }

        private void Track(int side, bool inside)
        {
            // Only sides with a lock are tracked; a missing entry means the side is free.
            if (!Suppressed.TryGetValue((this, side), out bool cooled)) return;
            // A lock set on arrival (false) turns true once the player is seen inside; leaving
            // then frees it. If the player never showed up inside, the lock still drops five
            // seconds after the last jump.
            if (inside)
            { if (!cooled) Suppressed[(this, side)] = true; }
            else if (cooled || Time.time - _lastJump > 5f) Suppressed.Remove((this, side));
        }

        private void Jump(Character c, bool toExit)
        {
            // The exit goes to Target, which is ground height, while the way back goes to
            // EntryGround; both put the player 1 m above the zone floor.
            var dest = toExit ? Target : EntryGround;
            // Stamp the time and lock the landing side before warping, so a failed warp still
            // leaves the cooldown and the lock in place.
            _lastJump = Time.time;
            // Zielseite sperren (kein Ping-Pong), bis man sie wieder verlassen hat.
            Suppressed[(this, toExit ? 1 : 0)] = false;
            try
            {
                ForgeWarp.To(c, dest);
                // Turn only on the way to the target; the way back keeps the current view.
                if (toExit && TargetYaw is float yaw) Face(c, yaw);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Forge] Teleporter: {e.Message}"); return; }

            // Show the arrival side's groups before hiding the other side's, so a group listed on
            // both sides ends up hidden.
            if (HideOther)
            {
                ForgeVisibility.Show(toExit ? GroupsB : GroupsA);
                ForgeVisibility.Hide(toExit ? GroupsA : GroupsB);
            }
            // Sound is optional; a failure here must not abort the jump that already happened.
            try { Items.ItemSounds.Play("game:SFXI GateTeleport", null, dest, 1f); }
            catch { }
            Plugin.Log.LogInfo($"[Forge] Teleporter '{name}': {(toExit ? "Eingang → Ziel" : "Ziel → Eingang")} nach {TerrainBuilder.Fmt(dest)}" +
                               (HideOther ? $" – sichtbar: {string.Join(", ", toExit ? GroupsB : GroupsA)}" : "") + ".");
        }

        /// Blickrichtung am Ziel setzen: nur Gieren, die Neigung bleibt.
        private static void Face(Character c, float yaw)
        {
            try
            {
                var l = c.data.lookValues;
                c.data.lookValues = new Vector2(yaw, l.y);
            }
            catch { }
        }

        private void BuildRings()
        {
            // Reconfiguring rebuilds the rings, so old ones are removed first rather than stacked.
            foreach (var r in _rings) if (r != null) Destroy(r);
            _rings.Clear();
            // Eine unsichtbare Zone bekommt keine Ringe.
            if (!Visible) return;

            // Eingang: ein Ring knapp über dem Boden, ein blasserer darüber.
            var cyan = new Color(0.45f, 0.85f, 1f, 0.9f);
            var shapeIn = Shape(transform.position);
            // Rings at 1.1 m and 3.2 m above the zone floor. With Size.y = 6 that gives offsets of
            // -1.9 and +0.2 from the centre.
            _rings.Add(Ring("Eingang unten", shapeIn, -Size.y * 0.5f + 1.1f, cyan, 0.18f));
            _rings.Add(Ring("Eingang oben", shapeIn, -Size.y * 0.5f + 3.2f, new Color(cyan.r, cyan.g, cyan.b, 0.45f), 0.08f));

            if (!HasTarget) return;
            var violet = new Color(0.8f, 0.55f, 1f, 0.9f);
            if (TwoWay)
            {
                var shapeOut = Shape(ExitCenter);
                _rings.Add(Ring("Ziel unten", shapeOut, -Size.y * 0.5f + 1.1f, violet, 0.18f));
                _rings.Add(Ring("Ziel oben", shapeOut, -Size.y * 0.5f + 3.2f, new Color(violet.r, violet.g, violet.b, 0.45f), 0.08f));
            }
            else
            {
                // One-way targets have no field, so a 24-point circle with a 1.5 m radius marks
                // the landing spot instead.
                var pts = new List<Vector3>();
                for (int i = 0; i < 24; i++)
                {
                    float a = i * Mathf.PI * 2f / 24f;
                    pts.Add(Target + new Vector3(Mathf.Cos(a) * 1.5f, 0f, Mathf.Sin(a) * 1.5f));
                }
                _rings.Add(Ring("Ankunft", pts, 0.1f, violet, 0.12f));
            }
        }

        private List<Vector3> Shape(Vector3 center)
        {
            var pts = new List<Vector3>();
            if (Outline != null)
            {
                // Outline holds x/z pairs; an odd trailing value is ignored.
                for (int i = 0; i + 1 < Outline.Length; i += 2)
                    pts.Add(center + new Vector3(Outline[i], 0f, Outline[i + 1]));
            }
            else
            {
                float hx = Size.x * 0.5f, hz = Size.z * 0.5f;
                pts.Add(center + new Vector3(-hx, 0f, -hz));
                pts.Add(center + new Vector3(hx, 0f, -hz));
                pts.Add(center + new Vector3(hx, 0f, hz));
                pts.Add(center + new Vector3(-hx, 0f, hz));
            }
            return pts;
        }

        private GameObject Ring(string label, List<Vector3> pts, float dy, Color color, float width)
        {
            var go = new GameObject("Ring " + label);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            // World-space points, because Shape already adds the centre; ExitCenter rings would be
            // wrong relative to the parent.
            lr.useWorldSpace = true;
            lr.loop = true;
            // The material is opaque; transparency comes only from the vertex colours.
            lr.sharedMaterial = Items.ForgeVfx.Solid(new Color(color.r, color.g, color.b, 1f));
            lr.startColor = lr.endColor = color;
            lr.startWidth = lr.endWidth = width;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.positionCount = pts.Count;
            for (int i = 0; i < pts.Count; i++)
                lr.SetPosition(i, pts[i] + Vector3.up * dy);
            return go;
        }

        private void OnDestroy()
        {
            // Die Sperren stecken in Statik; ein abgeräumtes Feld darf sie nicht
            // verwaisen lassen.
            foreach (var k in Suppressed.Keys.Where(k => k.Item1 == this).ToList()) Suppressed.Remove(k);
        }
    }
}
